using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A strongly typed collection of IAudioInputs.
	/// </summary>
	public class IAudioInputCollection : IMediaInputCollection<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, IAudioInputCollection>
	{
		/// <summary>
		/// A strongly typed collection of IAudioInputs.
		/// </summary>
		public IAudioInputCollection(IAudioOutput output) : base(output)
		{
		}

		/// <summary>
		/// Converts the collection to array.
		/// </summary>
		protected override IAudioInput[] ArrayFromList(List<IAudioInput> list)
		{
			// Gives the base collection a typed array of the audio inputs it holds.
			return list.ToArray();
		}

		/// <summary>
		/// Creates the collection.
		/// </summary>
		protected override IAudioInputCollection CreateCollection()
		{
			// The new collection keeps the same output, so inputs added to it link to that output.
			return new IAudioInputCollection(Output);
		}
	}

	/// <summary>
	/// A strongly typed collection of IAudioOutputs.
	/// </summary>
	public class IAudioOutputCollection : IMediaOutputCollection<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, IAudioOutputCollection>
	{
		/// <summary>
		/// A strongly typed collection of IAudioOutputs.
		/// </summary>
		public IAudioOutputCollection(IAudioInput input) : base(input)
		{
		}

		/// <summary>
		/// Converts the collection to array.
		/// </summary>
		protected override IAudioOutput[] ArrayFromList(List<IAudioOutput> list)
		{
			// Gives the base collection a typed array of the audio outputs it holds.
			return list.ToArray();
		}

		/// <summary>
		/// Creates the collection.
		/// </summary>
		protected override IAudioOutputCollection CreateCollection()
		{
			// The new collection keeps the same input, so outputs added to it link to that input.
			return new IAudioOutputCollection(Input);
		}
	}
}
