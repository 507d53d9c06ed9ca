/*
 * A JsonProvider that ignores its input: Serialize returns null, Deserialize returns default(T).
 */
namespace VALMEBEX
{
  public class NullJsonProvider : JsonProvider
  {
    public override string Serialize<T>(T value)
    {
      return null;
    }

    public override T Deserialize<T>(string valueJson)
    {
      return default(T);
    }
  } //Class.
}
