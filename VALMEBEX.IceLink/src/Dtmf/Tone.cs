/*
 * Models DTMF tones as a value string plus a duration in milliseconds and converts them to and
 * from JSON, dial strings and Packet objects. FromToneString expands a dial string into tones
 * separated by silent empty-value gaps, and ToToneString concatenates the values back into a
 * string. ToPacket and FromPacket map values to numeric event codes through EventCodeFromValue and
 * ValueFromEventCode, and rescale durations between milliseconds and clock-rate units. The static
 * tone properties build a fresh Tone on each access.
 */
using System.Collections.Generic;
using System.Text;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Dtmf
{
    public class Tone
    {
        /// <summary>
        /// The tone value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// The duration of the tone in milliseconds.
        /// </summary>
        public int Duration { get; internal set; }

        /// <summary>
        /// Whether this tone is the end of a series of tones.
        /// </summary>
        public bool End { get; private set; }

        /// <summary>
        /// The duration (up to this point) that has been sent.
        /// </summary>
        internal int SentDuration { get; set; }

        /// <summary>
        /// FromJson uses this constructor to create an empty tone that the JSON keys then fill;
        /// Value stays null and Duration stays 0 when their keys are absent.
        /// </summary>
        private Tone()
        {
            // required for JSON
        }

        /// <summary>
        /// Initializes a new instance of the <c>Tone</c> class.
        /// </summary>
        /// <param name="value">The tone value.</param>
        public Tone(string value)
            : this(value, 100)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <c>Tone</c> class.
        /// </summary>
        /// <param name="value">The tone value.</param>
        /// <param name="duration">The duration of the tone in milliseconds.</param>
        public Tone(string value, int duration)
        {
            Value = value;
            Duration = duration;
        }

        /// <summary>
        /// Clones a tone.
        /// </summary>
        public Tone Clone()
        {
            return Clone(Duration);
        }

        /// <summary>
        /// Clones a tone with a specific duration.
        /// </summary>
        /// <param name="duration">The duration of the tone in milliseconds.</param>
        public Tone Clone(int duration)
        {
            // The copy carries only Value and the given duration; End and SentDuration start at
            // their defaults in the new tone.
            return new Tone(Value, duration);
        }

        /// <summary>
        /// Converts this tone to JSON.
        /// </summary>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Converts a tone to JSON.
        /// </summary>
        /// <param name="tone">The tone.</param>
        public static string ToJson(Tone tone)
        {
            // Writes exactly the keys value, duration and end; SentDuration is not serialized.
            return JsonSerializer.SerializeObject(tone, (obj, jsonObj) =>
            {
                jsonObj["value"] = JsonSerializer.SerializeString(obj.Value);
                jsonObj["duration"] = JsonSerializer.SerializeInteger(obj.Duration);
                jsonObj["end"] = JsonSerializer.SerializeBoolean(obj.End);
            });
        }

        /// <summary>
        /// Converts JSON to a tone.
        /// </summary>
        /// <param name="toneJson">The tone JSON.</param>
        public static Tone FromJson(string toneJson)
        {
            // Keys other than value, duration and end are ignored. Because End has a private
            // setter, it can only be set here or in FromPacket.
            return JsonSerializer.DeserializeObject(toneJson, () => new Tone(), (tone, key, valueJson) =>
            {
                switch (key)
                {
                    case "value":
                        tone.Value = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "duration":
                        tone.Duration = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "end":
                        tone.End = JsonSerializer.DeserializeBoolean(valueJson).Value;
                        break;
                }
            });
        }

        public static string ToJsonArray(Tone[] tones)
        {
            // Each element is serialized through the static ToJson(Tone) overload.
            return JsonSerializer.SerializeObjectArray(tones, ToJson);
        }

        public static Tone[] FromJsonArray(string tonesJson)
        {
            var tones = JsonSerializer.DeserializeObjectArray(tonesJson, FromJson);
            // A null result from the deserializer is passed through as null rather than turned
            // into an empty array.
            return (tones != null) ? tones.ToArray() : null;
        }

        public Packet ToPacket(int clockRate)
        {
            var packet = new Packet();
            // Values that have no event code, including the empty gap value, map to -1.
            packet.EventCode = EventCodeFromValue(Value);
            // Converts milliseconds to clock-rate units with integer math; for example, 100 ms at
            // a clock rate of 8000 gives 100 * 8000 / 1000 = 800.
            packet.Duration = Duration * clockRate / 1000;
            packet.End = End;

            return packet;
        }

        public static Tone FromPacket(Packet packet, int clockRate)
        {
            var value = ValueFromEventCode(packet.EventCode);
            // Reverses ToPacket: 800 units at 8000 gives 100 ms. The division truncates, so 801
            // units also gives 100 ms, and a clockRate of zero throws DivideByZeroException.
            var duration = packet.Duration * 1000 / clockRate; // milliseconds derived from clockRate units
            var tone = new Tone(value, duration);
            tone.End = packet.End;

            return tone;
        }

        public override string ToString()
        {
            // Empty and pause tones are matched by value, so the end marker is shown only for
            // ordinary tones.
            if (Value == EmptyValue)
            {
                return string.Format("[empty] ({0}ms)", Duration.ToString());
            }
            else if (Value == PauseValue)
            {
                return string.Format("[pause] ({0}ms)", Duration.ToString());
            }
            else
            {
                if (End)
                {
                    return string.Format("{0} ({1}ms) [end]", Value, Duration.ToString());
                }
                else
                {
                    return string.Format("{0} ({1}ms)", Value, Duration.ToString());
                }
            }
        }

        public static string EmptyValue
        {
            get { return ""; }
        }

        public static string PauseValue
        {
            get { return ","; }
        }

        public static string ZeroValue
        {
            get { return "0"; }
        }

        public static string OneValue
        {
            get { return "1"; }
        }

        public static string TwoValue
        {
            get { return "2"; }
        }

        public static string ThreeValue
        {
            get { return "3"; }
        }

        public static string FourValue
        {
            get { return "4"; }
        }

        public static string FiveValue
        {
            get { return "5"; }
        }

        public static string SixValue
        {
            get { return "6"; }
        }

        public static string SevenValue
        {
            get { return "7"; }
        }

        public static string EightValue
        {
            get { return "8"; }
        }

        public static string NineValue
        {
            get { return "9"; }
        }

        public static string StarValue
        {
            get { return "*"; }
        }

        public static string HashValue
        {
            get { return "#"; }
        }

        public static string AValue
        {
            get { return "A"; }
        }

        public static string BValue
        {
            get { return "B"; }
        }

        public static string CValue
        {
            get { return "C"; }
        }

        public static string DValue
        {
            get { return "D"; }
        }

        /// <summary>
        /// This is the fixed pause length in milliseconds; FromToneString uses it for every comma,
        /// whatever duration was requested.
        /// </summary>
        public static int PauseDuration
        {
            get { return 2000; }
        }

        /// <summary>
        /// Each of these properties returns a new instance, so changing a returned tone's Duration
        /// does not affect what the next call returns.
        /// </summary>
        public static Tone Empty
        {
            get { return new Tone(EmptyValue, 0); }
        }

        public static Tone Pause
        {
            get { return new Tone(PauseValue, Tone.PauseDuration); }
        }

        public static Tone Zero
        {
            get { return new Tone(ZeroValue, 100); }
        }

        public static Tone One
        {
            get { return new Tone(OneValue, 100); }
        }

        public static Tone Two
        {
            get { return new Tone(TwoValue, 100); }
        }

        public static Tone Three
        {
            get { return new Tone(ThreeValue, 100); }
        }

        public static Tone Four
        {
            get { return new Tone(FourValue, 100); }
        }

        public static Tone Five
        {
            get { return new Tone(FiveValue, 100); }
        }

        public static Tone Six
        {
            get { return new Tone(SixValue, 100); }
        }

        public static Tone Seven
        {
            get { return new Tone(SevenValue, 100); }
        }

        public static Tone Eight
        {
            get { return new Tone(EightValue, 100); }
        }

        public static Tone Nine
        {
            get { return new Tone(NineValue, 100); }
        }

        public static Tone Star
        {
            get { return new Tone(StarValue, 100); }
        }

        public static Tone Hash
        {
            get { return new Tone(HashValue, 100); }
        }

        public static Tone A
        {
            get { return new Tone(AValue, 100); }
        }

        public static Tone B
        {
            get { return new Tone(BValue, 100); }
        }

        public static Tone C
        {
            get { return new Tone(CValue, 100); }
        }

        public static Tone D
        {
            get { return new Tone(DValue, 100); }
        }

        /// <summary>
        /// Both shorter overloads use 100 ms for whichever of duration and gap they do not take.
        /// </summary>
        public static Tone[] FromToneString(string toneString)
        {
            return FromToneString(toneString, 100, 100);
        }

        public static Tone[] FromToneString(string toneString, int duration)
        {
            return FromToneString(toneString, duration, 100);
        }

        /// <summary>
        /// Duration is clamped to the range 40 to 2000 ms, while the gap only has a 40 ms floor. So
        /// a duration of 10 becomes 40 and 5000 becomes 2000, but a gap of 5000 stays 5000.
        /// </summary>
        public static Tone[] FromToneString(string toneString, int duration, int interToneGap)
        {
            // limit duration and inter-tone gap

            duration = MathAssistant.Max(40, MathAssistant.Min(2000, duration));
            interToneGap = MathAssistant.Max(40, interToneGap);

            // populate tone list

            var tones = new List<Tone>();
            // An empty string gives an empty array, and each character after the first is preceded
            // by one silent gap tone. Example: "1,2" with the defaults yields 1 (100), gap (100),
            // comma (2000), gap (100) and 2 (100), five tones in all.
            for (var i = 0; i < toneString.Length; i++)
            {
                if (i > 0)
                {
                    tones.Add(new Tone(Tone.EmptyValue, interToneGap));
                }

                // Characters are taken one at a time and are not validated; an unknown character
                // still becomes a tone, and its event code later maps to -1.
                var toneValue = toneString.Substring(i, 1);
                if (toneValue == Tone.PauseValue)
                {
                    tones.Add(new Tone(toneValue, Tone.PauseDuration));
                }
                else
                {
                    tones.Add(new Tone(toneValue, duration));
                }
            }

            return tones.ToArray();
        }

        /// <summary>
        /// Gap tones have the empty value and add nothing, so the tones built from "1,2" turn back
        /// into "1,2".
        /// </summary>
        public static string ToToneString(Tone[] tones)
        {
            var sb = new StringBuilder();
            foreach (var tone in tones)
            {
                sb.Append(tone.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Event codes 0 to 15 cover the digits, star, hash and A to D, and 99 is the pause; any
        /// other code falls back to the empty value.
        /// </summary>
        private static string ValueFromEventCode(int eventCode)
        {
            switch (eventCode)
            {
                case 0:
                    return Tone.ZeroValue;
                case 1:
                    return Tone.OneValue;
                case 2:
                    return Tone.TwoValue;
                case 3:
                    return Tone.ThreeValue;
                case 4:
                    return Tone.FourValue;
                case 5:
                    return Tone.FiveValue;
                case 6:
                    return Tone.SixValue;
                case 7:
                    return Tone.SevenValue;
                case 8:
                    return Tone.EightValue;
                case 9:
                    return Tone.NineValue;
                case 10:
                    return Tone.StarValue;
                case 11:
                    return Tone.HashValue;
                case 12:
                    return Tone.AValue;
                case 13:
                    return Tone.BValue;
                case 14:
                    return Tone.CValue;
                case 15:
                    return Tone.DValue;
                case 99:
                    return Tone.PauseValue;
                default:
                    return Tone.EmptyValue;
            }
        }

        /// <summary>
        /// This is the inverse of ValueFromEventCode; anything not listed, such as the empty gap
        /// value or a lowercase letter, returns -1.
        /// </summary>
        private static int EventCodeFromValue(string eventString)
        {
            switch (eventString)
            {
                case "0":
                    return 0;
                case "1":
                    return 1;
                case "2":
                    return 2;
                case "3":
                    return 3;
                case "4":
                    return 4;
                case "5":
                    return 5;
                case "6":
                    return 6;
                case "7":
                    return 7;
                case "8":
                    return 8;
                case "9":
                    return 9;
                case "*":
                    return 10;
                case "#":
                    return 11;
                case "A":
                    return 12;
                case "B":
                    return 13;
                case "C":
                    return 14;
                case "D":
                    return 15;
                case ",":
                    return 99;
                default:
                    return -1;
            }
        }
    }
}
