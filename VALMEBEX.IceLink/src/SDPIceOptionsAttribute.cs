/*
 * Holds a list of ICE option tags and converts between the array and a single space-separated
 * string.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPIceOptionsAttribute : SDPAttribute {
        private SDPIceOptionsAttribute() {
        }

        public SDPIceOptionsAttribute(String[] tags) {
            if (tags == null) {
                throw new Exception("tags cannot be null.");
            }

            Tags = tags;
        }

        public String[] Tags {
            get;
            private set;
        }

        /// <summary>
        /// Splits on each single space, so "a b" gives two tags. The private constructor lets Tags
        /// be set directly, bypassing the null check.
        /// </summary>
        public new static SDPIceOptionsAttribute FromValue(String value) {
            return new SDPIceOptionsAttribute {
                Tags = value.Split(new [] { ' ' })
            };
        }

        internal override String GetValue() {
            return String.Join(" ", Tags);
        }
	}
}
