using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a media stream. A media stream can contain audio tracks and video tracks.
	/// </summary>
	public class MediaStream : Dynamic
	{
		private SingleAction<MediaStreamTrack> OnAudioEndedEvent;
		private SingleAction<MediaStreamTrack> OnVideoEndedEvent;
		private DoubleAction<MediaStreamTrack, AudioFrameCapturedArgs> OnAudioFrameCapturedEvent;
		private DoubleAction<MediaStreamTrack, VideoFrameCapturedArgs> OnVideoFrameCapturedEvent;
		private DoubleAction<MediaStreamTrack, AudioFrameEncodedArgs> OnAudioFrameEncodedEvent;
		private DoubleAction<MediaStreamTrack, VideoFrameEncodedArgs> OnVideoFrameEncodedEvent;
		private DoubleAction<MediaStreamTrack, AudioCaptureLevelArgs> ProcessAudioLevelEvent;

		/// <summary>
		/// Raised when the media stream's audio track is muted.
		/// </summary>
		public event SingleAction<MediaStream> OnAudioMuted;

		/// <summary>
		/// Raised when the media stream's audio track is unmuted.
		/// </summary>
		public event SingleAction<MediaStream> OnAudioUnmuted;

		/// <summary>
		/// Raised when the media stream's audio track has captured a frame.
		/// </summary>
		public event DoubleAction<MediaStream, AudioFrameCapturedArgs> OnAudioCaptured;

		/// <summary>
		/// Raised when the media stream's audio track has encoded a frame.
		/// </summary>
		public event DoubleAction<MediaStream, AudioFrameEncodedArgs> OnAudioEncoded;

		/// <summary>
		/// Raised when the media stream's video track is muted.
		/// </summary>
		public event SingleAction<MediaStream> OnVideoMuted;

		/// <summary>
		/// Raised when the media stream's video track is unmuted.
		/// </summary>
		public event SingleAction<MediaStream> OnVideoUnmuted;

		/// <summary>
		/// Raised when the media stream's video track has captured a frame.
		/// </summary>
		public event DoubleAction<MediaStream, VideoFrameCapturedArgs> OnVideoCaptured;

		/// <summary>
		/// Raised when the media stream's video track has encoded a frame.
		/// </summary>
		public event DoubleAction<MediaStream, VideoFrameEncodedArgs> OnVideoEncoded;

		/// <summary>
		/// Gets or sets the peer ID associated with the media stream.
		/// </summary>
		public String PeerId { get; set; }

		/// <summary>
		/// Gets or sets the peer state associated with the media stream.
		/// </summary>
		public Object PeerState { get; set; }

		private List<MediaStreamTrack> _AudioTracks = new List<MediaStreamTrack>();

		private List<MediaStreamTrack> _VideoTracks = new List<MediaStreamTrack>();

		private Object TracksLock = new Object();

		protected MediaStream()
			: this(null, null) { }

		public MediaStream(String peerId, Object peerState)
		{
			PeerId = peerId;
			PeerState = peerState;

			// A fresh GUID gives every stream a distinct label, whatever the peer ID.
			Label = Guid.NewGuid().ToString();

			// Each handler is cached in a field once, so the same delegate instance is passed to
			// both += and -=. Removal depends on the delegates being equal.
			OnAudioEndedEvent = OnAudioEnded;
			OnVideoEndedEvent = OnVideoEnded;
			OnAudioFrameCapturedEvent = OnAudioFrameCaptured;
			OnVideoFrameCapturedEvent = OnVideoFrameCaptured;
			OnAudioFrameEncodedEvent = OnAudioFrameEncoded;
			OnVideoFrameEncodedEvent = OnVideoFrameEncoded;
			ProcessAudioLevelEvent = RaiseOnAudioLevel;
		}

		/// <summary>
		/// Gets the width of the preferred video renderer.
		/// </summary>
		public int VideoWidth
		{
			// The first video track decides the size. With no video tracks the value is 0.
			get
			{
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					return videoTrack.VideoWidth;
				}
				return 0;
			}
		}

		/// <summary>
		/// Gets the height of the preferred video renderer.
		/// </summary>
		public int VideoHeight
		{
			get
			{
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					return videoTrack.VideoHeight;
				}
				return 0;
			}
		}

		/// <summary>
		/// Toggles mute recording or rendering of the audio for this media stream.
		/// </summary>
		/// <returns>True if muted, otherwise false.</returns>
		public bool ToggleAudioMute()
		{
			if (this.AudioIsMuted)
			{
				return UnmuteAudio();
			}
			else
			{
				return MuteAudio();
			}
		}

		/// <summary>
		/// Toggles mute recording or rendering of the video for this media stream.
		/// </summary>
		/// <returns>True if muted, otherwise false.</returns>
		public bool ToggleVideoMute()
		{
			if (this.VideoIsMuted)
			{
				return UnmuteVideo();
			}
			else
			{
				return MuteVideo();
			}
		}

		/// <summary>
		/// Mutes recording or rendering of this media stream's audio.
		/// </summary>
		/// <returns>True if muted, otherwise false.</returns>
		public bool MuteAudio()
		{
			// A local stream mutes capture, and any other stream mutes rendering. OnAudioMuted
			// fires only when every track reported success.
			bool successful;
			if (this is LocalMediaStream)
			{
				successful = MuteAudioCapture();
			}
			else
			{
				successful = MuteAudioRender();
			}
			if (successful)
			{
				var onAudioMuted = OnAudioMuted;
				if (onAudioMuted != null)
				{
					onAudioMuted(this);
				}
			}
			return successful;
		}

		/// <summary>
		/// Mutes recording or rendering of this media stream's video.
		/// </summary>
		/// <returns>True if muted, otherwise false.</returns>
		public bool MuteVideo()
		{
			bool successful;
			if (this is LocalMediaStream)
			{
				successful = MuteVideoCapture();
			}
			else
			{
				successful = MuteVideoRender();
			}
			if (successful)
			{
				var onVideoMuted = OnVideoMuted;
				if (onVideoMuted != null)
				{
					onVideoMuted(this);
				}
			}
			return successful;
		}

		/// <summary>
		/// Unmutes recording or rendering of this media stream's audio.
		/// </summary>
		/// <returns>True if unmuted, otherwise false.</returns>
		public bool UnmuteAudio()
		{
			bool successful;
			if (this is LocalMediaStream)
			{
				successful = UnmuteAudioCapture();
			}
			else
			{
				successful = UnmuteAudioRender();
			}
			if (successful)
			{
				var onAudioUnmuted = OnAudioUnmuted;
				if (onAudioUnmuted != null)
				{
					onAudioUnmuted(this);
				}
			}
			return successful;
		}

		/// <summary>
		/// Unmutes recording or rendering of this media stream's video.
		/// </summary>
		/// <returns>True if unmuted, otherwise false.</returns>
		public bool UnmuteVideo()
		{
			bool successful;
			if (this is LocalMediaStream)
			{
				successful = UnmuteVideoCapture();
			}
			else
			{
				successful = UnmuteVideoRender();
			}
			if (successful)
			{
				var onVideoUnmuted = OnVideoUnmuted;
				if (onVideoUnmuted != null)
				{
					onVideoUnmuted(this);
				}
			}
			return successful;
		}

		private bool MuteAudioCapture()
		{
			bool successful = true;
			foreach (MediaStreamTrack audioTrack in AudioTracks)
			{
				// The && short-circuits, so after the first track that fails, later tracks are not
				// asked to mute. With tracks A, B, C and a failure on B, C keeps its state and the
				// result is false. An empty track list yields true.
				successful = successful && audioTrack.MuteCapture();
			}
			return successful;
		}

		private bool MuteVideoCapture()
		{
			bool successful = true;
			foreach (MediaStreamTrack videoTrack in VideoTracks)
			{
				successful = successful && videoTrack.MuteCapture();
			}
			return successful;
		}

		private bool UnmuteAudioCapture()
		{
			bool successful = true;
			foreach (MediaStreamTrack audioTrack in AudioTracks)
			{
				successful = successful && audioTrack.UnmuteCapture();
			}
			return successful;
		}

		private bool UnmuteVideoCapture()
		{
			bool successful = true;
			foreach (MediaStreamTrack videoTrack in VideoTracks)
			{
				successful = successful && videoTrack.UnmuteCapture();
			}
			return successful;
		}

		private bool MuteAudioRender()
		{
			bool successful = true;
			foreach (MediaStreamTrack audioTrack in AudioTracks)
			{
				successful = successful && audioTrack.MuteRender();
			}
			return successful;
		}

		private bool MuteVideoRender()
		{
			bool successful = true;
			foreach (MediaStreamTrack videoTrack in VideoTracks)
			{
				successful = successful && videoTrack.MuteRender();
			}
			return successful;
		}

		private bool UnmuteAudioRender()
		{
			bool successful = true;
			foreach (MediaStreamTrack audioTrack in AudioTracks)
			{
				successful = successful && audioTrack.UnmuteRender();
			}
			return successful;
		}

		private bool UnmuteVideoRender()
		{
			bool successful = true;
			foreach (MediaStreamTrack videoTrack in VideoTracks)
			{
				successful = successful && videoTrack.UnmuteRender();
			}
			return successful;
		}

		/// <summary>
		/// Gets or sets the level of audio capture or render (0 to 1).
		/// </summary>
		public float AudioVolume
		{
			get
			{
				// The first audio track speaks for the stream. With no audio tracks the volume
				// reads 1, but a set on an empty stream is discarded.
				if (this is LocalMediaStream)
				{
					foreach (MediaStreamTrack audioTrack in AudioTracks)
					{
						return audioTrack.CaptureVolume;
					}
					return 1;
				}
				else
				{
					foreach (MediaStreamTrack audioTrack in AudioTracks)
					{
						return audioTrack.RenderVolume;
					}
					return 1;
				}
			}
			set
			{
				// The same value is written to every audio track, so after a set all tracks agree
				// with the getter.
				if (this is LocalMediaStream)
				{
					foreach (MediaStreamTrack audioTrack in AudioTracks)
					{
						audioTrack.CaptureVolume = value;
					}
				}
				else
				{
					foreach (MediaStreamTrack audioTrack in AudioTracks)
					{
						audioTrack.RenderVolume = value;
					}
				}
			}
		}

		/// <summary>
		/// Gets whether the media stream audio is muted.
		/// </summary>
		public bool AudioIsMuted
		{
			get
			{
				if (this is LocalMediaStream)
				{
					return AudioCaptureIsMuted;
				}
				else
				{
					return AudioRenderIsMuted;
				}
			}
		}

		/// <summary>
		/// Gets whether the media stream video is muted.
		/// </summary>
		public bool VideoIsMuted
		{
			get
			{
				if (this is LocalMediaStream)
				{
					return VideoCaptureIsMuted;
				}
				else
				{
					return VideoRenderIsMuted;
				}
			}
		}

		/// <summary>
		/// Muted means no track is unmuted. An empty stream therefore counts as muted, and
		/// ToggleAudioMute on it calls UnmuteAudio.
		/// </summary>
		private bool AudioCaptureIsMuted
		{
			get
			{
				foreach (MediaStreamTrack audioTrack in AudioTracks)
				{
					if (!audioTrack.IsCaptureMuted)
					{
						return false;
					}
				}
				return true;
			}
		}

		private bool VideoCaptureIsMuted
		{
			get
			{
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					if (!videoTrack.IsCaptureMuted)
					{
						return false;
					}
				}
				return true;
			}
		}

		private bool AudioRenderIsMuted
		{
			get
			{
				foreach (MediaStreamTrack audioTrack in AudioTracks)
				{
					if (!audioTrack.IsRenderMuted)
					{
						return false;
					}
				}
				return true;
			}
		}

		private bool VideoRenderIsMuted
		{
			get
			{
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					if (!videoTrack.IsRenderMuted)
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Gets or sets whether audio packet loss concealment is disabled.
		/// </summary>
		public bool DisablePLC
		{
			get
			{
				// The stream reports PLC disabled if any single track has it disabled. With no
				// tracks the value is false.
				foreach (MediaStreamTrack audioTrack in AudioTracks)
				{
					if (audioTrack.DisablePLC)
					{
						return true;
					}
				}
				return false;
			}
			set
			{
				foreach (MediaStreamTrack audioTrack in AudioTracks)
				{
					audioTrack.DisablePLC = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets whether video picture loss indication is disabled.
		/// </summary>
		public bool DisablePLI
		{
			get
			{
				// The stream reports PLI disabled if any single track has it disabled. With no
				// tracks the value is false.
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					if (videoTrack.DisablePLI)
					{
						return true;
					}
				}
				return false;
			}
			set
			{
				foreach (MediaStreamTrack videoTrack in VideoTracks)
				{
					videoTrack.DisablePLI = value;
				}
			}
		}

		/// <summary>
		/// Provide raw audio to be rendered.
		/// </summary>
		/// <param name="audioBuffer">An audio buffer.</param>
		public void RenderAudio(AudioBuffer audioBuffer)
		{
			// The same buffer goes to every audio track in turn. With no tracks it is dropped.
			foreach (MediaStreamTrack audioTrack in AudioTracks)
			{
				audioTrack.RenderAudio(audioBuffer);
			}
		}

		/// <summary>
		/// Provide raw video to be rendered.
		/// </summary>
		/// <param name="videoBuffer">A video buffer.</param>
		public void RenderVideo(VideoBuffer videoBuffer)
		{
			foreach (MediaStreamTrack videoTrack in VideoTracks)
			{
				videoTrack.RenderVideo(videoBuffer);
			}
		}

		/// <summary>
		/// Gets a copy of the list of audio tracks for this media stream.
		/// </summary>
		public MediaStreamTrack[] AudioTracks
		{
			get
			{
				lock (TracksLock)
				{
					// A snapshot is taken under the lock, so callers can iterate it while tracks
					// are added or removed on other threads.
					return _AudioTracks.ToArray();
				}
			}
		}

		/// <summary>
		/// Gets a copy of the list of video tracks for this media stream.
		/// </summary>
		public MediaStreamTrack[] VideoTracks
		{
			get
			{
				lock (TracksLock)
				{
					return _VideoTracks.ToArray();
				}
			}
		}

		/// <summary>
		/// Gets the first available audio track belonging to this media stream.
		/// </summary>
		public MediaStreamTrack AudioTrack
		{
			// This reads the live list under the lock rather than a copy. It returns null when
			// there are no audio tracks.
			get
			{
				lock (TracksLock)
				{
					if (_AudioTracks.Count == 0)
					{
						return null;
					}
					return _AudioTracks[0];
				}
			}
		}

		/// <summary>
		/// Gets the first available video track belonging to this media stream.
		/// </summary>
		public MediaStreamTrack VideoTrack
		{
			get
			{
				lock (TracksLock)
				{
					if (_VideoTracks.Count == 0)
					{
						return null;
					}
					return _VideoTracks[0];
				}
			}
		}

		/// <summary>
		/// Gets whether the media stream has ended.
		/// </summary>
		public bool Ended
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the label for the media stream.
		/// </summary>
		public String Label
		{
			get;
			private set;
		}

		/// <summary>
		/// Raised when the media stream ends.
		/// </summary>
		public event SingleAction<MediaStream> OnEnded;

		/// <summary>
		/// Raised when an audio track is added.
		/// </summary>
		public event SingleAction<MediaStreamTrack> OnAddAudioTrack;

		/// <summary>
		/// Raised when a video track is added.
		/// </summary>
		public event SingleAction<MediaStreamTrack> OnAddVideoTrack;

		/// <summary>
		/// Raised when an audio track is removed.
		/// </summary>
		public event SingleAction<MediaStreamTrack> OnRemoveAudioTrack;

		/// <summary>
		/// Raised when a video track is removed.
		/// </summary>
		public event SingleAction<MediaStreamTrack> OnRemoveVideoTrack;

		/// <summary>
		/// Raised when the captured level crosses some threshold. Typically used for VU meters.
		/// </summary>
		public event SingleAction<AudioCaptureLevelArgs> OnAudioLevel;

		/// <summary>
		/// Attempts to add an audio track to a media stream.
		/// </summary>
		/// <param name="audioTrack">The audio track.</param>
		/// <returns>True if the audio track was successfully added, otherwise false.</returns>
		public bool AddAudioTrack(MediaStreamTrack audioTrack)
		{
			// A track of the wrong kind is rejected before the lock is taken. A duplicate is
			// rejected inside the lock, so two concurrent adds of the same track cannot both
			// succeed.
			if (audioTrack.Kind != MediaStreamTrackKind.Audio)
			{
				return false;
			}

			lock (TracksLock)
			{
				if (_AudioTracks.Contains(audioTrack))
				{
					return false;
				}

				_AudioTracks.Add(audioTrack);
				// Unsubscribing before subscribing leaves exactly one copy of each handler, even
				// if the track was already wired to this stream. Without it a track that was
				// added, removed and re-added would not double-raise, but any stray earlier
				// subscription would.
				audioTrack.OnEnded -= OnAudioEndedEvent;
				audioTrack.OnAudioCaptured -= OnAudioFrameCapturedEvent;
				audioTrack.OnAudioEncoded -= OnAudioFrameEncodedEvent;
				audioTrack.OnAudioLevel -= ProcessAudioLevelEvent;
				audioTrack.OnEnded += OnAudioEndedEvent;
				audioTrack.OnAudioCaptured += OnAudioFrameCapturedEvent;
				audioTrack.OnAudioEncoded += OnAudioFrameEncodedEvent;
				audioTrack.OnAudioLevel += ProcessAudioLevelEvent;
			}

			// Subscribers are notified outside the lock, so a handler that reads AudioTracks or
			// adds another track cannot deadlock on TracksLock.
			var onAddAudioTrack = OnAddAudioTrack;
			if (onAddAudioTrack != null)
			{
				onAddAudioTrack(audioTrack);
			}
			return true;
		}

		/// <summary>
		/// Attempts to remove an audio track from a media stream.
		/// </summary>
		/// <param name="audioTrack">The audio track.</param>
		/// <returns>True if the audio track was successfully removed, otherwise false.</returns>
		public bool RemoveAudioTrack(MediaStreamTrack audioTrack)
		{
			if (audioTrack.Kind != MediaStreamTrackKind.Audio)
			{
				return false;
			}

			lock (TracksLock)
			{
				if (!_AudioTracks.Contains(audioTrack))
				{
					return false;
				}

				// Handlers are detached while the lock is held and before the list removal. Once
				// this method returns, the removed track can no longer forward frames, levels or
				// its end to this stream.
				audioTrack.OnAudioEncoded -= OnAudioFrameEncodedEvent;
				audioTrack.OnAudioCaptured -= OnAudioFrameCapturedEvent;
				audioTrack.OnEnded -= OnAudioEndedEvent;
				audioTrack.OnAudioLevel -= ProcessAudioLevelEvent;
				_AudioTracks.Remove(audioTrack);
			}

			var onRemoveAudioTrack = OnRemoveAudioTrack;
			if (onRemoveAudioTrack != null)
			{
				onRemoveAudioTrack(audioTrack);
			}
			return true;
		}

		/// <summary>
		/// Attempts to add a video track to a media stream.
		/// </summary>
		/// <param name="videoTrack">The video track.</param>
		/// <returns>True if the video track was successfully added, otherwise false.</returns>
		public bool AddVideoTrack(MediaStreamTrack videoTrack)
		{
			if (videoTrack.Kind != MediaStreamTrackKind.Video)
			{
				return false;
			}

			lock (TracksLock)
			{
				if (_VideoTracks.Contains(videoTrack))
				{
					return false;
				}

				_VideoTracks.Add(videoTrack);
				videoTrack.OnEnded -= OnVideoEndedEvent;
				videoTrack.OnVideoCaptured -= OnVideoFrameCapturedEvent;
				videoTrack.OnVideoEncoded -= OnVideoFrameEncodedEvent;
				videoTrack.OnEnded += OnVideoEndedEvent;
				videoTrack.OnVideoCaptured += OnVideoFrameCapturedEvent;
				videoTrack.OnVideoEncoded += OnVideoFrameEncodedEvent;
			}

			var onAddVideoTrack = OnAddVideoTrack;
			if (onAddVideoTrack != null)
			{
				onAddVideoTrack(videoTrack);
			}
			return true;
		}

		/// <summary>
		/// Attempts to remove a video track from a media stream.
		/// </summary>
		/// <param name="videoTrack">The video track.</param>
		/// <returns>True if the video track was successfully removed, otherwise false.</returns>
		public bool RemoveVideoTrack(MediaStreamTrack videoTrack)
		{
			if (videoTrack.Kind != MediaStreamTrackKind.Video)
			{
				return false;
			}

			lock (TracksLock)
			{
				if (!_VideoTracks.Contains(videoTrack))
				{
					return false;
				}

				videoTrack.OnVideoEncoded -= OnVideoFrameEncodedEvent;
				videoTrack.OnVideoCaptured -= OnVideoFrameCapturedEvent;
				videoTrack.OnEnded -= OnVideoEndedEvent;
				_VideoTracks.Remove(videoTrack);
			}

			var onRemoveVideoTrack = OnRemoveVideoTrack;
			if (onRemoveVideoTrack != null)
			{
				onRemoveVideoTrack(videoTrack);
			}
			return true;
		}

		/// <summary>
		/// A track raises OnEnded, and here it is removed from the stream. CheckForEnd then runs
		/// only if this call did the removal, so an end reported twice does not re-check.
		/// </summary>
		private void OnAudioEnded(MediaStreamTrack audioTrack)
		{
			bool removed = RemoveAudioTrack(audioTrack);
			if (removed)
				CheckForEnd();
		}

		private void OnVideoEnded(MediaStreamTrack videoTrack)
		{
			bool removed = RemoveVideoTrack(videoTrack);
			if (removed)
				CheckForEnd();
		}

		/// <summary>
		/// The originating track is not passed on. Subscribers see only the stream, so with several
		/// tracks the frames cannot be told apart by source here.
		/// </summary>
		private void OnAudioFrameCaptured(MediaStreamTrack audioTrack, AudioFrameCapturedArgs e)
		{
			var onAudioCaptured = OnAudioCaptured;
			if (onAudioCaptured != null)
			{
				onAudioCaptured(this, e);
			}
		}

		private void OnVideoFrameCaptured(MediaStreamTrack videoTrack, VideoFrameCapturedArgs e)
		{
			var onVideoCaptured = OnVideoCaptured;
			if (onVideoCaptured != null)
			{
				onVideoCaptured(this, e);
			}
		}

		private void OnAudioFrameEncoded(MediaStreamTrack audioTrack, AudioFrameEncodedArgs e)
		{
			var onAudioEncoded = OnAudioEncoded;
			if (onAudioEncoded != null)
			{
				onAudioEncoded(this, e);
			}
		}

		private void OnVideoFrameEncoded(MediaStreamTrack videoTrack, VideoFrameEncodedArgs e)
		{
			var onVideoEncoded = OnVideoEncoded;
			if (onVideoEncoded != null)
			{
				onVideoEncoded(this, e);
			}
		}

		/// <summary>
		/// Only the level args are forwarded. Neither the stream nor the track reaches OnAudioLevel
		/// subscribers.
		/// </summary>
		private void RaiseOnAudioLevel(MediaStreamTrack audioTrack, AudioCaptureLevelArgs e)
		{
			var onAudioLevel = OnAudioLevel;
			if (onAudioLevel != null)
			{
				onAudioLevel(e);
			}
		}

		/// <summary>
		/// The stream ends only when every remaining track has Ended. Tracks that ended are removed
		/// first, so in practice this is true once the lists are empty. For example, one audio and
		/// one video track ending in turn makes the second call set Ended and raise OnEnded exactly
		/// once. The Ended check under the lock keeps OnEnded from firing twice when two tracks end
		/// concurrently.
		/// </summary>
		private bool CheckForEnd()
		{
			lock (TracksLock)
			{
				if (Ended)
				{
					return false;
				}

				foreach (MediaStreamTrack audioTrack in _AudioTracks)
				{
					if (!audioTrack.Ended)
					{
						return false;
					}
				}

				foreach (MediaStreamTrack videoTrack in _VideoTracks)
				{
					if (!videoTrack.Ended)
					{
						return false;
					}
				}

				Ended = true;
			}

			var onEnded = OnEnded;
			if (onEnded != null)
			{
				onEnded(this);
			}
			return true;
		}

		internal void End()
		{
			// Snapshots are iterated because ending a track can raise OnEnded, which removes the
			// track from the list during the loop.
			foreach (MediaStreamTrack audioTrack in AudioTracks)
				audioTrack.End();
			foreach (MediaStreamTrack videoTrack in VideoTracks)
				videoTrack.End();

			// Nulling the cached delegates happens after the tracks are ended. Later Add/Remove
			// calls then subscribe and unsubscribe null, which leaves the tracks' existing
			// handlers untouched.
			OnAudioEndedEvent = null;
			OnVideoEndedEvent = null;
			OnAudioFrameCapturedEvent = null;
			OnVideoFrameCapturedEvent = null;
			OnAudioFrameEncodedEvent = null;
			OnVideoFrameEncodedEvent = null;
			ProcessAudioLevelEvent = null;
		}
	}

	public class AudioFrameEncodedArgs
	{
		/// <summary>
		/// Gets or sets the audio capture provider which triggered the event.
		/// </summary>
		public AudioCaptureProvider CaptureProvider { get; set; }

		/// <summary>
		/// Gets or sets the unencoded audio buffer.
		/// </summary>
		public AudioBuffer Buffer { get; set; }

		/// <summary>
		/// Gets or sets the audio codec used to encode the audio buffer.
		/// </summary>
		public AudioCodec Codec { get; set; }

		/// <summary>
		/// Gets or sets the encoded frames.
		/// </summary>
		public byte[][] EncodedFrames { get; set; }

		/// <summary>
		/// Gets or sets the list of peer IDs the encoded frames are destined for. If null, the encoded frames are destined for all peers.
		/// </summary>
		public String[] PeerIds { get; set; }
	}

	public class VideoFrameEncodedArgs
	{
		/// <summary>
		/// Gets or sets the video capture provider which triggered the event.
		/// </summary>
		public VideoCaptureProvider CaptureProvider { get; set; }

		/// <summary>
		/// Gets or sets the unencoded video buffer.
		/// </summary>
		public VideoBuffer Buffer { get; set; }

		/// <summary>
		/// Gets or sets the video codec used to encode the video buffer.
		/// </summary>
		public VideoCodec Codec { get; set; }

		/// <summary>
		/// Gets or sets the encoded frame.
		/// </summary>
		public byte[] EncodedFrame { get; set; }

		/// <summary>
		/// Gets or sets the list of peer IDs the encoded frame is destined for. If null, the encoded frame is destined for all peers.
		/// </summary>
		public String[] PeerIds { get; set; }
	}
}
