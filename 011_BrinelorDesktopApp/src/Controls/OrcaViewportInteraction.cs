/*
 * Holds the pure decision rules behind the 3D viewport's pointer handling, plus a wrapping panel
 * for action buttons. The static policy class keeps no state beyond constants. It decides when a
 * press becomes a drag and how selection reacts. It also builds the matrix used to preview an
 * unfinished move, rotate or scale, and throttles how often those previews are presented. For the
 * rotation gizmo it works out the ring's center, radius, points, tangents and entry point, and
 * turns pointer angles into snapped degrees. PpActionLayout runs one row-wrapping routine for both
 * measure and arrange, so measure must run first because arrange reads each child's DesiredSize.
 */
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Editor;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Encodes viewport interaction rules modelled on OrcaSlicer.
/// </summary>
internal static class OrcaViewportInteractionPolicy
{
    /// <summary>
    /// 16 ms lets at most about 62 preview frames per second through ShouldPresentTransientFrame.
    /// </summary>
    public static TimeSpan TransientPreviewFrameInterval { get; } = TimeSpan.FromMilliseconds(16);

    /// <summary>
    /// Compared squared in HasExceededDragThreshold. A move of (3,3) gives 18 ≥ 16 and starts a
    /// drag, while (2,3) gives 13 and does not.
    /// </summary>
    public const double DragThreshold = 4;
    /// <summary>
    /// Ring-relative distance bands for ResolveRotationSnapMode, all bounds inclusive. The gap
    /// between 2/3 and 1 and anything above 1.1 are free rotation.
    /// </summary>
    public const double RotationCoarseInnerRadius = 1d / 3d;
    public const double RotationCoarseOuterRadius = 2d / 3d;
    public const double RotationFineInnerRadius = 1d;
    public const double RotationFineOuterRadius = 1.1d;

    /// <summary>
    /// Null snapshot gives false. The object must exist, be visible, and be either in the
    /// multi-selection set or the single selected id.
    /// </summary>
    internal static bool HasConfirmedDragSelection(
        ModelWorkspaceSnapshot? snapshot,
        Guid objectId) =>
        snapshot is not null
        && snapshot.Objects.Any(item => item.Id == objectId && item.IsVisible)
        && (snapshot.SelectedObjectIds.Contains(objectId)
            || snapshot.SelectedObjectId == objectId);

    /// <summary>
    /// A drag that starts on an object in Select mode is treated as a move; every other mode passes
    /// through unchanged.
    /// </summary>
    public static WorkspaceGizmoMode ResolveObjectDragMode(WorkspaceGizmoMode mode) =>
        mode == WorkspaceGizmoMode.Select
            ? WorkspaceGizmoMode.Move
            : mode;

    /// <summary>
    /// A toggle click never starts an object drag.
    /// </summary>
    public static bool CanStartObjectDrag(bool toggleSelection) => !toggleSelection;

    /// <summary>
    /// True only for a plain click on an object already in a selection of two or more. A lone
    /// selected object or a toggle click yields false.
    /// </summary>
    public static bool ShouldDeferExclusiveSelection(
        bool toggleSelection,
        bool hitObjectIsSelected,
        int selectedObjectCount) =>
        !toggleSelection && hitObjectIsSelected && selectedObjectCount > 1;

    /// <summary>
    /// Starts from every selected id and adds both ends of each overlap that touches a selected
    /// object. With selected {A} and overlaps (A,B),(C,D), the result is {A,B}. Only one step is
    /// followed, so B's own overlaps are not added.
    /// </summary>
    public static IReadOnlySet<Guid> ResolveTransientWorkspaceErrorObjectIds(
        IReadOnlyCollection<Guid> selectedObjectIds,
        IReadOnlyList<WorkspaceObjectOverlap> overlaps)
    {
        ArgumentNullException.ThrowIfNull(selectedObjectIds);
        ArgumentNullException.ThrowIfNull(overlaps);

        // Hashing makes the overlap filter's lookups constant time and collapses duplicate input
        // ids.
        var selections = selectedObjectIds.ToHashSet();
        var result = new HashSet<Guid>(selections);
        foreach (var overlap in overlaps.Where(item =>
                     selections.Contains(item.FirstObjectId) || selections.Contains(item.SecondObjectId)))
        {
            result.Add(overlap.FirstObjectId);
            result.Add(overlap.SecondObjectId);
        }
        return result;
    }

