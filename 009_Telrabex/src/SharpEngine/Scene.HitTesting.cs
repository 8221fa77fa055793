using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.ObjFile;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine;

public partial class Scene : ComponentBase, ICacheProvider
{
    /// <summary>
    /// RemoveRenderingLayer removes the RenderingLayer from the Scene.
    /// </summary>
    /// <param name="renderingLayerToRemove">RenderingLayer to remove</param>
    /// <returns>True when the RenderingLayer was removed or false if the RenderingLayer is not part of the Scene's RenderingLayers.</returns>
    public bool RemoveRenderingLayer(RenderingLayer renderingLayerToRemove)
    {
        if (renderingLayerToRemove == null || renderingLayerToRemove.ParentScene == null)
            return false;

        if (!ReferenceEquals(renderingLayerToRemove.ParentScene, this))
            throw new ArgumentException("RenderingLayer " + renderingLayerToRemove.Name + " is part of another Scene.");

        if (!renderingLayerList.Contains(renderingLayerToRemove))
            return false;

        renderingLayerList.Remove(renderingLayerToRemove);

        renderingLayerToRemove.ParentScene = null;
        RenderingLayers = new ReadOnlyCollection<Telrabex.SharpEngine.RenderingLayers.RenderingLayer>(renderingLayerList);

        NotifyChange(SceneDirtyFlags.RenderingLayersChanged);
        return true;
    }

    /// <summary>
    /// Call SortRenderingLayers method to sort the RenderingLayers that return true in the IsSortingEnabled property.
    /// <para>
    /// Sorting is performed only if the IsSortOrderDirty property of the RenderingLayer is set to true or if some other conditions are met.
    /// </para>
    /// </summary>
    /// <returns>True if at leas one RenderingLayer was sorted or false if all RenderingLayers don't need sorting</returns>
    public bool SortRenderingLayers(RenderingContext renderingContext)
    {
        var wasAnyLayerSorted = false;
        var usedCamera = renderingContext.UsedCamera;
        if (usedCamera == null)
            return false;

        var renderingLayers = renderingContext.Scene.RenderingLayers;
        var renderingLayersCount = renderingLayers.Count;

        var isFirstSceneView = false;
        lock (sceneViews!)
        {
			isFirstSceneView = sceneViews.Count > 0 && ReferenceEquals(renderingContext.SceneView, sceneViews[0]);
		}
		
        for (var i = 0; i < renderingLayersCount; i++)
        {
            if (renderingLayers[i] is not ISortedRenderingLayer sortedRenderingLayer || renderingLayers[i].Count == 0 || !sortedRenderingLayer.IsSortingEnabled)
                continue;

            // With multiple SceneViews we sort by camera distance only for the first SceneView and only if the camera has been changed
            if (!sortedRenderingLayer.IsSortOrderDirty &&
                (!IsTransparencySortingEnabled ||
                 sortedRenderingLayer.SortingType != Telrabex.SharpEngine.RenderingLayers.SortedRenderingLayer.RenderingLayerSortTypes.CameraDistance ||
                 !isFirstSceneView ||
                 (renderingContext.SceneViewDirtyFlags & SceneViewDirtyFlags.CameraChanged) == SceneViewDirtyFlags.None)
                &&
                (!IsMaterialSortingEnabled ||
                 sortedRenderingLayer.SortingType != Telrabex.SharpEngine.RenderingLayers.SortedRenderingLayer.RenderingLayerSortTypes.Material ||
                 (renderingContext.SceneDirtyFlags & (SceneDirtyFlags.MaterialBufferChanged | SceneDirtyFlags.MaterialChanged | SceneDirtyFlags.MaterialComplexChange | SceneDirtyFlags.MaterialIndexChanged)) == SceneDirtyFlags.None)
               )
            {
                continue;
            }

            var wasSorted = sortedRenderingLayer.Sort(renderingContext, usedCamera, false); // call the SortedRenderingLayer.Sort method

            if (wasSorted)
            {
                NotifyChange(SceneDirtyFlags.RenderingLayerSorted);
                wasAnyLayerSorted = true;
            }
        }

        return wasAnyLayerSorted;
    }

