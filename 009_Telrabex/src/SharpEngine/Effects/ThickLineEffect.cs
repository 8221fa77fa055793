#nullable enable

using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.Vulkan;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// An effect internally used to render thick lines with different line rasterization modes.
/// <para>
/// Default effects is accessible from the Scene.Effects.ThickLine.
/// </para>
/// </summary>
public sealed class ThickLineEffect : Effect, IEffectConstructor<ThickLineEffect>
{
    private static readonly string ClassName = typeof(ThickLineEffect).FullName!;

    // LineRasterizer holds all the effect references that are used in all LiteMeshes, WireframeLiteMeshes, LineSetSegments, ScreenSpaceLines, PointLines, BitmapFonts and GltfModels rendering objects.
    // If the Scene does not have a LineRasterizer, a new one is created for this Scene.
    private ThickLineComponent? _geometryShaderLineRasterizer;
    private LineStyleRenderer? _standardLineRasterizer;

    private bool _isGeometryShaderLineRasterizerSupported;
    private bool _isVulkanLineRasterizerEnabled;
    private bool _isStipleLinesRasterizerSupported;

    private float? _overrideLineThickness;
    private Color4? _overrideLineColor;
    private float? _overrideLineStippleFactor;
    private ushort? _overrideLineStipplePattern;

    private LineRasterizationModes _lineRasterizationMode = LineRasterizationModes.GeometryShader;
    private bool _isLineRasterizationModeSpecified;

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

    /// <summary>
    /// When set, the line effect will use this value for line stipple factor when rendering the lines with this effect (otherwise the line stipple factor from material is used).
    /// <note>
    /// Line stippling is only supported when IsVulkanStippleLineRasterizerSupported method returns true on a current VulkanDevice.
    /// </note>
    /// </summary>
    public float? OverrideLineStippleFactor
    {
        get => _overrideLineStippleFactor;
        set
        {
            CheckIsDefaultEffect();

            _overrideLineStippleFactor = value;
        }
    }

    /// <summary>
    /// When set, the line effect will use this value for line stipple pattern when rendering the lines with this effect (otherwise the line stipple pattern from material is used).
    /// <note>
    /// Line stippling is only supported when IsVulkanStippleLineRasterizerSupported method returns true on a current VulkanDevice.
    /// </note>
    /// </summary>
    public ushort? OverrideLineStipplePattern
    {
        get => _overrideLineStipplePattern;
        set
        {
            CheckIsDefaultEffect();

            _overrideLineStipplePattern = value;
        }
    }

    /// <summary>
    /// Line rasterization mode that will be used for thick lines.
    /// This property can only be set before the GPU device is initialized.
    /// <para>
    /// By default, geometry shaders are used to thick lines. This can be changed in Scene.LineRasterizationMode property or with this property.
    /// </para>
    /// </summary>
    public LineRasterizationModes LineRasterizationMode
    {
        get => _lineRasterizationMode;
        set
        {
            _isLineRasterizationModeSpecified = true;

            if (_lineRasterizationMode == value)
                return;

            if (IsInitialized)
                throw new InvalidOperationException("LineRasterizationMode property can only be set before the GPU device is initialized.");

            _lineRasterizationMode = value;
        }
    }

    // Constructor is private, you can create it by calling the ThickLineEffect.CreateNew method.
    // It calls this.Scene.EffectsManager.RegisterEffect(this) to properly handle its lifecycle.
    private ThickLineEffect(Scene scene, string uniqueEffectName)
        : base(scene, uniqueEffectName)
    {
    }

