namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A strongly typed collection of media outputs attached to a media input.
	/// </summary>
	public abstract class IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaOutputCollection> : Collection<TIOutput, TMediaOutputCollection>
		where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TMediaOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaOutputCollection>
	{
		/// <summary>
		/// The input captured under the lock when an output is added, used by the matching no-lock
		/// callback to link back.
		/// </summary>
		private TIInput _ToAdd;
		private TIInput _ToRemove;

		/// <summary>
		/// The input the outputs are attached to.
		/// </summary>
		public TIInput Input { get; set; }

		/// <summary>
		/// Initializes a new instance of the collection.
		/// </summary>
		public IMediaOutputCollection(TIInput input)
		{
			Input = input;
		}

		/// <summary>
		/// Removes all outputs and detaches the input.
		/// </summary>
		public void Destroy()
		{
			// Outputs are removed before the input is cleared, so each removal callback still sees
			// the input.
			RemoveAll();
			Input = default(TIInput);
		}

		/// <summary>
		/// Called when an output is added.
		/// </summary>
		protected override void AddSuccess(TIOutput value)
		{
			base.AddSuccess(value);
			// Read under the lock so the no-lock callback links to this input even if Input
			// changes in between.
			_ToAdd = Input;
		}

		/// <summary>
		/// Called when an output is added, outside the lock.
		/// </summary>
		protected override void AddSuccessNoLock(TIOutput value)
		{
			base.AddSuccessNoLock(value);
			// Done outside the lock so the output's own collection can update without this
			// collection's lock held.
			value.AddOutput(_ToAdd);
		}

		/// <summary>
		/// Called when an output is removed.
		/// </summary>
		protected override void RemoveSuccess(TIOutput value)
		{
			base.RemoveSuccess(value);
			// Captured under the lock for the no-lock removal step that follows.
			_ToRemove = Input;
		}

		/// <summary>
		/// Called when an output is removed, outside the lock.
		/// </summary>
		protected override void RemoveSuccessNoLock(TIOutput value)
		{
			base.RemoveSuccessNoLock(value);
			value.RemoveOutput(_ToRemove);
		}
	}
}
