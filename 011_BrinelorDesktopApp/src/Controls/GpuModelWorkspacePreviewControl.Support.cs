// Added: small members of the GPU preview that its code calls but no file defines, written from the
// callers and the sibling code (the geometry-preparation job classes in .GeometryBuildJobs.cs, the G-code
// preview's frame request, the dimension layer and rotation badge fields, SharpEngine's
// EdgeLinesFactory for the feature edges).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private void InvalidateDimensions() => _dimensionLayer.InvalidateVisual();

    // The dimension layer's projection: no point while the GPU view is not ready or the point does
    // not project to finite coordinates.
    private Point? ProjectCadPoint(Vector3 point)
    {
        if (!_gpuReady || _sceneView?.SceneView.IsInitialized != true)
            return null;
        var projected = ProjectTopologyPoint(point);
        return double.IsFinite(projected.X) && double.IsFinite(projected.Y) ? projected : null;
    }

    private void HideRotationAngleBadge() => _rotationAngleBadge.IsVisible = false;

    private double GetCurrentCameraZoom() => _camera is null
        ? 1d
        : ViewportCameraInteractionController.CalculateZoomFromCameraDistance(_cameraFitDistance, _camera.Distance);

    private void RemoveFeatureEdges(Guid objectId)
    {
        if (!_featureEdges.Remove(objectId, out var entry))
            return;
        entry.Pending.Cancel();
        entry.Node.Parent?.Remove(entry.Node);
        entry.Node.Dispose();
        entry.Material.Dispose();
        entry.Mesh.Dispose();
    }

    // Camera frames are coalesced to one per animation frame; the pointer timestamp marks the frame
    // for the input-to-frame timing.
    private void RequestCameraFrame(ulong inputTimestamp)
    {
        if (!_gpuReady || TopLevel.GetTopLevel(this) is not { } root)
            return;
        _cameraFrameScheduler ??= new(callback => root.RequestAnimationFrame(_ => callback()));
        _cameraFrameScheduler.Request(() =>
        {
            if (!_gpuReady)
                return;
            if (inputTimestamp != 0)
                _frameMarker?.SetInput(inputTimestamp);
            _sceneView.RenderScene();
        });
    }

    // Runs one geometry-preparation job off the UI thread and applies or reports its result there.
    private async Task PrepareGeometryAsync(
        GeometryRequest[] requests,
        Dictionary<GeometryKey, PreparedModelGeometry> reusable,
        CancellationTokenSource cancellation)
    {
        var job = new GeometryPreparationJob { requests = requests, reusable = reusable, cancellation = cancellation, owner = this };
        try
        {
            var prepared = await Task.Run(job.PrepareAsync, cancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(new GeometryPreparationCompletion { prepared = prepared, job = job }.Apply);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(new GeometryPreparationFailure { exception = exception, job = job }.Report);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(job.ClearPending);
        }
    }

    /// <summary>
    /// Feature edges (adjacent faces meeting at 35 degrees or more) of each rendered object while
    /// FeatureEdges is on and the object has at most FeatureEdgeTriangleBudget source triangles. The
    /// edge indices are found off the UI thread (the entry's Pending token cancels that work); the
    /// line is drawn in the object's colour darkened by FeatureEdgeDarkening and follows the
    /// object's node transform.
    /// </summary>
    private void SynchronizeFeatureEdges(ModelWorkspaceSnapshot snapshot)
    {
        foreach (var objectId in _featureEdges.Keys.ToArray())
        {
            if (!FeatureEdges || !_renderEntries.TryGetValue(objectId, out var current) ||
                !ReferenceEquals(_featureEdges[objectId].Mesh, current.Mesh))
                RemoveFeatureEdges(objectId);
        }
        if (!FeatureEdges || _sceneView is null)
            return;
        foreach (var (objectId, entry) in _renderEntries)
        {
            if (_featureEdges.ContainsKey(objectId) || entry.SourceMesh.TriangleIndices.Length / 3 > FeatureEdgeTriangleBudget ||
                entry.Mesh.Vertices is not { } vertices || entry.Mesh.TriangleIndices is not { } triangleIndices)
                continue;
            var diffuse = entry.Node.Material is StandardMaterial standard ? standard.DiffuseColor : new Color3(0.88f, 0.57f, 0.25f);
            var material = new LineMaterial(
                new Color4(diffuse.Red * FeatureEdgeDarkening, diffuse.Green * FeatureEdgeDarkening, diffuse.Blue * FeatureEdgeDarkening, 1f),
                FeatureEdgeThickness,
                "Feature edges") { DepthBias = FeatureEdgeDepthBias };
            _visualLineEffect ??= new DepthReadLineEffect(_sceneView.Scene);
            var node = new ScreenSpaceLineNode(_sceneView.SceneView, [], false, material, "Feature edges", _visualLineEffect)
            {
                IsHitTestVisible = false,
                Transform = entry.Node.Transform,
            };
            var pending = new CancellationTokenSource();
            _featureEdges[objectId] = new FeatureEdgeEntry(entry.Mesh, node, material, pending);
            _ = BuildFeatureEdgesAsync(objectId, vertices.Select(vertex => vertex.Position).ToArray(), triangleIndices, pending);
        }
    }

    private async Task BuildFeatureEdgesAsync(Guid objectId, Vector3[] positions, int[] triangleIndices, CancellationTokenSource pending)
    {
        try
        {
            var indices = await Task.Run(
                () => new EdgeLinesFactory().CreateEdgeLineIndices(positions, triangleIndices, FeatureEdgeAngleDegrees),
                pending.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (pending.IsCancellationRequested || _disposed || _sceneView is null ||
                    !_featureEdges.TryGetValue(objectId, out var edge) || !ReferenceEquals(edge.Pending, pending))
                    return;
                var replacement = new ScreenSpaceLineNode(_sceneView.SceneView, indices.Select(index => positions[index]).ToArray(),
                    false, edge.Material, "Feature edges", _visualLineEffect)
                {
                    IsHitTestVisible = false,
                    Transform = edge.Node.Transform,
                };
                edge.Node.Dispose();
                _featureEdges[objectId] = edge with { Node = replacement };
                _objectRoot.Add(replacement);
                _sceneView.RenderScene();
            });
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            GpuRuntimeDiagnostics.Report("MODEL_FEATURE_EDGES_FAILED|" + exception.GetType().Name);
        }
    }

    private void SynchronizeFeatureEdgeTransforms()
    {
        foreach (var (objectId, edge) in _featureEdges)
        {
            if (_renderEntries.TryGetValue(objectId, out var entry))
                edge.Node.Transform = entry.Node.Transform;
        }
    }
}
