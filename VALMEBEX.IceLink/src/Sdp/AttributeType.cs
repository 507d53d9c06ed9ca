namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// UnknownAttribute uses a value far outside the used range so it cannot clash with a real
    /// type. Values are not in numeric order: BundleOnlyAttribute is 40 and sits among the media
    /// stream id entries. New types must take an unused number, because these values are compared
    /// and stored as plain integers and reusing one would make two attribute kinds
    /// indistinguishable. The next free value after ContentAttribute is 43, and 999666 must stay
    /// reserved.
    /// </summary>
    public enum AttributeType
    {
        /// <summary>
        /// UnknownAttribute.
        /// </summary>
        UnknownAttribute = 999666,

        /// <summary>
        /// DirectionAttribute.
        /// </summary>
        DirectionAttribute = 1,

        /// <summary>
        /// CategoryAttribute.
        /// </summary>
        CategoryAttribute = 2,

        /// <summary>
        /// CharacterSetAttribute.
        /// </summary>
        CharacterSetAttribute = 3,

        /// <summary>
        /// ConferenceTypeAttribute.
        /// </summary>
        ConferenceTypeAttribute = 4,

        /// <summary>
        /// CryptoAttribute.
        /// </summary>
        CryptoAttribute = 5,

        /// <summary>
        /// FormatParametersAttribute.
        /// </summary>
        FormatParametersAttribute = 6,

        /// <summary>
        /// FrameRateAttribute.
        /// </summary>
        FrameRateAttribute = 7,

        /// <summary>
        /// KeywordsAttribute.
        /// </summary>
        KeywordsAttribute = 8,

        /// <summary>
        /// LanguageAttribute.
        /// </summary>
        LanguageAttribute = 9,

        /// <summary>
        /// MaxPacketTimeAttribute.
        /// </summary>
        MaxPacketTimeAttribute = 10,

        /// <summary>
        /// OrientationAttribute.
        /// </summary>
        OrientationAttribute = 11,

        /// <summary>
        /// PacketTimeAttribute.
        /// </summary>
        PacketTimeAttribute = 12,

        /// <summary>
        /// QualityAttribute.
        /// </summary>
        QualityAttribute = 13,

        /// <summary>
        /// SdpLanguageAttribute.
        /// </summary>
        SdpLanguageAttribute = 14,

        /// <summary>
        /// SetupAttribute.
        /// </summary>
        SetupAttribute = 15,

        /// <summary>
        /// ToolAttribute.
        /// </summary>
        ToolAttribute = 16,

        /// <summary>
        /// MediaStreamIdSemanticAttribute.
        /// </summary>
        MediaStreamIdSemanticAttribute = 17,

        /// <summary>
        /// MediaStreamIdAttribute.
        /// </summary>
        MediaStreamIdAttribute = 18,

        /// <summary>
        /// BundleOnlyAttribute.
        /// </summary>
        BundleOnlyAttribute = 40,

        /// <summary>
        /// IceCandidateAttribute.
        /// </summary>
        IceCandidateAttribute = 19,

        /// <summary>
        /// IceFingerprintAttribute.
        /// </summary>
        IceFingerprintAttribute = 20,

        /// <summary>
        /// IceLiteAttribute.
        /// </summary>
        IceLiteAttribute = 21,

        /// <summary>
        /// IceMismatchAttribute.
        /// </summary>
        IceMismatchAttribute = 22,

        /// <summary>
        /// IceOptionsAttribute.
        /// </summary>
        IceOptionsAttribute = 23,

        /// <summary>
        /// IcePasswordAttribute.
        /// </summary>
        IcePasswordAttribute = 24,

        /// <summary>
        /// IceUfragAttribute.
        /// </summary>
        IceUfragAttribute = 25,

        /// <summary>
        /// IceRemoteCandidatesAttribute.
        /// </summary>
        IceRemoteCandidatesAttribute = 26,

        /// <summary>
        /// RtpMapAttribute.
        /// </summary>
        RtpMapAttribute = 27,

        /// <summary>
        /// RtpSsrcAttribute.
        /// </summary>
        RtpSsrcAttribute = 28,

        /// <summary>
        /// RtpExtMapAttribute.
        /// </summary>
        RtpExtMapAttribute = 29,

        /// <summary>
        /// RtcpAttribute.
        /// </summary>
        RtcpAttribute = 30,

        /// <summary>
        /// RtcpFeedbackAttribute.
        /// </summary>
        RtcpFeedbackAttribute = 31,

        /// <summary>
        /// RtcpMuxAttribute.
        /// </summary>
        RtcpMuxAttribute = 32,

        /// <summary>
        /// SctpPortAttribute.
        /// </summary>
        SctpPortAttribute = 33,

        /// <summary>
        /// SctpMapAttribute.
        /// </summary>
        SctpMapAttribute = 34,

        /// <summary>
        /// SctpMaxMessageSizeAttribute.
        /// </summary>
        SctpMaxMessageSizeAttribute = 35,

        /// <summary>
        /// GroupAttribute.
        /// </summary>
        GroupAttribute = 36,

        /// <summary>
        /// RtpRidAttribute.
        /// </summary>
        RtpRidAttribute = 37,

        /// <summary>
        /// SimulcastAttribute.
        /// </summary>
        SimulcastAttribute = 38,

        /// <summary>
        /// RtpSsrcGroupAttribute.
        /// </summary>
        RtpSsrcGroupAttribute = 39,

        /// <summary>
        /// MutedAttribute.
        /// </summary>
        MutedAttribute = 41,

        /// <summary>
        /// ContentAttribute.
        /// </summary>
        ContentAttribute = 42
    }
}
