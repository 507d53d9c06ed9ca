using System.Collections.Generic;
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A collection of <see cref="DataChannel"/> objects.
    /// </summary>
	public class DataChannelCollection : Collection<DataChannel, DataChannelCollection>
	{
        #region Hierarchy Overrides

        /// <summary>
        /// Creates an array of type <see cref="DataChannel"/> from a list of type <see cref="DataChannel"/>.
        /// </summary>
        /// <param name="list">The list to convert.</param>
        /// <returns>The resulting array of type <see cref="DataChannel"/>.</returns>
        protected override DataChannel[] ArrayFromList(List<DataChannel> list)
        {
            // The override exists so the generic base can produce a typed array.
            return list.ToArray();
        }

        /// <summary>
        /// Creates a collection of type <see cref="DataChannelCollection"/> initialized with the original collection.
        /// </summary>
        /// <returns>The resulting collection of type <see cref="DataChannelCollection"/>.</returns>
        protected override DataChannelCollection CreateCollection()
        {
            return new DataChannelCollection();
        }

        #endregion
    }
}
