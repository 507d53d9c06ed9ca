using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Base of the providers that send data channel frames.
	/// </summary>
	internal abstract class DataChannelRenderProvider : RenderProvider
	{
		private object _InitializedLock = new object();
		private bool _Initialized;
		private object _DestroyedLock = new object();
		private bool _Destroyed;

		protected DataChannelRenderProvider()
		{
		}

		public abstract void Initialize(DataChannelRenderInitializeArgs renderArgs);
		internal bool InitializeInternal(DataChannelRenderInitializeArgs renderArgs)
		{
			lock (_InitializedLock)
			{
				if (_Initialized)
				{
					return false;
				}
				_Initialized = true;
				Initialize(renderArgs);
			}
			return true;
		}

		/// <summary>
		/// Sends a frame; returns the payload bytes sent, or -1 on error.
		/// </summary>
		public abstract int Render(DataChannelBuffer frame);

		public abstract void Destroy();
		internal bool DestroyInternal()
		{
			lock (_DestroyedLock)
			{
				if (_Destroyed)
				{
					return false;
				}
				_Destroyed = true;
				Destroy();
			}
			return true;
		}
	}
}
