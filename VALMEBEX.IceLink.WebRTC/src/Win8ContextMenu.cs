/*
 * Keeps popup-menu commands for muting and for switching devices on a media stream. The toggle
 * handlers act on the remote stream when one is set and otherwise on the local stream. The
 * mute-change callbacks relabel the toggle commands on the UI thread.
 */
using Windows.Storage;
using Windows.System;
using Windows.UI.Popups;
using Windows.UI.Xaml.Input;

namespace VALMEBEX.IceLink.WebRTC {
	/// <summary>
	/// A Windows 8 context menu.
	/// </summary>
	public class Win8ContextMenu : BaseContextMenu {
    private Windows.UI.Xaml.FrameworkElement Control;
    private LocalMediaStream LocalStream;
    private MediaStream RemoteStream;
    private Windows.UI.Popups.PopupMenu Menu;
    private Windows.UI.Popups.UICommand ToggleAudio;
    private Windows.UI.Popups.UICommand ToggleVideo;
    private Windows.UI.Popups.UICommand AudioDevices;
    private Windows.UI.Popups.UICommand VideoDevices;
    private const string MuteAudioText = "Mute Audio";
    private const string UnmuteAudioText = "Unmute Audio";
    private const string MuteVideoText = "Mute Video";
    private const string UnmuteVideoText = "Unmute Video";

    private void OnAudioMuteChange(MediaStream media) {
      // SafeInvoke runs the update at once on the UI thread; otherwise it queues the update
      // without waiting, since forceSync is false.
      Win8LayoutManager.SafeInvoke(() => {
        bool audioMute = media.AudioIsMuted;
        // If the command has not been created, the label update is skipped.
        if (ToggleAudio != null) {
          ToggleAudio.Label = audioMute ? UnmuteAudioText : MuteAudioText;
        }
      }, false);
    }

    private void OnVideoMuteChange(MediaStream media) {
      Win8LayoutManager.SafeInvoke(() => {
        bool videoMute = media.VideoIsMuted;
        if (ToggleVideo != null) {
          ToggleVideo.Label = videoMute ? UnmuteVideoText : MuteVideoText;
        }
      }, false);
    }

    /// <summary>
		/// Creates a new instance of the <see cref="Win8ContextMenu" /> class.
		/// </summary>
		public Win8ContextMenu() : base() {

    }

    private void OnToggleAudio(IUICommand command) {
      // A set RemoteStream takes precedence, so LocalStream is used only when RemoteStream is null
      // and must then be non-null.
      if (RemoteStream == null) {
        LocalStream.ToggleAudioMute();
      } else {
        RemoteStream.ToggleAudioMute();
      }
    }

    private void OnToggleVideo(IUICommand command) {
      if (RemoteStream == null) {
        LocalStream.ToggleVideoMute();
        // For the local stream, the video mute and the preview mute are toggled together.
        LocalStream.ToggleVideoPreviewMute();
      } else {
        RemoteStream.ToggleVideoMute();
      }
    }

    /// <summary>
    /// Device switching always acts on LocalStream, whether or not RemoteStream is set.
    /// </summary>
    private void OnUseNextAudioDevice(IUICommand command) {
      LocalStream.UseNextAudioDevice();
    }

    private void OnUseNextVideoDevice(IUICommand command) {
      LocalStream.UseNextVideoDevice();
    }
  }
}
