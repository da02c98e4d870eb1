/*
 * Loads, caches and writes an INI file that holds the wincmd.ini path, the theme, the drive bar
 * style and the Drive Menu entries. Current reads the first settings file that exists, including
 * ones left by an older program, and parses it again only when its path or last write time
 * changes. Parse collects the General keys and the menu lines, then turns each menu line into an
 * entry with ParseEntry, removing & markers when the file has no Version of 2 or more. Resolve
 * merges the saved menu with the drives and plugins found at run time. Save writes everything back
 * through FormatEntry and clears the cache so that the next read of Current reloads the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TCPowerToys {
	internal sealed class Settings
	{
		public const string FileName = "TCPowerToys.ini";
		/// <summary>
		/// Prefix of a file system plugin path; FormatEntry writes a plugin entry as this prefix,
		/// the name and a trailing backslash.
		/// </summary>
		public const string PluginRoot = @"\\\";

		/// <summary>
		/// Ends with Version=2, so a file written by Save is parsed without the legacy &amp;
		/// handling.
		/// </summary>
		private const string Header = @"; Total Commander PowerToys settings. Edit them in TCPowerToys.exe or here; changes apply the next time a tool runs.

[General]
; File format; files without it come from versions where & in a name marked an accelerator key.
Version=2
";

		// Version 1: Drive Menu names could contain & markers (an && was a literal &).
		// Version 2: keys are written as a leading "F|" instead.
		private const int FormatVersion = 2;

		private const string MenuHelp =
@"; Drive Menu items, top to bottom. A leading ! hides the item; a leading key and | (e.g. D|) chooses it
; with that key (A-Z, 0-9, F1-F12) while the menu is open.
;   C:             a drive
;   \\\Plugin\     a file system plugin
;   Name=path      a folder, UNC path or plugin path (\\\Plugin\folder); %VARIABLES% are expanded
;   -              separator
; Drives and plugins that aren't listed appear after the last listed drive or plugin.
";
		/// <summary>
		/// A-Z and 0-9 take their character codes as Keys values, so this holds 48 keys in menu order:
		/// letters, digits, then F1 to F12.
		/// </summary>
		public static readonly Keys[] ItemKeys = Enumerable.Range(0, 26).Select(i => (Keys)('A' + i))
			.Concat(Enumerable.Range(0, 10).Select(i => (Keys)('0' + i)))
			.Concat(Enumerable.Range(0, 12).Select(i => Keys.F1 + i)).ToArray();

		/// <summary>
		/// DefaultEntries parses this with ParseEntry; the trailing empty line yields null and is
		/// dropped.
		/// </summary>
		private const string DefaultMenu =
@"%Drives%
-
Desktop=%USERPROFILE%\Desktop
Downloads=%USERPROFILE%\Downloads
-
%Plugins%
-
Network Neighborhood=\\\
";

		/// <summary>
		/// Together with cachedPath and cachedStamp, this records which file and which write time
		/// the cached object came from.
		/// </summary>
		private static Settings cached;
		private static string cachedPath;
		private static DateTime cachedStamp;

		public string WincmdIniRaw { get; set; } = "";
		/// <summary>
		/// Wincmd.ini path with environment variables such as %COMMANDER_PATH% expanded.
		/// Empty if not set.
		/// </summary>
		public string WincmdIni => Environment.ExpandEnvironmentVariables(WincmdIniRaw);
		public ThemeMode Theme { get; set; } = ThemeMode.Auto;
		public List<MenuEntry> Menu { get; set; } = DefaultEntries();
		public DriveBar DriveBar { get; set; } = DriveBar.Compact;

		public static string ExeFolder => AppDomain.CurrentDomain.BaseDirectory;
		private static string RoamingFolder => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TC PowerToys");
		// Settings live next to the exe; if that folder is read-only (Program Files), in roaming AppData.
		public static string FilePath =>
			new[] { Path.Combine(ExeFolder, FileName), Path.Combine(RoamingFolder, FileName) }.FirstOrDefault(File.Exists)
			?? Path.Combine(ExeFolder, FileName);
		// Besides the current file, read the TCDriveMenu.ini left behind by an older program.
		private static string ReadPath => new[]
		{
			FilePath,
			Path.Combine(ExeFolder, "TCDriveMenu.ini"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TCDriveMenu", "TCDriveMenu.ini"),
		}.FirstOrDefault(File.Exists);

		public static Settings Current
		{
			get
			{
				try
				{
					string path = ReadPath;
					// With no file on disk, every call builds and caches a fresh default Settings.
					if (path == null) return cached = new Settings();
					var stamp = File.GetLastWriteTimeUtc(path);
					// A hand edit changes the write time, so the next read picks it up without
					// restarting.
					if (cached == null || path != cachedPath || stamp != cachedStamp)
					{
						cached = Parse(File.ReadAllLines(path));
						cachedPath = path;
						cachedStamp = stamp;
					}
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					// On a read failure the previously cached settings are kept if there are any;
					// otherwise the defaults are used.
					cached ??= new Settings();
				}
				return cached;
			}
		}

		private static Settings Parse(IEnumerable<string> lines)
		{
			// The menu starts empty rather than with the defaults, so a file without a menu
			// section gives an empty menu.
			var s = new Settings { Menu = new List<MenuEntry>() };
			string section = "";
			// Files without a Version key count as version 1, so their names get the legacy &
			// handling.
			int version = 1;
			var menuLines = new List<string>();
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					// Section names are compared in lower case; both the current and the older
					// section names are accepted, and lines in any other section are ignored.
					section = line[1..^1].Trim().ToLowerInvariant();
				}
				else if (line.Length > 0 && !line.StartsWith(";"))
				{
					if (section is "general" or "settings")
					{
						int i = line.IndexOf('=');
						if (i >= 0)
						{
							string key = line[..i].Trim();
							string value = line[(i + 1)..].Trim();
							if (key.Equals("WincmdIni", StringComparison.OrdinalIgnoreCase)) s.WincmdIniRaw = value;
							else if (key.Equals("Version", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int v)) version = v;
							else if (key.Equals("Theme", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(value, true, out ThemeMode t)) s.Theme = t;
							else if (key.Equals("DriveBar", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(value, true, out DriveBar b)) s.DriveBar = b;
						}
					}
					else if (section is "drivemenu" or "menu")
					{
						// Menu lines are only collected here, because the Version key that decides
						// how names are read may come later in the file.
						menuLines.Add(line);
					}
				}
			}
			// ParseEntry returns null for lines it rejects, and OfType drops them.
			s.Menu = menuLines.Select(l => ParseEntry(l, version < 2)).OfType<MenuEntry>().ToList();
			return s;
		}

		/// <summary>Version 1 wrote a literal & in a button name as && and marked accelerator keys with a single &.</summary>
		private static MenuEntry ParseEntry(string line, bool legacyNames = false)
		{
			if (line.Length == 0 || line.StartsWith(";")) return null;
			bool enabled = !line.StartsWith("!");
			// Trimming after the ! lets "! C:" parse the same as "!C:".
			if (!enabled) line = line[1..].Trim();
			// A leading key followed by | chooses the item: "D|Desktop", "F|C:".
			int bar = line.IndexOf('|');
			// At least one character must come before the |, and it must be a known key; otherwise
			// key stays None and the line is kept whole, so "Foo|Bar=x" becomes a path named
			// "Foo|Bar".
			Keys key = bar > 0 ? ParseItemKey(line[..bar].Trim()) : Keys.None;
			if (key != Keys.None) line = line[(bar + 1)..].Trim();
			MenuEntry entry;
			// The = is located before the type checks, so "Name=C:" is a path entry rather than a
			// drive.
			int eq = line.IndexOf('=');
			if (line == "-") entry = new SeparatorEntry();
			else if (line.Equals("%Drives%", StringComparison.OrdinalIgnoreCase)) entry = new DrivesEntry();
			else if (line.Equals("%Plugins%", StringComparison.OrdinalIgnoreCase)) entry = new PluginsEntry();
			else if (line.StartsWith(">") || line == "<") entry = null; // legacy submenu marker, ignored
			else if (eq > 0)
			{
				string name = line[..eq].Trim();
				// Example: "Tom && &Jerry" turns && into \0 to get "Tom \0 &Jerry", drops the
				// single & to get "Tom \0 Jerry", then restores "Tom & Jerry".
				if (legacyNames) name = name.Replace("&&", "\0").Replace("&", "").Replace("\0", "&");
				string path = line[(eq + 1)..].Trim();
				// An empty path after the = drops the line.
				entry = path is { Length: > 0 } ? new PathEntry(name, path) : null;
			}
			else if (line.Length == 2 && char.IsLetter(line[0]) && line[1] == ':'
				|| line.Length == 3 && char.IsLetter(line[0]) && line[1] == ':' && line[2] == '\\')
				entry = new DriveEntry(line[..2].ToUpperInvariant());
			else if (line.StartsWith(PluginRoot) && line[PluginRoot.Length..].TrimEnd('\\') is { Length: > 0 } plugin && plugin.IndexOf('\\') < 0)
				entry = new PluginEntry(plugin);
			else
			{
				// A path without a name takes its last segment, so "D:\Work\" becomes "Work";
				// "\\\Plugin\folder" also lands here, because its rest contains a backslash, and
				// is named "folder".
				string name = Path.GetFileName(line.TrimEnd('\\'));
				entry = new PathEntry(name is { Length: > 0 } ? name : line, line);
			}
			// A separator never keeps a key, even when the line had one.
			return entry is not null ? entry with { Enabled = enabled, Key = entry is SeparatorEntry ? Keys.None : key } : null;
		}

		/// <summary>"A" to "Z", "0" to "9" or "F1" to "F12"; case insensitive, Keys.None if not recognized.</summary>
		public static Keys ParseItemKey(string text)
		{
			// Each of the 48 keys is formatted and compared; FirstOrDefault yields 0, which is
			// Keys.None, when nothing matches.
			text = text.ToUpperInvariant();
			return ItemKeys.FirstOrDefault(k => FormatItemKey(k) == text);
		}

		/// <summary>
		/// Keys.D0 to D9 have the codes of '0' to '9', so the cast gives the digit; letters and F
		/// keys use their enum names, such as "A" and "F1".
		/// </summary>
		public static string FormatItemKey(Keys key) => key switch
		{
			Keys.None => "",
			>= Keys.D0 and <= Keys.D9 => ((char)key).ToString(),
			_ => key.ToString(),
		};

		/// <summary>
		/// Writes in the order ParseEntry reads: the !, then the key and |, then the text, for
		/// example "!D|Desktop=%USERPROFILE%\Desktop".
		/// </summary>
		private static string FormatEntry(MenuEntry entry)
		{
			string disabled = entry.Enabled ? "" : "!";
			string tag = entry.Key != Keys.None ? FormatItemKey(entry.Key) + "|" : "";
			string text = entry switch
			{
				DriveEntry d => d.Letter,
				PluginEntry p => PluginRoot + p.Name + "\\",
				PathEntry p => p.Name + "=" + p.Path,
				DrivesEntry => "%Drives%",
				PluginsEntry => "%Plugins%",
				_ => "-",
			};
			return disabled + tag + text;
		}

		public static List<MenuEntry> DefaultEntries() => DefaultMenu.Split('\n')
				.Select(l => ParseEntry(l.Trim())).OfType<MenuEntry>().ToList();

		/// <summary>
		/// Resolves "Drives" and "Plugins" entries: existing drives and file system plugins that were not
		/// listed are added at those markers, or without a marker after the last listed drive or plugin;
		/// list a drive to control its position or to hide it.
		/// </summary>
		public static List<MenuEntry> Resolve(IReadOnlyList<MenuEntry> menu, IEnumerable<string> drives, IEnumerable<string> plugins)
		{
			// Any listed drive, even a disabled one, keeps that drive from being added again; this
			// is how a drive is hidden.
			var listedDrives = menu.OfType<DriveEntry>();
			var driveItems = drives.Where(d => !listedDrives.Any(e => e.Letter.Equals(d, StringComparison.OrdinalIgnoreCase)))
				.Select(d => new DriveEntry(d.ToUpperInvariant())).ToList();
			var listedPlugins = menu.OfType<PluginEntry>();
			var pluginItems = plugins.Where(p => !listedPlugins.Any(e => e.Name.Equals(p, StringComparison.OrdinalIgnoreCase)))
				.Select(p => new PluginEntry(p)).ToList();

			// The drives marker decides where the extra drives go, otherwise the last drive entry (likewise with plugins).
			int driveSlot = Slot(menu, e => e is DrivesEntry, e => e is DriveEntry, 0);
			int pluginSlot = Slot(menu, e => e is PluginsEntry, e => e is PluginEntry, menu.Count);

			var result = new List<MenuEntry>();
			// The loop runs to menu.Count inclusive so that a slot equal to the count appends at
			// the end.
			for (int i = 0; i <= menu.Count; i++)
			{
				// Added items go before the entry at that index; when both slots are the same,
				// drives come before plugins.
				if (i == driveSlot) result.AddRange(driveItems);
				if (i == pluginSlot) result.AddRange(pluginItems);
				// The markers themselves are dropped from the result.
				if (i < menu.Count && menu[i] is not DrivesEntry && menu[i] is not PluginsEntry) result.Add(menu[i]);
			}
			return result;
		}

		private static int Slot(IReadOnlyList<MenuEntry> menu, Func<MenuEntry, bool> isMarker, Func<MenuEntry, bool> isMember, int fallback)
		{
			for (int i = 0; i < menu.Count; i++) if (isMarker(menu[i])) return i;
			for (int i = menu.Count - 1; i >= 0; i--) if (isMember(menu[i])) return i + 1;
			return fallback;
		}

		public void Save()
		{
			string text = Header
				+ $"; Full path to wincmd.ini. Leave empty to detect it automatically.\nWincmdIni={WincmdIniRaw.Trim()}\n"
				+ $"; Auto (dark when Total Commander is dark), Light or Dark.\nTheme={Theme}\n"
				+ $"; Free space bar of local drives in the Drive Menu: None, Explorer (on a second line), Compact or Info (free space and percentage, no bar).\nDriveBar={DriveBar}\n\n"
				+ $"[DriveMenu]\n{MenuHelp}{string.Concat(Menu.Select(e => FormatEntry(e) + "\n"))}";
			// The verbatim constants may already hold \r\n, so line endings are first collapsed to
			// \n to avoid writing \r\r\n.
			text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
			string path = FilePath;
			// UTF8Encoding(true) writes a byte order mark.
			try { File.WriteAllText(path, text, new UTF8Encoding(true)); }
			catch (UnauthorizedAccessException) when (Path.GetDirectoryName(path) != RoamingFolder.TrimEnd('\\'))
			{
				// The when filter above skips this fallback when the roaming folder itself was the
				// target, so that error is passed on.
				Directory.CreateDirectory(RoamingFolder);
				File.WriteAllText(Path.Combine(RoamingFolder, FileName), text, new UTF8Encoding(true));
			}
			// Clearing the cache makes the next read of Current parse the file just written.
			cached = null;
		}
	}
}
