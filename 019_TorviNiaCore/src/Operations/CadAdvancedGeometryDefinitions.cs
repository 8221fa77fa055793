/*
 * Immutable records describing the inputs of advanced CAD geometry operations, with defaults used
 * for any property not set. CadAdvancedGeometryDefinition bundles sections, an optional path,
 * axis, extent and edge or face options. CadPathDefinition carries a path kind together with a
 * point list and radius, angle, pitch and turn values. ValidateSelectionBindings checks the
 * optional topology selections against the geometry kind.
 */
using TorviNia.Core.Models;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Operations;

public sealed record CadPathDefinition
{
    public Guid? SourceAssetId { get; init; }
    public long SourceRevision { get; init; }
    public CadPathKind Kind { get; init; }
    public IReadOnlyList<CadVector3> Points { get; init; } = Array.Empty<CadVector3>();
    public CadVector3 Origin { get; init; }
    public double Radius { get; init; } = 10;
    public double AngleDegrees { get; init; } = 90;
    public double Pitch { get; init; } = 10;
    public double Turns { get; init; } = 1;
    public int Segments { get; init; } = 64;
    public bool Reverse { get; init; }
}

public sealed record CadAdvancedGeometryDefinition
{
    public CadAdvancedGeometryKind Kind { get; init; }
    /// <summary>
    /// When null, this property is left out of the JSON, so definitions without an appearance mesh
    /// serialize without it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadAppearanceMeshDefinition? AppearanceMesh { get; init; }
    public IReadOnlyList<CadSectionDefinition> Sections { get; init; } = Array.Empty<CadSectionDefinition>();
    public bool RevolveUseSectionFrame { get; init; }
    public CadPathDefinition? Path { get; init; }
    public CadVector3 AxisOrigin { get; init; }
    public CadVector3 AxisDirection { get; init; } = new(0, 0, 1);
    public double AngleDegrees { get; init; } = 360;
    public int Segments { get; init; } = 64;
    public bool CapEnds { get; init; } = true;
    public CadSweepOrientation Orientation { get; init; }
    public double TwistDegrees { get; init; }
    public double Distance { get; init; } = 1;
    /// <summary>
    /// Left out of the JSON while it holds the enum's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public CadExtrudeDirection ExtrudeDirection { get; init; }
    public CadFeatureEdgeSelection Edges { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CadTopologySelectionBinding>? SelectionBindings { get; init; }
    public double HardEdgeAngleDegrees { get; init; } = 30;
    public CadShellOpening Opening { get; init; }
    public bool Outward { get; init; }
    public int Levels { get; init; } = 1;
    public bool PreserveHardEdges { get; init; } = true;
    public double EndScale { get; init; } = 0.5;

    public void ValidateSelectionBindings()
    {
        // A null list means no bindings were given and is accepted, while an empty list fails the
        // count check below.
        if (SelectionBindings is null)
        {
            return;
        }

        // Between 1 and 64 bindings are allowed, and only Loft, Sweep and Shell may carry them.
        if (SelectionBindings.Count is < 1
            or > 64 ||
            Kind is not (CadAdvancedGeometryKind.Loft
                or CadAdvancedGeometryKind.Sweep
                or CadAdvancedGeometryKind.Shell))
        {
            throw new InvalidDataException("CAD_TOPOLOGY_INVALID_SELECTION_SET");
        }

        // Shell selects faces, and Loft and Sweep select edges, so every binding must match this
        // kind.
        var expectedKind = Kind == CadAdvancedGeometryKind.Shell
            ? CadTopologyElementKind.Face
            : CadTopologyElementKind.Edge;
        foreach (var binding in SelectionBindings)
        {
            if (binding is null || binding.Kind != expectedKind)
            {
                throw new InvalidDataException("CAD_TOPOLOGY_INVALID_SELECTION_SET");
            }

            binding.Validate();
        }

        // All bindings must share one source object, and none may repeat under the binding type's
        // equality. For example, three different edges of one object pass, but the same edge
        // listed twice, or edges from two objects, throw.
        if (SelectionBindings.Select(binding => binding.SourceObjectId).Distinct().Count() != 1
            || SelectionBindings.Distinct().Count() != SelectionBindings.Count)
        {
            throw new InvalidDataException("CAD_TOPOLOGY_INVALID_SELECTION_SET");
        }
    }
}
