/*
 * Encodes and decodes RTCP source description items as a type byte, a length byte and UTF-8 text.
 * It also defines SDP attribute types that report their values through GetValue, and string
 * constants for crypto attributes. SDPCryptoSuite maps between crypto suite names and
 * EncryptionMode in both directions, and the mapping round-trips only for the four named suites.
 */
using System;
using System.Collections.Generic;
using VALMEBEX;
using VALMEBEX.IceLink;
namespace VALMEBEX.IceLink {
public  class RTCPSourceDescriptionItem {
public  RTCPSourceDescriptionItem() { }
public  byte Type { get; set; }
public  string Text { get; set; }
public  byte[] GetBytes() { return GetBytes(this); }
/// <summary>
/// A null item yields an empty array. Otherwise the output is the type, the length and the text
/// bytes: Type 1 with Text "ab" gives [1, 2, 0x61, 0x62].
/// </summary>
public static  byte[] GetBytes(VALMEBEX.IceLink.RTCPSourceDescriptionItem item) {
    if (item == null) { return new byte[0]; }
    ByteCollection bytes = new ByteCollection();
    bytes.Add(item.Type);
    // Null text and empty text both write a zero length with no text bytes.
    if (string.IsNullOrEmpty(item.Text)) {
        bytes.Add((byte)0);
    } else {
        byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(item.Text);
        // The length must fit in one byte, and it counts UTF-8 bytes rather than characters, so
        // multibyte characters lower the character limit.
        if (textBytes.Length > 255) { throw new Exception("Cannot serialize an RTCP SDES chunk item with more than 255 bytes of text."); }
        bytes.Add((byte)textBytes.Length);
        bytes.AddRange(textBytes);
    }
    return bytes.ToArray();
}
/// <summary>
/// Reads one item at offset and returns, through offsetPlus, the position just past it so items can
/// be read in sequence. Fewer than two bytes left returns null with offsetPlus equal to the
/// starting offset.
/// </summary>
public static  VALMEBEX.IceLink.RTCPSourceDescriptionItem ParseBytes(byte[] data, int offset, out int offsetPlus) {
    if (data == null || offset < 0 || data.Length - offset < 2) { offsetPlus = offset; return null; }
    VALMEBEX.IceLink.RTCPSourceDescriptionItem item = new VALMEBEX.IceLink.RTCPSourceDescriptionItem();
    item.Type = data[offset++];
    byte length = data[offset++];
    // An overrun returns null, but offsetPlus has already moved past the two header bytes: with a
    // 4-byte buffer, offset 0 and a length byte of 5, 2+5 > 4 gives null with offsetPlus 2.
    if (offset + length > data.Length) { offsetPlus = offset; return null; }
    // A zero length gives an empty string, so null text serializes and parses back as "".
    item.Text = System.Text.Encoding.UTF8.GetString(data, offset, length);
    offset += length;
    offsetPlus = offset;
    return item;
}
}
}
namespace VALMEBEX.IceLink {
public  class SDPRtcpMuxAttribute : VALMEBEX.IceLink.SDPAttribute {
public  SDPRtcpMuxAttribute() { }
/// <summary>
/// The value is ignored because this attribute carries none.
/// </summary>
public static  VALMEBEX.IceLink.SDPRtcpMuxAttribute FromValue(string value) { return new VALMEBEX.IceLink.SDPRtcpMuxAttribute(); }
internal override string GetValue() { return null; }
}
}
namespace VALMEBEX.IceLink {
public  class RTCPUnknownPacket : VALMEBEX.IceLink.RTCPPacket {
public  RTCPUnknownPacket() { }
protected internal override void Serialize() { }
protected internal override void Deserialize() { }
}
}
namespace VALMEBEX.IceLink {
public  class SDPUnknownAttribute : VALMEBEX.IceLink.SDPAttribute {
/// <summary>
/// GetValue returns the stored value unchanged.
/// </summary>
public  SDPUnknownAttribute(string name, string value) { Name = name; Value = value; }
public  string Name { get; private set; }
public  string Value { get; private set; }
internal override string GetValue() { return Value; }
}
}
namespace VALMEBEX.IceLink {
public static class SDPCryptoSessionParam {
public static  string UnencryptedSRTP { get { return "UNENCRYPTED_SRTP"; } }
public static  string UnencryptedSRTCP { get { return "UNENCRYPTED_SRTCP"; } }
public static  string UnauthenticatedSRTP { get { return "UNAUTHENTICATED_SRTP"; } }
}
}
namespace VALMEBEX.IceLink {
public static class SDPCryptoKeyMethod {
public static  string Inline { get { return "inline"; } }
}
}
namespace VALMEBEX.IceLink {
public static class SDPCryptoSuite {
public static  string AESCM128HMACSHA180 { get { return "AES_CM_128_HMAC_SHA1_80"; } }
public static  string AESCM128HMACSHA132 { get { return "AES_CM_128_HMAC_SHA1_32"; } }
public static  string NULLHMACSHA180 { get { return "NULL_HMAC_SHA1_80"; } }
public static  string NULLHMACSHA132 { get { return "NULL_HMAC_SHA1_32"; } }
/// <summary>
/// The comparison is exact and case-sensitive, so any unrecognized or null name falls through to
/// Null.
/// </summary>
public static  VALMEBEX.IceLink.EncryptionMode GetEncryptionMode(string cryptoSuite) {
    if (cryptoSuite == AESCM128HMACSHA180) { return VALMEBEX.IceLink.EncryptionMode.Default; }
    if (cryptoSuite == AESCM128HMACSHA132) { return VALMEBEX.IceLink.EncryptionMode.Aes128Weak; }
    if (cryptoSuite == NULLHMACSHA180) { return VALMEBEX.IceLink.EncryptionMode.NullStrong; }
    if (cryptoSuite == NULLHMACSHA132) { return VALMEBEX.IceLink.EncryptionMode.NullWeak; }
    return VALMEBEX.IceLink.EncryptionMode.Null;
}
/// <summary>
/// Null, and any mode not listed, returns null, which callers must handle.
/// </summary>
public static  string GetCryptoSuite(VALMEBEX.IceLink.EncryptionMode encryptionMode) {
    if (encryptionMode == VALMEBEX.IceLink.EncryptionMode.Default) { return AESCM128HMACSHA180; }
    if (encryptionMode == VALMEBEX.IceLink.EncryptionMode.Aes128Weak) { return AESCM128HMACSHA132; }
    if (encryptionMode == VALMEBEX.IceLink.EncryptionMode.NullStrong) { return NULLHMACSHA180; }
    if (encryptionMode == VALMEBEX.IceLink.EncryptionMode.NullWeak) { return NULLHMACSHA132; }
    return null;
}
}
}
