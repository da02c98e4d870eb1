/*
 * Builds the General tab: a wincmd.ini path box with a Browse button and a status line, a theme
 * choice, and the picker for the hotkey that opens these settings. User edits are reported through
 * WincmdChanged and ThemeChanged, while values set through WincmdText and Theme raise no event.
 * Section and Caption are shared helpers, and DriveMenuPage builds its boxes with them too.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TCPowerToys;

/// <summary>Where wincmd.ini is, the theme, and the hotkey that opens this window.</summary>
internal sealed class GeneralPage : TableLayoutPanel
{
    private readonly TextBox wincmd = new() { Width = 420 };
    private readonly Label status = new() { AutoSize = true, UseMnemonic = false, MaximumSize = new(540, 0) };
    private readonly ComboBox theme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
    /// <summary>
    /// Supplies the wincmd.ini path in use, or null when there is none; Browse uses it only to
    /// choose the dialog's starting folder.
    /// </summary>
    private readonly Func<string?> resolvedWincmd;
    /// <summary>
    /// True only while WincmdText's setter runs, so the TextChanged handler can tell text set in
    /// code from typing.
    /// </summary>
    private bool loading;

    public GeneralPage(Func<string?> resolvedWincmd)
    {
        this.resolvedWincmd = resolvedWincmd;
        Dock = DockStyle.Top;                                            // the sections keep their own height
        AutoSize = true;
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Button browse = new() { Text = "&Browse...", AutoSize = true };
        browse.Click += (_, _) => Browse();
        // Only the user's edits count; MainForm setting the text is no change of path.
        wincmd.TextChanged += (_, _) => { if (!loading) WincmdChanged?.Invoke(); };
        theme.Items.AddRange(["Auto (dark when Total Commander is dark)", "Light", "Dark"]);    // ThemeMode's order
        // SelectionChangeCommitted fires only when the user makes a choice, not when the Theme
        // setter changes SelectedIndex, so setting a value raises no ThemeChanged.
        theme.SelectionChangeCommitted += (_, _) => ThemeChanged?.Invoke();
        HotkeyPicker picker = new() { Width = 160 };
        Hotkeys = [(TcCommand.Configuration, picker)];

        Controls.Add(Section("Total Commander settings (wincmd.ini)", wincmd, browse, TCPowerToys.Theme.Mark(status, ThemeRole.Note)));
        ((FlowLayoutPanel)browse.Parent).SetFlowBreak(browse, true);                 // the status goes below
        Controls.Add(Section("Theme", theme));
        Controls.Add(Section("Hotkey in Total Commander", Caption("Open these settings:"), picker));
    }

    public event Action? WincmdChanged;
    public event Action? ThemeChanged;

    public (TcCommand Command, HotkeyPicker Picker)[] Hotkeys { get; }

    public string WincmdText
    {
        get => wincmd.Text;
        set
        {
            loading = true;
            wincmd.Text = value;
            loading = false;
        }
    }

    public string Status
    {
        set => status.Text = value;
    }

    public ThemeMode Theme
    {
        get => (ThemeMode)theme.SelectedIndex;
        set => theme.SelectedIndex = (int)value;
    }

    /// <summary>A section box whose controls flow from left to right.</summary>
    internal static GroupBox Section(string title, params Control[] controls)
    {
        // The flow panel is docked to the top of a group box that grows and shrinks with its
        // content, so the box's height follows the wrapped rows of controls.
        FlowLayoutPanel flow = new() { Dock = DockStyle.Top, AutoSize = true };
        flow.Controls.AddRange(controls);
        GroupBox box = new() { Text = title, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 12) };
        box.Controls.Add(flow);
        return box;
    }

    /// <summary>A label that lines up with the text of the box beside it.</summary>
    internal static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

    private void Browse()
    {
        using OpenFileDialog dialog = new() { Filter = "wincmd.ini|wincmd.ini|Ini files (*.ini)|*.ini", Title = "wincmd.ini of Total Commander" };
        // With no path in use, the dialog opens at its default folder.
        if (resolvedWincmd() is string current)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        }
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // This assignment is not guarded by loading, so a browsed file counts as a user edit
            // and raises WincmdChanged.
            wincmd.Text = dialog.FileName;
        }
    }
}
