/*
 * Tests the application updater with zip packages built in a per-test folder. An update check goes
 * through a local server set as the default web proxy. That server returns the package as
 * application/update to the first updater and an HTML page to the second. Only the first must
 * report an update, carrying the newest build log entry's version and notes. Package verification
 * and argument checks are tested directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;

namespace QuateRo.Tests
{
	[Collection("Default web proxy")]
	public class UpdaterTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));
		private readonly IWebProxy defaultProxy = WebRequest.DefaultWebProxy;

		public UpdaterTests()
		{
			MonoDispatcherFix.Ensure();
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			WebRequest.DefaultWebProxy = defaultProxy;
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// A zip of a program folder: the program (under the tests, the test assembly) and its build log.
		/// </summary>
		private string MakePackage(string programName)
		{
			// A GUID name lets one test build several packages in the same folder.
			var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
			using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(zip.CreateEntry(programName).Open()))
					writer.Write("program");
				using (var writer = new StreamWriter(zip.CreateEntry(BuildLog.FileName).Open()))
					writer.Write("<BuildLog><Entry version=\"0.9.0.0\" date=\"2011-01-01\">Old.</Entry>" +
						"<Entry version=\"9.1.0.0\" date=\"2011-06-01\">New store front.</Entry></BuildLog>");
			}
			return path;
		}

		private static string ProgramName
		{
			get { return Path.GetFileName(Helpers.GetEntryAssemblyPath()); }
		}

		[Fact]
		public void UpdateReplyIsFoundAndOtherRepliesAreNot()
		{
			var package = File.ReadAllBytes(MakePackage(ProgramName));
			string asked = null;
			bool sendUpdate = true;
			using (var server = new LocalHttpServer((n, path) =>
			{
				asked = path;
				return sendUpdate ? Tuple.Create(200, "application/update", package) : Tuple.Create(200, "text/html", Encoding.UTF8.GetBytes("<html/>"));
			}))
			{
				WebRequest.DefaultWebProxy = new WebProxy(server.BaseUri, true);
				var updater = new ApplicationUpdater("client/update?version={0}");
				UpdateFoundEventArgs found = null;
				updater.UpdateFound += (s, e) => found = e;
				updater.BeginCheckingForUpdate();

				Assert.True(Pump.Until(() => found != null));
				// The requested path carries the entry assembly's version in place of {0}.
				Assert.Equal("/client/update?version=" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version, asked);
				Assert.True(updater.HasUpdate);
				Assert.Equal(new Version(9, 1, 0, 0), found.Description.Version);
				Assert.Contains("New store front.", found.Description.ReleaseNotes);
				// The notes keep the newer build log entry and leave out the older one.
				Assert.DoesNotContain("Old.", found.Description.ReleaseNotes);

				// The handler reads sendUpdate on each request, so this switch makes the same
				// server answer the next updater with HTML.
				sendUpdate = false;
				var other = new ApplicationUpdater("client/update?version={0}");
				bool otherFound = false;
				other.UpdateFound += (s, e) => otherFound = true;
				other.BeginCheckingForUpdate();
				// A condition that never holds makes Pump.Until simply run the dispatcher for 500
				// ms, giving the second check time to finish before the asserts.
				Pump.Until(() => false, 500);
				Assert.False(otherFound);
				Assert.False(other.HasUpdate);
			}
		}

		[Fact]
		public void OnlyAPackageOfTheProgramVerifies()
		{
			Assert.True(ApplicationUpdater.VerifyUpdatePackage(MakePackage(ProgramName)));
			// A valid zip still fails when it has no entry named like the running program, and a
			// file that is not a zip fails instead of throwing.
			Assert.False(ApplicationUpdater.VerifyUpdatePackage(MakePackage("other.exe")));
			var notZip = Path.Combine(folder, "update.pk");
			File.WriteAllText(notZip, "<html>not a package</html>");
			Assert.False(ApplicationUpdater.VerifyUpdatePackage(notZip));
		}

		[Fact]
		public void OrdinaryArgumentsAreNotUpdaterArguments()
		{
			// None of these argument lists, empty or not, is taken as updater arguments.
			Assert.False(ApplicationUpdater.CheckUpdateArgs(new string[0], "QuateRo-Tests"));
			Assert.False(ApplicationUpdater.CheckUpdateArgs(new[] { "/launch-game", "12" }, "QuateRo-Tests"));
			Assert.False(ApplicationUpdater.CheckUpdateArgs(new[] { "/configure", "from-install" }, "QuateRo-Tests"));
		}
	}
}
