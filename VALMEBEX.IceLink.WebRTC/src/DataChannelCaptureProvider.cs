/*
 * Base for data-channel frame sources that guards the subclass's Initialize, Start, Stop and
 * Destroy with state flags. Each internal wrapper takes its flag's lock and returns false if the
 * state already matches. Otherwise it sets the flag and calls the subclass, still under the lock.
 * Start and Stop share one flag, so they alternate. The initialized and destroyed flags are never
 * cleared, so those steps run once. Frames reach OnFrame subscribers through RaiseFrame.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	internal abstract class DataChannelCaptureProvider : CaptureProvider
	{
		public abstract String GetLabel();

		protected DataChannelCaptureProvider()
		{
		}

		private Object _InitializedLock = new Object();
		private Boolean _Initialized = false;
		public Boolean IsInitialized
		{
			get
			{
				lock (_InitializedLock)
				{
					return _Initialized;
				}
			}
		}

		private Object _RunningLock = new Object();
		private Boolean _Running = false;
		public Boolean IsRunning
		{
			get
			{
				lock (_RunningLock)
				{
					return _Running;
				}
			}
		}

		private Object _DestroyedLock = new Object();
		private Boolean _Destroyed = false;
		public Boolean IsDestroyed
		{
			get
			{
				lock (_DestroyedLock)
				{
					return _Destroyed;
				}
			}
		}

		public event DoubleAction<DataChannelCaptureProvider, DataChannelBuffer> OnFrame;
		protected void RaiseFrame(DataChannelBuffer buffer)
		{
			// Reading the event into a local keeps the null check and the call on the same
			// delegate even if a handler detaches in between.
			var onFrame = OnFrame;
			if (onFrame != null) onFrame(this, buffer);
		}

		public abstract void Initialize(DataChannelCaptureInitializeArgs captureArgs);
		internal Boolean InitializeInternal(DataChannelCaptureInitializeArgs captureArgs)
		{
			lock (_InitializedLock)
			{
				if (_Initialized)
				{
					return false;
				}
				// The flag is set before the subclass call, so it stays set even if that call
				// throws.
				_Initialized = true;
				Initialize(captureArgs);
			}
			return true;
		}

		public abstract void Start();
		internal Boolean StartInternal()
		{
			lock (_RunningLock)
			{
				if (_Running)
				{
					return false;
				}
				_Running = true;
				Start();
			}
			return true;
		}

		public abstract void Stop();
		internal Boolean StopInternal()
		{
			lock (_RunningLock)
			{
				if (!_Running)
				{
					return false;
				}
				_Running = false;
				Stop();
			}
			return true;
		}

		public abstract void Destroy();
		internal Boolean DestroyInternal()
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
