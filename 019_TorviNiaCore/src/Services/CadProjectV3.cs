/*
 * Records describing serialized project parts: shape parameters with ratio, angle and point-count
 * defaults; a generated-source record with a kind, a source version and an optional scribble
 * document; and the scribble document itself, a sized canvas with a mode and strokes that each
 * carry a tool, a point list and a stroke width. Properties left unset in an initializer keep the
 * defaults shown.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal sealed record CadProjectV3PrimitiveParameters
{
    public double StartAngleDegrees { get; init; }
    public double SlopeRatio { get; init; }
    public double CapHeightRatio { get; init; } = .5;
    public double CapsuleCapRatio { get; init; } = .25;
    public double EdgeRadiusRatio { get; init; } = .08;
    public int StarPoints { get; init; } = 5;
    public double InnerRadiusRatio { get; init; } = .45;
    public double TwistDegrees { get; init; }
}
internal sealed record CadProjectV3GeneratedSource
{
    public int Kind { get; init; }
    public int SourceVersion { get; init; } = 1;
    public CadProjectV3ScribbleDocument? Scribble { get; init; }
}
internal sealed record CadProjectV3ScribbleDocument
{
    public int Version { get; init; } = 1;
    public double Width { get; init; }
    public double Height { get; init; }
    public int Mode { get; init; }
    public CadProjectV3ScribbleElement[]? Elements { get; init; }
}
internal sealed record CadProjectV3ScribbleElement
{
    public int Tool { get; init; }
    public CadProjectV2Vector2[]? Points { get; init; }
    public double StrokeWidth { get; init; }
}
