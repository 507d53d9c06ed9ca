using System;
using System.Collections.Generic;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.ApplicationModel.Core;

namespace VALMEBEX.IceLink.WebRTC {
	/// <summary>
	/// A Windows 8 video layout manager.
	/// </summary>
	public class Win8LayoutManager : BaseLayoutManager {
    /// <summary>
    /// The video container.
    /// </summary>
    public Canvas Container { get; private set; }

    /// <summary>
    /// Creates a new instance of the <see cref="Win8LayoutManager" />
    /// class.
    /// </summary>
    /// <param name="container">The container.</param>
    public Win8LayoutManager(Canvas container) : this(container, null) { }

    /// <summary>
    /// Creates a new instance of the <see cref="Win8LayoutManager" />
    /// class.
    /// </summary>
    /// <param name="container">The container.</param>
    /// <param name="preset">The preset.</param>
    public Win8LayoutManager(Canvas container, LayoutPreset preset) : base(preset) {
      //validate
      if (container == null) { throw new System.Exception("Container cannot be null."); }
      this.Container = container;

      //setup events
			this.Container.SizeChanged += (s, e) => {
				// Container size changes trigger a fresh layout, so the views track the canvas
				// size.
				this.DoLayout();
			};
    }

    /// <summary>
    /// Adds control to the container.
    /// </summary>
    /// <param name="control">The control.</param>
    public override void AddToContainer(object control) {
			this.Container.Children.Add((FrameworkElement)control);
		}

    /// <summary>
    /// Removes control from the container.
    /// </summary>
    /// <param name="control">The control.</param>
    public override void RemoveFromContainer(object control) {
			this.Container.Children.Remove((FrameworkElement)control);
		}

    /// <summary>
    /// Runs the action on UI thread.
    /// </summary>
    /// <param name="action">The action.</param>
    /// <param name="arg1">The arg1.</param>
    /// <param name="arg2">The arg2.</param>
    public override async void RunOnUIThread(DoubleAction<object, object> action, object arg1, object arg2) {
      // The awaited dispatch makes the action run on the container's UI thread; because the method
      // is async void, callers cannot wait for it and its exceptions are not returned to them.
      await this.Container.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => {
        action(arg1, arg2);
      });
    }

    /// <summary>
    /// Apply the current layout.
    /// </summary>
    public override void ApplyLayout() {
      FrameworkElement localControl = (FrameworkElement)(this.GetLocalVideoControl());
      object[] remoteControls = this.GetRemoteVideoControls();
			// Actual sizes are truncated to whole pixels; a 640.7 by 480.2 canvas is laid out as
			// 640 by 480.
			var layout = this.GetLayout((int)this.Container.ActualWidth, (int)this.Container.ActualHeight, remoteControls.Length);

			if (localControl != null) {
				LayoutFrame localFrame = layout.LocalFrame;
				localControl.Width = localFrame.Width;
				localControl.Height = localFrame.Height;
				Canvas.SetTop(localControl, localFrame.Y);
				Canvas.SetLeft(localControl, localFrame.X);
				// The local view goes above every remote view by default (remotes take 0 to n-1);
				// in FloatRemote it drops to 0 and remotes shift up to 1 to n.
				Canvas.SetZIndex(localControl, remoteControls.Length);
				if (this.Mode == LayoutMode.FloatLocal) {
					Canvas.SetZIndex(localControl, remoteControls.Length);
				}
				else if (this.Mode == LayoutMode.FloatRemote) {
					Canvas.SetZIndex(localControl, 0);
				}
			}
			
			LayoutFrame[] remoteFrames = layout.RemoteFrames;
			// Remote frames and controls are paired by index, so the layout must return one frame
			// for each remote control.
			for (int c = 0; c < remoteFrames.Length; c++) {
				var remoteFrame = remoteFrames[c];
				var remoteControl = (FrameworkElement)remoteControls[c];
				remoteControl.Width = remoteFrame.Width;
				remoteControl.Height = remoteFrame.Height;
				Canvas.SetTop(remoteControl, remoteFrame.Y);
				Canvas.SetLeft(remoteControl, remoteFrame.X);
				Canvas.SetZIndex(remoteControl, c);
				
				if (this.Mode == LayoutMode.FloatLocal) {
					Canvas.SetZIndex(remoteControl, c);
				}
				else if (this.Mode == LayoutMode.FloatRemote) {
					Canvas.SetZIndex(remoteControl, c + 1);
				}
			}
		}
    #region Utils

    /// <summary>
    /// A safe invocation method that ensures invoking the
    /// passed action occurs on the UI thread.
    /// </summary>
    /// <param name="action"></param>
    /// <param name="forceSync"></param>
    public static void SafeInvoke(EmptyAction action, bool forceSync = false) {
      // When there is no current window on this thread, the main view's dispatcher is used
      // instead.
      var dispatcher = ((Window.Current == null) ? Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher : Window.Current.Dispatcher);
      // On the UI thread the action runs inline, at once.
      if (dispatcher.HasThreadAccess) {
        action();
      } else {
        if (forceSync) {
          // forceSync blocks the calling thread until the UI thread has run the action.
          dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, new Windows.UI.Core.DispatchedHandler(() => { action(); })).AsTask().Wait();
        } else {
          // Without forceSync this returns before the action runs, and any exception it throws is
          // not seen by the caller.
          dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, new Windows.UI.Core.DispatchedHandler(() => { action(); })).AsTask();
        }
      }
    }

    #endregion
  }
}
