using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TCPowerToys {
	/// <summary>
	/// What the Drive Menu's items stand for on this machine: its drives and the icons of drives,
	/// plugins and folders.
	/// </summary>
	internal static class MenuItems
	{
		/// <summary>
		/// Icons by plugin file or folder. Each input keeps its Image, because the editor's image list
		/// adds every distinct Image once and never removes one.
		/// </summary>
		private static readonly Dictionary<string, Image> icons = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>Drive-letter drives only, ready or not.</summary>
		public static IEnumerable<DriveInfo> Drives() =>
			DriveInfo.GetDrives().Where(d => d.Name.Length >= 2 && char.IsLetter(d.Name[0]) && d.Name[1] == ':');

		public static string DriveLabel(DriveInfo info) => info.IsReady ? info.VolumeLabel : "";

		/// <summary>The SHSTOCKICONID values of the drive types' icons.</summary>
		public static Image DriveIcon(DriveType type) => Icons.Stock(type switch
		{
			DriveType.Removable => 7u,
			DriveType.Network => 9u,
			DriveType.CDRom => 11u,
			DriveType.Ram => 12u,
			_ => 8u,
		});

		public static Image PluginIcon(nint window, string wincmdIni, string name)
		{
			string ini = TotalCommander.FindWincmdIni(window, wincmdIni);
			string file = ini == null ? null : TotalCommander.Values(ini, "FileSystemPlugins")
				.FirstOrDefault(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
			return file == null ? null : Cached(TotalCommander.Expand(file, TotalCommander.Folder(window)),
				path => NativeMethods.ExtractIconEx(path, 0, IntPtr.Zero, out IntPtr icon, 1) > 0 ? Icons.FromHandle(icon) : null);
		}

		/// <summary>A plugin path (\\\Plugin\folder) shows its plugin's icon, any other the shell's icon of that folder.</summary>
		public static Image PathIcon(nint window, string wincmdIni, string path)
		{
			string plugin = path.StartsWith(Settings.PluginRoot) ? path[Settings.PluginRoot.Length..].Split('\\')[0] : "";
			if (plugin.Length > 0) return PluginIcon(window, wincmdIni, plugin);
			return Cached(path, folder =>
			{
				var info = new NativeMethods.SHFILEINFO();
				return NativeMethods.SHGetFileInfo(folder, 0, ref info, (uint)Marshal.SizeOf(info), NativeMethods.SHGSI_ICON | NativeMethods.SHGSI_SMALLICON) != IntPtr.Zero
					? Icons.FromHandle(info.hIcon) : null;
			});
		}

		private static Image Cached(string key, Func<string, Image> load)
		{
			if (!icons.TryGetValue(key, out Image image)) icons[key] = image = load(key);
			return image;
		}
	}
}
