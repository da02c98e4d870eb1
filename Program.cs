/*
 * Runs the configuration window, with a named mutex allowing one copy per session; a second start
 * brings the running copy's window forward and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TCPowerToys {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Crash.Install("Total Commander PowerToys");
      // The Local\ prefix scopes the mutex to this session; first is true only for the process
      // that created it.
      var single = new Mutex(true, @"Local\TCPowerToys.Configuration", out bool first);
      try {
        if (!first) {
          ActivateRunningCopy();
          return;
        }
        Elevation.RemoveLegacyStartup();
        Application.Run(new MainForm());
      } finally {
        single.Dispose();
      }
    }

    static void ActivateRunningCopy() {
      using var me = System.Diagnostics.Process.GetCurrentProcess();
      foreach (var process in System.Diagnostics.Process.GetProcessesByName(me.ProcessName)) {
        using (process) {
          // Skips this process and any copy without a main window, restores a minimized window,
          // and stops after the first match.
          if (process.Id == me.Id || process.MainWindowHandle == IntPtr.Zero) continue;
          if (NativeMethods.IsIconic(process.MainWindowHandle))
            NativeMethods.ShowWindow(process.MainWindowHandle, NativeMethods.SW_RESTORE);
          NativeMethods.SetForegroundWindow(process.MainWindowHandle);
          return;
        }
      }
    }
  }
}
