using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A class representing a subscription for a channel.
    /// </summary>
	[Serializable]
	public class Subscription : Dynamic
	{
		private string _Channel;
        private string _Tag;
		
		// constructors /////////////////////////////////////////////////

        /// <summary>
        /// Initializes a new instance of the <see cref="Subscription"/> class.
        /// </summary>
        /// <param name="channel">A <see cref="string"/> channel to subscribe to.</param>
		public Subscription(string channel)
		{
			Channel = channel;
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="Subscription"/> class.
        /// </summary>
        /// <param name="channel">A <see cref="string"/> channel to subscribe to.</param>
        /// <param name="tag">A <see cref="string"/> tag containing additional information.</param>
        public Subscription(string channel, string tag)
		{
			Channel = channel;
			Tag = tag;
		}
		
		// public properties ////////////////////////////////////////////
		
		/// <summary>
		/// Gets or sets a <see cref="string"/> channel to subscribe to.
		/// </summary>
		public string Channel
		{
			get { return _Channel; }
			set
			{
                // Both constructors go through this setter, so a null channel makes construction
                // throw.
                if (value == null)
                {
                    throw new Exception("channel cannot be null.");
                }
				
				_Channel = value;
				// The flag is set on every assignment, including during construction and when the
				// value is unchanged.
				IsDirty = true;
			}
		}

        /// <summary>
        /// Gets or sets a <see cref="string"/> containing additional information about the subscription.
        /// </summary>
        public string Tag
        {
            // A null tag always reads back as empty, so a subscription without a tag equals and
            // hashes the same as one whose tag is "".
            get { return _Tag ?? string.Empty; }
            set 
            {
                _Tag = value ?? string.Empty;
                IsDirty = true;
            }
        }
		
		// public methods ///////////////////////////////////////////////
		
		/// <summary>
		/// Duplicates this subscription into a new instance.
		/// </summary>
		/// <returns>A <see cref="Subscription"/>.</returns>
		public Subscription Duplicate()
		{
            // The copy gets its own dirty flag set by its constructors rather than inheriting this
            // instance's state.
            return new Subscription(Channel, Tag);
		}
		
		/// <summary>
		/// Serializes this subscription into a JSON (JavaScript Object Notation) string.
		/// </summary>
		/// <returns>A <see cref="string"/> containing JSON.</returns>
		public string ToJson()
		{
			return ToJson(this);
		}
		
		/// <summary>
		/// Serializes a <see cref="Subscription"/> into a JSON (JavaScript Object Notation) string.
		/// </summary>
		/// <param name="subscription">The subscription to serialize.</param>
		/// <returns>A <see cref="string"/>.</returns>
		public static string ToJson(Subscription subscription)
		{
			return Serializer.SerializeSubscription(subscription);
		}
		
		/// <summary>
		/// Deserializes a JSON (JavaScript Object Notation) <see cref="string"/> into a new instance of a <see cref="Subscription"/> object.
		/// </summary>
		/// <param name="subscriptionJson">The JSON to deserialize.</param>
		/// <returns>A <see cref="Subscription"/>.</returns>
		public static Subscription FromJson(string subscriptionJson)
		{
			return Serializer.DeserializeSubscription(subscriptionJson);
		}
		
		/// <summary>
		/// Serializes the specified subscriptions to their JSON (JavaScript Object Notation) representations.
		/// </summary>
		/// <param name="subscriptions">The subscriptions to serialize.</param>
		/// <returns>A <see cref="string"/>.</returns>
		public static string ToJsonMultiple(Subscription[] subscriptions)
		{
			return Serializer.SerializeSubscriptionArray(subscriptions);
		}
		
		/// <summary>
		/// Deserializes one or more JSON (JavaScript Object Notation) strings into an array of <see cref="Subscription"/> obejects.
		/// </summary>
		/// <param name="subscriptionsJson">The JSON to deserialize.</param>
		/// <returns>An array of <see cref="Subscription"/> objects.</returns>
		public static Subscription[] FromJsonMultiple(string subscriptionsJson)
		{
			return Serializer.DeserializeSubscriptionArray(subscriptionsJson);
		}
        /// <summary>
        /// Gets a hash code for the current subscription.
        /// </summary>
        /// <returns>A <see cref="int"/> containing the hash code.</returns>
        public override int GetHashCode()
        {
            int hash = 17;
            // Channel is never null, because its setter rejects null, so this call cannot throw;
            // the result is 17 * 23 + channel hash, then * 23 + tag hash when there is a tag,
            // wrapping on overflow in the default unchecked context.
            hash = hash * 23 + Channel.GetHashCode();
            if (Tag != null)
            {
                hash = hash * 23 + Tag.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Checks the current instance of the <see cref="Subscription"/> class against an <see cref="object"/> to see if they are equal.
        /// </summary>
        /// <param name="obj">The object to test.</param>
        /// <returns>True if the subscription has the same channel and tag; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // A null or non-Subscription argument becomes null here, and since this instance is
            // non-null the overloaded operator then returns false.
            Subscription sub = obj as Subscription;
            return sub == this;
        }

        /// <summary>
        /// Checks two subscriptions to see if they are equal.
        /// </summary>
        /// <param name="obj1">The first subscription to test.</param>
        /// <param name="obj2">The second subscription to test.</param>
        /// <returns>True if the subscriptions are equal; otherwise, false.</returns>
        public static bool operator ==(Subscription obj1, Subscription obj2)
        {
            if (object.ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            // Each operand is cast to object so this test is a reference check; comparing them as
            // Subscription would call this operator again and recurse without end.
            if (((object)obj1 == null) && ((object)obj2 == null))
            {
                return true;
            }

            if (((object)obj1 == null) || ((object)obj2 == null))
            {
                return false;
            }

            if ((obj1.Tag == null) || (obj2.Tag == null))
            {
                return obj1.Channel.Equals(obj2.Channel) && (obj1.Tag == null) && (obj2.Tag == null);
            }
            else
            {
                // Channel and tag are compared with ordinal, case-sensitive string equality, so
                // "News" and "news" are different subscriptions.
                return obj1.Channel.Equals(obj2.Channel) && obj1.Tag.Equals(obj2.Tag);
            }
        }

        /// <summary>
        /// Checks two subscriptions to see if they are not equal.
        /// </summary>
        /// <param name="obj1">The first subscription to test.</param>
        /// <param name="obj2">The second subscription to test.</param>
        /// <returns>True if the subscriptions are not equal; otherwise, false.</returns>
        public static bool operator !=(Subscription obj1, Subscription obj2)
        {
            // Defined as the negation of == so the two operators can never disagree.
            return !(obj1 == obj2);
        }
	}
}
