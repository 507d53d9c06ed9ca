/*
 * Describes an RTP header extension that writes itself into a data buffer at a given offset.
 */
namespace VALMEBEX.IceLink {
    public interface IRtpHeaderExtension {
        byte[] Id { get; }
        int Length { get; }
        void FillBuffer(VALMEBEX.IceLink.DataBuffer buffer, int offset);
    }
}
