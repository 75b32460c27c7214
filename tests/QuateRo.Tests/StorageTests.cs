/*
 * Tests the storage configuration kept in the registry and the run-time storage manager. Each
 * instance uses its own registry key under the current user and its own temporary folder, and
 * Dispose removes both. The configuration tests save and reload settings, load an empty key, and
 * expect Validate and Save to refuse malformed drives and paths. The run-time test checks product
 * lookup, stored sizes and the choice of install location.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using QuateRo.Storage;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class StorageTests : IDisposable
	{
		private readonly string keyPath = @"Software\QuateRoTests\" + Guid.NewGuid().ToString("N");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public StorageTests()
		{
			MonoDispatcherFix.Ensure();
		}

		public void Dispose()
		{
			// Passing false means no exception when the key was never created, as in the run-time
			// storage test.
			Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void ConfigurationRoundTripsThroughTheRegistry()
		{
			var config = new Configuration();
			config.StoragePaths.Add(@"D:\Games");
			config.StoragePaths.Add(@"C:\QuateRo\Games");
			config.Volumes.Add(new VolumeSetup('C') { FreeSpaceLimit = 5L * 1024 * 1024 * 1024 * 1024 });
			config.Volumes.Add(new VolumeSetup("D:"));

			using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
				config.Save(key);
			Configuration loaded;
			using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
				loaded = Configuration.Load(key);

			Assert.Equal(new[] { @"D:\Games", @"C:\QuateRo\Games" }, loaded.StoragePaths);
			// A volume set up from the letter 'C' comes back named C:\ while one given as "D:"
			// keeps that name.
			Assert.Equal(new[] { @"C:\", "D:" }, loaded.Volumes.Select(v => v.Name));
			Assert.Equal(5L * 1024 * 1024 * 1024 * 1024, loaded.Volumes[0].FreeSpaceLimit);
			Assert.Null(loaded.Volumes[1].FreeSpaceLimit);
		}

		[Fact]
		public void StorageKeyWithoutLocationsOrVolumesLoadsEmpty()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
			{
				key.SetValue("ForbidPerUserLocation", 0);
				var loaded = Configuration.Load(key);
				Assert.Empty(loaded.StoragePaths);
				Assert.Empty(loaded.Volumes);
			}
		}

		[Fact]
		public void ValidateRefusesMalformedDrivesAndPaths()
		{
			foreach (var name in new[] { "CD", "C:/", "1:", "" })
			{
				var config = new Configuration();
				config.Volumes.Add(new VolumeSetup(name));
				Assert.Throws<ConfigurationException>(() => config.Validate());
			}
			var badPath = new Configuration();
			badPath.StoragePaths.Add("C:\\Ga\0mes");
			Assert.Throws<ConfigurationException>(() => badPath.Validate());

			var saved = new Configuration();
			saved.Volumes.Add(new VolumeSetup("1"));
			using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
				Assert.Throws<ConfigurationException>(() => saved.Save(key));
		}

		/// <summary>
		/// Lays out each product id as an id.beam file of 10 bytes beside a zero-padded five-digit
		/// folder holding bin\game.exe of 1000 bytes; for example, 12 gives 12.beam and
		/// 00012\bin\game.exe.
		/// </summary>
		private string MakeFolder(string name, params int[] productIds)
		{
			var path = Path.Combine(folder, name);
			Directory.CreateDirectory(path);
			foreach (var id in productIds)
			{
				File.WriteAllBytes(Path.Combine(path, id + ".beam"), new byte[10]);
				var data = Path.Combine(path, string.Format("{0:00000}", id), "bin");
				Directory.CreateDirectory(data);
				File.WriteAllBytes(Path.Combine(data, "game.exe"), new byte[1000]);
			}
			return path;
		}

		[Fact]
		public void RunTimeStorageKnowsProductsAndPicksWhereToInstall()
		{
			var manager = new StorageManager();
			var full = StoreFixtures.AddVolume(manager, "X");
			var roomy = StoreFixtures.AddVolume(manager, "Y");
			var freeBefore = manager.FreeStorageSpace;
			full.FreeSpaceLimit = long.MaxValue / 2;
			Assert.True(manager.FreeStorageSpace < freeBefore);

			var first = full.GetOrCreateStorageLocation(MakeFolder("first", 12));
			var second = roomy.GetOrCreateStorageLocation(MakeFolder("second", 12, 40));
			var third = roomy.GetOrCreateStorageLocation(MakeFolder("third"));
			first.PreferenceRank = 0;
			second.PreferenceRank = 1;
			third.PreferenceRank = 2;

			Assert.Equal(new[] { new ProductID(12), new ProductID(40) }, second.Products.OrderBy(p => p.Value));
			// Two products of 1000 bytes give 2000, and the first folder's one product brings the
			// manager to 3000, so the 10-byte .beam files are left out of the sizes.
			Assert.Equal(2000, second.StoredDataSize);
			Assert.Equal(3000, manager.StoredDataSize);
			Assert.Equal(new[] { first, second }.OrderBy(l => l.Path), manager.GetProductLocations(new ProductID(12)).OrderBy(l => l.Path));
			Assert.Empty(manager.GetProductLocations(new ProductID(99)));

			// Rank 0 wins when no space is needed, even on the volume whose limit leaves no room.
			// Needing 1000 bytes skips it for rank 1. Rank 1 becomes 3, so rank 2 wins next, and
			// no location can hold long.MaxValue.
			Assert.Same(first, manager.GetDefaultInstallLocation(0));
			Assert.Same(second, manager.GetDefaultInstallLocation(1000));
			second.PreferenceRank = 3;
			Assert.Same(third, manager.GetDefaultInstallLocation(1000));
			Assert.Null(manager.GetDefaultInstallLocation(long.MaxValue));
		}
	}
}
