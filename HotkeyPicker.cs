using System.Windows.Forms;

namespace TCPowerToys;

/// <summary>A text box that holds one key combination, set by pressing it.</summary>
internal sealed class HotkeyPicker : TextBox
{
    private Keys value;

    public HotkeyPicker()
    {
        ShortcutsEnabled = false;                                        // no clipboard keys or menu
        Value = Keys.None;
    }

    public Keys Value
    {
        get => value;
        set
        {
            this.value = value;
            Text = value == Keys.None ? "None" : TcHotkeys.Format(value);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The key never reaches the text, nor, with Alt, a button's mnemonic.
        e.SuppressKeyPress = true;
        if (e.KeyData is Keys.Back or Keys.Delete)
        {
            Value = Keys.None;
        }
        else if (TcHotkeys.IsHotkey(e.KeyCode))
        {
            Value = e.KeyData;
        }
        base.OnKeyDown(e);
    }
}
