// Stand-in for MonoTorrent (not served by the package registry): a plain web-seed downloader
// with only the members the QuateRo library calls. It reads a standard bencoded torrent and
// checks what is already in the save path against the torrent's piece hashes, then fetches the
// pieces that are bad or missing over HTTP from the torrent's web seeds (url-list), with range
// requests. It speaks no peer protocol: no peer ever connects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent.Common
{
	public enum TorrentState
	{
		Stopped,
		Paused,
		Downloading,
		Seeding,
		Hashing,
		Stopping,
		Error,
	}

	public enum Direction
	{
		None,
		Incoming,
		Outgoing,
	}

	/// <summary>
	/// The client program of a peer.
	/// </summary>
	public class Software
	{
		public string ShortId { get; private set; }
	}

	public class TorrentFile
	{
		public TorrentFile(string path, long length)
		{
			Path = path;
			Length = length;
		}

		/// <summary>
		/// Relative to the torrent's folder, with '/' between the parts.
		/// </summary>
		public string Path { get; private set; }

		public long Length { get; private set; }
	}

	/// <summary>
	/// A torrent's metainfo: its name, files, info hash and web seeds.
	/// </summary>
	public class Torrent
	{
		private Torrent()
		{
			GetRightHttpSeeds = new List<string>();
		}

		public string Name { get; private set; }

		/// <summary>
		/// The SHA-1 of the bencoded info dictionary, in hex.
		/// </summary>
		public string InfoHash { get; private set; }

		public TorrentFile[] Files { get; private set; }

		/// <summary>
		/// True for a torrent of one file (stored as Name), false for a folder Name of files.
		/// </summary>
		public bool IsSingleFile { get; private set; }

		public long Size
		{
			get { return Files.Sum(f => f.Length); }
		}

		/// <summary>
		/// The bytes of each piece but the last, which holds what is left.
		/// </summary>
		internal long PieceLength { get; private set; }

		/// <summary>
		/// The SHA-1 of each piece of the files' data laid end to end.
		/// </summary>
		internal byte[][] PieceHashes { get; private set; }

		/// <summary>
		/// The web seeds (BEP 19 url-list); more can be added before the download starts.
		/// </summary>
		public List<string> GetRightHttpSeeds { get; private set; }

		public static Torrent Load(byte[] data)
		{
			int position = 0;
			var root = BEncode.Read(data, ref position) as Dictionary<string, object>;
			if (root == null || !root.ContainsKey("info"))
				throw new FormatException("Not a torrent.");
			var info = (Dictionary<string, object>)root["info"];

			var torrent = new Torrent();
			int infoStart, infoEnd;
			BEncode.FindValue(data, "info", out infoStart, out infoEnd);
			using (var sha1 = SHA1.Create())
				torrent.InfoHash = string.Concat(sha1.ComputeHash(data, infoStart, infoEnd - infoStart).Select(b => b.ToString("x2")));
			torrent.Name = BEncode.Text(info["name"]);
			if (info.ContainsKey("files"))
			{
				torrent.Files = ((List<object>)info["files"]).Cast<Dictionary<string, object>>()
					.Select(f => new TorrentFile(string.Join("/", ((List<object>)f["path"]).Select(BEncode.Text)), (long)f["length"]))
					.ToArray();
			}
			else
			{
				torrent.IsSingleFile = true;
				torrent.Files = new[] { new TorrentFile(torrent.Name, (long)info["length"]) };
			}
			object pieceLength, pieces;
			torrent.PieceLength = info.TryGetValue("piece length", out pieceLength) ? (long)pieceLength : 0;
			var hashes = info.TryGetValue("pieces", out pieces) ? (byte[])pieces : new byte[0];
			torrent.PieceHashes = Enumerable.Range(0, hashes.Length / 20).Select(i => hashes.Skip(i * 20).Take(20).ToArray()).ToArray();
			if (torrent.Size > 0 && (torrent.PieceLength <= 0 || (torrent.Size + torrent.PieceLength - 1) / torrent.PieceLength != torrent.PieceHashes.Length))
				throw new FormatException("The pieces don't cover the files.");

			object urlList;
			if (root.TryGetValue("url-list", out urlList))
			{
				var seeds = urlList as List<object>;
				if (seeds != null)
					torrent.GetRightHttpSeeds.AddRange(seeds.Select(BEncode.Text));
				else
					torrent.GetRightHttpSeeds.Add(BEncode.Text(urlList));
			}
			return torrent;
		}
	}

	/// <summary>
	/// Reads bencoded values: byte strings as byte[], integers as long, lists and dictionaries.
	/// </summary>
	internal static class BEncode
	{
		public static string Text(object value)
		{
			return Encoding.UTF8.GetString((byte[])value);
		}

		public static object Read(byte[] data, ref int position)
		{
			byte b = data[position];
			if (b == 'i')
			{
				int end = Array.IndexOf(data, (byte)'e', position);
				var number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1));
				position = end + 1;
				return number;
			}
			if (b == 'l')
			{
				position++;
				var list = new List<object>();
				while (data[position] != 'e')
					list.Add(Read(data, ref position));
				position++;
				return list;
			}
			if (b == 'd')
			{
				position++;
				var dictionary = new Dictionary<string, object>();
				while (data[position] != 'e')
				{
					var key = Text(Read(data, ref position));
					dictionary[key] = Read(data, ref position);
				}
				position++;
				return dictionary;
			}
			if (b >= '0' && b <= '9')
			{
				int colon = Array.IndexOf(data, (byte)':', position);
				int length = int.Parse(Encoding.ASCII.GetString(data, position, colon - position));
				var bytes = new byte[length];
				Array.Copy(data, colon + 1, bytes, 0, length);
				position = colon + 1 + length;
				return bytes;
			}
			throw new FormatException("Bad bencoding.");
		}

		/// <summary>
		/// Where the value of a key of the top dictionary lies in the data.
		/// </summary>
		public static void FindValue(byte[] data, string key, out int start, out int end)
		{
			int position = 1;
			while (data[position] != 'e')
			{
				var name = Text(Read(data, ref position));
				start = position;
				Read(data, ref position);
				end = position;
				if (name == key)
					return;
			}
			throw new FormatException("No " + key + ".");
		}
	}
}
