using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A codec.
	/// </summary>
	public abstract class Codec
	{
		#region Fields

		/// <summary>
		/// Volatile flags let DestroyInternal wait for an encode or decode running on another
		/// thread.
		/// </summary>
		internal volatile bool _Destroying = false;
		internal volatile bool _Encoding = false;
		internal volatile bool _Decoding = false;

		#endregion
		#region Constructors

		/// <summary>
		/// Creates a new codec.
		/// </summary>
		protected Codec()
			: base()
		{
			// DO NOTHING.
		}

		#endregion
		#region Properties
		
		/// <summary>
		/// Gets the codec usage.
		/// </summary>
		public CodecUsage Usage
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the conference.
		/// </summary>
		public Conference Conference
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the link.
		/// </summary>
		public Link Link
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the peer ID.
		/// </summary>
		public string PeerId
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the peer state.
		/// </summary>
		public object PeerState
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the encoding name.
		/// </summary>
		public string EncodingName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the clock rate.
		/// </summary>
		public int ClockRate
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the payload type.
		/// </summary>
		public int PayloadType
		{
			get;
			set;
		}

		/// <summary>
		/// Gets whether or not the codec has been initialized.
		/// </summary>
		public bool Initialized
		{
			get;
			private set;
		}

		#endregion
		#region Methods

		internal bool InitializeBase(CodecUsage usage, Conference conference, Link link, string peerId, object peerState, string encodingName, int clockRate)
		{
			if (!Initialized)
			{
				// Set before validation, so a call that throws still marks the codec as
				// initialized and later calls return false.
				Initialized = true;

				if (string.IsNullOrEmpty(encodingName))
				{
					throw new Exception("Invalid encoding name.");
				}
				if (clockRate <= 0)
				{
					throw new Exception("Invalid clock rate.");
				}

				Usage = usage;
				Conference = conference;
				Link = link;
				PeerId = peerId;
				PeerState = peerState;
				EncodingName = encodingName;
				ClockRate = clockRate;

				return true;
			}
			return false;
		}

		internal void DestroyInternal()
		{
			_Destroying = true;
			// Waits in 1 ms steps until no encode or decode is in flight, so Destroy never runs
			// while a codec call is using it.
			while (_Encoding || _Decoding)
			{
				try
				{
					ManagedThread.Sleep(1);
				}
				catch (Exception)
				{
					// DO NOTHING.
				}
			}
			Destroy();
		}

		/// <summary>
		/// Processes RTCP.
		/// </summary>
		/// <param name="packets">RTCP packets.</param>
		public abstract void ProcessRTCP(RTCPPacket[] packets);

		/// <summary>
		/// Destroys the codec.
		/// </summary>
		public abstract void Destroy();

		#endregion
	}
}
