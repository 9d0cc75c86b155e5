/*
 * Each test builds a game folder and a Manifest in memory, then calls the updater's private Check,
 * Download, Apply and RemoveObsolete through Help.Call. Check is run twice on one Updater to show
 * when its cached results are trusted. Download fetches from a local Server whose folder uses the
 * objects/<two characters>/<name> layout, and its results are read from launcher/update. Apply and
 * RemoveObsolete are then judged by the files left in the game folder and by Applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Graphite.Tests
{
	// The update pass behind the signature check: Updater's own steps with a file list built in memory.
	public class UpdaterTests
	{
		[Fact]
		public void CheckFindsMissingAndChangedFilesAndTrustsItsCacheUntilRepair()
		{
			string dir = Help.NewDir();
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			byte[] a = Help.Bytes("alpha"), b = Help.Bytes("bravo"), c = Help.Bytes("charlie");
			string aPath = Path.Combine(dir, "a.txt");
			File.WriteAllBytes(aPath, a);
			DateTime stamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			// A fixed write time lets the later rewrite restore it exactly.
			File.SetLastWriteTimeUtc(aPath, stamp);
			// c.txt exists with the same length but other bytes, so only its hash shows the
			// change.
			File.WriteAllBytes(Path.Combine(dir, "sub", "c.txt"), Help.Bytes("CHARLIE"));
			Manifest m = new Manifest();
			m.Files.Add(Help.Entry("a.txt", a));
			m.Files.Add(Help.Entry("b.txt", b));
			m.Files.Add(Help.Entry("sub\\c.txt", c));
			Updater u = Help.NewUpdater(dir);

			Func<bool, string[]> check = full => ((List<ManifestEntry>)Help.Call(u, "Check", m, full)).Select(e => e.Path).ToArray();
			// a.txt matches, b.txt is missing and c.txt differs.
			Assert.Equal(new[] { "b.txt", "sub\\c.txt" }, check(false));

			// a.txt changes behind the cache's back: same size, same date
			File.WriteAllBytes(aPath, Help.Bytes("ALPHA"));
			File.SetLastWriteTimeUtc(aPath, stamp);
			Assert.Equal(new[] { "b.txt", "sub\\c.txt" }, check(false));
			Assert.Equal(new[] { "a.txt", "b.txt", "sub\\c.txt" }, check(true));
		}

		[Fact]
		public void DownloadAcceptsPlainGzipAndContinuedObjectsByDigestAndRefusesAWrongOne()
		{
			string dir = Help.NewDir();
			string served = Path.Combine(dir, "launcher", "served");
			byte[] plain = Help.Bytes("plain object "), packed = Help.Bytes("packed object ", 500), resumed = Help.Bytes("resumed object ", 100);
			ManifestEntry pe = Help.Entry("plain.txt", plain), ze = Help.Entry("packed.txt", packed), re = Help.Entry("resumed.txt", resumed);
			// Z marks an entry whose object is served with .gz added to its name.
			ze.Z = true;
			Serve(served, pe.Sha, plain);
			using (MemoryStream ms = new MemoryStream())
			{
				// leaveOpen keeps the stream readable after disposing the gzip writer, which
				// writes the gzip trailer.
				using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(packed, 0, packed.Length);
				Serve(served, ze.Sha + ".gz", ms.ToArray());
			}
			Serve(served, re.Sha, resumed);
			string upd = Path.Combine(dir, "launcher", "update");
			Directory.CreateDirectory(upd);
			// The resumed object is 15 bytes times 100, which is 1500. Its first 600 bytes sit in
			// a .part file, so Download should ask only for "bytes=600-".
			File.WriteAllBytes(Path.Combine(upd, re.Sha + ".part"), resumed.Take(600).ToArray());

			using (Server s = new Server(served))
			{
				Updater u = Help.NewUpdater(dir, s.Url);
				Help.Call(u, "Download", new List<ManifestEntry> { pe, ze, re }, 0L);
				Assert.Equal(plain, File.ReadAllBytes(Path.Combine(upd, pe.Sha)));
				Assert.Equal(packed, File.ReadAllBytes(Path.Combine(upd, ze.Sha)));
				Assert.Equal(resumed, File.ReadAllBytes(Path.Combine(upd, re.Sha)));
				// Only the partly downloaded object sent a Range header.
				Assert.Equal(new[] { "bytes=600-" }, s.Ranges);

				ManifestEntry wrong = Help.Entry("wrong.txt", Help.Bytes("expected"));
				// The served bytes do not hash to the listed digest, so Download throws, naming
				// the path, and keeps no object.
				Serve(served, wrong.Sha, Help.Bytes("received"));
				IOException e = Assert.Throws<IOException>(() => Help.Call(u, "Download", new List<ManifestEntry> { wrong }, 0L));
				Assert.Contains("hash mismatch for wrong.txt", e.Message);
				Assert.False(File.Exists(Path.Combine(upd, wrong.Sha)));
			}
		}

		static void Serve(string served, string name, byte[] data)
		{
			// The first two characters of the name choose the subfolder.
			string dir = Path.Combine(served, "objects", name.Substring(0, 2));
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, name), data);
		}

		[Fact]
		public void ApplyPutsSharedObjectsInPlaceAndObsoleteFilesGoButTheLauncherStays()
		{
			string dir = Help.NewDir();
			byte[] data = Help.Bytes("shared content");
			// One object serves both entries, because they share a digest.
			Help.Lay(dir, data);
			File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
			File.WriteAllText(Path.Combine(dir, "FenraTor.exe"), "launcher");
			Manifest previous = new Manifest(), m = new Manifest();
			previous.Files.Add(Help.Entry("old.txt", Help.Bytes("old")));
			previous.Files.Add(Help.Entry("FenraTor.exe", Help.Bytes("launcher")));
			m.Files.Add(Help.Entry("sub\\one.txt", data));
			m.Files.Add(Help.Entry("two.txt", data));
			Updater u = Help.NewUpdater(dir);

			Help.Call(u, "Apply", new List<ManifestEntry>(m.Files));
			// old.txt is listed in the previous manifest but not the new one, so it goes. The
			// launcher executable is also missing from the new list, yet it stays.
			Help.Call(u, "RemoveObsolete", previous, m);

			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "sub", "one.txt")));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "two.txt")));
			// Applied lists paths in manifest order.
			Assert.Equal(new[] { "sub\\one.txt", "two.txt" }, u.Applied);
			Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
			Assert.True(File.Exists(Path.Combine(dir, "FenraTor.exe")));
		}
	}
}
