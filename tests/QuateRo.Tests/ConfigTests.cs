/*
 * Round-trips settings through ConfigCache and ConfigSaver in a temporary folder unique to each
 * instance. Values set while a saver is attached reach disk only on Detach(flush: true). Loading
 * rejects a missing file or one that is not XML, and removing a group value raises the cache's
 * GroupValueChanged event.
 */
using System;
using System.IO;
using Xunit;

namespace QuateRo.Tests
{
	public class ConfigTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own GUID-named folder
		/// and never shares a settings file with another test.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Only some tests leave the folder behind (the saver writes into it,
			// UnreadableFileFailsToLoad creates it), so Dispose checks before deleting.
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void ValuesSetWhileAttachedComeBackAfterFlush()
		{
			var path = Path.Combine(folder, "Settings.dat");
			var cache = new ConfigCache();
			var saver = new ConfigSaver(cache, path, "GlobalConfig");
			saver.Attach();
			cache.SetValue("System", "SendSystemInfo", false);
			cache.GetOrCreateGroup("SalesIveSeen").SetValue("17", string.Empty);
			saver.Detach(flush: true);

			var loaded = ConfigCache.Load(path);
			Assert.False(loaded.GetValueOrDefault("System", "SendSystemInfo", true));
			Assert.True(loaded.GetOrCreateGroup("SalesIveSeen").HasValue("17"));
			// A key that was never set comes back as the default passed in, here true.
			Assert.True(loaded.GetValueOrDefault("Interface", "CloseToNotificationArea", true));
		}

		[Fact]
		public void DetachWithoutFlushWritesNothing()
		{
			var path = Path.Combine(folder, "Settings.dat");
			var cache = new ConfigCache();
			var saver = new ConfigSaver(cache, path, "GlobalConfig");
			saver.Attach();
			cache.SetValue("System", "SendSystemInfo", false);
			saver.Detach(flush: false);

			// Detaching with flush: false leaves no file at the path at all, not even an empty
			// one.
			Assert.False(File.Exists(path));
		}

		[Fact]
		public void MissingFileThrowsFileNotFound()
		{
			Assert.Throws<FileNotFoundException>(() => ConfigCache.Load(Path.Combine(folder, "none.dat")));
		}

		[Fact]
		public void UnreadableFileFailsToLoad()
		{
			Directory.CreateDirectory(folder);
			var path = Path.Combine(folder, "Settings.dat");
			File.WriteAllText(path, "not xml at all");

			var ex = Record.Exception(() => ConfigCache.Load(path));
			Assert.NotNull(ex);
			// Any exception passes except FileNotFoundException, which the previous test reserves
			// for a missing path.
			Assert.IsNotType<FileNotFoundException>(ex);
		}

		[Fact]
		public void RemovedGroupValueIsGoneAndRaisesChange()
		{
			var cache = new ConfigCache();
			var group = cache.GetOrCreateGroup("SalesIveSeen");
			group.SetValue("5", string.Empty);
			bool changed = false;
			cache.GroupValueChanged += (s, e) => changed = true;

			group.RemoveValue("5");
			Assert.True(changed);
			Assert.False(group.HasValue("5"));
			// Once its only value is removed, enumerating the group yields nothing.
			Assert.Empty(group);
		}
	}
}
