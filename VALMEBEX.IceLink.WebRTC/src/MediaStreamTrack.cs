/*
 * Ties an audio or video capture provider to a set of render providers and passes each captured
 * frame from the capture to the renders. A track is built through FromAudioCapture or
 * FromVideoCapture. These first bind the handler delegates in Initialize and then assign the
 * capture, whose setter subscribes those delegates to the provider's frame, mute, disconnect and
 * level events. Each frame raises a public captured event. A local track then encodes the frame
 * per render with a cached encoder, while a remote track hands it straight to its renders. A
 * disconnect from the capture calls End, whose first call alone releases the captures, renders and
 * encoders; the render lists and encoder caches each have their own lock object.
 */
using System;
using System.Collections.Generic;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a media stream track.
    /// </summary>
    public class MediaStreamTrack
    {
        /// <summary>
        /// Taken from the width and height of every video frame the capture delivers, even while
        /// the track is disabled. Both stay 0 until the first frame arrives and are written without
        /// a lock.
        /// </summary>
        private int _VideoWidth = 0;
        private int _VideoHeight = 0;
        /// <summary>
        /// A single flag shared by the audio and video capture mute handlers, so whichever provider
        /// raised the last mute or unmute event decides its value. It changes only while the track
        /// is enabled.
        /// </summary>
        private bool _CaptureMuted = false;
        /// <summary>
        /// Set the same way from render events: the last mute or unmute raised by any attached
        /// audio or video render decides it, and only while the track is enabled.
        /// </summary>
        private bool _RenderMuted = false;

        /// <summary>
        /// Changed only through the AudioCapture setter, which also moves the event subscriptions
        /// and stops and destroys the previous provider.
        /// </summary>
        private AudioCaptureProvider _AudioCapture;
        private VideoCaptureProvider _VideoCapture;
        /// <summary>
        /// Handler delegates are kept in fields so the same instances are subscribed to and
        /// unsubscribed from providers. Initialize fills them and End sets them back to null, so
        /// they must be filled before any provider is attached.
        /// </summary>
        private SingleAction<AudioFrameCapturedArgs> OnAudioFrameCapturedEvent;
        private SingleAction<VideoFrameCapturedArgs> OnVideoFrameCapturedEvent;
        private SingleAction<AudioCaptureMutedArgs> OnAudioCaptureMutedEvent;
        private SingleAction<VideoCaptureMutedArgs> OnVideoCaptureMutedEvent;
        private SingleAction<AudioCaptureUnmutedArgs> OnAudioCaptureUnmutedEvent;
        private SingleAction<VideoCaptureUnmutedArgs> OnVideoCaptureUnmutedEvent;
        private SingleAction<AudioRenderMutedArgs> OnAudioRenderMutedEvent;
        private SingleAction<VideoRenderMutedArgs> OnVideoRenderMutedEvent;
        private SingleAction<AudioRenderUnmutedArgs> OnAudioRenderUnmutedEvent;
        private SingleAction<VideoRenderUnmutedArgs> OnVideoRenderUnmutedEvent;
        private SingleAction<AudioCaptureDisconnectedArgs> OnAudioDisconnectedEvent;
        private SingleAction<VideoCaptureDisconnectedArgs> OnVideoDisconnectedEvent;
        private SingleAction<AudioCaptureLevelArgs> OnAudioLevelEvent;

        /// <summary>
        /// Guards only the check-and-set of Ended, so of several concurrent End calls just the
        /// first goes on to the teardown.
        /// </summary>
        private object EndedLock = new object();
        /// <summary>
        /// Handed out as array copies by the AudioRenders and VideoRenders getters, so callers
        /// iterate snapshots outside the lock. End replaces these lists with new empty ones rather
        /// than clearing them.
        /// </summary>
        private List<AudioRenderProvider> _AudioRenders = new List<AudioRenderProvider>();
        private List<VideoRenderProvider> _VideoRenders = new List<VideoRenderProvider>();

        private object _AudioRendersLock = new object();
        private object _VideoRendersLock = new object();

        /// <summary>
        /// Encoder caches keyed by the registration key, with ":" and the link's peer id appended
        /// when one is known. For example, registration key "K" and peer "p1" give "K:p1", while
        /// renders handled without a link share the plain "K" entry.
        /// </summary>
        private Dictionary<string, AudioCodec> _AudioEncoders = new Dictionary<string, AudioCodec>();
        private Dictionary<string, VideoCodec> _VideoEncoders = new Dictionary<string, VideoCodec>();

        private object _AudioEncodersLock = new object();
        private object _VideoEncodersLock = new object();

        /// <summary>
        /// The track is enabled.
        /// </summary>
        public bool Enabled { get; private set; }
        /// <summary>
        /// The track is ended.
        /// </summary>
        public bool Ended { get; private set; }
        /// <summary>
        /// The track is local or remote.
        /// </summary>
        public bool Local { get; private set; }
        /// <summary>
        /// The track kind.
        /// </summary>
        public MediaStreamTrackKind Kind { get; private set; }
        /// <summary>
        /// The track label.
        /// </summary>
        public string Label { get; private set; }
        /// <summary>
        /// Occurs when the track ends.
        /// </summary>
        public event SingleAction<MediaStreamTrack> OnEnded;
        /// <summary>
        /// Occurs when recording has stopped.
        /// </summary>
        public event SingleAction<MediaStreamTrack> OnCaptureMuted;
        /// <summary>
        /// Occurs when recording has started.
        /// </summary>
        public event SingleAction<MediaStreamTrack> OnCaptureUnmuted;
        /// <summary>
        /// Occurs when rendering has stopped.
        /// </summary>
        public event SingleAction<MediaStreamTrack> OnRenderMuted;
        /// <summary>
        /// Occurs when rendering has started.
        /// </summary>
        public event SingleAction<MediaStreamTrack> OnRenderUnmuted;
        /// <summary>
        /// Occurs when an audio frame is captured.
        /// </summary>
        public event DoubleAction<MediaStreamTrack, AudioFrameCapturedArgs> OnAudioCaptured;
        /// <summary>
        /// Occurs when a video frame is captured.
        /// </summary>
        public event DoubleAction<MediaStreamTrack, VideoFrameCapturedArgs> OnVideoCaptured;
        /// <summary>
        /// Occurs when an audio frame is encoded prior to sending.
        /// </summary>
        public event DoubleAction<MediaStreamTrack, AudioFrameEncodedArgs> OnAudioEncoded;
        /// <summary>
        /// Occurs when a video frame is encoded prior to sending.
        /// </summary>
        public event DoubleAction<MediaStreamTrack, VideoFrameEncodedArgs> OnVideoEncoded;
        /// <summary>
        /// Occurs when an audio level is detected from the
        /// current audio capture device. Audio level amplitude is in
        /// decibels that will be less than or equal to 0 db.
        /// </summary>
        public event DoubleAction<MediaStreamTrack, AudioCaptureLevelArgs> OnAudioLevel;
        /// <summary>
        /// Represents the track's connection state.
        /// </summary>
        public MediaStreamTrackState State { get; private set; }
        /// <summary>
        /// The current video width of the track. May be used to resize
        /// the provider's view, if desired.
        /// </summary>
        public int VideoWidth { get { return _VideoWidth; } }
        /// <summary>
        /// The current video height of the track. May be used to resize
        /// the provider's view, if desired.
        /// </summary>
        public int VideoHeight { get { return _VideoHeight; } }
        /// <summary>
        /// The capture stream is muted.
        /// </summary>
        public bool IsCaptureMuted { get { return _CaptureMuted; } }
        /// <summary>
        /// The render stream is muted.
        /// </summary>
        public bool IsRenderMuted { get { return _RenderMuted; } }

        /// <summary>
        /// Mutes the local captured stream so it will not be sent to other
        /// parties. If the track represents a remote stream, this method will not
        /// affect anything and will simply return <c>true</c>.
        /// </summary>
        public bool MuteCapture()
        {
            // Starts true so a track with neither capture provider reports success without doing
            // anything.
            bool result = true;

            //attempt to mute audio capture
            AudioCaptureProvider audioCapture = AudioCapture;
            if (audioCapture != null)
            {
                // If a video capture is also present, its Mute result replaces this one in what is
                // returned.
                result = audioCapture.Mute();
            }

            //attempt to mute video capture
            VideoCaptureProvider videoCapture = VideoCapture;
            if (videoCapture != null)
            {
                result = videoCapture.Mute();
            }

            return result;
        }

        /// <summary>
        /// Mutes all rendered streams so they will not be rendered.
        /// </summary>
        public bool MuteRender()
        {
            // Starts true and is chained with && across the audio and then the video renders, so
            // the method returns true only when no render reported a failed mute. With no renders
            // attached it returns true.
            bool result = true;

            // A snapshot taken under the render lock. The getter builds it with ToArray, which
            // gives an empty array for an empty list, so the loop simply does nothing when no
            // render is attached.
            AudioRenderProvider[] audioRenders = AudioRenders;
            if (audioRenders != null)
            {
                foreach (AudioRenderProvider audioRender in audioRenders)
                {
                    result = (result && audioRender.Mute());
                }
            }

            VideoRenderProvider[] videoRenders = VideoRenders;
            if (videoRenders != null)
            {
                foreach (VideoRenderProvider videoRender in videoRenders)
                {
                    result = (result && videoRender.Mute());
                }
            }

            return result;
        }

        /// <summary>
        /// Unmutes the local captured stream. If the track represents a remote
        /// stream, this method will not affect anything and will simply return
        /// <c>true</c>.
        /// </summary>
        public bool UnmuteCapture()
        {
            // Same derivation as MuteCapture: true when no capture exists, otherwise the result of
            // the last provider unmuted, video after audio.
            bool result = true;

            //attempt to unmute audio capture
            AudioCaptureProvider audioCapture = AudioCapture;
            if (audioCapture != null)
            {
                result = audioCapture.Unmute();
            }

            //attempt to unmute video capture
            VideoCaptureProvider videoCapture = VideoCapture;
            if (videoCapture != null)
            {
                result = videoCapture.Unmute();
            }

            return result;
        }

        /// <summary>
        /// Unmutes all rendered streams.
        /// </summary>
        public bool UnmuteRender()
        {
            // Returns true only when no render reports a failed unmute, using the same && chaining
            // as MuteRender.
            bool result = true;

            AudioRenderProvider[] audioRenders = AudioRenders;
            if (audioRenders != null)
            {
                foreach (AudioRenderProvider audioRender in audioRenders)
                {
                    result = (result && audioRender.Unmute());
                }
            }

            VideoRenderProvider[] videoRenders = VideoRenders;
            if (videoRenders != null)
            {
                foreach (VideoRenderProvider videoRender in videoRenders)
                {
                    result = (result && videoRender.Unmute());
                }
            }

            return result;
        }

        /// <summary>
        /// Renders an audio buffer, causing it to play on all known renders.
        /// This method is typically only for use after receiving audio frames
        /// from the <see cref="OnAudioCaptured"/> event and processing them.
        /// </summary>
        /// <param name="audioBuffer">The audio buffer to render.</param>
        public void RenderAudio(AudioBuffer audioBuffer)
        {
            // Iterates a snapshot, so renders added or removed during the loop don't disturb it. A
            // failure on one render is logged, and the remaining renders still receive the buffer.
            foreach (AudioRenderProvider audioRender in AudioRenders)
            {
                try
                {
                    audioRender.Render(audioBuffer);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not render audio.", ex);
                }
            }
        }

        /// <summary>
        /// Renders a video buffer, causing it to play on all known renders.
        /// This method is typically only for use after receiving video frames
        /// from the <see cref="OnVideoCaptured"/> event and processing them.
        /// </summary>
        /// <param name="videoBuffer">The video buffer to render.</param>
        public void RenderVideo(VideoBuffer videoBuffer)
        {
            // Same as RenderAudio: a snapshot of the video renders, with each render's failure
            // logged so the rest still get the buffer.
            foreach (VideoRenderProvider videoRender in VideoRenders)
            {
                try
                {
                    videoRender.Render(videoBuffer);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not render video.", ex);
                }
            }
        }

        /// <summary>
        /// The capture audio volume of the track from a scale of <c>0.0</c> to
        /// <c>1.0</c>. If the track represents a remote stream, this setting
        /// will not be applied and <c>1.0</c> will always be returned.
        /// </summary>
        public float CaptureVolume
        {
            get
            {
                // Reads straight through to the audio capture; a track without an audio capture,
                // such as a video track, reports 1.0.
                AudioCaptureProvider audioCapture = AudioCapture;
                if (audioCapture != null)
                {
                    return audioCapture.Volume;
                }
                return 1.0f;
            }
            set
            {
                // No range check happens here. The value goes to the audio capture as given, and
                // with no audio capture it is discarded.
                AudioCaptureProvider audioCapture = AudioCapture;
                if (audioCapture != null)
                {
                    audioCapture.Volume = value;
                }
            }
        }

        /// <summary>
        /// The render audio volume of the track from a scale of <c>0.0</c> to
        /// <c>1.0</c> (of the first item in the render collection). If the track
        /// represents a local stream, this setting will not be applied and
        /// <c>1.0</c> will always be returned.
        /// </summary>
        public float RenderVolume
        {
            get
            {
                // The loop returns on its first pass, so the value is that of the first attached
                // render. An empty render list gives 1.0.
                AudioRenderProvider[] audioRenders = AudioRenders;
                if (audioRenders != null)
                {
                    foreach (AudioRenderProvider audioRender in audioRenders)
                    {
                        return audioRender.Volume;
                    }
                }
                return 1.0f;
            }
            set
            {
                // Applies the same volume to every render attached at this moment; renders
                // attached afterwards are not touched by this call.
                AudioRenderProvider[] audioRenders = AudioRenders;
                if (audioRenders != null)
                {
                    foreach (AudioRenderProvider audioRender in audioRenders)
                    {
                        audioRender.Volume = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets packet loss concealment for the capture.
        /// </summary>
        public bool DisablePLC
        {
            get
            {
                // Only a RemoteAudioCaptureProvider carries this setting. The as-cast yields null
                // for any other provider type, so the getter then returns false and the setter
                // does nothing.
                AudioCaptureProvider audioCapture = AudioCapture;
                if (audioCapture != null)
                {
                    RemoteAudioCaptureProvider remoteAudioCapture = audioCapture as RemoteAudioCaptureProvider;
                    if (remoteAudioCapture != null)
                    {
                        return remoteAudioCapture.DisablePLC;
                    }
                }
                return false;
            }
            set
            {
                AudioCaptureProvider audioCapture = AudioCapture;
                if (audioCapture != null)
                {
                    RemoteAudioCaptureProvider remoteAudioCapture = audioCapture as RemoteAudioCaptureProvider;
                    if (remoteAudioCapture != null)
                    {
                        remoteAudioCapture.DisablePLC = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets picture loss indication for the capture.
        /// </summary>
        public bool DisablePLI
        {
            get
            {
                // Same pattern as DisablePLC: the setting exists only on a
                // RemoteVideoCaptureProvider, and for any other capture or none the getter returns
                // false and the setter does nothing.
                VideoCaptureProvider videoCapture = VideoCapture;
                if (videoCapture != null)
                {
                    RemoteVideoCaptureProvider remoteVideoCapture = videoCapture as RemoteVideoCaptureProvider;
                    if (remoteVideoCapture != null)
                    {
                        return remoteVideoCapture.DisablePLI;
                    }
                }
                return false;
            }
            set
            {
                VideoCaptureProvider videoCapture = VideoCapture;
                if (videoCapture != null)
                {
                    RemoteVideoCaptureProvider remoteVideoCapture = videoCapture as RemoteVideoCaptureProvider;
                    if (remoteVideoCapture != null)
                    {
                        remoteVideoCapture.DisablePLI = value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a fresh copy made under the lock, so callers can iterate without holding it and
        /// without seeing later additions or removals.
        /// </summary>
        internal AudioRenderProvider[] AudioRenders
        {
            get
            {
                lock (_AudioRendersLock)
                {
                    return _AudioRenders.ToArray();
                }
            }
        }

        internal VideoRenderProvider[] VideoRenders
        {
            get
            {
                lock (_VideoRendersLock)
                {
                    return _VideoRenders.ToArray();
                }
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps a render that is added twice from having the
        /// track's handlers attached twice, though the list itself still receives the second entry.
        /// The lock keeps this from interleaving with a snapshot or with End replacing the list.
        /// </summary>
        internal void AddAudioRender(AudioRenderProvider audioRender)
        {
            lock (_AudioRendersLock)
            {
                audioRender.OnMuted -= OnAudioRenderMutedEvent;
                audioRender.OnUnmuted -= OnAudioRenderUnmutedEvent;
                audioRender.OnMuted += OnAudioRenderMutedEvent;
                audioRender.OnUnmuted += OnAudioRenderUnmutedEvent;

                _AudioRenders.Add(audioRender);
            }
        }

        /// <summary>
        /// Same as AddAudioRender for video: the handlers are removed and then attached, so each
        /// stays subscribed once, and the render is appended under the video render lock.
        /// </summary>
        internal void AddVideoRender(VideoRenderProvider videoRender)
        {
            lock (_VideoRendersLock)
            {
                videoRender.OnMuted -= OnVideoRenderMutedEvent;
                videoRender.OnUnmuted -= OnVideoRenderUnmutedEvent;
                videoRender.OnMuted += OnVideoRenderMutedEvent;
                videoRender.OnUnmuted += OnVideoRenderUnmutedEvent;

                _VideoRenders.Add(videoRender);
            }
        }

        /// <summary>
        /// Detaches the track's mute handlers and removes the first matching entry in the list. It
        /// returns false when the render was not in the list.
        /// </summary>
        internal bool RemoveAudioRender(AudioRenderProvider audioRender)
        {
            lock (_AudioRendersLock)
            {
                audioRender.OnMuted -= OnAudioRenderMutedEvent;
                audioRender.OnUnmuted -= OnAudioRenderUnmutedEvent;

                return _AudioRenders.Remove(audioRender);
            }
        }

        /// <summary>
        /// Same as RemoveAudioRender for video: the mute handlers come off and the first matching
        /// entry is removed, with false returned when none was found.
        /// </summary>
        internal bool RemoveVideoRender(VideoRenderProvider videoRender)
        {
            lock (_VideoRendersLock)
            {
                videoRender.OnMuted -= OnVideoRenderMutedEvent;
                videoRender.OnUnmuted -= OnVideoRenderUnmutedEvent;

                return _VideoRenders.Remove(videoRender);
            }
        }

        /// <summary>
        /// The setter is private, so only FromAudioCapture and End change the audio capture.
        /// </summary>
        internal AudioCaptureProvider AudioCapture
        {
            get
            {
                return _AudioCapture;
            }
            private set
            {
                // Reference comparison: assigning the provider already held does nothing, so it is
                // neither destroyed nor resubscribed.
                if (_AudioCapture != value)
                {
                    if (_AudioCapture != null)
                    {
                        // The handlers come off before StopInternal, so events the old provider
                        // raises while stopping no longer reach this track.
                        _AudioCapture.OnFrame -= OnAudioFrameCapturedEvent;
                        _AudioCapture.OnMuted -= OnAudioCaptureMutedEvent;
                        _AudioCapture.OnUnmuted -= OnAudioCaptureUnmutedEvent;
                        _AudioCapture.OnDisconnected -= OnAudioDisconnectedEvent;
                        _AudioCapture.OnLevel -= OnAudioLevelEvent;

                        try
                        {
                            // Stop runs before destroy. A throw from either is logged, and the new
                            // value is still installed below.
                            _AudioCapture.StopInternal();
                            _AudioCapture.DestroyInternal();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Could not stop/destroy previous audio capture.", ex);
                        }
                    }

                    _AudioCapture = value;

                    if (_AudioCapture != null)
                    {
                        // Removing before adding keeps each handler subscribed once, even if the
                        // provider already had them attached.
                        _AudioCapture.OnFrame -= OnAudioFrameCapturedEvent;
                        _AudioCapture.OnMuted -= OnAudioCaptureMutedEvent;
                        _AudioCapture.OnUnmuted -= OnAudioCaptureUnmutedEvent;
                        _AudioCapture.OnDisconnected -= OnAudioDisconnectedEvent;
                        _AudioCapture.OnLevel -= OnAudioLevelEvent;
                        _AudioCapture.OnFrame += OnAudioFrameCapturedEvent;
                        _AudioCapture.OnMuted += OnAudioCaptureMutedEvent;
                        _AudioCapture.OnUnmuted += OnAudioCaptureUnmutedEvent;
                        _AudioCapture.OnDisconnected += OnAudioDisconnectedEvent;
                        _AudioCapture.OnLevel += OnAudioLevelEvent;

                        // Kind, Label and Enabled follow the newly attached provider. Assigning
                        // null only clears Enabled and leaves Kind and Label at their last values;
                        // with Enabled false, the frame, mute and level handlers ignore further
                        // events.
                        Kind = MediaStreamTrackKind.Audio;
                        Label = _AudioCapture.GetLabel();
                        Enabled = true;
                    }
                    else
                    {
                        Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike AudioCapture, this setter has the property's internal access, so other code in
        /// the assembly can swap the video capture too. It follows the same detach, stop, destroy
        /// and attach sequence, without a level event.
        /// </summary>
        internal VideoCaptureProvider VideoCapture
        {
            get
            {
                return _VideoCapture;
            }
            set
            {
                if (_VideoCapture != value)
                {
                    if (_VideoCapture != null)
                    {
                        _VideoCapture.OnFrame -= OnVideoFrameCapturedEvent;
                        _VideoCapture.OnMuted -= OnVideoCaptureMutedEvent;
                        _VideoCapture.OnUnmuted -= OnVideoCaptureUnmutedEvent;
                        _VideoCapture.OnDisconnected -= OnVideoDisconnectedEvent;

                        try
                        {
                            _VideoCapture.StopInternal();
                            _VideoCapture.DestroyInternal();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Could not stop/destroy previous video capture.", ex);
                        }
                    }

                    _VideoCapture = value;

                    if (_VideoCapture != null)
                    {
                        _VideoCapture.OnFrame -= OnVideoFrameCapturedEvent;
                        _VideoCapture.OnMuted -= OnVideoCaptureMutedEvent;
                        _VideoCapture.OnUnmuted -= OnVideoCaptureUnmutedEvent;
                        _VideoCapture.OnDisconnected -= OnVideoDisconnectedEvent;
                        _VideoCapture.OnFrame += OnVideoFrameCapturedEvent;
                        _VideoCapture.OnMuted += OnVideoCaptureMutedEvent;
                        _VideoCapture.OnUnmuted += OnVideoCaptureUnmutedEvent;
                        _VideoCapture.OnDisconnected += OnVideoDisconnectedEvent;

                        // Kind becomes Video here. If both captures are set on one track, Kind and
                        // Label reflect whichever was assigned last.
                        Kind = MediaStreamTrackKind.Video;
                        Label = _VideoCapture.GetLabel();
                        Enabled = true;
                    }
                    else
                    {
                        Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached encoder for this registration and peer, or creates one on first use.
        /// Creation happens under the encoder lock, so concurrent frames for the same key create
        /// only one. If CreateCodec throws, the error is logged, nothing is cached and null is
        /// returned, so the next frame tries again.
        /// </summary>
        private AudioCodec GetAudioCodec(AudioRegistration registration, Conference conference, Link link, string codecPeerId, object codecPeerState)
        {
            AudioCodec result = null;

            lock (_AudioEncodersLock)
            {
                string key = registration.Key;
                // Without a peer id the key is just the registration key, so every render handled
                // without a link and using the same registration shares one encoder.
                if (codecPeerId != null)
                {
                    key = (key + ":" + codecPeerId);
                }

                if (!_AudioEncoders.TryGetValue(key, out result))
                {
                    Log.InfoFormat("Creating audio encoder: {0}", key);
                    try
                    {
                        result = registration.CreateCodec(CodecUsage.Encoder, conference, link, codecPeerId, codecPeerState);
                        _AudioEncoders[key] = result;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("Could not create audio encoder: {0}", key), ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same as GetAudioCodec for video: a lookup or create of the encoder under the video
        /// encoder lock, keyed the same way, with creation failures logged and not cached.
        /// </summary>
        private VideoCodec GetVideoCodec(VideoRegistration registration, Conference conference, Link link, string codecPeerId, object codecPeerState)
        {
            VideoCodec result = null;

            lock (_VideoEncodersLock)
            {
                string key = registration.Key;
                if (codecPeerId != null)
                {
                    key = (key + ":" + codecPeerId);
                }

                if (!_VideoEncoders.TryGetValue(key, out result))
                {
                    Log.InfoFormat("Creating video encoder: {0}", key);
                    try
                    {
                        result = registration.CreateCodec(CodecUsage.Encoder, conference, link, codecPeerId, codecPeerState);
                        _VideoEncoders[key] = result;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("Could not create video encoder: {0}", key), ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A linear scan with ordinal string equality. An empty array gives false, and a null
        /// peerId matches only a null entry.
        /// </summary>
        private bool PeerIdExists(string peerId, string[] peerIds)
        {
            foreach (string storedPeerId in peerIds)
            {
                if (peerId == storedPeerId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Receives every audio frame from the capture. Nothing happens while Enabled is false,
        /// which includes the time after End has detached the capture.
        /// </summary>
        private void OnAudioFrameCaptured(AudioFrameCapturedArgs e)
        {
            if (this.Enabled)
            {
                // Subscribers get the frame before this method encodes or renders it.
                if (OnAudioCaptured != null)
                {
                    OnAudioCaptured(this, e);
                }

                AudioRenderProvider[] audioRenders = AudioRenders;
                // A local track sends frames outward, so each render is used as a
                // RemoteAudioRenderProvider with its link, codec registration and RTCP queue. A
                // remote track plays the buffer on every render without encoding.
                if (Local)
                {
                    foreach (RemoteAudioRenderProvider audioRender in audioRenders)
                    {
                        //if a peer Id set was provided, validate it
                        bool publish = true;
                        string[] peerIds = e.PeerIds;
                        Link link = null;
                        string linkPeerId = null;
                        object linkPeerState = null;
                        // Filtering applies only when the frame names peer ids and the render has
                        // a link. For example, PeerIds {"a","b"} and a link peer "c" skip that
                        // render. With PeerIds null every render takes the frame, and link stays
                        // null, so the encoder key carries no peer suffix.
                        if (peerIds != null && audioRender.Link != null)
                        {
                            link = audioRender.Link;
                            linkPeerId = link.PeerId;
                            linkPeerState = link.PeerState;
                            publish = PeerIdExists(linkPeerId, peerIds);
                        }

                        if (publish)
                        {
                            AudioRegistration registration = audioRender.Registration;
                            AudioCodec codec = GetAudioCodec(registration, audioRender.Conference, link, linkPeerId, linkPeerState);
                            if (codec != null)
                            {
                                // Pending RTCP packets for this render go to the codec first, so
                                // the codec has processed them by the time this frame is encoded.
                                RTCPPacket[] rtcpPackets = audioRender.DequeueRtcpPackets();
                                if (rtcpPackets != null)
                                {
                                    codec.ProcessRTCP(rtcpPackets);
                                }
                                
                                // Encoding is skipped when the render asks to bypass it or the
                                // buffer is already encoded; either way the buffer is still
                                // rendered below. OnAudioEncoded fires only when encoding ran here
                                // and returned frames.
                                if (!audioRender.BypassEncode && !e.Buffer.Encoded)
                                {
                                    byte[][] encodedFrames = e.Buffer.Encode(codec);
                                    if (encodedFrames != null && OnAudioEncoded != null)
                                    {
                                        OnAudioEncoded(this, new AudioFrameEncodedArgs()
                                        {
                                            CaptureProvider = e.CaptureProvider,
                                            Buffer = e.Buffer,
                                            PeerIds = e.PeerIds,
                                            Codec = codec,
                                            EncodedFrames = encodedFrames
                                        });
                                    }
                                }

                                // Runs whenever an encoder was obtained, whether or not encoding
                                // happened in this pass. When GetAudioCodec returns null, this
                                // render does not receive the frame.
                                audioRender.RenderInternal(e.Buffer);
                            }
                        }
                    }
                }
                else
                {
                    // A remote track has no encode step: every attached render receives the buffer
                    // directly.
                    foreach (AudioRenderProvider audioRender in audioRenders)
                    {
                        audioRender.RenderInternal(e.Buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the audio path. The frame's dimensions are recorded first, and
        /// a video encode returns a single byte array rather than an array of frames.
        /// </summary>
        private void OnVideoFrameCaptured(VideoFrameCapturedArgs e)
        {
            // Recorded before the Enabled check, so VideoWidth and VideoHeight follow the capture
            // even when the track is disabled.
            this._VideoWidth = e.Buffer.Width;
            this._VideoHeight = e.Buffer.Height;

            if (this.Enabled)
            {
                if (OnVideoCaptured != null)
                {
                    OnVideoCaptured(this, e);
                }

                VideoRenderProvider[] videoRenders = VideoRenders;
                if (Local)
                {
                    // Each render is used as a RemoteVideoCaptureProvider's counterpart, a
                    // RemoteVideoRenderProvider, with the same peer filter, RTCP hand-off and
                    // bypass rules as the audio path.
                    foreach (RemoteVideoRenderProvider videoRender in videoRenders)
                    {
                        //if a peer Id set was provided, validate it
                        bool publish = true;
                        string[] peerIds = e.PeerIds;
                        Link link = null;
                        string linkPeerId = null;
                        object linkPeerState = null;
                        if (peerIds != null && videoRender.Link != null)
                        {
                            link = videoRender.Link;
                            linkPeerId = link.PeerId;
                            linkPeerState = link.PeerState;
                            publish = PeerIdExists(linkPeerId, peerIds);
                        }

                        if (publish)
                        {
                            VideoRegistration registration = videoRender.Registration;
                            VideoCodec codec = GetVideoCodec(registration, videoRender.Conference, link, linkPeerId, linkPeerState);
                            if (codec != null)
                            {
                                RTCPPacket[] rtcpPackets = videoRender.DequeueRtcpPackets();
                                if (rtcpPackets != null)
                                {
                                    codec.ProcessRTCP(rtcpPackets);
                                }

                                if (!videoRender.BypassEncode && !e.Buffer.Encoded)
                                {
                                    byte[] encodedFrame = e.Buffer.Encode(codec);
                                    if (encodedFrame != null && OnVideoEncoded != null)
                                    {
                                        OnVideoEncoded(this, new VideoFrameEncodedArgs()
                                        {
                                            CaptureProvider = e.CaptureProvider,
                                            Buffer = e.Buffer,
                                            PeerIds = e.PeerIds,
                                            Codec = codec,
                                            EncodedFrame = encodedFrame
                                        });
                                    }
                                }

                                videoRender.RenderInternal(e.Buffer);
                            }
                        }
                    }
                }
                else
                {
                    foreach (VideoRenderProvider videoRender in videoRenders)
                    {
                        videoRender.RenderInternal(e.Buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Audio and video capture mutes set the same flag and raise the same OnCaptureMuted. The
        /// event fires on each provider mute while the track is enabled, even if the flag was
        /// already true.
        /// </summary>
        private void OnAudioCaptureMuted(AudioCaptureMutedArgs e)
        {
            if (this.Enabled)
            {
                this._CaptureMuted = true;

                if (this.OnCaptureMuted != null)
                {
                    this.OnCaptureMuted(this);
                }
            }
        }

        private void OnVideoCaptureMuted(VideoCaptureMutedArgs e)
        {
            if (this.Enabled)
            {
                this._CaptureMuted = true;

                if (this.OnCaptureMuted != null)
                {
                    this.OnCaptureMuted(this);
                }
            }
        }

        /// <summary>
        /// Clears the shared capture flag and raises OnCaptureUnmuted while enabled; a video unmute
        /// does the same, so the flag reflects whichever provider reported last.
        /// </summary>
        private void OnAudioCaptureUnmuted(AudioCaptureUnmutedArgs e)
        {
            if (this.Enabled)
            {
                this._CaptureMuted = false;

                if (this.OnCaptureUnmuted != null)
                {
                    this.OnCaptureUnmuted(this);
                }
            }
        }

        private void OnVideoCaptureUnmuted(VideoCaptureUnmutedArgs e)
        {
            if (this.Enabled)
            {
                this._CaptureMuted = false;

                if (this.OnCaptureUnmuted != null)
                {
                    this.OnCaptureUnmuted(this);
                }
            }
        }

        /// <summary>
        /// Audio and video render mutes set the shared render flag and raise OnRenderMuted. Events
        /// arrive only from renders attached through AddAudioRender or AddVideoRender.
        /// </summary>
        private void OnAudioRenderMuted(AudioRenderMutedArgs e)
        {
            if (this.Enabled)
            {
                this._RenderMuted = true;

                if (this.OnRenderMuted != null)
                {
                    this.OnRenderMuted(this);
                }
            }
        }

        private void OnVideoRenderMuted(VideoRenderMutedArgs e)
        {
            if (this.Enabled)
            {
                this._RenderMuted = true;

                if (this.OnRenderMuted != null)
                {
                    this.OnRenderMuted(this);
                }
            }
        }

        /// <summary>
        /// Clears the shared render flag and raises OnRenderUnmuted while enabled, just as the
        /// video counterpart does.
        /// </summary>
        private void OnAudioRenderUnmuted(AudioRenderUnmutedArgs e)
        {
            if (this.Enabled)
            {
                this._RenderMuted = false;

                if (this.OnRenderUnmuted != null)
                {
                    this.OnRenderUnmuted(this);
                }
            }
        }

        private void OnVideoRenderUnmuted(VideoRenderUnmutedArgs e)
        {
            if (this.Enabled)
            {
                this._RenderMuted = false;

                if (this.OnRenderUnmuted != null)
                {
                    this.OnRenderUnmuted(this);
                }
            }
        }

        /// <summary>
        /// A capture disconnect ends the whole track. End then detaches, stops and destroys the
        /// very capture that raised this event.
        /// </summary>
        private void OnAudioDisconnected(AudioCaptureDisconnectedArgs e)
        {
            this.End();
        }

        private void OnVideoDisconnected(VideoCaptureDisconnectedArgs e)
        {
            this.End();
        }

        /// <summary>
        /// Forwards level readings only while enabled. Only the audio capture is subscribed to a
        /// level event.
        /// </summary>
        private void ProcessAudioLevel(AudioCaptureLevelArgs e)
        {
            if (this.Enabled)
            {
                if (OnAudioLevel != null)
                {
                    OnAudioLevel(this, e);
                }
            }
        }

        /// <summary>
        /// Initialize must run before the capture is assigned. The setter subscribes the handler
        /// delegate fields, and if they were still null it would subscribe null instead of the
        /// track's handlers.
        /// </summary>
        internal static MediaStreamTrack FromAudioCapture(AudioCaptureProvider audioCapture, bool local)
        {
            MediaStreamTrack result = new MediaStreamTrack();
            result.Initialize(local);
            result.AudioCapture = audioCapture;
            return result;
        }

        /// <summary>
        /// Same order as FromAudioCapture: delegates are bound first, then the video capture setter
        /// attaches them.
        /// </summary>
        internal static MediaStreamTrack FromVideoCapture(VideoCaptureProvider videoCapture, bool local)
        {
            MediaStreamTrack result = new MediaStreamTrack();
            result.Initialize(local);
            result.VideoCapture = videoCapture;
            return result;
        }

        /// <summary>
        /// Binds each private handler method to its delegate field; End clears these fields again.
        /// </summary>
        private void Initialize(bool local)
        {
            this.Local = local;
            this.OnAudioFrameCapturedEvent = OnAudioFrameCaptured;
            this.OnVideoFrameCapturedEvent = OnVideoFrameCaptured;
            this.OnAudioCaptureMutedEvent = OnAudioCaptureMuted;
            this.OnVideoCaptureMutedEvent = OnVideoCaptureMuted;
            this.OnAudioCaptureUnmutedEvent = OnAudioCaptureUnmuted;
            this.OnVideoCaptureUnmutedEvent = OnVideoCaptureUnmuted;
            this.OnAudioRenderMutedEvent = OnAudioRenderMuted;
            this.OnVideoRenderMutedEvent = OnVideoRenderMuted;
            this.OnAudioRenderUnmutedEvent = OnAudioRenderUnmuted;
            this.OnVideoRenderUnmutedEvent = OnVideoRenderUnmuted;
            this.OnAudioDisconnectedEvent = OnAudioDisconnected;
            this.OnVideoDisconnectedEvent = OnVideoDisconnected;
            this.OnAudioLevelEvent = ProcessAudioLevel;
        }

        /// <summary>
        /// The first caller sets Ended under EndedLock and performs the cleanup. Every later call
        /// returns at once, whether or not the first one completed.
        /// </summary>
        internal void End()
        {
            lock (EndedLock)
            {
                if (this.Ended)
                {
                    return;
                }
                this.Ended = true;
            }

            try
            {
                // Assigning null runs the capture setters, which unsubscribe, stop and destroy the
                // providers and clear Enabled, so frames still in flight are ignored from here on.
                this.AudioCapture = null;
                this.VideoCapture = null;

                lock (_AudioRendersLock)
                {
                    // Each render is destroyed under its list lock, and then the list is swapped
                    // for a new empty one, so snapshots taken earlier keep their old arrays.
                    foreach (AudioRenderProvider audioRender in _AudioRenders)
                    {
                        audioRender.DestroyInternal();
                    }
                    _AudioRenders = new List<AudioRenderProvider>();
                }
                lock (_VideoRendersLock)
                {
                    foreach (VideoRenderProvider videoRender in _VideoRenders)
                    {
                        videoRender.DestroyInternal();
                    }
                    _VideoRenders = new List<VideoRenderProvider>();
                }

                lock (_AudioEncodersLock)
                {
                    // Each encoder is destroyed in its own try, so one failing codec is logged and
                    // the rest are still destroyed before the cache is replaced.
                    foreach (AudioCodec codec in _AudioEncoders.Values)
                    {
                        Log.InfoFormat("Destroying audio encoder: {0}", codec.Key);
                        try
                        {
                            codec.DestroyInternal();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Could not destroy audio encoder: {0}", codec.Key), ex);
                        }
                    }
                    _AudioEncoders = new Dictionary<string, AudioCodec>();
                }

                lock (_VideoEncodersLock)
                {
                    foreach (VideoCodec codec in _VideoEncoders.Values)
                    {
                        Log.InfoFormat("Destroying video encoder: {0}", codec.Key);
                        try
                        {
                            codec.DestroyInternal();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Could not destroy video encoder: {0}", codec.Key), ex);
                        }
                    }
                    _VideoEncoders = new Dictionary<string, VideoCodec>();
                }

                // OnEnded is raised after captures, renders and encoders are released but before
                // the handler fields are cleared.
                if (this.OnEnded != null)
                {
                    this.OnEnded(this);
                }

                // Cleared last, after every provider has been detached from these delegates and
                // OnEnded has run.
                this.OnAudioFrameCapturedEvent = null;
                this.OnVideoFrameCapturedEvent = null;
                this.OnAudioCaptureMutedEvent = null;
                this.OnVideoCaptureMutedEvent = null;
                this.OnAudioCaptureUnmutedEvent = null;
                this.OnVideoCaptureUnmutedEvent = null;
                this.OnAudioRenderMutedEvent = null;
                this.OnVideoRenderMutedEvent = null;
                this.OnAudioRenderUnmutedEvent = null;
                this.OnVideoRenderUnmutedEvent = null;
                this.OnAudioDisconnectedEvent = null;
                this.OnVideoDisconnectedEvent = null;
                this.OnAudioLevelEvent = null;
            }
            catch (Exception ex)
            {
                // A failure anywhere in the teardown is logged and not rethrown. Ended stays true,
                // so a later End call does not retry the remaining steps.
                Log.Error("Could not end media track.", ex);
            }
        }
    }
}
