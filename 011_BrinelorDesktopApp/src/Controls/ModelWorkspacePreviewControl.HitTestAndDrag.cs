/*
 * Finds the model surface under the pointer, turns gizmo drags into transform deltas, and finishes
 * rectangle selection for the workspace preview. Surface picking has two paths. Exact mesh ray
 * queries serve the modes listed in IsSurfacePaintMode. All other modes use a software triangle
 * index, tested against the ray and then checked with screen-space barycentric coordinates.
 * PrepareTransformDrag runs when a drag starts and stores the rotation geometry, pivot, start
 * angle and scale direction and span; CalculateTransformDelta reads these fields on each move.
 * CompleteBoxSelection reads and clears the box-selection fields, releases pointer capture and
 * raises ObjectsBoxSelected.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using SkiaSharp;
using Vector = Avalonia.Vector;
using Brinelor.Desktop.App.Editor;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Sends a Cancelled phase through whichever event matches the mode. Paint-style modes resend
    /// the last paint position, brush radius, normal and triangle. Other modes send zero deltas
    /// with the current drag axis. Any exception thrown by a handler is swallowed here.
    /// </summary>
    private void TryCancelFailedGesture(WorkspaceGizmoMode mode, Guid objectId)
    {
        try
        {
            if (IsSurfacePaintMode(mode))
                SurfacePaint?.Invoke(this, new(WorkspaceGizmoGesturePhase.Cancelled, mode, objectId,
                    _lastPaintPosition, BrushRadius, _lastSurfaceNormal, _lastPaintTriangleIndex));
            else
                GizmoGesture?.Invoke(this, new(WorkspaceGizmoGesturePhase.Cancelled, mode, objectId, 0.0, 0.0, _dragAxis));
        }
        catch { }
    }

    private void ReportTransientGestureSummary()
    {
        // Nothing is reported for a gesture that counted neither an input event nor a presented
        // frame.
        if (_transientInputEventCount == 0 && _transientPresentedFrameCount == 0) return;
        // Formats one pipe-separated key=value line with the invariant culture, so decimal
        // separators do not depend on the user's locale.
        GpuRuntimeDiagnostics.Report(string.Create(CultureInfo.InvariantCulture,
            $"MODEL_DIRECT_INTERACTION_SUMMARY|renderer=software|mode={_dragMode}|inputEvents={_transientInputEventCount}|" +
            $"previewFrames={_transientPresentedFrameCount}|maxFrameGapMs={_transientMaxFrameGapMilliseconds:0.###}|" +
            $"documentUpdates={_transientDocumentUpdateCount}|snapshotBuilds={_transientSnapshotBuildCount}|" +
            $"fullFeatureRebuilds={_transientFullFeatureRebuildCount}|" +
            $"hiddenErrorObjects={_suppressedWorkspaceErrorObjectIds.Count}|hiddenErrorVisuals={_transientHiddenWorkspaceErrorVisualCount}"));
    }

    /// <summary>
    /// Returns the nearest hit surface point under the screen point, or null when nothing is hit or
    /// exact geometry is not ready.
    /// </summary>
    private SurfaceHit? HitTestSurface(ModelWorkspaceSnapshot snapshot, Projection projection, Point point)
    {
        // Every mode in IsSurfacePaintMode takes this exact-mesh path, including Workplane.
        if (IsSurfacePaintMode(GizmoMode) || GizmoMode is WorkspaceGizmoMode.Measure or WorkspaceGizmoMode.LayOnFace)
        {
            // Only the selected object's mesh is checked for readiness. With no selection,
            // renderMesh is null and picking goes ahead.
            var renderMesh = snapshot.RenderMeshes.FirstOrDefault(mesh => snapshot.SelectedObjectId == mesh.ObjectId);
            if (renderMesh is not null && !WorkspaceExactQueries.IsReady(renderMesh.Mesh))
            {
                // When the selected mesh has no exact query data, this raises
                // PreciseToolsRequested and reports no hit instead of falling back to the software
                // path.
                PreciseToolsRequested?.Invoke(this, EventArgs.Empty);
                return null;
            }
            // The ray comes from the projection's scale, offsets, heading, attitude, perspective
            // center and camera distance, the same inputs as the software ray below.
            var ray = SoftwareWorkspaceGeometry.PickingRay(
                point.X,
                point.Y,
                projection.Scale,
                projection.OffsetX,
                projection.OffsetY,
                projection.Heading,
                projection.Attitude,
                projection.PerspectiveCenter.X,
                projection.PerspectiveCenter.Y,
                projection.PerspectiveCenter.Depth,
                projection.CameraDistance);
            // Keeps the closest hit across all render meshes. Because the test uses a strict
            // less-than, equal distances keep the earlier mesh.
            WorkspaceExactHit? bestHit = null;
            Guid bestObjectId = default;
            foreach (var mesh in snapshot.RenderMeshes)
            {
                var matrix = SoftwareWorkspaceGeometry.CreateTransform(mesh);
                // If no object matches the mesh id, bounds is null and the filter below accepts
                // every triangle.
                var bounds = snapshot.Objects.FirstOrDefault(item => item.Id == mesh.ObjectId)?.Bounds;
                var hit = WorkspaceExactQueries.TryHit(
                    mesh.Mesh,
                    matrix,
                    ray.Origin,
                    ray.Direction,
                    triangle =>
                    {
                        // Section view is off at zero or below, so every triangle can be hit.
                        // Otherwise the triangle's transformed centroid Z decides; for example,
                        // corner Z values of 0, 3 and 6 give a centroid Z of 3.
                        if (bounds is not { } objectBounds || SectionViewPercent <= 0) return true;
                        double centroidZ = 0;
                        for (var corner = 0; corner < 3; corner++)
                        {
                            var position = mesh.Mesh.Vertices[
                                mesh.Mesh.TriangleIndices[triangle * 3 + corner]].Position;
                            centroidZ += Vector3.Transform(
                                new((float)position.X, (float)position.Y, (float)position.Z), matrix).Z / 3.0;
                        }
                        return WorkspaceSectionViewPolicy.IsCentroidVisible(objectBounds, centroidZ, SectionViewPercent);
                    });
                if (hit is not null && (bestHit is null || hit.Distance < bestHit.Distance))
                {
                    bestHit = hit;
                    bestObjectId = mesh.ObjectId;
                }
            }

            if (bestHit is null) return null;
            // The hit position and normal are copied component by component into workspace types.
            // Depth comes from projecting that point.
            var local = new WorkspacePoint3(bestHit.Position.X, bestHit.Position.Y, bestHit.Position.Z);
            return new(bestObjectId, local,
                new(bestHit.Normal.X, bestHit.Normal.Y, bestHit.Normal.Z), bestHit.TriangleIndex,
                projection.Project(local).Depth);
        }

        // Software fallback, which needs both the triangle list and its spatial index. If either
        // is unavailable there is no hit.
        if (!TryGetSoftwareSurface(snapshot, out var triangles, out var index))
            return null;
        SurfaceHit? bestSoftwareHit = null;
        var softwareRay = SoftwareWorkspaceGeometry.PickingRay(
            point.X,
            point.Y,
            projection.Scale,
            projection.OffsetX,
            projection.OffsetY,
            projection.Heading,
            projection.Attitude,
            projection.PerspectiveCenter.X,
            projection.PerspectiveCenter.Y,
            projection.PerspectiveCenter.Depth,
            projection.CameraDistance);
        // The index yields only candidate triangles along the ray. Section-hidden triangles are
        // skipped, and each remaining one is tested in screen space with no edge expansion.
        foreach (var triangleIndex in index.QueryRay(softwareRay.Origin, softwareRay.Direction))
        {
            var triangle = triangles[triangleIndex];
            if (!IsSectionTriangleVisible(snapshot, triangle)) continue;
            var hit = CreateSurfaceHit(snapshot, projection, point, triangle, 0);
            // A candidate replaces the current best only when IsDepthCloserToCamera ranks it
            // nearer.
            if (hit is not { } surfaceHit || bestSoftwareHit is not null &&
                !IsDepthCloserToCamera(surfaceHit.Depth, bestSoftwareHit.Value.Depth)) continue;
            bestSoftwareHit = surfaceHit;
        }
        return bestSoftwareHit;
    }

    /// <summary>
    /// Tests whether a screen point lies on a projected triangle and, if so, rebuilds the 3D point
    /// from barycentric weights.
    /// </summary>
    private static SurfaceHit? CreateSurfaceHit(
        ModelWorkspaceSnapshot snapshot,
        Projection projection,
        Point point,
        WorkspacePreviewTriangle triangle,
        double expansionPixels)
    {
        // A triangle whose ObjectIndex is outside the snapshot's object list cannot be mapped to
        // an object id, so it is rejected.
        if (triangle.ObjectIndex < 0 || triangle.ObjectIndex >= snapshot.Objects.Count)
            return null;

        var projected = new[]
        {
            projection.ToScreen(projection.Project(triangle.First)),
            projection.ToScreen(projection.Project(triangle.Second)),
            projection.ToScreen(projection.Project(triangle.Third)),
        };
        var firstProjected = projected[0];
        var secondProjected = projected[1];
        var thirdProjected = projected[2];
        // The projected corners are copied into locals so ExpandProjectedTriangle can adjust them
        // by expansionPixels without changing the array.
        ExpandProjectedTriangle(ref firstProjected, ref secondProjected, ref thirdProjected, expansionPixels);
        // Twice the signed screen area of the projected triangle. Near zero means the triangle is
        // edge-on or collapsed, and it is rejected.
        var denominator = (secondProjected.Y - thirdProjected.Y) * (firstProjected.X - thirdProjected.X) +
            (thirdProjected.X - secondProjected.X) * (firstProjected.Y - thirdProjected.Y);
        if (Math.Abs(denominator) < 0.0001) return null;

        var u = ((secondProjected.Y - thirdProjected.Y) * (point.X - thirdProjected.X) +
            (thirdProjected.X - secondProjected.X) * (point.Y - thirdProjected.Y)) / denominator;
        var v = ((thirdProjected.Y - firstProjected.Y) * (point.X - thirdProjected.X) +
            (firstProjected.X - thirdProjected.X) * (point.Y - thirdProjected.Y)) / denominator;
        var w = 1 - u - v;
        // A tolerance of -0.02 accepts points just outside an edge. For example, u=-0.01, v=0.51
        // gives w=0.5. That is clamped to 0, 0.51 and 0.5, and dividing by the sum 1.01 gives
        // weights of 0, 0.505 and 0.495, so the point stays on the triangle.
        if (u < -0.02 || v < -0.02 || w < -0.02) return null;
        u = Math.Max(0, u);
        v = Math.Max(0, v);
        w = Math.Max(0, w);
        var weightSum = u + v + w;
        var localPoint = new WorkspacePoint3(
            (triangle.First.X * u + triangle.Second.X * v + triangle.Third.X * w) / weightSum,
            (triangle.First.Y * u + triangle.Second.Y * v + triangle.Third.Y * w) / weightSum,
            (triangle.First.Z * u + triangle.Second.Z * v + triangle.Third.Z * w) / weightSum);
        // The normal comes from the triangle's own corners. The depth is the triangle's average
        // depth, not the depth of the picked point.
        var localNormal = CalculateTriangleNormal(triangle);

        return new SurfaceHit(
            snapshot.Objects[triangle.ObjectIndex].Id,
            localPoint,
            localNormal,
            triangle.TriangleIndex,
            AverageDepth(triangle, projection));
    }

    private static WorkspacePoint3 CalculateTriangleNormal(WorkspacePreviewTriangle triangle)
    {
        return CalculateTriangleNormal(triangle.First, triangle.Second, triangle.Third);
    }

    /// <summary>
    /// Normalized cross product of (second - first) and (third - first), so winding sets the
    /// direction. Corners (0,0,0), (1,0,0), (0,1,0) give (0,0,1). A collapsed triangle with length
    /// of 1e-10 or less also returns (0,0,1).
    /// </summary>
    private static WorkspacePoint3 CalculateTriangleNormal(
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third)
    {
        var edgeX = second.X - first.X;
        var edgeY = second.Y - first.Y;
        var edgeZ = second.Z - first.Z;
        var crossEdgeX = third.X - first.X;
        var crossEdgeY = third.Y - first.Y;
        var crossEdgeZ = third.Z - first.Z;
        var normalX = edgeY * crossEdgeZ - edgeZ * crossEdgeY;
        var normalY = edgeZ * crossEdgeX - edgeX * crossEdgeZ;
        var normalZ = edgeX * crossEdgeY - edgeY * crossEdgeX;
        var length = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
        return length <= 0.0000000001
            ? new(0, 0, 1)
            : new(normalX / length, normalY / length, normalZ / length);
    }

    /// <summary>
    /// Besides the four painting modes, this includes Measure, LayOnFace and Workplane. It decides
    /// which event TryCancelFailedGesture raises and which path HitTestSurface uses.
    /// </summary>
    private static bool IsSurfacePaintMode(WorkspaceGizmoMode mode) =>
        mode is WorkspaceGizmoMode.SupportEnforcerPaint or
            WorkspaceGizmoMode.SupportBlockerPaint or
            WorkspaceGizmoMode.ErasePaint or
            WorkspaceGizmoMode.SeamPaint or
            WorkspaceGizmoMode.MaterialPaint or
            WorkspaceGizmoMode.Measure or
            WorkspaceGizmoMode.LayOnFace or
            WorkspaceGizmoMode.Workplane;

    private static double DistanceOnScreen(Point first, Point second)
    {
        var x = first.X - second.X;
        var y = first.Y - second.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Must run before the first CalculateTransformDelta of a drag, because it fills the fields
    /// that method reads.
    /// </summary>
    private void PrepareTransformDrag(
        ModelWorkspaceSnapshot snapshot,
        Projection projection,
        Point pointer,
        WorkspaceTransformAxis axis)
    {
        // Rotation geometry is stored first because CreateGizmoGeometry below uses it.
        _dragRotationGeometry = GizmoMode == WorkspaceGizmoMode.Rotate
            ? OrcaViewportInteractionPolicy.CalculateSelectionRotationGeometry(snapshot)
            : null;
        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        // Starting the transient preview first can set _transientVisualPivot, which takes
        // precedence over the selection pivot when the gizmo is built.
        BeginTransientGesturePreview(snapshot, bounds);
        // Rotate and Scale pivot on the center of the selection bounds; for example, X from 10 to
        // 30 gives 20. Move has no pivot.
        _dragSelectionPivot = GizmoMode is WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale
            ? new((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, (bounds.MinZ + bounds.MaxZ) / 2)
            : null;
        var gizmo = CreateGizmoGeometry(snapshot, projection, _dragRotationGeometry, _transientVisualPivot ?? _dragSelectionPivot, ScaleAxisHandlesEnabled);
        // The pointer's starting angle on the grabbed ring becomes the reference, and the preview
        // angle restarts at zero.
        if (GizmoMode == WorkspaceGizmoMode.Rotate &&
            TryGetPlanarRotationPointer(gizmo, axis, pointer, out var startAngle, out _))
        {
            _rotationStartAngleDegrees = startAngle;
            _rotationPreviewAngleDegrees = 0;
        }

        // The rest of the setup applies only to scaling.
        if (GizmoMode != WorkspaceGizmoMode.Scale) return;
        // The Z handle is used only when axis handles are enabled; otherwise, and for any non-X/Y
        // axis, the uniform handles are used. An empty axis set also falls back to uniform.
        IReadOnlyList<Point> axisHandles = axis switch
        {
            WorkspaceTransformAxis.X => gizmo.XScaleHandles,
            WorkspaceTransformAxis.Y => gizmo.YScaleHandles,
            WorkspaceTransformAxis.Z when ScaleAxisHandlesEnabled => [gizmo.ZScaleHandle],
            _ => gizmo.UniformScaleHandles
        };
        if (axisHandles.Count == 0) axisHandles = gizmo.UniformScaleHandles;
        // The handle nearest the pointer defines the drag direction from the gizmo center.
        Vector vector = axisHandles.OrderBy(candidate => DistanceOnScreen(pointer, candidate)).First() - gizmo.Center;
        // The span has a floor of 12 pixels, so a handle 5 pixels from the center still scales as
        // if it were 12 away. A near-zero vector defaults the direction to screen up, (0,-1).
        _scaleDragSpan = Math.Max(12, vector.Length);
        _scaleDragDirection = vector.Length <= 0.001
            ? new(0, -1)
            : new Vector(vector.X / vector.Length, vector.Y / vector.Length);
    }

    /// <summary>
    /// Updates the rotation guide while hovering or dragging. The guide is cleared unless Rotate
    /// mode has a visible selected object.
    /// </summary>
    internal void UpdateRotationGuidePointer(Point pointer)
    {
        if (GizmoMode != WorkspaceGizmoMode.Rotate || Snapshot is not { } snapshot ||
            GetVisibleSelectedObject(snapshot) is null)
        {
            ReportRotationGuide(null);
            return;
        }
        // During a drag the frozen drag projection is reused. Otherwise a fresh projection is
        // built over the control bounds inset by 54 pixels.
        var projection = _dragProjection ??
            CreateProjection(snapshot, new Rect(Bounds.Size).Deflate(54));
        // While idle, the axis is the gizmo handle under the pointer, falling back to
        // TransformAxis. Once a drag is pending or active, it stays on the drag axis.
        var axis = (!_isDragging && !_isObjectDragPending)
            ? HitTestGizmo(snapshot, projection, pointer, GizmoMode) ?? TransformAxis
            : _dragAxis;
        // Only the single axes X, Y and Z show a guide, and only when the pointer can be mapped
        // onto that ring's plane. Other axes clear it.
        if (axis is WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z &&
            TryGetPlanarRotationPointer(
                CreateGizmoGeometry(snapshot, projection, _dragRotationGeometry, _dragSelectionPivot), axis, pointer,
                out _, out var normalizedRadius))
        {
            ReportRotationGuide(axis, normalizedRadius);
        }
        else ReportRotationGuide(null);
    }

    /// <summary>
    /// Expresses the pointer in the ring's own 2D frame. ring[0] and ring[16], measured from the
    /// rotation center, serve as the frame's x and y axes.
    /// </summary>
    private static bool TryGetPlanarRotationPointer(
        GizmoGeometry gizmo,
        WorkspaceTransformAxis axis,
        Point pointer,
        out double angleDegrees,
        out double normalizedRadius)
    {
        IReadOnlyList<Point> ring = axis switch
        {
            WorkspaceTransformAxis.X => gizmo.XRing,
            WorkspaceTransformAxis.Y => gizmo.YRing,
            _ => gizmo.ZRing
        };
        // Rings with fewer than 17 points lack ring[16], so no frame can be built.
        if (ring.Count < 17)
        {
            angleDegrees = 0;
            normalizedRadius = 0;
            return false;
        }

        var xAxis = ring[0] - gizmo.RotationCenter;
        var yAxis = ring[16] - gizmo.RotationCenter;
        var point = pointer - gizmo.RotationCenter;
        var determinant = xAxis.X * yAxis.Y - yAxis.X * xAxis.Y;
        // A near-zero determinant means the two axis vectors are parallel on screen, as with a
        // ring seen edge-on.
        if (Math.Abs(determinant) < 0.0001)
        {
            angleDegrees = 0;
            normalizedRadius = 0;
            return false;
        }

        // Cramer's rule solves pointer = x·xAxis + y·yAxis. With xAxis (50,0), yAxis (0,-50) and a
        // pointer offset of (0,-50), the determinant is -2500, giving x=0 and y=1. That is an
        // angle of 90 degrees and a radius of 1, exactly on the ring.
        var x = (point.X * yAxis.Y - yAxis.X * point.Y) / determinant;
        var y = (xAxis.X * point.Y - point.X * xAxis.Y) / determinant;
        angleDegrees = Math.Atan2(y, x) * 180 / Math.PI;
        normalizedRadius = Math.Sqrt(x * x + y * y);
        // Reports failure if the angle or radius is NaN or infinite.
        return double.IsFinite(angleDegrees) && double.IsFinite(normalizedRadius);
    }

    /// <summary>
    /// Returns the primary and secondary values for the current drag position, using the state
    /// stored by PrepareTransformDrag.
    /// </summary>
    private (double Primary, double Secondary) CalculateTransformDelta(
        Point current,
        Vector delta,
        ModelWorkspaceSnapshot? snapshot,
        Projection projection)
    {
        if (_dragMode == WorkspaceGizmoMode.Rotate && snapshot is not null &&
            TryGetPlanarRotationPointer(
                CreateGizmoGeometry(snapshot, projection, _dragRotationGeometry, _dragSelectionPivot), _dragAxis, current,
                out var pointerAngle, out var normalizedRadius))
        {
            // The rotation angle is measured relative to the start angle and also depends on the
            // normalized radius. Both the preview field and the guide are updated, and the control
            // redraws.
            _rotationPreviewAngleDegrees = OrcaViewportInteractionPolicy.CalculatePlanarRotationDegrees(
                _rotationStartAngleDegrees, pointerAngle, normalizedRadius);
            ReportRotationGuide(_dragAxis, normalizedRadius);
            InvalidateVisual();
            return (_rotationPreviewAngleDegrees, 0);
        }
        // If the pointer cannot be mapped onto the ring, the guide is cleared, and
        // ConvertDragDelta then yields (0,0) for Rotate.
        if (_dragMode == WorkspaceGizmoMode.Rotate)
            ReportRotationGuide(null);
        if (_dragMode == WorkspaceGizmoMode.Scale)
        {
            // Projects the drag onto the scale direction. With direction (0,-1) and delta (3,-20),
            // the signed distance is 20; that value and the span determine the factor.
            var signedDistance = delta.X * _scaleDragDirection.X + delta.Y * _scaleDragDirection.Y;
            return (OrcaViewportInteractionPolicy.CalculateScaleFactor(signedDistance, _scaleDragSpan), 0);
        }
        return ConvertDragDelta(_dragMode, _dragAxis, delta, projection);
    }

    private (double Primary, double Secondary) ConvertDragDelta(
        WorkspaceGizmoMode mode,
        WorkspaceTransformAxis axis,
        Vector delta,
        Projection projection)
    {
        // Horizontal and vertical come from mapping the screen delta onto the build plane. Z comes
        // only from vertical screen movement, negated so that moving up is positive.
        var (horizontal, vertical) = projection.ScreenDeltaToBuildPlane(delta);
        var verticalScreen = -delta.Y;
        // Uses the snapshot's build height, or the default volume's height when there is no
        // snapshot. Together with control height and zoom it sets world units per pixel.
        var buildHeight = Snapshot?.BuildVolume.Height ?? BuildVolume.Default.Height;
        var z = verticalScreen * ViewportCameraInteractionController.CalculateVerticalWorldUnitsPerPixel(
            buildHeight, Bounds.Height, _cameraZoom);
        // Single Move axes return one value. XZ and YZ pair a plane axis with Z as the secondary
        // value, and any other axis returns both plane values. Scale here returns the identity
        // factor 1.
        return mode switch
        {
            WorkspaceGizmoMode.Move => axis switch
            {
                WorkspaceTransformAxis.X => (horizontal, 0),
                WorkspaceTransformAxis.Y => (vertical, 0),
                WorkspaceTransformAxis.Z => (z, 0),
                WorkspaceTransformAxis.XZ => (horizontal, z),
                WorkspaceTransformAxis.YZ => (vertical, z),
                _ => (horizontal, vertical)
            },
            WorkspaceGizmoMode.Rotate => (0, 0),
            WorkspaceGizmoMode.Scale => (1, 0),
            _ => (0, 0)
        };
    }

    /// <summary>
    /// Centers the localized empty-model message, but never closer than 20 pixels to the top-left
    /// on small viewports.
    /// </summary>
    private void DrawEmptyState(DrawingContext context, Rect viewport)
    {
        var title = new FormattedText(
            _language.Texts["Cad.Output.Preview.EmptyModel"],
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            18,
            new SolidColorBrush(Color.Parse("#8391A5")));
        context.DrawText(title, new Point(
            Math.Max(20, (viewport.Width - title.Width) / 2),
            Math.Max(20, (viewport.Height - title.Height) / 2)));
    }

    private void DrawBoxSelection(DrawingContext context)
    {
        // Draws only while a box drag is active. The policy normalizes start and current into a
        // rectangle whatever the drag direction.
        if (!_isBoxSelecting) return;
        var selection = OrcaViewportInteractionPolicy.CreateSelectionRectangle(
            _boxSelectionStart.X, _boxSelectionStart.Y,
            _boxSelectionCurrent.X, _boxSelectionCurrent.Y);
        var fill = new SolidColorBrush(Color.Parse("#2F7CF6"), 0.12);
        var pen = new Pen(new SolidColorBrush(Color.Parse("#2F7CF6"), 1), 1.4, DashStyle.Dash);
        context.DrawRectangle(fill, pen, new Rect(selection.Left, selection.Top, selection.Width, selection.Height));
    }

    /// <summary>
    /// State is reset and capture released before anything else, so this also serves as the cancel
    /// path when commit is false.
    /// </summary>
    private void CompleteBoxSelection(IPointer? pointer, bool commit)
    {
        var start = _boxSelectionStart;
        var current = _boxSelectionCurrent;
        _isBoxSelecting = false;
        (pointer ?? _capturedPointer)?.Capture(null);
        _capturedPointer = null;
        // Selection is raised only on commit, past the drag threshold and with a snapshot, so a
        // plain click selects nothing here.
        if (commit && OrcaViewportInteractionPolicy.HasExceededDragThreshold(
                start.X, start.Y, current.X, current.Y) &&
            Snapshot is { } snapshot)
        {
            // Uses the same 54-pixel inset as the other projections, so screen positions match
            // what was drawn.
            var projection = CreateProjection(snapshot, new Rect(0, 0, Bounds.Width, Bounds.Height).Deflate(54));
            var selection = OrcaViewportInteractionPolicy.CreateSelectionRectangle(
                start.X, start.Y, current.X, current.Y);
            // Hidden objects are never box-selected. The event still fires with an empty array
            // when nothing intersects.
            var selected = snapshot.Objects
                .Where(item => item.IsVisible && ProjectedBoundsIntersect(item.Bounds, projection, selection))
                .Select(item => item.Id)
                .ToArray();
            ObjectsBoxSelected?.Invoke(this, new(selected));
        }
        // Always redraws, so the dashed rectangle disappears.
        InvalidateVisual();
    }

    private static bool ProjectedBoundsIntersect(
        ModelBounds bounds,
        Projection projection,
        OrcaSelectionRectangle selection)
    {
        // Projects all eight bounding-box corners, because any of them can be the screen-space
        // extreme.
        var corners = new[]
        {
            projection.ToScreen(projection.Project(bounds.MinX, bounds.MinY, bounds.MinZ)),
            projection.ToScreen(projection.Project(bounds.MaxX, bounds.MinY, bounds.MinZ)),
            projection.ToScreen(projection.Project(bounds.MaxX, bounds.MaxY, bounds.MinZ)),
            projection.ToScreen(projection.Project(bounds.MinX, bounds.MaxY, bounds.MinZ)),
            projection.ToScreen(projection.Project(bounds.MinX, bounds.MinY, bounds.MaxZ)),
            projection.ToScreen(projection.Project(bounds.MaxX, bounds.MinY, bounds.MaxZ)),
            projection.ToScreen(projection.Project(bounds.MaxX, bounds.MaxY, bounds.MaxZ)),
            projection.ToScreen(projection.Project(bounds.MinX, bounds.MaxY, bounds.MaxZ))
        };
        // Tests the screen-aligned rectangle enclosing the projected corners, so it can count
        // objects whose actual outline only passes near the selection.
        return selection.Intersects(
            corners.Min(point => point.X), corners.Min(point => point.Y),
            corners.Max(point => point.X), corners.Max(point => point.Y));
    }
}
