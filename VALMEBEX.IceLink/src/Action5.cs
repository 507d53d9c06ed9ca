namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A five-argument callback, next to the core SingleAction ... Action4 delegates.
    /// </summary>
    public delegate void Action5<T1, T2, T3, T4, T5>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5);
}
