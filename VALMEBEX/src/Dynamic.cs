/*
 * Keeps named values on each instance in a dictionary that is created lazily, and takes one
 * per-instance lock around every access. The property getter and SetDynamicValue create the
 * dictionary on first use; GetDynamicValue and UnsetDynamicValue leave it null and answer null or
 * false.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	/// <summary>
	/// Base of the classes that carry values a caller attaches by name.
	/// </summary>
	public abstract class Dynamic : Serializable
	{
		private Dictionary<string, object> _DynamicProperties;
		private object _DynamicPropertiesLock = new object();

		/// <summary>
		/// The getter hands out the live dictionary, so changes a caller makes to it later happen
		/// outside the lock.
		/// </summary>
		public Dictionary<string, object> DynamicProperties
		{
			get
			{
				lock (_DynamicPropertiesLock)
				{
					if (_DynamicProperties == null)
					{
						_DynamicProperties = new Dictionary<string, object>();
					}
					return _DynamicProperties;
				}
			}
			set
			{
				lock (_DynamicPropertiesLock)
				{
					_DynamicProperties = value;
				}
			}
		}

		public object GetDynamicValue(string key)
		{
			lock (_DynamicPropertiesLock)
			{
				object value;
				// A missing key and a key stored with a null value both give null.
				if (_DynamicProperties != null && _DynamicProperties.TryGetValue(key, out value))
				{
					return value;
				}
				return null;
			}
		}

		public void SetDynamicValue(string key, object value)
		{
			lock (_DynamicPropertiesLock)
			{
				if (_DynamicProperties == null)
				{
					_DynamicProperties = new Dictionary<string, object>();
				}
				_DynamicProperties[key] = value;
			}
		}

		public bool UnsetDynamicValue(string key)
		{
			lock (_DynamicPropertiesLock)
			{
				return _DynamicProperties != null && _DynamicProperties.Remove(key);
			}
		}
	}
}
