using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine;

/// <summary>
/// Defines a single 3D scene (consisting of RootNode with SceneNode objects that can be attached to the RootNode)
/// that can be rendered into a single or many other scenes.
/// </summary>
/// <remarks>
/// Use <see cref="SceneView"/> object to define a window (with a single swap chain) for a scene rendering.
/// <para>
/// "Scene"s are rendered to the "scene textures" - for example, if a scene is rendered into 2 SceneViews, then the scene is rendered into just a single scene texture.
/// And when many scenes are used, each one is rendered into its scene texture and the final scenes are rebndered into the SceneView's swap chains.
/// </para>
/// </remarks>
/// <seealso cref="SceneView"/>
public partial class Scene : ComponentBase, ICacheProvider, IDisposable
{
    internal void RegisterSceneView(SceneView sceneView)
    {
        lock (sceneViews)
        {
            if (sceneViews.Contains(sceneView))
                return;

            if (sceneView.SwapChainImagesCount > MaxSwapChainImagesCount)
                throw new InvalidOperationException(string.Format(
                    "SceneView.SwapChainImagesCount ({0}) cannot be set to a value that is larger then Scene.MaxFramesInFlight ({1})",
                    sceneView.SwapChainImagesCount, MaxSwapChainImagesCount));

            sceneViews.Add(sceneView);
        }
    }

    internal void UnregisterSceneView(SceneView sceneView)
    {
        lock (sceneViews)
        {
            sceneViews.Remove(sceneView);
        }
    }

    internal void CollectAllRenderingItems(RenderingContext renderingContext)
    {
        for (var i = 0; i < renderingLayerList.Count; i++)
            renderingLayerList[i].Clear();

        BackgroundSpritesRenderingLayer?.Clear();
        OverlaySpritesRenderingLayer?.Clear();

        RootNode.CollectRenderingItems(renderingContext);

        for (var i = 0; i < spriteBatches.Count; i++)
            spriteBatches[i].CollectRenderingItems(renderingContext);

        // Rendering layers changed
        NotifyChange(SceneDirtyFlags.RenderingLayersRecreated);
    }

