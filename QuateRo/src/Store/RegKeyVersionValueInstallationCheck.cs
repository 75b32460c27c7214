/*
 * Installation check that passes only when a registry key holds a string value that parses as a
 * Version at least as high as a configured minimum. Execute reports a missing key, a missing or
 * non-string value, or unparsable text as not installed instead of throwing. The static parser
 * reads the key, value and min_ver attributes and splits the key at its first backslash into a
 * hive name and a subkey. It rejects an unknown hive or a bad version with FormatException.
 */
using System;
using System.Xml.Linq;

using Microsoft.Win32;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents an installation check in which the product is considered
	/// installed if it detects a registry key and a value, and the value
	/// is either a string that looks like a version (i.e. 1.0.0.3 or
	/// similar) or can be parsed into a version.
	/// </summary>
	public class RegKeyVersionValueInstallationCheck : InstallationCheck
	{
		public RegistryKey RootKey { get; set; }
		public string Key { get; set; }
		public string ValueName { get; set; }
		public Version MinVersion { get; set; }

		public RegKeyVersionValueInstallationCheck(RegistryKey rootKey, string key, string valueName, Version minVersion)
		{
			RootKey = rootKey;
			Key = key;
			ValueName = valueName;
			MinVersion = minVersion;
		}

		public override bool Execute()
		{
			using (RegistryKey subkey = RootKey.OpenSubKey(Key))
			{
				if (subkey == null)
					return false;

				// The as cast makes DWORD or binary values count as absent.
				string versionStr = subkey.GetValue(ValueName) as string;
				if (versionStr == null)
					return false;

				Version installedVersion;
				try
				{
					installedVersion = new Version(versionStr);
				}
				catch
				{
					return false;
				}
				// Versions compare component by component: 2.1 >= 2.0.5 holds, since the minor
				// part 1 exceeds 0.
				return installedVersion >= MinVersion;
			}
		}

		public override string ToString()
		{
			return string.Format("RegKeyVersionValueInstallationCheck: '{0}\\{1}.{2} >= {3}'",
				RootKey.Name, Key, ValueName, MinVersion);
		}

		public static RegKeyVersionValueInstallationCheck ParseCheckFullKeyVersionValue(XElement elem)
		{
			string fullKey = elem.Attribute("key").Value;
			int firstSlash = fullKey.IndexOf('\\');
			string root = fullKey.Substring(0, firstSlash);
			string key = fullKey.Substring(firstSlash + 1);

			string valueName = elem.Attribute("value").Value;
			string minVersionStr = elem.Attribute("min_ver").Value;

			RegistryKey rootKey;
			switch (root)
			{
			case "HKEY_CLASSES_ROOT": rootKey = Registry.ClassesRoot; break;
			case "HKEY_CURRENT_USER": rootKey = Registry.CurrentUser; break;
			case "HKEY_LOCAL_MACHINE": rootKey = Registry.LocalMachine; break;
			default:
				throw new FormatException(string.Format("Invalid registry key root '{0}'", root));
			}

			Version minVersion;
			try
			{
				// Wrapping the parse turns any Version constructor error into the same
				// FormatException type used for a bad hive.
				minVersion = new Version(minVersionStr);
			}
			catch
			{
				throw new FormatException(string.Format("Invalid minimum version '{0}'", minVersionStr));
			}

			return new RegKeyVersionValueInstallationCheck(rootKey, key, valueName, minVersion);
		}
	}
}
