#nullable enable

using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.Vulkan;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// An effect that renders a thick line with a different cap at both ends. Currently, SharpEngine only supports an arrow cap.
/// <para>
/// See effectcs in the GeometryShaderLineCapRasterizer class. 
/// </para>
/// </summary>
public sealed class ThickLineCapEffect : Effect, IEffectConstructor<ThickLineCapEffect>
{
    private static readonly string ClassName = typeof(ThickLineCapEffect).FullName!;

    // LineRasterizer holds all the effect references that are used in all LiteMeshes, WireframeLiteMeshes, LineSetSegments, ScreenSpaceLines, PointLines, BitmapFonts and GltfModels rendering objects.
    // If the Scene does not have a LineRasterizer, a new one is created for this Scene.
    private GeometryShaderLineCapRasterizer? _geometryShaderLineRasterizer;

    private float? _overrideLineThickness;
    private Color4? _overrideLineColor;

    /// <summary>
    /// When set, the line effect will use this value for thickness when rendering the lines with this effect (otherwise the line thickness from material is used).
    /// </summary>
    public float? OverrideLineThickness
    {
        get => _overrideLineThickness;
        set
        {
            CheckIsDefaultEffect();

            _overrideLineThickness = value;
        }
    }

    /// <summary>
    /// When set, the line effect will use this value for color when rendering the lines with this effect (otherwise the line color from material is used).
    /// </summary>
    public Color4? OverrideLineColor
    {
        get => _overrideLineColor;
        set
        {
            CheckIsDefaultEffect();

            _overrideLineColor = value;
        }
    }

    // Constructor is private, you can create it by calling the ThickLineCapEffect.CreateNew method.
    // It calls this.Scene.EffectsManager.RegisterEffect(this) to properly handle its lifecycle.
    private ThickLineCapEffect(Scene scene, string uniqueEffectName)
        : base(scene, uniqueEffectName)
    {
    }

    /// <summary>
    /// GetDefault method returns the default ThickLineCapEffect for the specified Scene.
    /// </summary>
    /// <param name="scene">Scene instance</param>
    /// <returns>Default ThickLineCapEffect instance.</returns>
    /// <exception cref="ArgumentNullException">Thrown when scene is null.</exception>
    public static ThickLineCapEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<ThickLineCapEffect>();
    }

    /// <summary>
    /// CreateNew method creates a new ThickLineCapEffect and returns a combination of the created effect and DisposeToken.
    /// When the returned DisposeToken is disposed, the ThickLineCapEffect is removed from the SceneEffectsManager and Disposed.
    /// <para>
    /// NOTE:
    /// Each ThickLineCapEffect instance is used by a single LiteMesh instance and the MeshShader instance is created for this (ThickLineCapEffect and LiteMesh) combination.
    /// This is needed because each instance has different TransformMatrix and MaterialInfo.
    /// </para>
    /// </summary>
    /// <param name="scene">Scene instance</param>
    /// <param name="uniqueEffectName">Unique name for this ThickLineCapEffect</param>
    /// <exception cref="ArgumentNullException">Thrown when scene is null.</exception>
    /// <returns>Tuple with the created ThickLineCapEffect and its DisposeToken</returns>
    public static (ThickLineCapEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var effect = new ThickLineCapEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(effect); // call Scene.EffectsManager.RegisterEffect(effect) to properly handle the effect lifecycle

        var disposeToken = new DisposeToken(effect.DisposeEffect);

        return (effect, disposeToken);
    }

    private void DisposeEffect()
    {
        CheckAndDispose(true);
    }

    // has to be called from Scene.GetDeviceResources (called from RenderingContext.Initialize that is called from Scene.RenderPresent after the SwapChain is recreates - for example when a window is scaled)
    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        if (!gpuDevice.PhysicalDeviceDetails.PossibleFeatures.GeometryShader)
            throw new SharpEngineException("ThickLineCapEffect is not supported because geometry shaders are not supported by the current GPU device.");

        _geometryShaderLineRasterizer = Scene.lineCapRasterizer;
        if (_geometryShaderLineRasterizer == null)
        {
            // Create a new GeometryShaderLineRasterizer instance from the Scene
            _geometryShaderLineRasterizer = new GeometryShaderLineCapRasterizer(Scene, gpuDevice);
            
            Scene.lineCapRasterizer = _geometryShaderLineRasterizer;
        }

        base.OnInitializeDeviceResources(gpuDevice);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void InitializeMaterial(Telrabex.SharpEngine.Materials.Material material)
    {
        _geometryShaderLineRasterizer?.InitializeMaterial(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void UpdateMaterial(Material material)
    {
        _geometryShaderLineRasterizer?.UpdateMaterial(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (Scene == null)
            throw new SharpEngineException(ErrorMessages.GetSceneIsNotAssigned(ClassName + ".ApplyMeshMaterial"));

        if (Scene.GpuDevice != renderingContext.GpuDevice)
            throw new InvalidOperationException("ThickLineCapEffect was initialized in another scene and cannot be used to render current RenderingItem.");


        CheckIfDisposed();

        _geometryShaderLineRasterizer?.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);
    }

    public override void ResetEffectTechniques()
    {
        _geometryShaderLineRasterizer?.ResetEffectTechniques();
    }

    public override void DisposeMaterial(Material material)
    {
        _geometryShaderLineRasterizer?.DisposeMaterial(material);
    }

    public override void OnBeginUpdate(RenderingContext renderingContext)
    {
        _geometryShaderLineRasterizer?.OnBeginUpdate(renderingContext);
    }

    public override void OnEndUpdate(RenderingContext renderingContext)
    {
        _geometryShaderLineRasterizer?.OnEndUpdate(renderingContext);
    }

    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        _geometryShaderLineRasterizer?.Cleanup(increaseFrameNumber, freeEmptyMemoryBlocks);
    }

    public override void ResetPipelines()
    {
        if (_geometryShaderLineRasterizer != null)
            ResetPipelines(_geometryShaderLineRasterizer.EffectTechniques);
    }

    public override string GetMemoryInfo(bool dumpBlockUsageTable = true)
    {
        return _geometryShaderLineRasterizer?.GetMemoryInfo(dumpBlockUsageTable) ?? "";
    }

    protected internal override void OnInFlightFramesCountChanged(int newSwapChainImagesCount)
    {
        _geometryShaderLineRasterizer?.EnsureGpuBuffersCount(newSwapChainImagesCount);
    }

    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        ResetPipelines();

        _geometryShaderLineRasterizer = null; // this will allow the GeometryShaderLineRasterizer to be restarted when the device is lost and restored.

        base.Dispose(disposing);
    }
}
