/*
 * Renders the software path of the workspace preview: it fits a perspective projection to a
 * framing box, draws the build plate with its grid and labels, and prepares full-detail triangle
 * geometry on a background task. Each geometry build is identified by the cancellation source held
 * in a field, and a build commits its triangles, normals and spatial index on the dispatcher only
 * while it is still that current build. Until a build commits, callers fall back to the snapshot's
 * own preview triangles. A failed build is not retried for the same snapshot, and for an
 * equal-geometry snapshot only after one second; the failure is raised through FrameFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Fits every relevant point into the target rectangle. With focus bounds only the eight box
    /// corners are used. Otherwise the points are the plate framing box, two points just outside
    /// the plate and the extremes of modifiers, seam anchors and surface marks on rendered objects.
    /// For a 220 by 200 plate the outside offset is 200 * 0.095 = 19, clamped to 14, giving points
    /// at (-14, 100) and (110, -14).
    /// </summary>
    private Projection CreateProjection(
        ModelWorkspaceSnapshot snapshot,
        Rect target)
    {
        var headingRadians = _cameraHeadingDegrees * Math.PI / 180.0;
        var attitudeRadians = _cameraAttitudeDegrees * Math.PI / 180.0;

        CameraFramingBounds bounds;

        if (_focusBounds is ModelBounds focusBounds)
        {
            bounds = new(
                focusBounds.MinX,
                focusBounds.MinY,
                focusBounds.MinZ,
                focusBounds.MaxX,
                focusBounds.MaxY,
                focusBounds.MaxZ);
        }
        else
        {
            bounds = BuildPlateVisual.GetCameraFramingBounds(
                snapshot.BuildVolume,
                snapshot.Objects,
                snapshot.CoordinateOriginMode);
        }
        var points = new List<ProjectedPoint>(10)
        {
            ProjectWorld(bounds.MinX, bounds.MinDepth, bounds.MinHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MaxX, bounds.MinDepth, bounds.MinHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MaxX, bounds.MaxDepth, bounds.MinHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MinX, bounds.MaxDepth, bounds.MinHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MinX, bounds.MinDepth, bounds.MaxHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MaxX, bounds.MinDepth, bounds.MaxHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MaxX, bounds.MaxDepth, bounds.MaxHeight, headingRadians, attitudeRadians),
            ProjectWorld(bounds.MinX, bounds.MaxDepth, bounds.MaxHeight, headingRadians, attitudeRadians),
            ProjectWorld(-Math.Clamp(Math.Min(snapshot.BuildVolume.Width, snapshot.BuildVolume.Depth) * 0.095, 8, 14), snapshot.BuildVolume.Depth / 2, 0, headingRadians, attitudeRadians),
            ProjectWorld(snapshot.BuildVolume.Width / 2, -Math.Clamp(Math.Min(snapshot.BuildVolume.Width, snapshot.BuildVolume.Depth) * 0.095, 8, 14), 0, headingRadians, attitudeRadians)
        };
        // Drops the two plate-edge points so that a focused view frames only the focus box.
        if (_focusBounds is not null)
        {
            points.RemoveRange(8, points.Count - 8);
        }
        // An empty set while focused means none of the three loops below adds anything.
        var visibleObjectIds = _focusBounds is not null ? [] : snapshot.RenderMeshes.Select(static item => item.ObjectId).ToHashSet();
        foreach (var modifier in snapshot.Modifiers.Where(item => visibleObjectIds.Contains(item.ParentObjectId)))
        {
            points.Add(ProjectWorld(modifier.Bounds.MinX, modifier.Bounds.MinY, modifier.Bounds.MinZ, headingRadians, attitudeRadians));
            points.Add(ProjectWorld(modifier.Bounds.MaxX, modifier.Bounds.MaxY, modifier.Bounds.MaxZ, headingRadians, attitudeRadians));
        }
        foreach (var anchor in snapshot.SeamAnchors.Where(item => visibleObjectIds.Contains(item.ParentObjectId)))
        {
            points.Add(ProjectWorld(anchor.X, anchor.Y, anchor.Z, headingRadians, attitudeRadians));
        }
        foreach (var mark in snapshot.SurfaceMarks.Where(item => visibleObjectIds.Contains(item.ParentObjectId)))
        {
            points.Add(ProjectWorld(mark.Position, headingRadians, attitudeRadians));
        }
        // The perspective is centred on the framing box, so the box middle stays fixed while the
        // nearer and farther points scale around it.
        var center = new WorkspacePoint3(
            (bounds.MinX + bounds.MaxX) / 2.0,
            (bounds.MinDepth + bounds.MaxDepth) / 2.0,
            (bounds.MinHeight + bounds.MaxHeight) / 2.0);
        var projectedCenter = ProjectWorld(center, headingRadians, attitudeRadians);
        // Camera distance is 2.65 times the largest box side, for example 530 for a 200 unit
        // extent, and at least 1 so that a zero-size box still yields a usable distance.
        var extent = Math.Max(bounds.MaxX - bounds.MinX, Math.Max(bounds.MaxDepth - bounds.MinDepth, bounds.MaxHeight - bounds.MinHeight));
        var cameraDistance = Math.Max(1.0, extent * 2.65);
        var perspective = points.Select(point => ApplyPerspective(point, projectedCenter, cameraDistance)).ToArray();

        var minX = perspective.Min(static point => point.X);
        var maxX = perspective.Max(static point => point.X);
        var minY = perspective.Min(static point => point.Y);
        var maxY = perspective.Max(static point => point.Y);
        // The smaller axis ratio wins so that both spans fit: an 800 by 600 target and a 400 by
        // 200 span give min(2, 3) = 2, which is then multiplied by zoom. A span under 1 counts as
        // 1, which avoids dividing by zero.
        var scale = _cameraZoom * Math.Min(
            target.Width / Math.Max(1, maxX - minX),
            target.Height / Math.Max(1, maxY - minY));
        // Centres the scaled span in the target, shifts it so the minimum maps to the left or top
        // padding, and then adds the user pan.
        var offsetX = target.X + ((target.Width - ((maxX - minX) * scale)) / 2) - (minX * scale) + _cameraPan.X;
        var offsetY = target.Y + ((target.Height - ((maxY - minY) * scale)) / 2) - (minY * scale) + _cameraPan.Y;
        return new(scale, offsetX, offsetY, headingRadians, attitudeRadians, projectedCenter, cameraDistance);
    }

    /// <summary>
    /// Scales a point's offset from the centre by distance / (distance - relative depth) and leaves
    /// depth unchanged. The denominator never drops below 15% of the distance, which caps the
    /// magnification. With distance 530, a relative depth of 100 gives about 1.23, while a relative
    /// depth of 500 hits the 79.5 floor and gives about 6.67 instead of exploding or flipping sign.
    /// </summary>
    private static ProjectedPoint ApplyPerspective(
        ProjectedPoint point,
        ProjectedPoint center,
        double cameraDistance)
    {
        const double minimumDepthFraction = 0.15;
        var safeCameraDistance = Math.Max(1, cameraDistance);
        var relativeDepth = point.Depth - center.Depth;
        var denominator = Math.Max(safeCameraDistance * minimumDepthFraction, safeCameraDistance - relativeDepth);
        var scale = safeCameraDistance / denominator;
        return new(
            center.X + ((point.X - center.X) * scale),
            center.Y + ((point.Y - center.Y) * scale),
            point.Depth);
    }

    /// <summary>
    /// Draws the plate quad at height 0, then interior grid lines on both axes, then labels. Grid
    /// coordinates are offset by the plate minimum and kept strictly inside it, so the plate edges
    /// come only from the polygon outline.
    /// </summary>
    private void DrawBuildPlate(
        DrawingContext context,
        BuildVolume volume,
        string printerDisplayName,
        WorkspaceCoordinateOriginMode coordinateOriginMode,
        Projection projection)
    {
        var plate = BuildPlateVisual.CreateDescriptor(volume, printerDisplayName, coordinateOriginMode);
        var origin = projection.ToScreen(projection.Project(plate.MinimumX, plate.MinimumDepth, 0));
        var xMaximum = projection.ToScreen(projection.Project(plate.MaximumX, plate.MinimumDepth, 0));
        var corner = projection.ToScreen(projection.Project(plate.MaximumX, plate.MaximumDepth, 0));
        var yMaximum = projection.ToScreen(projection.Project(plate.MinimumX, plate.MaximumDepth, 0));
        // A negative attitude means the plate is seen from below, so the plane and grid are faded
        // to keep the model above it visible.
        var lowerHemisphere = projection.Attitude < 0;
        var planeOpacity = lowerHemisphere ? 0.1 : 1;
        var frontGridOpacity = lowerHemisphere ? 0.38 : 1;
        var plane = new SolidColorBrush(Color.Parse("#E1E8F2"), planeOpacity);
        var frontGridBrush = new SolidColorBrush(Color.Parse("#9BAABD"), frontGridOpacity);
        DrawPolygon(context, [origin, xMaximum, corner, yMaximum], plane, new Pen(frontGridBrush, 1.4));
        var gridOpacity = lowerHemisphere ? 0.35 : 1;
        var minorGridBrush = new SolidColorBrush(Color.Parse("#C4CFDD"), gridOpacity);
        var majorGridBrush = new SolidColorBrush(Color.Parse("#8FA0B5"), gridOpacity);
        var minorGrid = new Pen(minorGridBrush, 0.7);
        var majorGrid = new Pen(majorGridBrush, 1.15);
        foreach (var value in BuildPlateVisual.GetGridCoordinates(volume.Width)
                     .Select(value => plate.MinimumX + value)
                     .Where(value => value > plate.MinimumX && value < plate.MaximumX))
        {
            // The major or minor choice uses the offset plate coordinate, not the raw value
            // returned by GetGridCoordinates.
            var pen = BuildPlateVisual.IsMajorGridCoordinate(value) ? majorGrid : minorGrid;
            context.DrawLine(pen, projection.ToScreen(projection.Project(value, plate.MinimumDepth, 0)), projection.ToScreen(projection.Project(value, plate.MaximumDepth, 0)));
        }
        foreach (var value in BuildPlateVisual.GetGridCoordinates(volume.Depth)
                     .Select(value => plate.MinimumDepth + value)
                     .Where(value => value > plate.MinimumDepth && value < plate.MaximumDepth))
        {
            var pen = BuildPlateVisual.IsMajorGridCoordinate(value) ? majorGrid : minorGrid;
            context.DrawLine(pen, projection.ToScreen(projection.Project(plate.MinimumX, value, 0)), projection.ToScreen(projection.Project(plate.MaximumX, value, 0)));
        }
        DrawPlateLabels(context, plate, projection);
    }

    private static void DrawPlateLabels(
        DrawingContext context,
        BuildPlateVisualDescriptor descriptor,
        Projection projection)
    {
        foreach (var annotation in BuildPlateVisual.GetAnnotations(descriptor))
        {
            DrawPlateLabel(context, annotation, projection);
        }
    }

    /// <summary>
    /// Lays text flat on the plate by mapping its local axes to the projected one-unit steps along
    /// +X and -depth at the anchor. This is a linear approximation of the perspective at that
    /// point, and the text is centred on the anchor.
    /// </summary>
    private static void DrawPlateLabel(
        DrawingContext context,
        BuildPlateAnnotation annotation,
        Projection projection)
    {
        var text = new FormattedText(
            annotation.Text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            annotation.FontSize,
            new SolidColorBrush(Color.Parse(annotation.Color)));
        var origin = projection.ToScreen(projection.Project(annotation.X, annotation.Depth, annotation.Elevation));
        var right = projection.ToScreen(projection.Project(annotation.X + 1, annotation.Depth, annotation.Elevation));
        var depth = projection.ToScreen(projection.Project(annotation.X, annotation.Depth - 1, annotation.Elevation));
        var xAxis = right - origin;
        var yAxis = depth - origin;
        var transform = new Matrix(xAxis.X, xAxis.Y, yAxis.X, yAxis.Y, origin.X, origin.Y);
        using (context.PushTransform(transform))
            context.DrawText(text, new Point(-text.Width / 2, -text.Height / 2));
    }

    /// <summary>
    /// Returns false when there is no previous snapshot. The reference check is a shortcut;
    /// otherwise meshes, face paints and overlaps are compared element by element, and objects are
    /// compared only by their ids in order.
    /// </summary>
    private static bool HasSameSoftwareGeometry(
        ModelWorkspaceSnapshot? previous,
        ModelWorkspaceSnapshot current)
        => previous is not null
            && (ReferenceEquals(previous, current)
                || (previous.RenderMeshes.SequenceEqual(current.RenderMeshes)
                    && previous.FacePaints.SequenceEqual(current.FacePaints)
                    && previous.ObjectOverlaps.SequenceEqual(current.ObjectOverlaps)
                    && previous.Objects.Select(static item => item.Id).SequenceEqual(current.Objects.Select(static item => item.Id))));

    /// <summary>
    /// Starts or reuses a build without awaiting it. The committed triangles are used only when
    /// they were built for equal geometry, so a result from an earlier tier stays in use while a
    /// new tier builds.
    /// </summary>
    private IReadOnlyList<WorkspacePreviewTriangle> GetSoftwareTriangles(ModelWorkspaceSnapshot snapshot)
    {
        EnsureSoftwareGeometryAsync(snapshot);
        return _completeSoftwareTriangles is not null
            && HasSameSoftwareGeometry(_completeSoftwareSource!, snapshot)
                ? _completeSoftwareTriangles
                : snapshot.PreviewTriangles;
    }

    /// <summary>
    /// The spatial index exists only for committed triangles, so this returns false while the
    /// preview-triangle fallback is shown.
    /// </summary>
    internal bool TryGetSoftwareSurface(
        ModelWorkspaceSnapshot snapshot,
        out IReadOnlyList<WorkspacePreviewTriangle> triangles,
        out FaceSpatialIndex? index)
    {
        triangles = GetSoftwareTriangles(snapshot);
        index = ReferenceEquals(triangles, _completeSoftwareTriangles) ? _softwareSpatialIndex : null;
        return index is not null;
    }

    /// <summary>
    /// Has three outcomes. It returns a completed task when the committed result matches the
    /// geometry and tier, returns the existing task when an equal build is pending or just failed,
    /// and otherwise starts a new build. The null-forgiving fields are fine here because
    /// HasSameSoftwareGeometry returns false for null.
    /// </summary>
    internal Task EnsureSoftwareGeometryAsync(ModelWorkspaceSnapshot snapshot)
    {
        if (_completeSoftwareTriangles is not null
            && _completeSoftwareTier == _softwareQuality.Tier
            && HasSameSoftwareGeometry(_completeSoftwareSource!, snapshot))
        {
            return Task.CompletedTask;
        }

        // The pending state is cleared in the build's finally block, so once a build ends this no
        // longer holds and a mismatch leads to a rebuild.
        var pending = _softwareGeometryCancellation?.IsCancellationRequested == false
            && _pendingSoftwareTier == _softwareQuality.Tier
            && HasSameSoftwareGeometry(_pendingSoftwareSource!, snapshot);
        // The same snapshot instance that failed is never retried. A different instance with equal
        // geometry is retried once one second has passed since the failure.
        var failedRecently = HasSameSoftwareGeometry(_failedSoftwareSource!, snapshot)
            && (ReferenceEquals(_failedSoftwareSource, snapshot)
                || _geometryTimeProvider.GetElapsedTime(_softwareGeometryFailedAt) < TimeSpan.FromSeconds(1));
        if (pending || failedRecently)
            return _softwareGeometryTask;

        // Cancelling and replacing the field makes the superseded build's commit and failure
        // checks fail, so an older result cannot overwrite a newer one.
        _softwareGeometryCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _softwareGeometryCancellation = cancellation;
        _pendingSoftwareTier = _softwareQuality.Tier;
        _pendingSoftwareSource = snapshot;
        _softwareGeometryTask = PrepareCompleteSoftwareGeometryAsync(snapshot, cancellation);
        return _softwareGeometryTask;
    }

    /// <summary>
    /// Runs on a worker thread, which is why the async display call is waited on synchronously.
    /// Each mesh gets a display version for its share of the budget and an admitted source target
    /// of at least 300000 triangles. The two target lists are indexed in the same order as
    /// RenderMeshes.
    /// </summary>
    private static (WorkspacePreviewTriangle[] Triangles, FaceSpatialIndex Index) BuildSoftwareGeometry(
        ModelWorkspaceSnapshot snapshot,
        CancellationToken token,
        int sceneBudget)
    {
        if (WorkspaceModelProcessor.IsEnabled && snapshot.RenderMeshes.Count > 0)
        {
            var targets = WorkspaceDisplayPolicy.AllocateScene(
                snapshot.RenderMeshes,
                sceneBudget);
            var sourceTargets = sceneBudget < 300000
                ? WorkspaceDisplayPolicy.AllocateScene(
                    snapshot.RenderMeshes,
                    300000)
                : targets;
            var displayMeshes = new List<WorkspaceRenderMesh>();
            var derivedObjectIds = new HashSet<Guid>();
            for (var index = 0; index < snapshot.RenderMeshes.Count; index++)
            {
                var renderMesh = snapshot.RenderMeshes[index];
                var display = WorkspaceDisplayPolicy.GetAsync(
                    renderMesh.Mesh,
                    targets[index],
                    sourceTargets[index],
                    token).GetAwaiter().GetResult();
                if (display.TierFallbackReason is { } displayFallback)
                    GpuRuntimeDiagnostics.Report(
                        $"MODEL_DISPLAY_TIER_FALLBACK|reason={displayFallback}|sourceTriangles={renderMesh.Mesh.TriangleIndices.Length / 3}|target={targets[index]}|admitted={sourceTargets[index]}|view=Software");
                displayMeshes.Add(renderMesh with { Mesh = display.Mesh });
                // Objects whose display mesh is derived are passed to both Build and
                // AddSourceFeedback, which lets those steps treat them differently from exact
                // meshes.
                if (display.IsDerived) derivedObjectIds.Add(renderMesh.ObjectId);
            }
            var exactSnapshot = snapshot with { RenderMeshes = displayMeshes };
            var triangles = SoftwareWorkspaceGeometry.AddSourceFeedback(
                SoftwareWorkspaceGeometry.Build(exactSnapshot, token, derivedObjectIds),
                snapshot,
                derivedObjectIds,
                token);
            return (triangles, SoftwareWorkspaceGeometry.BuildIndex(triangles, token));
        }

        // This path is taken when the model processor is off or there are no meshes. Full
        // triangles are rebuilt from meshes only when the preview list was truncated; otherwise
        // the preview triangles are copied.
        var fallbackTriangles = snapshot.PreviewTruncated && snapshot.RenderMeshes.Count > 0
            ? SoftwareWorkspaceGeometry.Build(snapshot, token)
            : [.. snapshot.PreviewTriangles];
        return (
            fallbackTriangles,
            SoftwareWorkspaceGeometry.BuildIndex(fallbackTriangles, token));
    }

    private async Task PrepareCompleteSoftwareGeometryAsync(
        ModelWorkspaceSnapshot snapshot,
        CancellationTokenSource cancellation)
    {
        try
        {
            // The triangle budget is read from the quality state when the worker runs, not when
            // the build was requested.
            var prepared = await Task.Run(() => BuildSoftwareGeometry(
                snapshot,
                cancellation.Token,
                _softwareQuality.Budget.MaximumTriangles), cancellation.Token)
                .ConfigureAwait(false);
            var triangles = prepared.Triangles;
            // Normals are a separate step and may come back as null, in which case the committed
            // result simply has no smooth normals.
            var softwareNormals = await Task.Run(
                    () => TryBuildSoftwareVertexNormals(triangles, cancellation.Token),
                    cancellation.Token)
                .ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // The result is stored only if this build is still the current one, the shown
                // snapshot still has the geometry it was built for (a later snapshot of the same
                // geometry shares this build) and the quality tier has not changed since it started.
                if (!ReferenceEquals(_softwareGeometryCancellation, cancellation)
                    || Snapshot is not { } shown
                    || !HasSameSoftwareGeometry(snapshot, shown)
                    || _softwareQuality.Tier != _pendingSoftwareTier)
                    return;

                // Committing replaces the raster buffer pool and clears surface colours so that
                // both are rebuilt for the new triangles. The tier recorded here equals the
                // pending tier, which was checked above.
                _completeSoftwareTriangles = triangles;
                _completeSoftwareNormals = softwareNormals;
                _softwareSpatialIndex = prepared.Index;
                _completeSoftwareSource = snapshot;
                _completeSoftwareTier = _softwareQuality.Tier;
                _softwareRasterPool = new SoftwareRasterBufferPool();
                _softwareQuality.ReportSucceeded();
                _softwareSurfaceColors = null;
                InvalidateVisual();
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only the current build records a failure. Retry is not offered when the exception is
            // an ArgumentException for the memoryBudget parameter. The failed source and timestamp
            // feed the failedRecently check in EnsureSoftwareGeometryAsync.
            await Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(_softwareGeometryCancellation, cancellation))
                    return;
                var failure = ResourceFailurePolicy.Classify(
                    exception,
                    ResourceOperation.HardwareView);
                GpuRuntimeDiagnostics.Report(
                    $"MODEL_SOFTWARE_GEOMETRY_FAILED|{exception.GetType().Name}|{exception.Message}");
                _softwareQuality.ReportFailure(failure.IsRetryable && (exception as ArgumentException)?.ParamName?.Equals(
                    "memoryBudget",
                    StringComparison.Ordinal) is not true);
                _failedSoftwareSource = snapshot;
                _softwareGeometryFailedAt = _geometryTimeProvider.GetTimestamp();
                ReportSoftwareFrameFailure(snapshot, exception);
            });
        }
        finally
        {
            // Pending state is cleared only if no newer build has replaced this one, so a
            // finishing stale build cannot wipe the state of a live build.
            await Dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(_softwareGeometryCancellation, cancellation))
                {
                    _softwareGeometryCancellation = null;
                    _pendingSoftwareSource = null;
                    _pendingSoftwareTier = null;
                }
            });
        }
    }

    /// <summary>
    /// Skips normals for empty lists and for more than 2000000 triangles, and checks memory
    /// availability for the estimated size before building.
    /// </summary>
    private static SoftwareSmoothNormals? TryBuildSoftwareVertexNormals(
        IReadOnlyList<WorkspacePreviewTriangle> triangles,
        CancellationToken token)
    {
        if (triangles.Count == 0 || triangles.Count > 2000000)
            return null;

        try
        {
            new ModelLoadPolicy().EnsureAvailable(
                SoftwareVertexNormals.EstimateBytes(triangles.Count),
                0);
            return SoftwareVertexNormals.Build(triangles, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's handler treats it as a cancelled build
            // rather than as skipped normals.
            throw;
        }
        catch (Exception exception) when (
            ResourceFailurePolicy.CanRetry(exception) || exception is OutOfMemoryException)
        {
            // Resource or out-of-memory failures only drop the normals and do not fail the
            // geometry build.
            GpuRuntimeDiagnostics.Report(
                $"MODEL_SOFTWARE_NORMALS_SKIPPED|{exception.GetType().Name}|triangles={triangles.Count}");
            return null;
        }
    }

    public event EventHandler<PreviewFrameFailedEventArgs>? FrameFailed;
    public event EventHandler? PreciseToolsRequested;

    /// <summary>
    /// The event is posted and raised only if the control still shows the exact snapshot instance
    /// that failed.
    /// </summary>
    private void ReportSoftwareFrameFailure(ModelWorkspaceSnapshot snapshot, Exception exception)
        => Dispatcher.Post(() =>
        {
            if (ReferenceEquals(Snapshot, snapshot))
                FrameFailed?.Invoke(
                    this,
                    new PreviewFrameFailedEventArgs(snapshot, exception));
        });

    /// <summary>
    /// Waits for any running frame worker to finish, then drops the raster pool and surface colours
    /// only if the control is hidden or detached from a top level by then.
    /// </summary>
    private async Task ReleaseSoftwareRasterResourcesWhenIdleAsync()
    {
        var worker = _softwareFrameWorker;
        if (worker is not null) await worker.Completion.ConfigureAwait(false);
        await Dispatcher.InvokeAsync(() =>
        {
            if (IsVisible && TopLevel.GetTopLevel(this) is not null) return;
            _softwareRasterPool = null;
            _softwareSurfaceColors = null;
        });
    }

    private void DrawTriangles(
        DrawingContext context,
        ModelWorkspaceSnapshot snapshot,
        Projection projection)
    {
        // The frame is submitted before the completed frame is drawn.
        SubmitSoftwareFrame(snapshot, projection);
        DrawCompletedSoftwareFrame(context, snapshot);
    }

    /// <summary>
    /// Invalidates immediately and routes SetSoftwareFrameContext through a lazily created
    /// scheduler whose callbacks are posted to the dispatcher at Render priority.
    /// </summary>
    private void RequestSoftwareRefresh()
    {
        InvalidateVisual();
        _softwareInputScheduler ??= new CoalescedFrameScheduler(callback =>
            Dispatcher.Post(callback, Avalonia.Threading.DispatcherPriority.Render));
        _softwareInputScheduler.Request(SetSoftwareFrameContext);
    }
}
