/*
 * Maps stream positions between an SDP offer and its answer, and finds where each audio, video or
 * application stream sits in the offer's media descriptions. Two arrays hold the mappings in each
 * direction and start as the identity after a reset, until the setters overwrite entries. Three
 * lists hold, for each stream type, the offer media positions in the order they appear. Reset
 * clears those lists, and PopulateOffererStreamTypeIndexes only appends to them, so a reset must
 * come before repopulating or the entries are doubled.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SessionDescriptionStreamMatcher
    {

        /// <summary>
        /// Index is the answerer stream position and the value is the matching offerer position;
        /// its length is the stream count the parameterless Reset reuses.
        /// </summary>
        private int[] _OffererStreamIndexByAnswererIndex;
        private int[] _AnswererStreamIndexByOffererIndex;

        /// <summary>
        /// Assumes numStreams doesn't change between calls
        /// </summary>
        public void Reset()
        {
            // Reuses the last stream count, so the current mappings are replaced by the identity.
            Reset(_OffererStreamIndexByAnswererIndex.Length);
        }

        /// <summary>
        /// Reset, call when new streams get enabled/negotiated.
        /// </summary>
        public void Reset(int numStreams)
        {
            _OffererAudioStreamIndex.Clear();
            _OffererVideoStreamIndex.Clear();
            _OffererDataStreamIndex.Clear();

            _AnswererStreamIndexByOffererIndex = new int[numStreams];
            _OffererStreamIndexByAnswererIndex = new int[numStreams];

            // Identity mapping: with numStreams 3, both arrays become [0, 1, 2] until a setter
            // changes an entry.
            for (int i = 0; i < numStreams; ++i)
            {
                _AnswererStreamIndexByOffererIndex[i] = i;
                _OffererStreamIndexByAnswererIndex[i] = i;
            }
        }

        /// <summary>
        /// These field initializers run before the constructor body, so the Clear calls in Reset
        /// work when the constructor calls it.
        /// </summary>
        private List<int> _OffererAudioStreamIndex = new List<int>();
        private List<int> _OffererVideoStreamIndex = new List<int>();
        private List<int> _OffererDataStreamIndex = new List<int>();

        internal Error PopulateOffererStreamTypeIndexes(Sdp.MediaDescription[] sdpMediaDescriptions)
        {
            // Example: an offer of audio, video, audio gives audio [0, 2] and video [1].
            for (int i = 0; i < sdpMediaDescriptions.Length; ++i)
            {
                var mediaType = Sdp.MediaType.ToStreamType(sdpMediaDescriptions[i].Media.MediaType);
                if (mediaType == StreamType.Audio)
                {
                    _OffererAudioStreamIndex.Add(i);
                }
                else if (mediaType == StreamType.Video)
                {
                    _OffererVideoStreamIndex.Add(i);
                }
                else if (mediaType == StreamType.Application)
                {
                    _OffererDataStreamIndex.Add(i);
                }
                else
                {
                    // Stops at the first stream of another type; positions added for earlier
                    // descriptions stay in the lists.
                    return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(
                        String.Format("Sdp offer contains a stream of type {0}. Processing of such streams is not currently supported.",
                        mediaType.ToString())));
                }
            }

            return null;
        }

        internal int GetOffererStreamMediaIndexForStream(StreamType type, int indexInType)
        {
            if (type == StreamType.Audio)
            {
                // indexInType is the ordinal within the type; with audio [0, 2], ordinal 1 returns
                // media position 2. An ordinal past the list's end throws from the List indexer.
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

            // Returned for any type other than audio, video or application.
            return -1;
        }

        public SessionDescriptionStreamMatcher(int numStreams)
        {
            Reset(numStreams);
        }

        /// <summary>
        /// Get the answerer stream index based on an offerer stream index.
        /// </summary>
        public int GetAnswererStreamIndexFor(int offererStreamIndex)
        {
            // Only the upper bound is checked; an index at or past the stream count gives -1.
            if (_AnswererStreamIndexByOffererIndex.Length > offererStreamIndex)
            {
                return _AnswererStreamIndexByOffererIndex[offererStreamIndex];
            }
            return -1;
        }

        /// <summary>
        /// Get the offerer stream index base on an answerer stream index.
        /// </summary>
        public int GetOffererStreamIndexFor(int answererStreamIndex)
        {
            if (_OffererStreamIndexByAnswererIndex.Length > answererStreamIndex)
            {
                return _OffererStreamIndexByAnswererIndex[answererStreamIndex];
            }
            return -1;
        }

        /// <summary>
        /// Set the answerer stream index based on the stream index in the offer.
        /// </summary>
        public void SetAnswererStreamIndexFor(int offererStreamIndex, int answererStreamindex)
        {
            // Unlike the getters, an index at or past the stream count throws here instead of
            // returning -1.
            if (_AnswererStreamIndexByOffererIndex.Length > offererStreamIndex)
            {
                _AnswererStreamIndexByOffererIndex[offererStreamIndex] = answererStreamindex;
            }
            else
            {
                throw new Exception(String.Format("Cannot set answerer stream index for offerer stream index {0}. Number of streams exceeded.", offererStreamIndex.ToString()));
            }
        }

        /// <summary>
        /// Set the offerer stream index based on the stream index in the answer.
        /// </summary>
        public void SetOffererStreamIndexFor(int answererStreamIndex, int offererStreamIndex)
        {
            // Writes only this direction; the reverse array is left unchanged.
            if (_OffererStreamIndexByAnswererIndex.Length > answererStreamIndex)
            {
                _OffererStreamIndexByAnswererIndex[answererStreamIndex] = offererStreamIndex;
            }
            else
            {
                throw new Exception(String.Format("Cannot set offerer stream index for answerer stream index {0}. Number of streams exceeded.", answererStreamIndex.ToString()));
            }
        }

    }
}
