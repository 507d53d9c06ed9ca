using System;
using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video format.
    /// A video format.
    /// </summary>
    public class VideoFormat : MediaFormat<VideoFormat>
    {
        /// <summary>
        /// Maps raw format names to four-character codes; filled once in the static constructor and
        /// never changed after that.
        /// </summary>
        private static Dictionary<string, int> FourCCLookup;
        /// <summary>
        /// Built lazily from FourCCLookup on the first call to FourCCToFormatName, so it holds
        /// every entry the forward table holds.
        /// </summary>
        private static Dictionary<int, string> ReverseFourCCLookup;

        /// <summary>
        /// Default clock rate for video format. Use this value for any newly created {@link VideoFormat}s with no meaningful clock rate.
        /// </summary>
        public static int DefaultClockRate
        {
            get
            {
                // The 90 kHz clock is the standard RTP clock rate for video, and the
                // single-argument constructor always uses it.
                return 90000;
            }
        }

        /// <summary>
        /// Video format for VP8.
        /// </summary>
        public static VideoFormat Vp8
        {
            get
            {
                // A new instance is made on each access, so changes to the result never affect
                // later callers.
                return new VALMEBEX.IceLink.Vp8.Format();
            }
        }

        /// <summary>
        /// Video format for VP9.
        /// </summary>
        public static VideoFormat Vp9
        {
            get
            {
                return new VALMEBEX.IceLink.Vp9.Format();
            }
        }

        /// <summary>
        /// Video format for H.264.
        /// </summary>
        public static VideoFormat H264
        {
            get
            {
                return new VALMEBEX.IceLink.H264.Format();
            }
        }

        /// <summary>
        /// Video format for H.265.
        /// </summary>
        public static VideoFormat H265
        {
            get
            {
                return new VALMEBEX.IceLink.H265.Format();
            }
        }

        /// <summary>
        /// Video format for RGB.
        /// </summary>
        public static VideoFormat Rgb
        {
            get
            {
                // Raw pixel layouts have no encoder to adapt, so every raw preset is marked
                // fixed-bitrate. Each getter returns a fresh instance, so callers may modify it.
                return new VideoFormat(RgbName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for BGR.
        /// </summary>
        public static VideoFormat Bgr
        {
            get
            {
                return new VideoFormat(BgrName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for I420.
        /// </summary>
        public static VideoFormat I420
        {
            get
            {
                return new VideoFormat(I420Name)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for YV12.
        /// </summary>
        public static VideoFormat Yv12
        {
            get
            {
                return new VideoFormat(Yv12Name)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for NV12.
        /// </summary>
        public static VideoFormat Nv12
        {
            get
            {
                return new VideoFormat(Nv12Name)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for NV21.
        /// </summary>
        public static VideoFormat Nv21
        {
            get
            {
                return new VideoFormat(Nv21Name)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for RGBA.
        /// </summary>
        public static VideoFormat Rgba
        {
            get
            {
                return new VideoFormat(RgbaName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for BGRA.
        /// </summary>
        public static VideoFormat Bgra
        {
            get
            {
                return new VideoFormat(BgraName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for ARGB.
        /// </summary>
        public static VideoFormat Argb
        {
            get
            {
                return new VideoFormat(ArgbName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// Video format for ABGR.
        /// </summary>
        public static VideoFormat Abgr
        {
            get
            {
                return new VideoFormat(AbgrName)
                {
                    IsFixedBitrate = true
                };
            }
        }

        /// <summary>
        /// VP8 name
        /// </summary>
        public static string Vp8Name
        {
            get
            {
                return "VP8";
            }
        }

        /// <summary>
        /// VP9 name
        /// </summary>
        public static string Vp9Name
        {
            get
            {
                return "VP9";
            }
        }

        /// <summary>
        /// H264 name
        /// </summary>
        public static string H264Name
        {
            get
            {
                return "H264";
            }
        }

        /// <summary>
        /// H265 name
        /// </summary>
        public static string H265Name
        {
            get
            {
                return "H265";
            }
        }

        /// <summary>
        /// RGB name
        /// </summary>
        public static string RgbName
        {
            get
            {
                return "RGB";
            }
        }

        /// <summary>
        /// BGR name
        /// </summary>
        public static string BgrName
        {
            get
            {
                return "BGR";
            }
        }

        /// <summary>
        /// I420 name
        /// </summary>
        public static string I420Name
        {
            get
            {
                return "I420";
            }
        }

        /// <summary>
        /// YV12 name
        /// </summary>
        public static string Yv12Name
        {
            get
            {
                return "YV12";
            }
        }

        /// <summary>
        /// NV12 name
        /// </summary>
        public static string Nv12Name
        {
            get
            {
                return "NV12";
            }
        }

        /// <summary>
        /// NV21 name
        /// </summary>
        public static string Nv21Name
        {
            get
            {
                return "NV21";
            }
        }

        /// <summary>
        /// RGBA name
        /// </summary>
        public static string RgbaName
        {
            get
            {
                return "RGBA";
            }
        }

        /// <summary>
        /// BGRA name
        /// </summary>
        public static string BgraName
        {
            get
            {
                return "BGRA";
            }
        }

        /// <summary>
        /// ARGB name
        /// </summary>
        public static string ArgbName
        {
            get
            {
                return "ARGB";
            }
        }

        /// <summary>
        /// ABGR name
        /// </summary>
        public static string AbgrName
        {
            get
            {
                return "ABGR";
            }
        }

        /// <summary>
        /// A value indicating whether the format is compressed.
        /// </summary>
        public override bool IsCompressed
        {
            get
            {
                return !IsRaw;
            }
        }

        /// <summary>
        /// A value indicating whether the format is raw.
        /// </summary>
        public bool IsRaw
        {
            get
            {
                // A format counts as compressed whenever its name is none of the raw layouts. An
                // empty or unknown name is therefore treated as compressed.
                return IsYuvType || IsRgbType || IsRgbaType;
            }
        }

        /// <summary>
        /// A value indicating whether the format is raw YUV format.
        /// A value indicating whether the format is raw YUV.
        /// </summary>
        public bool IsYuvType
        {
            get
            {
                return IsI420 || IsYv12 || IsNv12 || IsNv21;
            }
        }

        /// <summary>
        /// A value indicating whether the format is raw RGB format.
        /// A value indicating whether the format is raw RGB.
        /// </summary>
        public bool IsRgbType
        {
            get
            {
                return IsRgb || IsBgr;
            }
        }

        /// <summary>
        /// A value indicating whether the format is raw RGBA format.
        /// A value indicating whether the format is raw RGBA.
        /// </summary>
        public bool IsRgbaType
        {
            get
            {
                return IsRgba || IsBgra || IsArgb || IsAbgr;
            }
        }

        /// <summary>
        /// A value indicating whether the format is I420.
        /// A value indicating whether the format is I420.
        /// </summary>
        public bool IsI420
        {
            get
            {
                return Name.Equals(I420Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is YV12.
        /// A value indicating whether the format is YV12.
        /// </summary>
        public bool IsYv12
        {
            get
            {
                return Name.Equals(Yv12Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is NV12.
        /// A value indicating whether the format is NV12.
        /// </summary>
        public bool IsNv12
        {
            get
            {
                return Name.Equals(Nv12Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is NV21.
        /// A value indicating whether the format is NV21.
        /// </summary>
        public bool IsNv21
        {
            get
            {
                return Name.Equals(Nv21Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format RGB.
        /// A value indicating whether the format is RGB.
        /// </summary>
        public bool IsRgb
        {
            get
            {
                return Name.Equals(RgbName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format BGR.
        /// A value indicating whether the format is BGR.
        /// </summary>
        public bool IsBgr
        {
            get
            {
                return Name.Equals(BgrName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is RGBA.
        /// A value indicating whether the format is RGBA.
        /// </summary>
        public bool IsRgba
        {
            get
            {
                return Name.Equals(RgbaName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is BGRA.
        /// A value indicating whether the format is BGRA.
        /// </summary>
        public bool IsBgra
        {
            get
            {
                return Name.Equals(BgraName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is ARGB.
        /// A value indicating whether the format is ARGB.
        /// </summary>
        public bool IsArgb
        {
            get
            {
                return Name.Equals(ArgbName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is ABGR.
        /// A value indicating whether the format is ABGR.
        /// </summary>
        public bool IsAbgr
        {
            get
            {
                return Name.Equals(AbgrName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is VP8.
        /// A value indicating whether the format is VP8.
        /// </summary>
        public bool IsVp8
        {
            get
            {
                return Name.Equals(Vp8Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is VP9.
        /// A value indicating whether the format is VP9.
        /// </summary>
        public bool IsVp9
        {
            get
            {
                return Name.Equals(Vp9Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is H264.
        /// A value indicating whether the format is H.264.
        /// </summary>
        public bool IsH264
        {
            get
            {
                return Name.Equals(H264Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value indicating whether the format is H265.
        /// A value indicating whether the format is H.265.
        /// </summary>
        public bool IsH265
        {
            get
            {
                return Name.Equals(H265Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The four CC.
        /// </summary>
        public int FourCC
        {
            get
            {
                return FormatNameToFourCC(Name);
            }

            set
            {
                // Round-trips only for the raw names in the lookup table. Setting a code for any
                // other format changes Name to an empty string.
                Name = FourCCToFormatName(value);
            }
        }

        /// <summary>
        /// The parameters.
        /// </summary>
        public override string Parameters
        {
            get
            {
                // Video formats carry no extra parameter string. Profile, level and packetization
                // mode are kept in their own properties instead.
                return null;
            }
        }

        /// <summary>
        /// The info associated with the format.
        /// </summary>
        public override FormatInfo Info
        {
            get
            {
                return new FormatInfo(this);
            }
        }

        /// <summary>
        /// Used only by the JSON loader and CreateInstance, which fill in the fields afterwards.
        /// The clock rate is not set to DefaultClockRate here.
        /// </summary>
        protected VideoFormat()
        {

        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name)
            : base(name, DefaultClockRate)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name, int clockRate)
            : base(name, clockRate)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name, int clockRate, string profile, string level)
            : base(name, clockRate, profile, level)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name, int clockRate, string packetizationMode)
            : base(name, clockRate, packetizationMode)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name, int clockRate, string profile, string level, string packetizationMode)
            : base(name, clockRate, profile, level, packetizationMode)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public VideoFormat(string name, int clockRate, string profile, string level, string packetizationMode, string tier)
            : base(name, clockRate, profile, level, packetizationMode, tier)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public override VideoFormat Clone()
        {
            return base.Clone();
        }

        static VideoFormat()
        {
            FourCCLookup = new Dictionary<string, int>();
            ReverseFourCCLookup = null;

            FourCCLookup[RgbName] = ToFourCC('r', 'a', 'w', ' ');
            FourCCLookup[BgrName] = ToFourCC('2', '4', 'B', 'G');
            FourCCLookup[Nv12Name] = ToFourCC('N', 'V', '1', '2');
            FourCCLookup[Nv21Name] = ToFourCC('N', 'V', '2', '1');
            FourCCLookup[I420Name] = ToFourCC('I', '4', '2', '0');
            FourCCLookup[Yv12Name] = ToFourCC('Y', 'V', '1', '2');
            FourCCLookup[ArgbName] = ToFourCC('A', 'R', 'G', 'B');
            FourCCLookup[AbgrName] = ToFourCC('A', 'B', 'G', 'R');
            FourCCLookup[RgbaName] = ToFourCC('R', 'G', 'B', 'A');
            FourCCLookup[BgraName] = ToFourCC('B', 'G', 'R', 'A');
        }

        /// <summary>
        /// Returns the four CC value of a four character string.
        /// </summary>
        /// <param name="fourcc">The four character string to transform into a FourCC.</param>
        /// <returns>An integer four-character code.</returns>
        public static int ToFourCC(string fourcc)
        {
            // Reads only the first four characters; a string shorter than four throws
            // IndexOutOfRangeException.
            return ToFourCC(fourcc[0], fourcc[1], fourcc[2], fourcc[3]);
        }

        /// <summary>
        /// Returns the four CC value of four characters.
        /// </summary>
        /// <param name="a">The first character.</param>
        /// <param name="b">The second character.</param>
        /// <param name="c">The third character.</param>
        /// <param name="d">The fourth character.</param>
        /// <returns>An integer four-character code.</returns>
        public static int ToFourCC(char a, char b, char c, char d)
        {
            // Packs the characters little-endian, with the first character in the lowest byte. For
            // example 'N','V','1','2' gives 0x3231564E, whose bytes in memory read "NV12".
            return a | BitAssistant.LeftShiftInteger(b, 8) | BitAssistant.LeftShiftInteger(c, 16) | BitAssistant.LeftShiftInteger(d, 24);
        }

        /// <summary>
        /// Returns the four character code given the format name.
        /// </summary>
        /// <param name="formatName">The video format name.</param>
        /// <returns>The four character code for the format.</returns>
        public static int FormatNameToFourCC(string formatName)
        {
            // Keys are matched with the dictionary's default, case-sensitive comparison, unlike
            // the case-insensitive Is* checks. So "nv12" yields 0 even though IsNv12 is true for
            // it. Compressed formats such as VP8 also yield 0.
            if (FourCCLookup.ContainsKey(formatName))
            {
                return FourCCLookup[formatName];
            }

            return 0;
        }

        /// <summary>
        /// Returns the format name given the four character code.
        /// </summary>
        /// <param name="fourcc">The format four character code.</param>
        /// <returns>The format name for the four character code.</returns>
        public string FourCCToFormatName(int fourcc)
        {
            // If two threads both see null, each builds a full table and assigns it. Either result
            // has the same contents, so readers always see a complete table.
            if (ReverseFourCCLookup == null)
            {
                Dictionary<int, string> reverseLookup = new Dictionary<int, string>();
                foreach (string key in FourCCLookup.Keys)
                {
                    // Every forward code is distinct, so no name overwrites another in this
                    // reverse map.
                    reverseLookup[FourCCLookup[key]] = key;
                }
                ReverseFourCCLookup = reverseLookup;
            }

            string formatName = null;
            if (ReverseFourCCLookup.TryGetValue(fourcc, out formatName))
            {
                return formatName;
            }

            // An unknown code returns an empty name rather than null, so setting FourCC to an
            // unknown value leaves Name empty and makes every Is* check false.
            return "";
        }

        /// <summary>
        /// Serializes this {@link VideoFormat} as a JSON string (JSON object).
        /// </summary>
        /// <returns>The JSON string (JSON object).</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes the given {@link VideoFormat} as a JSON string (JSON object).
        /// </summary>
        /// <param name="videoFormat">The {@link VideoFormat} to serialize.</param>
        /// <returns>The JSON string (JSON object).</returns>
        public static string ToJson(VideoFormat videoFormat)
        {
            return JsonSerializer.SerializeObject(videoFormat, (obj, jsonObject) => {
                jsonObject["name"] = JsonSerializer.SerializeString(videoFormat.Name);
                jsonObject["clockRate"] = JsonSerializer.SerializeInteger(videoFormat.ClockRate);
                jsonObject["isPacketized"] = JsonSerializer.SerializeBoolean(videoFormat.IsPacketized);
                jsonObject["isEncrypted"] = JsonSerializer.SerializeBoolean(videoFormat.IsEncrypted);
                jsonObject["registeredPayloadType"] = JsonSerializer.SerializeInteger(videoFormat.RegisteredPayloadType);
                jsonObject["staticPayloadType"] = JsonSerializer.SerializeInteger(videoFormat.StaticPayloadType);
                jsonObject["packetizationMode"] = JsonSerializer.SerializeString(videoFormat.PacketizationMode);
                jsonObject["profile"] = JsonSerializer.SerializeString(videoFormat.Profile);
                jsonObject["level"] = JsonSerializer.SerializeString(videoFormat.Level);
                jsonObject["tier"] = JsonSerializer.SerializeString(videoFormat.Tier);
                jsonObject["levelIsStrict"] = JsonSerializer.SerializeBoolean(videoFormat.LevelIsStrict);
            });
        }

        /// <summary>
        /// Deserializes a JSON string (JSON object) returning an instance of {@link VideoFormat}.
        /// </summary>
        /// <param name="videoFormatJson">The JSON string (JSON object) to deserialize.</param>
        /// <returns>The deserialized instance.</returns>
        public static VideoFormat FromJson(string videoFormatJson)
        {
            // Keys that are not listed are ignored, and a key that is absent leaves the field at
            // the default of the parameterless constructor.
            return JsonSerializer.DeserializeObject(videoFormatJson, () => {
                return new VideoFormat();
            }, (videoFormat, name, valueJson) => {
            
                switch (name)
                {
                    case "name":
                        videoFormat.Name = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "clockRate":
                        // The integer and boolean casts throw if the JSON value is null.
                        videoFormat.ClockRate = (int)JsonSerializer.DeserializeInteger(valueJson);
                        break;
                    case "isPacketized":
                        videoFormat.IsPacketized = (bool)JsonSerializer.DeserializeBoolean(valueJson);
                        break;
                    case "isEncrypted":
                        videoFormat.IsEncrypted = (bool)JsonSerializer.DeserializeBoolean(valueJson);
                        break;
                    case "registeredPayloadType":
                        videoFormat.RegisteredPayloadType = (int)JsonSerializer.DeserializeInteger(valueJson);
                        break;
                    case "staticPayloadType":
                        videoFormat.StaticPayloadType = (int)JsonSerializer.DeserializeInteger(valueJson);
                        break;
                    case "packetizationMode":
                        videoFormat.PacketizationMode = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "profile":
                        videoFormat.Profile = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "level":
                        videoFormat.Level = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "tier":
                        videoFormat.Tier = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "levelIsStrict":
                        videoFormat.LevelIsStrict = (bool)JsonSerializer.DeserializeBoolean(valueJson);
                        break;
                }
            });
        }

        /// <summary>
        /// Create a new instance of VideoFormat.
        /// </summary>
        /// <returns>The instace.</returns>
        protected override VideoFormat CreateInstance()
        {
            return new VideoFormat();
        }

        /// <summary>
        /// Determine whether or not the profile (current) is compatible with the desired profile.
        /// </summary>
        /// <param name="profile">The desired profile to test.</param>
        /// <returns>Whether or not the profile is compatible.</returns>
        protected override bool IsProfileCompatible(string profile)
        {
            // For H.264 the profile is compared as two hex bytes, for example "42e0". Only the
            // first byte, the profile number, is compared, so "42e0" against "4de0" compares 0x42
            // <= 0x4D and is compatible.
            if (IsH264)
            {
                // In case these aren't well-formed profiles.
                if (Profile.Length == 4 && profile.Length == 4)
                {
                    byte[] thisProfileBytes = BitAssistant.GetHexBytes(Profile);
                    byte[] profileBytes = BitAssistant.GetHexBytes(profile);

                    return thisProfileBytes[0] <= profileBytes[0];
                }
            }
            else
            {
                return base.IsProfileCompatible(profile);
            }

            // This is reached when H.264 profiles are not exactly four characters. They then fall
            // back to the base comparison instead of the byte test.
            return base.IsProfileCompatible(profile);
        }

        /// <summary>
        /// Determine whether or not the level (current) is compatible with the desired level.
        /// </summary>
        /// <param name="level">The desired level to test.</param>
        /// <returns>Whether or not the level is compatible.</returns>
        protected override bool IsLevelCompatible(string level)
        {
            if (IsH264)
            {
                // An H.264 level is one hex byte, so for example "1f" against "28" compares 0x1F
                // <= 0x28.
                if (Level.Length == 2 && level.Length == 2) // In case these aren't well-formed levels.
                {
                    byte[] thisLevelBytes = BitAssistant.GetHexBytes(Level);
                    byte[] levelBytes = BitAssistant.GetHexBytes(level);

                    return thisLevelBytes[0] <= levelBytes[0];
                }
            }
            else if (IsH265)
            {
                // H.265 levels are decimal integers; for example "93" <= "120" is compatible. If
                // either level is empty, the base comparison is used.
                if (!string.IsNullOrEmpty(Level) && !string.IsNullOrEmpty(level))
                {
                    int thisLevelValue = ParseAssistant.ParseIntegerValue(Level);
                    int levelValue = ParseAssistant.ParseIntegerValue(level);

                    return thisLevelValue <= levelValue;
                }
            }
            else
            {
                return base.IsLevelCompatible(level);
            }

            return base.IsLevelCompatible(level);
        }

        /// <summary>
        /// Sets the profile to a compatible format, given another.
        /// </summary>
        /// <param name="format">The format to test.</param>
        protected override void UpdateProfileToCompatible(VideoFormat format)
        {
            if (IsH264 && format.Profile != null)
            {
                // If either profile is not exactly four characters, this one is simply replaced by
                // the other format's profile.
                if (Profile == null || Profile.Length != 4 || format.Profile.Length != 4)
                {
                    Profile = format.Profile;
                }
                else
                {
                    byte[] thisProfileBytes = BitAssistant.GetHexBytes(Profile);
                    byte[] profileBytes = BitAssistant.GetHexBytes(format.Profile);
                    // Takes the other side's profile number and ORs the constraint bytes. For
                    // example, this "42c0" with the other "42e0" gives "42e0".
                    Profile = BitAssistant.GetHexString(new byte[] { profileBytes[0], (byte)(thisProfileBytes[1] | profileBytes[1]) });
                }
            }

            // Always runs after the H.264 adjustment, including for other codecs.
            base.UpdateProfileToCompatible(format);
        }

        /// <summary>
        /// Determines the minimum level given two.
        /// </summary>
        /// <param name="level1">The first level.</param>
        /// <param name="level2">The second level.</param>
        /// <returns>The minimum level.</returns>
        protected override string GetMinLevel(string level1, string level2)
        {
            if (IsH264)
            {
                // Assumes both levels are non-empty hex strings; unlike the H.265 branch, there is
                // no empty check here.
                byte[] level1Bytes = BitAssistant.GetHexBytes(level1);
                byte[] level2Bytes = BitAssistant.GetHexBytes(level2);
                if (level1Bytes[0] > level2Bytes[0])
                {
                    return level2;
                }

                return level1;
            }
            else if (IsH265)
            {
                if (!string.IsNullOrEmpty(level1) && !string.IsNullOrEmpty(level2))
                {
                    int level1Value = ParseAssistant.ParseIntegerValue(level1);
                    int level2Value = ParseAssistant.ParseIntegerValue(level2);
                    // On equal values the first argument is returned.
                    if (level1Value <= level2Value)
                    {
                        return level1;
                    }

                    return level2;
                }
            }

            return base.GetMinLevel(level1, level2);
        }

        /// <summary>
        /// Determines the maximum level given two.
        /// </summary>
        /// <param name="level1">The first level.</param>
        /// <param name="level2">The second level.</param>
        /// <returns>The maximum level.</returns>
        protected override string GetMaxLevel(string level1, string level2)
        {
            if (IsH264)
            {
                byte[] level1Bytes = BitAssistant.GetHexBytes(level1);
                byte[] level2Bytes = BitAssistant.GetHexBytes(level2);
                // On equal values the second argument is returned.
                if (level1Bytes[0] > level2Bytes[0])
                {
                    return level1;
                }

                return level2;
            }
            else if (IsH265)
            {
                if (!string.IsNullOrEmpty(level1) && !string.IsNullOrEmpty(level2))
                {
                    int level1Value = ParseAssistant.ParseIntegerValue(level1);
                    int level2Value = ParseAssistant.ParseIntegerValue(level2);
                    if (level1Value <= level2Value)
                    {
                        return level2;
                    }

                    return level1;
                }
            }

            return base.GetMaxLevel(level1, level2);
        }
    }
}
