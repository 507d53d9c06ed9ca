using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Represents advice from a WebSync server.
	/// </summary>
	[Serializable]
	public class Advice : BaseAdvice
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of Advice.
		/// </summary>
		public Advice()
		{

		}

		#endregion

		#region Properties

		/// <summary>
		/// Per-transport advice; any of these may be null when the server sent no advice for that
		/// transport.
		/// </summary>
		public BaseAdvice WebSocket { get; set; }

		public BaseAdvice LongPolling { get; set; }

		public BaseAdvice CallbackPolling { get; set; }

		#endregion

		#region Json

		/// <summary>
		/// Converts the advice to JSON.
		/// </summary>
		/// <returns>The advice JSON.</returns>
		public string ToJson()
		{
			// The static overload is called explicitly so the Advice serializer, which includes
			// the transport sections, is used instead of the BaseAdvice one.
			return Advice.ToJson(this);
		}

		/// <summary>
		/// Converts advice to JSON.
		/// </summary>
		/// <param name="advice">The advice.</param>
		/// <returns>The advice JSON</returns>
		public static string ToJson(Advice advice)
		{
			return Serializer.SerializeAdvice(advice);
		}

		/// <summary>
		/// Converts JSON to advice.
		/// </summary>
		/// <param name="adviceJson">The advice JSON.</param>
		/// <returns>The advice.</returns>
		public static Advice FromJson(string adviceJson)
		{
			return Serializer.DeserializeAdvice(adviceJson);
		}

		#endregion
	}
}
