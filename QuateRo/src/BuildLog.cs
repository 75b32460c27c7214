using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace QuateRo
{
	/// <summary>
	/// The program's release notes: one entry per released version, read from <c>BuildLog.xml</c>
	/// beside the entry assembly:
	/// <c>&lt;BuildLog&gt;&lt;Entry version="1.2.0.0" date="2011-05-01"&gt;text&lt;/Entry&gt;…&lt;/BuildLog&gt;</c>.
	/// </summary>
	public class BuildLog
	{
		public const string FileName = "BuildLog.xml";

		private readonly List<Entry> entries;

		private BuildLog(IEnumerable<Entry> entries)
		{
			this.entries = entries.OrderBy(e => e.Version).ToList();
		}

		/// <summary>
		/// Loads the log shipped with the program; throws when it is missing or unreadable.
		/// </summary>
		public static BuildLog Load()
		{
			return Load(Path.Combine(Path.GetDirectoryName(Helpers.GetEntryAssemblyPath()), FileName));
		}

		internal static BuildLog Load(string path)
		{
			using (var reader = XmlReader.Create(path, new XmlReaderSettings { XmlResolver = null }))
			{
				var doc = XDocument.Load(reader);
				return new BuildLog(from e in doc.Root.Elements("Entry")
				                    select new Entry(
				                        Version.Parse((string)e.Attribute("version")),
				                        DateTime.ParseExact((string)e.Attribute("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
				                        e.Value.Trim()));
			}
		}

		/// <summary>
		/// The entries from <paramref name="from"/> up to <paramref name="to"/>, both included,
		/// oldest first; a null bound leaves that end open.
		/// </summary>
		public IEnumerable<Entry> GetEntries(Version from, Version to)
		{
			return entries.Where(e => (from == null || e.Version >= from) && (to == null || e.Version <= to));
		}

		/// <summary>
		/// What changed in one released version.
		/// </summary>
		public class Entry
		{
			public Version Version { get; private set; }

			public DateTime Date { get; private set; }

			public string Text { get; private set; }

			public Entry(Version version, DateTime date, string text)
			{
				Version = version;
				Date = date;
				Text = text;
			}

			public override string ToString()
			{
				return string.Format(CultureInfo.CurrentCulture, "{0} ({1:d}){2}{3}", Version, Date, Environment.NewLine, Text);
			}
		}
	}
}
