/*
 * Immutable record of an object's position, rotation in degrees, size and mirror scale.
 */
namespace TorviNia.Core.Services;

internal sealed record CadProjectV2Transform
{
    public CadProjectV2Vector3 Position { get; init; } = new();
    public CadProjectV2Vector3 RotationDegrees { get; init; } = new();
    public CadProjectV2Vector3 Size { get; init; } = new();
    /// <summary>
    /// This is the only vector here that defaults to 1 on each axis.
    /// </summary>
    public CadProjectV2Vector3 MirrorScale { get; init; } = new() { X = 1, Y = 1, Z = 1 };
}
