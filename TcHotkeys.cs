using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TCPowerToys {
	/// <summary>
	/// Total Commander hotkeys of this program's commands: KEY=em_name lines in wincmd.ini's
	/// [Shortcuts], each calling the user command [em_name] in usercmd.ini beside it. KEY is the
	/// modifiers C, A and S, then + and the key, e.g. CA+D, S+F5, or F12 alone.
	/// </summary>
	internal static class TcHotkeys
	{
		private const string Shortcuts = "Shortcuts";

		public static Keys Current(string ini, TcCommand command) => Parse(TotalCommander.Values(ini, Shortcuts)
			.FirstOrDefault(v => v.Value.Equals(command.Name, StringComparison.OrdinalIgnoreCase)).Key ?? "");

		/// <summary>The command text that the key is bound to, null when it is free.</summary>
		public static string OtherAssignment(string ini, Keys key) =>
			TotalCommander.Values(ini, Shortcuts).FirstOrDefault(v => Parse(v.Key) == key).Value;

		/// <summary>A-Z, 0-9 and F1-F24 can take a hotkey.</summary>
		public static bool IsHotkey(Keys code) =>
			code is >= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9 or >= Keys.F1 and <= Keys.F24;

		public static string Format(Keys key)
		{
			string text = Settings.FormatItemKey(key & Keys.KeyCode);
			if ((key & Keys.Shift) != 0) text = "Shift+" + text;
			if ((key & Keys.Alt) != 0) text = "Alt+" + text;
			if ((key & Keys.Control) != 0) text = "Ctrl+" + text;
			return text;
		}

		/// <summary>
		/// Each command loses its old key lines; one with a key gets its user command and the key's
		/// line, which replaces any other binding of that key. Every other line stays as it was.
		/// </summary>
		public static void Apply(string ini, IEnumerable<(TcCommand Command, Keys Key)> commands)
		{
			List<string> shortcuts = TotalCommander.ReadLines(ini, out Encoding encoding);
			string userIni = Path.Combine(Path.GetDirectoryName(ini), "usercmd.ini");
			Encoding userEncoding = encoding;
			List<string> user = File.Exists(userIni) ? TotalCommander.ReadLines(userIni, out userEncoding) : new List<string> { "" };
			bool userChanged = false;
			foreach (var (command, key) in commands)
			{
				var (header, end) = TotalCommander.Section(shortcuts, Shortcuts);
				for (int i = end - 1; header >= 0 && i > header; i--)
				{
					var (text, value) = TotalCommander.Split(shortcuts[i]);
					if (text.Length > 0 && (value.Equals(command.Name, StringComparison.OrdinalIgnoreCase) || key != Keys.None && Parse(text) == key))
						shortcuts.RemoveAt(i);
				}
				if (key == Keys.None) continue;
				AddToSection(shortcuts, Shortcuts, IniText(key) + "=" + command.Name);
				var (userHeader, userEnd) = TotalCommander.Section(user, command.Name);
				if (userHeader >= 0) user.RemoveRange(userHeader + 1, userEnd - userHeader - 1);
				AddToSection(user, command.Name, "cmd=" + command.ExePath, "menu=" + command.Label);
				userChanged = true;
			}
			// The user commands are written first, so no key ever calls a command that is missing.
			if (userChanged) File.WriteAllText(userIni, string.Join("\r\n", user), userEncoding);
			File.WriteAllText(ini, string.Join("\r\n", shortcuts), encoding);
		}

		private static void AddToSection(List<string> lines, string section, params string[] added)
		{
			var (header, end) = TotalCommander.Section(lines, section);
			if (header < 0) lines.Insert(end++, "[" + section + "]");
			lines.InsertRange(end, added);
		}

		private static string IniText(Keys key)
		{
			string modifiers = ((key & Keys.Control) != 0 ? "C" : "") + ((key & Keys.Alt) != 0 ? "A" : "") + ((key & Keys.Shift) != 0 ? "S" : "");
			return (modifiers.Length > 0 ? modifiers + "+" : "") + Settings.FormatItemKey(key & Keys.KeyCode);
		}

		/// <summary>Modifiers in any order and case; Keys.None when the text isn't a hotkey.</summary>
		private static Keys Parse(string text)
		{
			int plus = text.IndexOf('+');
			string name = text[(plus + 1)..].Trim().ToUpperInvariant();
			Keys key = name.Length == 1 ? (Keys)name[0]
				: name.StartsWith("F") && int.TryParse(name[1..], out int f) ? Keys.F1 + f - 1 : Keys.None;
			if (!IsHotkey(key)) return Keys.None;
			foreach (char c in text[..Math.Max(plus, 0)].ToUpperInvariant())
			{
				Keys modifier = c switch { 'C' => Keys.Control, 'A' => Keys.Alt, 'S' => Keys.Shift, _ => Keys.None };
				if (modifier == Keys.None) return Keys.None;
				key |= modifier;
			}
			return key;
		}
	}
}
