/*
 * Holds the parameters of a layered appearance mesh and validates them before use. Version 1
 * allows no lobes and version 2 requires both. Each lobe is checked only after the mesh's own
 * ranges pass.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

public sealed record CadAppearanceMeshDefinition
{
    public int Version { get; init; } = 1;
    public double Width { get; init; } = 80.0;
    public double Depth { get; init; } = 60.0;
    public double RiseX { get; init; } = 8.0;
    public double RiseY { get; init; } = -6.0;
    public double LayerDistance { get; init; } = 3.0;
    public int USegments { get; init; } = 32;
    public int VSegments { get; init; } = 24;
    /// <summary>
    /// Omitted from JSON when null, so version 1 definitions serialize without lobe fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadAppearanceLobeDefinition? Lobe1 { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadAppearanceLobeDefinition? Lobe2 { get; init; }

    public void Validate()
    {
        if (Version is not 1 and not 2 ||
            Version == 1 && (Lobe1 is not null || Lobe2 is not null) ||
            Version == 2 && (Lobe1 is null || Lobe2 is null))
        {
            throw new InvalidDataException("CAD_APPEARANCE_MESH_VERSION");
        }
        if (!double.IsFinite(Width) || Width < 1.0 || Width > 1000.0 ||
            !double.IsFinite(Depth) || Depth < 1.0 || Depth > 1000.0 ||
            !double.IsFinite(RiseX) || RiseX is < -100.0 or > 100.0 ||
            !double.IsFinite(RiseY) || RiseY is < -100.0 or > 100.0 ||
            !double.IsFinite(LayerDistance) || LayerDistance is < 0.1 or > 100.0 ||
            USegments is < 2 or > 256 || VSegments is < 2 or > 256)
            throw new InvalidDataException("CAD_APPEARANCE_MESH_PARAMETERS");
        // Lobes come last so their undersampling check never divides by a segment count below 2.
        if (Version == 2)
        {
            // The version check above guarantees that both lobes are non-null here.
            Lobe1!.Validate(Width, Depth, USegments, VSegments);
            Lobe2!.Validate(Width, Depth, USegments, VSegments);
        }
    }
}
