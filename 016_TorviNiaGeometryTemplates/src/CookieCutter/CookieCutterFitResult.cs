/*
 * Packages the outcome of a cookie-cutter fit, namely overall status, per-layer fits, the base
 * layer, scales, errors and an input-invalid flag, and derives short status and issue codes and
 * filtered layer lists from it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterFitResult(CookieCutterFitStatus Status,
    IReadOnlyList<CookieCutterLayerFit> Layers, CookieCutterLayerFit Base,
    double Sx, double Sy, double ErrorX, double ErrorY, bool InputInvalid) {
    /// <summary>
    /// Any status outside the listed cases falls back to "unconf", the same as Unconfirmed.
    /// </summary>
    public string Code => Status switch {
        CookieCutterFitStatus.Clear => "clear",
        CookieCutterFitStatus.Touch => "touch",
        CookieCutterFitStatus.Hit => "hit",
        CookieCutterFitStatus.Possible => "poss",
        CookieCutterFitStatus.Off => "off",
        CookieCutterFitStatus.Unconfirmed => "unconf",
        _ => "unconf"
    };

    /// <summary>
    /// Unconfirmed yields no issue when the input was invalid; Clear also maps to null.
    /// </summary>
    public string? IssueCode => Status switch {
        CookieCutterFitStatus.Hit => "fitHit",
        CookieCutterFitStatus.Possible => "fitPoss",
        CookieCutterFitStatus.Unconfirmed => InputInvalid ? null : "fitUnconf",
        CookieCutterFitStatus.Off => "notAligned",
        CookieCutterFitStatus.Touch => "fitTouch",
        _ => null
    };

    /// <summary>
    /// OffHit layers count as hits too; each read builds a fresh list.
    /// </summary>
    public IReadOnlyList<CookieCutterLayerFit> HitLayers =>
        [.. Layers.Where(l => l.Class is CookieCutterFitClass.Hit or CookieCutterFitClass.OffHit)];

    public IReadOnlyList<CookieCutterLayerFit> PossibleLayers =>
        [.. Layers.Where(l => l.Class == CookieCutterFitClass.Possible)];

    /// <summary>The clearance gap: the base ring's G0, or <see cref="double.NaN"/> for unreadable input.</summary>
    public double Clearance => InputInvalid ? double.NaN : Base.G0;

    /// <summary>
    /// Only errors strictly above 1e-12 count, so exactly 1e-12, negative or NaN errors give false.
    /// </summary>
    public bool HasError => ErrorX > 1e-12 || ErrorY > 1e-12;
}
