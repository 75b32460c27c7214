using System.Xml.Linq;

namespace QuateRo.Store
{
	/// <summary>
	/// One way to tell that a prerequisite is already installed. In a prerequisite's
	/// <c>&lt;InstallChecks&gt;</c>: <c>&lt;RegKey key="HKEY_…\path"/&gt;</c> (the key exists),
	/// <c>&lt;UninstallKey key="name"/&gt;</c> (an entry of the machine's uninstall list) and
	/// <c>&lt;RegKeyVersionValue key="HKEY_…\path" value="name" min_ver="1.0"/&gt;</c> (a version
	/// value at least that high).
	/// </summary>
	public abstract class InstallationCheck
	{
		public abstract bool Execute();

		/// <summary>
		/// Null for a kind of check this program doesn't know.
		/// </summary>
		public static InstallationCheck Parse(XElement elem)
		{
			switch (elem.Name.LocalName)
			{
				case "RegKey": return RegKeyInstallationCheck.ParseCheckFullKey(elem);
				case "UninstallKey": return RegKeyInstallationCheck.ParseCheckUninstallKey(elem);
				case "RegKeyVersionValue": return RegKeyVersionValueInstallationCheck.ParseCheckFullKeyVersionValue(elem);
				default:
					Trace.Warning(Trace.Install, "Unknown installation check '{0}', ignored.", elem.Name);
					return null;
			}
		}
	}
}
