/*
 * Keeps a two-way map between each stream's internal position and the position of its media
 * description in a remote SDP offer, plus per-type lists of positions in each of those two
 * orderings. The constructor calls Reset, which sizes both arrays and fills them with the identity
 * mapping. The two Populate methods then append positions by type. The Get...MediaIndexForStream
 * methods turn "n-th stream of a type" into a position in either ordering, and SetMatchingIndexes
 * records a matched pair in both arrays. The Populate methods only append, so Reset must run
 * before repopulating, or the type lists keep their old entries.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.Sdp;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Matches the Remote(Media Description provided by sdp) and Local(Internal, order of internal streams)  stream indexes in a single intance to ease stream orientation
    /// without modifying the base lists of the lower level pc code.
    /// VALMEBEX.IceLink.Sdp.Message will Generally contain mediadescription.media[stream_index]
    /// Media Identifiers will be SessionDescription.MediaStreams.[MID]
    /// </summary>
    internal class SessionDescriptionStreamMatcher<TStream> where TStream : StreamBase
    {
        /// <summary>
        /// Each SetMatchingIndexes call writes to both of these arrays, one per direction. After
        /// Reset(3) both hold {0,1,2}.
        /// </summary>
        private int[] _OffererStreamIndexByInternalIndex;
        private int[] _InternalStreamIndexByOfferIndex;
        private List<int> _OffererAudioStreamIndex = new List<int>();//List of Ids in the Offered SDP
        private List<int> _OffererVideoStreamIndex = new List<int>();//List of Ids in the Offered SDP
        private List<int> _OffererDataStreamIndex = new List<int>();//List of Ids in the Offered SDP
        private List<int> _InternalAudioStreamIndex = new List<int>();//List of Ids in the IceLink Code
        private List<int> _InternalVideoStreamIndex = new List<int>();//List of Ids in the IceLink Code
        private List<int> _InternalDataStreamIndex = new List<int>();//List of Ids in the IceLink Code

        public void Reset()
        {
            // Uses the current array length, so the stream count stays the same while the type
            // lists are emptied and the mapping returns to identity.
            Reset(_OffererStreamIndexByInternalIndex.Length);
        }

        public void Reset(int numStreams)
        {
            _OffererAudioStreamIndex.Clear();
            _OffererVideoStreamIndex.Clear();
            _OffererDataStreamIndex.Clear();
            _OffererStreamIndexByInternalIndex = new int[numStreams];
            _InternalAudioStreamIndex.Clear();
            _InternalVideoStreamIndex.Clear();
            _InternalDataStreamIndex.Clear();
            _InternalStreamIndexByOfferIndex = new int[numStreams];
            for (int i = 0; i < numStreams; i++)
            {
                _OffererStreamIndexByInternalIndex[i] = i;
                _InternalStreamIndexByOfferIndex[i] = i;
            }
        }

        /// <summary>
        /// Entry n of each type list is the internal position of the n-th stream of that type. For
        /// example, streams [audio, video, audio] give audio {0,2} and video {1}. The first stream
        /// of any other type returns an Error, and the lists keep whatever was added before it.
        /// </summary>
        internal Error PopulateInternalStreamTypeIndexes(List<TStream> streams)
        {
            //Map streams by type to find indexes of streams
            for (int i = 0; i < streams.Count; i++)
            {
                StreamType type = (streams[i]).Type;
                if (type == StreamType.Audio)
                {
                    _InternalAudioStreamIndex.Add(i);
                }
                else if (type == StreamType.Video)
                {
                    _InternalVideoStreamIndex.Add(i);
                }
                else if (type == StreamType.Application)
                {
                    _InternalDataStreamIndex.Add(i);
                }
                else
                {
                    return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(string.Format("Sdp offer contains a stream of type {0}. Processing of such streams is not currently supported.", type.ToString())));
                }
            }
            return null;
        }

        /// <summary>
        /// Works like the internal version, but reads the type from each SDP media line. The lists
        /// follow the order of the m-lines in the offer.
        /// </summary>
        internal Error PopulateOffererStreamTypeIndexes(Sdp.MediaDescription[] sdpMediaDescriptions)
        {
            //Map streams by type to find indexes of streams
            for (int i = 0; i < sdpMediaDescriptions.Length; i++)
            {
                StreamType type = Sdp.MediaType.ToStreamType(sdpMediaDescriptions[i].Media.MediaType);
                if (type == StreamType.Audio)
                {
                    _OffererAudioStreamIndex.Add(i);
                }
                else if (type == StreamType.Video)
                {
                    _OffererVideoStreamIndex.Add(i);
                }
                else if (type == StreamType.Application)
                {
                    _OffererDataStreamIndex.Add(i);
                }
                else
                {
                    return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(string.Format("Sdp offer contains a stream of type {0}. Processing of such streams is not currently supported.", type.ToString())));
                }
            }
            return null;
        }

        /// <summary>
        /// With offerer audio list {0,2}, the call (Audio, 1) returns 2. An indexInType past the
        /// list's count throws from the List indexer, and any type other than the three handled
        /// returns -1.
        /// </summary>
        internal int GetOffererStreamMediaIndexForStream(StreamType type, int indexInType)
        {
            if (type == StreamType.Audio)
            {
                return _OffererAudioStreamIndex[indexInType];
            }
            else if (type == StreamType.Video)
            {
                return _OffererVideoStreamIndex[indexInType];
            }
            else if (type == StreamType.Application)
            {
                return _OffererDataStreamIndex[indexInType];
            }
            return -1;
        }

        /// <summary>
        /// Gives the internal position for the same (type, n-th) pair. Pairing this result with the
        /// offerer result for equal arguments matches the n-th audio stream on each side.
        /// </summary>
        internal int GetInternalStreamMediaIndexForStream(StreamType type, int indexInType)
        {
            if (type == StreamType.Audio)
            {
                return _InternalAudioStreamIndex[indexInType];
            }
            else if (type == StreamType.Video)
            {
                return _InternalVideoStreamIndex[indexInType];
            }
            else if (type == StreamType.Application)
            {
                return _InternalDataStreamIndex[indexInType];
            }
            return -1;
        }
        public SessionDescriptionStreamMatcher(int numStreams)
        {
            Reset(numStreams);
        }

        /// <summary>
        /// The bound check compares against the array length only, and an index at or beyond it
        /// returns -1.
        /// </summary>
        public int GetOffererStreamIndexFor(int internalStreamIndex)
        {
            if (_OffererStreamIndexByInternalIndex.Length > internalStreamIndex)
            {
                return _OffererStreamIndexByInternalIndex[internalStreamIndex];
            }
            return -1; //Indicates fail
        }

        /// <summary>
        /// This is the reverse lookup of GetOffererStreamIndexFor and reads the other array. It
        /// returns -1 for an index at or beyond the array length.
        /// </summary>
        public int GetInternalStreamIndexFor(int oferrerStreamIndex)
        {
            if (_InternalStreamIndexByOfferIndex.Length > oferrerStreamIndex)
            {
                return _InternalStreamIndexByOfferIndex[oferrerStreamIndex];
            }
            return -1; //Indicates fail
        }

        public void SetMatchingIndexes(int internalStreamIndex, int offererStreamIndex)
        {
            // The guard checks internalStreamIndex only. An offererStreamIndex at or past the
            // array length makes the second write throw after the first write has already been
            // stored.
            if (_OffererStreamIndexByInternalIndex.Length > internalStreamIndex)
            {
                _OffererStreamIndexByInternalIndex[internalStreamIndex] = offererStreamIndex;
                _InternalStreamIndexByOfferIndex[offererStreamIndex] = internalStreamIndex;
            }
            else
            {
                throw new Exception(string.Format("Cannot set offerer stream index for the internal stream index {0}. Number of streams exceeded.", internalStreamIndex.ToString()));
            }
        }
    }
}
