/*
 * Gives every SDP media section a media stream identifier before negotiation and records it on
 * both the requirements and the manager. When a section has no mid attribute, its position in the
 * message becomes the identifier, and the attribute is added to the description itself. Derived
 * managers call ProcessSdpMediaDescription first, since their bundle checks read the mid it
 * guarantees.
 */
using VALMEBEX.IceLink.Sdp;

namespace VALMEBEX.IceLink
{
    internal abstract class MediaDescriptionManagerBase
    {
        /// <summary>
        /// An existing tag is returned unchanged. Otherwise the index becomes the tag, for example
        /// index 2 gives "2", and is written into the section.
        /// </summary>
        public static string SyncroniseMediaIdentification(MediaDescription sdpMediaDescription, int index)
        {
            var localMediaIdentifier = "";
            var mediaStreamIdentifier = sdpMediaDescription.GetMediaStreamIdentifierAttribute();
            if (mediaStreamIdentifier == null)
            {
                var localMediaStreamIdentifier = index.ToString();
                localMediaIdentifier = localMediaStreamIdentifier;
                sdpMediaDescription.AddMediaAttribute(new MediaStreamIdAttribute(localMediaStreamIdentifier));
            }
            else
            {
                localMediaIdentifier = mediaStreamIdentifier.IdentificationTag;
            }
            return localMediaIdentifier;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public virtual Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {
            mediaRequirements.MediaStreamIdentifier = SyncroniseMediaIdentification(sdpMessage.MediaDescriptions[index], index);
            MediaStreamIdentifier = mediaRequirements.MediaStreamIdentifier;
            return null;
        }

        public string MediaStreamIdentifier { get; set; }
    }
}
