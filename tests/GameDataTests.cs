/*
 * Builds file lists whose resource entries carry one of four fixed byte blocks, then drives the
 * updater's private CheckRes and ApplyRes on fresh Updaters. Update lays into launcher/update each
 * object the check asks for, and then installs, so later checks see the resulting index. The tests
 * read the index and the data files directly to see where each record landed and how it was
 * stored. The last test drives ArcSpace's placement on its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Graphite.Tests
{
	// The game data (index and 8 data files) through Updater's CheckRes and ApplyRes, with a file list built in memory.
	public class GameDataTests
	{
		static readonly byte[] Music = Help.Bytes("music ", 300), Map = Help.Bytes("map ", 500), Ui = Help.Bytes("ui ", 200),
			Changed = Help.Bytes("changed map ", 400);

		static Manifest List(params string[] namesAndData)
		{
			Manifest m = new Manifest();
			// Arguments alternate name and data key, so List("a.bin", "music") makes one resource
			// entry; an odd count runs past the end of the array.
			for (int i = 0; i < namesAndData.Length; i += 2) m.Res.Add(Help.Entry(namesAndData[i], Content(namesAndData[i + 1]), true));
			return m;
		}

		static byte[] Content(string which)
		{
			// Any key other than music, map or ui selects Changed, which is how "changed" picks
			// it.
			return which == "music" ? Music : which == "map" ? Map : which == "ui" ? Ui : Changed;
		}

		static Manifest Three()
		{
			return List("music.ogg", "music", "map.bin", "map", "ui.txt", "ui");
		}

		// The names the check finds to write.
		static string[] Need(object plan)
		{
			// Sorting makes the assertions independent of the plan's order.
			return Help.Field<List<ManifestEntry>>(plan, "Need").Select(e => e.Path).OrderBy(p => p).ToArray();
		}

		// Checks, lays the objects the check asks for as Download leaves them, and installs.
		static object Update(string dir, Manifest m)
		{
			Updater u = Help.NewUpdater(dir);
			object plan = Help.Call(u, "CheckRes", m, false);
			foreach (ManifestEntry e in Help.Field<List<ManifestEntry>>(plan, "Need"))
				Help.Lay(dir, new[] { Music, Map, Ui, Changed }.Single(d => Help.Sha(d) == e.Sha));
			Help.Call(u, "ApplyRes", plan);
			return plan;
		}

		static object Check(string dir, Manifest m, bool full)
		{
			return Help.Call(Help.NewUpdater(dir), "CheckRes", m, full);
		}

		[Fact]
		public void EmptyFolderGetsEveryResourceAndPlainAndXoredRecordsCheckGood()
		{
			string dir = Help.NewDir();
			Assert.Equal(new[] { "map.bin", "music.ogg", "ui.txt" }, Need(Update(dir, Three())));

			Assert.Empty(Need(Check(dir, Three(), false)));
			Assert.Empty(Need(Check(dir, Three(), true)));
			Assert.Equal(3, Arc.ReadIndex(dir).Count);
			// Music is stored byte for byte, while the map's stored bytes differ from its source,
			// yet both records check good.
			Assert.Equal(Music, Stored(dir, "music.ogg", Music.Length));
			Assert.NotEqual(Map, Stored(dir, "map.bin", Map.Length));
		}

		static byte[] Stored(string dir, string name, int size)
		{
			// Records are looked up by the encoded name, not the plain one.
			ArcEntry e = Arc.ReadIndex(dir).Single(r => r.Enc == Arc.Encode(name));
			using (FileStream fs = File.OpenRead(Arc.DataPath(dir, e.File)))
			{
				byte[] buf = new byte[size];
				fs.Seek(e.Offset, SeekOrigin.Begin);
				fs.Read(buf, 0, size);
				return buf;
			}
		}

		[Fact]
		public void ChangedResourceIsWrittenAgainAndUnlistedOneDropped()
		{
			string dir = Help.NewDir();
			Update(dir, Three());
			Manifest next = List("music.ogg", "music", "map.bin", "changed");

			object plan = Update(dir, next);
			Assert.Equal(new[] { "map.bin" }, Need(plan));
			// Drop counts the records removed: ui.txt is absent from the new list.
			Assert.Equal(1, Help.Field<int>(plan, "Drop"));
			Assert.Equal(2, Arc.ReadIndex(dir).Count);
			Assert.Empty(Need(Check(dir, next, true)));
		}

		[Fact]
		public void DamagedIndexMakesEveryResourceWrittenAgain()
		{
			string dir = Help.NewDir();
			Update(dir, Three());
			// The header line survives, but the record that follows cannot be read.
			File.WriteAllText(Arc.IndexPath(dir), "elemental-index 1\nnot a record\n");

			Assert.Equal(new[] { "map.bin", "music.ogg", "ui.txt" }, Need(Update(dir, Three())));
			Assert.Empty(Need(Check(dir, Three(), true)));
		}

		[Fact]
		public void SpaceIsTakenFromTheFirstGapThatHoldsItElseAtTheEnd()
		{
			List<ArcEntry> records = new List<ArcEntry>
			{
				new ArcEntry { Offset = 30, Size = 10 },
				new ArcEntry { Offset = 0, Size = 10 },
				new ArcEntry { Offset = 12, Size = 13 },
			};
			ArcSpace space = new ArcSpace(records);
			// The records cover 0..10, 12..25 and 30..40, which leaves gaps of 2 bytes at 10 and 5
			// bytes at 25. A request for 6 fits no gap, so it goes at 40 and the end moves to 46.
			// A request for 5 fills the gap at 25. A request for 2 fills the gap at 10. With no
			// gaps left, a request for 1 lands at 46.
			Assert.Equal(40, space.Take(6));    // no gap holds 6: after the last record
			Assert.Equal(25, space.Take(5));    // the gap 25..30 exactly
			Assert.Equal(10, space.Take(2));    // the gap 10..12
			Assert.Equal(46, space.Take(1));
		}
	}
}
