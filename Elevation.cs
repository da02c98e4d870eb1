using System.Linq;
using Microsoft.Win32;

namespace TCPowerToys {
	/// <summary>
	/// What this program may do to processes and settings that aren't its own.
	/// </summary>
	internal static class Elevation
	{
		/// <summary>
		/// The older TCDriveMenu program started itself at logon; its tools now come with this program.
		/// </summary>
		public static void RemoveLegacyStartup()
		{
			using RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
			run?.DeleteValue("TCDriveMenu", false);
		}

		/// <summary>A Total Commander that runs elevated while this program doesn't can't be read, nor closed by it.</summary>
		public static bool TotalCommanderOutranksUs() => TotalCommander.MainWindows().Any(w => TotalCommander.ExePath(w) == null);
	}
}
