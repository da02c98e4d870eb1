using System.IO;

namespace TCPowerToys {
	/// <summary>
	/// A command that this program adds to Total Commander: the user command Name (Total Commander's
	/// user commands start with em_) runs the tool Exe from this program's folder.
	/// </summary>
	internal sealed record TcCommand(string Label, string Exe, string Name)
	{
		public static readonly TcCommand DriveMenu = new("Drive Menu", "DriveMenu.exe", "em_TCPowerToys_DriveMenu");
		public static readonly TcCommand Configuration = new("PowerToys settings", "TCPowerToys.exe", "em_TCPowerToys_Settings");

		/// <summary>
		/// The exe's folder, as Settings has it: Application.StartupPath in the program, and the
		/// folder of the loaded program where a host such as a test runner starts it.
		/// </summary>
		public string ExePath => Path.Combine(Settings.ExeFolder, Exe);
	}
}
