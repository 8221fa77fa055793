/*
 * Immutable records hold light hook template inputs: heads, seats, board seats, cross-section
 * shapes, tapes with outlines, and tape conflicts.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record LightHookHead(
    int Index,
    double X,
    double Z,
    double? R,
    double? Height,
    double ZLocal)
{
    /// <summary>
    /// This is the only member that can change after construction, and only code in the same
    /// assembly can set it.
    /// </summary>
    public bool InSpan { get; internal set; }
}

public sealed record LightHookSeat(double Area, double Disk, double Ring);

public sealed record LightHookBoardSeat(double Zb, double Bear, string At);

public sealed record LightHookShape(string Kind, double R, double W, double T)
{
    /// <summary>
    /// A "rect" shape gives T/2 here and W/2 below. Any other Kind gives R for both, so R=5 yields
    /// 5 and 5.
    /// </summary>
    public double HalfHeight => Kind == "rect" ? T / 2d : R;

    public double HalfWidth => Kind == "rect" ? W / 2d : R;
}

public sealed record LightHookTape(
    double W, double H, double T, double Rc, double X, double Z,
    CadVector2[] Outline, double Area, double Overlap, IReadOnlyList<string> Out, double Worst);

public sealed record LightHookTapeConflict(double W, double H, double Rc, double Limit);
