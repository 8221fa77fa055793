/*
 * Renders the model preview in software, off the UI thread, and shows the result.
 * SubmitSoftwareFrame turns the current snapshot and camera into a SoftwareFrameKey and hands it
 * to a lazily created LatestFrameWorker. On a worker thread, BuildSoftwareFrame gets cached or
 * fresh per-triangle shading from GetSoftwareSurfaceColors, rasterizes slices of the triangles
 * into pooled depth buffers and merges them. PublishSoftwareFrameAsync then installs the buffer on
 * the dispatcher, unless the geometry has moved on. OnSoftwareSurfaceRendered and
 * ConfirmSoftwareFrame report the displayed frame once the surface has drawn it. The key fields,
 * outline selection, surface colour cache and pool are shared between the UI thread and the build.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TorviNia.Core;
using TorviNia.Geometry;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using PriraFen.Modeling;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    private void SubmitSoftwareFrame(ModelWorkspaceSnapshot snapshot, Projection projection)
    {
        IReadOnlyList<WorkspacePreviewTriangle> triangles = GetSoftwareTriangles(snapshot);
        double controlWidth = Bounds.Width;
        double controlHeight = Bounds.Height;
        double renderScaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        int triangleCount = triangles.Count;
        bool realtimeDraft = _softwareQuality.Tier == DisplayQualityTier.Draft;
        bool lightweightTransientFrame = _cameraInteraction.IsActive || _isDragging || _softwareTransientResolution?.IsActive == true;
        // The raster size depends on the control size, DPI scaling, triangle count, the draft tier
        // and whether a camera gesture, drag or transient resolution is active, so a frame during
        // interaction can be smaller than the control.
        SoftwareRasterResolution resolution = SoftwareRasterResolution.CreateForModel(controlWidth, controlHeight, renderScaling, triangleCount, realtimeDraft, lightweightTransientFrame);
        double rasterScale = resolution.Scale;
        int rasterWidth = resolution.Width;
        int rasterHeight = resolution.Height;
        // Only scale and offsets are multiplied by the raster scale, so projected points land in
        // raster pixels rather than control units; heading, attitude, perspective centre and
        // camera distance are unchanged.
        Projection rasterProjection = new(
            projection.Scale * rasterScale,
            projection.OffsetX * rasterScale,
            projection.OffsetY * rasterScale,
            projection.Heading,
            projection.Attitude,
            projection.PerspectiveCenter,
            projection.CameraDistance);

        // Shading reuse is allowed only during camera interaction or a transient resolution, and
        // the key enables it only for meshes of at least LargeShadingTriangleCount triangles.
        bool reuseShadingNow = _cameraInteraction.IsActive || _softwareTransientResolution?.IsActive == true;
        // Precomputed normals are attached only when the triangle list is the same instance as
        // _completeSoftwareTriangles, because they are indexed by triangle position in that list.
        var key = new SoftwareFrameKey(snapshot, rasterProjection, triangles, FilamentColors, SectionViewPercent, _transientPostTransform, _isDragging, rasterWidth, rasterHeight, rasterScale, _softwareErrorAppearanceVersion, _softwareFrameMarker?.InputTimestamp ?? 0ul)
        {
            Normals = ReferenceEquals(triangles, _completeSoftwareTriangles) ? _completeSoftwareNormals : null,
            Edges = CreateEdgePassSettings(snapshot, in rasterProjection, rasterScale),
            ReuseShading = reuseShadingNow && triangles.Count >= LargeShadingTriangleCount
        };
        // A key already published as refined keeps its refined flag. A settled view (no reuse, no
        // drag) whose unrefined key matches the last frame is promoted to refined, so the next
        // build runs the edge pass.
        SoftwareFrameKey refinedKey = key with { Refined = true };
        bool alreadySettled = !reuseShadingNow && !_isDragging;
        if (Equals(_softwareFrameKey, refinedKey) || alreadySettled && Equals(_softwareFrameKey, key))
            key = refinedKey;

        // Created on first use. It wires the background build, the dispatcher publish step and two
        // failure paths: a diagnostic line naming the exception type and whether it was out of
        // memory, and a per-snapshot failure report.
        _softwareFrameWorker ??= new LatestFrameWorker<SoftwareFrameRequest, SoftwareFrame>(
            (request, token) => BuildSoftwareFrame(request.Key, request.Suppressed, request.Selection, token),
            PublishSoftwareFrameAsync,
            static exception => GpuRuntimeDiagnostics.Report($"MODEL_SOFTWARE_FRAME_FAILED|{exception.GetType().Name}|resourceFailure={exception is OutOfMemoryException}"),
            null,
            (request, exception) => ReportSoftwareFrameFailure(request.Key.Snapshot, exception));
        // The suppressed IDs and the transient gesture selection are spread into new sets here on
        // the UI thread, so the build works on copies rather than on the live collections.
        _softwareFrameWorker.Submit(new SoftwareFrameRequest(
                key,
                [.. _suppressedWorkspaceErrorObjectIds],
                [.. _transientGestureSnapshot?.SelectedObjectIds ?? []]),
            key,
            triangles);
    }

    /// <summary>
    /// Builds the outline and feature-edge settings for the edge pass, keeping the selected-object
    /// index set in _softwareOutlineSelection so it is rebuilt only when the snapshot instance
    /// changes.
    /// </summary>
    private SoftwareEdgePassSettings CreateEdgePassSettings(ModelWorkspaceSnapshot snapshot, in Projection rasterProjection, double rasterScale)
    {
        HashSet<int> selectionIndices = [];
        if (SelectionOutlines)
        {
            // Recomputes when the cache holds no selection entry or belongs to another snapshot
            // reference. A new snapshot with the same selection still rebuilds.
            if (_softwareOutlineSelection is not { Selection: true } cachedSelection || !ReferenceEquals(cachedSelection.Snapshot, snapshot))
            {
                HashSet<Guid> selectedObjects = [.. snapshot.SelectedObjectIds];
                // Stored indices are object index + 1, so 0 never appears. The loop stops below
                // ushort.MaxValue - 1, so the largest stored value is 65534.
                for (int objectIndex = 0; objectIndex < snapshot.Objects.Count && objectIndex < ushort.MaxValue - 1; objectIndex++)
                {
                    if (snapshot.Objects[objectIndex].IsVisible && selectedObjects.Contains(snapshot.Objects[objectIndex].Id))
                        selectionIndices.Add(objectIndex + 1);
                }
                // The cached tuple holds the same set instance that is returned, so later frames
                // for this snapshot share it.
                _softwareOutlineSelection = (snapshot, true, selectionIndices);
            }
            else
            {
                selectionIndices = cachedSelection.Indices;
            }
        }
        else if (_softwareOutlineSelection is { Selection: false } cachedNoSelection)
        {
            // With outlines off, an earlier empty-selection entry is reused whatever its snapshot,
            // since its set is always empty.
            selectionIndices = cachedNoSelection.Indices;
        }
        else
        {
            // No cached empty entry exists yet, so the fresh empty set is stored for later frames
            // with outlines off.
            _softwareOutlineSelection = (snapshot, false, selectionIndices);
        }

        // Extents are full stroke widths in control units. They are halved and moved to raster
        // pixels: the default 5 at raster scale 2 gives 5 raster pixels per side.
        double selectionOuterWidth = Resource("Pp.Geometry.Selection.OuterExtent", 5d) / 2d * rasterScale;
        double selectionInnerWidth = Resource("Pp.Geometry.Selection.InnerExtent", 3d) / 2d * rasterScale;
        return new(
            FeatureEdges,
            selectionIndices,
            selectionOuterWidth,
            selectionInnerWidth,
            ColorResource("Pp.Brush.Brand.Primary", Color.Parse("#2F6BFF")),
            ColorResource("Pp.Brush.Neutral.Surface", Avalonia.Media.Colors.White),
            rasterProjection.Scale,
            rasterScale >= 1.5,
            true);
    }

    /// <summary>
    /// Draws the last published frame, if any and if the snapshot has objects. It uses the software
    /// surface when one is active, otherwise the depth buffer bitmap followed by the transparent
    /// triangles.
    /// </summary>
    private void DrawCompletedSoftwareFrame(DrawingContext context, ModelWorkspaceSnapshot snapshot)
    {
        if (_softwareFrameKey is { } completedFrame && snapshot.Objects.Count > 0)
        {
            if (_softwareFrameUsesSurface && _softwareSurface is not null)
            {
                context.Custom(_softwareSurface.CreateDrawOperation(new Rect(Bounds.Size), TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d, false));
                return;
            }

            PreviewRenderTiming.RecordSoftwareComposition(context, new Rect(Bounds.Size), completedFrame.InputTimestamp, "beforeBitmap");
            DrawDepthBufferedTriangles(context, _triangleDepthBuffer!.Width, _triangleDepthBuffer.Height);
            // Transparent triangles are in raster pixels. Scaling by 1 / RasterScale maps them
            // back to control units: a raster scale of 2 draws them at 0.5.
            using (context.PushTransform(Avalonia.Matrix.CreateScale(1d / completedFrame.RasterScale, 1d / completedFrame.RasterScale)))
                DrawTransparentFrame(context);
        }
    }
    /// <summary>
    /// Runs after a background build. It installs the frame on the UI thread at render priority,
    /// times the wait since queuing, and drops the frame when it no longer matches what is on
    /// screen.
    /// </summary>
    private async Task PublishSoftwareFrameAsync(
        SoftwareFrameRequest request,
        SoftwareFrame frame,
        CancellationToken token)
    {
        long queuedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        await Dispatcher.InvokeAsync(() =>
        {
            // The frame is discarded if the publish was cancelled, the control is hidden, there is
            // no snapshot, the triangle list has been replaced, or the current snapshot's geometry
            // differs from the one it was built from.
            if (token.IsCancellationRequested
                || !IsVisible
                || Snapshot is null
                || !ReferenceEquals(request.Key.Triangles, _completeSoftwareTriangles)
                || !HasSameSoftwareGeometry(request.Key.Snapshot, Snapshot))
            {
                return;
            }

            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            SoftwareFrameKey previous = _softwareFrameKey;
            PreviewRenderTiming.RecordSoftwareAcceptance("model", request.Key.InputTimestamp, started - queuedAt);
            _triangleDepthBuffer = frame.Buffer;
            // The build time is fed to the quality controller, which owns the tier read in
            // SubmitSoftwareFrame.
            _softwareQuality.RecordWork(frame.Milliseconds);
            _softwareFrameKey = request.Key;
            _softwareFrameUsesSurface = false;
            SoftwarePreviewMetricTags metricTags = new();
            metricTags.Add("Count", request.Key.Triangles.Count);
            // A refined frame counts as from foreground when its refinement signal is ToForeground
            // or the preview interval is at least 100 ms. An unrefined frame counts only for
            // FromForeground, and any other case is tagged as unspecified.
            if (request.Key.Refined)
            {
                metricTags.Add(
                    "FromForeground",
                    request.Key.Refinement == SoftwarePreviewRefinementSignal.ToForeground || _softwarePreviewInterval >= (int)TimeSpan.FromMilliseconds(100).TotalMilliseconds);
            }
            else if (request.Key.Refinement == SoftwarePreviewRefinementSignal.FromForeground)
            {
                metricTags.Add("FromForeground", true);
            }
            else
            {
                metricTags.AddUnspecified("FromForeground");
            }
            _softwareSurface?.Update(request.Key);
            // The current error-appearance version is stored, so the next submitted key carries it
            // and is compared against it.
            Interlocked.Exchange(ref _softwareErrorAppearanceVersion, AppErrorAppearanceService.CurrentVersion);
            InvalidateVisual();
            PreviewRenderTiming.RecordSoftwareSurface("model", request.Key.InputTimestamp, request.Key.Width, request.Key.Height);
            // Only unrefined frames schedule a follow-up, so a refined frame never schedules
            // another.
            if (!request.Key.Refined)
                ScheduleRefinedSoftwareFrame(request.Key);
            // Listeners hear about geometry only when the snapshot instance, forced transparency
            // or section changes. On the first publish previous is null, so the event fires.
            if (!ReferenceEquals(previous?.Snapshot, request.Key.Snapshot)
                || previous?.ForcedTransparency != request.Key.ForcedTransparency
                || previous?.Section != request.Key.Section)
            {
                ObjectGeometryChanged?.Invoke();
            }
            PreviewRenderTiming.RecordSoftwarePublication("model", request.Key.InputTimestamp, start: started, metricTags);
            long queued = System.Diagnostics.Stopwatch.GetTimestamp();
            // The surface calls back after drawing, and that callback leads to
            // ConfirmSoftwareFrame.
            _softwareSurface?.RequestFrame(() => OnSoftwareSurfaceRendered(request.Key));
            PreviewRenderTiming.RecordSoftwareHandoff("model", request.Key.InputTimestamp, start: queued, new SoftwarePreviewMetricTags { { "Posted", false } });
        }, DispatcherPriority.Render, token);
    }

    /// <summary>
    /// Posts the confirmation back to the dispatcher and re-checks visibility, the current snapshot
    /// and the triangle list there, because the surface callback can arrive after the model has
    /// changed.
    /// </summary>
    private void OnSoftwareSurfaceRendered(SoftwareFrameKey completed)
    {
        Dispatcher.Post(() =>
        {
            if (IsVisible
                && Snapshot is { } stable
                && ReferenceEquals(completed.Triangles, _completeSoftwareTriangles)
                && HasSameSoftwareGeometry(completed.Snapshot, stable))
            {
                ConfirmSoftwareFrame(stable);
            }
        });
    }

    /// <summary>
    /// Raises FrameRendered for every confirmed frame. The diagnostic line is written only when the
    /// triangle count differs from the last confirmed count, so repeated frames of the same mesh
    /// log once.
    /// </summary>
    private void ConfirmSoftwareFrame(ModelWorkspaceSnapshot snapshot)
    {
        IReadOnlyList<WorkspacePreviewTriangle>? confirmed = _completeSoftwareTriangles;
        if (confirmed is null)
            return;

        int triangleCount = confirmed.Count;
        if (_confirmedSoftwareTriangleCount != triangleCount)
        {
            _confirmedSoftwareTriangleCount = triangleCount;
            GpuRuntimeDiagnostics.Report($"MODEL_SOFTWARE_DISPLAY_CONFIRMED|triangles={triangleCount}|tier={_softwareQuality.Tier}|objects={snapshot.Objects.Count}|meshes={snapshot.RenderMeshes.Count}");
        }
        FrameRendered?.Invoke(this, new WorkspaceFrameEventArgs(snapshot) { DisplayTriangles = triangleCount });
    }

    /// <summary>
    /// Runs on the worker thread. It rasterizes the key's triangles into pooled depth buffers, in
    /// one pass or in parallel slices merged by nearest depth, then runs the edge pass for refined
    /// keys. Each phase is timed.
    /// </summary>
    private SoftwareFrame BuildSoftwareFrame(SoftwareFrameKey key, HashSet<Guid> suppressed, HashSet<Guid> transientSelection, CancellationToken cancellationToken)
    {
        // Meshes under 50,000 triangles use one worker. Larger ones use half the processors
        // clamped to 1–8: 16 cores give 8, 6 give 3, and 1 core gives 0, which the clamp raises to
        // 1 and so takes the single-worker path.
        int workers = key.Triangles.Count < 50_000
            ? 1
            : Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        SoftwareRasterBufferPool workerPool = _softwareRasterPool ??= new SoftwareRasterBufferPool();
        SoftwareTriangleDepthBuffer[] buffers = workerPool.Next(workers, key.Width, key.Height);
        var shadingRig = SoftwareShadingRig.Create(key.Projection.Heading, key.Projection.Attitude);
        var surfaceColors = GetSoftwareSurfaceColors(key, in shadingRig, suppressed, transientSelection, workers, cancellationToken);
        (SoftwareSurfaceKey Key, SoftwareSurfaceShading Shading, SoftwareRasterBlockBounds[] Blocks, bool Opaque)? surfaceCache = surfaceColors is null ? null : _softwareSurfaceColors;
        // Block bounds are passed to rasterization only when fresh shading was produced and the
        // cached surface is fully opaque; otherwise the parts get null.
        bool retainedOpaque = surfaceCache is { Opaque: true };
        SoftwareRasterBlockBounds[]? blockBounds = retainedOpaque ? surfaceCache?.Blocks : null;
        double prepareCompleted = stopwatch.Elapsed.TotalMilliseconds;
        if (workers == 1)
        {
            var frame = BuildSoftwareFramePart(key, shadingRig, suppressed, transientSelection, cancellationToken, 0, key.Triangles.Count, buffers[0], surfaceColors, blockBounds);
            double rasterCompleted = stopwatch.Elapsed.TotalMilliseconds;
            // The single-worker path applies the edge pass directly to its own buffer, and its
            // transparent triangles are returned as the part produced them.
            if (key.Refined)
            {
                var depth = frame.Buffer;
                var edges = key.Edges;
                SoftwareEdgePass.Apply(depth, in edges, cancellationToken);
            }
            RecordSoftwareFrameTiming(key, prepareCompleted, rasterCompleted - prepareCompleted, 0d, stopwatch.Elapsed.TotalMilliseconds - rasterCompleted, surfaceColors is not null);

            return frame with { Pool = workerPool, Milliseconds = stopwatch.Elapsed.TotalMilliseconds };
        }

        SoftwareFrame[] frames = new SoftwareFrame[workers];
        Parallel.For(0, workers, new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = workers
        }, worker =>
        {
            // Slices are computed in long to avoid overflow. For 100,000 triangles and 3 workers
            // the ranges are 0–33,333, 33,333–66,666 and 66,666–100,000, so every triangle belongs
            // to exactly one slice.
            int from = (int)((long)key.Triangles.Count * worker / workers);
            int to = (int)((long)key.Triangles.Count * (worker + 1) / workers);
            frames[worker] = BuildSoftwareFramePart(key, shadingRig, suppressed, transientSelection, cancellationToken, from, to, buffers[worker], surfaceColors, blockBounds);
        });
        PreviewRenderTiming.RecordSoftwareWorkers("model", key.InputTimestamp, frames.Select(static frame => frame.Milliseconds));
        double rasterAndWorkspaceCompleted = stopwatch.Elapsed.TotalMilliseconds;

        SoftwareTriangleDepthBuffer depthBuffer = frames[0].Buffer;
        // Every buffer is merged into worker 0's buffer, with cancellation checked between merges.
        for (int worker = 1; worker < workers; worker++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            depthBuffer.MergeNearest(frames[worker].Buffer);
        }
        double mergeCompleted = stopwatch.Elapsed.TotalMilliseconds;
        // The edge pass runs after the merge, so it sees the full depth buffer rather than one
        // slice.
        if (key.Refined)
        {
            var edges = key.Edges;
            SoftwareEdgePass.Apply(depthBuffer, in edges, cancellationToken);
        }
        RecordSoftwareFrameTiming(key, prepareCompleted, rasterAndWorkspaceCompleted - prepareCompleted, mergeCompleted - rasterAndWorkspaceCompleted, stopwatch.Elapsed.TotalMilliseconds - mergeCompleted, surfaceColors is not null);

        // Transparent triangles from all slices are combined and ordered by Depth ascending.
        // OrderBy is stable, so equal depths keep slice order.
        var transparentTriangles = frames
            .SelectMany(static frame => frame.TransparentTriangles)
            .OrderBy(static triangle => triangle.Depth)
            .ToArray();
        return new SoftwareFrame(
            depthBuffer,
            transparentTriangles,
            stopwatch.Elapsed.TotalMilliseconds,
            prepareCompleted,
            rasterAndWorkspaceCompleted - prepareCompleted,
            mergeCompleted - rasterAndWorkspaceCompleted)
        { Pool = workerPool };
    }

    /// <summary>
    /// The surface flag is reported only when the key has normals and fresh shading was produced.
    /// </summary>
    private static void RecordSoftwareFrameTiming(SoftwareFrameKey key, double prepare, double raster, double merge, double post, bool surface)
        => PreviewRenderTiming.RecordSoftwareFrame("model", key.InputTimestamp, key.Triangles.Count, key.Width, key.Height, prepare, raster, merge, post, key.Normals is not null && surface, key.Refined);

    /// <summary>
    /// Returns per-corner colours and per-triangle attributes for the key, reusing
    /// _softwareSurfaceColors when the key matches. It returns null when face paints or a transient
    /// selection exist, leaving shading to each rasterized part.
    /// </summary>
    private SoftwareSurfaceShading? GetSoftwareSurfaceColors(SoftwareFrameKey key, in SoftwareShadingRig rig, HashSet<Guid> suppressed, HashSet<Guid> transientSelection, int workers, CancellationToken token)
    {
        if (key.Snapshot.FacePaints.Count > 0 || transientSelection.Count > 0)
            return null;

        // Prepared normals are used only if they match the current triangle count; otherwise flat
        // face normals are computed per triangle below.
        SoftwareSmoothNormals? normals = key.Normals is { } preparedNormals && preparedNormals.Matches(key.Triangles.Count)
            ? preparedNormals
            : null;
        uint[]? cachedNormals = normals?.Corners;
        Vector3[]? cachedFaceNormals = normals?.Faces;
        var cacheKey = new SoftwareSurfaceKey(key.Snapshot, key.Triangles, key.Colors, key.ErrorAppearanceVersion, key.Projection.Heading, key.Projection.Attitude, normals);
        if (_softwareSurfaceColors is { } cached)
        {
            if (cached.Key == cacheKey)
                return cached.Shading;

            // During shading reuse, a cache that differs only in heading and attitude is returned
            // as is, so rotating a large mesh keeps the shading of the earlier orientation.
            if (key.ReuseShading
                && cached.Key with { Heading = cacheKey.Heading, Attitude = cacheKey.Attitude } == cacheKey)
            {
                return cached.Shading;
            }
        }

        const int SurfaceOpacityBlock = 64;
        // Ceiling division into 64-triangle blocks: 130 triangles give (130 + 63) / 64 = 3 blocks.
        int blockCount = checked((int)((key.Triangles.Count + SurfaceOpacityBlock - 1L) / SurfaceOpacityBlock));
        // Each triangle needs three corner colours and one attribute (16 bytes), and each block 48
        // bytes. For 130 triangles that is 2,080 + 144 = 2,224 bytes. checked turns overflow into
        // an exception before anything is allocated.
        long cacheBytes = checked(key.Triangles.Count * (3L * sizeof(uint) + sizeof(uint)) + blockCount * 48L);
        new ModelLoadPolicy().EnsureAvailable(cacheBytes);

        uint[] colors = new uint[checked(key.Triangles.Count * 3)];
        uint[] attributes = new uint[key.Triangles.Count];
        SoftwareRasterBlockBounds[] bounds = new SoftwareRasterBlockBounds[blockCount];
        var snapshot = key.Snapshot;
        // Objects highlighted whole, from flagged overlap sides and from build-volume violations.
        // Empty IDs and suppressed objects are dropped.
        var wholeObjects = snapshot.ObjectOverlaps.SelectMany(static overlap => new[] { overlap.HighlightFirstObject ? overlap.FirstObjectId : Guid.Empty, overlap.HighlightSecondObject ? overlap.SecondObjectId : Guid.Empty })
            .Concat(snapshot.BuildVolumeViolations.Where(static violation => violation.HighlightWholeObject).Select(static violation => violation.ObjectId))
            .Where(id => id != Guid.Empty && !suppressed.Contains(id))
            .ToHashSet();
        // Individual overlap triangles are keyed by object ID and triangle index, skipping
        // suppressed objects.
        var overlapTriangles = snapshot.ObjectOverlaps.SelectMany(static overlap => overlap.FirstTriangleIndices.Select(index => (overlap.FirstObjectId, index)).Concat(overlap.SecondTriangleIndices.Select(index => (overlap.SecondObjectId, index))))
            .Where(pair => !suppressed.Contains(pair.Item1))
            .ToHashSet();
        // An in parameter cannot be used inside a lambda, so the rig is copied to a local here and
        // again per worker.
        var shadingRig = rig;
        int transparentWorkers = 0;
        Parallel.For(0, workers, new ParallelOptions
        {
            CancellationToken = token,
            MaxDegreeOfParallelism = workers
        }, worker =>
        {
            var rig = shadingRig;
            // Ranges are aligned to whole blocks, so each block's bounds are written by one worker
            // only. With 3 blocks and 2 workers, worker 0 covers triangles 0–64 and worker 1
            // covers 64 to the end.
            int start = (int)((long)blockCount * worker / workers) * SurfaceOpacityBlock;
            int end = (int)Math.Min(attributes.Length, (long)blockCount * (worker + 1) / workers * SurfaceOpacityBlock);
            // The base colour is resolved only when object, hex, opacity or guide state changes
            // between consecutive triangles. The NaN opacity forces a lookup on the first
            // triangle.
            int cachedObject = -1;
            string? cachedHex = null;
            double cachedOpacity = double.NaN;
            bool cachedGuide = false;
            Avalonia.Media.Color object_ = default;
            bool workerHasTransparentSurface = false;
            var blockBounds = SoftwareRasterBlockBounds.Empty;
            for (int i = start; i < end; i++)
            {
                // Cancellation is checked every 1,024 triangles.
                if ((i & 1023) == 0)
                    token.ThrowIfCancellationRequested();
                var triangle = key.Triangles[i];
                if (cachedObject != triangle.ObjectIndex
                    || cachedHex != triangle.BaseColorHex
                    || cachedOpacity != triangle.Opacity
                    || cachedGuide != triangle.IsGuide)
                {
                    object_ = ResolveBaseObjectColor(key.Colors, triangle);
                    cachedObject = triangle.ObjectIndex;
                    cachedHex = triangle.BaseColorHex;
                    cachedOpacity = triangle.Opacity;
                    cachedGuide = triangle.IsGuide;
                }
                Guid objectId = snapshot.Objects[triangle.ObjectIndex].Id;
                Avalonia.Media.Color shaded = wholeObjects.Contains(objectId)
                    || overlapTriangles.Contains((objectId, triangle.TriangleIndex))
                    ? OverlapColor
                    : object_;
                // Cached face normals are indexed by position in the triangle list; without them
                // the normal is recomputed from the vertices.
                Vector3 normal = cachedFaceNormals is null
                    ? ToVector3(CalculateTriangleNormal(triangle))
                    : cachedFaceNormals[i];
                // Smooth per-corner shading is used only when corner normals exist and the colour
                // is fully opaque. Otherwise all three corners get the same flat colour.
                if (cachedNormals is not null && shaded.A == byte.MaxValue)
                {
                    int i3 = i * 3;
                    colors[i3] = rig.ShadePacked(shaded, cachedNormals[i3], normal, triangle.Selected).ToUInt32();
                    colors[i3 + 1] = rig.ShadePacked(shaded, cachedNormals[i3 + 1], normal, triangle.Selected).ToUInt32();
                    colors[i3 + 2] = rig.ShadePacked(shaded, cachedNormals[i3 + 2], normal, triangle.Selected).ToUInt32();
                }
                else
                {
                    Avalonia.Media.Color shadedColor = rig.Shade(shaded, normal, triangle.Selected);
                    uint packed = shadedColor.ToUInt32();
                    colors[i * 3] = colors[i * 3 + 1] = colors[i * 3 + 2] = packed;
                }
                // One transparent triangle is enough to mark the whole surface as not opaque,
                // which then disables block bounds in BuildSoftwareFrame.
                if (shaded.A != byte.MaxValue)
                    workerHasTransparentSurface = true;
                attributes[i] = rig.PackAttribute(triangle.ObjectIndex, normal);
                var first = triangle.First;
                var second = triangle.Second;
                var third = triangle.Third;
                blockBounds = blockBounds
                    .Include(first.X, first.Y, first.Z)
                    .Include(second.X, second.Y, second.Z)
                    .Include(third.X, third.Y, third.Z);
                // Bounds are stored when a block fills or when the last triangle is reached, so a
                // short final block is still written.
                if ((i + 1) % SurfaceOpacityBlock == 0 || i + 1 == attributes.Length)
                {
                    bounds[i / SurfaceOpacityBlock] = blockBounds;
                    blockBounds = SoftwareRasterBlockBounds.Empty;
                }
            }
            if (workerHasTransparentSurface)
                Interlocked.Increment(ref transparentWorkers);
        });
        // A cancelled pass returns here by exception, before the partly filled arrays could be
        // cached.
        token.ThrowIfCancellationRequested();
        var shading = new SoftwareSurfaceShading(colors, attributes);
        // The cache is replaced whole, and it is opaque only if no worker met a transparent
        // triangle.
        _softwareSurfaceColors = (cacheKey, shading, bounds, transparentWorkers == 0);
        return shading;
    }
}
