using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Represents advice received from a WebSync server for a specific transfer mechanism.
	/// </summary>
	[Serializable]
	public class BaseAdvice : Serializable
	{
		#region Members

		/// <summary>
		/// Nullable fields let "not sent by the server" be told apart from a zero or default value.
		/// </summary>
		private Reconnect? _Reconnect;
		private int? _Interval;
		private string[] _Hosts;

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of BaseAdvice.
		/// </summary>
		public BaseAdvice()
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the reconnection preferences recommended by the server.
		/// </summary>
		public Reconnect? Reconnect
		{
			get
			{
				return _Reconnect;
			}

			set
			{
				_Reconnect = value;
				// Every setter marks the object dirty, even when the new value equals the old one.
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets the interval between connection attempts.
		/// </summary>
		public int? Interval
		{
			get
			{
				return _Interval;
			}

			set
			{
				_Interval = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a list of alternate hosts.
		/// </summary>
		public string[] Hosts
		{
			get
			{
				return _Hosts;
			}

			set
			{
				// The array is stored as given, so changing its elements afterwards does not set
				// IsDirty.
				_Hosts = value;
				this.IsDirty = true;
			}
		}

		#endregion

		#region Json

		/// <summary>
		/// Converts the base advice to JSON.
		/// </summary>
		/// <returns>The base advice JSON.</returns>
		public string ToJson()
		{
			return BaseAdvice.ToJson(this);
		}

		/// <summary>
		/// Converts base advice to JSON.
		/// </summary>
		/// <param name="baseAdvice">The base advice.</param>
		/// <returns>The base advice JSON</returns>
		public static string ToJson(BaseAdvice baseAdvice)
		{
			return Serializer.SerializeBaseAdvice(baseAdvice);
		}

		/// <summary>
		/// Converts JSON to base advice.
		/// </summary>
		/// <param name="baseAdviceJson">The base advice JSON.</param>
		/// <returns>The base advice.</returns>
		public static BaseAdvice FromJson(string baseAdviceJson)
		{
			return Serializer.DeserializeBaseAdvice(baseAdviceJson);
		}

		#endregion
	}
}
