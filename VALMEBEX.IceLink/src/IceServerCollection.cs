using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents a collection of STUN and/or TURN servers.
	/// </summary>
	public class IceServerCollection : Collection<IceServer, IceServerCollection>
	{
		/// <summary>
		/// Represents a collection of STUN and/or TURN servers.
		/// </summary>
		public IceServerCollection() : base()
		{
		}

		/// <summary>
		/// Converts the collection to  array.
		/// </summary>
		protected override IceServer[] ArrayFromList(List<IceServer> list)
		{
			return list.ToArray();
		}

		/// <summary>
		/// Creates the collection.
		/// </summary>
		protected override IceServerCollection CreateCollection()
		{
			// Returns a new empty collection of the same type.
			return new IceServerCollection();
		}
	}
}
