using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

#if !WINUI
#pragma warning disable 1591 // Missing XML comment for publicly visible type or member
#endif

namespace Telrabex.SharpEngine;

/// <summary>
/// Scene class represents a scene that can be rendered with the SceneView class.
/// <para/>
/// Scene can hold can hold various scene nodes:
/// <list type="bullet">
/// <item>ModelNode with Mesh and Material</item>
/// <item>GroupNode that can hold multiple child nodes (including custom child nodes)</item>
/// <item>LightNode (all light types)</item>
/// <item>SpriteNode</item>
/// <item>SpriteImageNode</item>
/// <item>SpriteTextNode</item>
/// <item>LineNode</item>
/// <item>WireframeNode</item>
/// <item>AnimationController</item>
/// </list>
/// All nodes are held in a hierarchical structure with the <see cref="RootNode"/> object at the begging of the hierarchy.
/// <para/>
/// To display the content of the Scene, it needs to be assigned to a <see cref="SceneView"/> object.
/// </summary>
public partial class Scene : ComponentBase, ICacheProvider
{
    #region Hit testing
    private static void RemoveDuplicateHits(List<RayHitTestResult> allResults)
    {
        // check if the hit results for the same SceneNode are triangle mesh hit tests and they hit exactly the same point - if yes, the use only one result

        // we check from bottom to 1 (instead of 0) - this is a small optimization because when reaching to index 1, than there is no need to check previous item
        for (int i = allResults.Count - 1; i >= 1; i--)
        {
            var result = allResults[i];
            var sceneNode = result.HitSceneNode;

            for (int j = i - 1; j >= 0; j--) // check only if distance is the same --> no need to check results that are farther away
            {
                var previousResult = allResults[j];

                if (MathF.Abs(previousResult.DistanceToRayOrigin - result.DistanceToRayOrigin) > 0.001f)
                    break;

                // we already have hit result for the same scene node
                if (ReferenceEquals(previousResult.HitSceneNode, sceneNode))
                {
                    Mesh? mesh = null;
                    var world = sceneNode?.WorldMatrix ?? Matrix4x4.Identity;

                    if (sceneNode is ModelNode modelNode)
                    {
                        mesh = modelNode.GetMesh();
                    }
                    else if (sceneNode is InstancedMeshNode instancedMeshNode)
                    {
                        var instanceResult  = result as RayInstancedHitTestResult;
                        var previousInstanceResult  = previousResult as RayInstancedHitTestResult;
                        if (instanceResult != null && previousInstanceResult != null && instanceResult.HitInstanceIndex == previousInstanceResult.HitInstanceIndex)
                        {
                            mesh = instancedMeshNode.Mesh;
                            var worldColorInstanceData = instancedMeshNode.GetWorldColorInstancesData();
                            if (worldColorInstanceData != null)
                                world = Matrix4x4.Multiply(world, worldColorInstanceData[previousInstanceResult.HitInstanceIndex].World);
                        }
                    }
                    else if (sceneNode is MultiMaterialModelNode multiMaterialModelNode)
                    {
                        mesh = multiMaterialModelNode.GetMesh();
                    }

                    if (mesh is ITriangularMesh triangularMesh)
                    {
                        var distance1 = GetDistanceToTransformedTriangle(triangularMesh, result.TriangleIndex, result.HitPosition, world);
                        var distance2 = GetDistanceToTransformedTriangle(triangularMesh, previousResult.TriangleIndex, result.HitPosition, world);

                        if (distance1 < 0.0001f && distance2 < 0.0001f)
                        {
                            allResults.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private RayHitTestResult? HitTestSceneNode2(SceneNode sceneNode, HitTestContext hitTestContext, bool checkHits)
    {
        if (!sceneNode.IsVisible || !sceneNode.IsHitTestVisible)
            return null;

        // get IRayHitTestedObject
        if (sceneNode is not IRayHitTestedObject hitTestObject)
            return null;

        var onlyOneHitPerSceneNode = hitTestContext.HitTestOptions.GetOnlyOneHitPerSceneNode;
        var ray                    = hitTestContext.Ray;
        var previousHitResult      = hitTestContext.PreviousHitResult;

        if (sceneNode.IsWorldMatrixIdentity)
        {
            if (checkHits && !onlyOneHitPerSceneNode)
            {
                var nextHitResult = hitTestObject.GetNextHitResult(ref ray, hitTestContext, previousHitResult); // get all results sorted by DistanceToRayOrigin value
                return nextHitResult;
            }

            // GetClosestHitResult returns the hit result that is closest to ray origin (it sets HitPosition and DistanceToRayOrigin)
            var closestHitResult = hitTestObject.GetClosestHitResult(ref ray, hitTestContext);
            return closestHitResult;
        }

        sceneNode.EnsureInvertedWorldMatrix();
        if (!sceneNode.IsInvertedWorldMatrixValid)
            return null;

        ray.Transform(sceneNode.InvertedWorldMatrix);

        if (checkHits && !onlyOneHitPerSceneNode)
        {
            var inverseResult = hitTestObject.GetNextHitResult(ref ray, hitTestContext, previousHitResult); // get all results sorted by DistanceToRayOrigin value

            // GetNextHitResult returns a result in local coordinates + because we transformed the ray the resulting position and DistanceToRayOrigin are also specified in local coordinates
            // We need to convert them back to world coordinates
            if (inverseResult != null)
            {
                var nextHitPosition = Vector3.Transform(inverseResult.HitPosition, sceneNode.WorldMatrix);
                inverseResult.HitPosition         = nextHitPosition;
                inverseResult.DistanceToRayOrigin = (hitTestContext.Ray.Position - inverseResult.HitPosition).Length();
            }

            return inverseResult;
        }

        // GetClosestHitResult returns the hit result that is closest to ray origin (it sets HitPosition and DistanceToRayOrigin)
        var closestInverseResult = hitTestObject.GetClosestHitResult(ref ray, hitTestContext);
            
        if (closestInverseResult != null)
        {
            var resultHitPosition = Vector3.Transform(closestInverseResult.HitPosition, sceneNode.WorldMatrix);
            closestInverseResult.HitPosition         = resultHitPosition;
            closestInverseResult.DistanceToRayOrigin = (hitTestContext.Ray.Position - closestInverseResult.HitPosition).Length();
        }

        return closestInverseResult;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CollectAndSortHits(SceneNode sceneNode, HitTestContext hitTestContext)
    {
        CollectHitTestEntries(sceneNode, hitTestContext); 

        List<HitTestContext.SceneNodeDistance> resultsDepthInfo = hitTestContext.hitCandidates;
        resultsDepthInfo.Sort(CompareHitTestEntries);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static int CompareHitTestEntries(HitTestContext.SceneNodeDistance a, HitTestContext.SceneNodeDistance b) =>
        a.DistanceToCamera.CompareTo(b.DistanceToCamera);

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CollectHitTestEntries(SceneNode sceneNode, HitTestContext hitTestContext)
    {
        if (!sceneNode.IsVisible || !sceneNode.IsHitTestVisible)
            return;

        HitTestOptions.HitTestFilterResult checkResult;
        var filterCallback = hitTestContext.HitTestOptions.HitTestFilterCallback;
        if (filterCallback != null)
        {
            checkResult = filterCallback(sceneNode);
            if (checkResult == HitTestOptions.HitTestFilterResult.Stop)
                return;
        }
        else
        {
            checkResult = HitTestOptions.HitTestFilterResult.Continue;
        }

        if (checkResult is not (HitTestOptions.HitTestFilterResult.ContinueSkipSelf or HitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren))
        {
            // if bounding box is not defined --> skip the node (and also its children)
            var worldBoundingBox = sceneNode.WorldBoundingBox;
            if (worldBoundingBox.IsUndefined)
                return;

            // With BoundingBox test we can find out if ray can hit the three (including all its children)
            // This is important especially when we have many children in groupNode
            var ray = hitTestContext.Ray;

            var isHitting = ray.RayIntersectsBox(ref worldBoundingBox, out var distance);
            if (!isHitting)
                return;

            // We add all that pass the intersection test the hitTestContext -> the hit test will be performed later
            // We add also distance
            if (sceneNode is IRayHitTestedObject)
            {
                var depthInfo = new HitTestContext.SceneNodeDistance(sceneNode, distance);
                hitTestContext.hitCandidates.Add(depthInfo);
            }
        }

        if (checkResult is not (HitTestOptions.HitTestFilterResult.ContinueSkipChildren or HitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren))
        {
            if (sceneNode is GroupNode groupNode)
            {
                var count = groupNode.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                        CollectHitTestEntries(groupNode.ChildList[i], hitTestContext);
                }
            }
        }
    }
    #endregion

    #region GetDistanceToTriangle / GetDistanceToTransformedTriangle
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static float GetDistanceToTriangle(ITriangularMesh triangularMesh, int triangleIndex, in Vector3 point)
    {
        triangularMesh.GetTrianglePositions(triangleIndex, out var position1, out var position2, out var position3);

        var distance1 = MathUtils.GetPointToLineDistance(in point, position1, position2);
        var distance2 = MathUtils.GetPointToLineDistance(in point, position2, position3);
        var distance3 = MathUtils.GetPointToLineDistance(in point, position3, position1);

        return Math.Min(distance1, Math.Min(distance2, distance3));
    }
        
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static float GetDistanceToTransformedTriangle(ITriangularMesh triangularMesh, int triangleIndex, in Vector3 point, in Matrix4x4 world)
    {
        triangularMesh.GetTrianglePositions(triangleIndex, out var position1, out var position2, out var position3);
            
        position1 = Vector3.Transform(position1, world);
        position2 = Vector3.Transform(position2, world);
        position3 = Vector3.Transform(position3, world);

        var distance1 = MathUtils.GetPointToLineDistance(in point, position1, position2);
        var distance2 = MathUtils.GetPointToLineDistance(in point, position2, position3);
        var distance3 = MathUtils.GetPointToLineDistance(in point, position3, position1);

        return Math.Min(distance1, Math.Min(distance2, distance3));
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int CountSharedVertices(ITriangularMesh triangularMesh, int triangleIndex1, int triangleIndex2)
    {
        Span<Vector3> positions1 = stackalloc Vector3[3];
        Span<Vector3> positions2 = stackalloc Vector3[3];

        triangularMesh.GetTrianglePositions(triangleIndex1, out positions1[0], out positions1[1], out positions1[2]);
        triangularMesh.GetTrianglePositions(triangleIndex2, out positions2[0], out positions2[1], out positions2[2]);

        var sameCount = 0;
        for (var i = 0; i < positions1.Length; i++)
        {
            var position = positions1[i];
            for (var j = 0; j < positions2.Length; j++)
            {
                if (MathUtils.IsSame(in position, in positions2[j]))
                    sameCount++;
            }
        }

        return sameCount;
    }
    #endregion

    #region Animations
    /// <summary>
    /// Adds the IAnimation to the Scene that will be updated every time the <see cref="UpdateAnimations"/> method is called.
    /// </summary>
    /// <param name="animation">animation</param>
    public void AddAnimation(IAnimation animation)
    {
        if (animation == null)
            return;

        var animationIndex = FindAnimationIndex(animation, removeDeadReferences: true);

        if (animationIndex == -1)
            AnimationRefs.Add(new WeakReference<IAnimation>(animation));
    }

    /// <summary>
    /// Removes the specified animation from this Scene.
    /// </summary>
    /// <param name="animation">animation</param>
    public void RemoveAnimation(IAnimation animation)
    {
        if (animation == null)
            return;

        var animationIndex = FindAnimationIndex(animation, removeDeadReferences: true);

        if (animationIndex != -1)
            AnimationRefs.RemoveAt(animationIndex);
    }

    /// <summary>
    /// Removes all animations that are assigned to this Scene.
    /// </summary>
    public void RemoveAllAnimations()
    {
        AnimationRefs.Clear();
    }

    /// <summary>
    /// Adds the mesh with its skeleton so that the mesh is updated when the skeleton is animated.
    /// </summary>
    public void AddAnimatedSkeletonMesh(Mesh mesh, Skeleton skeleton)
    {
        if (skeleton == null || mesh == null)
            return;

        if (skeleton.RootSkeletonNode == null)
            throw new ArgumentException("Skeleton.RootSkeletonNode is not set");

        AnimatedSkeletonMeshes.Add(new AnimatedSkeletonMesh(mesh, skeleton));
    }

    public void RemoveAnimatedSkeleton(Skeleton skeleton)
    {
        for (int i = AnimatedSkeletonMeshes.Count - 1; i >= 0; i--)
        {
            if (AnimatedSkeletonMeshes[i].Skeleton == skeleton)
                AnimatedSkeletonMeshes.RemoveAt(i);
        }
    }

    public void RemoveAnimatedSkeletonMesh(Mesh mesh)
    {
        for (int i = AnimatedSkeletonMeshes.Count - 1; i >= 0; i--)
        {
            if (AnimatedSkeletonMeshes[i].Mesh == mesh)
                AnimatedSkeletonMeshes.RemoveAt(i);
        }
    }

    public void AddAnimatedSkeletonMeshes(GroupNode groupNode)
    {
        if (groupNode == null)
            return;

        groupNode.ForEachChild<MeshModelNode>(AddSkeletonMeshNode);
    }

    public void RemoveAnimatedSkeletonMeshesOfGroup(GroupNode groupNode)
    {
        if (groupNode == null)
            return;

        groupNode.ForEachChild<MeshModelNode>(RemoveSkeletonMeshNode);
    }

    public void RemoveAllSkeletonAnimations()
    {
        AnimatedSkeletonMeshes.Clear();
    }
        
    private int FindAnimationIndex(IAnimation animation, bool removeDeadReferences = true)
    {
        for (int i = 0; i < AnimationRefs.Count; i++)
        {
            if (AnimationRefs[i].TryGetTarget(out var foundAnimation))
            {
                if (ReferenceEquals(animation, foundAnimation))
                    return i;
            }
            else if (removeDeadReferences)
            {
                AnimationRefs.RemoveAt(i);
                i--;
            }
        }

        return -1;
    }

    /// <summary>
    /// UpdateAnimations method updates all IAnimation objects that are assigned to this SceneObject.
    /// </summary>
    public void UpdateAnimations()
    {
        var animationsCount = AnimationRefs.Count;
        if (animationsCount == 0)
            return;

        if (AnimationBuffer is null || AnimationBuffer.Length < AnimationRefs.Count)
            AnimationBuffer = new IAnimation[animationsCount];

        var validAnimationsCounter = 0;
        for (int i = 0; i < AnimationRefs.Count; i++)
        {
            if (AnimationRefs[i].TryGetTarget(out var animation))
            {
                AnimationBuffer[validAnimationsCounter] = animation;
                validAnimationsCounter++;
            }
            else
            {
                AnimationRefs.RemoveAt(i);
                i--;
            }
        }

        animationsCount = validAnimationsCounter;

        for (int i = 0; i < animationsCount; i++)
        {
            AnimationBuffer[i]?.Update();

            // Clear no longer needed animation
            AnimationBuffer[i] = null!;
        }

        UpdateAnimatedSkeletons();
    }

    public void UpdateAnimatedSkeletons()
    {
        foreach (var animatedSkeletonMesh in AnimatedSkeletonMeshes)
        {
            if (animatedSkeletonMesh.Skeleton.RootSkeletonNode != null)
            {
                animatedSkeletonMesh.Skeleton.RootSkeletonNode.UpdateFinalMatrix(true);
                animatedSkeletonMesh.UpdateVertexPositions();
            }
        }
    }
    #endregion

    #region Dispose
    private void DisposeSceneNode(SceneNode sceneNode, bool disposeMaterial, bool disposeMesh)
    {
        if (sceneNode.IsDisposed)
            return;

        if (sceneNode is GroupNode groupNode)
        {
            groupNode.DisposeAllChildren(disposeMesh, disposeMaterial, true, false);
        }
        else if (disposeMesh && sceneNode is MeshModelNode meshModelNode)
        {
            meshModelNode.DisposeWithMeshAndMaterial(disposeMaterial: disposeMaterial, disposeTexture: true);
        }
        else if (disposeMaterial && sceneNode is ModelNode modelNode)
        {
            modelNode.DisposeWithMaterial(disposeTexture: true);
        }
        else if (disposeMaterial && sceneNode is LineNode lineNode)
        {
            lineNode.DisposeWithMaterial();
        }
        else
        {
            sceneNode.Dispose();
        }
    }
    #endregion

    #region TrackSceneNode / UntrackSceneNode
    internal void TrackSceneNode(SceneNode sceneNode)
    {
        if (IsDisposing)
            return;

        if (!WeakNodePool.TryPop(out var weakReference))
            weakReference = new WeakReference<SceneNode>(sceneNode);
        else
            weakReference.SetTarget(sceneNode);

        SceneNodeRefs.Add(weakReference);
    }

    internal void UntrackSceneNode(SceneNode sceneNode)
    {
        var allSceneNodesCount = SceneNodeRefs.Count;
        if (allSceneNodesCount == 0)
            return;

        // Nodes are in order how they where created and the new created node is added at the end
        // Because some nodes might be added in the constructor (and they are not specified in the Scene - like ModelNode inside GroupNode)
        // it is best to start from the end - and in most cases the removed node will be found on the first check.

        var lastIndex = allSceneNodesCount - 1;
        if (SceneNodeRefs[lastIndex].TryGetTarget(out var foundNode))
        {
            if (ReferenceEquals(foundNode, sceneNode))
            {
                ReleaseNodeRefAt(lastIndex);
                return;
            }
        }
        else // Remove invalid reference
            ReleaseNodeRefAt(lastIndex);

        // Then remove from the start (skip the last - can be reference to a newly created node)
        for (var i = 0; i < SceneNodeRefs.Count - 1; i++)
        {
            if (SceneNodeRefs[i].TryGetTarget(out foundNode))
            {
                if (ReferenceEquals(foundNode, sceneNode))
                {
                    ReleaseNodeRefAt(i);
                    return;
                }
            }
            else // Remove invalid reference
                ReleaseNodeRefAt(i);
        }
    }

    internal void RemoveDeadNodeRefs()
    {
        for (var i = SceneNodeRefs.Count - 1; i >= 0; i--)
        {
            if (!SceneNodeRefs[i].TryGetTarget(out _))
                ReleaseNodeRefAt(i);
        }
    }

    private void ReleaseNodeRefAt(int index)
    {
        var weakReference = SceneNodeRefs[index];
        WeakNodePool.Push(weakReference);

        var lastIndex = SceneNodeRefs.Count - 1;
        if (index < lastIndex)
            SceneNodeRefs[index] = SceneNodeRefs[lastIndex];

        SceneNodeRefs.RemoveAt(lastIndex);
    }

    private void DisposeTrackedNodes()
    {
        if (SceneNodeRefs == null)
            return;

        // First dispose all recyced nodes
        for (var i = SceneNodeRefs.Count - 1; i >= 0; i--)
        {
            if (SceneNodeRefs[i].TryGetTarget(out var sceneNode))
            {
                if (!sceneNode.IsDisposed)
                    sceneNode.Dispose();
            }
        }

        // Then clear memory
        SceneNodeRefs.Clear();
    }
    #endregion

    #region Dump... methods
    /// <summary>
    /// Dumps all scene nodes to the debug output.
    /// <para>to get the nodes info, use the <see cref="GetSceneNodesInfo"/> method</para>
    /// </summary>
    /// <param name="showBoundingBox"></param>
    /// <param name="showTransform"></param>
    /// <param name="showDirtyFlags"></param>
    public void DumpSceneNodes(bool showBoundingBox = true, bool showTransform = true, bool showDirtyFlags = true)
    {
        DebugLogger.WriteDebugLine(GetSceneNodesInfo(showChildNodeIndex: true,
                                                     showWorldBoundingBox: showBoundingBox, 
                                                     showLocalBoundingBox: false, 
                                                     showMeshInfo: true,
                                                     showMaterialInfo: true,
                                                     showTransform: showTransform,
                                                     showDirtyFlags: showDirtyFlags, 
                                                     showLastFrameDirtyFlags: false,
                                                     showGpuHandles: false, 
                                                     showStatistics: true, 
                                                     showAllEffects: true));
    }

    /// <summary>
    /// Dumps all used materials to the debug output.
    /// <para>to get the materials info, use the <see cref="GetUsedMaterialsInfo"/> method</para>
    /// </summary>
    /// <param name="showMaterialDetails"></param>
    /// <param name="showMaterialUsage"></param>
    /// <param name="showFrontMaterials"></param>
    /// <param name="showBackMaterials"></param>
    public void DumpUsedMaterials(bool showMaterialDetails = true, bool showMaterialUsage = true, bool showFrontMaterials = true, bool showBackMaterials = true, bool orderByName = false)
    {
        DebugLogger.WriteDebugLine(GetUsedMaterialsInfo(showMaterialDetails: showMaterialDetails,
                                                        showMaterialUsage: showMaterialUsage,
                                                        showFrontMaterials: showFrontMaterials,
                                                        showBackMaterials: showBackMaterials,
                                                        orderByName: orderByName));
    }

    /// <summary>
    /// Dumps information about the rendering layers to the debug output.
    /// </summary>
    public void DumpRenderingLayers(bool showSortedRenderingItems = true, bool dumpEmptyRenderingLayers = true, bool showOverview = true, bool showItemsInQueue = true, bool showParentSceneNodeInfo = true, bool showParentSceneNodeDetails = false, bool showSortedValue = false, bool showNativeHandles = false, bool showSpritesRenderingLayers = true, ICamera? camera = null)
    {
        DebugLogger.WriteDebugLine(GetRenderingLayersInfo(showSortedRenderingItems, dumpEmptyRenderingLayers, showOverview, showItemsInQueue, showParentSceneNodeInfo, showParentSceneNodeDetails, showSortedValue, showNativeHandles, showSpritesRenderingLayers, camera));
    }

    /// <summary>
    /// Dumps all allocated memory (current content and historical memory allocations) to the debug output.
    /// <para>to get the memory usage info, use the <see cref="GetFullMemoryUsageInfo"/> method</para>
    /// </summary>
    public void DumpFullMemoryUsage(bool dumpAllActiveAllocations = true, bool dumpBlockUsageTable = true, bool listIndividualAllocations = true, bool showSceneCachedObjects = true, bool showDeviceCachedObjects = true, bool showMemoryBudget = true, bool showMemoryTypes = true)
    {
        DebugLogger.WriteDebugLine(GetFullMemoryUsageInfo(dumpAllActiveAllocations: dumpAllActiveAllocations, dumpBlockUsageTable: dumpBlockUsageTable, listIndividualAllocations: listIndividualAllocations, showSceneCachedObjects: showSceneCachedObjects, showDeviceCachedObjects: showDeviceCachedObjects, showMemoryBudget: showMemoryBudget, showMemoryTypes: showMemoryTypes, showHeapsAndBlocks: true));
    }
    #endregion

    #region Get....Info methods
    /// <summary>
    /// Returns a text with the scene's memory (world matrices and effect material blocks) and, when the scene is initialized,
    /// the GPU memory allocations, cached objects and memory budget of its VulkanDevice.
    /// </summary>
    public string GetFullMemoryUsageInfo(bool dumpAllActiveAllocations = true, bool dumpBlockUsageTable = true, bool listIndividualAllocations = true, bool showSceneCachedObjects = true, bool showDeviceCachedObjects = true, bool showMemoryBudget = true, bool showMemoryTypes = true, bool showHeapsAndBlocks = true)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"Scene '{Name}' memory usage:");
        if (showSceneCachedObjects || showHeapsAndBlocks)
            sb.AppendLine(GetSceneMemoryInfo(dumpBlockUsageTable));

        var gpuDevice = GpuDevice;
        if (gpuDevice == null)
            return sb.ToString();

        if (showHeapsAndBlocks)
            sb.AppendLine(gpuDevice.MemoryAllocator.GetReportString(dumpAllActiveAllocations, dumpBlockUsageTable, listIndividualAllocations));

        if (showDeviceCachedObjects)
            sb.AppendLine(gpuDevice.GetCachedObjectsReportString());

        if (showMemoryBudget)
            sb.AppendLine(gpuDevice.GetMemoryBudgetInfo(useMultipleLines: true, writeMemoryProperties: showMemoryTypes));

        return sb.ToString();
    }

    /// <summary>
    /// This method returns a text that contains the complete scene node hierarchy.
    /// </summary>
    public string GetSceneNodesInfo(bool  showChildNodeIndex      = false,
                                    bool  showWorldBoundingBox    = true, 
                                    bool  showLocalBoundingBox    = false, 
                                    bool  showMeshInfo            = true,
                                    bool  showMaterialInfo        = true,
                                    bool  showTransform           = true,
                                    bool  showDirtyFlags          = true, 
                                    bool  showLastFrameDirtyFlags = false,
                                    bool  showStatistics          = true,
                                    bool  showAllEffects          = true,
                                    bool  showGpuHandles          = false)
    {
        if (RootNode.Count == 0)
            return "No scene nodes in scene";

        var hierarchyText = RootNode.GetHierarchyText(showChildNodeIndex, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo,  showTransform, showDirtyFlags, showLastFrameDirtyFlags, showGpuHandles);

        if (showStatistics)
        {
            var statisticsText = GetNodeCountsText(RootNode);
            hierarchyText = hierarchyText + "\r\n" + statisticsText + "\r\n";
        }

        if (showAllEffects)
        {
            var registeredEffectsInfo = GetRegisteredEffectsInfo();
            hierarchyText = hierarchyText + "\r\n" + registeredEffectsInfo + "\r\n";
        }

        return hierarchyText;
    }


    /// <summary>
    /// Returns a string with details about all Effects that are registered in this Scene
    /// </summary>
    /// <returns>string with effects details</returns>
    public string GetRegisteredEffectsInfo()
    {
        var sb = new StringBuilder();
            
        sb.AppendLine("Registered effects:");

        if (EffectsManager != null)
        {
            foreach (var effect in EffectsManager.Effects)
            {
                effect.GetDetailsText(sb);
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private string GetNodeCountsText(SceneNode sceneNode)
    {
        var counts = new Dictionary<Type, int>();

        CountNodeTypes(sceneNode, counts);

        var totalNodesCount = 0;
        var sb = new StringBuilder();
            
        var maxCount = counts.Keys.Select(t => t.Name.Length).Max();

        sb.AppendLine("Different node types:");
        foreach (var keyValuePair in counts)
        {
            sb.AppendFormat("{0} : {1}\r\n", keyValuePair.Key.Name.PadRight(maxCount), keyValuePair.Value);
            totalNodesCount += keyValuePair.Value;
        }

            
        sb.AppendFormat("{0} : {1}\r\n", "Total".PadRight(maxCount), totalNodesCount);

        return sb.ToString();
    }

    private void CountNodeTypes(SceneNode? sceneNode, Dictionary<Type, int> counts)
    {
        if (sceneNode == null)
            return;

        var type = sceneNode.GetType();

        if (!counts.TryGetValue(type, out var count))
            count = 0;

        counts[type] = count + 1;


        if (sceneNode is GroupNode groupNode)
        {
            foreach (var childSceneNode in groupNode)
                CountNodeTypes(childSceneNode, counts);
        }
    }
        
    /// <summary>
    /// This method goes through all defined SceneNode objects inside the RootNode inside the scene and creates a text that contains all unique materials
    /// that are used (where each shared materials is listed only once).
    /// </summary>
    /// <param name="showMaterialDetails">If true, all material details are shown.</param>
    /// <param name="showMaterialUsage">If true, the text also shows information which SceneNodes share each material.</param>
    /// <param name="showFrontMaterials">Specifies whether to show materials from front or standard material slot.</param>
    /// <param name="showBackMaterials">Specifies whether to show materials from back material slot.</param>
    public string GetUsedMaterialsInfo(bool showMaterialDetails = true, 
                                       bool showMaterialUsage   = true, 
                                       bool showFrontMaterials  = true, 
                                       bool showBackMaterials   = true,
                                       bool orderByName         = false)
    {
        var usedMaterialsDictionary = new Dictionary<Material, List<RenderedNode>>();

        void GroupByMaterial(SceneNode renderedNode)
        {
            var frontMaterial = (renderedNode as ModelNode)?.Material;
            var backMaterial  = (renderedNode as IBackMaterialNode)?.BackMaterial;

            void AddMaterial(Material? material)
            {
                if (material == null)
                    return;

                var materialNodesUsageList = usedMaterialsDictionary.GetOrAdd(material, () => new());
                materialNodesUsageList.Add((RenderedNode)renderedNode);
            }

            if (showFrontMaterials)
                AddMaterial(frontMaterial);
                
            if (showBackMaterials)
                AddMaterial(backMaterial);
        }

        // go through all rendered nodes and add the information to the usedMaterialsDictionary
        RootNode.ForEachChild<RenderedNode>(GroupByMaterial);
            
        var usedMaterialsList = orderByName 
                                ? usedMaterialsDictionary.Keys.OrderBy(m => m.Name).ThenBy(material => material.Id).ToList()
                                : usedMaterialsDictionary.Keys.OrderBy(material => material.Id).ToList();

        var sb = new StringBuilder();

        if (showMaterialDetails)
        {
            sb.AppendLine($"{usedMaterialsList.Count} unique materials (and shared materials are dumped only once):\r\n");

            foreach (var material in usedMaterialsList)
            {
                material.GetDetailsText(sb, showDirtyFlags: true, showVersion: true, showGpuHandles: false);
                sb.AppendLine();
            }
        }

        if (showMaterialUsage)
        {
            if (showMaterialDetails)
                sb.AppendLine(); // empty line

            sb.AppendLine($"MATERIALS USAGE\r\n" +
                               $"------------------------\r\n");

            foreach (var material in usedMaterialsList)
            {
                var materialNodesUsageList = usedMaterialsDictionary[material];

                sb.Append(material.GetType().Name);
                sb.Append("(ID: ");
                sb.Append(material.Id);
                sb.Append(") ");

                if (!string.IsNullOrEmpty(material.Name))
                {
                    sb.Append("'");
                    sb.Append(material.Name);
                    sb.Append("' ");
                }

                sb.Append("is referenced ");

                for (var i = 0; i < materialNodesUsageList.Count; i++)
                {
                    var materialNode = materialNodesUsageList[i];

                    sb.Append("by ");
                    sb.Append(materialNode.GetType().Name);
                    sb.Append("(ID: ");
                    sb.Append(materialNode.Id);
                    sb.Append(") ");

                    if (!string.IsNullOrEmpty(materialNode.Name))
                    {
                        sb.Append("'");
                        sb.Append(materialNode.Name);
                        sb.Append("' ");
                    }

                    if (i < materialNodesUsageList.Count - 1)
                        sb.Append(", ");
                }

                sb.AppendLine();
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }
    #endregion

}
