/*
 * Runs one update pass in the background while the window shows its progress, and enables Play
 * only when the pass allows it. The constructor reads launcher/launcher.ini under the game folder
 * and builds the Updater. OnShown starts the updater's Run on a background thread and starts a 200
 * ms timer. Each tick, ShowProgress polls the updater and invalidates the form, so OnPaint redraws
 * the bar from the updater's counters. Once Finished is set, the tick stops the timer and fills
 * the version label, the file list and Play's state. Closing the form calls the updater's Stop,
 * which is the only call the form makes into the running pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Graphite
{
	// The launcher's window: the update pass runs in the background, its bar is painted by the form below the pages,
	// and Play starts the game once the pass allows it.
	internal class LauncherForm : Form
	{
		// No dialog is shown (the screenshot run).
		public static bool Quiet;
		// The page shown first: "home" or "files".
		public string ShotPage;

		readonly string gameDir;
		readonly bool full;
		readonly Updater updater;
		readonly TabControl pages = new TabControl();
		readonly Label version = new Label();
		readonly Button play = new Button();
		readonly ListBox files = new ListBox();
		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

		public LauncherForm(string gameDir, string args, bool updated)
		{
			this.gameDir = gameDir;
			// Padding with spaces makes the flag match only as a whole word: "--game-dir x --full"
			// becomes " --game-dir x --full ", which contains " --full ", while "--fuller" does
			// not match.
			full = (" " + args + " ").Contains(" --full ");
			Settings settings = Settings.Load(Path.Combine(gameDir, "launcher", "launcher.ini"));
			// The URL from the settings file wins, and Program.DefaultUpdateUrl is used only when
			// the file names none.
			updater = new Updater(
				gameDir,
				settings.UpdateUrl ?? Program.DefaultUpdateUrl,
				settings.Update,
				Application.ExecutablePath,
				args,
				updated);

			Text = "FenraTor";
			ClientSize = new Size(560, 360);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			DoubleBuffered = true;
			// The bottom padding keeps the docked tabs above the strip where OnPaint draws the
			// bar. At 360 pixels high, the bar spans y 324 to 348, which lies inside the padded
			// band from 312 to 360.
			Padding = new Padding(0, 0, 0, 48);     // the bar's strip

			TabPage home = new TabPage("Home");
			// Page names are the keys that OnShown matches against ShotPage.
			home.Name = "home";
			version.Location = new Point(16, 16);
			version.AutoSize = true;
			// This name lets callers find the button with Controls.Find.
			play.Name = "play";
			play.Text = "Play";
			play.Enabled = false;
			play.Size = new Size(120, 40);
			play.Location = new Point(412, 216);
			play.Click += delegate { Play(); };
			home.Controls.Add(version);
			home.Controls.Add(play);
			TabPage filesPage = new TabPage("Files");
			filesPage.Name = "files";
			files.Dock = DockStyle.Fill;
			filesPage.Controls.Add(files);
			pages.TabPages.Add(home);
			pages.TabPages.Add(filesPage);
			pages.Dock = DockStyle.Fill;
			Controls.Add(pages);

			timer.Interval = 200;
			timer.Tick += delegate { ShowProgress(); };
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// A null or unknown page name leaves the first tab selected.
			if (ShotPage != null && pages.TabPages.ContainsKey(ShotPage)) pages.SelectedTab = pages.TabPages[ShotPage];
			// As a background thread, the pass cannot keep the process alive after the window
			// closes.
			Thread pass = new Thread(delegate () { updater.Run(full); });
			pass.IsBackground = true;
			pass.Start();
			timer.Start();
		}

		// The bar is repainted while the pass runs, and once more when it has finished.
		void ShowProgress()
		{
			if (updater.Finished)
			{
				// The timer stops first, so the finished branch runs on a single tick.
				timer.Stop();
				// An empty version text is shown as "unknown".
				version.Text = "Version " + (updater.VersionText.Length > 0 ? updater.VersionText : "unknown");
				files.Items.Clear();
				foreach (string f in updater.Applied) files.Items.Add(f);
				play.Enabled = updater.PlayOk;
			}
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// With the 560 by 360 client area, the bar is at x 12, y 324, and is 536 by 24 pixels.
			Rectangle bar = new Rectangle(12, ClientSize.Height - 36, ClientSize.Width - 24, 24);
			long done = updater.Done, total = updater.Total;
			// When no byte total is known, the bar falls back to file counts.
			if (total == 0)
			{
				done = updater.FilesDone;
				total = updater.FilesTotal;
			}
			// The fraction is capped at 1. With no total at all, the bar stays empty until the
			// pass finishes and then fills. For example, 3 of 4 files gives 0.75, which is 402
			// pixels of fill.
			double part = total > 0 ? Math.Min(1.0, (double)done / total) : (updater.Finished ? 1.0 : 0.0);
			e.Graphics.FillRectangle(Brushes.Gainsboro, bar);
			e.Graphics.FillRectangle(Brushes.LightSteelBlue, bar.X, bar.Y, (int)(bar.Width * part), bar.Height);
			TextRenderer.DrawText(e.Graphics, updater.Label + "   " + updater.Right(), Font, bar,
				updater.Problem ? Color.Red : Color.Black, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
		}

		void Play()
		{
			try
			{
				// The game starts directly, with the game folder as its working directory. The
				// form closes only if the start did not throw.
				Process.Start(new ProcessStartInfo(Path.Combine(gameDir, "SFrame.exe"))
				{
					WorkingDirectory = gameDir,
					UseShellExecute = false,
				});
				Close();
			}
			catch (Exception e)
			{
				// On failure the window stays open, so the user can try again.
				if (!Quiet) MessageBox.Show("The game could not be started: " + e.Message, "FenraTor");
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The pass is told to stop before the form finishes closing.
			updater.Stop();
			base.OnFormClosing(e);
		}
	}
}
