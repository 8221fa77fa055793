namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>F34 7.5.3: one physical page-to-world calibration cannot be mixed across pages or parts.</summary>
public sealed record BookmarkPageReference(
    double Gz, double Zb, double D, double E, double X0, double X1, double Y0, double Pu, double Pl, double Dx,
    double GzError = 0, double ZbError = 0, double DepthError = 0, double XError = 0)
{
    public double Height => E - Y0;
    /// <summary>
    /// True when at least one tolerance is set.
    /// </summary>
    public bool HasDomain => GzError > 0 || ZbError > 0 || DepthError > 0 || XError > 0;
    /// <summary>
    /// Needs a positive extent on both axes; equal bounds count as no range.
    /// </summary>
    public bool HasRange => X1 > X0 && E > Y0;
}
