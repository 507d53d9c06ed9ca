/*
 * Arranges local and remote video Views inside a transparent RelativeLayout that it adds to the
 * caller's container. The inner layout gets a real pixel size once the container has been
 * measured, through a global-layout hook that removes itself after it succeeds. A layout-change
 * listener calls DoLayout whenever the container's bounds move. ApplyLayout resizes the inner
 * layout, asks the base GetLayout for frames sized to it, and writes each frame's position and
 * size onto the matching View. In float modes it brings the floating View to the front.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a video stream layout manager for Android user interfaces.
    /// </summary>
    public class AndroidLayoutManager : BaseLayoutManager
    {
        /// <summary>
        /// Instantiates an Android video layout manager.
        /// </summary>
        /// <param name="activity">The Android activity.</param>
        /// <param name="container">The Android layout to arrange the video controls in.</param>
        public AndroidLayoutManager(Activity activity, ViewGroup container)
            : this(container)
        {
        }

        /// <summary>
        /// Instantiates an Android video layout manager.
        /// </summary>
        /// <param name="container">The Android layout to arrange the video controls in.</param>
        public AndroidLayoutManager(ViewGroup container)
            : this(container, null)
        {
        }

        /// <summary>
        /// Instantiates an Android video layout manager.
        /// </summary>
        /// <param name="container">The Android layout to arrange the video controls in.</param>
        /// <param name="preset">The preset spacing options to use.</param>
        public AndroidLayoutManager(ViewGroup container, LayoutPreset preset)
            : base(preset)
        {
            Container = container;

            // Every video View goes into this inner layout rather than the container, so its size
            // and position can be controlled here without disturbing the container's other
            // children.
            InnerContainer = new RelativeLayout(container.Context);
            InnerContainer.SetBackgroundColor(Color.Transparent);
            container.AddView(InnerContainer);

            // The callback fires on every layout pass. The bounds test makes DoLayout run only on
            // a real change. For example, a rotation from right=720,bottom=1280 to
            // right=1280,bottom=720 triggers it, but a pass that repeats the same bounds does not.
            container.AddOnLayoutChangeListener(new OnLayoutChangeListener() {
                OnLayoutChangeCallback = (view, left, top, right, bottom, oldLeft, oldTop, oldRight, oldBottom) => {
                    if (left != oldLeft || top != oldTop || right != oldRight || bottom != oldBottom)
                    {
                        DoLayout();
                    }
                }
            });
            // Until the container has been measured, its Width and Height are 0, so the inner
            // layout cannot be sized yet. The hook retries on each global layout.
            InitializeOnGlobalLayout();
        }

        /// <summary>
        /// The Android layout to arrange the video controls in.
        /// </summary>
        public ViewGroup Container { get; private set; }

        private ViewGroup InnerContainer;

        public override void AddToContainer(object control)
        {
            // The cast requires controls to be Android Views. Any other object throws
            // InvalidCastException.
            InnerContainer.AddView((View)control);
        }

        public override void RemoveFromContainer(object control)
        {
            InnerContainer.RemoveView((View)control);
        }

        public override void RunOnUIThread(DoubleAction<object, object> action, object arg1, object arg2)
        {
            // Posts the work to the Android UI thread, because View changes are only allowed
            // there. The arguments are captured in the closure.
            DefaultProviders.RunOnAndroidUIThread(() =>
            {
                action(arg1, arg2);
            });
        }

        public override void ApplyLayout()
        {
            // Syncs the inner layout to the container's current size before frames are computed,
            // so the layout uses up-to-date dimensions.
            InitializeLayout();

            ViewGroup.LayoutParams layout = InnerContainer.LayoutParameters;
            int width = layout.Width;
            int height = layout.Height;
            // Before InitializeLayout writes pixel sizes, the inner layout's params hold Android's
            // negative MATCH_PARENT or WRAP_CONTENT constants. In that case nothing is positioned.
            if (width > 0 && height > 0)
            {
                View local = (View)GetLocalVideoControl();
                object[] remotes = GetRemoteVideoControls();
                Layout baseLayout = GetLayout(width, height, remotes.Length);

                if (local != null)
                {
                    LayoutFrame localFrame = baseLayout.LocalFrame;
                    local.SetX(localFrame.X);
                    local.SetY(localFrame.Y);
                    ViewGroup.LayoutParams localLayout = local.LayoutParameters;
                    localLayout.Width = localFrame.Width;
                    localLayout.Height = localFrame.Height;
                    // The params object is assigned back because Android only requests a new
                    // layout when LayoutParameters is set. Changing Width and Height alone has no
                    // visible effect.
                    local.LayoutParameters = localLayout;

                    if (Mode == LayoutMode.FloatLocal)
                    {
                        local.BringToFront();
                    }
                }

                LayoutFrame[] remoteFrames = baseLayout.RemoteFrames;
                for (int i = 0; i < remoteFrames.Length; i++)
                {
                    LayoutFrame remoteFrame = remoteFrames[i];
                    // Frame i is applied to remote control i. This relies on GetLayout returning
                    // no more frames than the remotes.Length it was given.
                    View remote = (View)remotes[i];
                    remote.SetX(remoteFrame.X);
                    remote.SetY(remoteFrame.Y);
                    ViewGroup.LayoutParams remoteLayout = remote.LayoutParameters;
                    remoteLayout.Width = remoteFrame.Width;
                    remoteLayout.Height = remoteFrame.Height;
                    remote.LayoutParameters = remoteLayout;

                    if (Mode == LayoutMode.FloatRemote)
                    {
                        remote.BringToFront();
                    }
                }

                // Forces a redraw so the moved and resized children appear without waiting for
                // another invalidation.
                InnerContainer.Invalidate();
            }
        }

        protected void InitializeOnGlobalLayout()
        {
            // Removing first keeps repeated calls from stacking duplicate handlers. Delegates
            // built from the same target and method compare equal, so the removal matches.
            Container.ViewTreeObserver.GlobalLayout -= new EventHandler(OnGlobalLayout);
            Container.ViewTreeObserver.GlobalLayout += new EventHandler(OnGlobalLayout);
        }

        private void OnGlobalLayout(object sender, EventArgs e)
        {
            if (InitializeLayout())
            {
                // Once a non-zero size has been applied, the hook is no longer needed. Later size
                // changes are handled by the layout-change listener.
                Container.ViewTreeObserver.GlobalLayout -= new EventHandler(OnGlobalLayout);
            }
        }

        protected bool InitializeLayout()
        {
            int width = Container.Width;
            int height = Container.Height;
            if (width > 0 && height > 0)
            {
                ViewGroup.LayoutParams layout = InnerContainer.LayoutParameters;
                // The params are only reassigned on a real change, since each assignment schedules
                // another layout pass.
                if (width != layout.Width || height != layout.Height)
                {
                    layout.Width = width;
                    layout.Height = height;
                    InnerContainer.LayoutParameters = layout;
                }
                // Pins the inner layout to the container's top-left, so frame coordinates are
                // relative to the container's origin.
                if (InnerContainer.GetX() != 0 || InnerContainer.GetY() != 0)
                {
                    InnerContainer.SetX(0);
                    InnerContainer.SetY(0);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be registered as a Java listener.
        /// OnLayoutChangeCallback must be set before registration, because OnLayoutChange invokes
        /// it without a null check.
        /// </summary>
        private class OnLayoutChangeListener : Java.Lang.Object, View.IOnLayoutChangeListener
        {
            public Action<View, int, int, int, int, int, int, int, int> OnLayoutChangeCallback { get; set; }

            public void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                OnLayoutChangeCallback(v, left, top, right, bottom, oldLeft, oldTop, oldRight, oldBottom);
            }
        }
    }
}
