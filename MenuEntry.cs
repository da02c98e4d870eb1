using System;
using System.Windows.Forms;

namespace TCPowerToys {
	/// <summary>
	/// One item of the Drive Menu. Records, so that menus compare by value.
	/// </summary>
	internal abstract record MenuEntry
	{
		public bool Enabled { get; init; } = true;
		/// <summary>The key that chooses the item while the menu is open.</summary>
		public Keys Key { get; init; } = Keys.None;
	}

	internal sealed record SeparatorEntry : MenuEntry;

	/// <summary>Where drives that aren't listed are added.</summary>
	internal sealed record DrivesEntry : MenuEntry;

	/// <summary>Where file system plugins that aren't listed are added.</summary>
	internal sealed record PluginsEntry : MenuEntry;

	/// <summary>A drive such as "C:".</summary>
	internal sealed record DriveEntry(string Letter) : MenuEntry;

	/// <summary>A file system plugin, opened at \\\Name\.</summary>
	internal sealed record PluginEntry(string Name) : MenuEntry;

	/// <summary>A folder, UNC path or plugin path.</summary>
	internal sealed record PathEntry(string Name, string Path) : MenuEntry
	{
		public string ExpandedPath => Environment.ExpandEnvironmentVariables(Path);
	}
}
