/*
 * Builds the GPU preview's per-object visuals and manages geometry preparation and display
 * quality. AddSurface and AddLines create flat-shaded triangle meshes and screen-space outline
 * lines, and register each node in shared lookups keyed by object id so transform sync can find it
 * later. EnsurePreparedGeometry gives each mesh a triangle target, reuses cached prepared geometry
 * when every key is present, and otherwise cancels any running job and starts an asynchronous one.
 * The render callback feeds frame timings to the quality policy, resynchronizes the scene when the
 * tier changes, and raises FrameRendered with the displayed triangle count.
 */
using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

using Avalonia.Controls;
using Avalonia.Threading;

using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

using TorviNia.Core.Models;

using TelrabexColor4 = Telrabex.SharpEngine.Common.Color4;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// positions is a flat triangle list in which each consecutive three entries form one triangle,
    /// so its length is expected to be a multiple of three; vertices are not shared, and each
    /// triangle's face normal is copied to its three corners for flat shading.
    /// </summary>
    private void AddSurface(Vector3[] positions,int[] sourceTriangles,TelrabexColor4 color,Guid objectId)
    {
        if(positions.Length==0)return;
        var vertices=new PositionNormalTextureVertex[positions.Length];
        for(int index=0;index<positions.Length;index+=3)
        {
            var normal=Vector3.Cross(positions[index+1]-positions[index],positions[index+2]-positions[index]);
            // A degenerate triangle, with squared cross-product length at or below 1e-12, gets
            // UnitY instead of the NaN that normalizing a zero vector would give.
            var unit=normal.LengthSquared()>1e-12f?Vector3.Normalize(normal):Vector3.UnitY;
            for(int offset=0;offset<3;offset++)vertices[index+offset]=new PositionNormalTextureVertex(positions[index+offset],unit,System.Numerics.Vector2.Zero);
        }
        // Because no vertex is shared, the index buffer is simply 0..n-1.
        var mesh=new StandardMesh(vertices,[..Enumerable.Range(0,positions.Length)],"CAD hole stripe");
        var material=CreateMaterial(color,"CAD hole stripe");
        // One-sided, so back faces of the stripe are culled.
        material.IsTwoSided=false;
        var node=new MeshModelNode(mesh,material,"CAD hole stripe");
        _visualResources.Add(mesh);
        _visualResources.Add(material);
        _visualNodes.Add(node);
        _objectRoot.Add(node);
        _nodeObjectIds[node]=objectId;
        // sourceTriangles is stored per node so a drawn triangle can be mapped back to the source
        // mesh triangle it came from.
        _visualTriangleSources[node]=sourceTriangles;
        _visualOwners[node]=objectId;
    }

    private void AddLines(Vector3[] positions,TelrabexColor4 color,float width,Guid objectId,bool innerStroke=false)
    {
        if(positions.Length==0)return;
        // The line layer is created once on first use and placed after the transparent layer, so
        // silhouettes are drawn after transparent surfaces; this throws if the scene has no
        // transparent layer yet.
        if(_visualLineLayer==null)
        {
            _visualLineLayer=new RenderingLayer("CAD geometry silhouettes",false,false,null);
            _sceneView.Scene.AddRenderingLayerAfter(_visualLineLayer,_sceneView.Scene.TransparentRenderingLayer??throw new InvalidOperationException("GPU 透明渲染层尚未就绪。"));
        }
        float depthBias=CadGeometryVisualBuilder.GroundDepthBias(
            positions,
            _visualProjection,
            _sceneView.SceneView.DpiScaleX,
            _sceneView.SceneView.DpiScaleY,
            Number("Pp.Geometry.Selection.OuterExtent"));
        // An inner stroke gets a slightly different bias so it does not resolve to the same depth
        // as an outer stroke drawn along the same positions.
        if(innerStroke)depthBias+=1e-05f;
        var material=new LineMaterial(color,width,"CAD silhouette"){DepthBias=depthBias};
        // One line effect is created lazily and shared by every silhouette node.
        _visualLineEffect??=new DepthReadLineEffect(_sceneView.Scene);
        var line=new ScreenSpaceLineNode(
            _sceneView.SceneView,
            positions,
            false,
            material,
            "CAD silhouette",
            _visualLineEffect)
        {IsHitTestVisible=false,CustomRenderingLayer=_visualLineLayer};
        _visualResources.Add(material);
        _visualNodes.Add(line);
        _objectRoot.Add(line);
        _visualOwners[line]=objectId;
    }

    /// <summary>
    /// For each mesh with a stored base transform, visuals are moved by applying the inverse of
    /// that base transform and then the current Y-up transform, so they follow the object without
    /// being rebuilt; meshes with no base or a non-invertible base are skipped.
    /// </summary>
    private void SynchronizeGeometryVisualTransforms(ModelWorkspaceSnapshot snapshot)
    {
        foreach(var mesh in snapshot.RenderMeshes)
        {
            if(!_visualBaseTransforms.TryGetValue(mesh.ObjectId,out var baseTransform)||!Matrix4x4.Invert(baseTransform,out var inverse))continue;
            var localTransform=inverse*CreateYUpTransform(mesh);
            foreach(var item in _visualOwners.Where(pair=>pair.Value==mesh.ObjectId))item.Key.Transform=new MatrixTransform(localTransform);
        }
    }

    /// <summary>
    /// Counts as interacting during camera moves, drags or pending drags, and for 500 ms after the
    /// last wheel event.
    /// </summary>
    private bool IsQualityInteractionActive=>_cameraInteraction.IsActive||_isDragging||_isObjectDragPending||
        _qualityClock.Elapsed-_lastQualityWheel<TimeSpan.FromMilliseconds(500);

    private void EvaluateQualityRecovery(object? sender,EventArgs args)
    {
        // No recovery while disposed, not ready, hidden, without a snapshot, or while geometry
        // preparation is running.
        if(_disposed||!_gpuReady||!IsVisible||Snapshot is not {} snapshot||_geometryPreparationCancellation!=null)return;
        if(!_displayQuality.EvaluateIdle(
            ResourceBudget.Shared.IsUnderPressure,
            IsQualityInteractionActive,
            _qualityClock.Elapsed))return;
        GpuRuntimeDiagnostics.Report("MODEL_QUALITY_CHANGED|tier=Normal|reason=IdleTrial");
        SynchronizeScene(snapshot);
    }

    /// <summary>
    /// True only while a preparation token exists and has not been cancelled.
    /// </summary>
    internal bool HasPendingGeometryPreparation=>_geometryPreparationCancellation is { IsCancellationRequested:false };

    public event EventHandler<WorkspaceFrameEventArgs>? FrameRendered;

    private void OnWorkspaceSceneRendered(object? sender,EventArgs args)
    {
        // A lost device is handled before anything else, and the rest of the frame work is
        // skipped.
        if(_deviceLost||(_sceneView?.GpuDevice?.IsLost??false))
        {
            HandleGpuDeviceLost();
            return;
        }
        InvalidateDimensions();
        if(_sceneView!=null)
        {
            PreviewRenderTiming.RecordStatistics("model",_sceneView.SceneView);
            // Read and clear, so only the first frame after prepared geometry is reported as
            // prepared.
            bool preparedFrame=_preparedFramePending;
            _preparedFramePending=false;
            var statistics=_sceneView.SceneView.Statistics;
            // Timings are observed only when no preparation is in flight; on a tier change the
            // resync is posted to the UI thread instead of running inside the render callback, and
            // the posted action checks disposal again.
            if(statistics!=null&&_geometryPreparationCancellation==null&&_displayQuality.Observe(
                statistics.TotalRenderTimeMs,
                ResourceBudget.Shared.IsUnderPressure,
                _qualityClock.Elapsed,
                IsQualityInteractionActive,
                preparedFrame))
            {
                GpuRuntimeDiagnostics.Report($"MODEL_QUALITY_CHANGED|tier={_displayQuality.Tier}|renderMs={statistics.TotalRenderTimeMs}|memoryPressure={ResourceBudget.Shared.IsUnderPressure}");
                Dispatcher.UIThread.Post(()=>
                {
                    if(!_disposed&&Snapshot is {} current)SynchronizeScene(current);
                });
            }
        }
        if(_gpuReady&&_synchronizedSnapshot is {} snapshot)
        {
            // The confirmed triangle count is reported only when it changes.
            if(_geometryPreparationCancellation==null&&_confirmedDisplayTriangles!=_synchronizedDisplayTriangles)
            {
                _confirmedDisplayTriangles=_synchronizedDisplayTriangles;
                GpuRuntimeDiagnostics.Report($"MODEL_DISPLAY_CONFIRMED|triangles={_confirmedDisplayTriangles}|tier={_displayQuality.Tier}|objects={snapshot.Objects.Count}|meshes={snapshot.RenderMeshes.Count}");
            }
            FrameRendered?.Invoke(this,new WorkspaceFrameEventArgs(snapshot){DisplayTriangles=_synchronizedDisplayTriangles});
        }
    }

    /// <summary>
    /// With no section the transform is identity and bounds are null, so the key ignores placement;
    /// meshes with no allocated target fall back to FeatureEdgeTriangleBudget.
    /// </summary>
    private GeometryKey GetGeometryKey(WorkspaceRenderMesh mesh,ModelBounds? bounds,double section)
    {
        section=WorkspaceSectionViewPolicy.NormalizePercent(section);
        var meshData=mesh.Mesh;
        var transform=section>0d?CreateCadTransform(mesh):Matrix4x4.Identity;
        ModelBounds? sectionBounds=section>0d?bounds:null;
        return new GeometryKey(meshData,transform,sectionBounds,section,_displayTargets.GetValueOrDefault(mesh.ObjectId,FeatureEdgeTriangleBudget));
    }

    private bool EnsurePreparedGeometry(ModelWorkspaceSnapshot snapshot)
    {
        // In the Reduced tier the display targets come from a budget of 100000, while the admitted
        // counts are still allocated from the full budget.
        bool reduced=_displayQuality.Tier==DisplayQualityTier.Reduced;
        int[] targets=WorkspaceDisplayPolicy.AllocateScene(snapshot.RenderMeshes,reduced?100000:FeatureEdgeTriangleBudget);
        int[] admitted=reduced?WorkspaceDisplayPolicy.AllocateScene(snapshot.RenderMeshes,FeatureEdgeTriangleBudget):targets;
        _displayTargets=snapshot.RenderMeshes
            .Select((mesh,index)=>(Id:mesh.ObjectId,Target:targets[index]))
            .ToDictionary(item=>item.Id,item=>item.Target);
        var requests=snapshot.RenderMeshes.Select((mesh,index)=>
        {
            var bounds=snapshot.Objects.FirstOrDefault(item=>item.Id==mesh.ObjectId)?.Bounds;
            return new GeometryRequest(mesh,GetGeometryKey(mesh,bounds,SectionViewPercent),admitted[index]);
        }).ToArray();
        // Distinct keys let meshes with identical inputs share one prepared result.
        var keys=requests.Select(request=>request.Key).Distinct().ToArray();
        // When everything is cached, stale entries are pruned and the scene can be synchronized
        // immediately.
        if(keys.All(_preparedGeometry.ContainsKey))
        {
            if(_preparedGeometry.Count!=keys.Length)
                _preparedGeometry=_preparedGeometry.Where(pair=>keys.Contains(pair.Key)).ToDictionary();
            return true;
        }
        // If the same key set is already being prepared, the job is not restarted.
        if(_pendingGeometryKeys!=null&&_pendingGeometryKeys.SequenceEqual(keys))return false;
        _geometryPreparationCancellation?.Cancel();
        var cancellation=new CancellationTokenSource();
        _geometryPreparationCancellation=cancellation;
        _pendingGeometryKeys=keys;
        var reusable=_preparedGeometry.Where(pair=>keys.Contains(pair.Key)).ToDictionary();
        // Started without awaiting; cached entries still in use are handed over so that only
        // missing keys need work.
        _=PrepareGeometryAsync(requests,reusable,cancellation);
        return false;
    }

    internal void ReportGeometryPreparationFailure(ModelWorkspaceSnapshot snapshot,Exception exception)
    {
        // The failed meshes are recorded first, so recovery can tell whether the source geometry
        // has changed.
        _failedPreparationMeshes=snapshot.RenderMeshes.Select(mesh=>mesh.Mesh).ToArray();
        DisableGpuPreview("MODEL_PREPARATION_FAILED|"+exception.GetType().Name+"|"+exception.Message);
    }

    internal bool RecoverGeometryPreparationFor(ModelWorkspaceSnapshot snapshot)
    {
        // Nothing is done if there was no failure or the meshes are the same ones that failed;
        // otherwise the failure and pending state are cleared and GPU initialization is retried
        // with a fresh budget.
        if(_failedPreparationMeshes==null||_failedPreparationMeshes.SequenceEqual(snapshot.RenderMeshes.Select(mesh=>mesh.Mesh)))return false;
        _failedPreparationMeshes=null;
        _pendingGeometryKeys=null;
        ResetGpuInitializationRetryBudget();
        EnsureGpuInitialization();
        GpuRuntimeDiagnostics.Report("MODEL_GPU_RECOVERY_REQUESTED|reason=SourceGeometryChanged");
        return true;
    }
}
