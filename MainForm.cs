/*
 * A settings dialog for Total Commander add-on tools. A sidebar list switches between pages that
 * share one host panel, and OK or Apply saves both this app's settings and Total Commander
 * hotkeys. LoadValues records what is shown in `saved` and records the hotkeys read from
 * wincmd.ini in `loadedKeys`. An idle handler compares the current values with these baselines to
 * enable Apply. Apply rejects duplicate hotkeys and saves the settings. Only if a hotkey picker
 * differs from its baseline does it write wincmd.ini and offer to restart Total Commander.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TCPowerToys;

internal sealed class MainForm : Form
{
    public const string Title = "Total Commander PowerToys";

    /// <summary>
    /// One sidebar entry: its label, a stock icon number passed to Icons.Stock, and the page shown
    /// while the entry is selected.
    /// </summary>
    private sealed record NavItem(string Text, uint Icon, Control Page);

    /// <summary>
    /// Owner-drawn, so DrawNavItem paints every row. IntegralHeight is off so the list fills its
    /// panel exactly instead of snapping to whole rows.
    /// </summary>
    private readonly ListBox nav = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        DrawMode = DrawMode.OwnerDrawFixed,
        BorderStyle = BorderStyle.None,
    };
    private readonly Label heading = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 10) };
    private readonly Panel pageHost = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds the hotkey per command as last read from or written to wincmd.ini. RefreshTcHotkeys
    /// fills it for every command in tcKeys. It is indexed without a check, so that refresh must
    /// happen before UpdateApply or Apply run.
    /// </summary>
    private readonly Dictionary<TcCommand, Keys> loadedKeys = [];
    private readonly GeneralPage general;
    private readonly DriveMenuPage driveMenu;
    /// <summary>
    /// Pickers from both pages in one list, drive-menu commands first. Duplicate detection and
    /// writing treat them as a single set.
    /// </summary>
    private readonly List<(TcCommand Command, HotkeyPicker Picker)> tcKeys;
    private readonly Button apply = new() { Text = "&Apply", AutoSize = true, MinimumSize = new Size(80, 0), Enabled = false };
    /// <summary>
    /// Snapshot of Values() taken after loading and after each successful settings save. It is the
    /// baseline that UpdateApply compares against.
    /// </summary>
    private (string IniPath, ThemeMode Theme, DriveBar DriveBar, List<MenuEntry> Menu) saved;

    public MainForm()
    {
        Text = $"{Title} {Brand.Version}";
        Icon = Brand.AppIcon();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont!;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(860, 660);
        MinimumSize = new Size(700, 500);

        heading.Font = new Font(Font.FontFamily, Font.Size * 1.6F);

        // The General page gets the full resolution delegate, while the drive menu gets only the
        // expanded text the user typed.
        general = new GeneralPage(ResolvedWincmd);
        driveMenu = new DriveMenuPage(() => Environment.ExpandEnvironmentVariables(general.WincmdText));
        // A new wincmd path means a different ini file. Hotkeys are re-read, the menu editor is
        // reloaded, and the theme is resolved again.
        general.WincmdChanged += () =>
        {
            RefreshTcHotkeys();
            driveMenu.Editor.Reload();
            ApplyTheme();
        };
        general.ThemeChanged += ApplyTheme;

        // Built only after both pages exist, because it reads their Hotkeys collections.
        tcKeys = [.. driveMenu.Hotkeys, .. general.Hotkeys];

        nav.Items.Add(new NavItem("Drive Menu", 8, driveMenu));
        nav.Items.Add(new NavItem("General", 107, general));
        nav.Items.Add(new NavItem("About", 79, new AboutPage()));
        nav.ItemHeight = this.LogicalToDeviceUnits(34);                 // after AutoScaleMode, so DPI-aware
        Theme.Mark(nav, ThemeRole.Surface);                              // one sidebar surface, unframed
        nav.DrawItem += DrawNavItem;
        nav.SelectedIndexChanged += (_, _) => ShowPage();

        Panel content = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 12, 0) };
        content.Controls.Add(pageHost);                                 // Fill first, so the heading docks above it
        content.Controls.Add(heading);
        // Every page starts hidden. ShowPage makes exactly one visible, and the selection set at
        // the end of the constructor triggers it.
        foreach (NavItem item in nav.Items)
        {
            item.Page.Visible = false;
            pageHost.Controls.Add(item.Page);
        }

        Button ok = new() { Text = "OK", AutoSize = true, MinimumSize = new Size(80, 0) };
        Button cancel = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0), DialogResult = DialogResult.Cancel };
        // The dialog closes only when Apply fully succeeds, so a rejected or failed save leaves
        // the user's edits on screen.
        ok.Click += (_, _) => { if (Apply()) Close(); };
        cancel.Click += (_, _) => Close();
        apply.Click += (_, _) => Apply();
        CancelButton = cancel;

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(6),
        };
        // With right-to-left flow, the first control added sits rightmost, giving Apply, Cancel,
        // OK from right to left.
        buttons.Controls.AddRange([apply, cancel, ok]);

        Panel navHost = Theme.Mark(new Panel { Dock = DockStyle.Left, Width = 200 }, ThemeRole.Surface);
        navHost.Controls.Add(nav);
        navHost.Controls.Add(SidebarHeader());

        // Later-added controls dock first. The button bar therefore spans the full bottom, the
        // sidebar and one-pixel divider take the left, and content fills the rest.
        Controls.Add(content);
        Controls.Add(Theme.Mark(new Label { Dock = DockStyle.Left, Width = 1 }, ThemeRole.Line));  // divider
        Controls.Add(navHost);
        Controls.Add(buttons);

        // Loading runs before the Idle hook is attached, so loadedKeys already has every command
        // when UpdateApply first runs.
        LoadValues();
        nav.SelectedIndex = 0;
        Theme.Apply(this);
        Application.Idle += UpdateApply;
        // Application.Idle is a static event. Without this unsubscribe it would keep calling
        // UpdateApply on the closed form.
        FormClosed += (_, _) => Application.Idle -= UpdateApply;
    }

    private (string, ThemeMode, DriveBar, List<MenuEntry>) Values() =>          // every setting the page actually shows
        (general.WincmdText, general.Theme, driveMenu.DriveBar, driveMenu.Editor.Entries);

    /// <summary>
    /// Hotkeys are not part of Values(). They are compared picker by picker against loadedKeys, so
    /// changing only a key still enables Apply.
    /// </summary>
    private void UpdateApply(object? sender, EventArgs e)           // every change is one button away
    {
        (string iniPath, ThemeMode theme, DriveBar driveBar, List<MenuEntry> menu) = Values();
        // The menu list is compared element by element with SequenceEqual, so reordering two
        // entries counts as a change even if the set is the same.
        apply.Enabled = iniPath != saved.IniPath
            || theme != saved.Theme
            || driveBar != saved.DriveBar
            || !menu.SequenceEqual(saved.Menu)
            || tcKeys.Any(k => k.Picker.Value != loadedKeys[k.Command]);
    }

    /// <summary>Redraw from the page's own options; palettes settle once <see cref="Theme.Apply"/> runs.</summary>
    private void ApplyTheme()
    {
        // The whole control tree is repainted only when the resolved dark state flips. Switching
        // between modes that resolve the same way costs nothing.
        bool wasDark = Theme.Dark;
        Theme.Set(general.Theme, ResolvedWincmd());
        if (Theme.Dark != wasDark)
        {
            Theme.Apply(this);
        }
    }

    private Control SidebarHeader()
    {
        // Scaled from logical units, so the header icon grows with the window's DPI like the nav
        // rows.
        int iconSize = this.LogicalToDeviceUnits(30);
        FlowLayoutPanel header = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12, 16, 8, 16),
        };
        header.Controls.Add(new PictureBox { Image = Brand.Draw(iconSize), Size = new Size(iconSize, iconSize), Margin = new Padding(0, 0, 8, 0) });
        FlowLayoutPanel lines = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        lines.Controls.Add(new Label { Text = "PowerToys", AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5F), Margin = new Padding(0) });
        lines.Controls.Add(Theme.Mark(new Label { Text = "for Total Commander", AutoSize = true, Margin = new Padding(1, 0, 0, 0) }, ThemeRole.Note));
        header.Controls.Add(lines);
        return header;
    }

    private void DrawNavItem(object? sender, DrawItemEventArgs e)
    {
        // The list raises DrawItem with index -1 when it has no item to draw, and casting
        // Items[-1] would throw.
        if (e.Index < 0)
        {
            return;
        }
        NavItem item = (NavItem)nav.Items[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        // Selected rows use the system highlight. Other rows repaint with the list's own
        // background, which the theme sets.
        using (SolidBrush fill = new(selected ? SystemColors.Highlight : nav.BackColor))
        {
            e.Graphics.FillRectangle(fill, e.Bounds);
        }
        int gap = this.LogicalToDeviceUnits(10);                        // window-scaled, so it fits the DPI nav.ItemHeight assumed
        int x = e.Bounds.Left + gap;
        Image? icon = Icons.Stock(item.Icon);
        if (icon != null)
        {
            // Centres the icon vertically. For a 34-pixel row and a 16-pixel icon it is drawn 9
            // pixels below the row's top.
            e.Graphics.DrawImage(icon, x, e.Bounds.Top + (e.Bounds.Height - icon.Height) / 2);
            x += icon.Width + gap;
        }
        // Text takes the remaining width from after the icon and gap, and ellipsis trims labels
        // too long for the 200-pixel sidebar.
        Rectangle rect = new(x, e.Bounds.Top, e.Bounds.Right - x, e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics, item.Text, Font, rect,
            selected ? SystemColors.HighlightText : Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void ShowPage()
    {
        // Nothing is selected, so the current page and heading stay as they are.
        if (nav.SelectedItem is not NavItem selected)
        {
            return;
        }
        heading.Text = selected.Text;
        foreach (NavItem item in nav.Items)
        {
            item.Page.Visible = item == selected;
        }
    }

    private void LoadValues()
    {
        Settings settings = Settings.Current;
        // The raw text is stored as typed. Environment variables are expanded only where the path
        // is used.
        general.WincmdText = settings.WincmdIniRaw;
        general.Theme = settings.Theme;
        driveMenu.DriveBar = settings.DriveBar;
        Theme.Set(settings.Theme, ResolvedWincmd());                     // auto keys off the navigator window, not this dialog
        driveMenu.Editor.SetEntries(settings.Menu);
        RefreshTcHotkeys();
        // Taken after RefreshTcHotkeys, so the baseline matches exactly what the pages now
        // display.
        saved = Values();
    }

    /// <summary>
    /// Passes the first running Total Commander main window, if any, together with the expanded
    /// typed path. The result is null when no wincmd.ini can be located.
    /// </summary>
    private string? ResolvedWincmd() =>
        TotalCommander.FindWincmdIni(TotalCommander.MainWindows().FirstOrDefault(),
            Environment.ExpandEnvironmentVariables(general.WincmdText));

    private void RefreshTcHotkeys()
    {
        string? ini = ResolvedWincmd();
        // An empty field means the path was found automatically ("Detected:"), and a typed one
        // means "Using:".
        general.Status = ini == null
            ? "wincmd.ini not found. Enter its path to set Total Commander hotkeys."
            : (general.WincmdText.Length == 0 ? "Detected: " : "Using: ") + ini;
        foreach ((TcCommand command, HotkeyPicker picker) in tcKeys)
        {
            picker.Enabled = ini != null;
            // Sets the picker and its baseline together. Without an ini, every picker is disabled
            // and both become Keys.None.
            picker.Value = loadedKeys[command] = ini == null ? Keys.None : TcHotkeys.Current(ini, command);
        }
    }

    private bool Apply()
    {
        // Unassigned pickers are ignored. If two commands both hold Ctrl+D, the first such group
        // is reported with both labels, and nothing is saved.
        IGrouping<Keys, (TcCommand Command, HotkeyPicker Picker)>? dup = tcKeys
            .Where(k => k.Picker.Value != Keys.None)
            .GroupBy(k => k.Picker.Value)
            .FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
        {
            MessageBox.Show(this,
                $"{TcHotkeys.Format(dup.Key)} is used for more than one command:\n\n" +
                string.Join("\n", dup.Select(k => k.Command.Label)),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // App settings are saved before any hotkey work. If the hotkey step later fails, these
        // settings stay saved and `saved` is already updated.
        try
        {
            Settings settings = Settings.Current;
            settings.WincmdIniRaw = general.WincmdText;
            settings.Theme = general.Theme;
            settings.DriveBar = driveMenu.DriveBar;
            settings.Menu = driveMenu.Editor.Entries;
            settings.Save();
            saved = Values();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not save the settings: " + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Short-circuits: when every picker still matches its baseline, wincmd.ini is not touched
        // and the call counts as success.
        return tcKeys.All(k => k.Picker.Value == loadedKeys[k.Command]) || ApplyTcHotkeys();
    }

    private bool ApplyTcHotkeys()
    {
        string? ini = ResolvedWincmd();
        if (ini == null)
        {
            MessageBox.Show(this, "wincmd.ini was not found. Enter its path on the General page.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Only commands that have a key need their executable. Distinct collapses commands sharing
        // one tool into a single name.
        List<string> missing = tcKeys
            .Where(k => k.Picker.Value != Keys.None && !File.Exists(k.Command.ExePath))
            .Select(k => k.Command.Exe).Distinct().ToList();
        if (missing.Count > 0)
        {
            MessageBox.Show(this,
                $"{string.Join(", ", missing)} wasn't found in {Application.StartupPath}. " +
                "Keep TCPowerToys.exe and the tools in one folder.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Only keys that changed are checked against Total Commander's existing assignments.
        // Unchanged keys were this app's own already.
        List<string> taken = [.. tcKeys.Where(k => k.Picker.Value != Keys.None && k.Picker.Value != loadedKeys[k.Command])
                                     .Select(k => (Key: k.Picker.Value, Use: TcHotkeys.OtherAssignment(ini, k.Picker.Value)))
                                     .Where(c => c.Use != null)
                                     .Select(c => TcHotkeys.Format(c.Key) + "  →  " + c.Use)];
        if (taken.Count > 0 && MessageBox.Show(this,
                "These keys are already assigned in Total Commander and will be reassigned:\n\n" +
                string.Join("\n", taken) + "\n\nContinue?",
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return false;
        }

        try
        {
            // Every command is passed, including those set to None. Baselines move only after the
            // write returns without an exception.
            TcHotkeys.Apply(ini, tcKeys.Select(k => (k.Command, k.Picker.Value)));
            foreach ((TcCommand command, HotkeyPicker picker) in tcKeys)
            {
                loadedKeys[command] = picker.Value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this,
                $"Could not write {Path.GetFileName(ini)} or usercmd.ini: {ex.Message}\n\n" +
                "Try running Total Commander PowerToys as administrator.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Reached only after the hotkeys were written, so the restart prompt never follows a
        // failed write.
        RestartTotalCommander();
        return true;
    }

    private void RestartTotalCommander()
    {
        // With no running Total Commander there is nothing to restart. The new hotkeys load when
        // it is next started.
        List<nint> windows = TotalCommander.MainWindows();
        if (windows.Count == 0)
        {
            return;
        }
        if (Elevation.TotalCommanderOutranksUs())
        {
            MessageBox.Show(this,
                "Hotkeys saved. Restart Total Commander to use them.\n\n" +
                "(It runs as administrator, so PowerToys can't restart it for you. Opened from Total " +
                "Commander, it could.)",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this,
                "Hotkeys saved. Total Commander loads hotkeys only when it starts.\n\nRestart Total Commander now?",
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The executable path is read before exiting, while the window handle still refers to a
        // live process. Only the first window's program is relaunched.
        string? exe = TotalCommander.ExePath(windows[0]);
        Cursor = Cursors.WaitCursor;
        try
        {
            // Any stops at the first window that fails to exit, so later windows are not asked to
            // close.
            if (windows.Any(tc => !TotalCommander.Exit(tc, 10000)))
            {
                MessageBox.Show(this,
                    "Total Commander didn't close; check it for an open dialog. " +
                    "The hotkeys are saved and will work after a restart.",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        try
        {
            if (exe != null)
            {
                // Started through the shell with no arguments. A Win32Exception from the launch is
                // swallowed because the hotkeys are already written.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Launch failed (file moved or locked) — hotkeys are saved and apply on next start.
        }
    }
}
