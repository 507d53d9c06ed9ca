namespace VALMEBEX.IceLink
{
    /// <summary>A callback with no arguments.</summary>
    public delegate void Action0();
    /// <summary>A callback with one argument.</summary>
    public delegate void Action1<T>(T p);
    /// <summary>A callback with two arguments.</summary>
    public delegate void Action2<T1, T2>(T1 p1, T2 p2);
    /// <summary>A function with no arguments.</summary>
    public delegate R Function0<R>();
    /// <summary>A function with one argument.</summary>
    public delegate R Function1<T, R>(T p);
    /// <summary>A function with two arguments.</summary>
    public delegate R Function2<T1, T2, R>(T1 p1, T2 p2);
}