    public static bool ShouldPresentTransientFrame(
        long lastTimestamp,
        long currentTimestamp)
    {
        // A zero or negative last timestamp, or a clock that has not advanced, always presents, so
        // the first frame or a clock reset is never held back.
        if (lastTimestamp <= 0 || currentTimestamp <= lastTimestamp)
        {
            return true;
        }

        // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000, a 200,000-tick
        // gap is 20 ms, which is at least 16, so the frame is presented.
        var elapsedMilliseconds = (currentTimestamp - lastTimestamp) * 1000d / Stopwatch.Frequency;
        return elapsedMilliseconds >= TransientPreviewFrameInterval.TotalMilliseconds;
    }

    /// <summary>
    /// primary is a distance, degrees or a factor depending on mode; secondary is used only by
    /// planar moves. Non-finite input or a mode other than Move, Rotate or Scale returns identity.
    /// </summary>
    public static Matrix4x4 CreateTransientPostTransform(
        WorkspaceGizmoMode mode,
        WorkspaceTransformAxis axis,
        double primary,
        double secondary,
        WorkspacePoint3 pivot)
    {
        if (!double.IsFinite(primary) || !double.IsFinite(secondary))
        {
            return Matrix4x4.Identity;
        }

        Matrix4x4 deltaTransform;
        if (mode == WorkspaceGizmoMode.Move)
        {
            // Planar axes carry both values. Any axis not listed gets primary on X and secondary
            // on Y.
            var (x, y, z) = axis switch
            {
                WorkspaceTransformAxis.X => (primary, 0d, 0d),
                WorkspaceTransformAxis.Y => (0d, primary, 0d),
                WorkspaceTransformAxis.Z => (0d, 0d, primary),
                WorkspaceTransformAxis.XZ => (primary, 0d, secondary),
                WorkspaceTransformAxis.YZ => (0d, primary, secondary),
                _ => (primary, secondary, 0d)
            };
            // Moves return the translation directly because a pivot does not change a translation.
            return Matrix4x4.CreateTranslation((float)x, (float)y, (float)z);
        }

        if (mode == WorkspaceGizmoMode.Rotate)
        {
            // Degrees to radians. Any axis other than X or Y rotates about Z.
            var radians = (float)(primary * Math.PI / 180d);
            deltaTransform = axis switch
            {
                WorkspaceTransformAxis.X => Matrix4x4.CreateRotationX(radians),
                WorkspaceTransformAxis.Y => Matrix4x4.CreateRotationY(radians),
                _ => Matrix4x4.CreateRotationZ(radians)
            };
        }
        else if (mode == WorkspaceGizmoMode.Scale)
        {
            // The clamp keeps the factor inside [0.001, 1000], so zero or negative input becomes
            // 0.001 and never collapses or mirrors the mesh. Axes other than X, Y or Z scale
            // uniformly.
            var scale = (float)Math.Clamp(primary, 0.001d, 1000d);
            deltaTransform = axis switch
            {
                WorkspaceTransformAxis.X => Matrix4x4.CreateScale(scale, 1f, 1f),
                WorkspaceTransformAxis.Y => Matrix4x4.CreateScale(1f, scale, 1f),
                WorkspaceTransformAxis.Z => Matrix4x4.CreateScale(1f, 1f, scale),
                _ => Matrix4x4.CreateScale(scale)
            };
        }
        else
        {
            return Matrix4x4.Identity;
        }

        var pivotVector = new Vector3(
            (float)pivot.X,
            (float)pivot.Y,
            (float)pivot.Z);
        // System.Numerics uses row vectors, so the product applies left to right: pivot to origin,
        // delta, then back. Rotating 90° about Z with pivot (10,0,0) takes (11,0,0) to (1,0,0),
        // then (0,1,0), then (10,1,0).
        return Matrix4x4.CreateTranslation(-pivotVector)
            * deltaTransform
            * Matrix4x4.CreateTranslation(pivotVector);
    }

