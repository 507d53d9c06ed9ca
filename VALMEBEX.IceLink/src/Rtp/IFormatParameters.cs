/*
 * Maps negotiated RTP payload type numbers to media formats and back, and exposes the negotiated
 * format list along with separate RED and ULPFEC formats.
 */
namespace VALMEBEX.IceLink.Rtp
{
    internal interface IFormatParameters<TFormat>
        where TFormat : MediaFormat<TFormat>
    {
        TFormat[] NegotiatedFormats { get; }

        TFormat RedFormat { get; }

        TFormat UlpFecFormat { get; }

        bool HasNegotiatedPayloadType(int payloadType);

        void SetNegotiatedFormat(int payloadType, TFormat format);

        TFormat GetNegotiatedFormat(int payloadType);

        int GetNegotiatedPayloadType(TFormat format);
    }
}
