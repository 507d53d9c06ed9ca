namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A message exchanged during the offer/answer process of connection establishment.
	/// </summary>
	public class OfferAnswer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public OfferAnswer()
		{
		}

		/// <summary>
		/// Get or set the SDP message.
		/// </summary>
		public string SdpMessage
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the tie-breaker, which is used only in rare glare conditions.
		/// </summary>
		public string TieBreaker
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set whether the message is an offer or answer.
		/// </summary>
		public bool IsOffer
		{
			get;
			set;
		}

		/// <summary>
		/// Convert the offer/answer to JSON.
		/// </summary>
		/// <returns>The JSON.</returns>
		public string ToJson()
		{
			// Delegates to the static overload so instance and static conversion share one
			// serializer path.
			return ToJson(this);
		}

		/// <summary>
		/// Convert an offer/answer to JSON.
		/// </summary>
		/// <param name="offerAnswer">The offer/answer to convert.</param>
		/// <returns>The JSON.</returns>
		public static string ToJson(OfferAnswer offerAnswer)
		{
			// All JSON formatting lives in Serializer; this class only holds the three fields that
			// travel.
			return Serializer.SerializeOfferAnswer(offerAnswer);
		}

		/// <summary>
		/// Convert JSON to an offer/answer.
		/// </summary>
		/// <param name="offerAnswerJson">The offer/answer JSON.</param>
		/// <returns>The offer/answer.</returns>
		public static OfferAnswer FromJson(string offerAnswerJson)
		{
			// The result is whatever Serializer builds; no field is checked here after parsing.
			return Serializer.DeserializeOfferAnswer(offerAnswerJson);
		}
	}
}
