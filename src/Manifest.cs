/*
 * Reads and writes the signed list of game files that drives updating. Parse checks the list's RSA
 * signature on the raw bytes before reading any text. It then turns each line into a
 * ManifestEntry, putting plain files into Files and resources into Res. It rejects an unknown
 * header, malformed lines, unsafe paths and an entry count that does not match the header. Make is
 * the server-side counterpart: it hashes the game folder, stores each distinct content once under
 * objects/, builds the same text format, signs it and writes the list and its signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Graphite
{
	/// <summary>
	/// One line of the file list: the content hash as 64 hex digits, the byte size, whether the
	/// stored object is gzipped, whether it is a resource, and the relative path or resource name.
	/// </summary>
	internal class ManifestEntry
	{
		public string Sha;
		public long Size;
		/// <summary>
		/// Set when the line's third field is "z"; Make writes "z" only when the gzipped object is
		/// smaller than the content.
		/// </summary>
		public bool Z;
		public bool Res;
		public string Path;
		public string Enc;
	}

	internal class Manifest
	{
		public string Version = "";
		/// <summary>
		/// Raw and Sig hold the exact bytes that passed Verify.
		/// </summary>
		public byte[] Raw;
		public byte[] Sig;
		public readonly List<ManifestEntry> Files = new List<ManifestEntry>();
		public readonly List<ManifestEntry> Res = new List<ManifestEntry>();

		/// <summary>
		/// Throws InvalidDataException on any problem, so a returned Manifest has passed the
		/// signature check and every line check.
		/// </summary>
		public static Manifest Parse(byte[] raw, byte[] sig)
		{
			if (raw == null || sig == null || !Verify(raw, sig))
				throw new InvalidDataException("the file list has a bad signature");
			Manifest m = new Manifest();
			m.Raw = raw;
			m.Sig = sig;
			string[] lines = Encoding.UTF8.GetString(raw).Split('\n');
			if (lines.Length < 3 || lines[0] != "elemental-manifest 2" ||
				!lines[1].StartsWith("version ") || !lines[2].StartsWith("files "))
				throw new InvalidDataException("the file list has an unknown format");
			m.Version = lines[1].Substring(8).Trim();
			for (int i = 3; i < lines.Length; i++)
			{
				if (lines[i].Length == 0) continue;
				// Splits into at most five fields, "<sha> <size> <z|-> <f|r> <path>", so a path or
				// resource name may itself contain spaces.
				string[] f = lines[i].Split(new char[] { ' ' }, 5);
				long size;
				// A size of zero is allowed for a plain file but a negative one is not; field 2
				// must be "z" or "-" and field 3 must be "f" or "r".
				if (f.Length != 5 || f[0].Length != 64 || !long.TryParse(f[1], out size) || size < 0 ||
					(f[2] != "z" && f[2] != "-") || (f[3] != "f" && f[3] != "r"))
					throw new InvalidDataException("bad line " + (i + 1) + " in the file list");
				// Uppercase hex is refused, so each hash has exactly one spelling.
				foreach (char ch in f[0])
					if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
						throw new InvalidDataException("bad line " + (i + 1) + " in the file list");
				ManifestEntry e = new ManifestEntry();
				e.Sha = f[0];
				e.Size = size;
				e.Z = (f[2] == "z");
				if (f[3] == "r")
				{
					string name = f[4];
					// A resource name must be 2 to 250 characters long, with a size from 1 up to
					// 4294967294 bytes. The loop below also rules out control and non-ASCII
					// characters, slashes, colons and uppercase letters, so "Shader.bin" or "a/b"
					// throws.
					bool ok = name.Length >= 2 && name.Length <= 250 && size > 0 && size < 4294967295L;
					foreach (char ch in name)
						if (ch < ' ' || ch >= 127 || ch == '/' || ch == '\\' || ch == ':' ||
							(ch >= 'A' && ch <= 'Z'))
							ok = false;
					if (!ok)
						throw new InvalidDataException("unusable resource in the file list: " + name);
					e.Res = true;
					e.Path = name;
					m.Res.Add(e);
					// Resources skip the path checks below and go only into Res.
					continue;
				}
				// List paths use '/' and become Windows paths here. Empty, drive-qualified, rooted
				// and parent-climbing paths are refused: "data/../x" is wrapped as "\data\..\x\",
				// which contains "\..\" and throws, while "data/..x" passes.
				string path = f[4].Replace('/', '\\');
				if (path.Length == 0 || path.IndexOf(':') >= 0 || path.StartsWith("\\") ||
					("\\" + path + "\\").IndexOf("\\..\\") >= 0)
					throw new InvalidDataException("unsafe path in the file list: " + f[4]);
				e.Path = path;
				m.Files.Add(e);
			}
			// The header count must equal files plus resources read; three entries under "files 4"
			// throw.
			if ((m.Files.Count + m.Res.Count).ToString() != lines[2].Substring(6).Trim())
				throw new InvalidDataException("the file list is cut off");
			return m;
		}

		// The server's side of Parse: "--make-manifest <game folder> <key file> <server folder>" writes the file list of the game
		// folder (manifest.gz), its signature made with the RSA private key in the key file (manifest.sig) and each distinct
		// content once under objects/. The launcher/ folder, the DevResource folder and the packed game data are not listed
		// as files; each file in DevResource is listed as a resource under its file name.
		public static int Make(string[] args)
		{
			// args[0] is the --make-manifest switch itself, so the operands start at args[1].
			if (args.Length < 4 || !Directory.Exists(args[1]) || !File.Exists(args[2]))
			{
				Console.Error.WriteLine("usage: FenraTor.exe --make-manifest <game folder> <key file> <server folder> (the game folder and key file must exist)");
				return 1;
			}
			string gameDir = Path.GetFullPath(args[1]).TrimEnd('\\', '/');
			string outDir = args[3];
			Directory.CreateDirectory(outDir);
			List<string> files = new List<string>();
			List<string> res = new List<string>();
			Dictionary<string, bool> objects = new Dictionary<string, bool>();
			foreach (string p in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories))
			{
				// This is the '/'-separated relative form that Parse expects; its first segment
				// decides whether the file is skipped.
				string path = p.Substring(gameDir.Length + 1).Replace('\\', '/');
				string top = path.Split('/')[0];
				if (top.Equals("launcher", StringComparison.OrdinalIgnoreCase) || top.Equals("DevResource", StringComparison.OrdinalIgnoreCase))
					continue;
				// The packed data files (the index and data files 0 to 7) are matched by file name
				// against the whole relative path, so only top-level copies are left out of the
				// list.
				bool data = path.Equals(Path.GetFileName(Arc.IndexPath(gameDir)), StringComparison.OrdinalIgnoreCase);
				for (int i = 0; i < 8; i++)
					data |= path.Equals(Path.GetFileName(Arc.DataPath(gameDir, i)), StringComparison.OrdinalIgnoreCase);
				if (!data) files.Add(AddObject(p, outDir, objects) + " f " + path);
			}
			// Only files directly inside DevResource become resources, each named by its file name
			// alone; subfolders are not read.
			string dev = Path.Combine(gameDir, "DevResource");
			if (Directory.Exists(dev))
				foreach (string p in Directory.GetFiles(dev))
					res.Add(AddObject(p, outDir, objects) + " r " + Path.GetFileName(p));
			// A 14-digit UTC timestamp becomes the list's version.
			string version = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
			StringBuilder list = new StringBuilder();
			// Files come before resources, and the header count covers both, which matches the
			// final check in Parse.
			list.Append("elemental-manifest 2\nversion " + version + "\nfiles " + (files.Count + res.Count) + "\n");
			foreach (string line in files) list.Append(line + "\n");
			foreach (string line in res) list.Append(line + "\n");
			byte[] raw = Encoding.UTF8.GetBytes(list.ToString());
			byte[] sig;
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			using (SHA256 sha = Updater.NewSha())
			{
				rsa.FromXmlString(File.ReadAllText(args[2]));
				// Signs the SHA-256 of exactly the bytes that are then gzipped, the same hash
				// Verify computes over the bytes it is given.
				sig = rsa.SignHash(sha.ComputeHash(raw), CryptoConfig.MapNameToOID("SHA256"));
			}
			// The signature last: a client that sees the new signature finds the list that goes with it.
			using (FileStream fs = File.Create(Path.Combine(outDir, "manifest.gz")))
			using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
				gz.Write(raw, 0, raw.Length);
			File.WriteAllBytes(Path.Combine(outDir, "manifest.sig"), sig);
			Console.WriteLine("file list " + version + ": " + files.Count + " files, " + res.Count + " resources, " + objects.Count + " objects");
			return 0;
		}

		// Writes the file's content under objects/ once, gzipped where that makes it smaller; returns "<sha> <size> <z|->".
		private static string AddObject(string path, string outDir, Dictionary<string, bool> objects)
		{
			string sha;
			using (SHA256 h = Updater.NewSha())
			using (FileStream fs = File.OpenRead(path))
				sha = Updater.Hex(h.ComputeHash(fs));
			long size = new FileInfo(path).Length;
			bool z;
			// The dictionary maps each hash already stored to its z flag, so duplicate content is
			// hashed again but written only once, and every copy reports the same flag.
			if (!objects.TryGetValue(sha, out z))
			{
				// Objects are grouped by the first two hex digits: hash "ab12…" goes to
				// objects/ab/ab12…, with ".gz" appended when it is kept compressed.
				string obj = Path.Combine(outDir, "objects", sha.Substring(0, 2), sha);
				Directory.CreateDirectory(Path.GetDirectoryName(obj));
				using (FileStream src = File.OpenRead(path))
				using (FileStream dst = File.Create(obj + ".gz"))
				using (GZipStream gz = new GZipStream(dst, CompressionMode.Compress))
					src.CopyTo(gz);
				// Compression is always tried first; a 1000-byte file whose gzip is 1000 bytes or
				// more is stored plain, so z is true only for a strict saving.
				z = new FileInfo(obj + ".gz").Length < size;
				if (!z)
				{
					File.Delete(obj + ".gz");
					File.Copy(path, obj, true);
				}
				objects[sha] = z;
			}
			return sha + " " + size + " " + (z ? "z" : "-");
		}

		/// <summary>
		/// Any CryptographicException raised while loading the key or verifying counts as a failed
		/// check instead of escaping Parse.
		/// </summary>
		private static bool Verify(byte[] raw, byte[] sig)
		{
			try
			{
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				using (SHA256 sha = Updater.NewSha())
				{
					rsa.FromXmlString("<RSAKeyValue><Modulus>vEGXVxMerGahVL1jJbWs4srzauVC2PzDiBIpW9iC6He+eKW+Bnn/muWx1uuQB1XgccItXNPnThI8Api7eqWuVvRY7JZNgTaAF6hjPpWSTpW/Q/0v4u4sEVNDwin7pK9ldw+QgKIEDuhre6fkPLpJzmZtaTkz+CXIi8+vXgkmgNErn3KZQ6tfvs2CN1/J36lIhL2gQ4/OLLiJIurthBFuYVMQSvL3FgP8dbOXZzIMnzDRm4qy8m4AloXcQUlqxBFv4UtJeJ2VURhZnejunXWIfgtHcRVo8vmsYAoAM+3cO9mGKzZbDWbG9lrz4xDSIth2QbOeVc7+L6yvxvLTNpm5kw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
					return rsa.VerifyHash(sha.ComputeHash(raw), CryptoConfig.MapNameToOID("SHA256"), sig);
				}
			}
			catch (CryptographicException)
			{
				return false;
			}
		}
	}
}
