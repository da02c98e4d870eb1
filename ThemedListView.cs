using System.Drawing;
using System.Windows.Forms;

namespace TCPowerToys;

/// <summary>
/// A list view whose column headers follow the theme. The native header stays light in dark mode,
/// so it is drawn here then; items keep their default drawing.
/// </summary>
internal sealed class ThemedListView : ListView
{
    public ThemedListView()
    {
        OwnerDraw = true;
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        if (!Theme.Dark)
        {
            e.DrawDefault = true;
            return;
        }
        using (SolidBrush back = new(Theme.Face))
        {
            e.Graphics.FillRectangle(back, e.Bounds);
        }
        using (Pen line = new(Theme.Line))
        {
            e.Graphics.DrawLine(line, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom - 1);
            e.Graphics.DrawLine(line, e.Bounds.Left, e.Bounds.Bottom - 1, e.Bounds.Right - 1, e.Bounds.Bottom - 1);
        }
        Rectangle text = new(e.Bounds.Left + 6, e.Bounds.Top, e.Bounds.Width - 8, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, text, Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnDrawItem(DrawListViewItemEventArgs e) => e.DrawDefault = true;

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e) => e.DrawDefault = true;
}
