// Stand-in for Control.DeviceDpi and Control.LogicalToDeviceUnits, which .NET Framework 4.7 added and
// Mono's Windows Forms lacks. Built only off Windows (stubs.targets); on Windows net48's own serve.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TCPowerToys;

internal static class MonoDpi
{
    public static int LogicalToDeviceUnits(this Control control, int value) =>
        (int)Math.Round(value * DeviceDpi(control) / 96f);

    public static int DeviceDpi(Control control)
    {
        using Graphics graphics = control.CreateGraphics();
        return (int)Math.Round(graphics.DpiX);
    }
}

// MenuEditor calls both members by their bare names.
partial class MenuEditor
{
    private int DeviceDpi => MonoDpi.DeviceDpi(this);

    private int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);
}
