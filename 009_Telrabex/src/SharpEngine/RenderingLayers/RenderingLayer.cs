using System.Collections;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingLayers;

/// <summary>
/// RenderingLayer stores RenderingItems. Those RenderingItems are rendered together after all the other RenderingItems are rendered for the scene from the current camera.
/// <para>
/// Depth-stencil buffer can be optionally cleared before and after rendering of this scene
/// </para>
/// </summary>
public class RenderingLayer : IDisposable, System.Collections.Generic.IEnumerable<RenderingItem>
{
    /// <summary>
    /// Name of the layer
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// Reference to the parent Scene
    /// </summary>
    public Scene? ParentScene { get; internal set; }

    /// <summary>
    /// RenderingLayers can have restriction on what effect types can be added to it.
    /// This AllowedEffectType property defines the only effect type that can be used in this layer.
    /// When this property is set to null or inherited from the WpfScene's OverlayEffect, than the effects of this layer are not restricted
    /// </summary>
    public Type? AllowedEffectType { get; }

    /// <summary>
    /// Specify whether this RenderingLayer contains transparent objects (by default this is false which means that all objects in RenderingLayers are opaque).
    /// </summary>
    public readonly bool ContainsTransparentObjects;

    private DescriptorSet[]? _customDescriptorSets;
    private DescriptorPool _customDescriptorPool;
    private GpuBuffer[]? _customSceneConstantBuffers;

    /// <summary>
    /// List of RenderingItems in this layer.
    /// </summary>
    protected List<RenderingItem> renderingItems;

    /// <summary>
    /// True when the items were changed after the last sorting.
    /// </summary>
    protected bool isSortOrderDirty;

    private bool _clearDepthStencilBufferBeforeRendering;

    /// <summary>
    /// Gets or sets a value indicating whether Depth and stencil buffer should be cleared (set to 1 and 0) before rendering the scene.
    /// <para>
    /// To clear color buffer use the Scene.BackgroundColor property.
    /// </para>
    /// </summary>
    public bool ClearDepthStencilBufferBeforeRendering
    {
        get { return _clearDepthStencilBufferBeforeRendering; }
        set
        {
            if (_clearDepthStencilBufferBeforeRendering == value)
                return;

            _clearDepthStencilBufferBeforeRendering = value;
            NotifyRenderingLayerChanged();
        }
    }

    private bool _clearDepthStencilBufferAfterRendering;

    /// <summary>
    /// Gets or sets a value indicating whether Depth and stencil buffer should be cleared (set to 1 and 0) after rendering the scene.
    /// </summary>
    public bool ClearDepthStencilBufferAfterRendering
    {
        get { return _clearDepthStencilBufferAfterRendering; }
        set
        {
            if (_clearDepthStencilBufferAfterRendering == value)
                return;

            _clearDepthStencilBufferAfterRendering = value;
            NotifyRenderingLayerChanged();
        }
    }

    private bool _isRenderingEnabled;

    /// <summary>
    /// Gets or sets whether this layer will be rendered (when true)
    /// </summary>
    public bool IsRenderingEnabled
    {
        get { return _isRenderingEnabled; }
        set
        {
            if (_isRenderingEnabled == value)
                return;

            _isRenderingEnabled = value;
            NotifyRenderingLayerChanged();
        }
    }

    private SceneView? _sceneViewSpecific;
    
    /// <summary>
    /// Property that is set to a SceneView that uses this Scene when we want to render this Scene only for a specific SceneView.
    /// <para>
    /// Usually a Scene is rendered for all existing SceneView objects.
    /// To render this Scene only for a specific SceneView set this property to the required SceneView.
    /// </para>
    /// </summary>
    public SceneView? SceneViewSpecific
    {
        get { return this._sceneViewSpecific; }
        set
        {
            if (this._sceneViewSpecific == value)
                return;

            this._sceneViewSpecific = value;
            NotifyRenderingLayerChanged();
        }
    }

    private ICamera? _customCamera;
    
    /// <summary>
    /// Gets or sets the custom camera that is used to render this layer. If this property is null (by default), then the camera from the parent Scene is used.
    /// </summary>
    public ICamera? CustomCamera
    {
        get { return _customCamera; }
        set
        {
            if (_customCamera == value)
                return;

            if (_customCamera != null)
                _customCamera.CameraChanged -= OnCustomCameraChanged;

            _customCamera = value;

            if (value != null)
                value.CameraChanged += OnCustomCameraChanged;
        }
    }

