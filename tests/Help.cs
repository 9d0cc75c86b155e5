/*
 * Gives every test its own temporary game folder with a launcher subfolder, which is where the ini
 * is read and update.log is written. RunLauncher starts the built executable from the test output
 * folder and waits for its exit code. Call and Field reach private members, and Call rethrows the
 * real exception so assertions see it. Server listens on a port chosen by FreePort and answers
 * requests on its own thread until disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Graphite.Tests
{
	// What the tests share: game folders, the launcher run as a user runs it, Updater's own steps reached by reflection,
	// and a small update server on 127.0.0.1.
	internal static class Help
	{
		public static string NewDir()
		{
			// A GUID in "N" form is 32 hex digits with no hyphens, so concurrent tests never share
			// a folder.
			string dir = Path.Combine(Path.GetTempPath(), "fenrator-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "launcher"));
			return dir;
		}

		public static void Ini(string gameDir, string text)
		{
			File.WriteAllText(Path.Combine(gameDir, "launcher", "launcher.ini"), text);
		}

		public static string Log(string gameDir)
		{
			return File.ReadAllText(Path.Combine(gameDir, "launcher", "update.log"));
		}

		// FenraTor.exe started with these arguments; its exit code.
		public static int RunLauncher(string args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenraTor.exe");
			// The call blocks until the launcher exits, so the returned exit code is final.
			using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
			{
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		// A port of 127.0.0.1 where nothing listens.
		public static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is read back before the listener
			// releases it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static byte[] Bytes(string text, int repeat = 1)
		{
			StringBuilder sb = new StringBuilder();
			// Bytes("ab", 3) gives "ababab", 6 bytes of UTF-8.
			for (int i = 0; i < repeat; i++) sb.Append(text);
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		public static string Sha(byte[] data)
		{
			// The digest uses the updater's own hex form, so it matches both entry digests and
			// object file names.
			using (SHA256 sha = SHA256.Create()) return Updater.Hex(sha.ComputeHash(data));
		}

		public static ManifestEntry Entry(string path, byte[] data, bool res = false)
		{
			return new ManifestEntry { Sha = Sha(data), Size = data.Length, Path = path, Res = res };
		}

		public static Updater NewUpdater(string gameDir, string url = "http://127.0.0.1:9/")
		{
			// The updater gets updates on, no arguments, not a post-update run, and a launcher
			// path inside the game folder.
			return new Updater(gameDir, url, true, Path.Combine(gameDir, "FenraTor.exe"), "", false);
		}

		// An object in launcher/update/, as Download leaves it.
		public static void Lay(string gameDir, byte[] data)
		{
			string dir = Path.Combine(gameDir, "launcher", "update");
			Directory.CreateDirectory(dir);
			// Objects are named by their digest alone.
			File.WriteAllBytes(Path.Combine(dir, Sha(data)), data);
		}

		// A private member of the Updater (or of its plan), with the exception it throws.
		public static object Call(object target, string method, params object[] args)
		{
			try
			{
				// Only non-public instance methods are searched, and a wrong name makes GetMethod
				// return null.
				return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				// The rethrow keeps the inner exception's type and stack, so Assert.Throws sees,
				// for example, an IOException. The following throw is never reached.
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		public static T Field<T>(object target, string name)
		{
			// Both public and non-public instance fields are searched, and T must match the
			// field's type.
			return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
		}
	}

	// Serves a folder over http on 127.0.0.1, with "Range: bytes=N-" answered by 206; the ranges asked for are kept.
	internal sealed class Server : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly string root;
		public readonly string Url;
		/// <summary>
		/// Ranges is written under its own lock because Serve runs on another thread.
		/// </summary>
		public readonly List<string> Ranges = new List<string>();

		public Server(string root)
		{
			this.root = root;
			Url = "http://127.0.0.1:" + Help.FreePort() + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			for (;;)
			{
				HttpListenerContext c;
				// GetContext throws once Dispose closes the listener, which ends the loop.
				try { c = listener.GetContext(); }
				catch (Exception) { return; }
				// A URL path such as /objects/ab/abcd maps to root\objects\ab\abcd.
				string path = Path.Combine(root, c.Request.Url.AbsolutePath.TrimStart('/'));
				string range = c.Request.Headers["Range"];
				if (!File.Exists(path))
					c.Response.StatusCode = 404;
				else
				{
					byte[] data = File.ReadAllBytes(path);
					int from = 0;
					if (range != null)
					{
						lock (Ranges) Ranges.Add(range);
						// Substring(6) skips "bytes=", so "bytes=600-" gives 600. Only open-ended
						// ranges are parsed.
						from = int.Parse(range.Substring(6).TrimEnd('-'));
						c.Response.StatusCode = 206;
						// For a 1500-byte file from 600, this sends "bytes 600-1499/1500" and 900
						// bytes of body.
						c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
					}
					c.Response.ContentLength64 = data.Length - from;
					c.Response.OutputStream.Write(data, from, data.Length - from);
				}
				c.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
