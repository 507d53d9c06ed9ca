namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A strongly typed collection of media inputs attached to a media output.
	/// </summary>
	public abstract class IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaInputCollection> : Collection<TIInput, TMediaInputCollection>
		where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TMediaInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaInputCollection>
	{
		/// <summary>
		/// The output captured under the lock when an input is added, so the matching no-lock
		/// callback links the input to the output as it was at that moment.
		/// </summary>
		private TIOutput _ToAdd;
		private TIOutput _ToRemove;

		/// <summary>
		/// The output the inputs are attached to.
		/// </summary>
		public TIOutput Output { get; set; }

		/// <summary>
		/// Initializes a new instance of the collection.
		/// </summary>
		public IMediaInputCollection(TIOutput output)
		{
			Output = output;
		}

		/// <summary>
		/// Removes all inputs and detaches the output.
		/// </summary>
		public void Destroy()
		{
			// Inputs are removed before the output is cleared, so each removal callback still sees
			// the output and can unlink the input from it.
			RemoveAll();
			Output = default(TIOutput);
		}

		/// <summary>
		/// Called when an input is added.
		/// </summary>
		protected override void AddSuccess(TIInput value)
		{
			base.AddSuccess(value);
			// Read under the lock so the later no-lock callback uses this output even if Output
			// changes in between.
			_ToAdd = Output;
		}

		/// <summary>
		/// Called when an input is added, outside the lock.
		/// </summary>
		protected override void AddSuccessNoLock(TIInput value)
		{
			base.AddSuccessNoLock(value);
			// Done outside the lock so the input's own collection can update without this
			// collection's lock held.
			value.AddInput(_ToAdd);
		}

		/// <summary>
		/// Called when an input is removed.
		/// </summary>
		protected override void RemoveSuccess(TIInput value)
		{
			base.RemoveSuccess(value);
			// Captured under the lock for the no-lock removal step that follows.
			_ToRemove = Output;
		}

		/// <summary>
		/// Called when an input is removed, outside the lock.
		/// </summary>
		protected override void RemoveSuccessNoLock(TIInput value)
		{
			base.RemoveSuccessNoLock(value);
			value.RemoveInput(_ToRemove);
		}
	}
}
