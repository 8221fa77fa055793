/*
 * Converts points and directions from a mesh's local coordinates into the world space shown in the
 * viewport. Parts looks up the design item and object, takes the mesh's bounding box to get a
 * center and size, and chooses a pose. In assembly view that pose comes from the assembly
 * placement. Create wraps those parts with the object's transform matrix. A point is centered,
 * divided by size, passed through that matrix and then through the frame. TemplateWorldMapping
 * does the same for a template output found by item id, and also keeps the instance and role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Maps local model geometry to the current product-editing world pose.</summary>
internal class ViewportWorldMapping
{
    private Vector3 center;
    private Matrix4x4 objectMatrix;
    private CadRigidPose frame;

    public ViewportWorldMapping(CadDesignItem item, CadObject obj, Vector3 center, Vector3 size, Matrix4x4 objectMatrix, CadRigidPose frame)
    { this.Item = item; this.Object = obj; this.Size = size; this.center = center; this.objectMatrix = objectMatrix; this.frame = frame; }

    public CadDesignItem Item { get; }
    public CadObject Object { get; }
    public Vector3 Size { get; }
    /// <summary>
    /// Per-axis ratio of the object's transform size to the mesh's bounding size; for example, a
    /// transform width of 200 over a mesh width of 100 gives 2.
    /// </summary>
    public Vector3 Scale => new((float)(Object.Transform.Size.X / Size.X), (float)(Object.Transform.Size.Y / Size.Y), (float)(Object.Transform.Size.Z / Size.Z));
    /// <summary>
    /// True when any axis ratio differs from 1 by more than 0.0001.
    /// </summary>
    public bool IsScaled => Math.Abs(Scale.X - 1) > .0001 || Math.Abs(Scale.Y - 1) > .0001 || Math.Abs(Scale.Z - 1) > .0001;

    public Vector3 Point(double x, double y, double z)
    {
        // Centering and dividing by size puts the box in -0.5 to 0.5; for example, with center X
        // 50 and size X 100, x = 100 becomes 0.5 before the object matrix applies.
        var local = Vector3.Transform((new Vector3((float)x, (float)y, (float)z) - center) / Size, objectMatrix);
        var world = frame.Point(new CadVector3(local.X, local.Y, local.Z));
        return new((float)world.X, (float)world.Y, (float)world.Z);
    }

    public Vector3 Direction(Vector3 local)
    {
        // Both ends are mapped and subtracted, so translation cancels and only rotation and scale
        // shape the result.
        var origin = Point(center.X, center.Y, center.Z);
        return Vector3.Normalize(Point(center.X + local.X, center.Y + local.Y, center.Z + local.Z) - origin);
    }

    internal static ViewportWorldMapping? Create(CadDocument document, System.Guid itemId, System.Guid objectId, CadMeshData mesh, bool assemblyView)
    {
        // Returns null whenever Parts cannot resolve the item, object or mesh.
        if (Parts(document, itemId, objectId, mesh, assemblyView) is not var (item, obj, center, size, frame)) return null;
        return new(item, obj, center, size, obj.Transform.CreateMatrix(), frame);
    }

    internal static (CadDesignItem Item, CadObject Object, Vector3 Center, Vector3 Size, CadRigidPose Frame)? Parts(
        CadDocument document, System.Guid itemId, System.Guid objectId, CadMeshData mesh, bool assemblyView)
    {
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        var obj = document.Objects.FirstOrDefault(o => o.Id == objectId);
        // Null when the item or object id is missing, or when the mesh has no vertices to bound.
        if (item is null || obj is null || mesh.Vertices.Length == 0) return null;
        var (lo, hi) = DeskPlateGeometryKit.Bounds(mesh);
        var center = new Vector3((float)((lo.X + hi.X) / 2), (float)((lo.Y + hi.Y) / 2), (float)((lo.Z + hi.Z) / 2));
        // The 1e-9 floor keeps a flat mesh, such as one with zero thickness, from dividing by zero
        // in Point and Scale.
        var size = new Vector3((float)Math.Max(1e-9, hi.X - lo.X), (float)Math.Max(1e-9, hi.Y - lo.Y), (float)Math.Max(1e-9, hi.Z - lo.Z));
        var edit = item.EditPose;
        // Assembly placement is used only in assembly view and only for items that are
        // occurrences; if evaluation has no entry for the item, the edit pose is kept.
        if (assemblyView && document.Assembly is { } asm && asm.Occurrences.Any(o => o.Id == itemId))
            edit = CadAssemblyPlacement.Evaluate(asm).GetValueOrDefault(itemId) ?? item.EditPose;
        // The chosen pose is composed with the inverse of the item's source frame.
        return (item, obj, center, size, edit.Compose(item.SourceFrame.Inverse()));
    }
}

/// <summary>Maps immutable roles of a template output through the instance's current pose.</summary>
internal sealed class TemplateWorldMapping : ViewportWorldMapping
{
    public TemplateWorldMapping(CadDesignItem item, CadObject obj, CadPartSetTemplateInstance instance, string role,
        Vector3 center, Vector3 size, Matrix4x4 objectMatrix, CadRigidPose frame) : base(item, obj, center, size, objectMatrix, frame)
    { this.Instance = instance; this.Role = role; }

    public CadPartSetTemplateInstance Instance { get; }
    public string Role { get; }

    internal static TemplateWorldMapping? Create(CadDocument document, System.Guid itemId, bool assemblyView, string templateId)
    {
        // Takes the first part set with an output for this item.
        var location = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.Outputs.Any(o => o.ItemId == itemId));
        // Null when no set holds the item or its template id differs.
        if (location is null || location.Instance.TemplateId != templateId) return null;
        var output = location.Instance.Outputs.First(o => o.ItemId == itemId);
        // The output's role must map to an object id in the location, otherwise there is nothing
        // to transform.
        if (!location.ObjectIds.TryGetValue(output.Role, out var objectId)) return null;
        if (Parts(document, itemId, objectId, output.Mesh, assemblyView) is not var (item, obj, center, size, frame))
            return null;
        return new(item, obj, location.Instance, output.Role, center, size, obj.Transform.CreateMatrix(), frame);
    }
}

/// <summary>Stable semantic dimension derived from CAD geometry and parameters.</summary>
public sealed record ViewportDimension(
    ViewportDimensionKind Kind, System.Numerics.Vector3 A, System.Numerics.Vector3 B,
    System.Numerics.Vector3 Offset, string Label, string Id)
{ public string? Tone { get; init; } }

/// <summary>Referenced contour or other planning geometry shown as a guide.</summary>
public sealed record ViewportReference(
    System.Numerics.Vector3[] Points, bool Closed, string Label)
{ public string? Tone { get; init; } }

/// <summary>Product-derived dimension set grouped by semantic object.</summary>
public sealed record ViewportDimensionSet(
    System.Guid TargetItemId, string Group, string GroupTitle, System.Collections.Generic.IReadOnlyList<ViewportDimension> Items,
    System.Collections.Generic.IReadOnlyList<ViewportReference> References, string Banner);
