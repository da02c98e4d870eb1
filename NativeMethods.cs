/*
 * Declares the Win32 calls and structures that the program uses from user32, uxtheme, dwmapi and
 * shell32: finding, restoring, repositioning and closing top-level windows, theming controls and
 * window frames, and getting shell icons. The icon calls return icon handles, in the structs or in
 * an out parameter, and each handle has to be released with DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;

namespace TCPowerToys {
	/// <summary>
	/// The Win32 functions that this program calls.
	/// </summary>
	internal static class NativeMethods
	{
		public const int SW_RESTORE = 9;
		/// <summary>
		/// These flags are combined with OR; NOSIZE, NOMOVE, NOZORDER and FRAMECHANGED together
		/// give 0x0027, which redraws the frame without moving, resizing or reordering the window.
		/// </summary>
		public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020;
		public const uint WM_CLOSE = 0x0010;
		/// <summary>Both SHGetStockIconInfo and SHGetFileInfo take these values for a small icon.</summary>
		public const uint SHGSI_ICON = 0x0100, SHGSI_SMALLICON = 0x0001;

		/// <summary>
		/// The sequential Unicode layout matches the shell's wide-character struct, and cbSize must
		/// be set to Marshal.SizeOf of this struct before the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHSTOCKICONINFO
		{
			public uint cbSize;
			public IntPtr hIcon;
			public int iSysImageIndex;
			public int iIcon;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szPath;
		}

		/// <summary>
		/// The two strings are fixed inline buffers of 260 and 80 characters, and the size passed
		/// to SHGetFileInfo is Marshal.SizeOf of this struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		[DllImport("user32.dll")]
		public static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

		/// <summary>
		/// A zero parent searches the top-level windows, and passing the previous result as
		/// childAfter walks through every match.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

		[DllImport("user32.dll")]
		public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

		[DllImport("user32.dll")]
		public static extern bool IsWindow(IntPtr hWnd);

		/// <summary>
		/// PostMessage queues the message and returns at once, so it does not wait for the window
		/// to handle WM_CLOSE.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "PostMessageW")]
		public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr hIcon);

		[DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
		public static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string subIdList);

		[DllImport("dwmapi.dll")]
		public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

		[DllImport("shell32.dll")]
		public static extern int SHGetStockIconInfo(uint siid, uint flags, ref SHSTOCKICONINFO info);

		[DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
		public static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

		/// <summary>
		/// With largeIcons zero, only the small icon at the index is extracted, and icons gives how
		/// many to take.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)]
		public static extern uint ExtractIconEx(string file, int index, IntPtr largeIcons, out IntPtr smallIcon, uint icons);
	}
}
