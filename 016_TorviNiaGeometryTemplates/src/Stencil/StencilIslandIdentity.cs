namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Stable key of an enclosed island and the part that encloses it, if any.
/// </summary>
internal sealed record StencilIslandIdentity(string Key, StencilPart? Part);