    public static WorkspacePoint3 TransformPoint(
        WorkspacePoint3 point,
        Matrix4x4 transform)
    {
        // Coordinates pass through float precision, and Transform treats the point with w = 1 so
        // translations apply.
        var transformed = Vector3.Transform(
            new Vector3((float)point.X, (float)point.Y, (float)point.Z),
            transform);
        return new WorkspacePoint3(transformed.X, transformed.Y, transformed.Z);
    }

    /// <summary>
    /// Orders the corners whatever the drag direction. Start (50,40) with current (10,90) gives
    /// (10,40)-(50,90).
    /// </summary>
    public static OrcaSelectionRectangle CreateSelectionRectangle(
        double startX,
        double startY,
        double currentX,
        double currentY) =>
        new(
            Math.Min(startX, currentX),
            Math.Min(startY, currentY),
            Math.Max(startX, currentX),
            Math.Max(startY, currentY));

    /// <summary>
    /// Converts a normalized screen distance from the rotation center into a
    /// snapping mode: 45° steps on the inner band, 5° steps on the outer band,
    /// free rotation elsewhere.
    /// </summary>
    public static OrcaRotationSnapMode ResolveRotationSnapMode(double normalizedRadius)
    {
        // For example, 0.5 gives coarse, 0.8 gives free, 1.05 gives fine and 1.2 gives free.
        if (normalizedRadius >= RotationCoarseInnerRadius
            && normalizedRadius <= RotationCoarseOuterRadius)
        {
            return OrcaRotationSnapMode.Coarse45Degrees;
        }

        return normalizedRadius >= RotationFineInnerRadius
            && normalizedRadius <= RotationFineOuterRadius
            ? OrcaRotationSnapMode.Fine5Degrees
            : OrcaRotationSnapMode.Free;
    }

    /// <summary>
    /// Half the diagonal of the bounds plus a margin, never below 18.
    /// </summary>
    public static double CalculateRotationRadius(ModelBounds bounds)
    {
        // A 10×10×10 box gives about 8.66, plus 5 is 13.66, so the 18 floor applies.
        var axisAlignedSphereRadius = Math.Sqrt(
            bounds.Width * bounds.Width
            + bounds.Depth * bounds.Depth
            + bounds.Height * bounds.Height) / 2d;
        return Math.Max(18d, axisAlignedSphereRadius + 5d);
    }

    public static ModelBounds CalculateSelectionBounds(
        ModelWorkspaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // GetSelectedObjects falls back to the single SelectedObject when no listed id matches, so
        // the throw happens only when both are empty.
        var selectedObjects = GetSelectedObjects(snapshot);
        if (selectedObjects.Length == 0)
        {
            throw new InvalidOperationException("当前快照没有可用于 Gizmo 的选择集。");
        }
        // Grows an axis-aligned union box component by component; a single object returns its own
        // bounds unchanged.
        var bounds = selectedObjects[0].Bounds;
        for (var index = 1; index < selectedObjects.Length; index++)
        {
            var other = selectedObjects[index].Bounds;
            bounds = new ModelBounds(
                Math.Min(bounds.MinX, other.MinX),
                Math.Min(bounds.MinY, other.MinY),
                Math.Min(bounds.MinZ, other.MinZ),
                Math.Max(bounds.MaxX, other.MaxX),
                Math.Max(bounds.MaxY, other.MaxY),
                Math.Max(bounds.MaxZ, other.MaxZ));
        }
        return bounds;
    }

    public static OrcaRotationGeometry CalculateSelectionRotationGeometry(
        ModelWorkspaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var selectedObjects = GetSelectedObjects(snapshot);
        if (selectedObjects.Length == 0)
        {
            throw new InvalidOperationException("当前快照没有可用于 Gizmo 的选择集。");
        }
        // One object uses mesh-aware geometry. Several objects use the center and radius of the
        // union box and ignore render meshes.
        if (selectedObjects.Length == 1)
        {
            return CalculateRotationGeometry(snapshot, selectedObjects[0]);
        }

        var bounds = CalculateSelectionBounds(snapshot);
        return new OrcaRotationGeometry(
            new WorkspacePoint3(
                (bounds.MinX + bounds.MaxX) / 2d,
                (bounds.MinY + bounds.MaxY) / 2d,
                (bounds.MinZ + bounds.MaxZ) / 2d),
            CalculateRotationRadius(bounds));
    }

