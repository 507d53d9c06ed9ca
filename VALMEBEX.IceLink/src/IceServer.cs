using System;
using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents an STUN or TURN server.
	/// </summary>
	public class IceServer
	{
		string[] _IPAddresses;
		internal string[] IPAddresses
		{
			get
			{
				// A single address set alone is shown as a one-element array, and that array is
				// cached.
				if (_IPAddresses == null && _IPAddress != null)
				{
					_IPAddresses = new string[] { _IPAddress };
				}
				return _IPAddresses;
			}
			set
			{
				_IPAddresses = value;
			}
		}

		string _IPAddress;
		internal string IPAddress
		{
			get
			{
				// With only an array set, its first entry is shown as the single address, and that
				// entry is cached.
				if (_IPAddress == null && _IPAddresses != null && _IPAddresses.Length > 0)
				{
					_IPAddress = _IPAddresses[0];
				}
				return _IPAddress;
			}
			set
			{
				_IPAddress = value;
			}
		}

		/// <summary>
		/// The URL. Usually  in the format type:host:port?transport=protocol, where 
		/// type is stun[s] or turn[s], host is an IPAddress or domain name, port is a 
		/// port number, and protocol is udp or tcp.
		/// </summary>
		public string Url
		{
			get;
			private set;
		}

		/// <summary>
		/// The TURN server username.
		/// </summary>
		public string Username
		{
			get;
			private set;
		}

		/// <summary>
		/// The TURN server password.
		/// </summary>
		public string Password
		{
			get;
			private set;
		}

		/// <summary>
		/// Used only by FromJson, which sets the fields straight from JSON and skips the
		/// constructor checks.
		/// </summary>
		private IceServer()
		{
		}

		/// <summary>
		/// Constructs a STUN server.
		/// </summary>
		public IceServer(string url)
		{
			if (String.IsNullOrEmpty(url))
			{
				throw new Exception("URL cannot be null or empty.");
			}
			// TURN needs credentials, so only the three-argument constructor accepts turn: URLs.
			if (url.StartsWith("turn:") || url.StartsWith("turns:"))
			{
				throw new Exception("TURN servers require a username and password.");
			}
			if (!url.StartsWith("stun:") && !url.StartsWith("stuns:"))
			{
				// A bare host such as "example.org:3478" becomes "stun:example.org:3478".
				url = String.Format("stun:{0}", url);
			}
			if (!url.Contains("?transport="))
			{
				// Without a transport the URL gets "?transport=udp", so IsTcp is false for it.
				url = String.Format("{0}?transport=udp", url);
			}
			Url = url;
		}

		/// <summary>
		/// Constructs a TURN server. If the URL does not start with turn:, it's 
		/// automatically prepended.
		/// </summary>
		public IceServer(string url, string username, string password)
		{
			if (String.IsNullOrEmpty(url))
			{
				throw new Exception("URL cannot be null or empty.");
			}
			if (username == null)
			{
				throw new Exception("Username cannot be null.");
			}
			if (password == null)
			{
				throw new Exception("Password cannot be null.");
			}
			if (url.StartsWith("stun:") || url.StartsWith("stuns:"))
			{
				throw new Exception("STUN servers do not have a username or password.");
			}
			// Unlike the STUN constructor, no transport is added here, so a TURN URL without one
			// counts as both UDP and TCP.
			if (!url.StartsWith("turn:") && !url.StartsWith("turns:"))
			{
				url = String.Format("turn:{0}", url);
			}
			Url = url;
			Username = username;
			Password = password;
		}

		/// <summary>
		/// Indicates whether this is a STUN server.
		/// </summary>
		public bool IsStun
		{
			get
			{
				return (Url.StartsWith("stun:") || Url.StartsWith("stuns:"));
			}
		}

		/// <summary>
		/// Indicates whether this is a TURN server.
		/// </summary>
		public bool IsTurn
		{
			get
			{
				return (Url.StartsWith("turn:") || Url.StartsWith("turns:"));
			}
		}

		/// <summary>
		/// Indicates whether this should exchange secure requests with the server.
		/// </summary>
		public bool IsSecure
		{
			get
			{
				return (Url.StartsWith("stuns:") || Url.StartsWith("turns:"));
			}
		}

		/// <summary>
		/// Indicates whether to exchange requests over UDP.
		/// </summary>
		public bool IsUdp
		{
			get
			{
				// True for any URL not ending in "?transport=tcp", including one with no transport
				// at all.
				return !Url.EndsWith("?transport=tcp");
			}
		}

		/// <summary>
		/// Indicates whether to exchange requests over TCP.
		/// </summary>
		public bool IsTcp
		{
			get
			{
				return !Url.EndsWith("?transport=udp");
			}
		}

		/// <summary>
		/// The host.
		/// </summary>
		public string Host
		{
			get
			{
				string host = null;
				int port = -1;
				ParseAddress(Url, out host, out port);
				return host;
			}
		}

		/// <summary>
		/// The port.
		/// </summary>
		public int Port
		{
			get
			{
				string host = null;
				int port = -1;
				ParseAddress(Url, out host, out port);
				// With no port in the URL, the default follows the scheme: 3478 for stun or turn,
				// 5349 for stuns or turns.
				if (port == -1)
				{
					if (!IsSecure && IsTurn)
					{
						return DefaultTurnPort;
					}
					else if (!IsSecure && IsStun)
					{
						return DefaultStunPort;
					}
					else if (IsSecure && IsTurn)
					{
						return DefaultTurnsPort;
					}
					else
					{
						return DefaultStunsPort;
					}
				}
				return port;
			}
		}

		private static bool ParseAddress(string address, out string host, out int port)
		{
			host = null;
			port = -1;
			if (address == null)
			{
				return false;
			}

			// chop off the METHOD and TRANSPORT segment if present
			address = address.Split('?')[0];
			if (address.StartsWith("stun:") || address.StartsWith("stuns:") ||
				address.StartsWith("turn:") || address.StartsWith("turns:"))
			{
				// Cuts the scheme off at the first colon, so "turn:host:80" leaves "host:80".
				address = address.Substring(address.IndexOf(":") + 1);
			}

			if (address.StartsWith("["))
			{
				// IPv6
				address = address.Substring(1, address.Length - 1);
				// After the leading "[" is dropped, "[::1]:3478" splits into "::1" and ":3478".
				var hostParts = address.Split(']');
				host = hostParts[0];
				if (hostParts.Length > 1 && hostParts[1].StartsWith(":"))
				{
					port = ParsePort(hostParts[1].Substring(1));
				}
			}
			else
			{
				// IPv4
				var hostParts = address.Split(':');
				// More than two parts means a bare IPv6 address with no brackets, so no port is
				// read from it.
				if (hostParts.Length == 1)
				{
					// no port
					host = address;
				}
				else if (hostParts.Length == 2)
				{
					// host + port
					host = hostParts[0];
					port = ParsePort(hostParts[1]);
				}
				else if (hostParts.Length > 2)
				{
					// this is just an IP address
					host = address;
				}
			}
			return true;
		}

		private static int ParsePort(string portString)
		{
			int port = -1;
			if (ParseAssistant.TryParseIntegerValue(portString, out port))
			{
				return port;
			}
			// A port that cannot be parsed throws instead of falling back to the default.
			throw new Exception(String.Format("Could not parse port when trying to interpret uri in the IceServer constructor. Please verify that the port was given as an integer. Tried parsing value {0}.", portString));
		}

		/// <summary>
		/// The default port if one isn't specified. Use DefaultStunPort, DefaultTurnPort, DefaultStunsPort, or DefaultTurnsPort instead.
		/// </summary>
		[Obsolete("Use DefaultStunPort, DefaultTurnPort, DefaultStunsPort, or DefaultTurnsPort instead.")]
		public static int DefaultPort
		{
			get
			{
				return DefaultStunPort;
			}
		}

		/// <summary>
		/// The default port number for a secure STUN server.
		/// </summary>
		public static int DefaultStunsPort
		{
			get
			{
				return 5349;
			}
		}

		/// <summary>
		/// The default port number for a secure TURN server.
		/// </summary>
		public static int DefaultTurnsPort
		{
			get
			{
				return 5349;
			}
		}

		/// <summary>
		/// The default port number for an insecure STUN server.
		/// </summary>
		public static int DefaultStunPort
		{
			get
			{
				return 3478;
			}
		}

		/// <summary>
		/// The default port number for an insecure TURN server.
		/// </summary>
		public static int DefaultTurnPort
		{
			get
			{
				return 3478;
			}
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(IceServer iceServer)
		{
			return JsonSerializer.SerializeObject(iceServer, (i, jsonObject) =>
			{
				if (iceServer.Url != null)
				{
					jsonObject["url"] = JsonSerializer.SerializeString(iceServer.Url);
				}
				if (iceServer.Username != null)
				{
					jsonObject["username"] = JsonSerializer.SerializeString(iceServer.Username);
				}
				if (iceServer.Password != null)
				{
					jsonObject["password"] = JsonSerializer.SerializeString(iceServer.Password);
				}
			});
		}

		public static IceServer FromJson(string iceServerJson)
		{
			return JsonSerializer.DeserializeObject(iceServerJson,
				() => new IceServer(),
				(iceServer, name, valueJson) =>
				{
					switch (name)
					{
						case "url":
							// Values are stored as given, so a URL read here gets none of the
							// prefixing or checks done by the constructors.
							iceServer.Url = JsonSerializer.DeserializeString(valueJson);
							break;
						case "username":
							iceServer.Username = JsonSerializer.DeserializeString(valueJson);
							break;
						case "password":
							iceServer.Password = JsonSerializer.DeserializeString(valueJson);
							break;
					}
				});
		}

		public static string ToJsonArray(IceServer[] iceServers)
		{
			return JsonSerializer.SerializeObjectArray<IceServer>(iceServers, ToJson);
		}

		public static IceServer[] FromJsonArray(string iceServersJson)
		{
			var result = JsonSerializer.DeserializeObjectArray<IceServer>(iceServersJson, FromJson);
			if (result == null)
			{
				return null;
			}
			// A null array from the serializer is passed on as null rather than an empty array.
			return result.ToArray();
		}
	}
}
