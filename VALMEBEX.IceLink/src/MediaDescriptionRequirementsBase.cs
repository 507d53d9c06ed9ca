/*
 * Carries the media stream identifier shared across all media requirement types.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class MediaDescriptionRequirementsBase
    {
        public string MediaStreamIdentifier { get; set; }
    }
}
