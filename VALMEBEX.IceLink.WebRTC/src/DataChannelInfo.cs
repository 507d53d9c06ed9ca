using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Describes one RTP data channel of a <see cref="DataChannelStream"/>: its label, and the
	/// SSRC and CNAME that it is announced with in the SDP.
	/// </summary>
	public class DataChannelInfo
	{
		/// <summary>
		/// Creates a new data channel description with a random SSRC and CNAME.
		/// </summary>
		/// <param name="label">The label both peers know the channel by.</param>
		public DataChannelInfo(string label)
		{
			Label = label;
			// SSRCs are 32-bit unsigned values.
			SynchronizationSource = LockedRandomizer.NextLong() & 0xFFFFFFFFL;
			Cname = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Gets or sets the label both peers know the channel by.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Gets or sets the canonical name announced with the SSRC.
		/// </summary>
		public string Cname { get; set; }

		/// <summary>
		/// Gets or sets the SSRC the channel sends with.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Gets or sets the handler called with each text received on the channel.
		/// </summary>
		public SingleAction<DataChannelReceiveArgs> OnReceive { get; set; }

		internal void RaiseOnReceive(Link link, string data)
		{
			SingleAction<DataChannelReceiveArgs> ev = OnReceive;
			if (ev != null)
			{
				try
				{
					ev(new DataChannelReceiveArgs { Link = link, Conference = link.Conference, ChannelInfo = this, Data = data, DynamicProperties = ((Dynamic)link).DynamicProperties });
				}
				catch (Exception ex)
				{
					AsyncException.AsyncThrow(ex, "DataChannelInfo -> OnReceive");
				}
			}
		}
	}
}
