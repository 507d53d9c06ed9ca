/*
 * Wraps one System.Diagnostics.Stopwatch per instance for starting, stopping and reading ticks;
 * ElapsedTicks divided by Frequency gives elapsed seconds.
 */
using System.Diagnostics;

namespace VALMEBEX
{
  public class ManagedStopwatch
  {
    private Stopwatch Stopwatch;

    public static long Frequency { get { return Stopwatch.Frequency; }  }

    public long ElapsedTicks { get { return Stopwatch.ElapsedTicks; } }

    public ManagedStopwatch() 
    {
      Stopwatch = new Stopwatch();
    }

    public void Start()
    {
      Stopwatch.Start();
    }

    public void Stop()
    { 
      Stopwatch.Stop(); 
    }
  } //Class.
} //Namespace.
