using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A strongly typed collection of IVideoInputs.
	/// </summary>
	public class IVideoInputCollection : IMediaInputCollection<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, IVideoInputCollection>
	{
		/// <summary>
		/// A strongly typed collection of IVideoInputs.
		/// </summary>
		public IVideoInputCollection(IVideoOutput output) : base(output)
		{
		}

		/// <summary>
		/// Converts the collection to array.
		/// </summary>
		protected override IVideoInput[] ArrayFromList(List<IVideoInput> list)
		{
			// Gives the base collection a typed array of the video inputs it holds.
			return list.ToArray();
		}

		/// <summary>
		/// Creates the collection.
		/// </summary>
		protected override IVideoInputCollection CreateCollection()
		{
			// The new collection keeps the same output, so inputs added to it link to that output.
			return new IVideoInputCollection(Output);
		}
	}

	/// <summary>
	/// A strongly typed collection of IVideoOutputs.
	/// </summary>
	public class IVideoOutputCollection : IMediaOutputCollection<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, IVideoOutputCollection>
	{
		/// <summary>
		/// A strongly typed collection of IVideoOutputs.
		/// </summary>
		public IVideoOutputCollection(IVideoInput input) : base(input)
		{
		}

		/// <summary>
		/// Converts the collection to array.
		/// </summary>
		protected override IVideoOutput[] ArrayFromList(List<IVideoOutput> list)
		{
			// Gives the base collection a typed array of the video outputs it holds.
			return list.ToArray();
		}

		/// <summary>
		/// Creates the collection.
		/// </summary>
		protected override IVideoOutputCollection CreateCollection()
		{
			// The new collection keeps the same input, so outputs added to it link to that input.
			return new IVideoOutputCollection(Input);
		}
	}
}
