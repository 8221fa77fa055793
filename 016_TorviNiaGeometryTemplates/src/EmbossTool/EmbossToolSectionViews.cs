/*
 * Data records for section views: a titled plane with a centre, components Ux and Uy and an
 * optional Lo–Hi window; part cells bounded by A0–A1 and B0–B1; and a point ring with A–B
 * intervals and a bore radius.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolSectionPlane(string Id, string Title)
{
    public CookieCutterPoint Center { get; init; }
    public double Ux { get; init; }
    public double Uy { get; init; }
    public (double Lo, double Hi)? Window { get; init; }
    public bool Axial { get; init; }

    public bool RollerOnly { get; init; }
    public double? Theta { get; init; }
    public double? X { get; init; }
}

public sealed record EmbossToolSectionCell(string Part, string Name, double A0, double A1, double B0, double B1);

public sealed record EmbossToolSectionRing(
    IReadOnlyList<(double X, double Y)> Ring,
    IReadOnlyList<(double A, double B)> Intervals,
    double BoreRadius);
