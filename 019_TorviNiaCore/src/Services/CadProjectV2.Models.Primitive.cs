/*
 * Immutable record of settings for building primitive shapes. It holds segment counts and size
 * ratios, and each one has a default that applies when it is not set.
 */
namespace TorviNia.Core.Services;

internal sealed record CadProjectV2PrimitiveParameters
{
    public int RadialSegments { get; init; } = 32;
    public int VerticalSegments { get; init; } = 16;
    public int CornerSegments { get; init; } = 4;
    public int TubeSegments { get; init; } = 16;

    public double CornerRadiusRatio { get; init; } = 0.1;
    /// <summary>
    /// Unlike the other ratios, the top radius ratio and bevel size default to zero.
    /// </summary>
    public double TopRadiusRatio { get; init; } = 0;
    public double WallThicknessRatio { get; init; } = 0.2;
    public double TubeRadiusRatio { get; init; } = 0.25;
    public double MajorRadiusRatio { get; init; } = 0.72;
    public double BevelSize { get; init; } = 0;
}
