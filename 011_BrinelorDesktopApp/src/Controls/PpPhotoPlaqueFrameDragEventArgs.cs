/*
 * Carries one drag event's phase name and its two offsets, Du and Dv, as read-only values set at
 * construction.
 */
using System;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpPhotoPlaqueFrameDragEventArgs : EventArgs
{
    public PpPhotoPlaqueFrameDragEventArgs(string phase, double du, double dv)
    {
        Phase = phase;
        Du = du;
        Dv = dv;
    }

    public string Phase { get; }

    public double Du { get; }

    public double Dv { get; }
}
