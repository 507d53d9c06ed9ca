/*
 * Represents a TURN 443 error. GetDescription returns the code's string form plus the trimmed
 * message, storing a default 443 text into Message when it is null.
 */
using System;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
	public class PeerAddressFamilyMismatchError : Error
	{
		public override string GetDescription()
		{
			var Description = Code.ToString();
			if (Message == null)
			{
				Message = "Server responded with 443 Peer Address Family Mismatch.";
			}
			Description += " " + Message.Trim();

			return Description;
		}

		public PeerAddressFamilyMismatchError() : this(null)
		{
		}

		public PeerAddressFamilyMismatchError(string message) : base(ErrorCode.StunTurnPeerAddressFamilyMismatch, message)
		{
		}
	}
}