    #region Cache handling
    #region CacheObject
    /// <summary>
    /// CacheObject can be used to store an object (Mesh, Material, ObjFileData, GpuImage ...) that will be used by the Scene (SceneNode).
    /// <para>
    /// The Scene takes ownership of the object and when the Scene is disposed then the cached objects are also Disposed (for the objects that implement IDisposable).
    /// </para>
    /// <para>
    /// Cached object is removed from the cache when the Scene is disposed or when RemoveCachedObject is calles with the same key.
    /// </para>
    /// </summary>
    /// <param name="key">A string value that can be used later to get the cached object. The "key" value need to be unique for a single scene.</param>
    /// <param name="objectToCache">The object that should be cached the the scene (for example Mesh, Material, ObjFileData, GpuImage ...)</param>
    /// <exception cref="ArgumentNullException">Throws ArgumentNullException if the key is null</exception>
    /// <exception cref="InvalidOperationException">Throws InvalidOperationException if a Mesh that belongs to another Scene is cached or if the Mesh or GpuImage is already cached with some other key.</exception>
    /// <example>
    /// The following example shows how to cache a Mesh that is used by two scene nodes.
    /// <code>
    /// var mesh = MeshFactory.CreateCylinderMesh(new Vector3(0, 0, 0), new Vector3(0, 0, 1), radius: 10);
    /// Scene.CacheObject("CylinderMesh", mesh); // takes the ownership of the Mesh to dispose it when the scene is disposed
    ///
    /// var blueMeshModel3D = new MeshModelNode(mesh, blueMaterial);
    /// var redMeshModel3D = new MeshModelNode(mesh, redMaterial);
    ///
    /// Scene.RootNode.Add(blueMeshModel3D);
    /// Scene.RootNode.Add(redMeshModel3D);
    /// </code>
    /// </example>
    public void CacheObject(string key, object? objectToCache)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (objectToCache == null)
        {
            RemoveCachedObject(key);
            return;
        }

        // If we cache a new  Mesh to the Scene, it means that this mesh will be disposed by the scene when the scene is diposed
        // In that case the mesh should not belong also to another resource
        if (objectToCache is Mesh objectToCacheAsMesh)
        {
            if (objectToCacheAsMesh.Scene != null && !ReferenceEquals(objectToCacheAsMesh.Scene, this))
                throw new InvalidOperationException("Cannot cache the Mesh with key " + key + " because this mes belongs to another Scene");

            if (objectToCacheAsMesh.IsSceneCached)
            {
                lock (cachedObjects)
                {
                    if (!cachedObjects.ContainsKey(key))
                        throw new InvalidOperationException("Cannot cache the Mesh with key " + key + " because the Mesh is already cached with some other key.");
                }

                // If the mesh is already cached, return
                return;
            }

            objectToCacheAsMesh.EnterSceneCache();
        }
        else if (objectToCache is GpuImage objectToCacheAsGpuImage)
        {
            if (objectToCacheAsGpuImage.IsSceneCached)
            {
                lock (cachedObjects)
                {
                    if (!cachedObjects.ContainsKey(key))
                        throw new InvalidOperationException("Cannot cache the GpuImage with key " + key + " because the GpuImage is already cached with some other key.");
                }

                // If the GpuImage is already cached, return
                return;
            }

            objectToCacheAsGpuImage.SetSceneCached();
        }
        else if (objectToCache is ObjFileData objectToCacheAsObjFileData)
        {
            // Mark also the Meshes in each ObjMeshGroup
            foreach (var objMesh in objectToCacheAsObjFileData.Meshes)
            {
                foreach (var childGroup in objMesh.ChildMeshGroups)
                {
                    childGroup.Mesh?.EnterSceneCache();
                }
            }
        }

