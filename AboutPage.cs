/*
 * Builds the About tab as one top-down column: the logo, a bold title with the version, a short
 * description, and the settings file path as a link that opens the file in its associated program.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TCPowerToys;

/// <summary>The logo, the version, what the program does and where its settings are.</summary>
internal sealed class AboutPage : FlowLayoutPanel
{
    public AboutPage()
    {
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        // With wrapping off, the controls stay in a single column however narrow the page gets.
        WrapContents = false;

        Label title = new() { Text = $"{MainForm.Title} {Brand.Version}", AutoSize = true, Margin = new Padding(3, 12, 3, 6) };
        // The title keeps the label's font family but is bold and 1.3 times as large, so a 9-point
        // font becomes 11.7 points.
        title.Font = new Font(title.Font.FontFamily, title.Font.Size * 1.3F, FontStyle.Bold);
        // UseMnemonic is off so that an ampersand in the path is shown as written and not taken as
        // an access key.
        LinkLabel file = new() { Text = Settings.FilePath, AutoSize = true, UseMnemonic = false };
        file.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(Settings.FilePath) { UseShellExecute = true });

        Controls.Add(new PictureBox { Image = Brand.Draw(64), Size = new Size(64, 64) });
        Controls.Add(title);
        Controls.Add(new Label
        {
            Text = "Settings for the tools that extend Total Commander: the Drive Menu and hotkeys to open them.",
            AutoSize = true,
            MaximumSize = new Size(540, 0),
        });
        Controls.Add(Theme.Mark(new Label { Text = "Settings file:", AutoSize = true, Margin = new Padding(3, 18, 3, 0) }, ThemeRole.Note));
        Controls.Add(file);
    }
}
