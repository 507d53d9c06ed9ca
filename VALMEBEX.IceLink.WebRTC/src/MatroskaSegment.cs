 /*
  * Parses and rebuilds the top-level segment element of a Matroska stream, and merges a second
  * segment into this one. The byte constructor walks the element's children and sends each one by
  * ID to segment info, seek heads, tracks or clusters. GetInnerBytes writes these children back in
  * a fixed order. Merge works in stages. It first checks timecode scales through
  * MatroskaSegmentInfo.Merge and then concatenates seek heads. Next it renumbers every track entry
  * across both segments with UpdateTracks and rewrites block track numbers with UpdateClusters.
  * Only then are tracks and clusters combined position by position.
  */
 using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Segment.
    /// </summary>
    public class MatroskaSegment : MatroskaElement
    {
        /// <summary>
        /// Initializes a new <see cref="MatroskaSegment" />
        /// instance.
        /// </summary>
        public MatroskaSegment()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new <see cref="MatroskaSegment" />
        /// instance.
        /// </summary>
        /// <param name="bytes">The bytes with which to initialize the object.</param>
        public MatroskaSegment(byte[] bytes)
            : this()
        {
            // Children are gathered into lists while parsing and turned into arrays only at the
            // end. A kind with no children leaves its property null, which GetInnerBytes and Merge
            // both treat as empty.
            var seekHeads = new List<MatroskaSeekHead>();
            var tracks = new List<MatroskaTrack>();
            var clusters = new List<MatroskaCluster>();

            // ReadId and ReadValue each return, through the out argument, the position after what
            // they read, so i moves child by child until it reaches the end of the buffer.
            var i = 0;
            while (i < bytes.Length)
            {
                var id = MatroskaElement.ReadId(bytes, i, out i);
                var value = MatroskaElement.ReadValue(bytes, i, out i);

                // Only one segment info is kept. If the buffer holds several, each one replaces
                // the previous and the last wins.
                if (MatroskaElement.Compare(id, MatroskaSegmentInfo.EbmlId))
                {
                    SegmentInfo = new MatroskaSegmentInfo(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSeekHead.EbmlId))
                {
                    seekHeads.Add(new MatroskaSeekHead(value));
                }
                else if (MatroskaElement.Compare(id, MatroskaTrack.EbmlId))
                {
                    tracks.Add(new MatroskaTrack(value));
                }
                else if (MatroskaElement.Compare(id, MatroskaCluster.EbmlId))
                {
                    clusters.Add(new MatroskaCluster(value));
                }
                else
                {
                    // An unknown child is logged and dropped. Its value has already been read
                    // past, so parsing carries on with the next child, and the dropped child is
                    // not written back by GetInnerBytes.
                    Log.Warn("Unrecognized ID in MatroskaSegment: " + BitAssistant.GetHexString(id));
                }
            }

            if (seekHeads.Count > 0)
            {
                SeekHeads = seekHeads.ToArray();
            }
            if (tracks.Count > 0)
            {
                Tracks = tracks.ToArray();
            }
            if (clusters.Count > 0)
            {
                Clusters = clusters.ToArray();
            }
        }

        /// <summary>
        /// An EBML ID.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                // A new array is built on each call, so a caller that changes the returned bytes
                // does not change the ID that others see.
                return new byte[] { 0x18, 0x53, 0x80, 0x67 };
            }
        }

        /// <summary>
        /// The ID.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaSegment.EbmlId;
            }
        }

        /// <summary>
        /// Segment info.
        /// </summary>
        public MatroskaSegmentInfo SegmentInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Seek heads.
        /// </summary>
        public MatroskaSeekHead[] SeekHeads
        {
            get;
            set;
        }

        /// <summary>
        /// Tracks.
        /// </summary>
        public MatroskaTrack[] Tracks
        {
            get;
            set;
        }

        /// <summary>
        /// Clusters.
        /// </summary>
        public MatroskaCluster[] Clusters
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the bytes for this instance.
        /// </summary>
        /// <returns>The bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            // Children are written in the order segment info, seek heads, tracks, clusters,
            // whatever order they were read in. Null properties are skipped.
            var bytes = new ByteOutputStream();

            if (SegmentInfo != null)
            {
                bytes.WriteBuffer(SegmentInfo.GetBytes());
            }
            if (SeekHeads != null)
            {
                foreach (var Track in SeekHeads)
                {
                    bytes.WriteBuffer(Track.GetBytes());
                }
            }
            if (Tracks != null)
            {
                foreach (var Track in Tracks)
                {
                    bytes.WriteBuffer(Track.GetBytes());
                }
            }
            if (Clusters != null)
            {
                foreach (var cluster in Clusters)
                {
                    bytes.WriteBuffer(cluster.GetBytes());
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Merges another segment with this one.
        /// </summary>
        /// <param name="segment">The segment to merge.</param>
        public void Merge(MatroskaSegment segment)
        {
            // A null segment leaves this one unchanged.
            if (segment != null)
            {
                //
                // segment info
                //
                if (SegmentInfo == null)
                {
                    // The other segment's info object itself is taken over, so both segments then
                    // share it.
                    SegmentInfo = segment.SegmentInfo;
                }
                else
                {
                    // This throws when the two timecode scales differ, which stops the merge
                    // before seek heads, tracks or clusters are touched.
                    SegmentInfo.Merge(segment.SegmentInfo);
                }

                //
                // seek heads
                //
                if (SeekHeads == null)
                {
                    SeekHeads = segment.SeekHeads;
                }
                else if (segment.SeekHeads != null)
                {
                    // Seek heads are simply concatenated, this segment's first, without
                    // renumbering or removing duplicates.
                    var newSeekHeads = new List<MatroskaSeekHead>();
                    newSeekHeads.AddRange(SeekHeads);
                    newSeekHeads.AddRange(segment.SeekHeads);
                    SeekHeads = newSeekHeads.ToArray();
                }

                //
                // tracks
                //
                Dictionary<string, long> tracksTrackNumberMap = null;
                Dictionary<string, long> segmentTrackNumberMap = null;
                List<long> usedTrackUids = null;
                // When this segment has no tracks, the other segment's tracks are taken as they
                // are. The maps then stay null, so no track numbers or block numbers are
                // rewritten.
                if (Tracks == null)
                {
                    Tracks = segment.Tracks;
                }
                else if (segment.Tracks != null)
                {
                    // Numbering starts at 1 and continues across both calls to UpdateTracks, so
                    // this segment's entries come first. Example: with entries numbered 1 and 2
                    // here and one entry numbered 1 in the other segment, this map gets 1→1 and
                    // 2→2, and the other map gets 1→3.
                    long trackNumberIndex = 1;
                    tracksTrackNumberMap = new Dictionary<string, long>();
                    segmentTrackNumberMap = new Dictionary<string, long>();
                    // The UID list is shared by both calls, so a UID already used by this
                    // segment's entries is replaced on any entry of the other segment that repeats
                    // it.
                    usedTrackUids = new List<long>();

                    trackNumberIndex = UpdateTracks(Tracks, tracksTrackNumberMap, trackNumberIndex, usedTrackUids);
                    trackNumberIndex = UpdateTracks(segment.Tracks, segmentTrackNumberMap, trackNumberIndex, usedTrackUids);

                    var newTracks = new List<MatroskaTrack>();
                    newTracks.AddRange(Tracks);
                    var trackIndex = 0;
                    // Tracks are paired by position: the other segment's n-th track is merged into
                    // this segment's n-th track, and any extra ones are appended. The merged
                    // tracks are the same objects already added to newTracks, so their changes
                    // appear in the result.
                    foreach (var track in segment.Tracks)
                    {
                        if (trackIndex < Tracks.Length)
                        {
                            Tracks[trackIndex].Merge(track);
                        }
                        else
                        {
                            newTracks.Add(track);
                        }
                        trackIndex++;
                    }
                    Tracks = newTracks.ToArray();
                }

                //
                // clusters
                //
                // Block track numbers are rewritten here, after the entries were renumbered,
                // so that blocks still point at their own tracks.
                if (tracksTrackNumberMap != null && Clusters != null)
                {
                    UpdateClusters(Clusters, tracksTrackNumberMap);
                }
                // Each source uses its own map, because the same old number can mean a different
                // track in each. This runs before the cluster arrays are combined below, while
                // each source's blocks are still reached through their own array.
                if (segmentTrackNumberMap != null && segment.Clusters != null)
                {
                    UpdateClusters(segment.Clusters, segmentTrackNumberMap);
                }

                if (Clusters == null)
                {
                    Clusters = segment.Clusters;
                }
                else if (segment.Clusters != null)
                {
                    var newClusters = new List<MatroskaCluster>();
                    newClusters.AddRange(Clusters);
                    var clusterIndex = 0;
                    // Clusters are paired by position like tracks: the n-th cluster of the other
                    // segment is merged into the n-th cluster here, and extra ones are appended.
                    foreach (var cluster in segment.Clusters)
                    {
                        if (clusterIndex < Clusters.Length)
                        {
                            Clusters[clusterIndex].Merge(cluster);
                        }
                        else
                        {
                            newClusters.Add(cluster);
                        }
                        clusterIndex++;
                    }

                    Clusters = newClusters.ToArray();
                }
            }
        }

        /// <summary>
        /// Gives each track entry in the array the next number from trackNumberIndex and records
        /// old number (as a string) → new number in trackNumberMap. It returns the next free
        /// number. Tracks with no entries are skipped. If two entries share an old number, the map
        /// keeps the later entry's new number.
        /// </summary>
        private long UpdateTracks(MatroskaTrack[] tracks, Dictionary<string, long> trackNumberMap, long trackNumberIndex, List<long> usedTrackUids)
        {
            foreach (var track in tracks)
            {
                if (track.TrackEntries == null)
                {
                    continue;
                }
                foreach (var trackEntry in track.TrackEntries)
                {
                    trackNumberMap[trackEntry.TrackNumber.ToString()] = trackNumberIndex;
                    trackEntry.TrackNumber = trackNumberIndex;
                    trackNumberIndex++;
                    // A UID already taken by an earlier entry, in either segment, is replaced by a
                    // random one until it is not in the list. The UID kept is then recorded. The
                    // check is a linear search over the list.
                    while (usedTrackUids.Contains(trackEntry.TrackUid))
                    {
                        trackEntry.TrackUid = LockedRandomizer.NextLong();
                    }
                    usedTrackUids.Add(trackEntry.TrackUid);
                }
            }
            return trackNumberIndex;
        }

        /// <summary>
        /// Rewrites the track number of the Block in each block group and of each SimpleBlock to
        /// its new number. A number missing from the map is left as it is, and a block group with
        /// no Block is skipped.
        /// </summary>
        private void UpdateClusters(MatroskaCluster[] clusters, Dictionary<string, long> trackNumberMap)
        {
            foreach (var cluster in clusters)
            {
                if (cluster.BlockGroups != null)
                {
                    foreach (var blockGroup in cluster.BlockGroups)
                    {
                        var block = blockGroup.Block;
                        if (block != null)
                        {
                            var trackNumberString = block.TrackNumber.ToString();
                            if (trackNumberMap.ContainsKey(trackNumberString))
                            {
                                block.TrackNumber = trackNumberMap[trackNumberString];
                            }
                        }
                    }
                }
                if (cluster.SimpleBlocks != null)
                {
                    foreach (var simpleBlock in cluster.SimpleBlocks)
                    {
                        var trackNumberString = simpleBlock.TrackNumber.ToString();
                        if (trackNumberMap.ContainsKey(trackNumberString))
                        {
                            simpleBlock.TrackNumber = trackNumberMap[trackNumberString];
                        }
                    }
                }
            }
        }
    }
}