    private Color3? _customAmbientLightColor;

    /// <summary>
    /// Gets or sets the custom ambient light color that is used to render this layer.
    /// If this property is null (by default), then the ambient light from the parent Scene is used.
    /// </summary>
    public Color3? CustomAmbientLightColor
    {
        get { return _customAmbientLightColor; }
        set
        {
            if (_customAmbientLightColor == value)
                return;

            _customAmbientLightColor = value;

            if (ParentScene != null)
                ParentScene.NotifyChange(SceneDirtyFlags.LightPropertiesChanged);
        }
    }
    
    private Viewport? _customViewport;

    /// <summary>
    /// Gets or sets the specific viewport size that is used to render this layer. If this property is null (by default), then the size that is defined on the Scene is used.
    /// When this property is set then the Viewport origin values (X and Y) are ignored.
    /// <para>
    /// The ViewportWidth and ViewportHeight can be set to negative values - then the Scene's viewport size is just reduced by the specified value.
    /// </para>
    /// <para>
    /// Note that when this property is set, then the CustomCamera will be automatically change the AspectRatio so it will match this custom viewport size.
    /// </para>
    /// </summary>
    public Viewport? CustomViewport
    {
        get { return _customViewport; }
        set
        {
            _customViewport = value;

            if (ParentScene != null)
                ParentScene.NotifyChange(SceneDirtyFlags.RenderingLayersChanged);
        }
    }

    private bool _isCustomViewportInRelativeValues;

    /// <summary>
    /// When IsCustomViewportInRelativeValues is true, then CustomViewport size is specified in relative value so it should be multiplied with the current render target size.
    /// Default value is false so CustomViewport is specified in absolute pixels.
    /// <para>
    /// Relative sizes should be specified from 0 to 1, but can be also multiplied with negative values. For example, to reduce a scene size to 90%: ViewportWidth = -0.1, ViewportHeight = -0.1, IsCustomViewportInRelativeValues = true
    /// </para>
    /// </summary>
    public bool IsCustomViewportInRelativeValues
    {
        get { return _isCustomViewportInRelativeValues; }
        set { _isCustomViewportInRelativeValues = value; }
    }

    /// <summary>
    /// IsDisposed property returns true if the RenderingLayer was already disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <summary>Gets the number of items in the Rendering Layer</summary>
    public virtual int Count => renderingItems.Count;