    /// <summary>
    /// Update gpu resourced according to the currently set scene changes.
    /// This method is automatically called when the scene is set to a SceneView or before a single object is rendered by RenderingControl.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Update(bool forceUpdateAll = false) // Called from SceneView.Update and Scene.Render
    {
        ValidateGpuDevice();

        GpuDevice.CheckIsOnMainThread(null);

        if (isUpdating)
            throw new InvalidOperationException("Scene.Update method cannot be called from multiple background threads (SceneView.Update is already running).");
        isUpdating = true;

        var hasChanges = false;
        try
        {
            if (EngineRuntimeOptions.IsMeshValidationActive && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.BeforeUpdate))
                sceneContext.Validate("Scene: Before Scene.Update");
            
            // Update the tracked materials and return their weak references to the pool
            if (materialReferences.Count > 0)
            {
                for (var i = 0; i < materialReferences.Count; i++)
                {
                    var materialRef = materialReferences[i];
                    if (materialRef.TryGetTarget(out var material))
                    {
                        if (!material.IsDisposed)
                            material.Update();
                    }

                    recycledMaterials.Push(materialRef);
                }

                materialReferences.Clear();
            }

            // Check if there are any pipeline changes
            var newIsSoftShadowsUsed = ShadowRenderingProvider != null;
            if (newIsSoftShadowsUsed != isSoftShadowsUsed)
            {
                isSoftShadowsUsed = newIsSoftShadowsUsed;
                NotifyChange(SceneDirtyFlags.PipelineRecreated);
            }

            if ((DirtyFlags & RequireSceneNodeUpdateDirtyFlags) != 0 || forceUpdateAll)
                RootNode.Update();
            
            for (var i = 0; i < spriteBatches.Count; i++)
                spriteBatches[i].Update();
            
            hasChanges = DirtyFlags != 0;

            if (hasChanges)
            {
                // When some scene changes are found, copy that DirtyFlags to all SceneViews that are attached to this Scene.
                // This is needed to properly update the swap chains because each swap chain is rendered by its own SceneView
                // and for that we need to update all rendering layers (because each rendering layers are shared between SceneViews)
                // and when we render each SceneView, we still need to check if DirtyFlags are set (for that ScenqeView)
                // and re-render the swap chain.
                lock (sceneViews)
                {
                    foreach (var sceneView in sceneViews)
                        sceneView.sceneDirtyFlags |= DirtyFlags;
                }
                    

                // Reset the scene's dirty flags
                ResetDirtyFlags();
            }

            if (EngineRuntimeOptions.IsMeshValidationActive && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterUpdate))
                sceneContext.Validate("Scene: After Scene.Update");
        }
        finally
        {
            isUpdating = false;
        }

        return hasChanges;
    }
    
    /// <summary>
    /// Adds the material to the list of materials that are updated in the next Update call.
    /// A weak reference from the pool of unused weak references is reused when available.
    /// </summary>
    /// <param name="material"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void TrackMaterial(Material material)
    {
        // Get a weak reference from the pool or create a new one
        if (!recycledMaterials.TryPop(out var weakReference))
            weakReference = new WeakReference<Material>(material);
        else
            weakReference.SetTarget(material);

        materialReferences.Add(weakReference);
    }

    private void OnLightsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        NotifyChange(SceneDirtyFlags.LightsCountChanged);

        if (e.NewItems is not null)
            for (var i = 0; i < e.NewItems.Count; i++)
            {
                if (e.NewItems[i] is Light light && ReferenceEquals(light.Scene, this) is false)
                    if (light.Scene is null)
                        light.Scene = this;
                    else
                        throw new InvalidOperationException($"Light {light} is already attached to another Scene.");
            }
    }

    /// <summary>
    /// Checks that the GpuDevice is set.
    /// Throws an exception if the Scene was not yet added to a SceneView.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [MemberNotNull(nameof(GpuDevice))]
    [MemberNotNull(nameof(EffectsManager))]
    [MemberNotNull("_matricesDataBlockPool")]
    internal void ValidateGpuDevice()
    {
        if (GpuDevice is null)
            throw new InvalidOperationException("The Scene does not yet contain a SceneView. Add Scene to SceneView before calling this method.");
    }

    /// <summary>
    /// Called when the current scene is initialized (graphic resources are ready) and attached to a SceneView
    /// </summary>
    protected void OnSceneInitialized()
    {
        if (SceneInitialized is not null)
        {
            SceneInitialized(this, EventArgs.Empty);
            SceneInitialized = null; // SceneInitialized is called only once
        }
    }

    private void CreateRenderingLayers()
    {
        BackgroundRenderingLayer   = new RenderingLayer("BackgroundRenderingLayer", false, false, null);
        ComplexGeometryRenderingLayer = new RenderingLayer("ComplexGeometryRenderingLayer", false, false, null);
        LineGeometryRenderingLayer    = new RenderingLayer("LineGeometryRenderingLayer", false, false, typeof(ThickLineEffect));
        StandardGeometryRenderingLayer = new MaterialSortedRenderingLayer("StandardGeometryRenderingLayer", false, false, typeof(StandardEffect));
        OtherGeometryRenderingLayer   = new MaterialSortedRenderingLayer("OtherGeometryRenderingLayer", false, false, null);
        ForegroundRenderingLayer  = new RenderingLayer("ForegroundRenderingLayer", false, false, null);
        TransparentRenderingLayer = new CameraDistanceSortedRenderingLayer("TransparentRenderingLayer", true, null);
        OverlayRenderingLayer = new RenderingLayer("OverlayRenderingLayer", false, false, null);

        // We need StandardGeometryRenderingLayer has IsSortingEnabled = false,
        // because standard effect with transparency needs to be rendered from the back-to-front order
        // but standard objects with textures or opaque colors should be sorted to minimize texture/material switching
        StandardGeometryRenderingLayer.IsSortingEnabled = false;

        // The order of rendering is defined here
        // Mostly, we add layers at the end and no special sorting is required.
        // We can add any other RenderingLayer in any position in the list by using AddRenderingLayerBefore/AddRenderingLayerAfter methods.
        renderingLayerList = new List<RenderingLayer>(8);
        renderingLayerList.Add(BackgroundRenderingLayer);
        renderingLayerList.Add(ComplexGeometryRenderingLayer);
        renderingLayerList.Add(StandardGeometryRenderingLayer);
        renderingLayerList.Add(OtherGeometryRenderingLayer);
        renderingLayerList.Add(LineGeometryRenderingLayer);
        renderingLayerList.Add(ForegroundRenderingLayer);
        renderingLayerList.Add(TransparentRenderingLayer);
        renderingLayerList.Add(OverlayRenderingLayer);

        foreach (var renderingLayer in renderingLayerList)
            renderingLayer.ParentScene = this;

        SetMaterialSorting(IsMaterialSortingEnabled);
        SetTransparencySorting(IsTransparencySortingEnabled);

        RenderingLayers = new ReadOnlyCollection<RenderingLayer>(renderingLayerList);
    }

    private bool SetMaterialSorting(bool enableSorting)
    {
        var hasChanges = false;
        for (var i = 0; i < renderingLayerList.Count; i++)
        {
            if (renderingLayerList[i] is MaterialSortedRenderingLayer materialSortedRenderingLayer && materialSortedRenderingLayer.IsSortingEnabled != enableSorting)
            {
                materialSortedRenderingLayer.IsSortingEnabled = enableSorting;
                hasChanges = true;
            }
        }

        return hasChanges;
    }

    private bool SetTransparencySorting(bool enableSorting)
    {
        var hasChanges = false;
        for (var i = 0; i < renderingLayerList.Count; i++)
        {
            if (renderingLayerList[i] is CameraDistanceSortedRenderingLayer cameraDistanceSortedRenderingLayer && cameraDistanceSortedRenderingLayer.IsSortingEnabled != enableSorting)
            {
                cameraDistanceSortedRenderingLayer.IsSortingEnabled = enableSorting;
                hasChanges = true;
            }
        }

        return hasChanges;
    }

    /// <summary>
    /// Adds a new RenderingLayer to the scene after the specified RenderingLayer.
    /// <para>
    /// To remove a RenderingLayer after that layer is added to the scene, use newRenderingLayer.Dispone().
    /// </para>
    /// </summary>
    /// <param name="newRenderingLayer">New rendering layer to add to the scene.</param>
    /// <param name="afterRenderingLayer">This RenderingLayers should already be added to the scene.</param>
    /// <exception cref="ArgumentException"></exception>
    public void AddRenderingLayerAfter(RenderingLayer newRenderingLayer, RenderingLayer afterRenderingLayer)
    {
        if (renderingLayerList.Contains(newRenderingLayer))
            throw new ArgumentException("This RenderingLayer is already added to the scene.", nameof(newRenderingLayer));

        if (newRenderingLayer.ParentScene is not null)
            throw new ArgumentException("newRenderingLayer is already added to a scene");

        if (newRenderingLayer is MaterialSortedRenderingLayer materialSortedRenderingLayer)
            materialSortedRenderingLayer.IsSortingEnabled = IsMaterialSortingEnabled;

        if (newRenderingLayer is CameraDistanceSortedRenderingLayer cameraDistanceSortedRenderingLayer)
            cameraDistanceSortedRenderingLayer.IsSortingEnabled = IsTransparencySortingEnabled;


        var foundIndex = afterRenderingLayer is null
            ? 0
            : renderingLayerList.IndexOf(afterRenderingLayer);
        
        if (foundIndex == -1)
            throw new ArgumentException("afterRenderingLayer was not found in list of RenderingLayers.", nameof(afterRenderingLayer));

        if (renderingLayerList.Count == 0 || foundIndex == renderingLayerList.Count - 1)
            renderingLayerList.Add(newRenderingLayer);
        else
            renderingLayerList.Insert(foundIndex + 1, newRenderingLayer);

        newRenderingLayer.ParentScene = this;

        // Create a new instance of RenderingLayer ReadOnlyCollection
        RenderingLayers = new ReadOnlyCollection<RenderingLayer>(renderingLayerList);

        NotifyChange(SceneDirtyFlags.RenderingLayersChanged);
    }

    /// <summary>
    /// Adds a new RenderingLayer to the scene before the specified RenderingLayer.
    /// <para>
    /// To remove a RenderingLayer after that layer is added to the scene, use newRenderingLayer.Dispone().
    /// </para>
    /// </summary>
    /// <param name="newRenderingLayer">New rendering layer to add to the scene.</param>
    /// <param name="beforeRenderingLayer">This RenderingLayers should already be added to the scene.</param>
    public void AddRenderingLayerBefore(RenderingLayer newRenderingLayer, RenderingLayer beforeRenderingLayer)
    {
        if (renderingLayerList.Contains(newRenderingLayer))
            throw new ArgumentException("This RenderingLayer is already added to the scene.", nameof(newRenderingLayer));

        if (newRenderingLayer.ParentScene is not null)
            throw new ArgumentException("newRenderingLayer is already added to a scene.");
        
        if (newRenderingLayer is MaterialSortedRenderingLayer materialSortedRenderingLayer)
            materialSortedRenderingLayer.IsSortingEnabled = IsMaterialSortingEnabled;

        if (newRenderingLayer is CameraDistanceSortedRenderingLayer cameraDistanceSortedRenderingLayer)
            cameraDistanceSortedRenderingLayer.IsSortingEnabled = IsTransparencySortingEnabled;

        var foundIndex = renderingLayerList.IndexOf(beforeRenderingLayer);

        if (foundIndex == -1)
            throw new ArgumentException("beforeRenderingLayer was not found in list of RenderingLayers.", nameof(beforeRenderingLayer));

        renderingLayerList.Insert(foundIndex, newRenderingLayer);

        newRenderingLayer.ParentScene = this;

        // Create a new instance of RenderingLayer ReadOnlyCollection
        RenderingLayers = new ReadOnlyCollection<RenderingLayer>(renderingLayerList);

        NotifyChange(SceneDirtyFlags.RenderingLayersChanged);
    }
}