    public static OrcaRotationGeometry CalculateRotationGeometry(
        ModelWorkspaceSnapshot snapshot,
        ModelWorkspaceObject selected)
    {
        // Without a render mesh for this object, the center is the middle of the object's own
        // bounds.
        var renderMesh = snapshot.RenderMeshes.FirstOrDefault(item => item.ObjectId == selected.Id);
        if (renderMesh is null)
        {
            var bounds = selected.Bounds;
            return new OrcaRotationGeometry(
                new WorkspacePoint3(
                    (bounds.MinX + bounds.MaxX) / 2d,
                    (bounds.MinY + bounds.MaxY) / 2d,
                    (bounds.MinZ + bounds.MaxZ) / 2d),
                CalculateRotationRadius(bounds));
        }

        // The geometry is first derived from source bounds and transform state. A post transform,
        // if present, then moves the center and stretches the radius.
        var local = CalculateRotationGeometry(renderMesh.SourceBounds, renderMesh.Transform);
        if (renderMesh.PostTransform is not { } postTransform)
        {
            return local;
        }

        var post = Vector3.Transform(
            new Vector3(
                (float)local.Center.X,
                (float)local.Center.Y,
                (float)local.Center.Z),
            postTransform);
        // The largest stretch among the transformed unit axes keeps the ring around a
        // non-uniformly scaled object. TransformNormal ignores translation, so a post scale of
        // (2,1,0.5) gives a factor of 2.
        var scale = Math.Max(
            Vector3.TransformNormal(Vector3.UnitX, postTransform).Length(),
            Math.Max(
                Vector3.TransformNormal(Vector3.UnitY, postTransform).Length(),
                Vector3.TransformNormal(Vector3.UnitZ, postTransform).Length()));
        return new OrcaRotationGeometry(
            new WorkspacePoint3(post.X, post.Y, post.Z),
            local.Radius * scale);
    }

    private static ModelWorkspaceObject[] GetSelectedObjects(ModelWorkspaceSnapshot snapshot)
    {
        // Result order follows snapshot.Objects, not selection order, and ids missing from Objects
        // are dropped.
        var selectedIds = snapshot.SelectedObjectIds.ToHashSet();
        var selected = snapshot.Objects.Where(item => selectedIds.Contains(item.Id)).ToArray();
        return selected.Length == 0 && snapshot.SelectedObject is { } single
            ? [single]
            : selected;
    }

    /// <summary>
    /// Scale and rotation act about the center of the bottom face, then the position is added. For
    /// a 0..10 cube with zero position and scale 1, the offset (0,0,5) gives center (5,5,5); with
    /// RotationX 90° the offset becomes (0,-5,0), giving (5,0,0).
    /// </summary>
    public static OrcaRotationGeometry CalculateRotationGeometry(
        ModelBounds source,
        ModelTransformState transform)
    {
        var baseCenter = new Vector3(
            (float)((source.MinX + source.MaxX) / 2d),
            (float)((source.MinY + source.MaxY) / 2d),
            (float)source.MinZ);
        var bboxCenter = new Vector3(
            (float)((source.MinX + source.MaxX) / 2d),
            (float)((source.MinY + source.MaxY) / 2d),
            (float)((source.MinZ + source.MaxZ) / 2d));
        var scale = Matrix4x4.CreateScale(
            (float)transform.EffectiveScaleX,
            (float)transform.EffectiveScaleY,
            (float)transform.EffectiveScaleZ);
        // With row vectors the rotations apply X, then Y, then Z, and scale*rotation scales before
        // rotating.
        var rotation = Matrix4x4.CreateRotationX(ToRadians(transform.RotationX))
            * Matrix4x4.CreateRotationY(ToRadians(transform.RotationY))
            * Matrix4x4.CreateRotationZ(ToRadians(transform.RotationZ));
        var rotatedBboxOffset = Vector3.Transform(bboxCenter - baseCenter, scale * rotation);
        var center = rotatedBboxOffset
            + baseCenter
            + new Vector3(
                (float)transform.PositionX,
                (float)transform.PositionY,
                (float)transform.PositionZ);

        // Rotation leaves a box's diagonal length unchanged, so only the effective scales enter
        // the radius.
        var transformedWidth = source.Width * transform.EffectiveScaleX;
        var transformedDepth = source.Depth * transform.EffectiveScaleY;
        var transformedHeight = source.Height * transform.EffectiveScaleZ;
        var radius = Math.Sqrt(
            transformedWidth * transformedWidth
            + transformedDepth * transformedDepth
            + transformedHeight * transformedHeight) / 2d;
        return new OrcaRotationGeometry(
            new WorkspacePoint3(center.X, center.Y, center.Z),
            Math.Max(18d, radius + 5d));
    }

