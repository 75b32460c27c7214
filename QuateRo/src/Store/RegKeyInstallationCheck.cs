/*
 * Installation check that treats a product as installed when a registry key exists, opening it
 * read-only under a root hive. Two static parsers build it from an XML element's key attribute:
 * one takes a full path starting with a hive name, the other names an entry under the machine-wide
 * uninstall list.
 */
using System;
using System.Xml.Linq;

using Microsoft.Win32;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents an installation check in which the product is considered
	/// installed if it detects a registry key.
	/// </summary>
	public class RegKeyInstallationCheck : InstallationCheck
	{
		public RegistryKey RootKey { get; set; }
		public string Key { get; set; }

		public RegKeyInstallationCheck(RegistryKey rootKey, string key)
		{
			RootKey = rootKey;
			Key = key;
		}

		public override bool Execute()
		{
			// OpenSubKey yields null for a missing key; the handle is disposed before returning.
			using (RegistryKey subkey = RootKey.OpenSubKey(Key))
				return subkey != null;
		}

		public override string ToString()
		{
			return "RegKeyInstallationCheck: '" + RootKey.Name + @"\" + Key + "'";
		}

		public static RegKeyInstallationCheck ParseCheckFullKey(XElement elem)
		{
			string fullKey = elem.Attribute("key").Value;
			// Splits at the first backslash, so HKEY_CURRENT_USER\Software\X gives root
			// HKEY_CURRENT_USER and key Software\X.
			int firstSlash = fullKey.IndexOf('\\');
			string root = fullKey.Substring(0, firstSlash);
			string key = fullKey.Substring(firstSlash + 1);

			RegistryKey rootKey;
			switch (root)
			{
			case "HKEY_CLASSES_ROOT": rootKey = Registry.ClassesRoot; break;
			case "HKEY_CURRENT_USER": rootKey = Registry.CurrentUser; break;
			case "HKEY_LOCAL_MACHINE": rootKey = Registry.LocalMachine; break;
			default:
				throw new FormatException(string.Format("Invalid registry key root '{0}'", root));
			}
			return new RegKeyInstallationCheck(rootKey, key);
		}

		public static RegKeyInstallationCheck ParseCheckUninstallKey(XElement elem)
		{
			string key = elem.Attribute("key").Value;
			return new RegKeyInstallationCheck(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key);
		}
	}
}
