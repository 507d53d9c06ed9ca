/*
 * Checks that a reliable data channel, a list of channels and audio capture initialize args each
 * survive a ToJson and FromJson round trip with every value that was set still intact.
 */
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	public class WebRTCJsonTests
	{
		[Fact]
		public void ChannelsAndArgsRoundTripThroughJson()
		{
			ReliableDataChannel channel = new ReliableDataChannel(true, "chat", "text");
			ReliableDataChannel channelBack = ReliableDataChannel.FromJson(channel.ToJson());
			Assert.True(channelBack.Unordered);
			Assert.Equal("chat", channelBack.Label);
			Assert.Equal("text", channelBack.Subprotocol);
			// Two channels serialized together must come back in the same order; the second is
			// built from a label alone.
			ReliableDataChannel[] channels = ReliableDataChannel.FromJsonMultiple(ReliableDataChannel.ToJsonMultiple(new ReliableDataChannel[] { channel, new ReliableDataChannel("files") }));
			Assert.Equal(new string[] { "chat", "files" }, new string[] { channels[0].Label, channels[1].Label });

			// Each field gets its own distinct nonzero value, so a swapped or dropped field shows
			// up as a wrong number.
			AudioCaptureInitializeArgs args = new AudioCaptureInitializeArgs() { ClockRate = 48000, Channels = 2, DeviceNumber = 1, Video = true, VideoWidth = 640, VideoHeight = 480 };
			AudioCaptureInitializeArgs argsBack = AudioCaptureInitializeArgs.FromJson(args.ToJson());
			Assert.Equal(48000, argsBack.ClockRate);
			Assert.Equal(2, argsBack.Channels);
			Assert.Equal(1, argsBack.DeviceNumber);
			Assert.True(argsBack.Video);
			Assert.Equal(640, argsBack.VideoWidth);
			Assert.Equal(480, argsBack.VideoHeight);
		}
	}
}
