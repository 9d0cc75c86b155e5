/*
 * Entry point of the launcher. It reads the command line, hands --make-manifest to Manifest.Make,
 * and otherwise takes a named mutex for the game folder before doing any work. With --update-only
 * it runs an Updater without a window and turns its result into the exit code. With --screenshot
 * it renders the launcher window off-screen to a PNG and quits; otherwise it runs the launcher
 * window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Graphite
{
	internal static class Program
	{
		// The update server's address where launcher.ini sets none.
		internal const string DefaultUpdateUrl = "https://update.calriria.example/";

		[STAThread]
		private static int Main(string[] args)
		{
			// Defaults to the executable's folder; --game-dir overrides it and is forwarded with
			// the trimmed value in quotes.
			string gameDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
			bool updated = false;
			bool updateOnly = false;
			bool full = false;
			string screenshotPath = null;
			string screenshotPage = null;
			StringBuilder forwardArgs = new StringBuilder();
			// Unknown arguments are ignored, as is an option that has no value after it. --updated
			// and the screenshot options are not added to forwardArgs.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--game-dir" && i + 1 < args.Length)
				{
					gameDir = args[++i].TrimEnd('\\');
					forwardArgs.Append(" --game-dir \"" + gameDir + "\"");
				}
				else if (args[i] == "--updated")
				{
					updated = true;
				}
				else if (args[i] == "--update-only")
				{
					updateOnly = true;
					forwardArgs.Append(" --update-only");
				}
				else if (args[i] == "--full")
				{
					full = true;
					forwardArgs.Append(" --full");
				}
				else if (args[i] == "--screenshot" && i + 1 < args.Length)
				{
					screenshotPath = args[++i];
				}
				else if (args[i] == "--screenshot-page" && i + 1 < args.Length)
				{
					screenshotPage = args[++i];
				}
			}
			// Matched only as the first argument; Make reads its operands by position, so the
			// mutex and network setup below never apply to it.
			if (args.Length > 0 && args[0] == "--make-manifest")
			{
				return Manifest.Make(args);
			}
			try
			{
				// If the runtime rejects one of these protocol values, the assignment throws and
				// the existing defaults stay.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			}
			catch (Exception)
			{
			}
			ServicePointManager.DefaultConnectionLimit = 8;
			ServicePointManager.Expect100Continue = false;
			string pathHash;
			using (MD5 md5 = MD5.Create())
			{
				// The mutex name comes from the MD5 of the lower-cased full path, so "C:\Game" and
				// "c:\game" share one lock while any other folder gets its own.
				pathHash = Updater.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(gameDir).ToLowerInvariant())));
			}
			Mutex mutex = new Mutex(false, "FenraTor_" + pathHash);
			bool acquired;
			try
			{
				// With --updated it waits up to 15 seconds for the previous holder to release the
				// mutex; otherwise it tries once without waiting.
				acquired = mutex.WaitOne(updated ? 15000 : 0);
			}
			catch (AbandonedMutexException)
			{
				// A holder that exited without releasing still passes ownership to this thread, so
				// startup goes on.
				acquired = true;
			}
			if (!acquired)
			{
				if (!updateOnly)
				{
					MessageBox.Show("The launcher is already open for this folder.", "FenraTor");
				}
				// Exit code 2 means another launcher holds this folder; in update-only mode no
				// message box is shown.
				return 2;
			}
			try
			{
				if (updateOnly)
				{
					Settings settings = Settings.Load(Path.Combine(gameDir, "launcher", "launcher.ini"));
					Updater updater = new Updater(
						gameDir,
						settings.UpdateUrl ?? DefaultUpdateUrl,
						settings.Update,
						Application.ExecutablePath,
						forwardArgs.ToString().Trim(),
						updated);
					updater.Run(full);
					// Returns 0 only when the updater's PlayOk is set and Problem is not;
					// otherwise it returns 1.
					return (updater.PlayOk && !updater.Problem) ? 0 : 1;
				}
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				if (screenshotPath != null)
				{
					LauncherForm.Quiet = true;
					LauncherForm launcherForm = new LauncherForm(
						gameDir,
						forwardArgs.ToString().Trim(),
						updated);
					launcherForm.StartPosition = FormStartPosition.Manual;
					// Placed far off-screen and kept out of the taskbar, so the window is rendered
					// for the capture without being visible.
					launcherForm.Location = new Point(-6000, -6000);
					launcherForm.ShowInTaskbar = false;
					if (screenshotPage != null)
					{
						launcherForm.ShotPage = screenshotPage;
					}
					System.Windows.Forms.Timer shotTimer = new System.Windows.Forms.Timer();
					// Three seconds after start, the client area is drawn to a bitmap and saved as
					// a PNG, and the form is closed; this ends Application.Run, which then returns
					// 0.
					shotTimer.Interval = 3000;
					shotTimer.Tick += delegate
					{
						shotTimer.Stop();
						using (Bitmap bitmap = new Bitmap(launcherForm.ClientSize.Width, launcherForm.ClientSize.Height))
						{
							launcherForm.DrawToBitmap(bitmap, new Rectangle(Point.Empty, launcherForm.ClientSize));
							bitmap.Save(screenshotPath, System.Drawing.Imaging.ImageFormat.Png);
						}
						launcherForm.Close();
					};
					shotTimer.Start();
					Application.Run(launcherForm);
					return 0;
				}
				Application.Run(new LauncherForm(
					gameDir,
					forwardArgs.ToString().Trim(),
					updated));
				return 0;
			}
			finally
			{
				// Keeps the mutex object reachable until Main ends, so the garbage collector
				// cannot finalize it and drop the lock while the launcher runs.
				GC.KeepAlive(mutex);
			}
		}
	}
}
