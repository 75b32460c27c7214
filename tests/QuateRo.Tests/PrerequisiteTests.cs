/*
 * Parses a Prerequisite from its XML element and runs its install checks against a registry key
 * under HKEY_CURRENT_USER that is unique to the instance. Downloads go into a temporary folder and
 * keep the file only when its MD5 matches the Checksum element. The constructor creates the
 * folder, and Dispose removes both the folder and the key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class PrerequisiteTests : IDisposable
	{
		/// <summary>
		/// A unique key and folder per instance keep tests from seeing each other's registry values
		/// or files.
		/// </summary>
		private readonly string keyPath = @"Software\QuateRoTests\" + Guid.NewGuid().ToString("N");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public PrerequisiteTests()
		{
			MonoDispatcherFix.Ensure();
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			// Passing false lets Dispose succeed when a test never created the key.
			Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
			Directory.Delete(folder, true);
		}

		private static string Md5Hex(string body)
		{
			// Lower-case hex of the MD5 of the UTF-8 bytes, the form Checksum is parsed from;
			// "00ff", for example, becomes bytes 0 and 255.
			return string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(body)).Select(b => b.ToString("x2")));
		}

		private Prerequisite Parse(string url, string checksum, string checks)
		{
			// Only Url, Checksum and InstallChecks vary; with Flags 1 the parsed prerequisite
			// reports RequiresReboot.
			return Prerequisite.Parse(XElement.Parse(
				"<Prerequisite id=\"3\"><Name>Runtime 2.0</Name><Url>" + url + "</Url><Checksum>" + checksum + "</Checksum>" +
				"<CommandLine>/quiet</CommandLine><Flags>1</Flags><InstallChecks>" + checks + "</InstallChecks></Prerequisite>"));
		}

		[Fact]
		public void ParsedPrerequisiteChecksTheRegistry()
		{
			var full = @"HKEY_CURRENT_USER\" + keyPath;
			// An unknown check element does not stop parsing. The steps below show that either
			// remaining check passing on its own makes the prerequisite count as installed.
			var prerequisite = Parse("http://127.0.0.1/files/runtime.exe", "00ff", 
				"<Unknown/><RegKey key=\"" + full + "\\Installed\"/>" +
				"<RegKeyVersionValue key=\"" + full + "\" value=\"Version\" min_ver=\"2.1\"/>");

			Assert.Equal(PrerequisiteID.Parse("3"), prerequisite.ID);
			Assert.Equal("Runtime 2.0", prerequisite.Name);
			Assert.Equal("/quiet", prerequisite.CommandLine);
			Assert.True(prerequisite.RequiresReboot);
			Assert.Equal(new byte[] { 0, 255 }, prerequisite.DownloadChecksum);
			Assert.False(prerequisite.CheckIsInstalled());

			// 2.0.5 is below min_ver 2.1, so the check still fails.
			using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
				key.SetValue("Version", "2.0.5");
			Assert.False(prerequisite.CheckIsInstalled());
			// 2.10 meets min_ver 2.1, so the version check passes even though the Installed subkey
			// does not exist.
			using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
				key.SetValue("Version", "2.10");
			Assert.True(prerequisite.CheckIsInstalled());

			// With the version value gone, the RegKey check on the Installed subkey is what makes
			// it true.
			Registry.CurrentUser.DeleteSubKeyTree(keyPath);
			Registry.CurrentUser.CreateSubKey(keyPath + @"\Installed").Close();
			Assert.True(prerequisite.CheckIsInstalled());
		}

		[Fact]
		public void DownloadKeepsOnlyAnInstallerWhoseChecksumMatches()
		{
			const string installer = "MZ installer bytes";
			int lateAsked = 0;
			// Paths ending in late.exe get 404 on their first request only; every other request,
			// and every later late.exe request, gets the installer text with 200.
			using (var server = new LocalHttpServer((n, r) => r.EndsWith("late.exe") && ++lateAsked == 1 ? Tuple.Create(404, "") : Tuple.Create(200, installer)))
			{
				var good = Parse(new Uri(server.BaseUri, "files/good.exe").ToString(), Md5Hex(installer), "");
				good.InitDownloadPath(folder);
				// InitDownloadPath checks any earlier download in the background; Download waits
				// for it here, since on this system that check could delete a file being written.
				Pump.Until(() => false, 500);
				good.Download();
				Assert.True(Pump.Until(() => good.IsInstallerDownloaded));
				Assert.Equal(installer, File.ReadAllText(good.GetFilePath()));
				// DownloadSize equals the length of the served body, 18 characters.
				Assert.Equal(installer.Length, good.DownloadSize);

				var bad = Parse(new Uri(server.BaseUri, "files/bad.exe").ToString(), Md5Hex("something else"), "");
				bad.InitDownloadPath(folder);
				Pump.Until(() => false, 500);
				long maxBytes = 0;
				// Keeps the largest BytesDownloaded seen, so the wait below can tell a download
				// that ran and was reset to 0 from one that never started.
				bad.PropertyChanged += (s, e) => { if (e.PropertyName == "BytesDownloaded") maxBytes = Math.Max(maxBytes, bad.BytesDownloaded); };
				bad.Download();
				// The bytes did arrive but failed the MD5 check, so progress returns to 0 and no
				// file is kept.
				Assert.True(Pump.Until(() => maxBytes > 0 && bad.BytesDownloaded == 0));
				Assert.False(bad.IsInstallerDownloaded);
				Assert.False(File.Exists(bad.GetFilePath()));

				// A download the server refused can be asked for again.
				var late = Parse(new Uri(server.BaseUri, "files/late.exe").ToString(), Md5Hex(installer), "");
				late.InitDownloadPath(folder);
				Pump.Until(() => false, 500);
				late.Download();
				// The refused first attempt ends with IsDownloading false and nothing kept, so the
				// same prerequisite can call Download again.
				Assert.True(Pump.Until(() => !late.IsDownloading));
				Assert.False(late.IsInstallerDownloaded);
				late.Download();
				Assert.True(Pump.Until(() => late.IsInstallerDownloaded));
			}
		}
	}
}
