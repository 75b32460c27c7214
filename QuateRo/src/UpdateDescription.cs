using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace QuateRo
{
	/// <summary>
	/// An update found: its version and release notes (from the build log in the package) and
	/// the package itself.
	/// </summary>
	public class UpdateDescription
	{
		public UpdateDescription(Version version, string releaseNotes, string packagePath)
		{
			Version = version;
			ReleaseNotes = releaseNotes;
			PackagePath = packagePath;
		}

		/// <summary>
		/// Null when the package has no build log.
		/// </summary>
		public Version Version { get; private set; }

		/// <summary>
		/// The build log's entries newer than the running version, newest first.
		/// </summary>
		public string ReleaseNotes { get; private set; }

		public string PackagePath { get; private set; }

		internal static UpdateDescription FromPackage(string packagePath, Version runningVersion)
		{
			var logPath = packagePath + "." + BuildLog.FileName;
			try
			{
				using (var zip = ZipFile.OpenRead(packagePath))
				{
					var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, BuildLog.FileName, StringComparison.OrdinalIgnoreCase));
					if (entry == null)
						return new UpdateDescription(null, string.Empty, packagePath);
					entry.ExtractToFile(logPath, true);
				}
				var newer = BuildLog.Load(logPath).GetEntries(runningVersion, null).Where(e => e.Version > runningVersion).Reverse().ToList();
				return new UpdateDescription(newer.Select(e => e.Version).FirstOrDefault(),
					string.Join(Environment.NewLine + Environment.NewLine, newer), packagePath);
			}
			finally
			{
				IoHelpers.DeleteFileEatException(logPath);
			}
		}
	}
}
