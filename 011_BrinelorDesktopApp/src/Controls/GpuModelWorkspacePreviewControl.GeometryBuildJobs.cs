/*
 * Builds preview data for the GPU workspace view off the UI thread and applies the results on the
 * UI thread. A visual build job hands a worker to the thread pool. The worker converts each input
 * mesh to Y-up positions and builds its hole surfaces and outlines under one shared vertex budget.
 * Its Apply then replaces the owner's geometry visuals, and the finally block runs Finish on the
 * UI thread. A preparation job builds GPU mesh geometry per request, skipping keys it already
 * holds and clipping section views. Its completion and failure objects act only while the job's
 * cancellation source is still the owner's current one. The small helper classes shift points by
 * an offset, filter objects and test anchors for hits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using Exception = System.Exception;
using Math = System.Math;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Point = Avalonia.Point;
using Vector3 = System.Numerics.Vector3;
using Task = System.Threading.Tasks.Task;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private sealed partial class GeometryVisualBuildJob
    {
        /// <summary>
        /// Cancellation is swallowed silently, while any other exception is traced and routed to
        /// GeometryVisualBuildFailure.Report on the UI thread.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                try
                {
                    // One worker per job, so the 600000 output-vertex budget is shared by all
                    // inputs of this job, not granted per mesh.
                    var worker = new GeometryVisualBuildWorker { job = this, remainingVertices = 600000 };
                    // Passing the token to Task.Run means a job cancelled before it starts throws
                    // OperationCanceledException here and lands in the empty catch.
                    worker.geometry = await Task.Run(worker.BuildAll, cancellation.Token);
                    // Apply must run on the UI thread because it mutates the owner's scene and
                    // visual state.
                    await Dispatcher.UIThread.InvokeAsync(worker.Apply);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    var failure = new GeometryVisualBuildFailure { job = this, error = exception };
                    Trace.TraceError("CAD geometry visual build failed: {0}", failure.error);
                    await Dispatcher.UIThread.InvokeAsync(failure.Report);
                }
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(Finish);
            }
        }
    }

    private sealed class GeometryVisualBuildWorker
    {
        /// <summary>
        /// Remaining output budget, lowered after each mesh in input order as ToArray evaluates the
        /// Select sequentially.
        /// </summary>
        public int remainingVertices;
        public (WorkspaceRenderMesh Input, CadGeometryVisualData Data)[] geometry = null!;
        public GeometryVisualBuildJob job = null!;

        /// <summary>
        /// ToArray forces every build to run inside Task.Run rather than lazily when Apply later
        /// enumerates.
        /// </summary>
        internal (WorkspaceRenderMesh Input, CadGeometryVisualData Data)[] BuildAll() =>
            job.inputs.Select(BuildVisual).ToArray();

        internal (WorkspaceRenderMesh Input, CadGeometryVisualData Data) BuildVisual(WorkspaceRenderMesh input)
        {
            job.cancellation.Token.ThrowIfCancellationRequested();
            // Oversized inputs fail before any array is allocated, and go through the failure path
            // rather than being treated as cancellation.
            if (input.Mesh.Vertices.Length > 1000000)
                throw new InvalidOperationException("几何视觉输入超过预算。");
            Matrix4x4 transform = CreateYUpTransform(input);
            var positions = new Vector3[input.Mesh.Vertices.Length];
            for (int index = 0; index < positions.Length; index++)
            {
                // The mask checks cancellation once every 1024 vertices, at indices 0, 1024, 2048
                // and so on, which keeps the per-vertex cost low.
                if ((index & 1023) == 0)
                    job.cancellation.Token.ThrowIfCancellationRequested();
                CadMeshVertex vertex = input.Mesh.Vertices[index];
                // Each CAD position is narrowed to float, converted to Y-up axes, then moved by
                // the object's transform.
                positions[index] = Vector3.Transform(
                    CadCoordinateSystem.CadToYUp(new Vector3((float)vertex.Position.X, (float)vertex.Position.Y, (float)vertex.Position.Z)),
                    transform);
            }
            // Hole surfaces are requested only when holes are shown and the input is a hole guide
            // or loose hole. The remaining budget is passed so the builder can respect it.
            CadGeometryVisualData data = CadGeometryVisualBuilder.Build(
                positions, input.Mesh.TriangleIndices, job.projection, job.dpiX, job.dpiY, job.angle, job.band,
                job.showHoles && (input.IsHoleGuide || input.IsLooseHole), remainingVertices, job.cancellation.Token);
            // For example, with 600000 left, a mesh yielding 1000 orange, 500 white and 200
            // outline entries leaves 598300 for the next input. Dropping below zero aborts the
            // whole job.
            remainingVertices -= data.Orange.Length + data.White.Length + data.Outline.Length;
            if (remainingVertices < 0)
                throw new InvalidOperationException("几何视觉总量超过预算。");
            return (input, data);
        }

        internal void Apply()
        {
            GpuModelWorkspacePreviewControl owner = job.owner;
            // Stale results are dropped: nothing changes if the control is disposed, the job was
            // cancelled, or a newer job has replaced _visualCancellation.
            if (owner._disposed || job.cancellation.IsCancellationRequested
                || !ReferenceEquals(owner._visualCancellation, job.cancellation))
                return;
            // Previous visuals are cleared first so repeated builds replace rather than
            // accumulate.
            owner.ClearGeometryVisuals();
            owner._visualProjection = job.projection;
            foreach (var (input, data) in geometry)
            {
                // The trace is written only for selected objects when the environment variable is
                // exactly "1". It includes the first 32 outline entries plus the full count.
                if (input.Selected && Environment.GetEnvironmentVariable("BRINELOR_GEOMETRY_TRACE") == "1")
                {
                    GpuRuntimeDiagnostics.Report("CAD_OUTLINE_TRACE|" + JsonSerializer.Serialize(
                        new { Projection = job.projection, Outline = data.Outline.Take(32).ToArray(), Count = data.Outline.Length },
                        new JsonSerializerOptions { IncludeFields = true }));
                }
                // A later input with the same ObjectId overwrites the earlier base transform.
                owner._visualBaseTransforms[input.ObjectId] = CreateYUpTransform(input);
                if (job.showHoles && (input.IsHoleGuide || input.IsLooseHole))
                {
                    // Hole objects that have a render entry are forced visible so their highlight
                    // has a node to sit on.
                    if (owner._renderEntries.TryGetValue(input.ObjectId, out RenderEntry entry))
                        entry.Node.Visibility = SceneNodeVisibility.Visible;
                    owner.AddSurface(data.Orange, data.OrangeSources,
                        owner.ThemeColor("Pp.Brush.Warning.Deep", owner.Number("Pp.Geometry.Hole.OrangeAlpha")), input.ObjectId);
                    owner.AddSurface(data.White, data.WhiteSources,
                        owner.ThemeColor("Pp.Brush.Neutral.Surface", owner.Number("Pp.Geometry.Hole.WhiteAlpha")), input.ObjectId);
                }
                if (job.showSelection && input.Selected)
                {
                    // The selection outline is drawn twice, first as the outer extent in the brand
                    // color, then as the inner extent in the surface color. The inner stroke is
                    // the one that passes true.
                    owner.AddLines(data.Outline, owner.ThemeColor("Pp.Brush.Brand.Primary", 1f),
                        owner.Number("Pp.Geometry.Selection.OuterExtent"), input.ObjectId, false);
                    owner.AddLines(data.Outline, owner.ThemeColor("Pp.Brush.Neutral.Surface", 1f),
                        owner.Number("Pp.Geometry.Selection.InnerExtent"), input.ObjectId, true);
                }
                if (job.showHoles && (input.IsHoleGuide || input.IsLooseHole))
                {
                    // Dash lengths scale with the border width; for example, DashOn 3 and
                    // BorderWidth 2 give dashes 6 units long.
                    owner.AddLines(
                        CadGeometryVisualBuilder.Dash(data.Outline, job.projection, job.dpiX, job.dpiY,
                            owner.Number("Pp.Geometry.Hole.DashOn") * owner.Number("Pp.Geometry.Hole.BorderWidth"),
                            owner.Number("Pp.Geometry.Hole.DashOff") * owner.Number("Pp.Geometry.Hole.BorderWidth")),
                        owner.ThemeColor("Pp.Brush.Warning.Deep", 1f),
                        owner.Number("Pp.Geometry.Hole.BorderWidth"), input.ObjectId, false);
                }
            }
            GpuRuntimeDiagnostics.Report(
                $"CAD_GEOMETRY_VISUALS|objects={geometry.Length}|holes={geometry.Count(g => job.showHoles && (g.Input.IsHoleGuide || g.Input.IsLooseHole))}|outlines={geometry.Count(g => job.showSelection && g.Input.Selected && g.Data.Outline.Length != 0)}|simple={job.showHoles}");
            // The scene view may be absent, in which case no re-render is requested.
            owner._sceneView?.RenderScene(true, true);
            // The snapshot is recorded only after a successful apply. Report clears it on failure.
            owner._visualSnapshot = job.snapshot;
        }
    }

    private sealed class GeometryVisualBuildFailure
    {
        public Exception error = null!;
        public GeometryVisualBuildJob job = null!;

        internal void Report()
        {
            // Uses the same currency check as Apply, but without the cancellation flag.
            if (!job.owner._disposed && ReferenceEquals(job.owner._visualCancellation, job.cancellation))
            {
                job.owner._visualSnapshot = null;
                job.owner.ClearGeometryVisuals();
                GpuRuntimeDiagnostics.Report("CAD_GEOMETRY_VISUAL_ERROR|" + error.GetType().Name);
            }
        }
    }

    #region Private mesh-preparation job channel

    private sealed class GeometryPreparationJob
    {
        public GpuModelWorkspacePreviewControl.GeometryRequest[] requests = null!;
        public CancellationTokenSource cancellation = null!;
        public Dictionary<GpuModelWorkspacePreviewControl.GeometryKey, GpuModelWorkspacePreviewControl.PreparedModelGeometry> reusable = null!;
        public GpuModelWorkspacePreviewControl owner = null!;

        /// <summary>
        /// Requests are processed one at a time. New entries are added into the passed-in reusable
        /// dictionary, and that same instance is returned.
        /// </summary>
        internal async System.Threading.Tasks.Task<Dictionary<GpuModelWorkspacePreviewControl.GeometryKey, GpuModelWorkspacePreviewControl.PreparedModelGeometry>> PrepareAsync()
        {
            var policy = new global::Brinelor.Desktop.Workspace.ModelLoadPolicy();
            foreach (var request in requests)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Keys already present are skipped, which also covers duplicate keys within
                // requests that Add would otherwise reject.
                if (reusable.ContainsKey(request.Key)) continue;
                var timer = global::System.Diagnostics.Stopwatch.StartNew();
                // ConfigureAwait(false) lets the remaining steps continue on the thread pool, and
                // none of them touch the UI.
                WorkspaceDisplayMesh display = await global::Brinelor.Desktop.Workspace.WorkspaceDisplayPolicy.GetAsync(
                    request.Mesh.Mesh, request.Key.Target, request.AdmittedTarget,
                    cancellation.Token).ConfigureAwait(false);
                if (display.TierFallbackReason is { } reason)
                {
                    GpuRuntimeDiagnostics.Report(
                        $"MODEL_DISPLAY_TIER_FALLBACK|reason={reason}|sourceTriangles={request.Mesh.Mesh.TriangleIndices.Length / 3}|target={request.Key.Target}|admitted={request.AdmittedTarget}|view=Gpu");
                }
                // Called before the GPU geometry is built, with an estimate taken from the display
                // mesh's triangle count.
                policy.EnsureAvailable(
                    global::Brinelor.Desktop.Workspace.ModelLoadPolicy.EstimateDisplayStagingBytes(display.Mesh.TriangleIndices.Length / 3),
                    0);
                GpuMeshGeometry geometry = GpuMeshGeometryBuilder.Build(
                    display.Mesh,
                    normalOffset: 0f,
                    cancellation.Token);
                // A derived display mesh maps every triangle to -1, meaning it has no source
                // triangle. A non-derived mesh uses an empty map.
                int[] sourceTriangles = display.IsDerived
                    ? Enumerable.Repeat(-1, geometry.TriangleIndices.Length / 3).ToArray()
                    : Array.Empty<int>();
                // Clipping applies only when the key has a positive section value, bounds, and a
                // cutoff from the policy.
                if (request.Key.Section > 0d && request.Key.Bounds is { } bounds
                    && WorkspaceSectionViewPolicy.Cutoff(bounds, request.Key.Section) is { } cutoff)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    CadMeshData mesh = display.Mesh;
                    Matrix4x4 transform = request.Key.Transform;
                    bool derived = display.IsDerived;
                    // The tolerance scales with the Z extent and has a floor. A span of 100 gives
                    // 1e-4, while a span of 0.5 gives 5e-7, which is raised to 1e-6.
                    double epsilon = Math.Max(1e-06, (bounds.MaxZ - bounds.MinZ) * 1e-06);
                    // Each height is the Z of the display-mesh vertex at the same index after the
                    // key's transform. Kept triangles report -1 for derived meshes, otherwise
                    // their own index, and that list becomes the source-triangle map.
                    var clipped = WorkspaceSectionViewPolicy.ClipBelow(
                        geometry.Vertices,
                        geometry.TriangleIndices,
                        vertex => Vector3.Transform(ToVector(mesh.Vertices[vertex].Position), transform).Z,
                        cutoff + epsilon,
                        triangle => derived ? -1 : triangle);
                    sourceTriangles = clipped.Item3;
                    geometry = geometry with { Vertices = clipped.Item1, TriangleIndices = clipped.Item2 };
                }
                reusable.Add(request.Key, new(geometry, sourceTriangles, display));
                GpuRuntimeDiagnostics.Report(
                    $"MODEL_CPU_GEOMETRY|triangles={geometry.TriangleIndices.Length / 3}|sourceTriangles={request.Mesh.Mesh.TriangleIndices.Length / 3}|milliseconds={timer.ElapsedMilliseconds}|background=True|lod={display.IsDerived}|fallback={display.TierFallbackReason}");
            }
            return reusable;
        }

        internal void ClearPending()
        {
            // Only the job that is still current clears the owner's pending state, so a newer
            // job's state is left intact.
            if (ReferenceEquals(owner._geometryPreparationCancellation, cancellation))
            {
                owner._geometryPreparationCancellation = null;
                owner._pendingGeometryKeys = null;
            }
        }
    }

    private sealed class GeometryPreparationCompletion
    {
        public Dictionary<GpuModelWorkspacePreviewControl.GeometryKey, GpuModelWorkspacePreviewControl.PreparedModelGeometry> prepared = null!;
        public GeometryPreparationJob job = null!;

        internal void Apply()
        {
            GpuModelWorkspacePreviewControl owner = job.owner;
            // Besides the staleness checks, results are also discarded while software rendering is
            // forced.
            if (job.cancellation.IsCancellationRequested || owner._disposed
                || DesktopRenderingPolicy.IsSoftwareRenderingForced
                || !ReferenceEquals(owner._geometryPreparationCancellation, job.cancellation)) return;
            owner._preparedGeometry = prepared;
            owner._failedPreparationMeshes = null;
            owner._pendingGeometryKeys = null;
            owner._preparedFramePending = true;
            owner._geometryPreparationCancellation = null;
            // Pending state is reset before the scene is synchronized with the prepared geometry,
            // but synchronization happens only if a snapshot exists.
            if (owner.Snapshot is { } current) owner.SynchronizeScene(current);
        }
    }

    private sealed class GeometryPreparationFailure
    {
        public Exception exception = null!;
        public GeometryPreparationJob job = null!;

        internal void Report()
        {
            // A failure is reported only for the current job and only when a snapshot exists to
            // report against.
            if (!job.owner._disposed && ReferenceEquals(job.owner._geometryPreparationCancellation, job.cancellation)
                && job.owner.Snapshot is { } current)
                job.owner.ReportGeometryPreparationFailure(current, exception);
        }
    }
    #endregion

    /// <summary>
    /// Shifts a point by subtracting left and top, converting it into coordinates relative to that
    /// origin.
    /// </summary>
    private sealed class ViewportOffset
    {
        public double left;
        public double top;

        internal Point Offset(Point p) => new Point(p.X - left, p.Y - top);
    }

    private sealed class BrepDiagnosticObjectFilter
    {
        public BrepSurfaceDiagnosticVisual data = null!;

        /// <summary>
        /// Matches visible objects whose Id equals the diagnostic's ObjectId.
        /// </summary>
        internal bool Matches(ModelWorkspaceObject o) => o.Id == data.ObjectId && o.IsVisible;
    }

    private sealed class HitTestOffset
    {
        public double left;
        public double top;

        internal Point Offset(Point point) => new Point(point.X - left, point.Y - top);
    }

    /// <summary>
    /// Bundles the query values into a helper so IsHit can be used as a single-argument predicate.
    /// </summary>
    private bool IsCloseAssemblyAnchorHit(AssemblyAnchorVisual anchor, Point point, double tolerance, SurfaceHit? hit) =>
        new AssemblyAnchorHitTest { owner = this, point = point, tolerance = tolerance, hit = hit }.IsHit(anchor);

    private sealed class AssemblyAnchorHitTest
    {
        public GpuModelWorkspacePreviewControl.SurfaceHit? hit;
        public GpuModelWorkspacePreviewControl owner = null!;
        public Point point;
        public double tolerance;

        /// <summary>
        /// An anchor counts as hit only if it belongs to the surface hit's object, projects within
        /// tolerance of the point, and is visible at that projection.
        /// </summary>
        internal bool IsHit(AssemblyAnchorVisual anchor) =>
            anchor.ObjectId == hit?.ObjectId
            && IsNear(owner.ProjectTopologyPoint(anchor.Position))
            && owner.IsAssemblyAnchorVisible(anchor, owner.ProjectTopologyPoint(anchor.Position));

        /// <summary>
        /// Compares squared distances to avoid a square root. With tolerance 5, an offset of (3, 4)
        /// gives 25 &lt;= 25, which counts as a hit.
        /// </summary>
        internal bool IsNear(Point p) =>
            (p.X - point.X) * (p.X - point.X) + (p.Y - point.Y) * (p.Y - point.Y) <= tolerance * tolerance;
    }
}
