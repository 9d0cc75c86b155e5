using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Graphite
{
	// One record of the game data index: the resource's key, its data file (0 to 7), and where it lies there.
	internal class ArcEntry
	{
		public string Enc;
		public int File;
		public uint Offset;
		public uint Size;
	}

	// The game's packed data in the game folder: the index data.idx and the data files data0.dat to data7.dat.
	internal static class Arc
	{
		public static string IndexPath(string gameDir)
		{
			return Path.Combine(gameDir, "data.idx");
		}

		public static string DataPath(string gameDir, int file)
		{
			return Path.Combine(gameDir, "data" + file + ".dat");
		}

		// The key the index holds a resource under: the lower-case hex MD5 of its name.
		public static string Encode(string name)
		{
			using (MD5 md5 = MD5.Create())
				return Updater.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
		}

		// The data file a record goes to: the key's first hex digit, modulo 8.
		public static int FileOf(string enc)
		{
			return Convert.ToInt32(enc.Substring(0, 1), 16) % 8;
		}

		// The index's records in file order; empty where there is no index.
		public static List<ArcEntry> ReadIndex(string gameDir)
		{
			List<ArcEntry> list = new List<ArcEntry>();
			string path = IndexPath(gameDir);
			if (!File.Exists(path)) return list;
			string[] lines = File.ReadAllLines(path);
			if (lines.Length == 0 || lines[0] != "elemental-index 1")
				throw new InvalidDataException("the game data index has an unknown format");
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].Length == 0) continue;
				string[] f = lines[i].Split(' ');
				ArcEntry e = new ArcEntry();
				if (f.Length != 4 || f[0].Length == 0 || !int.TryParse(f[1], out e.File) || e.File < 0 || e.File > 7 ||
					!uint.TryParse(f[2], out e.Offset) || !uint.TryParse(f[3], out e.Size))
					throw new InvalidDataException("bad line " + (i + 1) + " in the game data index");
				e.Enc = f[0];
				list.Add(e);
			}
			return list;
		}

		// The index file for these records: a header line, then "<enc> <file> <offset> <size>" a record.
		public static byte[] IndexBytes(List<ArcEntry> records)
		{
			StringBuilder sb = new StringBuilder("elemental-index 1\n");
			foreach (ArcEntry e in records)
				sb.Append(e.Enc + " " + e.File + " " + e.Offset + " " + e.Size + "\n");
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		// Sound is stored as it is; every other record goes through Xor.
		public static bool IsPlain(string name)
		{
			return name.EndsWith(".ogg", StringComparison.Ordinal) || name.EndsWith(".wav", StringComparison.Ordinal);
		}

		// The key byte depends only on the byte's position in its record, so this undoes itself and may be done in pieces.
		public static void Xor(byte[] buf, int offset, int count, long pos)
		{
			for (int i = 0; i < count; i++)
				buf[offset + i] ^= (byte)((pos + i) * 31 + 0x5C);
		}
	}

	// The space of one data file: a new record goes into the first gap between the records that holds it, else after the last.
	internal class ArcSpace
	{
		readonly List<long[]> used = new List<long[]>();    // start and end of each record, by start

		public ArcSpace(List<ArcEntry> records)
		{
			foreach (ArcEntry e in records) used.Add(new long[] { e.Offset, e.Offset + (long)e.Size });
			used.Sort(delegate (long[] a, long[] b) { return a[0].CompareTo(b[0]); });
		}

		public long Take(long size)
		{
			long at = used.Count > 0 ? used[0][0] : 0;
			int i = 0;
			for (; i < used.Count && used[i][0] - at < size; i++) at = Math.Max(at, used[i][1]);
			// What is handed out is taken, so no two records overlap.
			used.Insert(i, new long[] { at, at + size });
			return at;
		}
	}
}
