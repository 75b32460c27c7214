using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace QuateRo
{
	/// <summary>
	/// An in-memory store of settings: named groups of key/value pairs, values kept as invariant
	/// text. Every change raises <see cref="GroupValueChanged"/>; a <see cref="ConfigSaver"/>
	/// listens to it to write the cache back to disk.
	/// </summary>
	public class ConfigCache
	{
		private readonly Dictionary<string, OptionGroup> groups = new Dictionary<string, OptionGroup>();

		public ConfigCache()
		{
		}

		public event EventHandler<ConfigValueChangedEventArgs> GroupValueChanged;

		internal void OnGroupValueChanged(ConfigValueChangedEventArgs e)
		{
			var handler = GroupValueChanged;
			if (handler != null)
				handler(this, e);
		}

		public OptionGroup GetOrCreateGroup(string name)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			OptionGroup group;
			if (!groups.TryGetValue(name, out group))
			{
				group = new OptionGroup(this, name);
				groups.Add(name, group);
			}
			return group;
		}

		/// <summary>
		/// Returns the stored value converted to <typeparamref name="T"/>, or the default when the
		/// value is missing or does not convert.
		/// </summary>
		public T GetValueOrDefault<T>(string group, string key, T defaultValue)
		{
			OptionGroup options;
			string text;
			if (!groups.TryGetValue(group, out options) || !options.TryGetValue(key, out text))
				return defaultValue;
			try { return (T)Helpers.CoerceType(text, typeof(T), CultureInfo.InvariantCulture); }
			catch (Exception ex)
			{
				Trace.Warning(Trace.Run, ex, "Config value {0}/{1} is not a {2}.", group, key, typeof(T).Name);
				return defaultValue;
			}
		}

		public void SetValue<T>(string group, string key, T value)
		{
			var text = value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
			GetOrCreateGroup(group).SetValue(key, text);
		}

		#region Persistence
		/// <summary>
		/// Reads a cache written by <see cref="ConfigSaver"/>. Throws FileNotFoundException when the
		/// file is missing; any other exception means the file is unreadable.
		/// </summary>
		public static ConfigCache Load(string path)
		{
			// A missing folder is a missing file too.
			if (!File.Exists(path))
				throw new FileNotFoundException("No config file.", path);
			var cache = new ConfigCache();
			using (var stream = File.OpenRead(path))
			{
				var doc = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null }));
				foreach (var groupElement in doc.Root.Elements("Group"))
				{
					var group = cache.GetOrCreateGroup((string)groupElement.Attribute("name"));
					foreach (var valueElement in groupElement.Elements("Value"))
						group.Values[(string)valueElement.Attribute("key")] = valueElement.Value;
				}
			}
			return cache;
		}

		internal XDocument ToXml(string rootElementName)
		{
			var root = new XElement(rootElementName);
			foreach (var group in groups.Values)
			{
				var groupElement = new XElement("Group", new XAttribute("name", group.Name));
				foreach (var kvp in group)
					groupElement.Add(new XElement("Value", new XAttribute("key", kvp.Key), kvp.Value));
				root.Add(groupElement);
			}
			return new XDocument(root);
		}
		#endregion
	}
}
