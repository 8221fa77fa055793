/*
 * Gathers small engine types that support pointer hit testing, GPU work tracking and instanced
 * text. HitTestContext starts from the scene's default HitTestOptions, collects candidate nodes
 * with their camera distance, and HitTestResult compares hits by node identity. FenceTracker polls
 * a Vulkan fence until it signals, and two work items hold the data, target and completion
 * callback of a buffer upload and an image transfer. InstancedText keeps one text's placement and
 * color and calls back into its owning InstancedTextNode to lay out and recolor it.
 * GlyphInstanceBatch holds the instances of one glyph and builds the GPU vertex buffers that draw
 * them.
 */
using System;
using System.Collections.Generic;
namespace Telrabex.SharpEngine.Common {
/// <summary>
/// Pointer event arguments that also carry the ray hit found under the pointer.
/// </summary>
public class EventSourceHitEventArgs : EventSourceEventArgs {
private RayHitTestResult m_rayHitResult;
public RayHitTestResult RayHitResult {
get
{
return m_rayHitResult;
}
private set
{
m_rayHitResult=value;
}
}
public EventSourceHitEventArgs(Telrabex.SharpEngine.Utilities.InputEventsSource eventSource, RayHitTestResult rayHitResult, System.Numerics.Vector2 pointerPosition, PointerButtons pressedButtons):base(eventSource, pointerPosition, pressedButtons)
{
RayHitResult=rayHitResult;
}
/// <summary>
/// Refills an existing instance with a new hit and pointer state, so one object can be reused
/// across events instead of allocating a new one for each.
/// </summary>
internal void UpdateHitResult(Telrabex.SharpEngine.Utilities.InputEventsSource eventSource, RayHitTestResult rayHitResult, System.Numerics.Vector2 pointerPosition, PointerButtons pressedButtons)
{
RayHitResult=rayHitResult;
UpdateEventSource(eventSource, pointerPosition, pressedButtons);
}
}
}
/// <summary>
/// Tracks whether the GPU has finished work guarded by one fence, caching the answer once it
/// becomes true.
/// </summary>
internal class FenceTracker {
public Telrabex.SharpEngine.SceneView view;
public Telrabex.Vulkan.Fence fence;
public bool isSignaled;
public FenceTracker()
{
}
/// <summary>
/// Resets the signaled flag, so the tracker can be reused for a new fence. referenceCount is not
/// stored.
/// </summary>
public void Attach(Telrabex.SharpEngine.SceneView sceneView, int referenceCount, Telrabex.Vulkan.Fence fence)
{
view=sceneView;
this.fence=fence;
isSignaled=false;
}
public bool IsComplete()
{
if (isSignaled)
return true;
// A missing view or device, or a disposed view, counts as complete so callers never wait on a
// fence that can no longer be queried. Otherwise Vulkan reports Success from GetFenceStatus only
// once the fence is signaled.
isSignaled=view==null || view.GpuDevice==null || view.IsDisposed || view.GpuDevice.Vk.GetFenceStatus(view.GpuDevice.Device, fence) == Telrabex.Vulkan.Result.Success;
return isSignaled;
}
}
/// <summary>
/// Work item for a GPU buffer upload, holding either a raw data pointer or a pinned GC handle as
/// the source.
/// </summary>
internal class BufferUploadOperation : SyncContextWorkItem {
public nint dataPointer;
public int byteCount;
public Telrabex.SharpEngine.Core.GpuBuffer targetBuffer;
public System.Runtime.InteropServices.GCHandle pinnedHandle;
public Action<Telrabex.SharpEngine.Core.GpuBuffer> bufferCompleted;
public BufferUploadOperation(nint dataPtr, int dataSize, Telrabex.SharpEngine.Core.GpuBuffer gpuBuffer, System.Threading.SendOrPostCallback sendOrPostCallback, Action<Telrabex.SharpEngine.Core.GpuBuffer> completedCallback):base(sendOrPostCallback)
{
dataPointer=dataPtr;
byteCount=dataSize;
targetBuffer=gpuBuffer;
bufferCompleted=completedCallback;
}
/// <summary>
/// Variant for managed data pinned through a GCHandle; dataPointer stays zero here.
/// </summary>
public BufferUploadOperation(System.Runtime.InteropServices.GCHandle gcHandle, int dataSize, Telrabex.SharpEngine.Core.GpuBuffer gpuBuffer, System.Threading.SendOrPostCallback sendOrPostCallback, Action<Telrabex.SharpEngine.Core.GpuBuffer> completedCallback):base(sendOrPostCallback)
{
pinnedHandle=gcHandle;
byteCount=dataSize;
targetBuffer=gpuBuffer;
bufferCompleted=completedCallback;
}
/// <summary>
/// Returns an empty string when no target buffer is set.
/// </summary>
public override string GetName()
{
return targetBuffer?.Name ?? "";
}
/// <summary>
/// Clears every field, dropping the references to the source data, buffer and callback and
/// resetting the handle to its default value.
/// </summary>
public override void Run()
{
dataPointer=System.IntPtr.Zero;
byteCount=0;
targetBuffer=null;
pinnedHandle=new System.Runtime.InteropServices.GCHandle();
bufferCompleted=null;
}
}
/// <summary>
/// Work item for copying raw image data into a GPU image, plus the layout, access mask and pipeline
/// stages the image should end in.
/// </summary>
internal class ImageTransferOperation : SyncContextWorkItem {
public Telrabex.SharpEngine.Common.RawImageData sourceImage;
public Telrabex.SharpEngine.Core.GpuImage targetImage;
public Action<Telrabex.SharpEngine.Core.GpuImage> imageCompleted;
public Telrabex.Vulkan.ImageLayout targetLayout;
public Telrabex.Vulkan.AccessFlags targetAccess;
public Telrabex.Vulkan.PipelineStageFlags targetStages;
public bool isCompleted;
public ImageTransferOperation(Telrabex.SharpEngine.Common.RawImageData rawImageData, Telrabex.SharpEngine.Core.GpuImage gpuImage, System.Threading.SendOrPostCallback sendOrPostCallback, Action<Telrabex.SharpEngine.Core.GpuImage> completedCallback, Telrabex.Vulkan.ImageLayout finalLayout, Telrabex.Vulkan.AccessFlags dstAccess, Telrabex.Vulkan.PipelineStageFlags dstStageFlags):base(sendOrPostCallback)
{
sourceImage=rawImageData;
targetImage=gpuImage;
imageCompleted=completedCallback;
targetLayout=finalLayout;
targetAccess=dstAccess;
targetStages=dstStageFlags;
}
public override string GetName()
{
return targetImage?.Name ?? "";
}
/// <summary>
/// Drops the source, target and callback references and resets isCompleted to false.
/// </summary>
public override void Run()
{
sourceImage=null;
targetImage=null;
imageCompleted=null;
isCompleted=false;
}
}
namespace Telrabex.SharpEngine.Common {
/// <summary>
/// Event data that passes the newly created Vulkan device to subscribers.
/// </summary>
public class GpuDeviceCreatedEventArgs : System.EventArgs {
private readonly Telrabex.SharpEngine.Vulkan.VulkanDevice m_gpuDevice;
public Telrabex.SharpEngine.Vulkan.VulkanDevice GpuDevice {
get
{
return m_gpuDevice;
}
}
public GpuDeviceCreatedEventArgs(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice)
{
m_gpuDevice=gpuDevice;
}
}
}
namespace Telrabex.SharpEngine.Common {
/// <summary>
/// Per-query state for hit testing a scene: the ray, the previous result and the candidate nodes
/// gathered so far.
/// </summary>
public class HitTestContext {
public Ray Ray;
public RayHitTestResult PreviousHitResult;
/// <summary>
/// Candidates are paired with their distance to the camera, so they can be ordered by how near they
/// are.
/// </summary>
internal System.Collections.Generic.List<SceneNodeDistance> hitCandidates;
private HitTestOptions m_hitTestOptions;
private readonly Scene m_scene;
public HitTestOptions HitTestOptions {
get
{
return m_hitTestOptions;
}
set
{
m_hitTestOptions=value;
}
}
public Scene Scene {
get
{
return m_scene;
}
}
public HitTestContext(Scene scene)
{
if (scene==null) throw new System.ArgumentNullException(ResourceStringDecryptor.Decrypt("", 61105));
m_scene=scene;
// Assigns the scene's DefaultHitTestOptions object itself, not a copy, so changing its properties
// through this context also changes the scene default. Assign a Clone first to change only this
// query.
HitTestOptions=scene.DefaultHitTestOptions;
hitCandidates=new System.Collections.Generic.List<SceneNodeDistance>();
}
/// <summary>
/// Resets the context so it can be used for another query.
/// </summary>
internal void ClearHits()
{
hitCandidates.Clear();
PreviousHitResult=null;
}
[System.Diagnostics.DebuggerDisplay("{SceneNode.Id} ({SceneNode.Name}) at distance {DistanceToCamera}")]
internal readonly struct SceneNodeDistance {
public readonly SceneNodes.SceneNode CandidateNode;
public readonly float DistanceToCamera;
public SceneNodeDistance(SceneNodes.SceneNode sceneNode, float distanceToCamera)
{
CandidateNode=sceneNode;
DistanceToCamera=distanceToCamera;
}
}
}
/// <summary>
/// Settings for hit testing: multithreading, triangle filtering, hits per node and octree building
/// for large meshes.
/// </summary>
public class HitTestOptions {
/// <summary>
/// Called for each scene node; the HitTestFilterResult it returns decides whether the node and its
/// children are tested.
/// </summary>
public System.Func<SceneNodes.SceneNode, HitTestOptions.HitTestFilterResult> HitTestFilterCallback;
private bool m_useMultiThreading;
private Telrabex.SharpEngine.RenderingLayers.RenderingLayer m_overlayRenderingLayer;
private Telrabex.SharpEngine.RenderingLayers.RenderingLayer m_backgroundRenderingLayer;
private bool m_getOnlyFrontFacingTriangles;
private bool m_getOnlyOneHitPerSceneNode;
private bool m_reportAllHitTrianglesWhenEdgeIsHit;
private int m_meshPositionsCountForOctreeGeneration;
private bool m_generateOctreeOnMeshInitialization;
private int m_octreeMaxNodeLevel;
private float m_octreeExpandChildBoundingBoxes;
private bool m_preventCallingUpdateBeforeHitTesting;
public bool UseMultiThreading {
get
{
return m_useMultiThreading;
}
set
{
m_useMultiThreading=value;
}
}
public Telrabex.SharpEngine.RenderingLayers.RenderingLayer OverlayRenderingLayer {
get
{
return m_overlayRenderingLayer;
}
set
{
m_overlayRenderingLayer=value;
}
}
public Telrabex.SharpEngine.RenderingLayers.RenderingLayer BackgroundRenderingLayer {
get
{
return m_backgroundRenderingLayer;
}
set
{
m_backgroundRenderingLayer=value;
}
}
public bool GetOnlyFrontFacingTriangles {
get
{
return m_getOnlyFrontFacingTriangles;
}
set
{
m_getOnlyFrontFacingTriangles=value;
}
}
public bool GetOnlyOneHitPerSceneNode {
get
{
return m_getOnlyOneHitPerSceneNode;
}
set
{
m_getOnlyOneHitPerSceneNode=value;
}
}
public bool ReportAllHitTrianglesWhenEdgeIsHit {
get
{
return m_reportAllHitTrianglesWhenEdgeIsHit;
}
set
{
m_reportAllHitTrianglesWhenEdgeIsHit=value;
}
}
public int MeshPositionsCountForOctreeGeneration {
get
{
return m_meshPositionsCountForOctreeGeneration;
}
set
{
m_meshPositionsCountForOctreeGeneration=value;
}
}
public bool GenerateOctreeOnMeshInitialization {
get
{
return m_generateOctreeOnMeshInitialization;
}
set
{
m_generateOctreeOnMeshInitialization=value;
}
}
public int OctreeMaxNodeLevel {
get
{
return m_octreeMaxNodeLevel;
}
set
{
m_octreeMaxNodeLevel=value;
}
}
public float OctreeExpandChildBoundingBoxes {
get
{
return m_octreeExpandChildBoundingBoxes;
}
set
{
m_octreeExpandChildBoundingBoxes=value;
}
}
public bool PreventCallingUpdateBeforeHitTesting {
get
{
return m_preventCallingUpdateBeforeHitTesting;
}
set
{
m_preventCallingUpdateBeforeHitTesting=value;
}
}
/// <summary>
/// Defaults: multithreading on, octrees only for meshes reaching 512 positions, at most 4 octree
/// levels, and child boxes grown by 0.2. The layers and the remaining flags keep their type
/// defaults.
/// </summary>
public HitTestOptions()
{
UseMultiThreading=true;
GetOnlyFrontFacingTriangles=false;
GetOnlyOneHitPerSceneNode=false;
MeshPositionsCountForOctreeGeneration=512;
GenerateOctreeOnMeshInitialization=false;
OctreeMaxNodeLevel=4;
OctreeExpandChildBoundingBoxes=0.2f;
}
/// <summary>
/// Shallow copy: the filter callback is shared by reference. The two rendering layers and
/// PreventCallingUpdateBeforeHitTesting are not copied and stay at their defaults in the clone.
/// </summary>
public HitTestOptions Clone()
{
return new HitTestOptions()
{HitTestFilterCallback=HitTestFilterCallback, UseMultiThreading=UseMultiThreading, GetOnlyFrontFacingTriangles=GetOnlyFrontFacingTriangles, GetOnlyOneHitPerSceneNode=GetOnlyOneHitPerSceneNode, ReportAllHitTrianglesWhenEdgeIsHit=ReportAllHitTrianglesWhenEdgeIsHit, MeshPositionsCountForOctreeGeneration=MeshPositionsCountForOctreeGeneration, GenerateOctreeOnMeshInitialization=GenerateOctreeOnMeshInitialization, OctreeMaxNodeLevel=OctreeMaxNodeLevel, OctreeExpandChildBoundingBoxes=OctreeExpandChildBoundingBoxes}
;
}
/// <summary>
/// Compares the callback with delegate equality and the value settings one by one. The rendering
/// layers and PreventCallingUpdateBeforeHitTesting take no part in the comparison.
/// </summary>
public override bool Equals(object obj)
{
var other=obj as HitTestOptions;
if (other==null)
return false;
return (this.HitTestFilterCallback==other.HitTestFilterCallback) && (this.UseMultiThreading==other.UseMultiThreading) && (this.GetOnlyFrontFacingTriangles==other.GetOnlyFrontFacingTriangles) && (this.GetOnlyOneHitPerSceneNode==other.GetOnlyOneHitPerSceneNode) && (this.ReportAllHitTrianglesWhenEdgeIsHit==other.ReportAllHitTrianglesWhenEdgeIsHit) && (this.MeshPositionsCountForOctreeGeneration==other.MeshPositionsCountForOctreeGeneration) && (this.GenerateOctreeOnMeshInitialization==other.GenerateOctreeOnMeshInitialization) && (this.OctreeMaxNodeLevel==other.OctreeMaxNodeLevel) && (this.OctreeExpandChildBoundingBoxes==other.OctreeExpandChildBoundingBoxes);
}
public override int GetHashCode()
{
return base.GetHashCode();
}
/// <summary>
/// Values combine as bits: 1 means continue, 2 adds skipping the node itself and 4 adds skipping
/// its children, so 3 = 1|2, 5 = 1|4 and 7 = 1|2|4. Stop is 0.
/// </summary>
public enum HitTestFilterResult {
Stop=0, Continue=1, ContinueSkipSelf=3, ContinueSkipChildren=5, ContinueSkipSelfAndChildren=7
}
}
/// <summary>
/// Base type for hit results, holding the scene node that was hit.
/// </summary>
public abstract class HitTestResult {
public Telrabex.SharpEngine.SceneNodes.SceneNode HitSceneNode;
protected HitTestResult()
{
}
protected HitTestResult(Telrabex.SharpEngine.SceneNodes.SceneNode hitSceneNode)
{
HitSceneNode=hitSceneNode;
}
/// <summary>
/// Throws on a null argument. Two results with no node count as the same; otherwise the nodes must
/// be the same reference, so a result with a node never matches one without.
/// </summary>
public virtual bool IsSameObject(HitTestResult otherHitTestResult)
{
if (otherHitTestResult==null) throw new System.ArgumentNullException(ResourceStringDecryptor.Decrypt("", 62640));
var otherSceneNode=otherHitTestResult.HitSceneNode;
if ((HitSceneNode==null) && (otherSceneNode==null))
return true;
if (otherSceneNode==null)
return false;
return object.ReferenceEquals(HitSceneNode, otherSceneNode);
}
}
}
/// <summary>
/// Holds every instance of one font character and the GPU buffers used to draw them, with a full
/// buffer and a filtered buffer that may be the same object.
/// </summary>
internal class GlyphInstanceBatch {
public int codePoint;
public char character;
public Telrabex.SharpEngine.Utilities.BitmapFont.Character glyph;
public Telrabex.SharpEngine.Meshes.StandardMesh mesh;
/// <summary>
/// Set when the batch is created and cleared by UpdateBuffers.
/// </summary>
public bool needsUpdate;
public Telrabex.SharpEngine.Materials.Material material;
private Telrabex.SharpEngine.Core.GpuBuffer m_instanceBuffer;
private Telrabex.SharpEngine.Core.GpuBuffer m_filteredInstanceBuffer;
public Telrabex.SharpEngine.Core.RenderingItem renderingItem;
public Telrabex.SharpEngine.Core.RenderingItem filteredRenderingItem;
public int InstanceCount =>instances.Count;
public List<Telrabex.SharpEngine.Common.WorldColorInstanceData> instances=new List<Telrabex.SharpEngine.Common.WorldColorInstanceData>();
public List<int> indices=new List<int>();
public Stack<int> pendingIndices=new Stack<int>();
public Telrabex.SharpEngine.Core.GpuBuffer InstanceBuffer {
get
{
return m_instanceBuffer;
}
private set
{
m_instanceBuffer=value;
}
}
public Telrabex.SharpEngine.Core.GpuBuffer FilteredInstanceBuffer {
get
{
return m_filteredInstanceBuffer;
}
private set
{
m_filteredInstanceBuffer=value;
}
}
/// <summary>
/// Starts undefined and is recomputed each time UpdateBuffers runs.
/// </summary>
public Telrabex.SharpEngine.Common.BoundingBox instancesBounds=Telrabex.SharpEngine.Common.BoundingBox.Undefined;
public GlyphInstanceBatch(int charFontMeshIndex, char character, Telrabex.SharpEngine.Utilities.BitmapFont.Character fontCharacter)
{
codePoint=charFontMeshIndex;
this.character=character;
glyph=fontCharacter;
needsUpdate=true;
}
/// <summary>
/// Builds a vertex buffer from instance data and decides which slots take it. When
/// updateCharInstanceDataBuffer is true, both buffers are replaced with one shared buffer. When
/// only updatedCharInstanceIndices is given, only the filtered buffer is replaced. When neither is
/// given, the full buffer is replaced and the filtered slot is cleared. allCharFontsInstanceData is
/// scratch space that must hold at least charInstancesTotalCount items.
/// </summary>
public void UpdateBuffers(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice, int charInstancesTotalCount, Telrabex.SharpEngine.Common.WorldColorInstanceData[] allCharFontsInstanceData, bool updateCharInstanceDataBuffer, List<int> updatedCharInstanceIndices, string instanceDataReason=null)
{
var updatePickingInstanceDataBuffer=updatedCharInstanceIndices!=null;
var createNewGpuBuffer=updateCharInstanceDataBuffer || !updatePickingInstanceDataBuffer;
var createPickingStructuredBuffer=updateCharInstanceDataBuffer | updatePickingInstanceDataBuffer;
// Both slots can point to the same buffer after a full update, which is why disposal first checks
// IsDisposed.
if (createNewGpuBuffer && InstanceBuffer!=null)
{
if (!InstanceBuffer.IsDisposed)
InstanceBuffer.Dispose();
InstanceBuffer=null;
}
if (createPickingStructuredBuffer && FilteredInstanceBuffer!=null)
{
if (!FilteredInstanceBuffer.IsDisposed)
FilteredInstanceBuffer.Dispose();
FilteredInstanceBuffer=null;
}
Telrabex.SharpEngine.Core.GpuBuffer newGpuBuffer;
if (charInstancesTotalCount > 0)
{
// Gathers only the listed instances, in list order. The index list must have at least
// charInstancesTotalCount entries, and each entry must be a valid index into instances. Example:
// indices [4, 1] with count 2 copy instances[4] and instances[1] into slots 0 and 1.
if (updatedCharInstanceIndices !=null)
{
for (var i=0; i < charInstancesTotalCount; i++)
{
var instanceIndex=updatedCharInstanceIndices[i];
allCharFontsInstanceData[i]=instances[instanceIndex];
}
}
else
{
instances.CopyTo(0, allCharFontsInstanceData, 0, charInstancesTotalCount);
}
newGpuBuffer=gpuDevice.CreateBuffer(allCharFontsInstanceData, charInstancesTotalCount, Telrabex.Vulkan.BufferUsageFlags.VertexBuffer, true, true, instanceDataReason);
// Each glyph quad spans the unit square in the XY plane, from (0,0,0) to (1,1,0). The bounds come
// from applying every instance to this box.
var textCharMeshBoundingBox=new Telrabex.SharpEngine.Common.BoundingBox(new System.Numerics.Vector3(0f, 0f, 0f), new System.Numerics.Vector3(1f, 1f, 0f));
instancesBounds=Telrabex.SharpEngine.Common.WorldColorInstanceData.GetInstancesDataBounds(allCharFontsInstanceData, textCharMeshBoundingBox, 0, charInstancesTotalCount);
}
else
{
// With no instances no buffer is created, and the chosen slots end up null.
newGpuBuffer=null;
instancesBounds=Telrabex.SharpEngine.Common.BoundingBox.Undefined;
}
if (updateCharInstanceDataBuffer)
{
InstanceBuffer=newGpuBuffer;
FilteredInstanceBuffer=newGpuBuffer;
}
else if (updatePickingInstanceDataBuffer)
{
FilteredInstanceBuffer=newGpuBuffer;
}
else
{
InstanceBuffer=newGpuBuffer;
// The filtered slot is cleared without disposing. It may share the buffer that was just disposed
// above as InstanceBuffer.
FilteredInstanceBuffer=null;
}
needsUpdate=false;
}
public override string ToString()
{
return ResourceStringDecryptor.Decrypt("", 60587) + character + ResourceStringDecryptor.Decrypt("", 58632) + InstanceCount + ResourceStringDecryptor.Decrypt("", 62280);
}
/// <summary>
/// Disposes the mesh and both buffers and drops the material and rendering items. The filtered
/// buffer goes first, and the IsDisposed check then skips the full buffer if the two are the same
/// object.
/// </summary>
public void ReleaseResources()
{
if (mesh!=null)
{
mesh.Dispose();
mesh=null;
}
if (FilteredInstanceBuffer!=null)
{
FilteredInstanceBuffer.Dispose();
FilteredInstanceBuffer=null;
}
if (InstanceBuffer!=null)
{
if (!InstanceBuffer.IsDisposed)
InstanceBuffer.Dispose();
InstanceBuffer=null;
}
material=null;
renderingItem=null;
filteredRenderingItem=null;
}
}
namespace Telrabex.SharpEngine.Common {
/// <summary>
/// One text string drawn by an InstancedTextNode. Changes go through the node, which redoes layout
/// or color, and every call throws once the text has been detached.
/// </summary>
public class InstancedText {
private Telrabex.SharpEngine.SceneNodes.InstancedTextNode m_instancedTextNode;
private int m_instancedTextNodeIndex;
internal bool isUpToDate;
private int[] m_allCharFontMeshesTextCharIndices;
private int[] m_addedCharFontMeshIndices;
/// <summary>
/// The color to bring back on Show; it also receives SetColor calls made while the text is hidden.
/// </summary>
private Color4 m_colorWhenHidden;
public string Text {
get;
private set;
}
public Color4 Color {
get;
private set;
}
public System.Numerics.Vector3 Position {
get;
private set;
}
public System.Numerics.Vector3 TextDirection {
get;
private set;
}
public System.Numerics.Vector3 UpDirection {
get;
private set;
}
public System.Numerics.Vector3 NormalDirection {
get;
private set;
}
public float FontSize {
get;
private set;
}
public bool HasBackSide {
get;
private set;
}
public System.Numerics.Vector2 TextSize {
get;
private set;
}
public System.Numerics.Vector2 TextOffset {
get;
private set;
}
public bool IsVisible {
get;
private set;
}
internal InstancedText(Telrabex.SharpEngine.SceneNodes.InstancedTextNode instancedTextNode, int instancedTextNodeIndex, string text, System.Numerics.Vector3 position, System.Numerics.Vector3 textDirection, System.Numerics.Vector3 upDirection, System.Numerics.Vector3 normalDirection, float fontSize, Color4 color, bool hasBackSide)
{
m_instancedTextNode=instancedTextNode;
m_instancedTextNodeIndex=instancedTextNodeIndex;
Text=text;
Position=position;
TextDirection=textDirection;
UpDirection=upDirection;
NormalDirection=normalDirection;
FontSize=fontSize;
Color=color;
HasBackSide=hasBackSide;
// A fully transparent color leaves the text hidden from the start. Show then applies whatever
// m_colorWhenHidden holds, which is its default value until SetColor is called.
if (color.Alpha > 0)
IsVisible=true;
// Starts as true, so MarkInstancedTextNodeAsDirty does nothing until some other code sets this to
// false.
isUpToDate=true;
}
/// <summary>
/// Corners come from the offset and size measured along the text and up axes. Example: Position
/// (0,0,0), TextDirection (1,0,0), UpDirection (0,1,0), TextOffset (0,-2) and TextSize (10,3) give
/// min (0,-2,0) and max (10,1,0).
/// </summary>
public BoundingBox GetBoundingBox()
{
var minPos=Position + TextDirection * TextOffset.X + UpDirection * TextOffset.Y;
var maxPos=minPos + TextDirection * TextSize.X + UpDirection * TextSize.Y;
return BoundingBox.FromPoints(minPos, maxPos);
}
/// <summary>
/// Returns the glyph index arrays last stored by SetGeometry; both are null before the first call.
/// </summary>
internal void GetIndices(out int[] allCharFontMeshesTextCharIndices, out int[] addedCharFontMeshIndices)
{
allCharFontMeshesTextCharIndices=m_allCharFontMeshesTextCharIndices;
addedCharFontMeshIndices=m_addedCharFontMeshIndices;
}
internal void SetGeometry(int[] allCharFontMeshesTextCharIndices, int[] addedCharFontMeshIndices, System.Numerics.Vector2 textSize, System.Numerics.Vector2 textOffset)
{
m_allCharFontMeshesTextCharIndices=allCharFontMeshesTextCharIndices;
m_addedCharFontMeshIndices=addedCharFontMeshIndices;
TextSize=textSize;
TextOffset=textOffset;
}
/// <summary>
/// Draws the text with transparent black but leaves Color unchanged, so Show can bring back the
/// earlier color.
/// </summary>
public void Hide()
{
CheckIsDisposed();
if (!IsVisible)
return;
m_colorWhenHidden=Color;
var zeroAlphaColor=Color4.TransparentBlack;
m_instancedTextNode.SetTextColor(this, in zeroAlphaColor);
IsVisible=false;
}
public void Show()
{
CheckIsDisposed();
if (IsVisible)
return;
// IsVisible must be set before SetColor; otherwise SetColor would only store the color again and
// the text would stay transparent.
IsVisible=true;
SetColor(m_colorWhenHidden);
}
/// <summary>
/// While the text is hidden, the new color is only stored for later and Color keeps its old value.
/// </summary>
public void SetColor(Color4 color)
{
CheckIsDisposed();
if (!IsVisible)
{
m_colorWhenHidden=color;
return;
}
m_instancedTextNode.SetTextColor(this, in color);
Color=color;
}
public void Move(System.Numerics.Vector3 moveVector)
{
SetPosition(Position + moveVector);
}
public void SetPosition(System.Numerics.Vector3 newPosition)
{
CheckIsDisposed();
Position=newPosition;
m_instancedTextNode.LayoutText(this, Text);
MarkInstancedTextNodeAsDirty();
}
public void SetFontSize(float newFontSize)
{
CheckIsDisposed();
FontSize=newFontSize;
m_instancedTextNode.LayoutText(this, Text);
MarkInstancedTextNodeAsDirty();
}
/// <summary>
/// Both axes are normalized and the normal is their cross product. Example: text (1,0,0) and up
/// (0,1,0) give normal (0,0,1). The axes are not forced to be perpendicular.
/// </summary>
public void SetOrientation(System.Numerics.Vector3 textDirection, System.Numerics.Vector3 upDirection)
{
CheckIsDisposed();
TextDirection=System.Numerics.Vector3.Normalize(textDirection);
UpDirection=System.Numerics.Vector3.Normalize(upDirection);
NormalDirection=System.Numerics.Vector3.Cross(TextDirection, UpDirection);
m_instancedTextNode.LayoutText(this, Text);
MarkInstancedTextNodeAsDirty();
}
public void SetText(string newText)
{
CheckIsDisposed();
// Layout runs with the new string before Text is replaced.
m_instancedTextNode.LayoutText(this, newText);
Text=newText;
MarkInstancedTextNodeAsDirty();
}
/// <summary>
/// Returns false if already detached, and throws if a different node asks to detach it. After a
/// successful detach, every public method that calls CheckIsDisposed throws.
/// </summary>
internal bool Detach(Telrabex.SharpEngine.SceneNodes.InstancedTextNode instancedTextNode)
{
if (m_instancedTextNode==null)
return false;
if (!object.ReferenceEquals(m_instancedTextNode, instancedTextNode))
throw new System.Exception(ResourceStringDecryptor.Decrypt("", 59541));
m_instancedTextNode=null;
return true;
}
/// <summary>
/// Acts only when isUpToDate is false. It queues this text's index for removal on the node and sets
/// the flag, so repeated calls queue it only once.
/// </summary>
private void MarkInstancedTextNodeAsDirty()
{
if (isUpToDate)
return;
m_instancedTextNode?.QueueInstanceRemoval(m_instancedTextNodeIndex);
isUpToDate=true;
}
/// <summary>
/// Throws once the text has been detached from its node, and tells the compiler that
/// m_instancedTextNode is not null after the check.
/// </summary>
[System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(m_instancedTextNode))]
private void CheckIsDisposed()
{
if (m_instancedTextNode==null)
throw new System.InvalidOperationException(ResourceStringDecryptor.Decrypt("", 58326));
}
public override string ToString()
{
return ResourceStringDecryptor.Decrypt("", 60956) + Text + ResourceStringDecryptor.Decrypt("", 58129);
}
}
/// <summary>
/// Integer width and height pair; the parameterless constructor and Empty both give 0 x 0.
/// </summary>
[System.Diagnostics.DebuggerDisplay("IntSize({Width} x {Height})")]
public struct IntSize {
public int Width;
public int Height;
public IntSize()
{
Width=0;
Height=0;
}
public IntSize(int width, int height)
{
Width=width;
Height=height;
}
public static readonly IntSize Empty=new IntSize(0, 0);
}
}
