namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Всичко за ред σ: име, вид, състояние.
/// </summary>
public sealed record StencilRowAt(
    string Name,
    StencilRowKind Kind,
    StencilContactState State,
    IReadOnlyList<string> Parts,
    string? Why = null,
    StencilPenClass? Class = null,
    StencilPenPose? Pose = null);
