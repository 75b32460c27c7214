using System;

namespace QuateRo
{
	/// <summary>
	/// Names the value of a <see cref="ConfigCache"/> that was set or removed.
	/// </summary>
	public class ConfigValueChangedEventArgs : EventArgs
	{
		public string Group { get; private set; }

		public string Key { get; private set; }

		public ConfigValueChangedEventArgs(string group, string key)
		{
			Group = group;
			Key = key;
		}
	}
}
