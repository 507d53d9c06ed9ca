using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class for all media formats (e.g. video, audio), which communicate fixed
    /// properties of a media element.
    /// </summary>
    /// <typeparam name="TFormat">The type of the inheriting format.</typeparam>
    public abstract class MediaFormat<TFormat> where TFormat : MediaFormat<TFormat>
    {
        /// <summary>
        /// Gets or sets the format-specific parameters, generated automatically from properties
        /// such as packetization-mode, profile, level, etc.
        /// </summary>
        /// <value>The format-specific parameters.</value>
        public abstract string Parameters { get; }

        /// <summary>
        /// Gets whether the format is compressed.
        /// </summary>
        /// <value>Whether the format is compressed.</value>
        public abstract bool IsCompressed { get; }

        /// <summary>
        /// Gets the format info.
        /// </summary>
        /// <value>The format info.</value>
        public abstract FormatInfo Info { get; }
    
        /// <summary>
        /// Gets the name of the red format (RFC 2198).
        /// </summary>
        /// <value>The name of the red format.</value>
        public static string RedName { get { return "red"; } }

        /// <summary>
        /// Gets the name of the ulpfec format (RFC 5109).
        /// </summary>
        /// <value>The name of the ulpfec format.</value>
        public static string UlpFecName { get { return "ulpfec"; } }

        /// <summary>
        /// Gets or sets the format name.
        /// </summary>
        /// <value>The format name.</value>
        /// <exception cref="System.Exception"></exception>
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                // Null is rejected so Name can be dereferenced without checks in IsEquivalent,
                // IsCompatible and FullName.
                if (value == null)
                {
                    throw new Exception("Name cannot be null.");
                }
                _Name = value;
            }
        }
        private string _Name;

        /// <summary>
        /// Gets or sets the clock rate.
        /// </summary>
        /// <value>The clock rate.</value>
        public int ClockRate { get; set; }

        /// <summary>
        /// Gets or sets whether the format is packetized.
        /// </summary>
        /// <value>Whether the format is packetized.</value>
        public bool IsPacketized { get; set; }

        /// <summary>
        /// Gets the packetization mode, or null if the format is not packetized.
        /// </summary>
        /// <value>The packetization mode.</value>
        public string PacketizationMode
        {
            get
            {
                // A mode stays stored while IsPacketized is false but is hidden from readers, and
                // comparisons see it as null.
                if (IsPacketized)
                {
                    return _PacketizationMode;
                }
                return null;
            }
            set
            {
                _PacketizationMode = value;
            }
        }
        private string _PacketizationMode;

        /// <summary>
        /// Gets or sets the profile.
        /// </summary>
        /// <value>The profile.</value>
        public string Profile { get; set; }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>The level.</value>
        public string Level { get; set; }

        /// <summary>
        /// Gets or sets the tier.
        /// </summary>
        /// <value>The tier.</value>
        public string Tier { get; set; }

        /// <summary>
        /// Gets or sets whether the level is strict.
        /// </summary>
        /// <value>Whether the level is strict.</value>
        public bool LevelIsStrict { get; set; }

        /// <summary>
        /// Gets or sets whether the media is encrypted.
        /// </summary>
        /// <value>Whether the media is encrypted.</value>
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Gets or sets whether the format is injected.
        /// </summary>
        /// <value>Whether the format is injected.</value>
        public bool IsInjected { get; set; }

        /// <summary>
        /// Gets whether the format has a fixed bitrate.
        /// </summary>
        /// <value>Whether the format has a fixed bitrate.</value>
        public bool IsFixedBitrate { get; protected set; }

        /// <summary>
        /// Gets the full, friendly name of the format, as would be specified in SDP.
        /// </summary>
        /// <value>The full, friendly name of the format.</value>
        /// <exception cref="System.Exception"></exception>
        public string FullName
        {
            get
            {
                // Builds "name/clockRate" or "name/clockRate/parameters"; for example a name of
                // "opus" at 48000 with no parameters gives "opus/48000".
                if (Name == null)
                {
                    throw new Exception("Name cannot be null.");
                }
                string parameters = Parameters;
                if (string.IsNullOrEmpty(parameters))
                {
                    return string.Format("{0}/{1}", Name, ClockRate.ToString());
                }
                else
                {
                    return string.Format("{0}/{1}/{2}", Name, ClockRate.ToString(), parameters);
                }
            }
        }

        /// <summary>
        /// Gets or sets the registered RTP payload type of the format, or -1 if none.
        /// </summary>
        /// <value>The registered RTP payload type.</value>
        internal int RegisteredPayloadType { get; set; }

        /// <summary>
        /// Gets the official static RTP payload type (0-34) for the format, if it exists.
        /// </summary>
        /// <value>The static RTP payload type.</value>
        public int StaticPayloadType { get; protected set; }

        /// <summary>
        /// Gets the minimum bitrate of the format (in bits per second), or -1 if not supported.
        /// </summary>
        /// <value>The minimum bitrate, or -1 if not supported.</value>
        public virtual int MinBitrate { get { return -1; } }

        /// <summary>
        /// Gets the maximum bitrate of the format (in bits per second), or -1 if not supported.
        /// </summary>
        /// <value>The maximum bitrate, or -1 if not supported.</value>
        public virtual int MaxBitrate { get { return -1; } }

        /// <summary>
        /// Creates an instance of the media format.
        /// </summary>
        /// <returns>An instance of the media format.</returns>
        protected abstract TFormat CreateInstance();

        //
        // Constructors
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        protected MediaFormat()
        {
            // Payload types start at -1, meaning none registered and no static type, before any
            // subclass sets them.
            Initialize();
        }
        
        //
        // MediaFormat
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        public MediaFormat(string name, int clockRate)
        {
            // The parameterless Initialize must run first so the -1 payload-type defaults are set
            // before the named fields are assigned.
            Initialize();
            Initialize(name, clockRate, null, null, null, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="profile">The profile.</param>
        /// <param name="level">The level.</param>
        public MediaFormat(string name, int clockRate, string profile, string level)
        {
            Initialize();
            Initialize(name, clockRate, profile, level, null, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        public MediaFormat(string name, int clockRate, string packetizationMode)
        {
            Initialize();
            Initialize(name, clockRate, null, null, packetizationMode, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="profile">The profile.</param>
        /// <param name="level">The level.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        public MediaFormat(string name, int clockRate, string profile, string level, string packetizationMode)
        {
            Initialize();
            Initialize(name, clockRate, profile, level, packetizationMode, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaFormat`1"/> class.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="profile">The profile.</param>
        /// <param name="level">The level.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        /// <param name="tier">The tier.</param>
        public MediaFormat(string name, int clockRate, string profile, string level, string packetizationMode, string tier)
        {
            Initialize();
            Initialize(name, clockRate, profile, level, packetizationMode, tier);
        }

        private void Initialize()
        {            
            RegisteredPayloadType = -1;
            StaticPayloadType = -1;
        }

        private void Initialize(string name, int clockRate, string profile, string level, string packetizationMode, string tier)
        {
            Name = name;
            ClockRate = clockRate;
            Profile = profile;
            Level = level;
            // The mode is stored before IsPacketized is set; the getter filters on that flag only
            // when reading, so this order does not lose the value.
            PacketizationMode = packetizationMode;
            Tier = tier;

            // A null mode leaves IsPacketized at its current value rather than forcing it to
            // false.
            if (packetizationMode != null)
            {
                // If there's a packetization mode, it's a packetized format which can come from the network.
                IsPacketized = true;
            }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public virtual TFormat Clone()
        {
            // Create.
            TFormat format = CreateInstance();
            
            // Initialize.
            format.Name = Name;
            // IsPacketized is copied before PacketizationMode because the source getter returns
            // null when not packetized, so the clone receives exactly what readers of this
            // instance see.
            format.ClockRate = ClockRate;
            format.IsPacketized = IsPacketized;
            format.PacketizationMode = PacketizationMode;
            format.Profile = Profile;
            format.Level = Level;
            format.LevelIsStrict = LevelIsStrict;
            format.Tier = Tier;
            format.IsEncrypted = IsEncrypted;
            format.IsInjected = IsInjected;
            format.RegisteredPayloadType = RegisteredPayloadType;
            format.StaticPayloadType = StaticPayloadType;
            format.IsFixedBitrate = IsFixedBitrate;

            // Return.
            return format;
        }

        /// <summary>
        /// Determines whether the specified format is equivalent.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>Whether the specified format is equivalent.</returns>
        public bool IsEquivalent(TFormat format)
        {
            return IsEquivalent(format, false);
        }

        /// <summary>
        /// Determines whether the specified format is equivalent.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="ignoreIsPacketized">Whether to ignore the IsPacketized property when making an equivalence determination.</param>
        /// <returns>Whether the specified format is equivalent.</returns>
        public virtual bool IsEquivalent(TFormat format, bool ignoreIsPacketized)
        {
            // Name and ClockRate must match exactly, ignoring case for the name; Profile, Level
            // and Tier must each be null on both sides or equal ignoring case.
            if (format == null)
            {
                return false;
            }

            if (!Name.Equals(format.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            if (ClockRate != format.ClockRate)
            {
                return false;
            }

            // When ignoreIsPacketized is true, a packetized and an unpacketized variant of the
            // same codec count as equivalent.
            if (!ignoreIsPacketized)
            {
                if (IsPacketized != format.IsPacketized)
                {
                    return false;
                }

                if (PacketizationMode != format.PacketizationMode)
                {
                    return false;
                }
            }
            if (Profile == null)
            {
                if (format.Profile != null)
                {
                    return false;
                }
            }
            else if (!Profile.Equals(format.Profile, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (Level == null)
            {
                if (format.Level != null)
                {
                    return false;
                }
            }
            else if (!Level.Equals(format.Level, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (Tier == null)
            {
                if (format.Tier != null)
                {
                    return false;
                }
            }
            else if (!Tier.Equals(format.Tier, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether the specified format is compatible.
        /// </summary>
        /// <param name="format">The format to check for compatibility.</param>
        /// <returns>Whether the specified format is compatible.</returns>
        public virtual bool IsCompatible(TFormat format)
        {
            // See http://www.ietf.org/rfc/rfc3264.txt.
            if (format == null)
            {
                // Compatibility is looser than equivalence: a null Profile, Level or Tier on
                // either side is accepted, and a differing profile or level can still pass through
                // the subclass hooks.
                return false;
            }

            if (!Name.Equals(format.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            if (ClockRate != format.ClockRate)
            {
                return false;
            }

            if (IsPacketized != format.IsPacketized)
            {
                return false;
            }

            if (PacketizationMode != format.PacketizationMode)
            {
                return false;
            }

            // The check is one-directional: only this instance's IsProfileCompatible is consulted,
            // so a.IsCompatible(b) can differ from b.IsCompatible(a).
            if (Profile != null && format.Profile != null && !Profile.Equals(format.Profile, StringComparison.InvariantCultureIgnoreCase) && !IsProfileCompatible(format.Profile))
            {
                return false;
            }

            // Levels only matter when this instance marks its level as strict; a non-strict local
            // level accepts any remote level.
            if (Level != null && format.Level != null && LevelIsStrict && !Level.Equals(format.Level, StringComparison.InvariantCultureIgnoreCase) && !IsLevelCompatible(format.Level))
            {
                return false;
            }
            // Tiers have no compatibility hook, so two non-null tiers must match exactly, ignoring
            // case.
            if (Tier != null && format.Tier != null && !Tier.Equals(format.Tier, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Compares the profiles of two formats to see if they are compatible.
        /// </summary>
        /// <param name="profile">The profile to check for compatibility.</param>
        /// <returns>True if the profiles are compatible, false otherwise.</returns>
        protected virtual bool IsProfileCompatible(string profile)
        {
            // The base accepts no differing profile; subclasses override this to allow one.
            return false;
        }

        /// <summary>
        /// Compares the levels of two formats to see if they are compatible.
        /// </summary>
        /// <param name="level">The level to check for compatibility.</param>
        /// <returns>True if the levels are compatible, false otherwise.</returns>
        protected virtual bool IsLevelCompatible(string level)
        {
            // The base accepts no differing level; subclasses override this to allow one.
            return false;
        }

        /// <summary>
        /// Adopts the remote format's settings. Level is updated before LevelIsStrict so the level
        /// logic still sees the local strictness as it was before this update.
        /// </summary>
        internal void UpdateToCompatible(TFormat format)
        {
            UpdateProfileToCompatible(format);
            UpdateLevelToCompatible(format);
            UpdateLevelIsStrictToCompatible(format);
            UpdateTierToCompatible(format);
        }

        /// <summary>
        /// Updates the profile property so that it is compatible with the specified format.
        /// </summary>
        /// <param name="format">The format from remote party to make this instance compatible with.</param>
        protected virtual void UpdateProfileToCompatible(TFormat format)
        {
            // A null remote profile keeps the local one.
            if (format.Profile != null)
            {
                Profile = format.Profile;
            }
        }

        /// <summary>
        /// Updates the level property so that it is compatible with the specified format.
        /// </summary>
        /// <param name="format">The format from remote party to make this instance compatible with.</param>
        protected virtual void UpdateLevelToCompatible(TFormat format)
        {
            if (format.Level != null)
            {
                // A strict local level is never changed. A non-strict local level takes a strict
                // remote level as it is, and otherwise takes the minimum of the two.
                if (Level == null)
                {
                    Level = format.Level;
                }
                else if (!LevelIsStrict)
                {
                    if (format.LevelIsStrict)
                    {
                        Level = format.Level;
                    }
                    else
                    {
                        // The base GetMinLevel returns its first argument, so without an override
                        // the local level is kept here.
                        Level = GetMinLevel(Level, format.Level);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the level (IsStrict) property so that it is compatible with the specified format.
        /// </summary>
        /// <param name="format">The format from remote party to make this instance compatible with.</param>
        protected virtual void UpdateLevelIsStrictToCompatible(TFormat format)
        {
            // Strictness only ever moves from false to true here; a non-strict remote never clears
            // it.
            if (format.LevelIsStrict)
            {
                LevelIsStrict = true;
            }
        }

        /// <summary>
        /// Updates the tier property so that it is compatible with the specified format.
        /// </summary>
        /// <param name="format">The format from remote party to make this instance compatible with.</param>
        protected virtual void UpdateTierToCompatible(TFormat format)
        {
            if (format.Tier != null)
            {
                Tier = format.Tier;
            }
        }


        /// <summary>
        /// Gets the min level of two levels.
        /// </summary>
        /// <param name="level1">The first level.</param>
        /// <param name="level2">The second level.</param>
        /// <returns>The min level.</returns>
        protected virtual string GetMinLevel(string level1, string level2)
        {
            // The base has no level ordering and returns the first argument; subclasses must
            // override this for a real minimum.
            return level1;
        }

        /// <summary>
        /// Gets the max level of two levels.
        /// </summary>
        /// <param name="level1">The first level.</param>
        /// <param name="level2">The second level.</param>
        /// <returns>The max level.</returns>
        protected virtual string GetMaxLevel(string level1, string level2)
        {
            return level1;
        }

        /// <summary>
        /// Converts this instance into a human-readable string.
        /// </summary>
        /// <returns>The media format as a human-readable string.</returns>
        public override string ToString()
        {
            // Produces FullName plus an optional parenthesised list, such as "name/90000 (Profile
            // x; Level y)".
            StringBuilder builder = new StringBuilder();
            builder.Append(FullName);
            List<string> properties = new List<string>();
            if (PacketizationMode != null)
            {
                properties.Add(string.Format("Packetization Mode {0}", PacketizationMode));
            }
            if (Profile != null)
            {
                properties.Add(string.Format("Profile {0}", Profile));
            }
            if (Level != null)
            {
                properties.Add(string.Format("Level {0}", Level));
            }
            if (Tier != null)
            {
                properties.Add(string.Format("Tier {0}", Tier));
            }
            if (properties.Count > 0)
            {
                builder.Append(" (");
                builder.Append(string.Join("; ", properties.ToArray()));
                builder.Append(")");
            }
            return builder.ToString();
        }
    }
}
