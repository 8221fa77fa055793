/*
 * Immutable records holding bookmark export settings: a page spec of optional measurements, error
 * values and key lists, plus small motion, output and trace specs.
 */
namespace TorviNia.Core.Templates;

public sealed record BookmarkPageSpec(
    bool Use, bool Show, string Source, bool SourceKnown, bool Known,
    double? Gz, double? Pu, double? Pl,
    double? X0, double? X1, double? Y0,
    double? E, double? Zb, double? Dx, double? D,
    double? ErrG, double? ErrZ, double? ErrD, double? ErrX,
    IReadOnlyList<string> BadKeys, IReadOnlyList<string> BlankKeys,
    string UnknownReason, string UnknownText)
{
    /// <summary>
    /// True once any of the four error values is non-null and above zero; null, zero or negative
    /// all count as absent, so ErrZ 0 with ErrD 0.5 gives true.
    /// </summary>
    public bool HasTolerance => ErrG is > 0 || ErrZ is > 0 || ErrD is > 0 || ErrX is > 0;
}

public sealed record BookmarkMotionSpec(double Gap, IReadOnlyList<string> InputErrors);
public sealed record BookmarkOutputSpec(string Pose, double Rotation);
public sealed record BookmarkTraceSpec(bool Use, bool Keep, CookieCutterTraceReference Reference);
