/*
 * Defines the numeric codes that the SCTP code of this library matches against: chunk types as
 * byte-valued static properties, and parameter types and error cause codes as int constants.
 * Nothing here holds state.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using VALMEBEX;
using System.Numerics;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// These are get-only properties, not const fields, so they are not compile-time constants and
	/// cannot serve as switch case labels or attribute arguments. Compare them with if/else or
	/// equality instead.
	/// </summary>
	internal class SCTPChunkTypeConstants
	{
		public static Byte Data
		{
			get { 
				return 0x00;
			}
		}
		public static Byte Init
		{
			get { 
				return 0x01;
			}
		}
		public static Byte InitAck
		{
			get { 
				return 0x02;
			}
		}
		public static Byte Sack
		{
			get { 
				return 0x03;
			}
		}
		public static Byte Heartbeat
		{
			get { 
				return 0x04;
			}
		}
		public static Byte HeartbeatAck
		{
			get { 
				return 0x05;
			}
		}
		public static Byte Abort
		{
			get { 
				return 0x06;
			}
		}
		public static Byte Shutdown
		{
			get { 
				return 0x07;
			}
		}
		public static Byte ShutdownAck
		{
			get { 
				return 0x08;
			}
		}
		public static Byte Error
		{
			get { 
				return 0x09;
			}
		}
		public static Byte CookieEcho
		{
			get { 
				return 0x0A;
			}
		}
		public static Byte CookieAck
		{
			get { 
				return 0x0B;
			}
		}
		public static Byte Ecne
		{
			get { 
				return 0x0C;
			}
		}
		public static Byte Cwr
		{
			get { 
				return 0x0D;
			}
		}
		public static Byte ShutdownComplete
		{
			get { 
				return 0x0E;
			}
		}
		/// <summary>
		/// This is the only chunk code set above 0x7F, and the only one routed through
		/// BitAssistant.CastByte rather than returned as a literal.
		/// </summary>
		public static Byte Pad
		{
			get { 
				return BitAssistant.CastByte(0x84);
			}
		}
	}

	/// <summary>
	/// These are compile-time int constants, so unlike the chunk types they can be used directly as
	/// case labels.
	/// </summary>
	internal class SCTPParameterTypeConstants
	{
		public const int HeartbeatInfo = 0x0001;
		public const int IPv4Address = 0x0005;
		public const int StateCookie = 0x0007;
		public const int UnrecognizedParameter = 0x0008;
		public const int CookiePreservative = 0x0009;
		public const int HostNameAddress = 0x000B;
		public const int SupportedAddressTypes = 0x000C;
		/// <summary>
		/// Because it is held as int, 0x8005 stays positive (32773). Casting it to a signed 16-bit
		/// type would make it negative.
		/// </summary>
		public const int Pad = 0x8005;
	}

	/// <summary>
	/// The codes run consecutively from 0x0001 to 0x000D, which is 1 through 13.
	/// </summary>
	internal class SCTPErrorCauseCodeConstants
	{
		public const int InvalidStreamIdentifier = 0x0001;
		public const int MissingMandatoryParameter = 0x0002;
		public const int StaleCookieError = 0x0003;
		public const int OutOfResource = 0x0004;
		public const int UnresolvableAddress = 0x0005;
		public const int UnrecognizedChunkType = 0x0006;
		public const int InvalidMandatoryParameter = 0x0007;
		public const int UnrecognizedParameters = 0x0008;
		public const int NoUserData = 0x0009;
		public const int CookieReceivedWhileShuttingDown = 0x000A;
		public const int RestartOfAnAssociationWithNewAddresses = 0x000B;
		public const int UserInitiatedAbort = 0x000C;
		public const int ProtocolViolation = 0x000D;
	}
}
