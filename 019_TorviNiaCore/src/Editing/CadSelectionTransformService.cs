/*
 * Group editing of selected objects. Each public edit first resolves the ids against the document,
 * rejecting unknown ids, an empty selection and locked objects. It then computes the shared centre
 * from the combined axis-aligned box and maps every selected object through one function. It
 * returns a new document in which the other objects and the order are unchanged. Translate shifts
 * positions, Rotate turns positions about the centre and composes each object's own rotation with
 * the turn, and ScaleUniform scales positions about the centre and scales sizes.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

/// <summary>
/// Moves, turns and scales a set of objects together about the centre of their common bounds.
/// Each call starts from the given document and returns a new one.
/// </summary>
public static class CadSelectionTransformService
{
    public static void EnsureEditable(CadDocument document, IReadOnlyCollection<Guid> objectIds)
    {
        // Throws at the first locked object; unknown ids and an empty selection already fail
        // inside Members.
        foreach (var item in Members(document, objectIds))
            if (item.IsLocked)
                throw new InvalidOperationException($"对象“{item.Name}”已锁定。");
    }

    /// <summary>Centre of the axis-aligned box around all objects.</summary>
    public static CadVector3 CalculateCenter(CadDocument document, IReadOnlyCollection<Guid> objectIds)
    {
        var (minimum, maximum) = Bounds(Members(document, objectIds));
        // Example: a combined box from (0,0,0) to (4,2,2) gives the centre (2,1,1).
        return new CadVector3((minimum.X + maximum.X) / 2, (minimum.Y + maximum.Y) / 2, (minimum.Z + maximum.Z) / 2);
    }

    /// <summary>Size of the axis-aligned box around all objects.</summary>
    public static CadVector3 CalculateSize(CadDocument document, IReadOnlyCollection<Guid> objectIds)
    {
        var (minimum, maximum) = Bounds(Members(document, objectIds));
        return new CadVector3(maximum.X - minimum.X, maximum.Y - minimum.Y, maximum.Z - minimum.Z);
    }

    public static CadDocument Translate(CadDocument document, IReadOnlyCollection<Guid> objectIds, CadVector3 delta)
    {
        EnsureEditable(document, objectIds);
        // Only the position changes; rotation and size stay as they were.
        return Apply(document, objectIds, item => item with
        {
            Transform = item.Transform with { Position = item.Transform.Position + delta }
        });
    }

    /// <summary>
    /// Turns every object about the common centre by the X, Y, Z angles (degrees); each object's
    /// own rotation is turned with it.
    /// </summary>
    public static CadDocument Rotate(CadDocument document, IReadOnlyCollection<Guid> objectIds, CadVector3 deltaDegrees)
    {
        EnsureEditable(document, objectIds);
        // The centre is taken from the objects before any of them moves.
        var center = CalculateCenter(document, objectIds);
        var rotation = CadGroupService.CreateRotationMatrix(deltaDegrees);
        return Apply(document, objectIds, item =>
        {
            var offset = item.Transform.Position - center;
            // Offsets are rotated in float precision, so positions can shift by float rounding
            // even for a zero turn.
            var turned = Vector3.Transform(new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z), rotation);
            return item with
            {
                Transform = item.Transform with
                {
                    Position = center + new CadVector3(turned.X, turned.Y, turned.Z),
                    RotationDegrees = CadGroupService.ExtractEulerDegrees(CadGroupService.CreateRotationMatrix(item.Transform.RotationDegrees) * rotation)
                }
            };
        });
    }

    /// <summary>Scales sizes and distances from the common centre by one factor.</summary>
    public static CadDocument ScaleUniform(CadDocument document, IReadOnlyCollection<Guid> objectIds, double factor)
    {
        // Zero, negative, NaN and infinite factors are rejected before the document is read.
        if (!double.IsFinite(factor) || factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor));
        EnsureEditable(document, objectIds);
        var center = CalculateCenter(document, objectIds);
        // Example: with factor 2 and the centre at the origin, an object at (1,0,0) of size
        // (2,2,2) moves to (2,0,0) and gets size (4,4,4); its rotation is unchanged.
        return Apply(document, objectIds, item => item with
        {
            Transform = item.Transform with
            {
                Position = center + Scale(item.Transform.Position - center, factor),
                Size = Scale(item.Transform.Size, factor)
            }
        });
    }

    private static CadVector3 Scale(CadVector3 value, double factor) => new(value.X * factor, value.Y * factor, value.Z * factor);

    private static CadObject[] Members(CadDocument document, IReadOnlyCollection<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        var byId = document.Objects.ToDictionary(item => item.Id);
        // Duplicate ids count once, and an id missing from the document throws instead of being
        // ignored.
        var members = objectIds.Distinct().Select(id => byId.TryGetValue(id, out var item) ? item : throw new InvalidDataException($"选择引用了不存在的对象：{id}")).ToArray();
        if (members.Length == 0) throw new InvalidOperationException("没有选择对象。");
        return members;
    }

    private static (CadVector3 Minimum, CadVector3 Maximum) Bounds(IEnumerable<CadObject> items)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        foreach (var item in items)
        {
            // Each object adds a box of its rotated half extents around its position, so a turned
            // object contributes its rotated extent.
            var half = item.Transform.RotatedHalfExtents;
            var position = item.Transform.Position;
            minX = Math.Min(minX, position.X - half.X); maxX = Math.Max(maxX, position.X + half.X);
            minY = Math.Min(minY, position.Y - half.Y); maxY = Math.Max(maxY, position.Y + half.Y);
            minZ = Math.Min(minZ, position.Z - half.Z); maxZ = Math.Max(maxZ, position.Z + half.Z);
        }
        return (new CadVector3(minX, minY, minZ), new CadVector3(maxX, maxY, maxZ));
    }

    private static CadDocument Apply(CadDocument document, IReadOnlyCollection<Guid> objectIds, Func<CadObject, CadObject> change)
    {
        // The id set matches each object once even if the selection lists it twice, and the
        // objects keep their order.
        var ids = objectIds.ToHashSet();
        return document with { Objects = document.Objects.Select(item => ids.Contains(item.Id) ? change(item) : item).ToArray() };
    }
}
