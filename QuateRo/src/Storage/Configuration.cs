/*
 * Holds the user's storage setup, an ordered list of folder paths plus per-drive volume entries
 * with an optional free-space limit, and copies it to and from a registry key. Load reads the
 * Locations and Volumes subkeys, drops null or empty entries with Cleanup, then runs Validate.
 * Save runs Validate first and then rewrites both subkeys from scratch. CreateDefault builds a
 * fresh configuration with one fallback path, and Clone gives a copy whose volume entries are
 * separate objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace QuateRo.Storage {
    public class Configuration : System.ICloneable, INotifyPropertyChanged {
        /// <summary>
        /// Clone copies this flag, but Save does not write it and Load does not read it.
        /// </summary>
        public bool MoveGames;

        public Configuration() {
            Volumes = new ObservableCollection<VolumeSetup>();
            StoragePaths = new ObservableCollection<string>();
        }

        /// <summary>
        /// The setters are private, so each instance keeps the same two collection objects and
        /// callers change only their contents.
        /// </summary>
        public ObservableCollection<VolumeSetup> Volumes { get; private set; }
        public ObservableCollection<string> StoragePaths { get; private set; }

        private PropertyChangedEventHandler propertyChangedHandler;
        public event PropertyChangedEventHandler PropertyChanged 
        { add { propertyChangedHandler += value; } remove { propertyChangedHandler -= value; } }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
            if (propertyChangedHandler != null) { propertyChangedHandler(this, e); }
        }

        /// <summary>
        /// Tries three defaults in turn: a Games folder under the install path, then QuateRo\Games
        /// under Program Files, then the relative path QuateRo\Games. A failure at one step is
        /// swallowed, so the next step runs.
        /// </summary>
        public static Configuration CreateDefault() {
            var config = new Configuration();
            if (config.StoragePaths.Count == 0) {
                try {
                    config.StoragePaths.Add(Path.Combine(Helpers.GetInstallPath(), "Games"));
                }
                catch { }
            }
            if (config.StoragePaths.Count == 0) {
                try {
                    var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    config.StoragePaths.Add(Path.Combine(programFiles, @"QuateRo\Games"));
                }
                catch { }
            }
            if (config.StoragePaths.Count == 0) {
                config.StoragePaths.Add(@"QuateRo\Games");
            }
            return config;
        }

        /// <summary>
        /// Validate runs first, so an invalid configuration throws before the registry is changed.
        /// </summary>
        public void Save(RegistryKey configKey) {
            Validate();

            using (var storageLocationKey = configKey.CreateSubKey("Locations")) {
                // Existing entries are deleted first. Otherwise a list that shrank from three
                // paths to two would leave a stale subkey "2" behind.
                DeleteSubkeys(storageLocationKey);

                for (var i = 0; i < StoragePaths.Count; i++) {
                    using (var locationKey = storageLocationKey.CreateSubKey(string.Format("{0:D}", i))) {
                        locationKey.SetValue("Path", StoragePaths[i]);
                        // Order stores the list index. Load sorts on it, because subkey names come
                        // back as strings, and "10" would sort before "2".
                        locationKey.SetValue("Order", i);
                    }
                }
            }

            using (var volumeKey = configKey.CreateSubKey("Volumes")) {
                DeleteSubkeys(volumeKey);

                for (var i = 0; i < Volumes.Count; i++) {
                    using (var volume = volumeKey.CreateSubKey(string.Format("{0:D}", i))) {
                        volume.SetValue("Name", Volumes[i].Name);
                        if (Volumes[i].FreeSpaceLimit != null) {
                            // Stored as a 64-bit QWord. A null limit writes no value at all, and
                            // Load reads that missing value back as null.
                            volume.SetValue("SpaceLimit", Volumes[i].FreeSpaceLimit.Value, RegistryValueKind.QWord);
                        }
                    }
                }
            }
        }

        private static void DeleteSubkeys(RegistryKey key) {
            var subkeyNames = key.GetSubKeyNames();
            subkeyNames.ForEach(k => key.DeleteSubKeyTree(k));
        }

        /// <summary>
        /// Each subkey is disposed once the caller moves to the next element. Callers must
        /// therefore read the values they need while the current element is in hand, which is why
        /// Load's Select pulls Path, Order and SpaceLimit at once.
        /// </summary>
        private static IEnumerable<RegistryKey> SubKeys(RegistryKey key) {
            // A Storage key without a Locations or Volumes subkey has no entries there.
            if (key == null) { yield break; }
            foreach (var name in key.GetSubKeyNames()) {
                using (var subKey = key.OpenSubKey(name)) {
                    yield return subKey;
                }
            }
        }

        public static Configuration Load(RegistryKey configKey) {
            var config = new Configuration();
            
            using (var storageLocationKey = configKey.OpenSubKey("Locations")) {
                // Example: subkeys "0" (Order 0, Path A) and "1" (Order 1, Path B) yield the paths
                // A then B. A missing Path value yields null, which Cleanup later removes.
                var locations =
                    SubKeys(storageLocationKey)
                    .Select(k => new { key = k, path = new { path = (string)k.GetValue("Path"), order = (int)k.GetValue("Order") } })
                    .OrderBy(a => a.path.order)
                    .Select(a => a.path.path);
                config.StoragePaths.AddRange(locations);
            }

            using (var volumeKey = configKey.OpenSubKey("Volumes")) {
                var volumes =
                    SubKeys(volumeKey)
                    .Select(k => new { k, limit = k.GetValue("SpaceLimit") })
                    .Select(a => new VolumeSetup((string)a.k.GetValue("Name")) { FreeSpaceLimit = (a.limit == null ? (long?)null : (long)a.limit) });
                config.Volumes.AddRange(volumes);
            }

            // Cleanup runs before Validate, so empty paths are dropped instead of throwing. A
            // volume with an empty name is not removed and still throws.
            config.Cleanup();
            config.Validate();
            return config;
        }

        public void Cleanup() {
            // The loop walks backwards, so RemoveAt does not shift entries that have not been
            // checked yet.
            for (var i = Volumes.Count - 1; i >= 0; i--) {
                if (Volumes[i] == null) {
                    Volumes.RemoveAt(i);
                }
            }
            for (var i = StoragePaths.Count - 1; i >= 0; i--) {
                if (String.IsNullOrEmpty(StoragePaths[i])) {
                    StoragePaths.RemoveAt(i);
                }
            }
        }

        public void Validate() {
            foreach (var volume in Volumes) {
                if (volume == null) { throw new ConfigurationException("Null volume entry."); }

                if (String.IsNullOrEmpty(volume.Name)) { throw new ConfigurationException("Null or empty volume name."); }
                // Accepts "C", "C:" and "C:\". "CD" fails because its second character is not a
                // colon, and "C:\x" fails because it is longer than three characters.
                if (volume.Name.Length > 3 || (volume.Name.Length > 1 && volume.Name[1] != ':') || (volume.Name.Length > 2 && volume.Name[2] != '\\')) { throw new ConfigurationException("Invalid volume name."); }
                var letter = volume.Name[0];
                // Lowercasing first lets upper- and lower-case drive letters pass the same a–z
                // check.
                letter = char.ToLowerInvariant(letter);
                if (letter < 'a' || letter > 'z') { throw new ConfigurationException("Invalid drive letter."); }

                // No range checking on free space limit - it's fine to try to move stuff on network drives, etc.
            }

            // Paths are checked only for invalid characters. Whether the folder exists is not
            // checked.
            var invalidPathChars = Path.GetInvalidPathChars();
            foreach (var path in StoragePaths) {
                if (String.IsNullOrEmpty(path)) { throw new ConfigurationException("Null or empty path."); }
                if (path.IndexOfAny(invalidPathChars) != -1) { throw new ConfigurationException("Invalid path."); }
            }
        }

        /// <summary>
        /// The path strings are shared with the original, and each volume is replaced by its own
        /// Clone. The copy starts with no PropertyChanged subscribers.
        /// </summary>
        public Configuration Clone() {
            var result = new Configuration();
            result.MoveGames = MoveGames;
            result.StoragePaths.AddRange(StoragePaths);
            result.Volumes.AddRange(Volumes.Select(v => v.Clone()));
            return result;
        }

        /// <summary>
        /// The explicit ICloneable member delegates to the typed Clone.
        /// </summary>
        object ICloneable.Clone() {
            return this.Clone();
        }
    }
}
