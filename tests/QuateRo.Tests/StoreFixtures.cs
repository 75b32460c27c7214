using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using QuateRo.Storage;
using QuateRo.Store;

namespace QuateRo.Tests
{
	/// <summary>
	/// Torrents, profiles and install folders for the product manager's tests.
	/// </summary>
	internal static class StoreFixtures
	{
		/// <summary>
		/// A bencoded multi-file torrent of the files' texts, whose url-list names the seed.
		/// </summary>
		public static byte[] MakeTorrent(string name, string seed, params Tuple<string, string>[] files)
		{
			const int pieceLength = 16384;
			var data = Encoding.UTF8.GetBytes(string.Concat(files.Select(f => f.Item2)));
			var pieces = new List<byte>();
			using (var sha1 = SHA1.Create())
				for (int offset = 0; offset < data.Length; offset += pieceLength)
					pieces.AddRange(sha1.ComputeHash(data, offset, Math.Min(pieceLength, data.Length - offset)));
			var info = "d5:filesl" + string.Concat(files.Select(f => "d6:lengthi" + Encoding.UTF8.GetByteCount(f.Item2) + "e4:pathl" + string.Concat(f.Item1.Split('/').Select(Str)) + "ee")) +
				"e4:name" + Str(name) + "12:piece lengthi" + pieceLength + "e6:pieces" + pieces.Count + ":";
			return Encoding.UTF8.GetBytes("d4:info" + info).Concat(pieces).Concat(Encoding.UTF8.GetBytes("e8:url-list" + Str(seed) + "e")).ToArray();
		}

		private static string Str(string text)
		{
			return Encoding.UTF8.GetByteCount(text) + ":" + text;
		}

		public static Profile MakeProfile(string webSeed, params int[] licensedProducts)
		{
			var xml = "<Profile id=\"Ab12Cd34Ef56Gh78\"><Name>Ann</Name><LicensedProducts>" +
				string.Concat(licensedProducts.Select(id => "<Product id=\"" + id + "\"><EncKey>AQID</EncKey></Product>")) +
				"</LicensedProducts><WebSeeds><Seed>" + webSeed + "</Seed></WebSeeds></Profile>";
			return Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "ann@example.org");
		}

		/// <summary>
		/// A signed-in snapshot of the same user, with a token and a queue: applied to an offline
		/// profile, it takes that profile online.
		/// </summary>
		public static Profile OnlineSnapshot()
		{
			var xml = "<Profile id=\"Ab12Cd34Ef56Gh78\"><Token>t</Token><Name>Ann</Name><LicensedProducts/>" +
				"<Queue name=\"q\"><Host>127.0.0.1</Host><Vhost>/</Vhost><Username>u</Username><Password>p</Password></Queue>" +
				"<SessionId>s</SessionId><MachineId>m</MachineId></Profile>";
			return Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "ann@example.org");
		}

		/// <summary>
		/// This machine has no drive letters, so a volume (on /) is added to the manager the way
		/// StorageManager.GetOrCreateVolume adds one once it has found the drive.
		/// </summary>
		public static Volume AddVolume(StorageManager manager, string name)
		{
			var volumes = (ObservableCollection<Volume>)typeof(StorageManager).GetField("volumes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
			var volume = new Volume(manager, name, new DriveInfo("/"));
			volumes.Add(volume);
			return volume;
		}

		/// <summary>
		/// An install folder on a volume of its own.
		/// </summary>
		public static StorageLocation AddLocation(StorageManager manager, string path)
		{
			Directory.CreateDirectory(path);
			return AddVolume(manager, "X").GetOrCreateStorageLocation(path);
		}

		/// <summary>
		/// Installed data as a finished transfer leaves it.
		/// </summary>
		public static void PutInstalledData(string locationPath, int id)
		{
			Directory.CreateDirectory(Path.Combine(locationPath, string.Format("{0:00000}", id)));
			File.WriteAllText(Path.Combine(locationPath, id + ".beam"), "d4:infod4:name1:x6:lengthi0eee");
			File.WriteAllText(Path.Combine(locationPath, id + ".status"), "complete");
		}
	}
}
