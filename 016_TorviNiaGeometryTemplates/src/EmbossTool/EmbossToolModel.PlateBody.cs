using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

// ===========================================================================
// PARAMETER INPUT RELATION
// ===========================================================================

/// <summary>
/// Inputs of an emboss tool relation computation: the spec, the roller body,
/// the plate body and optional overrides.
/// </summary>
public sealed record EmbossToolRelationInput(
    EmbossToolSpec Spec,
    EmbossToolRollerBody Roller,
    EmbossToolPlateBody Plate,
    EmbossToolRelationFixture Fixture = null);

/// <summary>
/// Plate body of the emboss tool: its layers, the clipped artwork texture
/// and the top region of the print face.
/// </summary>
public sealed record EmbossToolPlateBody(
    IReadOnlyList<EmbossToolPlateLayer> Layers,
    Paths64                             Texture,
    Paths64                             Top)
{
    /// <summary>
    /// Snapshots the model's layers, clipped artwork and top region so the relation check reads a
    /// plate that stays fixed after this call.
    /// </summary>
    public static EmbossToolPlateBody From(EmbossToolModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return new(model.Layers, model.ArtClipped, model.TopRegion);
    }
}
