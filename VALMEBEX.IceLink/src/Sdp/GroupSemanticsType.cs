/*
 * Kinds of SDP group semantics: lip synchronization, flow identification and bundling, with
 * Unknown for others.
 */
namespace VALMEBEX.IceLink.Sdp
{
    public enum GroupSemanticsType
    {
        LipSynchronization = 1,
        FlowIdentification = 2,
        Bundling = 3,
        Unknown = 4
    }
}
