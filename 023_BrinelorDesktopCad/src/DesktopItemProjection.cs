/*
 * Moves CAD poses between frames: Transform composes a rigid frame onto a position-and-Euler
 * transform and recovers the angles in degrees, while Apply maps each item's source-to-edit pose
 * change onto the workspace objects that reference it.
 */
using TorviNia.Core.Models;
using System.Numerics;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

public static class DesktopItemProjection
{
    internal static CadTransform Transform(CadTransform source, CadRigidPose frame)
    {
        if (frame == CadRigidPose.Identity) return source;
        var transform = frame.Compose(CadRigidPose.FromEuler(source.Position, source.RotationDegrees));
        // Clamping stops rounding just past ±1 from making Asin return NaN.
        var pitch = Math.Asin(Math.Clamp(-transform.X.Z, -1d, 1d));
        // Near pitch ±90° roll and yaw merge, so roll is pinned to 0 and yaw is read from the Y
        // axis instead.
        var fixed_rotation = Math.Abs(Math.Cos(pitch)) < .000000001;
        var roll = fixed_rotation ? 0 : Math.Atan2(transform.Y.Z, transform.Z.Z);
        var yaw = fixed_rotation ? Math.Atan2(-transform.Y.X, transform.Y.Y) : Math.Atan2(transform.X.Y, transform.X.X);
        return source with { Position = transform.Origin, RotationDegrees = new(roll * 180 / Math.PI, pitch * 180 / Math.PI, yaw * 180 / Math.PI) };
    }

    public static ModelWorkspaceSnapshot Apply(CadDocument document, ModelWorkspaceSnapshot source)
    {
        if (document.Items is null) return source;
        // Duplicate item Ids make ToDictionary throw.
        var poses = document.Items.ToDictionary(x => x.Id, x => x.EditPose.Compose(x.SourceFrame.Inverse()));
        var transforms = new Dictionary<Guid, Matrix4x4>();
        foreach (var obj in document.Objects)
        {
            if (obj.ItemId is { } itemId && poses.TryGetValue(itemId, out var pose)) transforms.Add(obj.Id, DesktopAssemblyProjection.ToRowMatrix(pose));
        }
        return WorkspaceInteractionSnapshotTransformer.Apply(source, transforms) with { IsInteractionPreview = false };
    }
}
