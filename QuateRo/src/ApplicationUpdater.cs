using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;

namespace QuateRo
{
	/// <summary>
	/// Updates the program from an update package: a zip of the program folder's files. A package
	/// is applied by unpacking it to a temporary folder and starting the unpacked program with the
	/// updater's arguments; that copy takes over the running program's instance gate, copies its
	/// files over the installed ones, starts the installed program and exits.
	/// </summary>
	public class ApplicationUpdater
	{
		private const string ApplyArgument = "/apply-update";

		private static readonly TimeSpan GateTimeout = TimeSpan.FromSeconds(30);

		private readonly string resourcePathFormat;
		private FetchRequest checkRequest;

		/// <param name="resourcePathFormat">The update check's path on the store server; {0} is the
		/// running version.</param>
		public ApplicationUpdater(string resourcePathFormat)
		{
			this.resourcePathFormat = resourcePathFormat;
		}

		public bool HasUpdate
		{
			get { return UpdateDescription != null; }
		}

		public UpdateDescription UpdateDescription { get; private set; }

		public event EventHandler<UpdateFoundEventArgs> UpdateFound;

		#region Checking

		/// <summary>
		/// Asks the server for a newer version; a reply of type application/update is the package.
		/// </summary>
		public void BeginCheckingForUpdate()
		{
			if (checkRequest != null && checkRequest.IsRunning)
				return;
			var version = Assembly.GetEntryAssembly().GetName().Version;
			var packagePath = Path.Combine(Path.GetTempPath(), "QuateRo-update-" + Guid.NewGuid().ToString("N") + ".zip");
			UpdateDescription found = null;
			checkRequest = new FetchRequest(NetHelpers.GetResourceUri(string.Format(resourcePathFormat, version), TargetServer.Store), (f, response) =>
			{
				if (response.ContentType != "application/update")
					return;
				long bytes;
				using (var stream = response.GetResponseStream())
					IoHelpers.SaveTo(stream, packagePath, out bytes);
				if (response.ContentLength != -1 && bytes != response.ContentLength)
					throw new InvalidDataException();
				if (!VerifyUpdatePackage(packagePath))
				{
					IoHelpers.DeleteFileEatException(packagePath);
					return;
				}
				found = UpdateDescription.FromPackage(packagePath, version);
			});
			checkRequest.Completed += (s, e) =>
			{
				if (found == null)
					return;
				UpdateDescription = found;
				Trace.Info(Trace.Upgrade, "Update to {0} found.", found.Version);
				var handler = UpdateFound;
				if (handler != null)
					handler(this, new UpdateFoundEventArgs(found));
			};
			checkRequest.Start();
		}

		public void CancelCheckingForUpdate()
		{
			if (checkRequest != null)
				checkRequest.Abort();
		}

		/// <summary>
		/// Starts applying the update found; true when the caller must now exit.
		/// </summary>
		public bool BeginUpdating()
		{
			return HasUpdate && BeginUpdatingFromStashedPackage(UpdateDescription.PackagePath);
		}
		#endregion

		#region Packages

		private static string EntryFileName
		{
			get { return Path.GetFileName(Helpers.GetEntryAssemblyPath()); }
		}

		/// <summary>
		/// Whether the file is an update package: a zip holding the program's executable.
		/// </summary>
		public static bool VerifyUpdatePackage(string packagePath)
		{
			try
			{
				using (var zip = ZipFile.OpenRead(packagePath))
					return zip.Entries.Any(e => string.Equals(e.FullName, EntryFileName, StringComparison.OrdinalIgnoreCase));
			}
			catch (Exception ex)
			{
				Trace.Warning(Trace.Upgrade, ex, "{0} is not an update package.", packagePath);
				return false;
			}
		}

		/// <summary>
		/// Unpacks the package and starts the unpacked program to apply it; true when the caller
		/// must now exit. The package is deleted once that copy has it, and kept for a retry when
		/// it couldn't be handed on.
		/// </summary>
		public static bool BeginUpdatingFromStashedPackage(string packagePath)
		{
			var unpacked = Path.Combine(Path.GetTempPath(), "QuateRo-update-" + Guid.NewGuid().ToString("N"));
			try
			{
				ZipFile.ExtractToDirectory(packagePath, unpacked);
				var installPath = Path.GetDirectoryName(Helpers.GetEntryAssemblyPath());
				Trace.Info(Trace.Upgrade, "Applying the update unpacked in {0}.", unpacked);
				Process.Start(new ProcessStartInfo(Path.Combine(unpacked, EntryFileName),
					string.Format("{0} \"{1}\"", ApplyArgument, installPath)) { UseShellExecute = false });
				IoHelpers.DeleteFileEatException(packagePath);
				return true;
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Upgrade, ex, "Couldn't apply the update package.");
				return false;
			}
		}

		/// <summary>
		/// Run first at start. With the updater's arguments (<c>/apply-update "install folder"</c>),
		/// this is the unpacked copy: it waits for the old instance to give up its gate, copies
		/// itself over the installed program, starts it (updated or not), and returns true so the
		/// caller exits.
		/// </summary>
		public static bool CheckUpdateArgs(string[] args, string instanceGatingId)
		{
			if (args == null || args.Length < 2 || args[0] != ApplyArgument)
				return false;

			var installPath = args[1];
			var source = Path.GetDirectoryName(Helpers.GetEntryAssemblyPath());
			try
			{
				using (var gate = new AppInstanceGate(instanceGatingId))
				{
					if (!gate.UsurpMainInstance(GateTimeout, false))
						throw new TimeoutException("The old instance kept running.");
					foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
					{
						var target = Path.Combine(installPath, file.Substring(source.Length + 1));
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						File.Copy(file, target, true);
					}
				}
				Trace.Info(Trace.Upgrade, "Update copied to {0}.", installPath);
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Upgrade, ex, "Couldn't apply the update.");
			}
			try { Process.Start(Path.Combine(installPath, EntryFileName)); }
			catch (Exception ex)
			{
				Trace.Error(Trace.Upgrade, ex, "Couldn't start the installed program.");
			}
			return true;
		}
		#endregion
	}
}
