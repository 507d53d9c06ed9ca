/*
 * Holds name/value pairs in insertion order and looks names up without regard to case. The string
 * indexer reads or overwrites the first pair whose name matches, and appends a pair when none
 * does. The int indexer and AllKeys read by position.
 */
using System;
using System.Collections.Generic;
using Windows.Storage;

namespace VALMEBEX
{
    public class NameValueCollection : List<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Hides the list's own indexer, so reading by position yields only the value. This indexer
        /// has no setter.
        /// </summary>
        public new string this[int index]
        {
            get
            {
                return base[index].Value;
            }
        }

        public string this[string name]
        {
            get
            {
                List<KeyValuePair<string, string>> list = this;
                for (int i = 0; i < this.Count; i++)
                {
                    // Both names are lowered before comparing, so "Host" matches "HOST". The first
                    // match wins, and null is returned when nothing matches.
                    if (list[i].Key.ToLower() == name.ToLower())
                    {
                        return list[i].Value;
                    }
                }

                return null;
            }
            set
            {
                List<KeyValuePair<string, string>> list = this;
                for (int i = 0; i < this.Count; i++)
                {
                    if (list[i].Key.ToLower() == name.ToLower())
                    {
                        // The new pair keeps its position but stores the caller's spelling, so
                        // setting "HOST" over "Host" also changes the stored key.
                        list[i] = new KeyValuePair<string, string>(name, value);
                        return;
                    }
                }

                list.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public string[] AllKeys
        {
            get
            {
                List<KeyValuePair<string, string>> list = this;
                List<string> keys = new List<string>();
                for (int i = 0; i < this.Count; i++)
                {
                    // Keys keep their stored casing, and a name added twice through Add appears
                    // twice.
                    keys.Add(list[i].Key);
                }
                return keys.ToArray();
            }
        }

        public NameValueCollection() : base()
        {
        }

        public NameValueCollection(int capacity) : base(capacity)
        {
        }

        public NameValueCollection(NameValueCollection collection) : base(collection)
        {
        }
    }
}
