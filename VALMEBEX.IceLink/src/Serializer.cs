using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// JSON forms of the IceLink types that travel through signalling or logs (offer/answer,
    /// candidate, stream formats and the link and create/accept event arguments), written with
    /// the core <see cref="VALMEBEX.Serializer"/>. Links, conferences and callbacks do not
    /// travel: an exception travels as its message.
    /// </summary>
    internal static class Serializer
    {
        #region OfferAnswer and Candidate

        public static string SerializeOfferAnswer(OfferAnswer offerAnswer)
        {
            // The JSON keys written here must match the case labels in DeserializeOfferAnswer,
            // because a renamed key is silently skipped on read.
            return VALMEBEX.Serializer.SerializeObject(offerAnswer, (o, json) =>
            {
                json["sdpMessage"] = VALMEBEX.Serializer.SerializeString(o.SdpMessage);
                json["tieBreaker"] = VALMEBEX.Serializer.SerializeString(o.TieBreaker);
                json["isOffer"] = VALMEBEX.Serializer.SerializeBoolean(o.IsOffer);
            });
        }

        public static OfferAnswer DeserializeOfferAnswer(string offerAnswerJson)
        {
            // Unknown names fall through the switch and are ignored. Missing keys leave the values
            // set by new OfferAnswer().
            return VALMEBEX.Serializer.DeserializeObject(offerAnswerJson, () => new OfferAnswer(), (o, name, valueJson) =>
            {
                switch (name)
                {
                    case "sdpMessage": o.SdpMessage = VALMEBEX.Serializer.DeserializeString(valueJson); break;
                    case "tieBreaker": o.TieBreaker = VALMEBEX.Serializer.DeserializeString(valueJson); break;
                    // A missing or null isOffer reads as false, so the object then reads as not an
                    // offer.
                    case "isOffer": o.IsOffer = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                }
            });
        }

        public static string SerializeCandidate(Candidate candidate)
        {
            return VALMEBEX.Serializer.SerializeObject(candidate, (c, json) =>
            {
                json["sdpCandidateAttribute"] = VALMEBEX.Serializer.SerializeString(c.SdpCandidateAttribute);
                json["sdpMediaIndex"] = VALMEBEX.Serializer.SerializeInteger(c.SdpMediaIndex);
            });
        }

        public static Candidate DeserializeCandidate(string candidateJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(candidateJson, () => new Candidate(), (c, name, valueJson) =>
            {
                switch (name)
                {
                    case "sdpCandidateAttribute": c.SdpCandidateAttribute = VALMEBEX.Serializer.DeserializeString(valueJson); break;
                    // This is assigned without a fallback, unlike payloadType and clockRate, so a
                    // null from DeserializeInteger passes straight through.
                    case "sdpMediaIndex": c.SdpMediaIndex = VALMEBEX.Serializer.DeserializeInteger(valueJson); break;
                }
            });
        }

        #endregion

        #region StreamFormat

        public static string SerializeStreamFormat(StreamFormat streamFormat)
        {
            // The single and array forms share WriteStreamFormat and ReadStreamFormat, so their
            // keys cannot drift apart.
            return VALMEBEX.Serializer.SerializeObject(streamFormat, WriteStreamFormat);
        }

        public static StreamFormat DeserializeStreamFormat(string streamFormatJson)
        {
            // Fields absent from the JSON keep whatever new StreamFormat() sets.
            return VALMEBEX.Serializer.DeserializeObject(streamFormatJson, () => new StreamFormat(), ReadStreamFormat);
        }

        public static string SerializeStreamFormatArray(StreamFormat[] streamFormats)
        {
            return VALMEBEX.Serializer.SerializeObjectArray(streamFormats, WriteStreamFormat);
        }

        public static StreamFormat[] DeserializeStreamFormatArray(string streamFormatsJson)
        {
            var list = VALMEBEX.Serializer.DeserializeObjectArray(streamFormatsJson, () => new StreamFormat(), ReadStreamFormat);
            // A null result stays null rather than becoming an empty array.
            return list == null ? null : list.ToArray();
        }

        private static void WriteStreamFormat(StreamFormat f, Dictionary<string, string> json)
        {
            json["payloadType"] = VALMEBEX.Serializer.SerializeInteger(f.PayloadType);
            json["encodingName"] = VALMEBEX.Serializer.SerializeString(f.EncodingName);
            json["clockRate"] = VALMEBEX.Serializer.SerializeInteger(f.ClockRate);
            json["encodingParameters"] = VALMEBEX.Serializer.SerializeString(f.EncodingParameters);
        }

        private static void ReadStreamFormat(StreamFormat f, string name, string valueJson)
        {
            switch (name)
            {
                // A missing payload type reads as -1, which keeps it distinct from the valid
                // payload type 0. A missing clock rate reads as 0.
                case "payloadType": f.PayloadType = VALMEBEX.Serializer.DeserializeInteger(valueJson) ?? -1; break;
                case "encodingName": f.EncodingName = VALMEBEX.Serializer.DeserializeString(valueJson); break;
                case "clockRate": f.ClockRate = VALMEBEX.Serializer.DeserializeInteger(valueJson) ?? 0; break;
                case "encodingParameters": f.EncodingParameters = VALMEBEX.Serializer.DeserializeString(valueJson); break;
            }
        }

        #endregion

        #region Link events

        public static string SerializeLinkOfferAnswerArgs(LinkOfferAnswerArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) =>
            {
                WritePeerId(a, json);
                // The nested offer/answer is stored as its own JSON text and read back with
                // DeserializeOfferAnswer, so both sides use the same keys.
                json["offerAnswer"] = SerializeOfferAnswer(a.OfferAnswer);
            });
        }

        public static LinkOfferAnswerArgs DeserializeLinkOfferAnswerArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new LinkOfferAnswerArgs(), (a, name, valueJson) =>
            {
                if (name == "offerAnswer") { a.OfferAnswer = DeserializeOfferAnswer(valueJson); }
            });
        }

        public static string SerializeLinkInitArgs(LinkInitArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) =>
            {
                WritePeerId(a, json);
                json["initiator"] = VALMEBEX.Serializer.SerializeBoolean(a.Initiator);
            });
        }

        public static LinkInitArgs DeserializeLinkInitArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new LinkInitArgs(), (a, name, valueJson) =>
            {
                if (name == "initiator") { a.Initiator = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; }
            });
        }

        public static string SerializeLinkUpArgs(LinkUpArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, WritePeerId);
        }

        public static LinkUpArgs DeserializeLinkUpArgs(string argsJson)
        {
            // This reads nothing, so every field keeps the value new LinkUpArgs() gives it.
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new LinkUpArgs(), (a, name, valueJson) => { });
        }

        public static string SerializeLinkDownArgs(LinkDownArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) =>
            {
                WritePeerId(a, json);
                json["reason"] = VALMEBEX.Serializer.SerializeString(a.Reason);
                // Only the message travels. The type, stack trace and inner exceptions are lost,
                // and reading yields a plain Exception.
                json["exception"] = SerializeException(a.Exception);
                json["timedOut"] = VALMEBEX.Serializer.SerializeBoolean(a.TimedOut);
                json["isSwitchingRoles"] = VALMEBEX.Serializer.SerializeBoolean(a.IsSwitchingRoles);
                json["deadStreamDetected"] = VALMEBEX.Serializer.SerializeBoolean(a.DeadStreamDetected);
                json["relayFailureDetected"] = VALMEBEX.Serializer.SerializeBoolean(a.RelayFailureDetected);
                json["newOfferReceived"] = VALMEBEX.Serializer.SerializeBoolean(a.NewOfferReceived);
                // Every flag is written. On read, any flag that is missing or null becomes false.
                json["retry"] = VALMEBEX.Serializer.SerializeBoolean(a.Retry);
            });
        }

        public static LinkDownArgs DeserializeLinkDownArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new LinkDownArgs(), (a, name, valueJson) =>
            {
                switch (name)
                {
                    case "reason": a.Reason = VALMEBEX.Serializer.DeserializeString(valueJson); break;
                    case "exception": a.Exception = DeserializeException(valueJson); break;
                    case "timedOut": a.TimedOut = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                    case "isSwitchingRoles": a.IsSwitchingRoles = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                    case "deadStreamDetected": a.DeadStreamDetected = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                    case "relayFailureDetected": a.RelayFailureDetected = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                    case "newOfferReceived": a.NewOfferReceived = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                    case "retry": a.Retry = VALMEBEX.Serializer.DeserializeBoolean(valueJson) ?? false; break;
                }
            });
        }

        private static void WritePeerId(BaseLinkArgs args, Dictionary<string, string> json)
        {
            // Every link event shares this through BaseLinkArgs, so all of them use the same
            // peerId key.
            json["peerId"] = VALMEBEX.Serializer.SerializeString(args.PeerId);
        }

        #endregion

        #region Create and accept

        public static string SerializeCreateArgs(CreateArgs args)
        {
            // Only callbacks and dynamic values, neither of which travels.
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { });
        }

        public static CreateArgs DeserializeCreateArgs(string argsJson)
        {
            // Nothing is read, so the result is always a fresh CreateArgs with nothing taken from
            // the JSON.
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new CreateArgs(), (a, name, valueJson) => { });
        }

        public static string SerializeCreateSuccessArgs(CreateSuccessArgs args)
        {
            // The offer/answer goes through SerializeOfferAnswer, so a created offer reads back
            // with the same tieBreaker and isOffer.
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { json["offerAnswer"] = SerializeOfferAnswer(a.OfferAnswer); });
        }

        public static CreateSuccessArgs DeserializeCreateSuccessArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new CreateSuccessArgs(), (a, name, valueJson) =>
            {
                if (name == "offerAnswer") { a.OfferAnswer = DeserializeOfferAnswer(valueJson); }
            });
        }

        public static string SerializeCreateFailureArgs(CreateFailureArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { json["exception"] = SerializeException(a.Exception); });
        }

        public static CreateFailureArgs DeserializeCreateFailureArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new CreateFailureArgs(), (a, name, valueJson) =>
            {
                if (name == "exception") { a.Exception = DeserializeException(valueJson); }
            });
        }

        public static string SerializeCreateCompleteArgs(CreateCompleteArgs args)
        {
            // Nothing is written, and the matching reader takes nothing, so a round trip yields a
            // default instance.
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { });
        }

        public static CreateCompleteArgs DeserializeCreateCompleteArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new CreateCompleteArgs(), (a, name, valueJson) => { });
        }

        public static string SerializeAcceptSuccessArgs(AcceptSuccessArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { json["offerAnswer"] = SerializeOfferAnswer(a.OfferAnswer); });
        }

        public static AcceptSuccessArgs DeserializeAcceptSuccessArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new AcceptSuccessArgs(), (a, name, valueJson) =>
            {
                if (name == "offerAnswer") { a.OfferAnswer = DeserializeOfferAnswer(valueJson); }
            });
        }

        public static string SerializeAcceptFailureArgs(AcceptFailureArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) =>
            {
                // Unlike accept success, a failure carries both the offer/answer and the exception
                // message.
                json["offerAnswer"] = SerializeOfferAnswer(a.OfferAnswer);
                json["exception"] = SerializeException(a.Exception);
            });
        }

        public static AcceptFailureArgs DeserializeAcceptFailureArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new AcceptFailureArgs(), (a, name, valueJson) =>
            {
                switch (name)
                {
                    case "offerAnswer": a.OfferAnswer = DeserializeOfferAnswer(valueJson); break;
                    case "exception": a.Exception = DeserializeException(valueJson); break;
                }
            });
        }

        public static string SerializeAcceptCompleteArgs(AcceptCompleteArgs args)
        {
            return VALMEBEX.Serializer.SerializeObject(args, (a, json) => { json["offerAnswer"] = SerializeOfferAnswer(a.OfferAnswer); });
        }

        public static AcceptCompleteArgs DeserializeAcceptCompleteArgs(string argsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject(argsJson, () => new AcceptCompleteArgs(), (a, name, valueJson) =>
            {
                if (name == "offerAnswer") { a.OfferAnswer = DeserializeOfferAnswer(valueJson); }
            });
        }

        #endregion

        private static string SerializeException(Exception exception)
        {
            // A null exception is written as the JSON literal null rather than leaving the key
            // out.
            return exception == null ? "null" : VALMEBEX.Serializer.SerializeString(exception.Message);
        }

        private static Exception DeserializeException(string valueJson)
        {
            var message = VALMEBEX.Serializer.DeserializeString(valueJson);
            // Whatever the original type, the rebuilt exception is always a plain Exception with
            // the same message.
            return message == null ? null : new Exception(message);
        }
    }
}