    /// <summary>
    /// GetDefault method returns the default ThickLineEffect for the specified Scene.
    /// </summary>
    /// <param name="scene">Scene instance</param>
    /// <returns>Default ThickLineEffect instance.</returns>
    /// <exception cref="ArgumentNullException">Thrown when scene is null.</exception>
    public static ThickLineEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<ThickLineEffect>();
    }

    /// <summary>
    /// CreateNew method creates a new ThickLineEffect and returns a combination of the created effect and DisposeToken.
    /// When the returned DisposeToken is disposed, the ThickLineEffect is removed from the SceneEffectsManager and Disposed.
    /// <para>
    /// NOTE:
    /// Each ThickLineEffect instance is used by a single LiteMesh instance and the MeshShader instance is created for this (ThickLineEffect and LiteMesh) combination.
    /// This is needed because each instance has different TransformMatrix and MaterialInfo.
    /// </para>
    /// </summary>
    /// <param name="scene">Scene instance</param>
    /// <param name="uniqueEffectName">Unique name for this ThickLineEffect</param>
    /// <exception cref="ArgumentNullException">Thrown when scene is null.</exception>
    /// <returns>Tuple with the created ThickLineEffect and its DisposeToken</returns>
    public static (ThickLineEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var effect = new ThickLineEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(effect); // call Scene.EffectsManager.RegisterEffect(effect) to properly handle the effect lifecycle

        var disposeToken = new DisposeToken(effect.DisposeEffect);

        return (effect, disposeToken);
    }

    private void DisposeEffect()
    {
        CheckAndDispose(true);
    }

    /// <summary>
    /// Returns true when the specified line rasterization mode is supported (useful for rendering of thick lines).
    /// </summary>
    /// <param name="gpuDevice">current VulkanDevice</param>
    /// <param name="lineRasterizationMode">the line rasterization mode to check</param>
    /// <returns>bool</returns>
    public static bool IsLineRasterizationModeSupported(VulkanDevice gpuDevice, LineRasterizationModes lineRasterizationMode)
    {
        switch (lineRasterizationMode)
        {
            case LineRasterizationModes.VulkanSinglePixelWideLines:
                return true; // all GPU devices support this mode

            case LineRasterizationModes.GeometryShader:
                return IsGeometryShaderSupported(gpuDevice);
            
            case LineRasterizationModes.VulkanRectangular:
            case LineRasterizationModes.VulkanBresenham:
            case LineRasterizationModes.VulkanRectangularSmooth:
                return IsVulkanLineRasterizerSupported(gpuDevice);

            default:
                throw new ArgumentOutOfRangeException(nameof(lineRasterizationMode), lineRasterizationMode, null);
        }
    }

    /// <summary>
    /// Returns true when geometry shaders are supported on the specified VulkanDevice.
    /// <para>
    /// A geometry shader is a shader stage in the graphics pipeline that processes entire primitives
    /// (such as points, lines, or triangles) and can generate additional geometry based on these primitives.
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice instance.</param>
    /// <returns>true if geometry shaders are supported; otherwise, false.</returns>
    public static bool IsGeometryShaderSupported(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice)
    {
        return gpuDevice.EnabledFeatures.GeometryShader;
    }

    /// <summary>
    /// Returns true when VulkanRectangular, VulkanBresenham (internally stored in LineRasterizationModes) or VulkanRectangularSmooth line rasterization modes are supported by the current gpu device.
    /// </summary>
    /// <param name="gpuDevice">current VulkanDevice</param>
    /// <returns>bool</returns>
    public static bool IsVulkanLineRasterizerSupported(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice)
    {
        return gpuDevice.EnabledFeatures.WideLines;
    }

    /// <summary>
    /// Returns true when current VulkanDevice supports stippled (dashed) lines.
    /// </summary>
    /// <param name="gpuDevice">The current VulkanDevice.</param>
    /// <returns>bool</returns>
    public static bool IsVulkanStippleLineRasterizerSupported(Telrabex.SharpEngine.Vulkan.VulkanDevice gpuDevice)
    {
        return gpuDevice.EnabledFeatures.WideLines &&
               gpuDevice.PhysicalDeviceDetails.IsLineRasterizationExtensionSupported &&
               (
                   gpuDevice.PhysicalDeviceDetails.PossibleLineRasterizationFeatures.StippledRectangularLines ||
                   gpuDevice.PhysicalDeviceDetails.PossibleLineRasterizationFeatures.StippledBresenhamLines
               );
    }

    // has to be called from Scene.GetDeviceResources (called from RenderingContext.Initialize that is called from Scene.RenderPresent after the SwapChain is recreates - for example when a window is scaled)
    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        var physicalDeviceDetails = gpuDevice.PhysicalDeviceDetails;

        // First check Scene.LineRasterizationModes (if not specified manually in LineRenderer).
        // Ignore specified lineRasterizationMode if the selected mode is not supported - use a supported line rasterization mode instead.
        if (!_isLineRasterizationModeSpecified)
            _lineRasterizationMode = Scene.LineRasterizationMode;

        _isGeometryShaderLineRasterizerSupported = physicalDeviceDetails.PossibleFeatures.GeometryShader;
        _isVulkanLineRasterizerEnabled = physicalDeviceDetails.PossibleFeatures.WideLines;
        _isStipleLinesRasterizerSupported = physicalDeviceDetails.IsLineRasterizationExtensionSupported &&
                                            (
                                                physicalDeviceDetails.PossibleLineRasterizationFeatures.StippledRectangularLines ||
                                                physicalDeviceDetails.PossibleLineRasterizationFeatures.StippledBresenhamLines
                                            );
        
        if (_lineRasterizationMode == LineRasterizationModes.GeometryShader)
        {
            if (_isGeometryShaderLineRasterizerSupported)
            {
                _geometryShaderLineRasterizer = Scene.renderingState;
                if (_geometryShaderLineRasterizer == null)
                {
                    // Create a new GeometryShaderLineRasterizer instance from the Scene
                    _geometryShaderLineRasterizer = new ThickLineComponent(Scene, gpuDevice);

                    Scene.renderingState = _geometryShaderLineRasterizer;
                }
            }
            else if (_isVulkanLineRasterizerEnabled)
            {
                _lineRasterizationMode = LineRasterizationModes.VulkanRectangular;
            }
            else
            {
                _lineRasterizationMode = LineRasterizationModes.VulkanSinglePixelWideLines;
            }
        }

        if (_geometryShaderLineRasterizer == null)
        {
            _standardLineRasterizer = Scene.materialSorter;

            if (_standardLineRasterizer == null)
            {
                // Create a new LineRasterizer instance (holds effects for LiteMesh, LineSet, WireframeLiteMesh, ScreenSpaceLines, PointLines, BitmapFont and GltfModel)
                var vulkanLineRasterizationMode = LineStyleRenderer.ToVulkanLineRasterizationMode(_lineRasterizationMode);
                _standardLineRasterizer = new LineStyleRenderer(Scene, gpuDevice, vulkanLineRasterizationMode);

                Scene.materialSorter = _standardLineRasterizer;
            }
        }

        base.OnInitializeDeviceResources(gpuDevice);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void InitializeMaterial(Telrabex.SharpEngine.Materials.Material material)
    {
        if (_geometryShaderLineRasterizer != null)
        {
            _geometryShaderLineRasterizer.AllocateMaterialBlock(material);
            return;
        }

        _standardLineRasterizer?.InitializeMaterial(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void UpdateMaterial(Material material)
    {
        if (_geometryShaderLineRasterizer != null)
        {
            _geometryShaderLineRasterizer.WriteMaterialData(material);
            return;
        }

        _standardLineRasterizer?.UpdateMaterial(material);
    }

    internal (int RecreateStandardLineCounter, int ActualRecreateCounter) GetStipple()
    {
        if (_geometryShaderLineRasterizer != null)
            return _geometryShaderLineRasterizer.GetNextFreeIndex();

        if (_standardLineRasterizer != null)
            return _standardLineRasterizer.GetStandardEffectPair();

        return (-1, -1);
    }

    internal void SetStipple(int recreateStandardLineCounter, int actualRecreateCounter)
    {
        _geometryShaderLineRasterizer?.FreeBlockIndex(recreateStandardLineCounter, actualRecreateCounter);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)] // This method is called from RenderingContext.RenderObject (for each RenderingItem); AgressiveOptimization forces the method to be tiered compiled immediately
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (Scene == null)
            throw new SharpEngineException(ErrorMessages.GetSceneIsNotAssigned(ClassName + ".ApplyMeshMaterial"));

        if (Scene.GpuDevice != renderingContext.GpuDevice)
            throw new InvalidOperationException("LineEffect was initialized in another scene and cannot be used to render current RenderingItem.");


        CheckIfDisposed();

        if (_geometryShaderLineRasterizer != null)
        {
            _geometryShaderLineRasterizer.PrepareRenderingItem(renderingItem, material, renderingContext);
            return;
        }

        _standardLineRasterizer?.PrepareRenderingItem(renderingItem, material, renderingContext);
    }

    public override void DisposeMaterial(Material material)
    {
        if (_geometryShaderLineRasterizer != null)
        {
            _geometryShaderLineRasterizer.FreeMaterialBlock(material);
            return;
        }

        _standardLineRasterizer?.DisposeMaterial(material);
    }

    public override void OnBeginUpdate(RenderingContext renderingContext)
    {
        if (_geometryShaderLineRasterizer != null)
        {
            _geometryShaderLineRasterizer.ApplySampleCount(renderingContext);
            return;
        }

        _standardLineRasterizer?.PrepareForRendering(renderingContext);
    }

    public override void OnEndUpdate(RenderingContext renderingContext)
    {
        _geometryShaderLineRasterizer?.UpdateDataBlocks(renderingContext);
    }

    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        _geometryShaderLineRasterizer?.CleanupBlocks(increaseFrameNumber, freeEmptyMemoryBlocks);
    }

    public override void ResetPipelines()
    {
        if (_geometryShaderLineRasterizer != null)
            ResetPipelines(_geometryShaderLineRasterizer.Techniques);
        else if (_standardLineRasterizer != null)
            ResetPipelines(_standardLineRasterizer.Techniques);
    }

    public override void ResetEffectTechniques()
    {
        _geometryShaderLineRasterizer?.ReleaseTechniques();
    }

    public override string GetMemoryInfo(bool dumpBlockUsageTable = true)
    {
        return _geometryShaderLineRasterizer?.GetMemoryBlocksInfo(dumpBlockUsageTable) ?? "";
    }

    protected internal override void OnInFlightFramesCountChanged(int newSwapChainImagesCount)
    {
        _geometryShaderLineRasterizer?.ResizeInFlightFrames(newSwapChainImagesCount);
    }

    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        ResetPipelines();

        _geometryShaderLineRasterizer = null; // this will allow the GeometryShaderLineRasterizer to be restarted when the device is lost and restored.
        _standardLineRasterizer = null; // this will allow the LineRasterizer to be restarted when the device is lost and restored.

        base.Dispose(disposing);
    }
}
