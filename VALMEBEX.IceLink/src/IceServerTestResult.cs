using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink.Sdp.Ice;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A list of candidates that was returned from an ice server test.
	/// </summary>
	public class IceServerTestResult
	{
		/// <summary>
		/// All of the candidates.
		/// </summary>
		public Candidate[] Candidates
		{
			get;
			private set;
		}

		/// <summary>
		/// The IceServerTestResult
		/// </summary>
		public IceServerTestResult(Candidate[] candidates)
		{
			Candidates = candidates;
		}

		/// <summary>
		/// Gets the host candidates.
		/// </summary>
		public Candidate[] HostCandidates
		{
			get
			{
				return GetCandidates(CandidateType.Host);
			}
		}

		/// <summary>
		/// Gets the peer-reflexive candidates.
		/// </summary>
		public Candidate[] PeerReflexiveCandidates
		{
			get
			{
				return GetCandidates(CandidateType.PeerReflexive);
			}
		}

		/// <summary>
		/// Gets the server-reflexive candidates.
		/// </summary>
		public Candidate[] ServerReflexiveCandidates
		{
			get
			{
				return GetCandidates(CandidateType.ServerReflexive);
			}
		}

		/// <summary>
		/// Gets the relayed candidates.
		/// </summary>
		public Candidate[] RelayedCandidates
		{
			get
			{
				return GetCandidates(CandidateType.Relayed);
			}
		}

		private Candidate[] GetCandidates(string candidateType)
		{
			var list = new List<Candidate>();
			// Throws if Candidates was built with null.
			foreach (var candidate in Candidates)
			{
				var candidateAttribute = candidate.SdpCandidateAttribute;
				if (candidateAttribute.CandidateType == candidateType)
				{
					list.Add(candidate);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the server addresses to use when configuring a TURN server. This 
		/// takes into account server reflexive addresses if available, falling back to host 
		/// addresses, and then loopback if all else fails.
		/// </summary>
		public ServerAddress[] GetServerAddresses(int port)
		{
			// With no reflexive candidates and no public addresses, only public host addresses are
			// kept, or loopback when there are none.
			return GetServerAddresses(port, new string[0]);
		}

		/// <summary>
		/// Returns the server addresses to use when configuring a TURN server. This 
		/// takes into account server reflexive addresses if available, falling back to host 
		/// addresses and/or the specified public IP address. Don't forget to also add a 
		/// peer address value of 127.0.0.1 to your TURN configuration.
		/// </summary>
		public ServerAddress[] GetServerAddresses(int port, string publicIPAddress)
		{
			// A null address is treated as no address at all.
			return GetServerAddresses(port, (publicIPAddress == null) ? new string[] { } : new string[] { publicIPAddress });
		}

		/// <summary>
		/// Returns the server addresses to use when configuring a TURN server. This 
		/// takes into account server reflexive addresses if available, falling back to host 
		/// addresses and/or the specified public IP addresses. Don't forget to also add a 
		/// peer address value of 127.0.0.1 to your TURN configuration.
		/// </summary>
		public ServerAddress[] GetServerAddresses(int port, string[] publicIPAddresses)
		{
			var serverReflexiveCandidates = ServerReflexiveCandidates;
			// Reflexive candidates win over any public addresses passed in.
			if (serverReflexiveCandidates.Length > 0)
			{
				return GetServerAddressesFromServerReflexiveCandidates(port, serverReflexiveCandidates);
			}
			else if (publicIPAddresses == null || publicIPAddresses.Length == 0)
			{
				return GetServerAddressesFromHostCandidates(port, HostCandidates);
			}
			else
			{
				return GetServerAddressesFromHostCandidates(port, HostCandidates, publicIPAddresses);
			}
		}

		private ServerAddress[] GetServerAddressesFromServerReflexiveCandidates(int port, Candidate[] serverReflexiveCandidates)
		{
			var lookup = new Dictionary<string, List<string>>();
			foreach (var candidate in serverReflexiveCandidates)
			{
				var candidateAttribute = candidate.SdpCandidateAttribute;
				List<string> list = null;
				// Groups public addresses by their private address, so two reflexive candidates
				// sharing one private address give a single entry with both public addresses.
				if (!lookup.TryGetValue(candidateAttribute.RelatedAddress, out list))
				{
					list = new List<string>();
					lookup[candidateAttribute.RelatedAddress] = list;
				}
				list.Add(candidateAttribute.ConnectionAddress);
			}
			var serverAddresses = new List<ServerAddress>();
			foreach (var privateIpAddress in lookup.Keys)
			{
				serverAddresses.Add(new ServerAddress(privateIpAddress, port, lookup[privateIpAddress].ToArray()));
			}
			return serverAddresses.ToArray();
		}

		private ServerAddress[] GetServerAddressesFromHostCandidates(int port, Candidate[] hostCandidates, string[] publicIPAddresses)
		{
			var serverAddresses = new List<ServerAddress>();
			foreach (var candidate in hostCandidates)
			{
				var candidateAttribute = candidate.SdpCandidateAttribute;
				// Every host address is kept, private ones too, each mapped to the whole given
				// list of public addresses.
				serverAddresses.Add(new ServerAddress(candidateAttribute.ConnectionAddress, port, publicIPAddresses));
			}
			return serverAddresses.ToArray();
		}

		private ServerAddress[] GetServerAddressesFromHostCandidates(int port, Candidate[] hostCandidates)
		{
			// add host candidate addresses
			var serverAddresses = new List<ServerAddress>();
			foreach (var candidate in hostCandidates)
			{
				var ipAddress = candidate.SdpCandidateAttribute.ConnectionAddress;
				// Only addresses reachable as they are stay; with none, loopback is used.
				if (!TransportAddress.IsPrivate(ipAddress) &&
					!TransportAddress.IsReserved(ipAddress) &&
					!TransportAddress.IsLinkLocal(ipAddress) &&
					!TransportAddress.IsLoopback(ipAddress))
				{
					serverAddresses.Add(new ServerAddress(ipAddress, port, new string[] { ipAddress }));
				}
			}
			if (serverAddresses.Count == 0)
			{
				var loopback = System.Net.IPAddress.Loopback.ToString();
				serverAddresses.Add(new ServerAddress(loopback, port, new string[] { loopback }));
			}
			return serverAddresses.ToArray();
		}
	}
}
