using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Graphite
{
	internal class ManifestEntry
	{
		public string Sha;
		public long Size;
		public bool Z;
		public bool Res;
		public string Path;
		public string Enc;
	}

	internal class Manifest
	{
		public string Version = "";
		public byte[] Raw;
		public byte[] Sig;
		public readonly List<ManifestEntry> Files = new List<ManifestEntry>();
		public readonly List<ManifestEntry> Res = new List<ManifestEntry>();

		public static Manifest Parse(byte[] raw, byte[] sig)
		{
			// The signature is checked over the raw bytes before any parsing, so unsigned content
			// is never interpreted.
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
				// Blank lines, such as after a trailing newline, are skipped.
				if (lines[i].Length == 0) continue;
				// There are at most five fields, so the path in the last field may contain spaces.
				string[] f = lines[i].Split(new char[] { ' ' }, 5);
				long size;
				if (f.Length != 5 || f[0].Length != 64 || !long.TryParse(f[1], out size) || size < 0 ||
					(f[2] != "z" && f[2] != "-") || (f[3] != "f" && f[3] != "r"))
					throw new InvalidDataException("bad line " + (i + 1) + " in the file list");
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
					// Resource names are 2 to 250 printable ASCII characters without separators,
					// colons or upper case. The size must be 1 to 4294967294.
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
					continue;
				}
				string path = f[4].Replace('/', '\\');
				// Wrapping in backslashes catches ".." at either end: "../a" becomes "\..\a\",
				// which is rejected.
				if (path.Length == 0 || path.IndexOf(':') >= 0 || path.StartsWith("\\") ||
					("\\" + path + "\\").IndexOf("\\..\\") >= 0)
					throw new InvalidDataException("unsafe path in the file list: " + f[4]);
				e.Path = path;
				m.Files.Add(e);
			}
			// The count in the header must equal the parsed entries, so a truncated list is
			// refused.
			if ((m.Files.Count + m.Res.Count).ToString() != lines[2].Substring(6).Trim())
				throw new InvalidDataException("the file list is cut off");
			return m;
		}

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
				// A malformed key or signature counts as a failed check rather than an error.
				return false;
			}
		}
	}
}
