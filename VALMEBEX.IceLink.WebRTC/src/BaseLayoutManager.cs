using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// A layout manager for VALMEBEX.IceLink.WebRTC.
    /// </summary>
    public abstract class BaseLayoutManager : LayoutPreset {

        /// <summary>
        /// Gets the layout origin.
        /// </summary>
        /// <value>
        /// The layout origin.
        /// </value>
        public LayoutOrigin LayoutOrigin { get; protected set; }


        /// <summary>
        /// An event raised for each unhandled exception.
        /// </summary>
        public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;
        /// <summary>
        /// Gets or sets the handler that will be called for each layout event.
        /// </summary>
        public SingleAction<LayoutArgs> OnLayout { get; set; }

        /// <summary>
        /// Gets or sets the handler that will be called for each layout complete event.
        /// </summary>
        public SingleAction<LayoutCompleteArgs> OnLayoutComplete { get; set; }

        /// <summary>
        /// Gets the current layout size using the provided video size and video count.
        /// </summary>
        /// <param name="layoutWidth">Width of the layout.</param>
        /// <param name="layoutHeight">Height of the layout.</param>
        /// <param name="remoteCount">The remote count.</param>
        /// <returns>
        /// The current layout size using the provided video size and video count.
        /// </returns>
        public Layout GetLayout(int layoutWidth, int layoutHeight, int remoteCount) {
            // The layout is computed before the handler runs, so OnLayout sees the result and can
            // inspect it, and the same object is returned to the caller.
            Layout layout = CalculateLayout(layoutWidth, layoutHeight, remoteCount, LayoutOrigin);

            //raise event
            SingleAction<LayoutArgs> onLayout = OnLayout;
            // The handler is read once into a local so a concurrent unset between the null check
            // and the call cannot cause a null invocation.
            if (onLayout != null) {
                try {
                    onLayout(
                        new LayoutArgs() {
                            Layout = layout,
                            LayoutWidth = layoutWidth,
                            LayoutHeight = layoutHeight,
                            RemoteCount = remoteCount,
                            LayoutManager = this
                        }
                    );
                }
                catch (Exception ex) {
                    // An exception thrown by the layout handler is first offered to
                    // OnUnhandledException; only if no subscriber marks it handled is it rethrown
                    // asynchronously, so GetLayout still returns the layout.
                    if (!RaiseUnhandledException(ex)) {
                        AsyncException.AsyncThrow(ex, "BaseLayoutManager -> OnLayout");
                    }
                }
            }

            return layout;
        }

        /// <summary>
        /// Written only on the UI thread by the set and unset callbacks, so a read right after
        /// SetLocalVideoControl can still return null until that callback runs.
        /// </summary>
        private object LocalVideoControl;

        /// <summary>
        /// Maps each peer ID to its controls, newest first: index 0 is the latest added and the
        /// last index the oldest. A peer with no controls has no entry at all, never an empty
        /// array.
        /// </summary>
        private Dictionary<string, object[]> RemoteVideoControlsTable = new Dictionary<string, object[]>();
        private object RemoteVideoControlsLock = new object();

        /// <summary>
        /// True while a batch add or remove runs, so the per-control callbacks skip their own
        /// layout pass and the batch lays out once at the end.
        /// </summary>
        private bool InBatch;

        /// <summary>
        /// Creates a new instance of this layout manager using a default preset.
        /// </summary>
        public BaseLayoutManager ()
            : this(null) {
        }

        /// <summary>
        /// Creates a new instance of this layout manager using the provided layout. A null or unspecified layout results in a default preset.
        /// </summary>
        /// <param name="preset">The layout manager with which to initialize this layout.</param>
        public BaseLayoutManager (LayoutPreset preset) {
            // A null preset falls back to the Facetime preset, whose values are copied into this
            // instance so later changes here do not alter the shared preset.
            if (preset == null) {
                preset = Facetime;
            }
            preset.CopyToPreset(this);
            LayoutOrigin = LayoutOrigin.TopLeft;
        }

        /// <summary>
        /// Gets the local video control.
        /// </summary>
        /// <returns>The local video control.</returns>
        public object GetLocalVideoControl () {
            return LocalVideoControl;
        }

        /// <summary>
        /// Sets the local video control using a platform-specific control.
        /// </summary>
        /// <param name="localVideoControl">The local video control.</param>
        /// <returns>An indication of whether the control was set successfully.</returns>
        public bool SetLocalVideoControl (object localVideoControl) {
            // Returns false without queuing any UI work when the control is null or one is already
            // set; a second control must be unset first.
            if (localVideoControl == null) {
                Log.Warn("Could not set local video control. The local video control cannot be null.");
                return false;
            }
            if (GetLocalVideoControl() != null) {
                Log.Warn("Could not set local video control. A local video control already exists.");
                return false;
            }

            if (localVideoControl != null) {
                try {
                    // The field is assigned inside the UI callback, not here, so two quick calls
                    // can both pass the existing-control check before either callback runs.
                    RunOnUIThread(SetLocalVideoControlUI, localVideoControl, null);
                }
                catch (Exception ex) {
                    Log.Error("Could not set local video control.", ex);
                }
            }

            // True means the work was queued; a failure while queuing is only logged, so it does
            // not mean the control is shown.
            return true;
        }

        /// <summary>
        /// Unsets the local video control.
        /// </summary>
        /// <returns>An indication of whether the control was unset successfully.</returns>
        public bool UnsetLocalVideoControl () {
            object localVideoControl = GetLocalVideoControl();
            if (localVideoControl == null) {
                Log.Warn("Could not unset local video control. A local video control does not exist.");
                return false;
            }

            try {
                // The current control is captured here and handed to the UI callback so it is
                // removed from the container even if the field changes first.
                RunOnUIThread(UnsetLocalVideoControlUI, localVideoControl, null);
            }
            catch (Exception ex) {
                Log.Error("Could not unset local video control.", ex);
            }

            return true;
        }

        /// <summary>
        /// Gets a remote video control.
        /// </summary>
        /// <param name="peerId">The peer ID associated with the remote video control.</param>
        /// <returns>The remote video control.</returns>
        public object GetRemoteVideoControl (string peerId) {
            if (peerId == null) {
                throw new Exception("Could not get remote video control. The peer ID cannot be null.");
            }
            // Returns the newest control, so with several streams from one peer only the latest
            // added one is returned.
            return GetNewestRemoteVideoControl(peerId);
        }

        private object GetNewestRemoteVideoControl (string peerId) {
            object[] remoteVideoControls = GetRemoteVideoControlsInternal(peerId);
            if (remoteVideoControls == null) {
                return null;
            }
            // Safe to index because the table never holds an empty array for a peer.
            return remoteVideoControls[0];
        }

        private object GetOldestRemoteVideoControl (string peerId) {
            object[] remoteVideoControls = GetRemoteVideoControlsInternal(peerId);
            if (remoteVideoControls == null) {
                return null;
            }
            // Removal takes the oldest control, so repeated single removals drop a peer's controls
            // in the order they were added.
            return remoteVideoControls[remoteVideoControls.Length - 1];
        }

        private object[] GetRemoteVideoControlsInternal (string peerId) {
            if (peerId == null) {
                throw new Exception("The peer ID cannot be null.");
            }
            object[] remoteVideoControls = null;
            lock (RemoteVideoControlsLock) {
                // A missing peer yields null, which callers treat as having no controls.
                if (!RemoteVideoControlsTable.TryGetValue(peerId, out remoteVideoControls)) {
                    remoteVideoControls = null;
                }
            }
            return remoteVideoControls;
        }

        /// <summary>
        /// Adds a remote video control using a platform-specific control.
        /// </summary>
        /// <param name="peerId">The peer ID associated with the remote video control.</param>
        /// <param name="remoteVideoControl">The remote video control.</param>
        /// <returns>An indication of whether the control was added successfully.</returns>
        public bool AddRemoteVideoControl (string peerId, object remoteVideoControl) {
            if (peerId == null) {
                Log.Warn("Could not add remote video control. The peer ID cannot be null.");
                return false;
            }
            if (remoteVideoControl == null) {
                Log.Warn("Could not add remote video control. The remote video control cannot be null.");
                return false;
            }

            try {
                // The control is recorded and added to the container on the UI thread; adding
                // again for the same peer keeps both, newest first.
                RunOnUIThread(AddRemoteVideoControlUI, peerId, remoteVideoControl);
            }
            catch (Exception ex) {
                Log.Error("Could not add remote video control.", ex);
            }

            return true;
        }

        /// <summary>
        /// Removes a remote video control for the specified peer ID.
        /// </summary>
        /// <param name="peerId">The peer ID associated with the remote video control.</param>
        /// <returns>An indication of whether the control was removed successfully.</returns>
        public bool RemoveRemoteVideoControl (string peerId) {
            if (peerId == null) {
                Log.Warn("Could not remove remote video control. The peer ID cannot be null.");
                return false;
            }

            // When the peer has no controls nothing is queued, yet the method still returns true.
            object remoteVideoControl = GetOldestRemoteVideoControl(peerId);
            if (remoteVideoControl != null) {
                try {
                    RunOnUIThread(RemoveRemoteVideoControlUI, peerId, remoteVideoControl);
                }
                catch (Exception ex) {
                    Log.Error("Could not remove remote video control.", ex);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns all of the remote video controls for the specified <paramref name="peerIds" />. Controls for multiple streams from the same peer are interleaved.
        /// </summary>
        /// <param name="peerIds">The list of peer IDs to search.</param>
        /// <returns>All of the remote video controls for the specified <paramref name="peerIds" />.</returns>
        public object[] GetRemoteVideoControls (string[] peerIds) {
            if (peerIds == null) {
                throw new Exception("Could not get remote video controls. The peer IDs cannot be null.");
            }

            List<object> remoteVideoControls = new List<object>();
            // The lock wraps the whole loop so all controls come from one consistent table state;
            // this works because the lock is reentrant on the same thread. A peer without controls
            // adds a null entry, so the result lines up index by index with peerIds.
            lock (RemoteVideoControlsLock) {
                foreach (string peerId in peerIds) {
                    remoteVideoControls.Add(GetRemoteVideoControl(peerId));
                }
            }
            return remoteVideoControls.ToArray();
        }

        /// <summary>
        /// Adds multiple remote video controls using platform-specific controls. Controls for multiple streams from the same peer are interleaved.
        /// </summary>
        /// <param name="peerIds">The peer IDs associated with the remote video controls.</param>
        /// <param name="remoteVideoControls">The remote video controls.</param>
        /// <returns>An indication of whether the controls were added successfully.</returns>
        public bool AddRemoteVideoControls (string[] peerIds, object[] remoteVideoControls) {
            if (peerIds == null) {
                Log.Warn("Could not add remote video controls. The peer IDs cannot be null.");
                return false;
            }
            if (remoteVideoControls == null) {
                Log.Warn("Could not add remote video controls. The remote video controls cannot be null.");
                return false;
            }
            // Both arrays are read by index in the batch callback, so unequal lengths are rejected
            // here before any UI work is queued.
            if (peerIds.Length != remoteVideoControls.Length) {
                Log.Warn("Could not add remote video controls. The number of peer IDs and remote video controls must match.");
                return false;
            }

            try {
                RunOnUIThread(AddRemoteVideoControlsUI, peerIds, remoteVideoControls);
            }
            catch (Exception ex) {
                Log.Error("Could not add remote video controls.", ex);
            }

            return true;
        }

        /// <summary>
        /// Removes remote video controls using the provided peer IDs.
        /// </summary>
        /// <param name="peerIds">The peer IDs associated with the remote video controls.</param>
        /// <returns>An indication of whether the controls were removed successfully.</returns>
        public bool RemoveRemoteVideoControls (string[] peerIds) {
            if (peerIds == null) {
                Log.Warn("Could not remove remote video controls. The peer IDs cannot be null.");
                return false;
            }

            try {
                // The controls are looked up now and matched index by index with peerIds; with
                // several controls per peer this removes the newest one for each peer.
                RunOnUIThread(RemoveRemoteVideoControlsUI, peerIds, GetRemoteVideoControls(peerIds));
            }
            catch (Exception ex) {
                Log.Error("Could not remove remote video controls.", ex);
            }

            return true;
        }

        /// <summary>
        /// Gets a list of all peer IDs in the layout.
        /// </summary>
        /// <returns>An array of all peer IDs.</returns>
        public string[] GetPeerIds () {
            List<string> peerIds = new List<string>();
            lock (RemoteVideoControlsLock) {
                // Keys are copied under the lock so the array stays valid while the table changes
                // on the UI thread.
                foreach (string remoteVideoControlKey in RemoteVideoControlsTable.Keys) {
                    peerIds.Add(remoteVideoControlKey);
                }
            }
            return peerIds.ToArray();
        }

        /// <summary>
        /// Gets all of the remote video controls. Controls for multiple streams from the same peer are interleaved.
        /// </summary>
        /// <returns>All of the remote video controls.</returns>
        public object[] GetRemoteVideoControls () {
            return GetRemoteVideoControls(GetPeerIds());
        }

        /// <summary>
        /// Removes all of the remote video controls.
        /// </summary>
        public void RemoveRemoteVideoControls () {
            RemoveRemoteVideoControls(GetPeerIds());
        }

        /// <summary>
        /// Resets this layout manager.
        /// </summary>
        public void Reset () {
            // Remote controls are cleared before the local one; each call queues its own UI work.
            RemoveRemoteVideoControls();
            UnsetLocalVideoControl();
        }

        /// <summary>
        /// Lay out the currrent video.
        /// </summary>
        public void DoLayout () {
            // The subclass applies the layout before OnLayoutComplete fires, so the handler sees
            // the finished arrangement. Unlike OnLayout, an exception here is not caught.
            ApplyLayout();
            SingleAction<LayoutCompleteArgs> onLayoutComplete = OnLayoutComplete;
            if (onLayoutComplete != null) {
                onLayoutComplete(new LayoutCompleteArgs() { LayoutManager = this });
            }
        }

        /// <summary>
        /// Occurs when layout should be done in a platform-specific way. This method will be called on the user interface thread.
        /// </summary>
        public abstract void ApplyLayout ();

        /// <summary>
        /// Occurs when a visual control should be added. This method will be called on the user interface thread.
        /// </summary>
        /// <param name="control">The visual control to add.</param>
        public abstract void AddToContainer (object control);

        /// <summary>
        /// Occurs when a visual control should be removed. This method will be called on the user interface thread.
        /// </summary>
        /// <param name="control">The visual control to remove.</param>
        public abstract void RemoveFromContainer (object control);

        /// <summary>
        /// Occurs when an action should be run on the user interface thread.
        /// </summary>
        /// <param name="action">The action to run.</param>
        /// <param name="arg1">The first action argument.</param>
        /// <param name="arg2">The second action argument.</param>
        public abstract void RunOnUIThread (DoubleAction<object, object> action, object arg1, object arg2);

        private void SetLocalVideoControlUI (object localVideoControl, object unused) {
            // The field is set before AddToContainer and DoLayout so the layout pass already sees
            // the new local control.
            LocalVideoControl = localVideoControl;
            AddToContainer(localVideoControl);
            DoLayout();
        }

        private void UnsetLocalVideoControlUI (object localVideoControl, object unused) {
            // The field is cleared before removal so the layout pass no longer counts the local
            // control.
            LocalVideoControl = null;
            RemoveFromContainer(localVideoControl);
            DoLayout();
        }

        private void AddRemoteVideoControlUI (object peerIdObj, object remoteVideoControl) {
            string peerId = (string)peerIdObj;
            lock (RemoteVideoControlsLock) {
                // The new control goes first, then the earlier ones, keeping newest-first order.
                // For example, adding C to [B, A] gives [C, B, A].
                List<object> remoteVideoControlsList = new List<object>();
                remoteVideoControlsList.Add(remoteVideoControl);
                object[] remoteVideoControls = GetRemoteVideoControlsInternal(peerId);
                if (remoteVideoControls != null) {
                    remoteVideoControlsList.AddRange(remoteVideoControls);
                }
                AddToContainer(remoteVideoControl);
                // A new array is stored instead of changing the old one, so arrays already handed
                // out by the getters stay as they were.
                RemoteVideoControlsTable[peerId] = remoteVideoControlsList.ToArray();
                if (!InBatch) {
                    DoLayout();
                }
            }
        }

        private void RemoveRemoteVideoControlUI (object peerIdObj, object remoteVideoControl) {
            string peerId = (string)peerIdObj;
            lock (RemoteVideoControlsLock) {
                List<object> remoteVideoControlsList = new List<object>();
                object[] remoteVideoControls = GetRemoteVideoControlsInternal(peerId);
                if (remoteVideoControls != null) {
                    remoteVideoControlsList.AddRange(remoteVideoControls);
                }
                // Removes only the first match; if the control is not present the list stays the
                // same, but RemoveFromContainer is still called.
                remoteVideoControlsList.Remove(remoteVideoControl);
                RemoveFromContainer(remoteVideoControl);
                if (remoteVideoControlsList.Count == 0) {
                    // The key is removed once the last control goes, keeping the rule that no peer
                    // maps to an empty array.
                    RemoteVideoControlsTable.Remove(peerId);
                }
                else {
                    RemoteVideoControlsTable[peerId] = remoteVideoControlsList.ToArray();
                }
                if (!InBatch) {
                    DoLayout();
                }
            }
        }

        private void AddRemoteVideoControlsUI (object peerIdsObj, object remoteVideoControlsObj) {
            string[] peerIds = (string[])peerIdsObj;
            object[] remoteVideoControls = (object[])remoteVideoControlsObj;
            lock (RemoteVideoControlsLock) {
                // The lock is held for the whole batch and nested calls re-enter it on the same
                // thread, so no other table change interleaves with the batch.
                InBatch = true;
                for (int i = 0; i < peerIds.Length; i++) {
                    AddRemoteVideoControlUI(peerIds[i], remoteVideoControls[i]);
                }
                InBatch = false;
                DoLayout();
            }
        }

        private void RemoveRemoteVideoControlsUI (object peerIdsObj, object remoteVideoControlsObj) {
            string[] peerIds = (string[])peerIdsObj;
            object[] remoteVideoControls = (object[])remoteVideoControlsObj;
            lock (RemoteVideoControlsLock) {
                InBatch = true;
                for (int i = 0; i < peerIds.Length; i++) {
                    RemoveRemoteVideoControlUI(peerIds[i], remoteVideoControls[i]);
                }
                InBatch = false;
                // One layout pass after the whole batch, instead of one for each control.
                DoLayout();
            }
        }

        private bool RaiseUnhandledException (Exception exception) {
            SingleAction<UnhandledExceptionArgs> onUnhandledException = OnUnhandledException;
            if (onUnhandledException != null) {
                UnhandledExceptionArgs args = new UnhandledExceptionArgs() { Exception = exception };
                try {
                    onUnhandledException(args);
                }
                catch (Exception ex) {
                    AsyncException.AsyncThrow(ex, "BaseLayoutManager -> OnUnhandledException");
                }
                // The Handled flag is read even if a subscriber threw, so a handler can mark the
                // exception handled before failing.
                return args.Handled;
            }
            return false;
        }
    }
}
