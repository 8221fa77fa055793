/*
 * Defines the immutable object record that a document holds and builds new objects with a fresh id
 * and the defaults for their shape kind. Create takes the default size from GetDefaultSize,
 * centres the object on the origin in X and Y, and raises it by half its default height. All
 * changes are made by copying the record with `with` expressions, so a changed object is always a
 * new record.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

public sealed record CadObject
{
    public required Guid Id { get; init; }

    /// <summary>
    /// A null item id is left out of the JSON instead of being written as null; BakedSource below
    /// is written the same way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ItemId { get; init; }
    public required string Name { get; init; }
    public required CadShapeKind ShapeKind { get; init; }
    /// <summary>
    /// Empty until Create fills it from the shape kind.
    /// </summary>
    public string ShapeDefinitionId { get; init; } = "";
    public CadObjectRole Role { get; init; } = CadObjectRole.Solid;
    public required CadTransform Transform { get; init; }
    /// <summary>
    /// Create leaves this null for Combined objects and fills it from ForShape for every other
    /// kind.
    /// </summary>
    public CadPrimitiveParameters? PrimitiveParameters { get; init; }
    public CadAppearance Appearance { get; init; } = new();
    /// <summary>
    /// Text and font defaults apply to every object, not only text shapes.
    /// </summary>
    public string Text { get; init; } = "LEO";
    public CadTextFontFamily TextFontFamily { get; init; } = CadTextFontFamily.NotoSansMonoCjkScBold;
    public CadMeshData? MeshData { get; init; }
    public CadGeneratedSource? GeneratedSource { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBakedSource? BakedSource { get; init; }
    public bool IsVisible { get; init; } = true;
    public bool IsLocked { get; init; }
    /// <summary>
    /// Shortcut to the transform position; it is not stored separately.
    /// </summary>
    public CadVector3 Position => Transform.Position;

    /// <summary>
    /// A Combined object gets no primitive parameters, while every other kind gets the ForShape
    /// defaults. Rotation always starts at zero.
    /// </summary>
    public static CadObject Create(CadShapeKind shapeKind, string name)
    {
        // For a Box the size is (30, 30, 20), so the position becomes (0, 0, 10).
        var size = GetDefaultSize(shapeKind);
        return new CadObject
        {
            Id = Guid.NewGuid(),
            Name = name,
            ShapeKind = shapeKind,
            ShapeDefinitionId = CadShapeDefinitionIds.FromLegacyShapeKind(shapeKind),
            PrimitiveParameters = shapeKind == CadShapeKind.Combined
                ? null
                : CadPrimitiveParameters.ForShape(shapeKind),
            Transform = new CadTransform(
                new CadVector3(0d, 0d, size.Z / 2d),
                CadVector3.Zero,
                size)
        };
    }

    /// <summary>
    /// Sizes are X, Y and Z extents; an unknown kind throws.
    /// </summary>
    public static CadVector3 GetDefaultSize(CadShapeKind shapeKind)
    {
        // Combined uses the same 30 × 30 × 20 size as Box. An enum value outside this list, such
        // as a cast integer, lands in the throwing arm.
        return shapeKind switch
        {
            CadShapeKind.Box => new CadVector3(30d, 30d, 20d),
            CadShapeKind.Cylinder => new CadVector3(30d, 30d, 30d),
            CadShapeKind.Sphere => new CadVector3(30d, 30d, 30d),
            CadShapeKind.Cone => new CadVector3(30d, 30d, 35d),
            CadShapeKind.Frustum => new CadVector3(32d, 32d, 30d),
            CadShapeKind.TriangularPrism => new CadVector3(35d, 30d, 25d),
            CadShapeKind.RoundedBox => new CadVector3(40d, 30d, 18d),
            CadShapeKind.Torus => new CadVector3(36d, 36d, 12d),
            CadShapeKind.Tube => new CadVector3(32d, 32d, 30d),
            CadShapeKind.Text => new CadVector3(36d, 12d, 5d),
            CadShapeKind.Wedge => new CadVector3(35d, 30d, 25d),
            CadShapeKind.Hemisphere => new CadVector3(32d, 32d, 18d),
            CadShapeKind.Capsule => new CadVector3(28d, 28d, 48d),
            CadShapeKind.RoundedCylinder => new CadVector3(34d, 34d, 28d),
            CadShapeKind.StarPrism => new CadVector3(36d, 36d, 12d),
            CadShapeKind.Combined => new CadVector3(30d, 30d, 20d),
            _ => throw new ArgumentOutOfRangeException(nameof(shapeKind))
        };
    }
}
