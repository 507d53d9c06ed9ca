namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An object that can have its view viewed.
    /// </summary>
    /// <typeparam name="TView">The type of view.</typeparam>
    /// <typeparam name="TViewSink">The type of corresponding view sink.</typeparam>
    public interface IViewableMedia<TView, TViewSink> where TViewSink : IViewSink<TView>
    {
        /// <summary>
        /// Gets the view.
        /// </summary>
        TView View { get; }

        /// <summary>
        /// Gets the view sink.
        /// </summary>
        TViewSink ViewSink { get; }
    }
}
