/*
 * Drives a real MainForm through its controls, which it finds by type and text. It works on a
 * settings file in the program folder and a wincmd.ini in a temporary folder, both written in the
 * constructor and removed in Dispose. The tests check that Apply writes both files and then
 * disables itself, that Cancel writes neither, that the menu editor keeps order, checks and unique
 * keys, and which keys the hotkey picker accepts. Private methods are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TCPowerToys.Tests;

/// <summary>The window parts as MainForm joins them, on a settings file and a wincmd.ini of the test's own.</summary>
public sealed class WindowTests : IDisposable
{
    private readonly string settingsFile = Path.Combine(SettingsTests.Folder, Settings.FileName);
    private readonly string ini = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "wincmd.ini");

    public WindowTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        File.WriteAllText(ini, "[Shortcuts]\r\nF3=cm_List\r\n");
        // The settings point at the temporary wincmd.ini, set the free space bar to None, and hold
        // a one-line menu.
        File.WriteAllText(settingsFile, $"[General]\r\nVersion=2\r\nWincmdIni={ini}\r\nDriveBar=None\r\n[DriveMenu]\r\n-\r\n");
    }

    public void Dispose()
    {
        File.Delete(settingsFile);
        Directory.Delete(Path.GetDirectoryName(ini), true);
    }

    /// <summary>
    /// A depth-first search: a control that matches is returned without searching inside it, and
    /// otherwise its children are searched.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => c is T found ? [found] : Find<T>(c));

    /// <summary>
    /// Calls a private instance method by name, which lets the tests reach SetKey and OnKeyDown.
    /// </summary>
    private static void Invoke(object target, string method, params object[] arguments) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);

    [Fact]
    public void ApplyWritesTheSettingsAndTheHotkey()
    {
        using MainForm form = new();
        form.Show();
        Button apply = Find<Button>(form).Single(b => b.Text == "&Apply");
        GeneralPage general = Find<GeneralPage>(form).Single();
        Assert.Equal("Using: " + ini, Find<Label>(general).Single(l => l.Text.StartsWith("Using")).Text);
        Assert.False(apply.Enabled);

        Find<DriveMenuPage>(form).Single().DriveBar = DriveBar.Info;
        general.Hotkeys[0].Picker.Value = Keys.Control | Keys.Alt | Keys.P;
        // The tests have no message loop, so Idle is raised by hand to let the form update the
        // Apply button.
        Application.RaiseIdle(EventArgs.Empty);
        Assert.True(apply.Enabled);
        apply.PerformClick();
        Application.RaiseIdle(EventArgs.Empty);

        Assert.False(apply.Enabled);
        Assert.Contains("DriveBar=Info", File.ReadAllLines(settingsFile));
        Assert.Equal(Keys.Control | Keys.Alt | Keys.P, TcHotkeys.Current(ini, TcCommand.Configuration));
        // The F3 line that was already in wincmd.ini survives the hotkey write.
        Assert.Equal("cm_List", TcHotkeys.OtherAssignment(ini, Keys.F3));
    }

    [Fact]
    public void CancelKeepsBothFiles()
    {
        string settings = File.ReadAllText(settingsFile), shortcuts = File.ReadAllText(ini);
        // The form is not wrapped in using, because Cancel closes and disposes it, as IsDisposed
        // confirms.
        MainForm form = new();
        form.Show();
        Find<GeneralPage>(form).Single().Theme = ThemeMode.Dark;
        Find<HotkeyPicker>(form).First().Value = Keys.F9;

        Find<Button>(form).Single(b => b.Text == "Cancel").PerformClick();

        Assert.True(form.IsDisposed);
        Assert.Equal(settings, File.ReadAllText(settingsFile));
        Assert.Equal(shortcuts, File.ReadAllText(ini));
    }

    [Fact]
    public void DriveMenuEditorKeepsOrderChecksAndUniqueKeys()
    {
        List<MenuEntry> menu =
        [
            new PathEntry("Work", "/work") { Key = Keys.W },
            new SeparatorEntry(),
            new PluginEntry("Ftp") { Enabled = false, Key = Keys.F2 },
            new DriveEntry("Q:") { Key = Keys.Q },
        ];
        using MenuEditor editor = new(() => ini);
        editor.SetEntries(menu);
        Assert.Equal(menu, editor.Entries);

        ListView list = Find<ListView>(editor).Single();
        list.Items[0].Checked = false;
        // Unchecking item 0 disables Work, and giving Q: the key W takes W away from Work, so each
        // key stays unique.
        Invoke(editor, "SetKey", list.Items[3], Keys.W);

        Assert.Equal<MenuEntry>(
        [
            new PathEntry("Work", "/work") { Enabled = false },
            new SeparatorEntry(),
            new PluginEntry("Ftp") { Enabled = false, Key = Keys.F2 },
            new DriveEntry("Q:") { Key = Keys.W },
        ], editor.Entries);
    }

    [Fact]
    public void HotkeyPickerTakesOnlyHotkeys()
    {
        using HotkeyPicker picker = new();
        KeyEventArgs Press(Keys keys)
        {
            KeyEventArgs e = new(keys);
            Invoke(picker, "OnKeyDown", e);
            return e;
        }

        // SuppressKeyPress means the picker swallows the keystroke instead of typing it into the
        // box.
        Assert.True(Press(Keys.Control | Keys.Alt | Keys.D).SuppressKeyPress);
        Assert.Equal("Ctrl+Alt+D", picker.Text);
        // Shift+comma and Ctrl+Backspace are not taken as hotkeys, so the value stays Ctrl+Alt+D.
        Press(Keys.Shift | Keys.Oemcomma);
        Press(Keys.Control | Keys.Back);
        Assert.Equal(Keys.Control | Keys.Alt | Keys.D, picker.Value);
        Press(Keys.Shift | Keys.F24);
        Assert.Equal("Shift+F24", picker.Text);
        // Delete clears the value, and the box then shows None.
        Press(Keys.Delete);
        Assert.Equal(Keys.None, picker.Value);
        Assert.Equal("None", picker.Text);
    }
}