    public static WorkspacePoint3 CreateRotationPlanePoint(
        WorkspacePoint3 center,
        WorkspaceTransformAxis axis,
        double radius,
        double degrees)
    {
        // Angle 0° sits at +X for the Z plane, at −Y for X, and at +Z for Y. With radius 10 on the
        // Z plane, 90° gives center + (0,10,0).
        var angle = degrees * Math.PI / 180d;
        var cosine = Math.Cos(angle) * radius;
        var sine = Math.Sin(angle) * radius;
        return axis switch
        {
            WorkspaceTransformAxis.X => new WorkspacePoint3(center.X, center.Y - cosine, center.Z - sine),
            WorkspaceTransformAxis.Y => new WorkspacePoint3(center.X + sine, center.Y, center.Z + cosine),
            _ => new WorkspacePoint3(center.X + cosine, center.Y + sine, center.Z)
        };
    }

    /// <summary>
    /// Tangent direction of the rotation plane of the given axis at the given angle.
    /// </summary>
    public static WorkspacePoint3 CreateRotationPlaneTangent(
        WorkspaceTransformAxis axis,
        double degrees)
    {
        var angle = degrees * Math.PI / 180d;
        // The sign flip makes each result the derivative of CreateRotationPlanePoint's offset for
        // the same axis, at unit length and pointing toward increasing angle.
        var sine = -Math.Sin(angle);
        var cosine = Math.Cos(angle);
        return axis switch
        {
            WorkspaceTransformAxis.X => new WorkspacePoint3(0, -sine, -cosine),
            WorkspaceTransformAxis.Y => new WorkspacePoint3(cosine, 0, sine),
            _ => new WorkspacePoint3(sine, cosine, 0)
        };
    }

    /// <summary>The X plane prefers its entry at 180°, all other planes at 0°.</summary>
    public static double GetRotationEntryAngleDegrees(WorkspaceTransformAxis axis) =>
        axis switch
        {
            WorkspaceTransformAxis.X => 180,
            _ => 0
        };