    /// <summary>
    /// Gets the Rendering Item at the specified index from the Rendering Layer.
    /// </summary>
    /// <param name="index">Specified index.</param>
    /// <returns>Rendering item at the specified index</returns>
    public virtual RenderingItem this[int index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return this.renderingItems[index]; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal RenderingItem GetRenderingItemAt(int index)
    {
        return this.renderingItems[index];
    }

    /// <summary>
    /// Initializes a new RenderingLayer.
    /// </summary>
    /// <param name="layerName">Layer name</param>
    /// <param name="useMultiThreading">Specifies whether the items will be generated on multiple threads (when true) or on one main thread (when false).
    /// <para>
    /// Multi-threaded processing shows benefit when there are more than 3000 items in the layer.
    /// </para>
    /// <para>
    /// NOTE that when this value is true, a special command list for spcific RenderingLayer item is generated.
    /// When this value is false, then the command list for different layers are merged so there is less command lists on command buffer - this can have a positive influence on performance.
    /// </para>
    /// </param>
    /// <param name="containsTransparentObjects">Specify whether this RenderingLayer contains transparent objects (by default this is false which means that all objects in RenderingLayers are opaque).</param>
    /// <param name="allowedEffectType">
    /// Specifies the only allowed effect type to be used when rendering items in this layer.
    /// When null or when not defined then no effects type check is made when the items are added to this RenderingLayer.
    /// </param>
    public RenderingLayer(string layerName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type? allowedEffectType = null)
    {
        if (useMultiThreading)
            throw new NotSupportedException("useMultiThreading == true is not yet supported");

        Name                    = layerName;
        ContainsTransparentObjects = containsTransparentObjects;
        AllowedEffectType            = allowedEffectType;
        IsRenderingEnabled       = true;

        renderingItems = new List<RenderingItem>(50);
    }

    /// <summary>
    /// Gets the enumerator that enables iterating the items in the Rendering Layer.
    /// </summary>
    /// <returns>IEnumerator</returns>
    public virtual IEnumerator<RenderingItem> GetEnumerator()
    {
        for (var i = 0; i < this.renderingItems.Count; i++)
        {
            var renderingItem = this.renderingItems[i];
            yield return renderingItem;
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }

    /// <summary>
    /// Removes all rendering items from this Rendering Layer.
    /// </summary>
    public void Clear()
    {
        renderingItems.Clear();
        this.isSortOrderDirty = false;
    }

    /// <summary>
    /// Adds a <see cref="RenderingItem"/> to the <see cref="RenderingLayer"/>.
    /// </summary>
    /// <param name="renderingItem">The <see cref="RenderingItem"/> to add to the <see cref="RenderingLayer"/>.</param>
    /// <param name="effect">Effect that will be used when rendering the item</param>
    public void Add(RenderingItem renderingItem, Effect effect)
    {
        if (AllowedEffectType != null && effect != null && effect.GetType() != AllowedEffectType)
            throw new ArgumentException($"'{Name}' layer can contain only {AllowedEffectType.Name} effect type and not {effect.GetType().Name}");

        this.renderingItems.Add(renderingItem);
        this.isSortOrderDirty = true;
    }
    
    /// <summary>
    /// Removes the specified <see cref="RenderingItem"/> from the Rendering Layer.
    /// </summary>
    /// <param name="renderingItem">The <see cref="RenderingItem"/> to remove from the <see cref="RenderingLayer"/>.</param>
    /// <returns>True if the item was successfully removed</returns>
    public bool Remove(RenderingItem renderingItem)
    {
        var result = renderingItems.Remove(renderingItem);
        this.isSortOrderDirty = renderingItems.Count > 0;
        
        return result;
    }

    /// <summary>
    /// Replace specified oldRenderingItem in the Rendering Layer.
    /// </summary>
    /// <param name="oldRenderingItem">The <see cref="RenderingItem"/> to remove from the <see cref="RenderingLayer"/>.</param>
    /// <param name="newRenderingItem">The <see cref="RenderingItem"/> to replace the old item in the <see cref="RenderingLayer"/>.</param>
    /// <param name="effect">Effect that will be used when rendering the newRenderingItem</param>
    /// <returns>Returns true if item was found and replaced or false when there was no oldRenderingItem</returns>
    public bool Replace(RenderingItem oldRenderingItem, RenderingItem newRenderingItem, Effect effect)
    {
        if (oldRenderingItem == null) throw new ArgumentNullException(nameof(oldRenderingItem));
        if (newRenderingItem == null) throw new ArgumentNullException(nameof(newRenderingItem));

        if (effect != null && AllowedEffectType != null && effect.GetType() != AllowedEffectType)
            throw new ArgumentException($"'{Name}' layer can contain only {AllowedEffectType.Name} effect type and not {effect.GetType().Name}");

        var index = renderingItems.IndexOf(oldRenderingItem);

        if (index == -1)
            return false;

        renderingItems[index] = newRenderingItem;
        this.isSortOrderDirty = true;

        return true;
    }

    private void NotifyRenderingLayerChanged()
    {
        if (ParentScene != null)
            ParentScene.NotifyChange(SceneDirtyFlags.RenderingLayersRecreated);
    }

    /// <summary>
    /// Gets a DescriptorSet that contains customized SceneConstantBuffer from a custom camera property.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    /// <returns>DescriptorSet</returns>
    public virtual DescriptorSet GetCustomSceneDescriptorSet(RenderingContext renderingContext)
    {
        if ((CustomCamera == null && CustomAmbientLightColor == null) || ParentScene == null)
            return DescriptorSet.Null;

        // Create new custom descriptor sets is needed
        if (_customDescriptorSets == null || _customSceneConstantBuffers == null)
        {
            (DescriptorSet[] createdDescriptorSets, DescriptorPool createdDescriptorPool, GpuBuffer[] createdConstantBuffers) = ParentScene.CreateCustomSceneDescriptorSets(Name);

            this._customDescriptorSets       = createdDescriptorSets;
            this._customDescriptorPool       = createdDescriptorPool;
            this._customSceneConstantBuffers = createdConstantBuffers;
        }

        // Make sure the CustomCamera's AspectRatio is set to correct values so the scene is not distorted
        if (CustomViewport != null)
            UpdateCustomCameraAspectRatio(renderingContext);

        renderingContext.SceneView.UpdateCustomSceneDescriptorSet(_customSceneConstantBuffers, renderingContext, CustomCamera, CustomAmbientLightColor);

        return this._customDescriptorSets[renderingContext.CurrentSwapChainImageIndex];
    }

    /// <summary>
    /// Update the SceneConstantBuffer that is defined in the GetCustomSceneDescriptorSet method.
    /// This method can be called to update the values in the SceneConstantBuffer if the _customCamera and / or CustomCustomAmbientLightColor properties are changed.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void UpdateCustomSceneDescriptorSet(RenderingContext renderingContext)
    {
        if (_customSceneConstantBuffers == null || ParentScene == null)
            return;

        // Make sure the CustomCamera's AspectRatio is set to correct values so the scene is not distorted
        if (CustomViewport != null)
            UpdateCustomCameraAspectRatio(renderingContext);

        renderingContext.SceneView.UpdateCustomSceneDescriptorSet(_customSceneConstantBuffers, renderingContext, CustomCamera, CustomAmbientLightColor);
    }
    
    private void UpdateCustomCameraAspectRatio(RenderingContext renderingContext)
    {
        if (CustomCamera == null)
            return;

        if (CustomViewport is not { } customViewport)
            return;
        
        float width, height;

        if (IsCustomViewportInRelativeValues)
        {
            // Width and height of CustomViewport are relative values so we need to multiply it with the parent scene's render target size to get the current values
            width  = customViewport.Width * renderingContext.Width;
            height = customViewport.Height * renderingContext.Height;
        }
        else
        {
            width  = customViewport.Width * renderingContext.SupersamplingFactor;
            height = customViewport.Height * renderingContext.SupersamplingFactor;
        }

        // Negative width and height reduce the parent scene's render target size
        if (width < 0) width += renderingContext.Width;
        if (height < 0) height += renderingContext.Height;

        CustomCamera.AspectRatio = width / height;
    }

    private void OnCustomCameraChanged(object? sender, EventArgs e)
    {
        if (ParentScene != null)
            ParentScene.NotifyChange(SceneDirtyFlags.LightPropertiesChanged);
    }

    /// <summary>
    /// Releases all resources used by this <see cref="RenderingLayer"/>.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected virtual unsafe void Dispose(bool disposing)
    {
        if (disposing)
        {
            renderingItems.Clear();

            if (_customCamera != null)
                _customCamera.CameraChanged -= OnCustomCameraChanged;
        }

        // Release Vulkan resources

        VulkanDevice? gpuDevice = null; // Try to get gpuDevice reference from _customSceneConstantBuffers or the parentScene

        if (_customSceneConstantBuffers != null)
        {
            foreach (GpuBuffer gpuBuffer in _customSceneConstantBuffers)
            {
                if (gpuBuffer != null)
                {
                    if (gpuDevice == null && gpuBuffer.GpuDevice != null)
                        gpuDevice = gpuBuffer.GpuDevice;
                    
                    gpuBuffer.Dispose();
                }
            }

            _customSceneConstantBuffers = null;
        }

        if (_customDescriptorPool.IsNotNull())
        {
            // destroying the descriptor pool destroys all associated descriptor sets
            if (gpuDevice == null && ParentScene != null && ParentScene.GpuDevice != null)
                gpuDevice = ParentScene.GpuDevice;

            gpuDevice?.Vk.DestroyDescriptorPool(gpuDevice.Device, _customDescriptorPool);

            _customDescriptorPool = DescriptorPool.Null;
        }

        _customDescriptorSets       = null;

        IsDisposed = true;
    }

    /// <summary>
    /// Returns a textual description for this RenderingLayer.
    /// </summary>
    /// <returns>Textual description</returns>
    public override string ToString()
    {
        return string.Format("RenderingLayer {0}, RenderingItems: {1}", Name, Count);
    }
}
