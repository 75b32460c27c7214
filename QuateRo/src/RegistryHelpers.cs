using System;
using Microsoft.Win32;

namespace QuateRo
{
	/// <summary>
	/// Access to the application's registry key, <c>SOFTWARE\QuateRo</c> under a given root.
	/// </summary>
	public static class RegistryHelpers
	{
		private const string AppKeyPath = @"SOFTWARE\QuateRo";
		private const string MachineIdValueName = "MachineId";

		private static readonly object machineIdLock = new object();
		private static string machineId;

		/// <summary>
		/// A stable id of this machine: a GUID made on first use and kept under the machine-wide app
		/// key, or under the user's app key when the machine-wide one can't be written.
		/// </summary>
		public static string MachineId
		{
			get
			{
				lock (machineIdLock)
				{
					if (machineId == null)
						machineId = ReadMachineId(Registry.LocalMachine) ?? ReadMachineId(Registry.CurrentUser) ?? CreateMachineId();
					return machineId;
				}
			}
		}

		private static string ReadMachineId(RegistryKey root)
		{
			using (var key = OpenAppRegistryKey(root))
				return key == null ? null : key.GetValue(MachineIdValueName) as string;
		}

		private static string CreateMachineId()
		{
			var id = Guid.NewGuid().ToString("N");
			foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
			{
				try
				{
					using (var key = CreateAppRegistryKey(root))
						key.SetValue(MachineIdValueName, id);
					return id;
				}
				catch (Exception ex)
				{
					Trace.Verbose(Trace.Run, ex, "Couldn't store the machine id under {0}.", root.Name);
				}
			}
			return id;
		}

		/// <summary>
		/// Opens the app key (or its <paramref name="subKey"/>) for reading; null when it is missing.
		/// </summary>
		public static RegistryKey OpenAppRegistryKey(RegistryKey root, string subKey = null)
		{
			return root.OpenSubKey(GetPath(subKey), false);
		}

		/// <summary>
		/// Opens the app key (or its <paramref name="subKey"/>) for writing, creating it if needed.
		/// </summary>
		public static RegistryKey CreateAppRegistryKey(RegistryKey root, string subKey = null)
		{
			return root.CreateSubKey(GetPath(subKey));
		}

		private static string GetPath(string subKey)
		{
			return string.IsNullOrEmpty(subKey) ? AppKeyPath : AppKeyPath + @"\" + subKey;
		}
	}
}
