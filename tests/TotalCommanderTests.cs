/*
 * Exercises TcHotkeys, TotalCommander and Elevation on files in a temporary folder of each test's
 * own, which Dispose deletes along with the COMMANDER_INI variable. The hotkey tests check that
 * [Shortcuts] and usercmd.ini are edited in place, keeping their encoding and other lines. The
 * other tests cover finding wincmd.ini, reading plugins and dark mode, finding and closing a
 * running Total Commander window, and removing an old Run entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TCPowerToys.Tests;

/// <summary>Total Commander's files in a folder of the test's own, and the stand-in from the build output.</summary>
public sealed class TotalCommanderTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("COMMANDER_INI", null);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Writes the text in a chosen encoding so that a test can check whether an edit keeps it.
    /// </summary>
    private string Write(string name, string text, Encoding encoding)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text, encoding);
        return path;
    }

    [Fact]
    public void HotkeysAreWrittenReadAndCleared()
    {
        Keys ctrlAltD = Keys.Control | Keys.Alt | Keys.D;
        string ini = Write("wincmd.ini",
            "[Configuration]\r\nShortcuts=1\r\n[Shortcuts]\r\n; mine\r\nCA+D=cm_CopyNamesToClip\r\nF12=em_TCPowerToys_DriveMenu\r\nas+x=em_TCPowerToys_Settings\r\n[Other]\r\nF2=x\r\n",
            Encoding.Unicode);
        string user = Write("usercmd.ini", "[em_other]\r\ncmd=other.exe\r\n", new UTF8Encoding(false));
        // Modifiers are read in any order and case.
        Assert.Equal(Keys.Alt | Keys.Shift | Keys.X, TcHotkeys.Current(ini, TcCommand.Configuration));
        Assert.Equal("cm_CopyNamesToClip", TcHotkeys.OtherAssignment(ini, ctrlAltD));

        // Ctrl+Alt+D for the Drive Menu replaces cm_CopyNamesToClip on the CA+D line and removes
        // the old F12 line, and Keys.None removes the settings hotkey altogether.
        TcHotkeys.Apply(ini, [(TcCommand.DriveMenu, ctrlAltD), (TcCommand.Configuration, Keys.None)]);

        Assert.Equal(ctrlAltD, TcHotkeys.Current(ini, TcCommand.DriveMenu));
        Assert.Equal(Keys.None, TcHotkeys.Current(ini, TcCommand.Configuration));
        Assert.Null(TcHotkeys.OtherAssignment(ini, Keys.F12));
        // FF FE is the UTF-16 little-endian byte order mark, so the rewrite keeps the Unicode
        // encoding.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(ini).Take(2));
        Assert.Equal(
            "[Configuration]\r\nShortcuts=1\r\n[Shortcuts]\r\n; mine\r\nCA+D=em_TCPowerToys_DriveMenu\r\n[Other]\r\nF2=x\r\n",
            File.ReadAllText(ini));
        // A Drive Menu section is appended after the existing section, and the cleared settings
        // command gets no section.
        Assert.Equal(
            $"[em_other]\r\ncmd=other.exe\r\n[em_TCPowerToys_DriveMenu]\r\ncmd={TcCommand.DriveMenu.ExePath}\r\nmenu=Drive Menu\r\n",
            File.ReadAllText(user));
        Assert.Equal((byte)'[', File.ReadAllBytes(user)[0]);                                   // no byte order mark added

        // A second Apply only moves the key, and Single proves that the usercmd.ini section is not
        // written twice.
        TcHotkeys.Apply(ini, [(TcCommand.DriveMenu, Keys.Shift | Keys.F5)]);
        Assert.Equal("Shift+F5", TcHotkeys.Format(TcHotkeys.Current(ini, TcCommand.DriveMenu)));
        Assert.Null(TcHotkeys.OtherAssignment(ini, ctrlAltD));
        Assert.Single(File.ReadAllLines(user), "[em_TCPowerToys_DriveMenu]");
    }

    [Fact]
    public void HotkeysGoIntoNewSectionsAndFiles()
    {
        string ini = Write("wincmd.ini", "[Configuration]\r\nDarkMode=0\r\n", Encoding.ASCII);
        TcHotkeys.Apply(ini, [(TcCommand.Configuration, Keys.Control | Keys.F10)]);
        // With no [Shortcuts] section, one is appended at the end, and a missing usercmd.ini is
        // created beside wincmd.ini.
        Assert.Equal("[Configuration]\r\nDarkMode=0\r\n[Shortcuts]\r\nC+F10=em_TCPowerToys_Settings\r\n", File.ReadAllText(ini));
        Assert.Contains("menu=PowerToys settings", File.ReadAllLines(Path.Combine(folder, "usercmd.ini")));
    }

    [Fact]
    public void WincmdIniIsFoundAndRead()
    {
        string ini = Write("wincmd.ini",
            "[Configuration]\r\ndarkmode=1\r\n[FileSystemPlugins]\r\n;Off=off.wfx\r\nVirtualDisk=%COMMANDER_PATH%\\vd.wfx\r\nFtp=ftp.wfx\r\n",
            Encoding.ASCII);
        string light = Write("light.ini", "[Configuration]\r\nDarkMode=3\r\n", Encoding.ASCII);
        Environment.SetEnvironmentVariable("COMMANDER_INI", light);

        Assert.Equal(ini, TotalCommander.FindWincmdIni(0, ini));
        // An explicit path is never replaced by a detected one.
        Assert.Null(TotalCommander.FindWincmdIni(0, Path.Combine(folder, "missing.ini")));
        // An empty path means none was given, so the file named by COMMANDER_INI is found.
        Assert.Equal(light, TotalCommander.FindWincmdIni(0, ""));
        // The commented ;Off line is skipped, and the plugins keep their order in the file.
        Assert.Equal(["VirtualDisk", "Ftp"], TotalCommander.FileSystemPlugins(0, ini));
        Assert.Empty(TotalCommander.FileSystemPlugins(0, Path.Combine(folder, "missing.ini")));
        // The lower-case darkmode=1 still counts, so the key's case does not matter; DarkMode=3
        // and a null path are not dark.
        Assert.True(TotalCommander.UsesDarkMode(ini));
        Assert.False(TotalCommander.UsesDarkMode(light));
        Assert.False(TotalCommander.UsesDarkMode(null));
    }

    [Fact]
    public void RunningTotalCommanderIsFoundAndClosed()
    {
        // The executable is the one in the test output's totalcmd folder; its wincmd.ini is
        // written beside it and deleted in finally.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "totalcmd", "TOTALCMD64.EXE");
        string ini = Path.Combine(Path.GetDirectoryName(exe), "wincmd.ini");
        File.WriteAllText(ini, "[Configuration]\r\n");
        using Process process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Reading this line blocks until the process has written its first output.
            Assert.StartsWith("Total Commander stand-in", process.StandardOutput.ReadLine());
            nint window = Assert.Single(TotalCommander.MainWindows());
            Assert.Equal(exe, TotalCommander.ExePath(window));
            Assert.False(Elevation.TotalCommanderOutranksUs());
            Assert.Equal(ini, TotalCommander.FindWincmdIni(window, ""));

            // After Exit, no main window is listed, and ExePath of the closed handle is null.
            Assert.True(TotalCommander.Exit(window, 5000));
            Assert.Empty(TotalCommander.MainWindows());
            Assert.Null(TotalCommander.ExePath(window));
        }
        finally
        {
            // The process is killed only if it is still running, so a failed assert leaves nothing
            // behind.
            if (!process.HasExited) process.Kill();
            File.Delete(ini);
        }
    }

    [Fact]
    public void LegacyStartupIsRemoved()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
        {
            run.SetValue("TCDriveMenu", "TCDriveMenu.exe");
            run.SetValue("Other", "other.exe");
        }

        Elevation.RemoveLegacyStartup();
        // A second call checks that removing a value that is already gone does not throw.
        Elevation.RemoveLegacyStartup();

        using RegistryKey after = Registry.CurrentUser.OpenSubKey(runKey, true);
        // Only TCDriveMenu is removed; Other stays and is deleted by hand below.
        Assert.Equal(["Other"], after.GetValueNames().Where(n => n is "TCDriveMenu" or "Other"));
        after.DeleteValue("Other");
    }
}
