using System;
using System.IO;

namespace Graphite
{
	// launcher\launcher.ini: plain "key=value" lines. Update=0 or false turns updates off; UpdateUrl is the update server's
	// address. Keys are read without regard to case; blank lines, ";" comments and "[section]" lines are passed over.
	internal class Settings
	{
		public bool Update = true;
		public string UpdateUrl;

		public static Settings Load(string path)
		{
			Settings s = new Settings();
			// A missing file gives the defaults.
			if (!File.Exists(path)) return s;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith(";") || line.StartsWith("[") || eq < 0) continue;
				string key = line.Substring(0, eq).Trim();
				string value = line.Substring(eq + 1).Trim();
				if (key.Equals("Update", StringComparison.OrdinalIgnoreCase))
					s.Update = value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
				else if (key.Equals("UpdateUrl", StringComparison.OrdinalIgnoreCase))
					s.UpdateUrl = value.Length > 0 ? value : null;
			}
			return s;
		}
	}
}
