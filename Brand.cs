using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;

namespace TCPowerToys {
	/// <summary>
	/// The program's version and logo. The logo is drawn, so it is sharp at every size and needs no image files.
	/// </summary>
	internal static class Brand
	{
		public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(2);

		/// <summary>Two file panes, as in Total Commander, on a blue tile.</summary>
		public static Bitmap Draw(int size)
		{
			var bitmap = new Bitmap(size, size);
			using Graphics g = Graphics.FromImage(bitmap);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			float unit = size / 16f;
			using (var tile = new SolidBrush(Color.FromArgb(0x00, 0x67, 0xC0)))
				g.FillRectangle(tile, 0, 0, size, size);
			using (var pane = new SolidBrush(Color.White))
			{
				g.FillRectangle(pane, 2 * unit, 3 * unit, 5.5f * unit, 10 * unit);
				g.FillRectangle(pane, 8.5f * unit, 3 * unit, 5.5f * unit, 10 * unit);
			}
			using (var bar = new SolidBrush(Color.FromArgb(0xFF, 0xC8, 0x3D)))
				g.FillRectangle(bar, 2 * unit, 3 * unit, 12 * unit, 2 * unit);
			return bitmap;
		}

		public static Icon AppIcon()
		{
			using Bitmap logo = Draw(32);
			return Icon.FromHandle(logo.GetHicon());
		}
	}
}
