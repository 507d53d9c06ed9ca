using System;
using VALMEBEX;

namespace VALMEBEX.WebSync {
    /// <summary>
    /// Represents a record of data, including key and value.
    /// </summary>
    [Serializable]
    public class Record : Dynamic {
        string _Key;
        bool _Priv;
        string _ValueJson;

        Record() {
            // Runs before every public constructor sets its fields, so the value passed to a
            // constructor is always validated.
            this.Validate = true;
        }

        /// <summary>
        /// Creates an instance of the Record class.
        /// </summary>
        /// <param name="key">The key to use for this record. It cannot be null.</param>
        public Record(string key)
            : this(key, null) {
        }


        /// <summary>
        /// Creates an instance of the Record class.
        /// </summary>
        /// <param name="key">The key to use for the record. It cannot be null.</param>
        /// <param name="valueJson">The value json to use for the record.</param>
        public Record(string key, string valueJson)
            : this(key, valueJson, false) {
        }

        /// <summary>
        /// Creates an instance of the Record class.
        /// </summary>
        /// <param name="key">The key to use for the record. It cannot be null.</param>
        /// <param name="valueJson">The value json to use for the record.</param>
        /// <param name="priv">Whether the record is private.</param>
        public Record(string key, string valueJson, bool priv)
            : this() {
            // The key is assigned first, so a null key throws before the value is validated.
            this.Key = key;
            this.ValueJson = valueJson;
            this.Private = priv;
        }

        internal bool Validate { get; set; }

        /// <summary>
        /// Gets or sets the key that this record is represented by.
        /// </summary>
        public string Key {
            get { return _Key; }
            set {
                // A null key is rejected here, so a key set through this property is never null.
                if (value == null) throw new Exception("key cannot be null.");
                _Key = value;
                // Every assignment marks the record dirty, even when the new value matches the old
                // one.
                this.IsDirty = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this Record is private.
        /// </summary>
        public bool Private {
            get { return _Priv; }
            set {
                _Priv = value;
                this.IsDirty = true;
            }
        }

        /// <summary>
        /// Gets or sets a string containing the JSON value of this record.
        /// </summary>
        public string ValueJson {
            get { return _ValueJson; }
            set {
                // A null value is allowed and skips the JSON check. When Validate is false, any
                // string is accepted.
                if (Validate && value != null) {
                    if (!Serializer.IsValidJson(value)) throw new Exception("value is not valid JSON.");
                }
                _ValueJson = value;
                this.IsDirty = true;
            }
        }

        /// <summary>
        /// Returns a new record that copies all the properties of this record.
        /// </summary>
        /// <returns>The new record.</returns>
        public Record Duplicate() {
            // The copy is already dirty here, because each setter it passes through sets IsDirty.
            Record rec = new Record(this.Key);
            // Turns validation off so the copied value is stored without being parsed again, then
            // turns it back on so later edits to the copy are checked.
            rec.Validate = false;
            rec.ValueJson = this.ValueJson;
            rec.Private = this.Private;
            rec.Validate = true;
            return rec;
        }

        /// <summary>
        /// Converts this instance to a JSON string.
        /// </summary>
        /// <returns>A JSON string containing this object.</returns>
        public string ToJson() {
            return ToJson(this);
        }

        /// <summary>
        /// Converts the specified object to a JSON string.
        /// </summary>
        /// <param name="record">The object to convert.</param>
        /// <returns>A JSON string containing the specified object.</returns>
        public static string ToJson(Record record) {
            return Serializer.SerializeRecord(record);
        }

        /// <summary>
        /// Converts the specified JSON string into a Record instance.
        /// </summary>
        /// <param name="recordJson">The JSON string to convert.</param>
        /// <returns>A Record instance.</returns>
        public static Record FromJson(string recordJson) {
            return Serializer.DeserializeRecord(recordJson);
        }

        /// <summary>
        /// Converts the specified array of Record instances into a JSON string.
        /// </summary>
        /// <param name="records">An array of Record instances to convert.</param>
        /// <returns>A JSON string containing the specified array of Record instances.</returns>
        public static string ToJsonMultiple(Record[] records) {
            return Serializer.SerializeRecordArray(records);
        }

        /// <summary>
        /// Converts the specified JSON string into an array of Record instances.
        /// </summary>
        /// <param name="recordsJson">The JSON string to convert.</param>
        /// <returns>An array of Record instances.</returns>
        public static Record[] FromJsonMultiple(string recordsJson) {
            return Serializer.DeserializeRecordArray(recordsJson);
        }

        /// <summary>
        /// Converts this record to a string.
        /// </summary>
        /// <returns>A JSON string.</returns>
        public override string ToString() {
            return this.ToJson();
        }

        /// <summary>
        /// Calculates the hash code for the record.
        /// </summary>
        /// <returns>A calculated hash code based on key and value.</returns>
        public override int GetHashCode() {
            // Uses the same fields as the equality operator, so equal records give equal hashes.
            // For example, a record with no value and Private false gives 17 * 23 + key hash, then
            // * 23 + 0. Changing Key, ValueJson or Private changes the hash.
            int hash = 17;
            if (this.Key != null) hash = hash * 23 + this.Key.GetHashCode();
            if (this.ValueJson != null) hash = hash * 23 + this.ValueJson.GetHashCode();
            hash = hash * 23 + this.Private.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Checks to see if this instance is equal to the specified object.
        /// </summary>
        /// <param name="obj">The object to check.</param>
        /// <returns>A boolean indicating if the objects are equal.</returns>
        public override bool Equals(object obj) {
            Record rec = obj as Record;
            // Anything that is not a Record becomes null here and compares unequal, since this
            // instance is never null.
            return rec == this;
        }
        /// <summary>
        /// Checks to see if the two objects are equal.
        /// </summary>
        /// <param name="obj1">The first object.</param>
        /// <param name="obj2">The second object.</param>
        /// <returns>A boolean indicating if the objects are equal.</returns>
        public static bool operator ==(Record obj1, Record obj2) {
            // Nulls are tested through object casts so that this operator does not call itself.
            if (Object.ReferenceEquals(obj1, obj2)) return true;
            if ((object)obj1 == null && (object)obj2 == null) return true;
            if ((object)obj1 == null) return false;
            if ((object)obj2 == null) return false;

            // Key is compared with Equals and assumed non-null, which the Key setter enforces.
            if (obj1.ValueJson != null && obj2.ValueJson != null) {
                return (obj1.Key.Equals(obj2.Key)
                    && obj1.Private.Equals(obj2.Private)
                    && obj1.ValueJson.Equals(obj2.ValueJson));
            } else {
                // If either value is null, the records match only when both values are null and
                // the key and flag match.
                return (obj1.Key.Equals(obj2.Key)
                    && obj1.Private.Equals(obj2.Private)
                    && obj1.ValueJson == null
                    && obj2.ValueJson == null);
            }
        }
        /// <summary>
        /// Checks to see if the two objects are not equal.
        /// </summary>
        /// <param name="obj1">The first object.</param>
        /// <param name="obj2">The second object.</param>
        /// <returns>A boolean indicating if the objects are not equal.</returns>
        public static bool operator !=(Record obj1, Record obj2) {
            return !(obj1 == obj2);
        }
    }
}
