/*
 * Stores one named group of string key/value pairs for a ConfigCache and reports changes to it.
 * SetValue and RemoveValue update the shared Values dictionary, then pass the group name and key
 * to the owner's OnGroupValueChanged. Lookups and enumeration read that dictionary directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace QuateRo
{
	/// <summary>
	/// One named group of a <see cref="ConfigCache"/>. Changes are announced through the owning
	/// cache. The group must not be changed while it is being enumerated.
	/// </summary>
	public class OptionGroup : IEnumerable<KeyValuePair<string, string>>
	{
		private readonly ConfigCache owner;

		/// <summary>
		/// Writes made straight to this dictionary raise no change notice.
		/// </summary>
		internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

		internal OptionGroup(ConfigCache owner, string name)
		{
			this.owner = owner;
			Name = name;
		}

		public string Name { get; private set; }

		public bool HasValue(string key)
		{
			return Values.ContainsKey(key);
		}

		internal bool TryGetValue(string key, out string value)
		{
			return Values.TryGetValue(key, out value);
		}

		public void SetValue(string key, string value)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			if (value == null)
				throw new ArgumentNullException("value");
			string oldValue;
			// Setting the value a key already holds returns before any notice is raised.
			if (Values.TryGetValue(key, out oldValue) && oldValue == value)
				return;
			Values[key] = value;
			owner.OnGroupValueChanged(new ConfigValueChangedEventArgs(Name, key));
		}

		public bool RemoveValue(string key)
		{
			// Removing an absent key announces nothing.
			if (!Values.Remove(key))
				return false;
			owner.OnGroupValueChanged(new ConfigValueChangedEventArgs(Name, key));
			return true;
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
