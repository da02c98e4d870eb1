using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TCPowerToys {
	/// <summary>
	/// Small icons of the Windows shell.
	/// </summary>
	internal static class Icons
	{
		private static readonly Dictionary<uint, Image> stock = new();

		/// <summary>The stock icon with that SHSTOCKICONID, kept per id; null where the shell has none.</summary>
		public static Image Stock(uint id)
		{
			if (!stock.TryGetValue(id, out Image image))
			{
				var info = new NativeMethods.SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.SHSTOCKICONINFO>() };
				stock[id] = image = NativeMethods.SHGetStockIconInfo(id, NativeMethods.SHGSI_ICON | NativeMethods.SHGSI_SMALLICON, ref info) == 0
					? FromHandle(info.hIcon) : null;
			}
			return image;
		}

		/// <summary>Copies an icon handle into an Image and frees the handle; null for no handle.</summary>
		public static Image FromHandle(IntPtr handle)
		{
			if (handle == IntPtr.Zero) return null;
			using (Icon icon = Icon.FromHandle(handle))
			{
				Bitmap bitmap = icon.ToBitmap();
				NativeMethods.DestroyIcon(handle);
				return bitmap;
			}
		}
	}
}
