/*
 * Builds a WPF context menu for a video element, with mute toggles for audio and video and, for a
 * local stream, submenus to pick the audio and video device. Attach records the element and
 * stream, creates the items, subscribes to the stream's device and mute events, and sets the menu
 * on the element. The event handlers update checkmarks and labels through the menu's dispatcher,
 * so the changes run on the menu's thread. Detach only clears the element's menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VALMEBEX.IceLink.WebRTC {
	public class WpfContextMenu : BaseContextMenu {
		private const string MuteAudioText = "Mute Audio";
		private const string UnmuteAudioText = "Unmute Audio";
		private const string MuteVideoText = "Mute Video";
		private const string UnmuteVideoText = "Unmute Video";

		private FrameworkElement Control;
		private LocalMediaStream LocalStream;
		private MediaStream RemoteStream;

		private System.Windows.Controls.ContextMenu Menu;
		private MenuItem ToggleAudio;
		private MenuItem ToggleVideo;
		private MenuItem AudioDevices;
		private MenuItem VideoDevices;

		/// <summary>
		/// RemoteStream stays null for a local stream, and the rest of Attach and the click
		/// handlers test RemoteStream == null to choose which stream to act on.
		/// </summary>
		public void Attach(FrameworkElement control, MediaStream mediaStream) {
			//set media stream
			Control = control;
			if (mediaStream is LocalMediaStream) {
				LocalStream = (LocalMediaStream)mediaStream;
			}
			else {
				RemoteStream = mediaStream;
			}

			//populate required variables
			int audioDeviceNumber = 0;
			int videoDeviceNumber = 0;
			string[] audioDeviceNames = null;
			string[] videoDeviceNames = null;
			// Device lists are read only for a local stream; for a remote one the names stay null
			// and no device submenus are built.
			if (RemoteStream == null) {
				audioDeviceNumber = LocalStream.GetAudioDeviceNumber();
				videoDeviceNumber = LocalStream.GetVideoDeviceNumber();
				audioDeviceNames = LocalStream.GetAudioDeviceNames();
				videoDeviceNames = LocalStream.GetVideoDeviceNames();
			}

			//build out menu items
			Menu = new System.Windows.Controls.ContextMenu();

			ToggleAudio = new MenuItem() { Header = MuteAudioText };
			ToggleVideo = new MenuItem() { Header = MuteVideoText };
			Menu.Items.Add(ToggleAudio);
			Menu.Items.Add(ToggleVideo);
			ToggleAudio.Click += (s, e) => {
				if (RemoteStream == null) {
					LocalStream.ToggleAudioMute();
				}
				else {
					RemoteStream.ToggleAudioMute();
				}
			};
			ToggleVideo.Click += (s, e) => {
				if (RemoteStream == null) {
					LocalStream.ToggleVideoMute();
					LocalStream.ToggleVideoPreviewMute();
				}
				else {
					RemoteStream.ToggleVideoMute();
				}
			};

			if (audioDeviceNames != null || videoDeviceNames != null) {
				Menu.Items.Add(new Separator());
				if (audioDeviceNames != null) {
					AudioDevices = new MenuItem() { Header = "Audio Device" };
					Menu.Items.Add(AudioDevices);

					int audioCounter = 0;
					foreach (string audioDeviceName in audioDeviceNames) {
						MenuItem audioMenu = new MenuItem() { Header = audioDeviceName };
						AudioDevices.Items.Add(audioMenu);

						// The device number is used as an index into the names array, so device 1
						// checks the second item; a number outside the array checks none.
						if (audioCounter == audioDeviceNumber) {
							audioMenu.IsChecked = true;
						}

						audioMenu.Click += (s, e) => {
							MenuItem source = s as MenuItem;
							// The index is the item's position in its submenu. It matches the
							// name's position because the items were added in array order.
							int index = (source.Parent as MenuItem).Items.IndexOf(source);
							LocalStream.SetAudioDeviceNumber(index);
						};

						audioCounter++;
					}
				}

				if (videoDeviceNames != null) {
					VideoDevices = new MenuItem() { Header = "Video Device" };
					Menu.Items.Add(VideoDevices);

					int videoCounter = 0;
					foreach (string videoDeviceName in videoDeviceNames) {
						MenuItem videoMenu = new MenuItem() { Header = videoDeviceName };
						VideoDevices.Items.Add(videoMenu);

						if (videoCounter == videoDeviceNumber) {
							videoMenu.IsChecked = true;
						}

						videoMenu.Click += (s, e) => {
							MenuItem source = s as MenuItem;
							int index = (source.Parent as MenuItem).Items.IndexOf(source);
							LocalStream.SetVideoDeviceNumber(index);
						};

						videoCounter++;
					}
				}
			}

			//add events/hooks
			if (RemoteStream == null) {
				LocalStream.OnAudioDeviceNumberChanged += (AudioDeviceNumberChangedArgs e) => {
					Menu.Dispatcher.BeginInvoke(new Action(() => {
						if (AudioDevices != null) {
							for (int a = 0; a < AudioDevices.Items.Count; a++) {
								MenuItem menu = (MenuItem)AudioDevices.Items[a];
								// Only the item at the new device number is checked and the others
								// are cleared, e.g. switching to device 2 of 3 gives unchecked,
								// unchecked, checked.
								menu.IsChecked = (a == e.DeviceNumber);
							}
						}
					}));
				};
				LocalStream.OnVideoDeviceNumberChanged += (VideoDeviceNumberChangedArgs e) => {
					Menu.Dispatcher.BeginInvoke(new Action(() => {
						if (VideoDevices != null) {
							for (int a = 0; a < VideoDevices.Items.Count; a++) {
								MenuItem menu = (MenuItem)VideoDevices.Items[a];
								menu.IsChecked = (a == e.DeviceNumber);
							}
						}
					}));
				};

				// Removing each handler before adding it keeps a single subscription per handler
				// if Attach runs again on the same stream.
				LocalStream.OnAudioMuted -= OnAudioMuteChange;
				LocalStream.OnVideoMuted -= OnVideoMuteChange;
				LocalStream.OnAudioUnmuted -= OnAudioMuteChange;
				LocalStream.OnVideoUnmuted -= OnVideoMuteChange;
				LocalStream.OnAudioMuted += OnAudioMuteChange;
				LocalStream.OnVideoMuted += OnVideoMuteChange;
				LocalStream.OnAudioUnmuted += OnAudioMuteChange;
				LocalStream.OnVideoUnmuted += OnVideoMuteChange;
			}
			else {
				RemoteStream.OnAudioMuted -= OnAudioMuteChange;
				RemoteStream.OnVideoMuted -= OnVideoMuteChange;
				RemoteStream.OnAudioUnmuted -= OnAudioMuteChange;
				RemoteStream.OnVideoUnmuted -= OnVideoMuteChange;
				RemoteStream.OnAudioMuted += OnAudioMuteChange;
				RemoteStream.OnVideoMuted += OnVideoMuteChange;
				RemoteStream.OnAudioUnmuted += OnAudioMuteChange;
				RemoteStream.OnVideoUnmuted += OnVideoMuteChange;
			}

			// The menu is assigned last, after all its items and handlers exist.
			Control.ContextMenu = Menu;
		}

		public void Detach() {
			Control.ContextMenu = null;
		}

		private void OnAudioMuteChange(MediaStream media) {
			Menu.Dispatcher.BeginInvoke(new Action(() => {
				bool muted = media.AudioIsMuted;
				if (ToggleAudio != null) {
					// The header names the action a click would take, so a muted stream shows the
					// unmute text.
					ToggleAudio.Header = (muted) ? UnmuteAudioText : MuteAudioText;
				}
			}));
		}

		private void OnVideoMuteChange(MediaStream media) {
			Menu.Dispatcher.BeginInvoke(new Action(() => {
				bool muted = media.VideoIsMuted;
				if (ToggleVideo != null) {
					ToggleVideo.Header = (muted) ? UnmuteVideoText : MuteVideoText;
				}
			}));
		}
	}
}