    /// <summary>
    /// Selects the ring point used as the entry of the projected rotation plane,
    /// favouring points far from the projected center and near the visible top,
    /// and avoiding points close to already occupied centers.
    /// </summary>
    public static int SelectRotationEntryIndex(
        WorkspaceTransformAxis axis,
        IReadOnlyList<Vector2> projectedRing,
        Vector2 projectedCenter,
        IReadOnlyList<Vector2>? occupiedCenters = null)
    {
        // Weights for the three score terms. Occupied centers closer than 56 screen units are
        // penalised, up to −3.
        const double RadialWeight = 1.2d;
        const double VisibleTopWeight = 0.8d;
        const double GridLineSpacing = 56d;
        const double GridPenaltyWeight = 3d;

        ArgumentNullException.ThrowIfNull(projectedRing);
        if (projectedRing.Count == 0)
        {
            return 0;
        }

        // The renderer repeats the start point at the end.
        var pointCount = projectedRing.Count;
        // Dropping the repeated closing point (within 0.1 units) keeps it from being scored twice
        // and keeps pointCount right for the preferred index.
        if (pointCount > 1
            && Vector2.DistanceSquared(projectedRing[0], projectedRing[^1]) < 0.01f)
        {
            pointCount--;
        }

        // Screen-space direction counted as top. Y points straight up because screen y grows
        // downward, while X and Z lean slightly left and right.
        var topDirection = axis switch
        {
            WorkspaceTransformAxis.X => Vector2.Normalize(new Vector2(-1f, 0.18f)),
            WorkspaceTransformAxis.Y => new Vector2(0f, -1f),
            _ => Vector2.Normalize(new Vector2(1f, 0.18f))
        };
        // The farthest finite point normalises the radial and top terms. A collapsed ring under
        // 0.01 returns index 0.
        var maximumRadius = 0f;
        for (var index = 0; index < pointCount; index++)
        {
            var point = projectedRing[index];
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
            {
                continue;
            }

            maximumRadius = Math.Max(
                maximumRadius,
                Vector2.Distance(point, projectedCenter));
        }
        if (maximumRadius < 0.01f)
        {
            return 0;
        }

        // Assumes evenly spaced points starting at 0°. The X axis with 64 points prefers index 32,
        // and the double modulo keeps the index within the ring.
        var preferredIndex = (int)Math.Round(
            GetRotationEntryAngleDegrees(axis) / 360d * pointCount);
        preferredIndex = (preferredIndex % pointCount + pointCount) % pointCount;
        var bestIndex = preferredIndex;
        var bestScore = double.NegativeInfinity;
        var bestPreferredDistance = int.MaxValue;
        for (var index = 0; index < pointCount; index++)
        {
            var candidate = projectedRing[index];
            if (!float.IsFinite(candidate.X) || !float.IsFinite(candidate.Y))
            {
                continue;
            }

            var radial = candidate - projectedCenter;
            var radialShare = radial.Length() / maximumRadius;
            var visibleTop = Vector2.Dot(radial / maximumRadius, topDirection);
            // With no occupied centers, every candidate gets the same 0.5, so only the radial and
            // top terms differ.
            var gridScore = 0.5d;

            if (occupiedCenters is not null && occupiedCenters.Count > 0)
            {
                var minimumCenterDistance = occupiedCenters.Min(
                    center => Vector2.Distance(candidate, center));
                // At 56 or more the bonus is 0.5. Closer than that it becomes a penalty, linear
                // down to −3 at zero distance; 28 gives −1.5.
                gridScore = minimumCenterDistance >= GridLineSpacing
                    ? 0.5d
                    : -GridPenaltyWeight * (GridLineSpacing - minimumCenterDistance)
                    / GridLineSpacing;
            }

            var score = radialShare * RadialWeight
                + visibleTop * VisibleTopWeight
                + gridScore;

            // Circular index distance: with 64 points, index 2 against preferred 62 is 4.
            var preferredDistance = Math.Min(
                Math.Abs(index - preferredIndex),
                pointCount - Math.Abs(index - preferredIndex));
            // Scores within 1e-4 count as ties, and a tie goes to the point nearer the preferred
            // index, so on symmetric rings the entry angle decides.
            if (score > bestScore + 1e-4
                || (Math.Abs(score - bestScore) <= 1e-4
                    && preferredDistance < bestPreferredDistance))
            {
                bestScore = score;
                bestIndex = index;
                bestPreferredDistance = preferredDistance;
            }
        }

        return bestIndex;
    }

    private static float ToRadians(double degrees) =>
        (float)(degrees * Math.PI / 180d);

    public static double CalculatePlanarRotationDegrees(
        double startAngleDegrees,
        double currentAngleDegrees,
        double normalizedRadius)
    {
        // Delta is wrapped before snapping, then rounded to the step for the pointer's band. Start
        // 10° and current 80° at radius 0.5 give 70/45 ≈ 1.56, rounded to 2, so 90°; at radius
        // 1.05 they give 70°.
        var delta = NormalizeSignedDegrees(currentAngleDegrees - startAngleDegrees);
        var step = ResolveRotationSnapMode(normalizedRadius) switch
        {
            OrcaRotationSnapMode.Coarse45Degrees => 45d,
            OrcaRotationSnapMode.Fine5Degrees => 5d,
            _ => 0d
        };
        return step <= 0
            ? delta
            : Math.Round(delta / step, MidpointRounding.AwayFromZero) * step;
    }

