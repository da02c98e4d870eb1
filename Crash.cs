using System;
using System.Windows.Forms;

namespace TCPowerToys {
	/// <summary>
	/// Shows errors that nothing else catches, instead of the program ending silently.
	/// </summary>
	internal static class Crash
	{
		public static void Install(string appName)
		{
			// An error on the UI thread goes to ThreadException, and the message loop carries on.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += (_, e) => Show(appName, e.Exception);
			// One on another thread still ends the program, but is shown first.
			AppDomain.CurrentDomain.UnhandledException += (_, e) => Show(appName, (Exception)e.ExceptionObject);
		}

		private static void Show(string appName, Exception error) =>
			MessageBox.Show($"{error.Message}\n\n{error}", appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
	}
}
