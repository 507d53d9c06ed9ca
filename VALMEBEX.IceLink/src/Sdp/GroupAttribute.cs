using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Collects the media descriptions of one group; the first one added becomes the tagged
    /// section.
    /// </summary>
    public class BundleGroup {
        private List<MediaDescription> _MediaDescriptions = new List<MediaDescription>();
        
        private List<string> _Mids = new List<string>();
        
        /// <summary>
        /// Does the group only contain MediaDescriptions marked a=bundle-only
        /// </summary>
        public bool BundleOnly {
            get;
            private set;
        }
        
        /// <summary>
        /// The first media should be tagged with all of the bundle attribute, future mediadescriptions
        /// will only get identification-tag added as per RFC 5888 Sec 8.
        /// </summary>
        public MediaDescription TaggedMSection {
            get;
            set;
        }
        
        public MediaDescription[] MediaDescriptions {
            get {
                return _MediaDescriptions.ToArray();
            }
        }
        
        public void AddMediaDescription(MediaDescription mediaDescription) {
            _MediaDescriptions.Add(mediaDescription);
            // TaggedMSection is set before the mid check, so a failing first description stays
            // tagged even after the exception.
            if (TaggedMSection == null) {
                TaggedMSection = mediaDescription;
            }
            var mtag = mediaDescription.GetMediaStreamIdentifierAttribute();
            if (mtag == null) {
                // The description is already added to the list when this throws, so lists may hold
                // one more entry than Mids.
                throw new Exception("SDP Media Stream Identifier Attribute missing for media description in bundle group.");
            }
            _Mids.Add(mtag.IdentificationTag);
            // A single bundle-only description is enough to mark the whole group; the flag is
            // never cleared.
            if (mediaDescription.BundleOnly) {
                BundleOnly = true;
            }
        }
        
        public string[] Mids {
            get {
                return _Mids.ToArray();
            }
        }
        
        /// <summary>
        /// The group's semantic.
        /// </summary>
        public GroupSemanticsType GroupType {
            get;
            private set;
        }
        
        public BundleGroup(GroupSemanticsType groupType) {
            GroupType = groupType;
        }
    }

    /// <summary>
    /// The group attribute (group).
    /// </summary>
    public class GroupAttribute : Attribute
    {
        /// <summary>
        /// The IDs of the attributes or media streams included in the group.
        /// </summary>
        public string[] Ids { get; private set; }

        /// <summary>
        /// The group's semantic.
        /// </summary>
        public GroupSemanticsType Semantics { get; private set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="type">The group's semantic.</param>
        /// <param name="ids">The IDs of the attributes or media streams included in the group</param>
        public GroupAttribute(GroupSemanticsType type, string[] ids)
            : base()
        {
            Semantics = type;
            Ids = ids;
            AttributeType = AttributeType.GroupAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static GroupAttribute FromAttributeValue(string value)
        {
            string[] pieces = value.Split(' ');
            string semanticsString = pieces[0];
            
            GroupSemanticsType semantics = GroupSemanticsType.Unknown;
            // An empty value still gives one piece, so ids has length zero and no error occurs.
            string[] ids = new string[pieces.Length - 1];
            if (semanticsString == "BUNDLE") {
                semantics = GroupSemanticsType.Bundling;
            } else if (semanticsString == "FID") {
                semantics = GroupSemanticsType.FlowIdentification;
            } else if (semanticsString == "LS") {
                semantics = GroupSemanticsType.LipSynchronization;
            } else {
                // Unrecognised semantics become Unknown and write out as an empty token, so the
                // original name is lost.
                semantics = GroupSemanticsType.Unknown;
            }
            for (int i = 1; i < pieces.Length; i++) {
                ids[i - 1] = pieces[i];
            }

            return new GroupAttribute(semantics, ids);
        }

        protected override string GetAttributeValue()
        {
            String attributeValue = "";
            if (Semantics == GroupSemanticsType.Bundling) {
                attributeValue = "BUNDLE";
            } else if (Semantics == GroupSemanticsType.FlowIdentification) {
                attributeValue = "FID";
            } else if (Semantics == GroupSemanticsType.LipSynchronization) {
                attributeValue = "LS";
            } else {
                attributeValue = "";
            }
            foreach (string mid in Ids) {
                // Each id is preceded by a space, so an Unknown group starts with a space.
                attributeValue += " " + mid;
            }
            return attributeValue;
        }
    }
}
