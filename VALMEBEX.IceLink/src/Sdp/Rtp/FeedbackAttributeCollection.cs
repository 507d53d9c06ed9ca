/*
 * Stores feedback attributes keyed by payload type, type and subtype, so each combination is held
 * at most once; add, remove and lookup all rebuild the same string key from those three values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink.Sdp.Rtcp;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
	internal class FeedbackAttributeCollection
	{
		private Dictionary<string, FeedbackAttribute> _Attributes = new Dictionary<string, FeedbackAttribute>();

		public FeedbackAttributeCollection()
		{
		}

		public bool AddAttribute(FeedbackAttribute attribute)
		{
			var key = CalculateFeedbackAttributeKey(attribute.PayloadType, attribute.Type, attribute.SubType);
			// A duplicate key is rejected and the attribute already stored is kept, so the first
			// one added wins.
			if(!_Attributes.ContainsKey(key))
			{
				_Attributes.Add(key, attribute);
				return true;
			}

			return false;
		}

		public bool Remove(FeedbackAttribute attribute)
		{
			var key = CalculateFeedbackAttributeKey(attribute.PayloadType, attribute.Type, attribute.SubType);
			return _Attributes.Remove(key);
		}

		public void Clear()
		{
			_Attributes.Clear();
		}

		public FeedbackAttribute[] ToArray()
		{
			var atts = new List<FeedbackAttribute>();
			// The order follows dictionary enumeration, which is not necessarily insertion order.
			foreach(var att in _Attributes.Values)
			{
				atts.Add(att);
			}
			return atts.ToArray();
		}

		public bool TryGetFeedbackAttribute(int payloadType, string feedbackAttributeType, string subType, out FeedbackAttribute feedbackAttribute)
		{
			FeedbackAttribute feedbackAttributeVal = null;
			var key = CalculateFeedbackAttributeKey(payloadType, feedbackAttributeType, subType);
			if(_Attributes.TryGetValue(key, out feedbackAttributeVal))
			{
				feedbackAttribute = feedbackAttributeVal;
				return true;
			}

			feedbackAttribute = null;
			return false;
		}

		private string CalculateFeedbackAttributeKey(int payloadType, string feedbackAttributeType, string subType)
		{
			// Null and empty type or subtype both become "null", so they share a key; for example,
			// type "nack" with no subtype and payload type 96 gives "nack&null&96".
			var type = string.IsNullOrEmpty(feedbackAttributeType) ? "null" : feedbackAttributeType;
			var sub = string.IsNullOrEmpty(subType) ? "null" : subType;
			var pt = payloadType.ToString();
			return type + "&" + sub + "&" + pt;
		}
	}
}
