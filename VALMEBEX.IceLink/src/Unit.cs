namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Encapsulates a typed unit.
    /// </summary>
    /// <typeparam name="T">The underlying type.</typeparam>
    public class Unit<T>
    {
        /// <summary>
        /// The value of the unit.
        /// </summary>
        public T Item
        {
            get;
            // The setter is private, so the value can be set only in the constructor, although a
            // mutable T can still change.
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Unit{T}" /> class.
        /// </summary>
        /// <param name="item">The item.</param>
        public Unit(T item)
        {
            // A null item is stored as given, with no check.
            Item = item;
        }
    }
}
