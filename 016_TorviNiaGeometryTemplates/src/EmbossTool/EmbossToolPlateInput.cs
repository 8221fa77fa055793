using Clipper2Lib;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
///     One plate's input in the template coordinate space (mm): the
///     <see cref="Outer" /> outline, the <see cref="Texture" /> region, the plate
///     thickness, the texture depth, and whether the texture is recessed into the
///     plate (<paramref name="Engraved" />) rather than raised on top of it.
/// </summary>
public sealed record EmbossToolPlateInput(Paths64 Outer, Paths64 Texture, double Thickness, double Depth, bool Engraved);
