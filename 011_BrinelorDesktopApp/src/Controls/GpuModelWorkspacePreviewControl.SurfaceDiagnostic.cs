/*
 * Produces review captures of chosen objects and a surface diagnostic overlay (curvature colours
 * or zebra stripes) for the GPU preview. CaptureReviewViewAsync first waits for the control to
 * show the requested snapshot. It then fits a camera to the visible allowed objects and applies a
 * section percent only for the duration of the capture. It returns the PNG, the captured ids and a
 * JSON camera summary. RequestSurfaceDiagnostic resolves theme colours and starts
 * PrepareSurfaceDiagnosticAsync, which builds vertex data on a worker thread and attaches the mesh
 * on the UI thread. _surfaceDiagnosticInput is the shared marker that lets stale work, and
 * ClearSurfaceDiagnostic, tell which request is current.
 */
using System.Numerics;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.SceneNodes;
using PriraFen.Modeling;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    public async Task<(byte[] Png,IReadOnlySet<Guid> AllowedObjectIds,string CameraJson)>CaptureReviewViewAsync(ModelWorkspaceSnapshot requested, string direction, bool section, IReadOnlySet<Guid> allowedObjectIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requested);
        ArgumentNullException.ThrowIfNull(allowedObjectIds);
        // Polls for up to 160 × 50 ms, about 8 s, for the control to bind this exact snapshot
        // instance; cancellation surfaces through Task.Delay.
        for (int attempt=0;attempt<160 && !ReferenceEquals(Snapshot,requested);attempt++) await Task.Delay(50,cancellationToken);
        if(!ReferenceEquals(Snapshot,requested))
        {
            var target=requested;
            var bound=Snapshot;
            // A different bound snapshot is accepted only if every allowed id exists in the
            // request and is visible in the bound snapshot with equal triangle count, bounds and
            // transform. An empty id set passes this check and then fails as scope unavailable.
            if (bound is null || !allowedObjectIds.All(id=>target.Objects.FirstOrDefault(o=>o.Id==id) is {} authorised && bound.Objects.FirstOrDefault(o=>o.Id==id) is {IsVisible:true} proof && proof.TriangleCount==authorised.TriangleCount && proof.Bounds==authorised.Bounds && proof.Transform==authorised.Transform)) throw new InvalidOperationException("RENDER_NOT_READY");
            // From here on the bound snapshot is used, since that is what the scene actually
            // renders.
            requested=bound;
        }
        var objects=requested.Objects.Where(x=>x.IsVisible && allowedObjectIds.Contains(x.Id)).ToArray();
        if(objects.Length==0) throw new InvalidOperationException("LOCAL_NATIVE_CAPTURE_SCOPE_UNAVAILABLE");
        // Union box of all captured objects: boxes spanning X −5..3 and 2..10 give MinX −5 and
        // MaxX 10.
        var bounds=new ModelBounds(objects.Min(o=>o.Bounds.MinX),objects.Min(o=>o.Bounds.MinY),objects.Min(o=>o.Bounds.MinZ),objects.Max(o=>o.Bounds.MaxX),objects.Max(o=>o.Bounds.MaxY),objects.Max(o=>o.Bounds.MaxZ));
        var fitted=BuildPlateVisual.GetGpuObjectCameraFit(bounds);
        if(fitted is null) throw new InvalidOperationException("LOCAL_NATIVE_CAPTURE_SCOPE_UNAVAILABLE");
        var fit=fitted.Value;
        // Only the top and bottom views pass an explicit up vector; the other axis views use the
        // helper's default.
        var viewUp=new Vector3(0,0,-1);
        // "iso" uses a fixed heading of −38 and attitude of −34; any unknown direction string
        // throws.
        var view=direction switch
        {
            "iso" => new PreviewViewDirection("iso",Vector3.Zero,-38f,-34f),
            "front" => PreviewViewCubeMath.CreateViewDirection(new Vector3(0,0,1)),
            "back" => PreviewViewCubeMath.CreateViewDirection(new Vector3(0,0,-1)),
            "left" => PreviewViewCubeMath.CreateViewDirection(new Vector3(-1,0,0)),
            "right" => PreviewViewCubeMath.CreateViewDirection(new Vector3(1,0,0)),
            "top" => PreviewViewCubeMath.CreateViewDirection(new Vector3(0,1,0),viewUp),
            "bottom" => PreviewViewCubeMath.CreateViewDirection(new Vector3(0,-1,0),viewUp),
            _=>throw new InvalidOperationException("LOCAL_NATIVE_CAPTURE_VIEW_INVALID")
        };
        var section01=section?ReviewSectionPercent:0d;
        var camera=new TorviNia.Core.Models.CadAssemblyView(Guid.NewGuid(),"ai-review-"+direction,view.Heading,view.Attitude,fit.Distance,new TorviNia.Core.Models.CadVector3(fit.Target.X,fit.Target.Y,fit.Target.Z),section01);
        var previousSection=SectionViewPercent;
        // The tolerance comparison skips changing the section, and skips the wait that follows,
        // when the value is effectively unchanged.
        var sectionChanged=Math.Abs(previousSection-section01)>1e-9;
        if(sectionChanged)
        {
            SectionViewPercent=section01;
            // Waits up to 400 × 50 ms, about 20 s, for geometry preparation to finish and the
            // synchronized snapshot to match. If time runs out it continues anyway and leaves the
            // failure to the capture.
            for(int a=0;a<400 && (HasPendingGeometryPreparation || !ReferenceEquals(_synchronizedSnapshot,requested));a++) await Task.Delay(50,cancellationToken);
        }
        try
        {
            byte[] png;
            try { png=await CaptureFramePngAsync(requested,allowedObjectIds,true,camera,cancellationToken); }
            catch(InvalidOperationException ex) { throw new InvalidOperationException(ex.Message+$" [gpuReady={_gpuReady} initialized={_sceneView?.SceneView.IsInitialized ?? false} "+$"snapshotMatch={ReferenceEquals(Snapshot,requested)} preparing={_geometryPreparationCancellation is not null} "+$"synchronizedMatch={ReferenceEquals(_synchronizedSnapshot,requested)} section={SectionViewPercent}]",ex); }
            var json=System.Text.Json.JsonSerializer.Serialize(new{direction,section=section?"horizontal-50%":"none",heading=Math.Round(view.Heading,2),attitude=Math.Round(view.Attitude,2),distanceMillimetres=Math.Round(fit.Distance,2),scope="authorized-objects-bounding-box"});
            // The returned ids are only the visible allowed objects actually captured, so the set
            // can be smaller than allowedObjectIds.
            return (png,objects.Select(o=>o.Id).ToHashSet(),json);
        }
        finally
        {
            // Restores the caller's section even when capture throws or is cancelled.
            if(sectionChanged) SectionViewPercent=previousSection;
        }
    }
    public BrepSurfaceDiagnosticVisual? BrepSurfaceDiagnostic
    {
        get => GetValue(BrepSurfaceDiagnosticProperty);
        set => SetValue(BrepSurfaceDiagnosticProperty,value);
    }

    /// <summary>
    /// Applies the current BrepSurfaceDiagnostic value: it clears the overlay when it cannot be
    /// shown, ignores a repeat of the same input, and otherwise starts a new background build.
    /// </summary>
    private void RequestSurfaceDiagnostic()
    {
        var data=BrepSurfaceDiagnostic;
        // Interaction-preview snapshots, a missing GPU or root, and a target object that is absent
        // or hidden all clear the overlay and force a re-render.
        if(_disposed || !_gpuReady || _objectRoot is null || Snapshot is not {IsInteractionPreview:false} snapshot || data is null || !snapshot.Objects.Any(o=>o.Id==data.ObjectId && o.IsVisible))
        {
            ClearSurfaceDiagnostic();
            if(!_disposed && _gpuReady) _sceneView?.RenderScene(true,true);
            return;
        }
        // The test uses reference equality, so a new but equal-valued input instance still
        // triggers a rebuild.
        if(ReferenceEquals(data,_surfaceDiagnosticInput)) return;
        ClearSurfaceDiagnostic();
        // If any of the five brushes is missing or not solid, the method returns with the input
        // left null, so the next request tries again.
        if(!this.TryFindResource("Pp.Brush.Brand.Primary",ActualThemeVariant,out var lowResource) || lowResource is not ISolidColorBrush low || !this.TryFindResource("Pp.Brush.Warning.Base",ActualThemeVariant,out var highResource) || highResource is not ISolidColorBrush high || !this.TryFindResource("Pp.Brush.Neutral.DisabledContent",ActualThemeVariant,out var missingResource) || missingResource is not ISolidColorBrush missing || !this.TryFindResource("Pp.Brush.Text.Primary",ActualThemeVariant,out var darkResource) || darkResource is not ISolidColorBrush dark || !this.TryFindResource("Pp.Brush.Neutral.Surface",ActualThemeVariant,out var lightResource) || lightResource is not ISolidColorBrush light) return;
        // The input is stored before launching so the background task's currency check can match
        // it.
        _surfaceDiagnosticInput=data;
        var cancellation=new CancellationTokenSource();
        _surfaceDiagnosticCancellation=cancellation;
        _ = PrepareSurfaceDiagnosticAsync(data,low.Color,high.Color,missing.Color,dark.Color,light.Color,cancellation);
    }
    private async Task PrepareSurfaceDiagnosticAsync(BrepSurfaceDiagnosticVisual data,Avalonia.Media.Color low,Avalonia.Media.Color high,Avalonia.Media.Color missing,Avalonia.Media.Color dark,Avalonia.Media.Color light,CancellationTokenSource cancellation)
    {
        var token=cancellation.Token;
        try
        {
            var prepared=await Task.Run(() =>
            {
                // Normals use the inverse transpose so they stay perpendicular under non-uniform
                // scale; a singular transform fails the build.
                if(!Matrix4x4.Invert(data.Transform,out var inverse)) throw new InvalidDataException("SURFACE_DIAGNOSTIC_TRANSFORM");
                var normalMatrix=Matrix4x4.Transpose(inverse);
                var sourceVertices=data.Report.Vertices;
                // Zebra shading needs a normal on every vertex, while curvature mode tolerates
                // missing normals.
                if(data.Zebra && sourceVertices.Any(v=>v.Normal is null)) throw new InvalidDataException("SURFACE_ZEBRA_NORMAL_MISSING");
                var curvatures=sourceVertices.Select(BrepCurvatureMagnitude).ToArray();
                var finite=curvatures.Where(v=>v.HasValue).Select(v=>v!.Value).ToArray();
                // Min and max come only from vertices with a curvature value; with none, both are
                // 0 and every normalized value becomes 0.
                var minimum=finite.DefaultIfEmpty(0d).Min();
                var maximum=finite.DefaultIfEmpty(0d).Max();
                var vertices=new PositionNormalTextureVertex[sourceVertices.Count];
                var colors=new Telrabex.SharpEngine.Common.Color4[sourceVertices.Count];
                for(int i=0;i<sourceVertices.Count;i++)
                {
                    token.ThrowIfCancellationRequested();
                    var source=sourceVertices[i];
                    var cadPosition=Vector3.Transform(new Vector3((float)source.Position.X,(float)source.Position.Y,(float)source.Position.Z),data.Transform);
                    var normal=source.Normal is {} sourceNormal ? Vector3.TransformNormal(new Vector3((float)sourceNormal.X,(float)sourceNormal.Y,(float)sourceNormal.Z),normalMatrix) : Vector3.Zero;
                    if(normal.LengthSquared()>0f) normal=Vector3.Normalize(normal);
                    // Each vertex is pushed 0.05 along its normal before conversion to Y-up,
                    // lifting the overlay off the model surface; a zero normal gives no offset.
                    vertices[i]=new PositionNormalTextureVertex(TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(cadPosition+normal*0.05f),TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(normal),Vector2.Zero);
                    // Vertices without curvature get the missing colour, and the rest are coloured
                    // by lerping low toward high by the normalized curvature.
                    colors[i]=curvatures[i] is {} curvature?Lerp(low,high,NormalizeDiagnosticCurvature(curvature,minimum,maximum)):Lerp(missing,missing,0f);
                }
                // The stripe environment is also built here, off the UI thread, honouring the same
                // token.
                return (vertices,colors,data.Report.Indices.ToArray(),data.Zebra?SurfaceZebraEnvironment.Create(dark,light,token):null);
            },token);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Discards the result if it was cancelled, disposed or superseded by a newer
                // input, or if the scene root is gone.
                if(token.IsCancellationRequested || _disposed || !ReferenceEquals(data,_surfaceDiagnosticInput) || _objectRoot is null) return;
                _surfaceDiagnosticMesh=new Telrabex.SharpEngine.Meshes.StandardMesh(prepared.vertices,prepared.Item3,"Source face curvature diagnostic");
                var environment=prepared.Item4;
                if(environment is not null)
                {
                    var device=_sceneView?.GpuDevice ?? throw new InvalidOperationException("SURFACE_ZEBRA_GPU_MISSING");
                    _surfaceDiagnosticEnvironment=Telrabex.SharpEngine.Utilities.CubeMapLoader.LoadCubeMap(CubeFace(0,environment),CubeFace(1,environment),CubeFace(2,environment),CubeFace(3,environment),CubeFace(4,environment),CubeFace(5,environment),device,"Surface diagnostic stripes");
                    // Diffuse is black and specular white, leaving the reflection cube map set on
                    // the next line as the visible stripe pattern.
                    var zebra=new Telrabex.SharpEngine.Materials.PhysicallyBasedMaterial(new Telrabex.SharpEngine.Common.Color4(1,1,1,1),1f,0f,"Source surface zebra"){DiffuseFactor=new Telrabex.SharpEngine.Common.Color4(0f,0f,0f,1f),SpecularFactor=new Telrabex.SharpEngine.Common.Color4(1f,1f,1f,1f)};
                    zebra.SetTextureMap(Telrabex.SharpEngine.Common.TextureMapTypes.Reflection,_surfaceDiagnosticEnvironment,Telrabex.SharpEngine.Common.CommonSamplerTypes.Clamp);
                    _surfaceDiagnosticMaterial=zebra;
                }
                else _surfaceDiagnosticMaterial=new Telrabex.SharpEngine.Materials.VertexColorMaterial(prepared.Item2,"Source curvature colors"){IsSolidColor=true,IsTwoSided=true};
                // Hit testing is off so picking passes through the overlay to the model.
                _surfaceDiagnosticNode=new MeshModelNode(_surfaceDiagnosticMesh,_surfaceDiagnosticMaterial,"Source curvature map"){IsHitTestVisible=false};
                // Zebra back faces reuse the same material; the vertex-colour material is already
                // two-sided.
                if(data.Zebra) _surfaceDiagnosticNode.BackMaterial=_surfaceDiagnosticMaterial;
                _objectRoot.Add(_surfaceDiagnosticNode);
                // The triangle count is the index count divided by 3, so 300 indices report 100
                // triangles.
                GpuRuntimeDiagnostics.Report("BREP_SURFACE_DIAGNOSTIC_READY|source="+data.Report.SourceFingerprint+"|vertices="+prepared.Item1.Length+"|triangles="+(prepared.Item3.Length/3)+"|mode="+(data.Zebra?"zebra":"curvature"));
                _sceneView?.RenderScene(true,true);
            });
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested)
        {
        }
        catch(Exception error)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The overlay is cleared only if this input is still current, so a failure does
                // not tear down a newer request.
                if(ReferenceEquals(data,_surfaceDiagnosticInput)) ClearSurfaceDiagnostic();
                GpuRuntimeDiagnostics.Report("BREP_SURFACE_DIAGNOSTIC_ERROR|"+error.GetType().Name);
            });
        }
        finally
        {
            // A newer request may have replaced the field, so it is nulled only when it still
            // holds this source; the source itself is always disposed here.
            if(ReferenceEquals(_surfaceDiagnosticCancellation,cancellation)) _surfaceDiagnosticCancellation=null;
            cancellation.Dispose();
        }
    }
    /// <summary>
    /// Maps a curvature value into 0..1 across the observed range: min 2, max 6 and value 3 give
    /// span 4 and result 0.25.
    /// </summary>
    internal static float NormalizeDiagnosticCurvature(double value,double minimum,double maximum)
    {
        var span=maximum-minimum;
        var scale=Math.Max(Math.Abs(minimum),Math.Abs(maximum));
        // A span that is tiny relative to the magnitudes, or NaN, fails this comparison, so the
        // colour falls back to the low end.
        if(!(span>1.4210854715202004e-14*scale)) return 0f;
        return (float)Math.Clamp((value-minimum)/span,0d,1d);
    }

    private void ClearSurfaceDiagnostic()
    {
        // Cancelling first makes an in-flight build drop its result; nulling the input then also
        // fails its reference check.
        _surfaceDiagnosticCancellation?.Cancel();
        _surfaceDiagnosticCancellation=null;
        _surfaceDiagnosticInput=null;
        if(_surfaceDiagnosticNode is {} node)
        {
            // The node is detached from the scene before it is disposed, and the mesh, material
            // and cube map are released after it.
            _objectRoot?.Remove(node);
            node.Dispose();
        }
        _surfaceDiagnosticNode=null;
        _surfaceDiagnosticMesh?.Dispose();
        _surfaceDiagnosticMesh=null;
        _surfaceDiagnosticMaterial?.Dispose();
        _surfaceDiagnosticMaterial=null;
        _surfaceDiagnosticEnvironment?.Dispose();
        _surfaceDiagnosticEnvironment=null;
    }

    /// <summary>
    /// As with the properties above, the value is stored in the Avalonia styled property, so it can
    /// be set by bindings and styles.
    /// </summary>
    public IReadOnlyList<AssemblyAnchorVisual>? AssemblyAnchorVisuals
    {
        get => GetValue(AssemblyAnchorVisualsProperty);
        set => SetValue(AssemblyAnchorVisualsProperty, value);
    }

    public event EventHandler<AssemblyAnchorPickedEventArgs>? AssemblyAnchorPicked;

    public bool IsTopologyPicking
    {
        get => GetValue(IsTopologyPickingProperty);
        set => SetValue(IsTopologyPickingProperty, value);
    }

    public IReadOnlyList<CadTopologySelectionVisual>? TopologyVisuals
    {
        get => GetValue(TopologyVisualsProperty);
        set => SetValue(TopologyVisualsProperty, value);
    }

    public event EventHandler<CadTopologySelectionEventArgs>? TopologySelected;
}
