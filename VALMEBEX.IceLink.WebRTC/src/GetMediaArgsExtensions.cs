using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC
{
    ///<summary>
    /// Extension methods for GetMediaArgs.
    ///</summary>
    public static class GetMediaArgsExtensions
    {
        ///<summary>
        /// Sets the video height and width based upon the provided video preset.
        ///</summary>
        public static void SetVideoPreset(this GetMediaArgs self, string videoPreset)
        {
            // Compares against AVCaptureSession preset strings. Low and 352x288 give 192x144,
            // Medium gives 480x360, and any other value, including null or an unknown preset,
            // gives 640x480.
            if (videoPreset == (string)AVFoundation.AVCaptureSession.PresetLow
                || videoPreset == (string)AVFoundation.AVCaptureSession.Preset352x288)
            {
                self.VideoWidth = 192;
                self.VideoHeight = 144;
            }
            else if (videoPreset == (string)AVFoundation.AVCaptureSession.PresetMedium)
            {
                self.VideoWidth = 480;
                self.VideoHeight = 360;
            }
            else
            {
                self.VideoWidth = 640;
                self.VideoHeight = 480;
            }
        }
    }
}
