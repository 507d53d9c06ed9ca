/*
 * The WPF counterpart of the Windows Forms layout manager. It positions local and remote video
 * elements on a Canvas using frames from the base layout, recomputes them on every size change,
 * and sets the Canvas z-order for the floating modes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace VALMEBEX.IceLink.WebRTC {
	public class WpfLayoutManager : BaseLayoutManager {
		public Canvas Container {
			get;
			private set;
		}

		public WpfLayoutManager(Canvas container)
			: this(container, null) {

		}
		
		public WpfLayoutManager(Canvas container, LayoutPreset preset)
			: base(preset) {

			if (container == null) {
				throw new Exception("Container cannot be null.");
			}
			Container = container;
			Container.SizeChanged += (s, e) => { DoLayout(); };
		}

		public override void AddToContainer(object control) {
			Container.Children.Add((FrameworkElement)control);
		}

		public override void RemoveFromContainer(object control) {
			Container.Children.Remove((FrameworkElement)control);
		}

		public override void RunOnUIThread(DoubleAction<object, object> action, object arg1, object arg2) {
			// Always posted asynchronously through the dispatcher, even when the caller is already
			// on the UI thread.
			Container.Dispatcher.BeginInvoke(new EmptyAction(() => action(arg1, arg2)));
		}

		public override void ApplyLayout() {
			//apply container layout
			FrameworkElement localVideoControl = (FrameworkElement)GetLocalVideoControl();
			object[] remoteVideoControls = GetRemoteVideoControls();
			// ActualWidth and ActualHeight are truncated to whole pixels, e.g. 800.6 becomes 800.
			Layout layout = GetLayout((int)Container.ActualWidth, (int)Container.ActualHeight, remoteVideoControls.Length);

			//apply local layout
			if (localVideoControl != null) {
				LayoutFrame localFrame = layout.LocalFrame;
				localVideoControl.Width = localFrame.Width;
				localVideoControl.Height = localFrame.Height;
				Canvas.SetTop(localVideoControl, localFrame.Y);
				Canvas.SetLeft(localVideoControl, localFrame.X);
				if (Mode == LayoutMode.FloatLocal) {
					// In FloatLocal, the remotes take z-indexes 0 to n-1 and the local element
					// takes n, so it sits above all of them; with two remotes that is 0, 1 and 2.
					// FloatRemote reverses this, putting the local at 0 and the remotes at 1 to n.
					// Other modes leave the z-index unchanged.
					localVideoControl.SetValue(Canvas.ZIndexProperty, remoteVideoControls.Length);
				}
				else if (Mode == LayoutMode.FloatRemote) {
					localVideoControl.SetValue(Canvas.ZIndexProperty, 0);
				}
			}

			//apply remote layout
			LayoutFrame[] remoteFrames = layout.RemoteFrames;
			for (int a = 0; a < remoteFrames.Length; a++) {
				LayoutFrame remoteFrame = remoteFrames[a];
				FrameworkElement remoteVideoControl = (FrameworkElement)remoteVideoControls[a];
				remoteVideoControl.Width = remoteFrame.Width;
				remoteVideoControl.Height = remoteFrame.Height;
				Canvas.SetTop(remoteVideoControl, remoteFrame.Y);
				Canvas.SetLeft(remoteVideoControl, remoteFrame.X);

				if (Mode == LayoutMode.FloatLocal) {
					remoteVideoControl.SetValue(Canvas.ZIndexProperty, a);
				}
				else if (Mode == LayoutMode.FloatRemote) {
					remoteVideoControl.SetValue(Canvas.ZIndexProperty, a + 1);
				}
			}
		}
	}
}
