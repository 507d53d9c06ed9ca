/*
 * Places local and remote video controls inside a Windows Forms container and lays them out again
 * whenever the container is resized. ApplyLayout asks the base class for frames sized to the
 * client area and copies each frame's position and size onto its control. SafeInvoke runs actions
 * on the control's UI thread and also backs RunOnUIThread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace VALMEBEX.IceLink.WebRTC {
	public class LayoutManager : BaseLayoutManager {
		public Control Container {
			get;
			private set;
		}

		public LayoutManager(Control container)
			: this(container, null) {

		}

		public LayoutManager(Control container, LayoutPreset preset)
			: base(preset) {

			if (container == null) {
				throw new Exception("Container cannot be null.");
			}
			Container = container;
			Container.Resize += (s, e) => { DoLayout(); };
		}

		public override void AddToContainer(object control) {
			Container.Controls.Add((Control)control);
		}

		public override void RemoveFromContainer(object control) {
			Container.Controls.Remove((Control)control);
		}

		public override void RunOnUIThread(DoubleAction<object, object> action, object arg1, object arg2) {
			SafeInvoke(Container, () => action(arg1, arg2));
		}

		public override void ApplyLayout() {
			//apply container layout
			Control localVideoControl = (Control)GetLocalVideoControl();
			object[] remoteVideoControls = GetRemoteVideoControls();
			// Remote frames are matched to remote controls by index, and the frame count comes
			// from the number of remote controls passed here.
			Layout layout = GetLayout(Container.ClientSize.Width, Container.ClientSize.Height, remoteVideoControls.Length);

			//apply local layout
			if (localVideoControl != null) {
				LayoutFrame localFrame = layout.LocalFrame;
				localVideoControl.Location = new Point(localFrame.X, localFrame.Y);
				localVideoControl.Width = localFrame.Width;
				localVideoControl.Height = localFrame.Height;

				if (Mode == LayoutMode.FloatLocal) {
					localVideoControl.BringToFront();
				}
			}

			//apply remote layout
			LayoutFrame[] remoteFrames = layout.RemoteFrames;
			for (int a = 0; a < remoteFrames.Length; a++) {
				LayoutFrame remoteFrame = remoteFrames[a];
				Control remoteVideoControl = (Control)remoteVideoControls[a];
				remoteVideoControl.Location = new Point(remoteFrame.X, remoteFrame.Y);
				remoteVideoControl.Width = remoteFrame.Width;
				remoteVideoControl.Height = remoteFrame.Height;

				// Under FloatRemote each remote control is raised in turn, so the last one in the
				// list ends up on top.
				if (Mode == LayoutMode.FloatRemote) {
					remoteVideoControl.BringToFront();
				}
			}
		}

		public static void SafeInvoke(Control control, EmptyAction action) {
			SafeInvoke(control, action, false);
		}

		public static void SafeInvoke(Control control, EmptyAction action, bool forceSync) {
			SafeInvoke(control, action, forceSync, false);
		}

		/// <summary>
		/// Off the UI thread, the action is marshaled through Invoke, which blocks until it has
		/// run, or through BeginInvoke, which returns at once. The marshaled call re-enters with
		/// default flags, so runIfNoHandle is false there. On the UI thread the action runs only on
		/// an undisposed control that has a handle, unless runIfNoHandle allows a missing handle. A
		/// null control does nothing.
		/// </summary>
		public static void SafeInvoke(Control control, EmptyAction action, bool forceSync, bool runIfNoHandle) {
			if (control != null) {
				if (control.InvokeRequired) {
					if (forceSync) {
						control.Invoke((EmptyAction)(() => { SafeInvoke(control, action); }));
					}
					else {
						control.BeginInvoke((EmptyAction)(() => { SafeInvoke(control, action); }));
					}
				}
				else if (!control.IsDisposed && (control.IsHandleCreated || runIfNoHandle)) {
					action();
				}
			}
		}
	}
}
