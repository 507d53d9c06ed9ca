/*
 * Gives static access to one shared Randomizer: every method takes the same RandomLock before
 * calling it, so calls from several threads reach the generator one at a time.
 */
namespace VALMEBEX
{
  public static class LockedRandomizer
  {
    /// <summary>
    /// Created once with the class and shared by all callers; each method here reaches it only
    /// inside RandomLock.
    /// </summary>
    static readonly Randomizer Randomizer = new Randomizer();
    static readonly object RandomLock = new object();

    public static int Next()
    {
      lock (RandomLock)
      {
        return Randomizer.Next();
      }
    }

    public static long NextLong()
    {
      lock (RandomLock)
      {
        // Scales the double by long.MaxValue and truncates toward zero, so a draw of 0.5 gives
        // about 4.61e18.
        return (long)(Randomizer.NextDouble() * long.MaxValue);
      }
    }

    public static int Next(int maxValue)
    {
      lock (RandomLock)
      {
        return Randomizer.Next(maxValue);
      }
    }

    public static int Next(int minValue, int maxValue)
    {
      lock (RandomLock)
      {
        return Randomizer.Next(minValue, maxValue);
      }
    }

    public static void NextBytes(byte[] buffer)
    {
      lock (RandomLock)
      {
        Randomizer.NextBytes(buffer);
      }
    }

    public static double NextDouble()
    {
      lock (RandomLock)
      {
        return Randomizer.NextDouble();
      }
    }

    public static string RandomString(int size)
    {
      lock (RandomLock)
      {
        return Randomizer.RandomString(size);
      }
    }
  } //Class.
} //Namespace.
