/*
 * Adds no behaviour of its own; it passes the path and codec to the IVF video render provider.
 */
namespace VALMEBEX.IceLink.WebRTC
{
    public class IvfVideoRecordingProvider : IvfVideoRenderProvider
    {
        public IvfVideoRecordingProvider(string path, VideoCodec codec)
            : base(path, codec)
        {
        }
    }
}
