/*
 * Lays out the Drive Menu tab in two rows: the menu editor fills the first row, which takes all
 * the spare height, and an auto-sized options box below it holds the free space bar choice and the
 * hotkey picker. Callers read and set the values through Editor, Hotkeys and DriveBar.
 */
using System;
using System.Windows.Forms;

namespace TCPowerToys;

/// <summary>The Drive Menu's items, its free space bar and the hotkey that opens it.</summary>
internal sealed class DriveMenuPage : TableLayoutPanel
{
    private readonly ComboBox driveBar = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };

    public DriveMenuPage(Func<string> wincmdIni)
    {
        Dock = DockStyle.Fill;
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Editor = new MenuEditor(wincmdIni) { Margin = new Padding(0, 0, 0, 12) };
        // DriveBar's order, with the meanings that Settings.Save writes beside the value.
        driveBar.Items.AddRange(["None", "Explorer (a bar on a second line)", "Compact", "Info (free space and percentage, no bar)"]);
        HotkeyPicker picker = new() { Width = 160 };
        // Each command is paired with the picker that edits its key, in the same shape that
        // GeneralPage exposes, so both pages' pairs can be handled alike.
        Hotkeys = [(TcCommand.DriveMenu, picker)];

        Controls.Add(Editor);
        Controls.Add(GeneralPage.Section("Options",
            GeneralPage.Caption("Free space bar:"), driveBar, GeneralPage.Caption("Hotkey in Total Commander:"), picker));
    }

    public MenuEditor Editor { get; }

    public (TcCommand Command, HotkeyPicker Picker)[] Hotkeys { get; }

    public DriveBar DriveBar
    {
        // The combo's index is cast straight to DriveBar, so the item list above must stay in the
        // enum's order.
        get => (DriveBar)driveBar.SelectedIndex;
        set => driveBar.SelectedIndex = (int)value;
    }
}
