using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Specifies how LineMeshes are rendered - lines that have breaks and gaps between line segments are rendered. In addition the line that has different colored LineColors assigned to all line position (defined in PositionColors).
/// </summary>
public class PositionColoredLineMaterial : LineMaterial, IVertexColorMaterial, ITransparentMaterial
{
    /// <summary>
    /// Gets an optional vertex color buffer with per vertex color values that are used instead of the LineColor or LineColors
    /// </summary>
    public GpuBuffer VertexColorsBuffer
    {
        get => _positionColorsBuffer;
        private set => _positionColorsBuffer = value;
    }

    /// <summary>
    /// Gets or sets the individual colors for each line position (when using this, define the LineMeshes.Positions).
    /// </summary>
    public Color4[]? PositionColors
    {
        get => _positionColors;
        set
        {
            // Reference comparison only; after editing the array in place, call
            // UpdatePositionColors.
            if (_positionColors == value)
                return;

            _positionColors = value;

            // Without a Scene the buffer is created later, in OnInitializeSceneResources.
            if (Scene != null)
                UpdatePositionColors();
        }
    }

    /// <summary>
    /// Returns true when any of the PositionColors has transparency or when LineColor has transparency.
    /// </summary>
    public override bool HasTransparency => _hasTransparency;

    private GpuBuffer? _positionColorsBuffer;
    private Color4[]? _positionColors;

    private bool _hasTransparency;

    private static readonly string _className = typeof(PositionColoredLineMaterial).FullName;

    /// <summary>
    /// Constructor that sets Color4.White and 1.0 as initial LineColor and LineThickness (and set it to null positions, so you need to set PositionColors and TubeSections properties before using this material)
    /// </summary>
    /// <param name="name">Optional material name</param>
    public PositionColoredLineMaterial(string? name = null)
        : base(Color4.White, 1, name)
    {
    }

    /// <summary>
    /// Constructor that sets the specified positionColors as the PositionColors
    /// </summary>
    /// <param name="positionColors">Pixel colors</param>
    /// <param name="name">Optional material name</param>
    public PositionColoredLineMaterial(Color4[]? positionColors, string? name = null)
        : base(Color4.White, 1, name)
    {
        PositionColors = positionColors;
    }


    /// <summary>
    /// OnInitializeSceneResources is called when the material is used in a scene.
    /// It sets GpuDevice property and it also calls the CreateSharedResources method.
    /// </summary>
    /// <param name="scene">current Scene object</param>
    /// <param name="gpuDevice">current gpu device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Unlike the other materials, this replaces any effect already assigned, on every scene
        // initialization.
        if (scene.EffectsManager != null)
            Effect = scene.EffectsManager.GetDefault<ThickLineEffect>();

        // Always called, even with null colors, so _hasTransparency is recomputed from LineColor
        // and the colors.
        CreatePositionColorBuffer();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }


    /// <summary>
    /// Forces to recreate the VertextColorBuffer with current PositionColors (that are still the same object).
    /// </summary>
    public void UpdatePositionColors()
    {
        CreatePositionColorBuffer();

        NotifyMaterialComplexChange();

        base.Update();
    }

    /// <summary>
    /// Loops through all colors and determines whether any of them has alpha transparency
    /// </summary>
    public void UpdatePositionColorsTransparency()
    {
        // A null or empty array gives false. The result is written to the field with no change
        // notification.
        bool hasTransparency = false;

        if (_positionColors != null)
        {
            for (var i = 0; i < _positionColors.Length; i++)
            {
                if (_positionColors[i].Alpha < 1)
                {
                    hasTransparency = true;
                    break;
                }
            }
        }

        _hasTransparency = hasTransparency;
    }


    private void CreatePositionColorBuffer()
    {
        CheckIfInitialized();

        DisposePositionColorBuffer();


        // A translucent LineColor forces transparency whatever the position colors hold. Otherwise
        // only the position colors decide; for example, one color with alpha 0.5 is enough.
        if (LineColor.Alpha < 1f)
        {
            _hasTransparency = true;
        }
        else
        {
            UpdatePositionColorsTransparency();
        }


        // Null, empty or no device: no buffer is created, so VertexColorsBuffer stays null.
        if (_positionColors == null || _positionColors.Length == 0 || Scene!.GpuDevice == null)
            return;

        VertexColorsBuffer = Scene.GpuDevice.CreateBuffer<Color4>(_positionColors, BufferUsageFlags.VertexBuffer, isDeviceLocal: true, canUseBatchStagingDataUpload: true,
                                                                  "PositionColoredLineMaterial-VertexBuffer");
    }

    /// <summary>
    /// A method that can be overriden by the derived class to modify the effect change behavior
    /// </summary>
    /// <param name="oldEffect">Previous effect</param>
    /// <param name="newEffect">Newly assigned effect</param>
    /// <returns>Returns true if the effect change should proceed, false otherwise</returns>
    protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
    {
        if (newEffect is ThickLineEffect)
            return true;

        Log.Warn?.Write(_className, this.Id, $"PositionColoredLineMaterial's effect change prevented because only {nameof(ThickLineEffect)} can be used to render {nameof(PositionColoredLineMaterial)}, but {newEffect?.GetType().Name ?? "<null>"} was used.");
        return false;
    }

    /// <inheritdoc cref="Material.CreateClone" />
    protected override ComponentBase CreateClone()
    {
        var clone = (PositionColoredLineMaterial)base.CreateClone(); // keep this in a separate line - we need to break the execution to the derived classes before InitializeSceneResources method is called

        // The clone never refers to this material's buffer; it gets its own from
        // InitializeSceneResources.
        clone.VertexColorsBuffer = null;

        // A clone of a material outside any scene gets its buffer when it is first initialized in
        // one.
        if (Scene != null)
            clone.InitializeSceneResources(Scene);

        return clone;
    }

    private void DisposePositionColorBuffer(bool isDisposing = false)
    {
        var vertexColorsBuffer = VertexColorsBuffer;

        if (vertexColorsBuffer != null)
        {
            // only dispose data buffers if this method is called from Dispose method
            if (isDisposing && !vertexColorsBuffer.IsDisposed && !vertexColorsBuffer.IsDisposing)
                vertexColorsBuffer.Dispose();

            // The reference is dropped in both cases. When called from CreatePositionColorBuffer,
            // the old buffer is released from this material but not disposed here.
            VertexColorsBuffer = null;
        }
    }
    

    /// <summary>
    /// Dispose GPU resources
    /// </summary>
    /// <param name="disposing">Indicates that the Dispose method were called directly and not by a finalizer</param>
    protected override void Dispose(bool disposing)
    {
        // Base resources are released first; the color buffer is disposed only on the Dispose
        // path.
        base.Dispose(disposing);

        if (disposing)
        {
            DisposePositionColorBuffer(disposing);
        }
    }
}
