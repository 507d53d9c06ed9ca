/*
 * Builds a right-click WinForms menu for one media stream and keeps it in step with that stream.
 * Attach stores the control and stream, creates audio and video mute toggles and, for a local
 * stream only, submenus listing the audio and video devices with the current one checked. It then
 * subscribes to the stream's mute and device-change events, so labels and check marks follow
 * changes made anywhere. Those updates run through LayoutManager.SafeInvoke on the Menu. Detach
 * only removes the mouse handler; the stream subscriptions stay in place.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A WinForms-based context menu.
	/// </summary>
	public class ContextMenu
		: BaseContextMenu
	{
		/// <summary>
		/// The toggle items are created with the Mute labels whatever the stream's starting state;
		/// OnAudioMuteChange and OnVideoMuteChange switch them only once a mute or unmute event
		/// arrives.
		/// </summary>
		private const string MuteAudioText = "Mute Audio";
		private const string UnmuteAudioText = "Unmute Audio";
		private const string MuteVideoText = "Mute Video";
		private const string UnmuteVideoText = "Unmute Video";

		private Control Control;
		private LocalMediaStream LocalStream;
		private MediaStream RemoteStream;
		private ContextMenuStrip Menu;
		private ToolStripMenuItem ToggleAudio;
		private ToolStripMenuItem ToggleVideo;
		private ToolStripMenuItem AudioDevices;
		private ToolStripMenuItem VideoDevices;

		/// <summary>
		/// Attaches the context menu to a control and media stream.
		/// </summary>
		/// <param name="control">The control to attach to.</param>
		/// <param name="mediaStream">The media stream to attach to.</param>
		public void Attach(Control control, MediaStream mediaStream)
		{
			Control = control;
			// A LocalMediaStream goes into LocalStream and any other stream into RemoteStream.
			// From here on, RemoteStream == null is the test for local mode.
			if (mediaStream is LocalMediaStream)
			{
				LocalStream = (LocalMediaStream)mediaStream;
			}
			else
			{
				RemoteStream = mediaStream;
			}

			int audioDeviceNumber = 0;
			int videoDeviceNumber = 0;
			string[] audioDeviceNames = null;
			string[] videoDeviceNames = null;
			// Device numbers and names are read only for a local stream. For a remote stream the
			// name arrays stay null, so no separator or device submenus are added below.
			if (RemoteStream == null)
			{
				audioDeviceNumber = LocalStream.GetAudioDeviceNumber();
				videoDeviceNumber = LocalStream.GetVideoDeviceNumber();
				audioDeviceNames = LocalStream.GetAudioDeviceNames();
				videoDeviceNames = LocalStream.GetVideoDeviceNames();
			}

			Menu = new ContextMenuStrip();
			ToggleAudio = new ToolStripMenuItem(MuteAudioText);
			ToggleVideo = new ToolStripMenuItem(MuteVideoText);
			Menu.Items.Add(ToggleAudio);
			Menu.Items.Add(ToggleVideo);

			ToggleAudio.Click += delegate(object s, EventArgs e)
			{
				if (RemoteStream == null)
				{
					LocalStream.ToggleAudioMute();
				}
				else
				{
					RemoteStream.ToggleAudioMute();
				}
			};
			ToggleVideo.Click += delegate(object s, EventArgs e)
			{
				if (RemoteStream == null)
				{
					LocalStream.ToggleVideoMute();
					// For a local stream, the video toggle also flips the preview mute, so the
					// local preview follows the outgoing video.
					LocalStream.ToggleVideoPreviewMute();
				}
				else
				{
					RemoteStream.ToggleVideoMute();
				}
			};

			if (audioDeviceNames != null || videoDeviceNames != null)
			{
				Menu.Items.Add(new ToolStripSeparator());

				if (audioDeviceNames != null)
				{
					AudioDevices = new ToolStripMenuItem("Audio Device");
					Menu.Items.Add(AudioDevices);

					int i = 0;
					foreach (string audioDeviceName in audioDeviceNames)
					{
						ToolStripMenuItem tempAudioDevice = new ToolStripMenuItem(audioDeviceName);
						AudioDevices.DropDownItems.Add(tempAudioDevice);
						// The entry whose position equals the current device number is checked.
						// For example, device number 1 checks the second name; a number outside
						// the list checks none.
						if (i == audioDeviceNumber)
						{
							tempAudioDevice.CheckState = System.Windows.Forms.CheckState.Checked;
						}
						tempAudioDevice.Click += delegate(object s, EventArgs e)
						{
							ToolStripMenuItem senderItem = s as ToolStripMenuItem;
							// The index is found from the item's position in its owner's drop-down
							// when it is clicked, not from i. The handler captures the variable i
							// itself, which has already been incremented past the last item by the
							// time any click happens.
							int deviceIndex = (senderItem.OwnerItem as ToolStripMenuItem).DropDownItems.IndexOf(senderItem);
							LocalStream.SetAudioDeviceNumber(deviceIndex);
						};
						i++;
					}
				}

				if (videoDeviceNames != null)
				{
					VideoDevices = new ToolStripMenuItem("Video Device");
					Menu.Items.Add(VideoDevices);

					int i = 0;
					foreach (string videoDeviceName in videoDeviceNames)
					{
						ToolStripMenuItem tempVideoDevice = new ToolStripMenuItem(videoDeviceName);
						VideoDevices.DropDownItems.Add(tempVideoDevice);
						if (i == videoDeviceNumber)
						{
							tempVideoDevice.CheckState = System.Windows.Forms.CheckState.Checked;
						}
						tempVideoDevice.Click += delegate(object s, EventArgs e)
						{
							ToolStripMenuItem senderItem = s as ToolStripMenuItem;
							int deviceIndex = (senderItem.OwnerItem as ToolStripMenuItem).DropDownItems.IndexOf(senderItem);
							LocalStream.SetVideoDeviceNumber(deviceIndex);
						};
						i++;
					}
				}
			}

			if (RemoteStream == null)
			{
				// When the device number changes, every entry is set again: the one at the new
				// number is checked and all others are unchecked, so at most one stays checked.
				LocalStream.OnAudioDeviceNumberChanged += delegate(AudioDeviceNumberChangedArgs e)
				{
					LayoutManager.SafeInvoke(Menu, new EmptyAction(delegate()
					{
						if (AudioDevices != null)
						{
							for (int i = 0; i < AudioDevices.DropDownItems.Count; i++)
							{
								ToolStripMenuItem deviceItem = (ToolStripMenuItem)AudioDevices.DropDownItems[i];
								deviceItem.CheckState = i == e.DeviceNumber ? CheckState.Checked : CheckState.Unchecked;
							}
						}
					}));
				};
				LocalStream.OnVideoDeviceNumberChanged += delegate(VideoDeviceNumberChangedArgs e)
				{
					LayoutManager.SafeInvoke(Menu, new EmptyAction(delegate()
					{
						if (VideoDevices != null)
						{
							for (int i = 0; i < VideoDevices.DropDownItems.Count; i++)
							{
								ToolStripMenuItem deviceItem = (ToolStripMenuItem)VideoDevices.DropDownItems[i];
								deviceItem.CheckState = i == e.DeviceNumber ? CheckState.Checked : CheckState.Unchecked;
							}
						}
					}));
				};
				// Each handler is removed before it is added. Delegates to the same instance
				// method compare equal, so calling Attach again with the same stream leaves a
				// single subscription per event rather than two.
				LocalStream.OnAudioMuted -= new SingleAction<MediaStream>(OnAudioMuteChange);
				LocalStream.OnVideoMuted -= new SingleAction<MediaStream>(OnVideoMuteChange);
				LocalStream.OnAudioUnmuted -= new SingleAction<MediaStream>(OnAudioMuteChange);
				LocalStream.OnVideoUnmuted -= new SingleAction<MediaStream>(OnVideoMuteChange);
				LocalStream.OnAudioMuted += new SingleAction<MediaStream>(OnAudioMuteChange);
				LocalStream.OnVideoMuted += new SingleAction<MediaStream>(OnVideoMuteChange);
				LocalStream.OnAudioUnmuted += new SingleAction<MediaStream>(OnAudioMuteChange);
				LocalStream.OnVideoUnmuted += new SingleAction<MediaStream>(OnVideoMuteChange);
			}
			else
			{
				RemoteStream.OnAudioMuted -= new SingleAction<MediaStream>(OnAudioMuteChange);
				RemoteStream.OnVideoMuted -= new SingleAction<MediaStream>(OnVideoMuteChange);
				RemoteStream.OnAudioUnmuted -= new SingleAction<MediaStream>(OnAudioMuteChange);
				RemoteStream.OnVideoUnmuted -= new SingleAction<MediaStream>(OnVideoMuteChange);
				RemoteStream.OnAudioMuted += new SingleAction<MediaStream>(OnAudioMuteChange);
				RemoteStream.OnVideoMuted += new SingleAction<MediaStream>(OnVideoMuteChange);
				RemoteStream.OnAudioUnmuted += new SingleAction<MediaStream>(OnAudioMuteChange);
				RemoteStream.OnVideoUnmuted += new SingleAction<MediaStream>(OnVideoMuteChange);
			}

			// Removing before adding keeps a single click handler on the control if Attach runs
			// more than once.
			Control.MouseClick -= new MouseEventHandler(OnMouseClick);
			Control.MouseClick += new MouseEventHandler(OnMouseClick);
		}

		/// <summary>
		/// Detaches the context menu from a control and media stream.
		/// </summary>
		public void Detach()
		{
			Control.MouseClick -= new MouseEventHandler(OnMouseClick);
		}

		private void OnMouseClick(object sender, MouseEventArgs e)
		{
			// Only a right click opens the menu, shown at the cursor's screen position.
			if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				Menu.Show(System.Windows.Forms.Cursor.Position);
			}
		}

		private void OnAudioMuteChange(MediaStream media)
		{
			LayoutManager.SafeInvoke(Menu, new EmptyAction(delegate()
			{
				// The label comes from the stream's current state rather than being flipped, so
				// the audio and video mute handlers can each serve both the muted and the unmuted
				// event. A muted stream shows the Unmute text.
				bool isMuted = media.AudioIsMuted;
				if (ToggleAudio != null)
				{
					ToggleAudio.Text = isMuted ? UnmuteAudioText : MuteAudioText;
				}
			}));
		}

		private void OnVideoMuteChange(MediaStream media)
		{
			LayoutManager.SafeInvoke(Menu, new EmptyAction(delegate()
			{
				bool isMuted = media.VideoIsMuted;
				if (ToggleVideo != null)
				{
					ToggleVideo.Text = isMuted ? UnmuteVideoText : MuteVideoText;
				}
			}));
		}
	}
}
