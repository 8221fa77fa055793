using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Record equality compares Others by reference, not by content.
/// </summary>
public sealed record PenHolderWall(
    string Divider,
    string Side,
    double Height,
    double MinHeight,
    IReadOnlyList<string> Others,
    bool IsHigher);

/// <summary>
/// Jedna buňka baliče: polygon, rozměry, poloha, výška a vnější strany.
/// </summary>
public sealed record PenHolderCell(
    string Id,
    char Row,
    string Kind,
    TorviNia.Core.Models.CadVector2[] Polygon,
    double Width,
    double Depth,
    double X0,
    double X1,
    double Ym,
    double Xc,
    double Y0,
    double Y1,
    double Height,
    bool Locked,
    string Exterior)
{
    public double VerticalNet { get; init; }
    public double HighWall { get; init; }
    /// <summary>
    /// Defaults to an empty list so readers can enumerate without a null check when no walls are
    /// set.
    /// </summary>
    public IReadOnlyList<PenHolderWall> Walls { get; init; } = System.Array.Empty<PenHolderWall>();

    public double OpenWidth { get; init; }

    public double OpenDepth { get; init; }

    /// <summary>Skutečná plocha buňky (polygon), ne bbox.</summary>
    public double Area
        => System.Math.Abs(PenHolderPlanar.Area(Polygon));

    /// <summary>
    /// Kolik stran z L/R je vnějších podle Exterior.
    /// </summary>
    public int ExteriorWidthSides
    {
        get
        {
            // Each letter counts once however often it appears, and the match is case-sensitive,
            // so the result is 0 to 2; for example "LLR" gives 2 and "l" gives 0.
            var parts = 0;
            if (Exterior.Contains('L')) parts++;
            if (Exterior.Contains('R')) parts++;
            return parts;
        }
    }

    /// <summary>Totéž pro hloubku = F/B.</summary>
    public int ExteriorDepthSides
    {
        get
        {
            // Same rule for F and B: "FB" gives 2 and "B" gives 1.
            var parts = 0;
            if (Exterior.Contains('F')) parts++;
            if (Exterior.Contains('B')) parts++;
            return parts;
        }
    }
}

public sealed record PenHolderDividerSegment(double A0, double A1, double Height);
