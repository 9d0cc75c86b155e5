/*
 * Runs the built launcher as its own process with --update-only, --make-manifest or --screenshot,
 * then checks the exit code, the text of update.log and the files left behind. The file-list test
 * makes a signed list with a fresh key, checks its signature, lines and objects, and then serves
 * that folder to a second game folder. Two tests create LauncherForm in-process: one pumps
 * messages until Play is enabled and clicks it, the other compares a screenshot with the form's
 * size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Graphite.Tests
{
	// The launcher as its users start it.
	public class LauncherTests
	{
		[Fact]
		public void HeadlessUpdateWithoutAServerExitsOneAndRemovesOldLaunchers()
		{
			string dir = Help.NewDir();
			// The port comes from FreePort, so nothing answers: the run exits 1 and the log names
			// the server error.
			Help.Ini(dir, "UpdateUrl=http://127.0.0.1:" + Help.FreePort() + "/\n");
			// A leftover .old launcher is removed even when the update fails.
			File.WriteAllText(Path.Combine(dir, "FenraTor.exe.old"), "left over");

			Assert.Equal(1, Help.RunLauncher("--update-only --game-dir \"" + dir + "\""));
			Assert.Contains("update server: ", Help.Log(dir));
			Assert.False(File.Exists(Path.Combine(dir, "FenraTor.exe.old")));
		}

		[Fact]
		public void UpdatesOffInLauncherIniExitsZero()
		{
			string dir = Help.NewDir();
			// A section header and spaces around '=' are accepted.
			Help.Ini(dir, "[launcher]\nupdate = false\n");

			Assert.Equal(0, Help.RunLauncher("--update-only --game-dir \"" + dir + "\""));
			Assert.Contains("updates are off", Help.Log(dir));
		}

		[Fact]
		public void DeveloperFolderTurnsUpdatesOff()
		{
			string dir = Help.NewDir();
			// The folder's presence alone turns updates off, with exit 0 and a log line naming it.
			Directory.CreateDirectory(Path.Combine(dir, "DevResource"));

			Assert.Equal(0, Help.RunLauncher("--update-only --game-dir \"" + dir + "\""));
			Assert.Contains("DevResource", Help.Log(dir));
		}

		[Fact]
		public void SettingsReadKeysWithoutCaseAndPassOverCommentsAndSections()
		{
			string dir = Help.NewDir();
			string ini = Path.Combine(dir, "launcher", "launcher.ini");
			// A missing file gives the defaults: updates on and no URL.
			Settings missing = Settings.Load(ini);
			Assert.True(missing.Update);
			Assert.Null(missing.UpdateUrl);

			// The ';' line is skipped even though it sets Update=0. The key matches regardless of
			// case, the value is trimmed, and a line without '=' is ignored.
			File.WriteAllText(ini, "; Update=0\n[main]\n\n  UPDATEURL = http://127.0.0.1:8000/  \nnot a setting\n");
			Settings s = Settings.Load(ini);
			Assert.True(s.Update);
			Assert.Equal("http://127.0.0.1:8000/", s.UpdateUrl);

			// "0" reads as false.
			File.WriteAllText(ini, "update=0\n");
			Assert.False(Settings.Load(ini).Update);
		}

		[Fact]
		public void MadeFileListHoldsEveryObjectAndIsRefusedWithoutTheLaunchersKey()
		{
			string game = Help.NewDir();
			Directory.CreateDirectory(Path.Combine(game, "sub"));
			Directory.CreateDirectory(Path.Combine(game, "DevResource"));
			File.WriteAllText(Path.Combine(game, "a.txt"), "alpha");
			File.WriteAllBytes(Path.Combine(game, "sub", "b.bin"), Help.Bytes("0123456789", 1000));
			File.WriteAllText(Path.Combine(game, "DevResource", "icon.png"), "icon");
			File.WriteAllText(Path.Combine(game, "data.idx"), "packed game data");
			string key = Path.Combine(game, "launcher", "key.xml");
			string server = Path.Combine(game, "launcher", "server");
			string publicKey;
			// The private key goes to key.xml for the launcher, and only the public half is kept
			// to verify the result.
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
			{
				File.WriteAllText(key, rsa.ToXmlString(true));
				publicKey = rsa.ToXmlString(false);
			}

			// Without the key and server paths, the run exits 1.
			Assert.Equal(1, Help.RunLauncher("--make-manifest \"" + game + "\""));
			Assert.Equal(0, Help.RunLauncher("--make-manifest \"" + game + "\" \"" + key + "\" \"" + server + "\""));

			// The signature covers the SHA-256 digest of the unpacked list, not the gzip bytes.
			byte[] raw = Gunzip(File.ReadAllBytes(Path.Combine(server, "manifest.gz")));
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			using (SHA256 sha = SHA256.Create())
			{
				rsa.FromXmlString(publicKey);
				Assert.True(rsa.VerifyHash(sha.ComputeHash(raw), CryptoConfig.MapNameToOID("SHA256"), File.ReadAllBytes(Path.Combine(server, "manifest.sig"))));
			}
			string[] lines = Encoding.UTF8.GetString(raw).TrimEnd('\n').Split('\n');
			// The header is checked, then a count of three files. The 10000-byte repetitive file
			// is marked 'z', the short text '-', and the file from the developer folder appears as
			// an 'r' line under its bare name.
			Assert.Equal("elemental-manifest 2", lines[0]);
			Assert.Equal("files 3", lines[2]);
			Assert.Contains(lines, l => l.EndsWith(" z f sub/b.bin"));
			Assert.Contains(lines, l => l.EndsWith(" - f a.txt"));
			Assert.Contains(lines, l => l.EndsWith(" r icon.png"));
			// From the fourth line on, each line holds digest, size and packing flag. Its object
			// lies under objects/<first two digest characters>/<digest>, with .gz added when
			// packed.
			for (int i = 3; i < lines.Length; i++)
			{
				string[] f = lines[i].Split(' ');
				string obj = Path.Combine(server, "objects", f[0].Substring(0, 2), f[0]);
				byte[] data = f[2] == "z" ? Gunzip(File.ReadAllBytes(obj + ".gz")) : File.ReadAllBytes(obj);
				Assert.Equal(f[0], Help.Sha(data));
				Assert.Equal(long.Parse(f[1]), data.Length);
			}

			// The list was signed with the test's own key, so a normal install rejects it and
			// writes no files.manifest.
			string dir = Help.NewDir();
			using (Server s = new Server(server))
			{
				Help.Ini(dir, "UpdateUrl=" + s.Url + "\n");
				Assert.Equal(1, Help.RunLauncher("--update-only --game-dir \"" + dir + "\""));
			}
			Assert.Contains("the file list has a bad signature", Help.Log(dir));
			Assert.False(File.Exists(Path.Combine(dir, "launcher", "files.manifest")));

			// a server that fails over https is not asked again over plain http
			string https = Help.NewDir();
			using (Server s = new Server(server))
			{
				// Substring(4) drops "http", so the URL becomes https on the same plain-http port.
				// The TLS request fails, and the log shows a server error rather than a signature
				// error.
				Help.Ini(https, "UpdateUrl=https" + s.Url.Substring(4) + "\n");
				Assert.Equal(1, Help.RunLauncher("--update-only --game-dir \"" + https + "\""));
			}
			Assert.Contains("update server: ", Help.Log(https));
			Assert.DoesNotContain("bad signature", Help.Log(https));
		}

		// Updater's own reader of the file list's gzip.
		static byte[] Gunzip(byte[] packed)
		{
			// Gunzip is a non-public static method of Updater.
			return (byte[])typeof(Updater).GetMethod("Gunzip", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { packed });
		}

		[Fact]
		public void WindowEnablesPlayOnceThePassIsDoneAndPlayStartsTheGame()
		{
			string dir = Help.NewDir();
			// With updates off, the pass finishes without any network use.
			Help.Ini(dir, "Update=0\n");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SFrame.exe"), Path.Combine(dir, "SFrame.exe"));
			string started = Path.Combine(dir, "SFrame.started");

			using (LauncherForm form = new LauncherForm(dir, "--game-dir \"" + dir + "\"", false))
			{
				Button play = (Button)form.Controls.Find("play", true)[0];
				Assert.False(play.Enabled);
				form.Show();
				// The loop waits up to 200 times 50 ms, about 10 seconds, and DoEvents lets the
				// timer ticks run.
				for (int i = 0; i < 200 && !play.Enabled; i++)
				{
					Application.DoEvents();
					Thread.Sleep(50);
				}
				Assert.True(play.Enabled);
				play.PerformClick();
				// Play closes the form once the game has started.
				Assert.False(form.Visible);
			}
			for (int i = 0; i < 200 && !File.Exists(started); i++) Thread.Sleep(50);
			// The marker must read the game folder followed by '|', which ties the start to the
			// working directory Play sets.
			Assert.Equal(dir + "|", File.ReadAllText(started).Trim());
		}

		[Fact]
		public void ScreenshotWritesAPngOfTheWindow()
		{
			string dir = Help.NewDir();
			Help.Ini(dir, "Update=0\n");
			string png = Path.Combine(dir, "shot.png");

			Assert.Equal(0, Help.RunLauncher("--game-dir \"" + dir + "\" --screenshot \"" + png + "\" --screenshot-page files"));
			// The screenshot must match the form's client size, 560 by 360.
			using (LauncherForm form = new LauncherForm(dir, "", false))
			using (Bitmap shot = new Bitmap(png))
				Assert.Equal(form.ClientSize, shot.Size);
		}
	}
}