        lock (cachedObjects)
        {
            cachedObjects[key] = objectToCache;
        }
    }

    /// <summary>
    /// Removes the object from the cache that was set with the same key
    /// </summary>
    /// <param name="key">Key that was used to store the object in the cache</param>
    /// <returns>True if the object was removed from the cache or false if there was no object in the cache with the specified key</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public bool RemoveCachedObject(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        bool wasCachedObjectRemoved;
        lock (cachedObjects)
        {
            wasCachedObjectRemoved = cachedObjects.Remove(key, out var cachedObject);
            if (cachedObject is Mesh objectToCacheAsMesh)
                objectToCacheAsMesh.ExitSceneCache();
            else if (cachedObject is GpuImage objectToCacheAsGpuImage)
                objectToCacheAsGpuImage.ClearSceneCached();
            else if (cachedObject is ObjFileData objectToCacheAsObjFileData)
            {
                foreach (var objMesh in objectToCacheAsObjFileData.Meshes)
                {
                    foreach (var childGroup in objMesh.ChildMeshGroups)
                    {
                        childGroup.Mesh?.ExitSceneCache();
                    }
                }
            }
        }

        return wasCachedObjectRemoved;
    }

    /// <summary>
    /// Gets a cached object from the cache storage that was previously stored with the CacheObject method.
    /// </summary>
    /// <param name="key">Key that was used to store the object in the cache</param>
    /// <typeparam name="T">Type of the returned object</typeparam>
    /// <returns>Cached object or default</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public T? GetCachedObject<T>(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        object? cachedObject;
        lock (cachedObjects)
        {
            if (!cachedObjects.TryGetValue(key, out cachedObject))
                cachedObject = null;
        }

        if (cachedObject is T cachedResult)
            return cachedResult;

        return default(T);
    }
    #endregion

    #region ReleaseCachedObjects
    private void ReleaseCachedObjects(bool callDispose) // callDispose is set only Scene.Dispose
    {
        lock (cachedObjects)
        {
            foreach (var cachedObject in cachedObjects.Values)
            {
                if (cachedObject is Mesh objectToCacheAsMesh)
                {
                    if (!objectToCacheAsMesh.IsDisposed)
                    {
                        if (callDispose)
                            objectToCacheAsMesh.DisposeFromSceneCache();
                        else
                            objectToCacheAsMesh.ExitSceneCache();
                    }
                }
                else if (cachedObject is GpuImage objectToCacheAsGpuImage)
                {
                    if (!objectToCacheAsGpuImage.IsDisposed)
                    {
                        if(callDispose)
                            objectToCacheAsGpuImage.ReleaseSceneCache();
                        else
                            objectToCacheAsGpuImage.ClearSceneCached();
                    }
                }
                else if (callDispose) // Other objects can be disposed only if called from the scene disposing
                {
                    if (cachedObject is IDisposable disposable)
                    {
                        // If this object implements IComponentBase interface and it is already disposed, then do not call Dispose.
                        if (cachedObject is not IComponentBase cachedComponent || !cachedComponent.IsDisposed)
                            disposable.Dispose();
                    }
                }
            }

            cachedObjects.Clear();
        }
    }
    #endregion

    #endregion


    /// <summary>
    /// Sets the color of the ambient light.
    /// </summary>
    /// <remarks>
    /// The SetAmbientLight method finds the existing AmbientLight and changes its Color property or, if the Scene does not contain an AmbientLight, a new AmbientLight is added to the scene.
    /// <para>
    /// If the scene contains multiple AmbientLights, then all but the first light are removed.
    /// </para>
    /// </remarks>
    /// <param name="intensity">value between 0 and 1 that specifies the ambient light intensity</param>
    public void SetAmbientLight(float intensity)
    {
        if (intensity < 0)
            intensity = 0;
        if (intensity > 1)
            intensity = 1;

        SetAmbientLight(new Color3(intensity, intensity, intensity));
    }

    /// <summary>
    /// Sets the color of the ambient light.
    /// </summary>
    /// <remarks>
    /// The SetAmbientLight method finds the existing AmbientLight and changes its Color property or, if the Scene does not contain an AmbientLight, a new AmbientLight is added to the scene.
    /// <para>
    /// If the scene contains multiple AmbientLights, then all but the first light are removed.
    /// </para>
    /// </remarks>
    /// <param name="ambientLightColor"></param>
    public void SetAmbientLight(Color3 ambientLightColor)
    {
        List<int>? indicesToRemove = null;
        AmbientLight? firstAmbientLight = null;

        // Find Ambient light
        // If the scene contains multiple AmbientLights, then all but the first light are removed.
        for (var i = 0; i < Lights.Count; i++)
        {
            if (Lights[i] is AmbientLight ambientLight)
            {
                if (firstAmbientLight == null)
                {
                    firstAmbientLight = ambientLight;
                }
                else
                {
                    indicesToRemove ??= [];
                    indicesToRemove.Add(i);
                }
            }
        }

        if (firstAmbientLight == null)
        {
            // If no AmbientLight found, create a new AmbientLight
            firstAmbientLight = new AmbientLight(ambientLightColor);
            Lights.Add(firstAmbientLight);
        }
        else
        {
            firstAmbientLight.Color = ambientLightColor;
        }

        if (indicesToRemove != null)
        {
            for (var i = indicesToRemove.Count - 1; i >= 0; i--)
            {
                Lights.RemoveAt(indicesToRemove[i]);
            }
        }
    }

    /// <summary>
    /// Returns the color of the ambient light
    /// </summary>
    /// <remarks>
    /// The GetAmbientLightColor method searches for all AmbientLights in the scene and combines their colors into a single Color3.
    /// <para>
    /// If multiple lights are found in the scene then the all AmbientLights colors are combined into a single Color3 object.
    /// </para>
    /// <para>
    /// If no AmbientLight is defined in the scene then this method returns black color.
    /// </para>
    /// </remarks>
    /// <returns></returns>
    public Color3 GetAmbientLightColor()
    {
        // If multiple lights are found in the scene then all AmbientLights are combined into a single Color3 object.

        var totalAmbientLight = Color3.Black;

        for (var i = 0; i < Lights.Count; i++)
        {
            if (Lights[i] is AmbientLight ambientLight)
            {
                totalAmbientLight = Color3.Add(totalAmbientLight, ambientLight.Color);
            }
        }

        totalAmbientLight.Saturate();
        return totalAmbientLight;
    }

    /// <summary>
    /// Returns the intensity of the ambient light.
    /// </summary>
    /// <remarks>
    /// The GetAmbientLightIntensity method searches for all AmbientLights in the scene and combines their intensities into a single float value.
    /// <para>
    /// If no AmbientLight is defined in the scene then this method returns 0.
    /// </para>
    /// </remarks>
    /// <returns></returns>
    public float GetAmbientLightIntensity()
    {
        // If multiple lights are found in the scene then all AmbientLights are combined into a single Color3 object.

        var totalAmbientLight = GetAmbientLightColor();
        return (totalAmbientLight.Red + totalAmbientLight.Green + totalAmbientLight.Blue) / 3;
    }

    #region HitTesting
    /// <summary>
    /// Performs hit-testing on scene nodes and returns the closest SceneNode object that was hit by the ray.
    /// <para>
    /// This method performs hit-testing from the closest to the farthest scene nodes and stops testing when the first object is hit.
    /// </para>
    /// <para>
    /// This method returns the object that was hit and the point of hit (in <see cref="RayHitTestResult.HitPosition2D"/>) in the SceneView's coordinate system.
    /// <para>
    /// The ray can be created with the <see cref="SceneView.GetRayFromMousePos"/> method
    /// </para>
    /// </para>
    /// <para>
    /// The hit-testing is performed only for SceneNodes that have a HitTestSource assigned to it.
    /// If HitTestSource of the scene node is null, the scene node is not considered/included in the hit-testing.
    /// </para>
    /// <para>
    /// To determine on which scene nodes the hit-testing is performed, a rootSceneNode can bet set.
    /// The hit-testing is then performed only on this rootSceneNode and its "child scene nodes" (unlimited levels).
    /// If the rootSceneNode is null then the hit-testing is performed on the SceneView's SceneNode.
    /// </para>
    /// </summary>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="rootSceneNode">The root scene node on which the hit-testing is performed. If this parameter is null (default value) then the hit-testing is performed on the whole scene (RootNode).</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    /// <returns><see cref="RayHitTestResult"/> oject that represents a hit-test result.
    /// <para>
    /// If an object was hit, this method returns an object of type <see cref="RayHitTestResult"/> and sets his SceneNode property to the SceneNode that was hit with the ray.
    /// </para>
    /// <para>
    /// If no object was hit, this method return null.
    /// </para>
    /// </returns>
    public RayHitTestResult? GetClosestHitObject(Ray ray, SceneNode? rootSceneNode = null, HitTestOptions? customHitTestOptions = null)
    {
        if (IsDisposed)
            return null;

        rootSceneNode ??= RootNode;

        var hitTestOptions = customHitTestOptions ?? DefaultHitTestOptions;

        ray.NormalizeDirection();

        if ((DirtyFlags & RequireUpdateBeforeHitTestingFlags) != 0 && !hitTestOptions.PreventCallingUpdateBeforeHitTesting)
        {
            try
            {
                Update(forceUpdateAll: false); // calling Update will perform internal update of all SceneNodes and Meshes
            }
            catch (Exception ex)
            {
                Log.Error?.Write(FullTypeName, Id, "Error when calling Update before HitTest. Error message: " + ex.Message, ex);
            }
        }

        var hitTestContext = Interlocked.Exchange(ref cachedHitTestContext, null) ?? new HitTestContext(this); // get or create hit-testing context

        hitTestContext.HitTestOptions = hitTestOptions;
        hitTestContext.Ray = ray;

        CollectAndSortHits(rootSceneNode, hitTestContext); // all hittable scene nodes are collected in HitTestContext.hitCandidates

        var hitResult = SelectClosestHitResult(hitTestContext); // finds the closest hit result from the hittable scene nodes

        hitTestContext.ClearHits();
        cachedHitTestContext = hitTestContext; // we can reuse the hitTestContext immediately as all hit test results are stored in created RayHitTestResult objects.

        return hitResult;
    }

    /// <summary>
    /// This method returns all the hit objects (hit result for each hit object) at the specified ray position (which is defined with a ray that is calculated with the SceneView's GetRayFromMousePos method) in no specified order.
    /// <para>
    /// This method performs hit-testing from the closest to the farthest objects but will report all objects that were hit and not just the first one.
    /// </para>
    /// <para>
    /// The result is a list of the object (scene nodes) that were hit and the point of hit (in <see cref="RayHitTestResult.HitPosition2D"/>) in the SceneView's coordinate system.
    /// <para>
    /// The ray can be created with the <see cref="SceneView.GetRayFromMousePos"/> method
    /// </para>
    /// </para>
    /// <para>
    /// The hit-testing is performed only for SceneNodes that have a HitTestSource assigned to it.
    /// If HitTestSource of the scene node is null, the scene node is not considered/included in the hit-testing.
    /// </para>
    /// <para>
    /// This method calls the <see cref="GetAllHitObjects(List{RayHitTestResult},Telrabex.SharpEngine.Common.Ray,Telrabex.SharpEngine.SceneNodes.SceneNode?,Telrabex.SharpEngine.Common.HitTestOptions?)"/> method.
    /// </para>
    /// </summary>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="rootSceneNode">The root scene node on which the hit-testing is performed. If this parameter is null (default value) then the hit-testing is performed on the whole scene (RootNode).</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    /// <returns>
    /// Returns List of <see cref="RayHitTestResult"/> that was hit by the ray that was created from the specified mouse position.
    /// If no scene node is hit or hit testing is not enabled then the returned List is empty. The returned List is never null.
    /// </returns>
    public List<RayHitTestResult> GetAllHitObjects(Ray ray, SceneNode? rootSceneNode = null, HitTestOptions? customHitTestOptions = null)
    {
        var allHitResults = new List<RayHitTestResult>();

        GetAllHitObjects(allHitResults, ray, rootSceneNode, customHitTestOptions);

        return allHitResults;
    }

    /// <summary>
    /// This method returns all the hit objects (hit result for each hit object) at the specified ray position (which is defined with a ray that is calculated with the SceneView's GetRayFromMousePos method) in no specified order.
    /// <para>
    /// This method performs hit-testing from the closest to the farthest objects but will report all objects that were hit and not just the first one.
    /// </para>
    /// <para>
    /// The result is a list of the object (scene nodes) that were hit and the point of hit (in <see cref="RayHitTestResult.HitPosition2D"/>) in the SceneView's coordinate system.
    /// <para>
    /// The ray can be created with the <see cref="SceneView.GetRayFromMousePos"/> method
    /// </para>
    /// </para>
    /// <para>
    /// The hit-testing is performed only for SceneNodes that have a HitTestSource assigned to it.
    /// If HitTestSource of the scene node is null, the scene node is not considered/included in the hit-testing.
    /// </para>
    /// <para>
    /// To determine on which scene nodes the hit-testing is performed, a rootSceneNode can bet set.
    /// The hit-testing is then performed only on this rootSceneNode and its "child scene nodes" (unlimited levels).
    /// If the rootSceneNode is null then the hit-testing is performed on the SceneView's SceneNode.
    /// </para>
    /// </summary>
    /// <param name="allHitResults">If not null, hit result for all hit objects are added to this list in no specified order.</param>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="rootSceneNode">The root scene node on which the hit-testing is performed. If this parameter is null (default value) then the hit-testing is performed on the whole scene (RootNode).</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    public void GetAllHitObjects(List<RayHitTestResult> allHitResults, Ray ray, SceneNode? rootSceneNode = null, HitTestOptions? customHitTestOptions = null)
    {
        ArgumentNullException.ThrowIfNull(allHitResults);

        if (IsDisposed)
            return;

        rootSceneNode ??= RootNode;

        var hitTestOptions = customHitTestOptions ?? DefaultHitTestOptions;

        ray.NormalizeDirection();

        if ((DirtyFlags & RequireUpdateBeforeHitTestingFlags) != 0 && !hitTestOptions.PreventCallingUpdateBeforeHitTesting)
        {
            try
            {
                Update(forceUpdateAll: false); // calling Update will perform internal update of all SceneNodes and Meshes
            }
            catch (Exception ex)
            {
                Log.Error?.Write(FullTypeName, Id, "Error when calling Update before HitTest. Error message: " + ex.Message, ex);
            }
        }

        var hitTestContext = Interlocked.Exchange(ref cachedHitTestContext, null) ?? new HitTestContext(this); // get or create hit-testing context

        hitTestContext.HitTestOptions = hitTestOptions;
        hitTestContext.Ray = ray;

        CollectAndSortHits(rootSceneNode, hitTestContext); // all hittable scene nodes are collected in HitTestContext.hitCandidates

        CollectAllHits(hitTestContext, allHitResults); // all hit results are added to allHitResults

        hitTestContext.ClearHits();
        cachedHitTestContext = hitTestContext; // we can reuse the hitTestContext immediately as all hit test results are stored in created RayHitTestResult objects.
    }

    /// <summary>
    /// Performs hit-testing on the specified scene node (scene node is also tested against all child nodes).
    /// <para>
    /// This method performs hit-testing to determine on which triangle of the scene node's mesh is the ray hit.
    /// </para>
    /// <para>
    /// This method returns the object that was hit and the point of hit (in <see cref="RayHitTestResult.HitPosition2D"/>) in the SceneView's coordinate system.
    /// <para>
    /// The ray can be created with the <see cref="SceneView.GetRayFromMousePos"/> method
    /// </para>
    /// </para>
    /// <para>
    /// The hit-testing is performed only for SceneNodes that have a HitTestSource assigned to it.
    /// If HitTestSource of the scene node is null, the scene node is not considered/included in the hit-testing.
    /// </para>
    /// </summary>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="sceneNode">SceneNode on which the hit-testing is performed</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    /// <returns><see cref="RayHitTestResult"/> oject that represents a hit-test result.
    /// <para>
    /// If an object was hit, this method returns an object of type <see cref="RayHitTestResult"/> and sets his SceneNode property to the SceneNode that was hit with the ray.
    /// </para>
    /// <para>
    /// If no object was hit, this method return null.
    /// </para>
    /// </returns>
    public RayHitTestResult? HitTestSceneNode(Ray ray, SceneNode sceneNode, HitTestOptions? customHitTestOptions = null)
    {
        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        if (!sceneNode.IsVisible)
            return null;

        if (IsDisposed)
            return null;

        ray.NormalizeDirection();

        RayHitTestResult? hitResult;

        if (ray.RayIntersectsBox(ref sceneNode.WorldBoundingBox, out var rayIntersectsBoxDistance))
        {
            var hitTestContext = Interlocked.Exchange(ref cachedHitTestContext, null) ?? new HitTestContext(this); // get or create hit-testing context

            hitTestContext.HitTestOptions = customHitTestOptions ?? DefaultHitTestOptions;
            hitTestContext.Ray = ray;

            hitResult = HitTestSceneNode2(sceneNode, hitTestContext, checkHits: false);

            hitTestContext.ClearHits();
            cachedHitTestContext = hitTestContext; // we can reuse the hitTestContext immediately as all hit test results are stored in created RayHitTestResult objects.
        }
        else
        {
            hitResult = null;
        }

        return hitResult;
    }



    /// <summary>
    /// This method returns all bounding boxes of the scene nodes that were hit with the ray.
    /// The bounding boxes are already transformed to world coordinates, axis alligned and form a list of SceneNode objects that contain the bounding box in WorldBoundingBox property.
    /// The sceneNodes are arranged from closest to the farthest from ray's origin.
    /// <para>
    /// This method can be used when a ray is compared against a scene node and we want to get an approximate again without decomposing the mesh into triangles.
    /// To actually test if a triangle was hit, the <see cref="GetClosestHitObject(Telrabex.SharpEngine.Common.Ray,Telrabex.SharpEngine.SceneNodes.SceneNode?,Telrabex.SharpEngine.Common.HitTestOptions?)"/> method must be called.
    /// </para>
    /// <para>
    /// To determine on which scene nodes the hit-testing is performed, a rootSceneNode can bet set.
    /// The hit-testing is then performed only on this rootSceneNode and its "child scene nodes" (unlimited levels).
    /// If the rootSceneNode is null then the hit-testing is performed on the whole scene (the RootNode) are tested.
    /// </para>
    /// </summary>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="rootSceneNode">The root scene node on which the hit-testing is performed. If this parameter is null (default value) then the hit-testing is performed on the whole scene (RootNode).</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    /// <returns>
    /// Returns List of <see cref="SceneNode"/> that was hit by the ray that was created from the specified mouse position.
    /// If no scene node is hit or hit testing is not enabled then the returned List is empty. The returned List is never null.
    /// </returns>
    public List<SceneNode> GetHitSceneNodeBounds(Ray ray, SceneNode? rootSceneNode = null, HitTestOptions? customHitTestOptions = null)
    {
        rootSceneNode ??= RootNode;

        ray.NormalizeDirection();

        var hitTestContext = Interlocked.Exchange(ref cachedHitTestContext, null) ?? new HitTestContext(this); // get or create hit-testing context

        hitTestContext.HitTestOptions = customHitTestOptions ?? DefaultHitTestOptions;
        hitTestContext.Ray = ray;

        CollectAndSortHits(rootSceneNode, hitTestContext); // all hittable scene nodes are collected in HitTestContext.hitCandidates


        List<SceneNode> hitSceneNodes;

        var hittableSceneNodeData = hitTestContext.hitCandidates;
        if (hittableSceneNodeData.Count > 0)
        {
            var itemsCount = hittableSceneNodeData.Count;
            hitSceneNodes = new List<SceneNode>(itemsCount);

            for (var i = 0; i < itemsCount; i++)
            {
                hitSceneNodes.Add(hittableSceneNodeData[i].CandidateNode);
            }
        }
        else
        {
            hitSceneNodes = new List<SceneNode>();
        }

        hitTestContext.ClearHits();
        cachedHitTestContext = hitTestContext; // we can reuse the hitTestContext immediately as all hit test results are stored in created RayHitTestResult objects.

        return hitSceneNodes;
    }

    /// <summary>
    /// This method returns all bounding boxes of the scene nodes that were hit with the ray.
    /// The bounding boxes are already transformed to world coordinates, axis alligned and are returned in the hitSceneNodes list (that will be cleared at the beginning).
    /// The sceneNodes are arranged from closest to the farthest from ray's origin.
    /// <para>
    /// This method can be used when a ray is compared against a scene node and we want to get an approximate again without decomposing the mesh into triangles.
    /// To actually test if a triangle was hit, the <see cref="GetClosestHitObject(Telrabex.SharpEngine.Common.Ray,Telrabex.SharpEngine.SceneNodes.SceneNode?,Telrabex.SharpEngine.Common.HitTestOptions?)"/> method must be called.
    /// </para>
    /// <para>
    /// To determine on which scene nodes the hit-testing is performed, a rootSceneNode can bet set.
    /// The hit-testing is then performed only on this rootSceneNode and its "child scene nodes" (unlimited levels).
    /// If the rootSceneNode is null then the hit-testing is performed on the whole scene (the RootNode) are tested.
    /// </para>
    /// </summary>
    /// <param name="hitSceneNodes">List that will be filled with SceneNode. When the method returns this list will contain SceneNode objects for all bounding boxes that were hit with the ray.</param>
    /// <param name="ray"><see cref="Ray"/> that is used to perform the hit-testing</param>
    /// <param name="rootSceneNode">The root scene node on which the hit-testing is performed. If this parameter is null (default value) then the hit-testing is performed on the whole scene (RootNode).</param>
    /// <param name="customHitTestOptions"><see cref="HitTestOptions"/> object that is used to determine hot to perform the hit-testing.
    /// If null is passed the SceneView's DefaultHitTestOptions are used.</param>
    public void GetHitSceneNodeBounds(List<SceneNode> hitSceneNodes, Ray ray, SceneNode? rootSceneNode = null, HitTestOptions? customHitTestOptions = null)
    {
        ArgumentNullException.ThrowIfNull(hitSceneNodes);

        hitSceneNodes.Clear();

        rootSceneNode ??= RootNode;

        ray.NormalizeDirection();

        var hitTestContext = Interlocked.Exchange(ref cachedHitTestContext, null) ?? new HitTestContext(this); // get or create hit-testing context

        hitTestContext.HitTestOptions = customHitTestOptions ?? DefaultHitTestOptions;
        hitTestContext.Ray = ray;

        CollectAndSortHits(rootSceneNode, hitTestContext); // all hittable scene nodes are collected in HitTestContext.hitCandidates

        var hittableSceneNodeData = hitTestContext.hitCandidates;
        if (hittableSceneNodeData.Count > 0)
        {
            var itemsCount = hittableSceneNodeData.Count;

            for (var i = 0; i < itemsCount; i++)
            {
                hitSceneNodes.Add(hittableSceneNodeData[i].CandidateNode);
            }
        }

        hitTestContext.ClearHits();
        cachedHitTestContext = hitTestContext; // we can reuse the hitTestContext immediately as all hit test results are stored in created RayHitTestResult objects.
    }



    /// <summary>
    /// This method performs hit-testing on the hittable scene nodes from the HitTestContext (sorted by distance from ray origin) and returns the closest hit result.
    /// <para>
    /// Hit results on the Overlay rendering layer have the highest priority, then hit results on the Normal rendering layer and then hit results on the Background rendering layer.
    /// For hit results with the same priority, the result that is closer to the ray origin is used.
    /// </para>
    /// <para>
    /// When no Overlay rendering layer is used and the best hit result is not on the Background rendering layer, hit-testing stops after the next hittable scene node is farther away from the ray origin than the currently best hit result.
    /// </para>
    /// </summary>
    /// <param name="hitTestContext">The hit test context that contains data about performed hit-testing.</param>
    /// <returns>The closest hit test result or null when no object was hit.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private RayHitTestResult? SelectClosestHitResult(HitTestContext hitTestContext)
    {
        var overlayRenderingLayer = hitTestContext.HitTestOptions.OverlayRenderingLayer;
        var useOverlayLayer = overlayRenderingLayer != null && overlayRenderingLayer.Count > 0;

        var backgroundRenderingLayer = hitTestContext.HitTestOptions.BackgroundRenderingLayer;
        var useBackgroundLayer = backgroundRenderingLayer != null && backgroundRenderingLayer.Count > 0;


        var bestDistance = float.MaxValue;
        var bestRenderingLayerPriority = int.MaxValue;
        RayHitTestResult? bestHitResult = null;

        var hittableSceneNodes = hitTestContext.hitCandidates; // this list is sorted by distance from origin

        for (var i = 0; i < hittableSceneNodes.Count; i++)
        {
            var hittableSceneNodeData = hittableSceneNodes[i];

            var sceneNode = hittableSceneNodeData.CandidateNode;

            var hitResult = HitTestSceneNode2(sceneNode, hitTestContext, checkHits: false);
            if (hitResult == null)
                continue;

            var hitResultDistanceFromCamera = hitResult.DistanceToRayOrigin;

            int renderingLayerPriority; // prioritize the found hitResult based if it is in Background rendering layer, Normal rendering layer or in Overlay rendering layer
                                        // If the hittable scene node has a custom rendering layer then the renderingLayerPriority = 0 for the overlay rendering layer and 2 for background rendering layer
            if (useOverlayLayer && hitResult.HitSceneNode is RenderedNode asRenderNode && ReferenceEquals(overlayRenderingLayer, asRenderNode.CustomRenderingLayer))
                renderingLayerPriority = 0;
            else if (useBackgroundLayer && hitResult.HitSceneNode is RenderedNode asRenderNode2 && ReferenceEquals(backgroundRenderingLayer, asRenderNode2.CustomRenderingLayer))
                renderingLayerPriority = 2;
            else
                renderingLayerPriority = 1; // Normal rendering layer

            // Hit point is better if it has a higher rendering layer priority or if it has the same priority and is closer to the ray origin
            if (renderingLayerPriority < bestRenderingLayerPriority || renderingLayerPriority == bestRenderingLayerPriority && hitResultDistanceFromCamera < bestDistance)
            {
                bestDistance = hitResultDistanceFromCamera;
                bestRenderingLayerPriority = renderingLayerPriority;
                bestHitResult = hitResult;

                // We can stop hit-testing when no overlay layer is used, the best hit result is not on the background layer
                // and the next item in hitCandidates has distance bigger than the currently found best hit result
                // (or when this is the last item).
                // Otherwise continue testing other hittable scene node
                if (!useOverlayLayer && renderingLayerPriority == 1 &&
                    (((i + 1) < hittableSceneNodes.Count && hittableSceneNodes[i + 1].DistanceToCamera >= bestDistance)
                     || (i == hittableSceneNodes.Count - 1)))
                {
                    break;
                }
            }
        }

        return bestHitResult;
    }

    /// <summary>
    /// This method returns all hit objects (scene nodes) without any transparency sorting.
    /// </summary>
    /// <param name="hitTestContext">HitTestContext that is used for hit testing (hitCandidates are used) and that holds the PreviousHitResult</param>
    /// <param name="allHitResults">List of RayHitTestResult that will hold the hit results</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CollectAllHits(HitTestContext hitTestContext, List<RayHitTestResult> allHitResults)
    {
        var hittableSceneNodes = hitTestContext.hitCandidates; // this list is sorted by distance from origin
        for (var i = 0; i < hittableSceneNodes.Count; i++)
        {
            var hittableSceneNodeData = hittableSceneNodes[i];
            var sceneNode = hittableSceneNodeData.CandidateNode;

            var hitResult = HitTestSceneNode2(sceneNode, hitTestContext, checkHits: true);
            if (hitResult != null)
            {
                allHitResults.Add(hitResult);

                // With multi-hit testing we can get multiple hit result from the same triangle.
                // The first hit with a node will give us first hit result and the PreviousHitResult.
                // We need to repeat hit-testing for each of the hit results until the result points to a different triangle.
                if (!hitTestContext.HitTestOptions.GetOnlyOneHitPerSceneNode)
                {
                    while (true)
                    {
                        hitTestContext.PreviousHitResult = hitResult;

                        hitResult = HitTestSceneNode2(sceneNode, hitTestContext, checkHits: true);
                        if (hitResult == null)
                            break;

                        var lastTriangleIndex = allHitResults[allHitResults.Count - 1].TriangleIndex;
                        if (hitResult.TriangleIndex == lastTriangleIndex)
                        {
                            // In case a RayInstancedHitResult is returned, we need to check HitInstanceIndex and we can continue only if the HitInstanceIndex is also different:
                            var isSameHitItem = true;
                            if (hitResult is RayInstancedHitTestResult currentHitResult)
                            {
                                if (allHitResults[allHitResults.Count - 1] is RayInstancedHitTestResult lastHitResult)
                                {
                                    if (currentHitResult.HitInstanceIndex != lastHitResult.HitInstanceIndex)
                                        isSameHitItem = false;
                                }
                            }

                            if (isSameHitItem) // if the triangle that was hit is the same as the last hit result, then all hit results are created
                                break;
                        }

                        allHitResults.Add(hitResult);
                    }

                    hitTestContext.PreviousHitResult = null;
                }
            }
        }

        // After all hit tests are performed, sort the hit results by distance from ray's origin
        if (allHitResults.Count > 1)
        {
            allHitResults.Sort(CompareByDistance);

            // If hit testing is performed on lines and ReportAllHitTrianglesWhenEdgeIsHit is disabled,
            // we need to remove the additional hit results for other triangles from the same edge.
            if (!hitTestContext.HitTestOptions.ReportAllHitTrianglesWhenEdgeIsHit)
                RemoveDuplicateHits(allHitResults);
        }
    }

    private static int CompareByDistance(RayHitTestResult a, RayHitTestResult b)
    {
        return a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin);
    }

    #endregion
}
