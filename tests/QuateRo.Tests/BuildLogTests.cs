/*
 * Checks BuildLog.Load and GetEntries on a temporary log file whose four entries are written out
 * of version order. The test asserts that entries come back sorted oldest first and limited to the
 * requested versions, and that each entry keeps its date and text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace QuateRo.Tests
{
	public class BuildLogTests
	{
		[Fact]
		public void EntriesComeOldestFirstWithinTheVersionsAskedFor()
		{
			var path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path,
					"<BuildLog>" +
					"<Entry version=\"1.2.0.0\" date=\"2011-06-01\">Store front.</Entry>" +
					"<Entry version=\"1.0.0.0\" date=\"2011-01-10\">First release.</Entry>" +
					"<Entry version=\"1.3.0.0\" date=\"2011-09-01\">Not released yet.</Entry>" +
					"<Entry version=\"1.1.0.0\" date=\"2011-03-05\">Offline mode.</Entry>" +
					"</BuildLog>");
				var log = BuildLog.Load(path);

				Assert.Equal(new[] { "1.0.0.0", "1.1.0.0", "1.2.0.0" }, log.GetEntries(null, new Version(1, 2, 0, 0)).Select(e => e.Version.ToString()));
				Assert.Equal(new[] { "1.1.0.0", "1.2.0.0" }, log.GetEntries(new Version(1, 1), new Version(1, 2, 5)).Select(e => e.Version.ToString()));
				// With both bounds null, every entry is returned, so the first one is the oldest.
				var first = log.GetEntries(null, null).First();
				Assert.Equal(new DateTime(2011, 1, 10), first.Date);
				Assert.Contains("First release.", first.ToString());
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
