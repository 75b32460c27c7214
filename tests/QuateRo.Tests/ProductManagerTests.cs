/*
 * Runs ProductManager against temporary folders, a local HTTP web seed and registry keys. Each
 * product's status follows its licence and installed data. An install downloads a torrent's files
 * from the web seed and then launches a shell script. A download cut off by Stop resumes on the
 * next start and can then be paused. A repair fetches only the damaged piece again, and only
 * prerequisites whose check fails are listed. StoreFixtures builds profiles, locations, installed
 * data and torrents, and Pump.Until waits for each asynchronous step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using QuateRo.CachedData;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class ProductManagerTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public ProductManagerTests()
		{
			// Ensure gives this thread its dispatcher and, under Mono, the patches, before any
			// manager or product is created.
			MonoDispatcherFix.Ensure();
		}

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// Every product runs /bin/sh with the argument run.sh. The cwd, when given, becomes the
		/// Cwd value, which is the folder under the storage location (00013 below).
		/// </summary>
		private static Product MakeProduct(int id, string cwd = null)
		{
			var product = new Product(new ProductID(id), 1);
			if (cwd != null)
				product.SetValue("Cwd", cwd);
			var command = new RunCommand();
			command.SetValue("Executable", "/bin/sh");
			command.SetValue("Arguments", "run.sh");
			product.SetValue("RunCommands", new[] { command });
			return product;
		}

		[Fact]
		public void StatusFollowsLicenceAndData()
		{
			var games = Path.Combine(folder, "Games");
			Directory.CreateDirectory(games);
			// Data is installed for 12 and 14, but the profile licenses 12 and 13. That gives four
			// cases: licensed and installed (12) is Launchable, licensed only (13) is Installable,
			// installed only (14) is Preloaded, and neither (15) is Purchasable.
			StoreFixtures.PutInstalledData(games, 12);
			StoreFixtures.PutInstalledData(games, 14);
			var manager = new ProductManager(StoreFixtures.MakeProfile("http://127.0.0.1:1/", 12, 13), folder);
			StoreFixtures.AddLocation(manager.StorageManager, games);

			var products = new[] { 12, 13, 14, 15 }.Select(id => MakeProduct(id)).ToList();
			products.ForEach(manager.Products.Add);

			Assert.IsType<LaunchableStatus>(products[0].Status);
			Assert.True(((LaunchableStatus)products[0].Status).CanLaunch);
			Assert.IsType<InstallableStatus>(products[1].Status);
			Assert.IsType<PreloadedStatus>(products[2].Status);
			Assert.IsType<PurchasableStatus>(products[3].Status);
			Assert.True(products[0].IsLicensedToUser);
			Assert.False(products[2].IsLicensedToUser);
		}

		[Fact]
		public void InstallDownloadsFromTheWebSeedAndLaunches()
		{
			// The script writes its working directory to launched.txt and exits with code 3, which
			// shutdown.ExitCode checks below.
			const string script = "pwd > launched.txt\nexit 3\n";
			var data = new string('x', 200000);
			// Requests for run.sh get the script and any other path gets the data string, so each
			// served file matches the torrent's content.
			using (var server = new LocalHttpServer((n, r) => Tuple.Create(200, r.EndsWith("run.sh") ? script : data)))
			{
				var games = Path.Combine(folder, "Games");
				// The files come from the web seed the profile names, under seed/ on the local
				// server.
				var manager = new ProductManager(StoreFixtures.MakeProfile(new Uri(server.BaseUri, "seed/").ToString(), 13), folder);
				var location = StoreFixtures.AddLocation(manager.StorageManager, games);
				var product = MakeProduct(13, "00013");
				product.SetValue("Beam", new CachedBits(StoreFixtures.MakeTorrent("game", "http://127.0.0.1:1/none/",
					Tuple.Create("run.sh", script), Tuple.Create("data/level.bin", data))));
				manager.Products.Add(product);
				var statuses = new List<Type>();
				// Records each status the product passes through, so the install can be shown to
				// go through a TransferStatus on its way to Launchable.
				product.PropertyChanged += (s, e) => { if (e.PropertyName == "Status") statuses.Add(product.Status.GetType()); };
				ProductDownloadEventArgs downloaded = null;
				manager.ProductDownloaded += (s, e) => downloaded = e;

				((InstallableStatus)product.Status).Install(location);

				Assert.True(Pump.Until(() => product.Status is LaunchableStatus));
				Assert.Contains(statuses, t => typeof(TransferStatus).IsAssignableFrom(t));
				Assert.Same(product, downloaded.Product);
				Assert.Equal(data, File.ReadAllText(Path.Combine(games, "00013", "data", "level.bin")));
				Assert.Same(location, manager.GetProductLocation(product.ID));
				// The stored size is the sum of both files: 26 characters of script plus 200000 of
				// data, 200026.
				Assert.Equal(script.Length + data.Length, location.StoredDataSize);

				ProductLaunchEventArgs launched = null;
				ProductShutdownEventArgs shutdown = null;
				manager.ProductLaunched += (s, e) => launched = e;
				manager.ProductShutdown += (s, e) => shutdown = e;
				// True means the process started; its end is reported later as ProductShutdown,
				// carrying the same LaunchId as ProductLaunched.
				Assert.True(manager.LaunchProduct(product));
				Assert.True(Pump.Until(() => shutdown != null));
				var cwd = Path.Combine(games, "00013");
				Assert.Equal(cwd, launched.Cwd);
				Assert.Contains("run.sh", launched.Cmd);
				Assert.Equal(launched.LaunchId, shutdown.LaunchId);
				Assert.Equal(3, shutdown.ExitCode);
				// The script ran in the product's folder, so pwd printed the same path that
				// launched.Cwd reports; Trim drops the trailing newline.
				Assert.Equal(cwd, File.ReadAllText(Path.Combine(cwd, "launched.txt")).Trim());

				// Product 99 was never added to the manager, so it cannot be launched.
				Assert.False(manager.LaunchProduct(MakeProduct(99)));

				// Uninstalling is refused while the game runs.
				var wait = new RunCommand();
				wait.SetValue("Executable", "/bin/sh");
				wait.SetValue("Arguments", "-c \"sleep 1\"");
				shutdown = null;
				// A second run sleeping one second keeps the product running while the uninstaller
				// is tried.
				manager.LaunchProduct(product, wait);
				Exception refused = null;
				var uninstaller = manager.CreateUninstaller(product);
				// The refusal arrives as TaskFailed, with the exception in e.Status.
				uninstaller.TaskFailed += (s, e) => refused = (Exception)e.Status;
				uninstaller.BeginUninstalling();
				Assert.True(Pump.Until(() => refused != null));
				Assert.IsType<ProductIsRunningException>(refused);
				// Waits for the sleeping run to end before uninstalling again.
				Assert.True(Pump.Until(() => shutdown != null));

				bool uninstalled = false;
				uninstaller = manager.CreateUninstaller(product);
				uninstaller.TaskSucceeded += (s, e) => uninstalled = true;
				uninstaller.BeginUninstalling();
				Assert.True(Pump.Until(() => uninstalled));
				Assert.IsType<InstallableStatus>(product.Status);
				Assert.False(Directory.Exists(cwd));
				// Uninstalling removes the product's folder, and the manager no longer has a
				// location for it.
				Assert.Null(manager.GetProductLocation(product.ID));
			}
		}

		[Fact]
		public void DownloadCutOffAtExitResumesAtStartThenPausesAndUninstalls()
		{
			// While the gate is closed, every web-seed request hangs unanswered, so the download
			// stays in progress through the restart and the pause; gate.Set releases the held
			// requests at the end.
			var gate = new ManualResetEvent(false);
			using (var server = new LocalHttpServer((n, r) => { gate.WaitOne(); return Tuple.Create(200, new string('y', 1000)); }))
			{
				var games = Path.Combine(folder, "Games");
				var beam = new CachedBits(StoreFixtures.MakeTorrent("game", "http://127.0.0.1:1/none/", Tuple.Create("big.bin", new string('y', 5000))));
				var manager = new ProductManager(StoreFixtures.MakeProfile(new Uri(server.BaseUri, "seed/").ToString(), 13), folder);
				var location = StoreFixtures.AddLocation(manager.StorageManager, games);
				var product = MakeProduct(13, "00013");
				product.SetValue("Beam", beam);
				manager.Products.Add(product);
				((InstallableStatus)product.Status).Install(location);
				// Waits until hashing is over and the transfer itself is under way, then Stop cuts
				// it off.
				Assert.True(Pump.Until(() => product.Status is DownloadingStatus && !(product.Status is HashingStatus)));
				manager.Stop();

				// The next start: the catalogue arrives after the call to resume.
				manager = new ProductManager(StoreFixtures.MakeProfile(new Uri(server.BaseUri, "seed/").ToString(), 13), folder);
				StoreFixtures.AddLocation(manager.StorageManager, games);
				// AutoResumeDownloads is called before the product is added, so the resume has to
				// take effect when the product arrives later.
				manager.AutoResumeDownloads();
				product = MakeProduct(13, "00013");
				product.SetValue("Beam", beam);
				manager.Products.Add(product);
				Assert.True(Pump.Until(() => product.Status is DownloadingStatus && !(product.Status is HashingStatus)));
				Assert.True(manager.HasAnyRunningTorrents);

				((DownloadingStatus)product.Status).PauseDownload();
				Assert.True(Pump.Until(() => product.Status is DownloadPausedStatus));
				gate.Set();
				Assert.False(manager.HasAnyRunningTorrents);
				// The paused state is written to a file named after the product id in the
				// location's folder, here 13.status.
				Assert.Equal("paused", File.ReadAllText(Path.Combine(games, "13.status")));

				bool uninstalled = false;
				var uninstaller = manager.CreateUninstaller(product);
				uninstaller.TaskSucceeded += (s, e) => uninstalled = true;
				uninstaller.BeginUninstalling();
				Assert.True(Pump.Until(() => uninstalled));
				Assert.IsType<InstallableStatus>(product.Status);
				Assert.False(Directory.Exists(Path.Combine(games, "00013")));
			}
		}

		[Fact]
		public void UpgradeAndRepairLeaveTheSeedsFiles()
		{
			// data.bin is 40000 characters cycling through a to z.
			var served = new Dictionary<string, string>
			{
				{ "readme.txt", "version 1\n" },
				{ "data.bin", new string(Enumerable.Range(0, 40000).Select(i => (char)('a' + i % 26)).ToArray()) },
			};
			// Each request is answered with the current content of the file named by the last path
			// segment, so changing the dictionary changes what the seed serves.
			using (var server = new LocalHttpServer((n, r) => Tuple.Create(200, served[r.Substring(r.LastIndexOf('/') + 1)])))
			{
				var games = Path.Combine(folder, "Games");
				StoreFixtures.PutInstalledData(games, 14);
				// Product 14 also has installed data in the same location, including an extra
				// 1000-character big.bin.
				File.WriteAllText(Path.Combine(games, "00014", "big.bin"), new string('z', 1000));
				var manager = new ProductManager(StoreFixtures.MakeProfile(new Uri(server.BaseUri, "seed/").ToString(), 13, 14), folder);
				var location = StoreFixtures.AddLocation(manager.StorageManager, games);
				var product = MakeProduct(13, "00013");
				Action publish = () =>
				{
					// BeamSize is the total served length: 10 + 40000 the first time, 28 + 40000
					// after the change.
					product.SetValue("BeamSize", (long)served.Values.Sum(v => v.Length));
					product.SetValue("Beam", new CachedBits(StoreFixtures.MakeTorrent("game", "http://127.0.0.1:1/none/",
						Tuple.Create("readme.txt", served["readme.txt"]), Tuple.Create("data.bin", served["data.bin"]))));
				};
				// True when every file under 00013 matches what the seed serves now.
				Func<bool> filesAreTheSeeds = () => served.All(f => File.ReadAllText(Path.Combine(games, "00013", f.Key)) == f.Value);
				publish();
				manager.Products.Add(product);
				((InstallableStatus)product.Status).Install(location);
				Assert.True(Pump.Until(() => product.Status is LaunchableStatus));
				Assert.True(filesAreTheSeeds());

				// One piece changes at the same length, and the text grows (every piece after it moves).
				served["data.bin"] = served["data.bin"].Substring(0, 20000) + "ZZZZZZZZZZ" + served["data.bin"].Substring(20010);
				// The readme grows from 10 to 28 characters.
				served["readme.txt"] = "version 2\n-- with new notes\n";
				publish();
				var launchable = (LaunchableStatus)product.Status;
				Assert.True(launchable.HasUpgrade);

				// The growth is this game's, not the folder's: no room left refuses it.
				location.Volume.FreeSpaceLimit = long.MaxValue / 2;
				Assert.Throws<OutOfSpaceException>(() => launchable.Upgrade());
				location.Volume.FreeSpaceLimit = null;
				launchable.Upgrade();
				Assert.True(Pump.Until(() => product.Status is LaunchableStatus && !((LaunchableStatus)product.Status).HasUpgrade));
				Assert.True(filesAreTheSeeds());

				// A corrupted stretch within one piece: that piece alone is fetched again.
				using (var file = File.OpenWrite(Path.Combine(games, "00013", "data.bin")))
				{
					// Overwrites bytes 35000 to 35999 with zeros.
					file.Position = 35000;
					file.Write(new byte[1000], 0, 1000);
				}
				var requests = server.RequestCount;
				manager.RepairProductInstallation(product);
				Assert.True(Pump.Until(() => product.Status is LaunchableStatus));
				Assert.True(filesAreTheSeeds());
				// Exactly one more request reached the server during the repair.
				Assert.Equal(requests + 1, server.RequestCount);
			}
		}

		[Fact]
		public void OnlyPrerequisitesThatFailTheirCheckAreListed()
		{
			// A key unique to this run; only its Present subkey is created, so prerequisite 1's
			// check passes and those of 2 and 3 fail.
			var keyPath = @"Software\QuateRoTests\" + Guid.NewGuid().ToString("N");
			try
			{
				Registry.CurrentUser.CreateSubKey(keyPath + @"\Present").Close();
				var manager = new ProductManager(StoreFixtures.MakeProfile("http://127.0.0.1:1/", 13), folder);
				Func<int, string, string> prerequisite = (id, key) =>
					"<Prerequisite id=\"" + id + "\"><Name>P" + id + "</Name><Url>http://127.0.0.1:1/p" + id + ".exe</Url><Checksum>00</Checksum>" +
					"<CommandLine>/q</CommandLine><Flags>0</Flags><InstallChecks><RegKey key=\"HKEY_CURRENT_USER\\" + keyPath + "\\" + key + "\"/></InstallChecks></Prerequisite>";
				manager.ParsePrerequisites(XElement.Parse("<Prerequisites>" + prerequisite(1, "Present") + prerequisite(2, "Missing") + prerequisite(3, "Missing") + "</Prerequisites>"));
				Assert.True(manager.PrerequisitesAreLoaded);

				var product = MakeProduct(13);
				product.SetValue("Prerequisites", new[] { PrerequisiteID.Parse("1"), PrerequisiteID.Parse("2"), PrerequisiteID.Parse("7") });

				// 1 passes its check, 3 is not listed by the product, and 7 is not among the
				// parsed prerequisites, which leaves only P2.
				Assert.Equal(new[] { "P2" }, manager.GetNotYetInstalledPrerequisites(product).Select(p => p.Name));
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
			}
		}
	}
}