    public static double NormalizeSignedDegrees(double degrees)
    {
        // C# % keeps the dividend's sign, so the result ends within [−180,180]. 370 gives 10, 190
        // gives −170 and −190 gives 170.
        var normalized = degrees % 360d;
        if (normalized > 180d)
        {
            normalized -= 360d;
        }
        else if (normalized < -180d)
        {
            normalized += 360d;
        }

        return normalized;
    }

    /// <summary>
    /// Drag 30 with handle distance 60 gives 1.5. A handle distance below 12 is treated as 12, and
    /// drag −90 against 60 gives −0.5, which is clamped to 0.01.
    /// </summary>
    public static double CalculateScaleFactor(
        double projectedDragDistance,
        double initialHandleDistance) =>
        Math.Clamp(
            1d + projectedDragDistance / Math.Max(12d, initialHandleDistance),
            0.01d,
            100d);

    /// <summary>
    /// Middle or right drag pans the camera; a left drag orbits it.
    /// </summary>
    public static OrcaViewportCameraAction ResolveCameraAction(
        bool leftButtonPressed,
        bool rightButtonPressed,
        bool middleButtonPressed)
    {
        // Right or middle wins even when left is also held.
        if (rightButtonPressed || middleButtonPressed)
        {
            return OrcaViewportCameraAction.Pan;
        }

        return leftButtonPressed
            ? OrcaViewportCameraAction.Rotate
            : OrcaViewportCameraAction.None;
    }

    public static bool HasExceededDragThreshold(
        double startX,
        double startY,
        double currentX,
        double currentY)
    {
        var dx = currentX - startX;
        var dy = currentY - startY;
        return dx * dx + dy * dy >= DragThreshold * DragThreshold;
    }
}
/// <summary>
/// Horizontal bar that places visible children left to right at their desired
/// width and wraps them onto a new row when the available width runs out.
/// </summary>
public sealed class PpActionLayout : Panel
{
    /// <summary>
    /// One value spaces items within a row and rows from each other. The default is 0, and changes
    /// trigger a new measure.
    /// </summary>
    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<PpActionLayout, double>(nameof(Gap));

    public double Gap
    {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    static PpActionLayout()
    {
        AffectsMeasure<PpActionLayout>(GapProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            // Unbounded measure gives each child's natural width. Only children wider than a
            // finite available width are measured again with that width.
            child.Measure(Size.Infinity);
            if (double.IsFinite(availableSize.Width) &&
                child.DesiredSize.Width > availableSize.Width)
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }

        // Measure and arrange share Layout so both place row breaks identically; measure only
        // computes the size.
        return Layout(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Positions come from the DesiredSize values of the last measure, and the full finalSize
        // is reported back.
        Layout(finalSize.Width, true);
        return finalSize;
    }

    private Size Layout(double width, bool arrange)
    {
        var x = 0d;
        var y = 0d;
        var rowHeight = 0d;
        var usedWidth = 0d;

        foreach (var child in Children.Where(c => c.IsVisible))
        {
            // An item wider than the row is given the whole row width.
            var itemWidth = Math.Min(width, child.DesiredSize.Width);
            // Wrap to the next row when the current one is full.
            if (x > 0 && x + itemWidth > width + 0.01)
            {
                x = 0;
                y += rowHeight + Gap;
                rowHeight = 0;
            }
            if (arrange)
            {
                child.Arrange(new Rect(
                    x, y, itemWidth, child.DesiredSize.Height));
            }
            // Taken before the gap is added, so the width has no trailing gap.
            usedWidth = Math.Max(usedWidth, x + itemWidth);
            x += itemWidth + Gap;
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
        }

        // The last row's top plus its tallest child; an empty panel measures 0×0.
        return new Size(usedWidth, y + rowHeight);
    }
}
