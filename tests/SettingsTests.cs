/*
 * Checks that Settings round-trips through its file, that it reads the older TCDriveMenu.ini
 * format, that menu lines are parsed by their rules, and where Resolve places drives and plugins.
 * Each test deletes both files from the program folder before and after it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TCPowerToys.Tests;

/// <summary>Settings files in the folder of the program, where Settings reads and writes them.</summary>
public sealed class SettingsTests : IDisposable
{
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Deleting in the constructor as well clears files left by a run that stopped before Dispose;
    /// File.Delete does nothing when a file is missing.
    /// </summary>
    public SettingsTests() => Dispose();

    public void Dispose()
    {
        File.Delete(Path.Combine(Folder, Settings.FileName));
        File.Delete(Path.Combine(Folder, "TCDriveMenu.ini"));
    }

    [Fact]
    public void SavedSettingsReadBack()
    {
        List<MenuEntry> menu =
        [
            new DrivesEntry(),
            new DriveEntry("C:") { Enabled = false, Key = Keys.F1 },
            new SeparatorEntry(),
            new PathEntry("Work", @"%USERPROFILE%\Work") { Key = Keys.D7 },
            new PluginEntry("VirtualDisk") { Key = Keys.V },
            new PluginsEntry { Enabled = false },
        ];
        Settings settings = Settings.Current;
        settings.WincmdIniRaw = @"%COMMANDER_PATH%\wincmd.ini";
        settings.Theme = ThemeMode.Dark;
        settings.DriveBar = DriveBar.Info;
        settings.Menu = menu;
        settings.Save();

        // Current returns a new object read from the file, which NotSame confirms, so the asserts
        // check what was written and not the object in memory.
        Settings read = Settings.Current;
        Assert.NotSame(settings, read);
        Assert.Equal(@"%COMMANDER_PATH%\wincmd.ini", read.WincmdIniRaw);
        Assert.Equal(ThemeMode.Dark, read.Theme);
        Assert.Equal(DriveBar.Info, read.DriveBar);
        Assert.Equal(menu, read.Menu);
    }

    [Fact]
    public void OldDriveMenuIniIsRead()
    {
        // Version 1 had no Version key, and & marked accelerators in names (&& a literal &).
        File.WriteAllLines(Path.Combine(Folder, "TCDriveMenu.ini"),
        [
            "[Settings]", "Theme=light", "DriveBar=bogus",
            "[Menu]", "Tom && &Jerry=C:\\Cartoons", "!D|c:\\", ">Submenu", "<", "Empty=", "F|-", "%plugins%",
        ]);

        Settings read = Settings.Current;
        Assert.Equal(ThemeMode.Light, read.Theme);
        // "bogus" names no DriveBar value, so the reader falls back to Compact.
        Assert.Equal(DriveBar.Compact, read.DriveBar);
        // "Tom && &Jerry" becomes "Tom & Jerry", "!D|c:\" becomes a disabled C: with key D, "F|-"
        // becomes a separator, and the submenu lines and the empty "Empty=" path leave nothing.
        Assert.Equal<MenuEntry>(
            [new PathEntry("Tom & Jerry", @"C:\Cartoons"), new DriveEntry("C:") { Enabled = false, Key = Keys.D }, new SeparatorEntry(), new PluginsEntry()],
            read.Menu);
    }

    [Fact]
    public void MenuLinesFollowTheirRules()
    {
        File.WriteAllLines(Path.Combine(Folder, Settings.FileName),
            ["[DriveMenu]", "C:=x", "My|Docs=D:\\x", "z|Work=D:\\Work", "F12|\\\\\\Ftp\\", "[General]", "Version=2"]);

        // Only a key name before | is taken as a key: "My|Docs" stays a name, z becomes Keys.Z,
        // and "F12|\\\Ftp\" becomes plugin Ftp with key F12.
        Assert.Equal<MenuEntry>(
        [
            new PathEntry("C:", "x"),
            new PathEntry("My|Docs", @"D:\x"),
            new PathEntry("Work", @"D:\Work") { Key = Keys.Z },
            new PluginEntry("Ftp") { Key = Keys.F12 },
        ], Settings.Current.Menu);
    }

    [Fact]
    public void ResolvePlacesUnlistedDrivesAndPlugins()
    {
        // Without markers: after the last listed drive and at the end; a listed drive is not added again.
        Assert.Equal<MenuEntry>(
            [new DriveEntry("C:") { Enabled = false }, new DriveEntry("D:"), new SeparatorEntry(), new PluginEntry("Ftp")],
            Settings.Resolve([new DriveEntry("C:") { Enabled = false }, new SeparatorEntry()], ["c:", "d:"], ["Ftp"]));
        // Markers take them where they stand and are dropped.
        Assert.Equal<MenuEntry>(
            [new PluginEntry("Ftp"), new SeparatorEntry(), new DriveEntry("E:")],
            Settings.Resolve([new PluginsEntry(), new SeparatorEntry(), new DrivesEntry()], ["e:"], ["Ftp"]));
    }
}
