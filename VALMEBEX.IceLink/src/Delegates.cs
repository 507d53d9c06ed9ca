namespace VALMEBEX.IceLink
{
    /// <summary>A callback with no arguments.</summary>
    public delegate void Action0();
    /// <summary>A callback with one argument.</summary>
    public delegate void Action1<T>(T p);
    /// <summary>A function with one argument.</summary>
    public delegate R Function1<T, R>(T p);
}
