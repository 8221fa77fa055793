namespace TorviNia.Core.Templates;

/// <summary>Recipient edge, curb threshold and closed wall extent enclosing the drop.</summary>
public sealed record SpongeRackWindow(double Y0, double Y1, double Zw0, double Zt0, double Zt1);

/// <summary>Inner and outer outlet coordinates (stations run -U upward), actual beam width and offset.</summary>
public sealed record SpongeRackOutlet(double UL, double UR, double Width, double Offset);

/// <summary>Visible extent of the spout in run and tilted depth (body origin = pivot).</summary>
public sealed record SpongeRackSpout(double YTip, double ZTip, double U0, double U1)
{
    /// <summary>
    /// TipSolid is computed on each read and always returns ZTip unchanged, so it has no storage of
    /// its own. A `with` expression that changes ZTip also changes TipSolid, and record equality
    /// compares only the four positional values. Callers that read the solid tip and the
    /// tilted-depth tip therefore always get the same number.
    /// </summary>
    public double TipSolid => ZTip;
}

/// <summary>Edge enclosing the recipient wall, lip height/thickness and useful tip minimum.</summary>
public sealed record SpongeRackSite(double YEdge, double CurbHeight, double CurbThickness, double YTip);

/// <summary>Single guide obstacle crossing, penetration amount and reference or rejected flag.</summary>
public sealed record SpongeRackPathHit(double Progress, string Obstacle, string Tag,
    double Penetration, bool Reference);

/// <summary>Obstacle hit found along the sampled path and the number of samples taken.</summary>
public sealed record SpongeRackPathCheck(SpongeRackPathHit Hit, int Samples);

/// <summary>Selected Rise, symmetrical entry/exit guide and visible Out.</summary>
public sealed record SpongeRackPathPlan(double Rise, double Entry, double Out);
