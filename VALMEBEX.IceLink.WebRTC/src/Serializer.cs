/*
 * Converts the session's media, capture, render and data-channel argument objects to and from JSON
 * by walking keys through VALMEBEX.Serializer and calling back into this class once per property.
 * When writing, each callback fills a string-to-string dictionary whose values are already JSON
 * fragments. When reading, each callback switches on the key name, so key order does not matter
 * and keys no case lists are ignored. Nested objects, such as the channel inside receive args, are
 * written by calling the inner type's Serialize method and read by passing the raw value text to
 * its Deserialize method. The three local-start types share one base-media callback pair, so a key
 * added there appears in all three shapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Static helpers that turn the session's media, capture, render and data-channel argument
    /// objects into JSON text and back. Each type follows one pattern: a public
    /// Serialize/Deserialize pair that hands a per-field callback to the shared
    /// VALMEBEX.Serializer, plus a Create factory that supplies the empty instance the deserialize
    /// callback fills in. Field names are the JSON keys, so renaming one breaks any peer that reads
    /// or writes the old key.
    /// </summary>
    internal class Serializer
    {
        #region BaseMediaArgs

        /// <summary>
        /// Writes the shared media fields of any BaseMediaArgs-derived object. The audio, video,
        /// size, frame-rate, scale and source keys are always written. The two device numbers are
        /// written only when set, so a reader whose JSON has no device key keeps its own value
        /// instead of receiving a null.
        /// </summary>
        internal static void SerializeBaseMediaArgsCallback(BaseMediaArgs baseMediaArgs, Dictionary<string, string> jsonObject)
        {
            jsonObject["audio"] = VALMEBEX.Serializer.SerializeBoolean(baseMediaArgs.Audio);
            jsonObject["video"] = VALMEBEX.Serializer.SerializeBoolean(baseMediaArgs.Video);
            jsonObject["videoWidth"] = VALMEBEX.Serializer.SerializeInteger(baseMediaArgs.VideoWidth);
            jsonObject["videoHeight"] = VALMEBEX.Serializer.SerializeInteger(baseMediaArgs.VideoHeight);
            jsonObject["videoFrameRate"] = VALMEBEX.Serializer.SerializeInteger(baseMediaArgs.VideoFrameRate);
            // Scales and the video source go through this class's own enum mappers. Their JSON
            // form is therefore one of the lowercase words chosen in SerializeLayoutScale and
            // SerializeVideoSource.
            jsonObject["defaultVideoScale"] = Serializer.SerializeLayoutScale(baseMediaArgs.DefaultVideoScale);
            jsonObject["defaultVideoPreviewScale"] = Serializer.SerializeLayoutScale(baseMediaArgs.DefaultVideoPreviewScale);
            jsonObject["defaultVideoSource"] = Serializer.SerializeVideoSource(baseMediaArgs.DefaultVideoSource);
            if (baseMediaArgs.AudioDeviceNumber != null)
            {
                jsonObject["audioDeviceNumber"] = VALMEBEX.Serializer.SerializeInteger(baseMediaArgs.AudioDeviceNumber);
            }
            if (baseMediaArgs.VideoDeviceNumber != null)
            {
                jsonObject["videoDeviceNumber"] = VALMEBEX.Serializer.SerializeInteger(baseMediaArgs.VideoDeviceNumber);
            }
        }

        /// <summary>
        /// Applies one key of the shared media fields. The shared serializer calls it directly for
        /// base-media keys, and the default branch of each local-start callback reaches it too. A
        /// key matching no case falls through the switch and changes nothing.
        /// </summary>
        internal static void DeserializeBaseMediaArgsCallback(BaseMediaArgs baseMediaArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "audio":
                    // Casting a null bool? to bool would throw, so a null result from
                    // DeserializeBoolean leaves Audio as it was and the rest of the object still
                    // loads.
                    var audio = VALMEBEX.Serializer.DeserializeBoolean(valueJson);
                    if (audio != null)
                    {
                        baseMediaArgs.Audio = (bool)audio;
                    }
                    break;
                case "video":
                    var video = VALMEBEX.Serializer.DeserializeBoolean(valueJson);
                    if (video != null)
                    {
                        baseMediaArgs.Video = (bool)video;
                    }
                    break;
                case "videoWidth":
                    // Suppose DeserializeInteger reads the value as 1280: VideoWidth becomes 1280.
                    // If it yields null, VideoWidth keeps the value the object was constructed
                    // with.
                    var videoWidth = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoWidth != null)
                    {
                        baseMediaArgs.VideoWidth = (int)videoWidth;
                    }
                    break;
                case "videoHeight":
                    var videoHeight = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoHeight != null)
                    {
                        baseMediaArgs.VideoHeight = (int)videoHeight;
                    }
                    break;
                case "videoFrameRate":
                    var videoFrameRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoFrameRate != null)
                    {
                        baseMediaArgs.VideoFrameRate = (int)videoFrameRate;
                    }
                    break;
                // Device numbers are nullable, so the result is assigned without a check. Whatever
                // DeserializeInteger returns, null included, replaces any earlier number.
                case "audioDeviceNumber":
                    baseMediaArgs.AudioDeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                case "videoDeviceNumber":
                    baseMediaArgs.VideoDeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                // An unrecognised scale or source word does not fail the object, because the
                // mappers below fall back to Contain and Camera.
                case "defaultVideoScale":
                    baseMediaArgs.DefaultVideoScale = Serializer.DeserializeLayoutScale(valueJson);
                    break;
                case "defaultVideoPreviewScale":
                    baseMediaArgs.DefaultVideoPreviewScale = Serializer.DeserializeLayoutScale(valueJson);
                    break;
                case "defaultVideoSource":
                    baseMediaArgs.DefaultVideoSource = Serializer.DeserializeVideoSource(valueJson);
                    break;
            }
        }

        /// <summary>
        /// Maps the enum to a fixed lowercase word and wraps it as a JSON string.
        /// DeserializeLayoutScale must accept the same three words for values to round-trip: for
        /// example, Cover is written as cover, and DeserializeLayoutScale turns that back into
        /// Cover.
        /// </summary>
        public static string SerializeLayoutScale(LayoutScale layoutScale)
        {
            var layoutScaleString = default(string);
            switch (layoutScale)
            {
                case LayoutScale.Contain:
                    layoutScaleString = "contain";
                    break;
                case LayoutScale.Cover:
                    layoutScaleString = "cover";
                    break;
                case LayoutScale.Stretch:
                    layoutScaleString = "stretch";
                    break;
            }
            return VALMEBEX.Serializer.SerializeString(layoutScaleString);
        }

        /// <summary>
        /// Reverses SerializeLayoutScale using C#'s case-sensitive string switch. Any other text
        /// falls to the default branch and returns Contain, including Cover with a capital letter,
        /// an empty string or a null from DeserializeString. So a misspelt scale from a peer is
        /// read silently as Contain.
        /// </summary>
        public static LayoutScale DeserializeLayoutScale(string layoutScaleJson)
        {
            var layoutScaleString = VALMEBEX.Serializer.DeserializeString(layoutScaleJson);
            switch (layoutScaleString)
            {
                case "contain":
                    return LayoutScale.Contain;
                case "cover":
                    return LayoutScale.Cover;
                case "stretch":
                    return LayoutScale.Stretch;
                default:
                    return LayoutScale.Contain;
            }
        }

        /// <summary>
        /// Camera becomes camera and Screen becomes screen. Keep these words in step with the cases
        /// in DeserializeVideoSource.
        /// </summary>
        public static string SerializeVideoSource(VideoSource videoSource)
        {
            var videoSourceString = default(string);
            switch (videoSource)
            {
                case VideoSource.Camera:
                    videoSourceString = "camera";
                    break;
                case VideoSource.Screen:
                    videoSourceString = "screen";
                    break;
            }
            return VALMEBEX.Serializer.SerializeString(videoSourceString);
        }

        /// <summary>
        /// Matches are case-sensitive. Anything other than exactly camera or screen, null included,
        /// is read as Camera.
        /// </summary>
        public static VideoSource DeserializeVideoSource(string videoSourceJson)
        {
            var videoSourceString = VALMEBEX.Serializer.DeserializeString(videoSourceJson);
            switch (videoSourceString)
            {
                case "camera":
                    return VideoSource.Camera;
                case "screen":
                    return VideoSource.Screen;
                default:
                    return VideoSource.Camera;
            }
        }

        #endregion
        #region LocalStartArgs

        /// <summary>
        /// Everything this writes comes from the base-media callback, because
        /// SerializeLocalStartArgsCallback adds no keys of its own.
        /// </summary>
        public static string SerializeLocalStartArgs(LocalStartArgs startArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<LocalStartArgs>(startArgs, SerializeLocalStartArgsCallback);
        }

        /// <summary>
        /// The start-args object is passed as a BaseMediaArgs. The only keys written are therefore
        /// the shared media keys.
        /// </summary>
        internal static void SerializeLocalStartArgsCallback(LocalStartArgs startArgs, Dictionary<string, string> jsonObject)
        {
            Serializer.SerializeBaseMediaArgsCallback(startArgs, jsonObject);
        }

        /// <summary>
        /// The shared serializer builds the target with CreateLocalStartArgs, then feeds each key
        /// to DeserializeLocalStartArgsCallback.
        /// </summary>
        public static LocalStartArgs DeserializeLocalStartArgs(string startArgsJson)
        {
            return VALMEBEX.Serializer.DeserializeObjectFast<LocalStartArgs>(startArgsJson, CreateLocalStartArgs, DeserializeLocalStartArgsCallback);
        }

        /// <summary>
        /// The switch has only a default branch, so every key goes to the base-media callback. A
        /// key specific to LocalStartArgs would need its own case ahead of default, the way the
        /// failure callback handles exceptionMessage.
        /// </summary>
        internal static void DeserializeLocalStartArgsCallback(LocalStartArgs startArgs, string name, string valueJson)
        {
            switch (name)
            {
                default:
                    Serializer.DeserializeBaseMediaArgsCallback(startArgs, name, valueJson);
                    break;
            }
        }

        /// <summary>
        /// Supplies the fresh object the shared deserializer fills. Properties whose keys are
        /// absent from the JSON keep what this constructor gives them.
        /// </summary>
        internal static LocalStartArgs CreateLocalStartArgs()
        {
            return new LocalStartArgs();
        }

        #endregion

        #region LocalStartSuccessArgs

        /// <summary>
        /// Writes exactly the same key set as SerializeLocalStartArgs, so the two JSON shapes
        /// differ only in the type they are read back into.
        /// </summary>
        public static string SerializeLocalStartSuccessArgs(LocalStartSuccessArgs startSuccessArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<LocalStartSuccessArgs>(startSuccessArgs, SerializeLocalStartSuccessArgsCallback);
        }

        /// <summary>
        /// Adds nothing beyond the base-media keys. Keep it in step with the start-args callback if
        /// either gains a field.
        /// </summary>
        internal static void SerializeLocalStartSuccessArgsCallback(LocalStartSuccessArgs startSuccessArgs, Dictionary<string, string> jsonObject)
        {
            Serializer.SerializeBaseMediaArgsCallback(startSuccessArgs, jsonObject);
        }

        /// <summary>
        /// Builds the object with CreateLocalStartSuccessArgs and fills it key by key through
        /// DeserializeLocalStartSuccessArgsCallback.
        /// </summary>
        public static LocalStartSuccessArgs DeserializeLocalStartSuccessArgs(string startSuccessArgsJson)
        {
            return VALMEBEX.Serializer.DeserializeObjectFast<LocalStartSuccessArgs>(startSuccessArgsJson, CreateLocalStartSuccessArgs, DeserializeLocalStartSuccessArgsCallback);
        }

        /// <summary>
        /// Like the start-args reader, it forwards every key to the base-media callback, so unknown
        /// keys are ignored there.
        /// </summary>
        internal static void DeserializeLocalStartSuccessArgsCallback(LocalStartSuccessArgs startSuccessArgs, string name, string valueJson)
        {
            switch (name)
            {
                default:
                    Serializer.DeserializeBaseMediaArgsCallback(startSuccessArgs, name, valueJson);
                    break;
            }
        }

        /// <summary>
        /// Gives the shared deserializer a new object to fill. Missing keys leave constructor
        /// values in place.
        /// </summary>
        internal static LocalStartSuccessArgs CreateLocalStartSuccessArgs()
        {
            return new LocalStartSuccessArgs();
        }

        #endregion
        #region LocalStartFailureArgs

        public static string SerializeLocalStartFailureArgs(LocalStartFailureArgs startFailureArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<LocalStartFailureArgs>(startFailureArgs, SerializeLocalStartFailureArgsCallback);
        }

        /// <summary>
        /// Adds exceptionMessage on top of the media keys. Only the message text is written; the
        /// exception's type, stack trace and inner exceptions are not. When Exception is null the
        /// key is left out entirely.
        /// </summary>
        internal static void SerializeLocalStartFailureArgsCallback(LocalStartFailureArgs startFailureArgs, Dictionary<string, string> jsonObject)
        {
            Serializer.SerializeBaseMediaArgsCallback(startFailureArgs, jsonObject);

            if (startFailureArgs.Exception != null)
            {
                jsonObject["exceptionMessage"] = VALMEBEX.Serializer.SerializeString(startFailureArgs.Exception.Message);
            }
        }

        /// <summary>
        /// Reads the media keys and, when present, exceptionMessage into a new
        /// LocalStartFailureArgs from CreateLocalStartFailureArgs.
        /// </summary>
        public static LocalStartFailureArgs DeserializeLocalStartFailureArgs(string startFailureArgsJson)
        {
            return VALMEBEX.Serializer.DeserializeObjectFast<LocalStartFailureArgs>(startFailureArgsJson, CreateLocalStartFailureArgs, DeserializeLocalStartFailureArgsCallback);
        }

        /// <summary>
        /// exceptionMessage is checked before the default branch, so it never reaches the
        /// base-media callback. All other keys do.
        /// </summary>
        internal static void DeserializeLocalStartFailureArgsCallback(LocalStartFailureArgs startFailureArgs, string name, string valueJson)
        {
            switch (name)
            {
                // Rebuilds the failure as a plain System.Exception carrying only the message,
                // whatever type was thrown on the writing side. Even a null message from
                // DeserializeString still produces an Exception object, so Exception is non-null
                // whenever the key was present.
                case "exceptionMessage":
                    startFailureArgs.Exception = new Exception(VALMEBEX.Serializer.DeserializeString(valueJson));
                    break;
                default:
                    Serializer.DeserializeBaseMediaArgsCallback(startFailureArgs, name, valueJson);
                    break;
            }
        }

        /// <summary>
        /// The object starts with whatever Exception the constructor sets. It changes only if
        /// exceptionMessage appears in the JSON.
        /// </summary>
        internal static LocalStartFailureArgs CreateLocalStartFailureArgs()
        {
            return new LocalStartFailureArgs();
        }

        #endregion

        #region DataChannelInfo

        /// <summary>
        /// Uses SerializeObject, not the Fast variant used by the media, capture and render types.
        /// The array writer and the receive-args writer reuse the same per-item callback, so all
        /// three emit identical keys for a channel info.
        /// </summary>
        public static string SerializeDataChannelInfo(DataChannelInfo dataChannelInfo)
        {
            return VALMEBEX.Serializer.SerializeObject<DataChannelInfo>(dataChannelInfo, SerializeDataChannelInfoCallback);
        }

        /// <summary>
        /// Label and Cname are left out when null. ssrc is always written as a long, so every
        /// written object carries a synchronization source, whatever value the property currently
        /// holds.
        /// </summary>
        internal static void SerializeDataChannelInfoCallback(DataChannelInfo dataChannelInfo, Dictionary<string, string> jsonObject)
        {
            if (dataChannelInfo.Label != null)
            {
                jsonObject["label"] = VALMEBEX.Serializer.SerializeString(dataChannelInfo.Label);
            }
            jsonObject["ssrc"] = VALMEBEX.Serializer.SerializeLong(dataChannelInfo.SynchronizationSource);
            if (dataChannelInfo.Cname != null)
            {
                jsonObject["cname"] = VALMEBEX.Serializer.SerializeString(dataChannelInfo.Cname);
            }
        }

        /// <summary>
        /// Creates the object through CreateDataChannelInfo and applies each key through
        /// DeserializeDataChannelInfoCallback.
        /// </summary>
        public static DataChannelInfo DeserializeDataChannelInfo(string dataChannelInfoJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<DataChannelInfo>(dataChannelInfoJson, CreateDataChannelInfo, DeserializeDataChannelInfoCallback);
        }

        /// <summary>
        /// Starts the object with an empty string passed to the constructor. A label key in the
        /// JSON overwrites Label afterwards; without one, the object keeps what this constructor
        /// call gives it.
        /// </summary>
        internal static DataChannelInfo CreateDataChannelInfo()
        {
            return new DataChannelInfo(String.Empty);
        }

        /// <summary>
        /// Label and Cname take whatever DeserializeString returns, null included. ssrc is applied
        /// only when DeserializeLong yields a value, because casting a null long? would throw.
        /// </summary>
        internal static void DeserializeDataChannelInfoCallback(DataChannelInfo dataChannelInfo, string name, string valueJson)
        {
            switch (name)
            {
                case "label":
                    dataChannelInfo.Label = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "ssrc":
                    var ssrc = VALMEBEX.Serializer.DeserializeLong(valueJson);
                    if (ssrc != null)
                    {
                        dataChannelInfo.SynchronizationSource = (long)ssrc;
                    }
                    break;
                case "cname":
                    dataChannelInfo.Cname = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
            }
        }

        /// <summary>
        /// Writes a JSON array. Each element goes through SerializeDataChannelInfoCallback, so
        /// elements have the same label, ssrc and cname keys as a single serialized object.
        /// </summary>
        public static string SerializeDataChannelInfoArray(DataChannelInfo[] dataChannelInfos)
        {
            return VALMEBEX.Serializer.SerializeObjectArray<DataChannelInfo>(dataChannelInfos, SerializeDataChannelInfoCallback);
        }

        /// <summary>
        /// Each element is built by CreateDataChannelInfo and filled by the same per-key callback
        /// as the single-object reader.
        /// </summary>
        public static DataChannelInfo[] DeserializeDataChannelInfoArray(string dataChannelInfosJson)
        {
            var dataChannelInfos = VALMEBEX.Serializer.DeserializeObjectArray<DataChannelInfo>(dataChannelInfosJson, CreateDataChannelInfo, DeserializeDataChannelInfoCallback);
            // A null from the shared serializer is passed through as null, not turned into an
            // empty array. Callers must check before indexing.
            if (dataChannelInfos == null)
            {
                return null;
            }
            else
            {
                // ToArray copies the returned collection into a new array, so callers receive an
                // array they can hold independently of the serializer.
                return dataChannelInfos.ToArray();
            }
        }

        #endregion
        #region DataChannelReceiveArgs

        public static string SerializeDataChannelReceiveArgs(DataChannelReceiveArgs dataChannelReceiveArgs)
        {
            // Uses the non-Fast SerializeObject, matching the channel info that is nested inside
            // it.
            return VALMEBEX.Serializer.SerializeObject<DataChannelReceiveArgs>(dataChannelReceiveArgs, SerializeDataChannelReceiveArgsCallback);
        }

        /// <summary>
        /// The value stored under channelInfo is the whole JSON text returned by
        /// SerializeDataChannelInfo, not a flat set of keys. Both channelInfo and data are left out
        /// when their properties are null.
        /// </summary>
        internal static void SerializeDataChannelReceiveArgsCallback(DataChannelReceiveArgs dataChannelReceiveArgs, Dictionary<string, string> jsonObject)
        {
            if (dataChannelReceiveArgs.ChannelInfo != null)
            {
                jsonObject["channelInfo"] = SerializeDataChannelInfo(dataChannelReceiveArgs.ChannelInfo);
            }
            if (dataChannelReceiveArgs.Data != null)
            {
                jsonObject["data"] = VALMEBEX.Serializer.SerializeString(dataChannelReceiveArgs.Data);
            }
        }

        public static DataChannelReceiveArgs DeserializeDataChannelReceiveArgs(string dataChannelReceiveArgsJson)
        {
            // Builds a new receive-args object through CreateDataChannelReceiveArgs and applies
            // each key through DeserializeDataChannelReceiveArgsCallback.
            return VALMEBEX.Serializer.DeserializeObject<DataChannelReceiveArgs>(dataChannelReceiveArgsJson, CreateDataChannelReceiveArgs, DeserializeDataChannelReceiveArgsCallback);
        }

        internal static DataChannelReceiveArgs CreateDataChannelReceiveArgs()
        {
            return new DataChannelReceiveArgs();
        }

        /// <summary>
        /// The order of channelInfo and data in the JSON does not matter. Each key sets one
        /// property independently.
        /// </summary>
        internal static void DeserializeDataChannelReceiveArgsCallback(DataChannelReceiveArgs dataChannelReceiveArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "channelInfo":
                    // The channelInfo value text is handed whole to DeserializeDataChannelInfo,
                    // mirroring how SerializeDataChannelReceiveArgsCallback nested it.
                    dataChannelReceiveArgs.ChannelInfo = DeserializeDataChannelInfo(valueJson);
                    break;
                case "data":
                    dataChannelReceiveArgs.Data = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
            }
        }

        #endregion

        #region ReliableDataChannel

        public static string SerializeReliableDataChannel(ReliableDataChannel reliableDataChannel)
        {
            // Pairs with DeserializeReliableDataChannel. The same callback also serves
            // SerializeReliableDataChannelArray and the channel nested in reliable receive args.
            return VALMEBEX.Serializer.SerializeObject<ReliableDataChannel>(reliableDataChannel, SerializeReliableDataChannelCallback);
        }

        /// <summary>
        /// Label, Subprotocol and Identifier are each left out when null. Unordered is always
        /// written as a boolean.
        /// </summary>
        internal static void SerializeReliableDataChannelCallback(ReliableDataChannel reliableDataChannel, Dictionary<string, string> jsonObject)
        {
            if (reliableDataChannel.Label != null)
            {
                jsonObject["label"] = VALMEBEX.Serializer.SerializeString(reliableDataChannel.Label);
            }
            if (reliableDataChannel.Subprotocol != null)
            {
                jsonObject["subprotocol"] = VALMEBEX.Serializer.SerializeString(reliableDataChannel.Subprotocol);
            }
            if (reliableDataChannel.Identifier != null)
            {
                jsonObject["identifier"] = VALMEBEX.Serializer.SerializeString(reliableDataChannel.Identifier);
            }
            jsonObject["unordered"] = VALMEBEX.Serializer.SerializeBoolean(reliableDataChannel.Unordered);
        }

        public static ReliableDataChannel DeserializeReliableDataChannel(string reliableDataChannelJson)
        {
            // Builds the channel with CreateReliableDataChannel, then applies each key through
            // DeserializeReliableDataChannelCallback.
            return VALMEBEX.Serializer.DeserializeObject<ReliableDataChannel>(reliableDataChannelJson, CreateReliableDataChannel, DeserializeReliableDataChannelCallback);
        }

        /// <summary>
        /// The arguments given to the constructor here remain in effect for any key the JSON leaves
        /// out. Keys that are present overwrite the matching properties afterwards.
        /// </summary>
        internal static ReliableDataChannel CreateReliableDataChannel()
        {
            return new ReliableDataChannel(false, String.Empty, String.Empty);
        }

        /// <summary>
        /// The three string keys take DeserializeString's result directly, null included. unordered
        /// is applied only when DeserializeBoolean yields a value.
        /// </summary>
        internal static void DeserializeReliableDataChannelCallback(ReliableDataChannel reliableDataChannel, string name, string valueJson)
        {
            switch (name)
            {
                case "label":
                    reliableDataChannel.Label = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "subprotocol":
                    reliableDataChannel.Subprotocol = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "identifier":
                    reliableDataChannel.Identifier = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "unordered":
                    var unordered = VALMEBEX.Serializer.DeserializeBoolean(valueJson);
                    if (unordered != null)
                    {
                        reliableDataChannel.Unordered = (bool)unordered;
                    }
                    break;
            }
        }

        public static string SerializeReliableDataChannelArray(ReliableDataChannel[] reliableDataChannels)
        {
            // Writes a JSON array whose elements use the same keys as a single serialized
            // ReliableDataChannel.
            return VALMEBEX.Serializer.SerializeObjectArray<ReliableDataChannel>(reliableDataChannels, SerializeReliableDataChannelCallback);
        }

        public static ReliableDataChannel[] DeserializeReliableDataChannelArray(string reliableDataChannelsJson)
        {
            // Each element is created by CreateReliableDataChannel and filled by the single-object
            // callback.
            var reliableDataChannels = VALMEBEX.Serializer.DeserializeObjectArray<ReliableDataChannel>(reliableDataChannelsJson, CreateReliableDataChannel, DeserializeReliableDataChannelCallback);
            // A null result stays null rather than becoming an empty array.
            if (reliableDataChannels == null)
            {
                return null;
            }
            else
            {
                // Copies the returned collection into a new array for the caller.
                return reliableDataChannels.ToArray();
            }
        }

        #endregion
        #region ReliableDataReceiveArgs

        public static string SerializeReliableDataReceiveArgs(ReliableDataReceiveArgs reliableDataReceiveArgs)
        {
            return VALMEBEX.Serializer.SerializeObject<ReliableDataReceiveArgs>(reliableDataReceiveArgs, SerializeReliableDataReceiveArgsCallback);
        }

        /// <summary>
        /// Channel is nested as the full JSON from SerializeReliableDataChannel. Text and binary
        /// payloads use separate keys, and either, both or neither may be written, depending on
        /// which properties are non-null.
        /// </summary>
        internal static void SerializeReliableDataReceiveArgsCallback(ReliableDataReceiveArgs reliableDataReceiveArgs, Dictionary<string, string> jsonObject)
        {
            if (reliableDataReceiveArgs.Channel != null)
            {
                jsonObject["channel"] = SerializeReliableDataChannel(reliableDataReceiveArgs.Channel);
            }
            if (reliableDataReceiveArgs.DataString != null)
            {
                jsonObject["dataString"] = VALMEBEX.Serializer.SerializeString(reliableDataReceiveArgs.DataString);
            }
            if (reliableDataReceiveArgs.DataBytes != null)
            {
                // Bytes are Base64-encoded, then written as a JSON string. For example, 3 bytes
                // become 4 Base64 characters, and 4 bytes become 8 characters with padding.
                jsonObject["dataBytes"] = VALMEBEX.Serializer.SerializeString(VALMEBEX.Crypto.Base64Encode(reliableDataReceiveArgs.DataBytes));
            }
        }

        public static ReliableDataReceiveArgs DeserializeReliableDataReceiveArgs(string reliableDataReceiveArgsJson)
        {
            // Builds a new object with CreateReliableDataReceiveArgs and fills it key by key.
            return VALMEBEX.Serializer.DeserializeObject<ReliableDataReceiveArgs>(reliableDataReceiveArgsJson, CreateReliableDataReceiveArgs, DeserializeReliableDataReceiveArgsCallback);
        }

        internal static ReliableDataReceiveArgs CreateReliableDataReceiveArgs()
        {
            return new ReliableDataReceiveArgs();
        }

        /// <summary>
        /// Each key sets its own property, so JSON carrying both dataString and dataBytes yields an
        /// object with both payloads set.
        /// </summary>
        internal static void DeserializeReliableDataReceiveArgsCallback(ReliableDataReceiveArgs reliableDataReceiveArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "channel":
                    // Feeds the nested channel JSON back through DeserializeReliableDataChannel,
                    // the reverse of the nesting done when writing.
                    reliableDataReceiveArgs.Channel = DeserializeReliableDataChannel(valueJson);
                    break;
                case "dataString":
                    reliableDataReceiveArgs.DataString = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "dataBytes":
                    // Reverses the two-step encoding in the opposite order: DeserializeString
                    // unwraps the JSON string, then Base64Decode turns that text back into bytes.
                    reliableDataReceiveArgs.DataBytes = VALMEBEX.Crypto.Base64Decode(VALMEBEX.Serializer.DeserializeString(valueJson));
                    break;
            }
        }

        #endregion

        #region AudioCaptureInitializeArgs

        /// <summary>
        /// Pairs with DeserializeAudioCaptureInitializeArgs, and both use the Fast variants of the
        /// shared serializer.
        /// </summary>
        public static string SerializeAudioCaptureInitializeArgs(AudioCaptureInitializeArgs audioCaptureInitializeArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<AudioCaptureInitializeArgs>(audioCaptureInitializeArgs, SerializeAudioCaptureInitializeArgsCallback);
        }

        /// <summary>
        /// Here clockRate and channels are written without a prefix, and the video values carry a
        /// video prefix. The video-capture callback reverses this: its clockRate is its own
        /// ClockRate and its audio values are prefixed. The same clockRate key therefore maps to
        /// different properties in the two shapes.
        /// </summary>
        internal static void SerializeAudioCaptureInitializeArgsCallback(AudioCaptureInitializeArgs audioCaptureInitializeArgs, Dictionary<string, string> jsonObject)
        {
            if (audioCaptureInitializeArgs.DeviceNumber != null)
            {
                // Both device numbers are written only when they have a value, and .Value passes a
                // plain int to SerializeInteger.
                jsonObject["deviceNumber"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.DeviceNumber.Value);
            }
            jsonObject["clockRate"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.ClockRate);
            jsonObject["channels"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.Channels);
            jsonObject["video"] = VALMEBEX.Serializer.SerializeBoolean(audioCaptureInitializeArgs.Video);
            if (audioCaptureInitializeArgs.VideoDeviceNumber != null)
            {
                jsonObject["videoDeviceNumber"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.VideoDeviceNumber.Value);
            }
            jsonObject["videoWidth"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.VideoWidth);
            jsonObject["videoHeight"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.VideoHeight);
            jsonObject["videoFrameRate"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.VideoFrameRate);
            jsonObject["videoClockRate"] = VALMEBEX.Serializer.SerializeInteger(audioCaptureInitializeArgs.VideoClockRate);
        }

        public static AudioCaptureInitializeArgs DeserializeAudioCaptureInitializeArgs(string audioCaptureInitializeArgsJson)
        {
            // Creates the object through CreateAudioCaptureInitializeArgs and applies each key
            // through DeserializeAudioCaptureInitializeArgsCallback.
            return VALMEBEX.Serializer.DeserializeObjectFast<AudioCaptureInitializeArgs>(audioCaptureInitializeArgsJson, CreateAudioCaptureInitializeArgs, DeserializeAudioCaptureInitializeArgsCallback);
        }

        /// <summary>
        /// DeviceNumber and VideoDeviceNumber are nullable and take the parsed result as it is.
        /// Every other key updates its property only when parsing yields a value. For example, a
        /// clockRate read as 48000 sets ClockRate to 48000, while a null result leaves ClockRate as
        /// constructed.
        /// </summary>
        internal static void DeserializeAudioCaptureInitializeArgsCallback(AudioCaptureInitializeArgs audioCaptureInitializeArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "deviceNumber":
                    audioCaptureInitializeArgs.DeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                case "clockRate":
                    var clockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (clockRate != null)
                    {
                        audioCaptureInitializeArgs.ClockRate = (int)clockRate;
                    }
                    break;
                case "channels":
                    var channels = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (channels != null)
                    {
                        audioCaptureInitializeArgs.Channels = (int)channels;
                    }
                    break;
                case "video":
                    var video = VALMEBEX.Serializer.DeserializeBoolean(valueJson);
                    if (video != null)
                    {
                        audioCaptureInitializeArgs.Video = (bool)video;
                    }
                    break;
                case "videoDeviceNumber":
                    audioCaptureInitializeArgs.VideoDeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                case "videoWidth":
                    var videoWidth = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoWidth != null)
                    {
                        audioCaptureInitializeArgs.VideoWidth = (int)videoWidth;
                    }
                    break;
                case "videoHeight":
                    var videoHeight = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoHeight != null)
                    {
                        audioCaptureInitializeArgs.VideoHeight = (int)videoHeight;
                    }
                    break;
                case "videoFrameRate":
                    var videoFrameRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoFrameRate != null)
                    {
                        audioCaptureInitializeArgs.VideoFrameRate = (int)videoFrameRate;
                    }
                    break;
                case "videoClockRate":
                    var videoClockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (videoClockRate != null)
                    {
                        audioCaptureInitializeArgs.VideoClockRate = (int)videoClockRate;
                    }
                    break;
            }
        }

        /// <summary>
        /// Unset properties keep the values this constructor gives them, because the writer leaves
        /// out null device numbers and the reader skips null parses.
        /// </summary>
        internal static AudioCaptureInitializeArgs CreateAudioCaptureInitializeArgs()
        {
            return new AudioCaptureInitializeArgs();
        }

        #endregion
        #region VideoCaptureInitializeArgs

        public static string SerializeVideoCaptureInitializeArgs(VideoCaptureInitializeArgs videoCaptureInitializeArgs)
        {
            // Pairs with DeserializeVideoCaptureInitializeArgs through the Fast variants, like the
            // audio capture args.
            return VALMEBEX.Serializer.SerializeObjectFast<VideoCaptureInitializeArgs>(videoCaptureInitializeArgs, SerializeVideoCaptureInitializeArgsCallback);
        }

        /// <summary>
        /// width, height, frameRate and clockRate describe the video itself here, and the audio
        /// values carry an audio prefix. Both device numbers are left out when null.
        /// </summary>
        internal static void SerializeVideoCaptureInitializeArgsCallback(VideoCaptureInitializeArgs videoCaptureInitializeArgs, Dictionary<string, string> jsonObject)
        {
            if (videoCaptureInitializeArgs.DeviceNumber != null)
            {
                jsonObject["deviceNumber"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.DeviceNumber.Value);
            }
            jsonObject["width"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.Width);
            jsonObject["height"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.Height);
            jsonObject["frameRate"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.FrameRate);
            jsonObject["clockRate"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.ClockRate);
            jsonObject["audio"] = VALMEBEX.Serializer.SerializeBoolean(videoCaptureInitializeArgs.Audio);
            if (videoCaptureInitializeArgs.AudioDeviceNumber != null)
            {
                jsonObject["audioDeviceNumber"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.AudioDeviceNumber.Value);
            }
            jsonObject["audioClockRate"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.AudioClockRate);
            jsonObject["audioChannels"] = VALMEBEX.Serializer.SerializeInteger(videoCaptureInitializeArgs.AudioChannels);
        }

        public static VideoCaptureInitializeArgs DeserializeVideoCaptureInitializeArgs(string videoCaptureInitializeArgsJson)
        {
            // Builds a new object with CreateVideoCaptureInitializeArgs and fills it through
            // DeserializeVideoCaptureInitializeArgsCallback.
            return VALMEBEX.Serializer.DeserializeObjectFast<VideoCaptureInitializeArgs>(videoCaptureInitializeArgsJson, CreateVideoCaptureInitializeArgs, DeserializeVideoCaptureInitializeArgsCallback);
        }

        /// <summary>
        /// The two device-number keys overwrite with whatever DeserializeInteger returns. All other
        /// numeric and boolean keys are applied only when a value is parsed, so a null never
        /// reaches a cast.
        /// </summary>
        internal static void DeserializeVideoCaptureInitializeArgsCallback(VideoCaptureInitializeArgs videoCaptureInitializeArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "deviceNumber":
                    videoCaptureInitializeArgs.DeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                case "width":
                    var width = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (width != null)
                    {
                        videoCaptureInitializeArgs.Width = (int)width;
                    }
                    break;
                case "height":
                    var height = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (height != null)
                    {
                        videoCaptureInitializeArgs.Height = (int)height;
                    }
                    break;
                case "frameRate":
                    var frameRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (frameRate != null)
                    {
                        videoCaptureInitializeArgs.FrameRate = (int)frameRate;
                    }
                    break;
                case "clockRate":
                    var clockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (clockRate != null)
                    {
                        videoCaptureInitializeArgs.ClockRate = (int)clockRate;
                    }
                    break;
                case "audio":
                    var audio = VALMEBEX.Serializer.DeserializeBoolean(valueJson);
                    if (audio != null)
                    {
                        videoCaptureInitializeArgs.Audio = (bool)audio;
                    }
                    break;
                case "audioDeviceNumber":
                    videoCaptureInitializeArgs.AudioDeviceNumber = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    break;
                case "audioChannels":
                    var audioChannels = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (audioChannels != null)
                    {
                        videoCaptureInitializeArgs.AudioChannels = (int)audioChannels;
                    }
                    break;
                case "audioClockRate":
                    var audioClockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (audioClockRate != null)
                    {
                        videoCaptureInitializeArgs.AudioClockRate = (int)audioClockRate;
                    }
                    break;
            }
        }

        /// <summary>
        /// Supplies the empty object to fill. Absent keys leave constructor values in place.
        /// </summary>
        internal static VideoCaptureInitializeArgs CreateVideoCaptureInitializeArgs()
        {
            return new VideoCaptureInitializeArgs();
        }

        #endregion

        #region AudioRenderInitializeArgs

        /// <summary>
        /// Uses the Fast variants, like the capture args.
        /// </summary>
        public static string SerializeAudioRenderInitializeArgs(AudioRenderInitializeArgs audioRenderInitializeArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<AudioRenderInitializeArgs>(audioRenderInitializeArgs, SerializeAudioRenderInitializeArgsCallback);
        }

        /// <summary>
        /// Writes only the clock rate and channel count. These two key names match the unprefixed
        /// audio keys of the audio-capture shape.
        /// </summary>
        internal static void SerializeAudioRenderInitializeArgsCallback(AudioRenderInitializeArgs audioRenderInitializeArgs, Dictionary<string, string> jsonObject)
        {
            jsonObject["clockRate"] = VALMEBEX.Serializer.SerializeInteger(audioRenderInitializeArgs.ClockRate);
            jsonObject["channels"] = VALMEBEX.Serializer.SerializeInteger(audioRenderInitializeArgs.Channels);
        }

        public static AudioRenderInitializeArgs DeserializeAudioRenderInitializeArgs(string audioRenderInitializeArgsJson)
        {
            // Creates the object with CreateAudioRenderInitializeArgs and applies each key through
            // DeserializeAudioRenderInitializeArgsCallback.
            return VALMEBEX.Serializer.DeserializeObjectFast<AudioRenderInitializeArgs>(audioRenderInitializeArgsJson, CreateAudioRenderInitializeArgs, DeserializeAudioRenderInitializeArgsCallback);
        }

        /// <summary>
        /// Each key is applied only when DeserializeInteger yields a value. Other keys are ignored.
        /// </summary>
        internal static void DeserializeAudioRenderInitializeArgsCallback(AudioRenderInitializeArgs audioRenderInitializeArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "clockRate":
                    var clockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (clockRate != null)
                    {
                        audioRenderInitializeArgs.ClockRate = (int)clockRate;
                    }
                    break;
                case "channels":
                    var channels = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (channels != null)
                    {
                        audioRenderInitializeArgs.Channels = (int)channels;
                    }
                    break;
            }
        }

        /// <summary>
        /// Properties not covered by clockRate or channels keep their constructor values after
        /// deserialization.
        /// </summary>
        internal static AudioRenderInitializeArgs CreateAudioRenderInitializeArgs()
        {
            return new AudioRenderInitializeArgs();
        }

        #endregion
        #region VideoRenderInitializeArgs

        /// <summary>
        /// Uses the Fast variants, like the audio render args.
        /// </summary>
        public static string SerializeVideoRenderInitializeArgs(VideoRenderInitializeArgs videoRenderInitializeArgs)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<VideoRenderInitializeArgs>(videoRenderInitializeArgs, SerializeVideoRenderInitializeArgsCallback);
        }

        /// <summary>
        /// Only ClockRate travels in this JSON.
        /// </summary>
        internal static void SerializeVideoRenderInitializeArgsCallback(VideoRenderInitializeArgs videoRenderInitializeArgs, Dictionary<string, string> jsonObject)
        {
            jsonObject["clockRate"] = VALMEBEX.Serializer.SerializeInteger(videoRenderInitializeArgs.ClockRate);
        }

        public static VideoRenderInitializeArgs DeserializeVideoRenderInitializeArgs(string videoRenderInitializeArgsJson)
        {
            // Creates the object with CreateVideoRenderInitializeArgs and reads the single
            // clockRate key into it.
            return VALMEBEX.Serializer.DeserializeObjectFast<VideoRenderInitializeArgs>(videoRenderInitializeArgsJson, CreateVideoRenderInitializeArgs, DeserializeVideoRenderInitializeArgsCallback);
        }

        /// <summary>
        /// Only clockRate is recognised, and it is applied only when DeserializeInteger yields a
        /// value. Every other key is ignored.
        /// </summary>
        internal static void DeserializeVideoRenderInitializeArgsCallback(VideoRenderInitializeArgs videoRenderInitializeArgs, string name, string valueJson)
        {
            switch (name)
            {
                case "clockRate":
                    var clockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson);
                    if (clockRate != null)
                    {
                        videoRenderInitializeArgs.ClockRate = (int)clockRate;
                    }
                    break;
            }
        }

        /// <summary>
        /// Everything except ClockRate keeps the values this constructor gives it.
        /// </summary>
        internal static VideoRenderInitializeArgs CreateVideoRenderInitializeArgs()
        {
            return new VideoRenderInitializeArgs();
        }

        #endregion
    }
}
