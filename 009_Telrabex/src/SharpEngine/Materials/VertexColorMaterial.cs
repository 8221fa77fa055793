using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// VertexColorMaterial is used to render a Mesh that has VertexColorMaterial.
/// </summary>
public class VertexColorMaterial : Material, ITransparentMaterial, IVertexColorMaterial, IDiffuseMaterial, IAlphaPreMultipliedMaterial, ITwoSidedMaterial, ISpecularMaterial, ISolidColorMaterial
{
    private static readonly string LogSectionName = typeof(VertexColorMaterial).FullName;

    internal byte[]? colorBytes;

    /// <summary>
    /// The assigned array is kept by reference. Later edits to its elements are not seen until
    /// UpdatePositionColors is called.
    /// </summary>
    private Color4[]? _positionColors;

    private bool _hasTransparency;
    /// <summary>
    /// True once HasTransparency was assigned or Opacity changed the flag. While it is false,
    /// UpdateBuffers recomputes _hasTransparency from the alpha values.
    /// </summary>
    private bool _isHasTransparencySet;

    private bool _isSolidColor = true;


    /// <summary>
    /// GpuBuffer that stores colors for each of the mesh's Position. This property is set from the PositionColors.
    /// </summary>
    public GpuBuffer? VertexColorsBuffer
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets or sets position colors array.
    /// </summary>
    /// <remarks>
    /// Note that the array must not be changed after it is assigned to this property (changing the array will not notify the Material about it).
    /// If we need to update this array, then create a new array, assign it to this property and call the UpdatePositionColors.
    /// </remarks>
    public Color4[]? PositionColors
    {
        get => _positionColors;
        set
        {
            // This is a reference comparison, so reassigning the same array does nothing. Edited
            // contents need UpdatePositionColors.
            if (_positionColors == value)
                return;

            _positionColors = value;

            // Without a Scene the buffer is created later by OnInitializeSceneResources.
            if (Scene != null)
                UpdatePositionColors();
        }
    }

        
    /// <summary>
    /// Gets or sets a flag that specifies if a solid color is used for all vertices.
    /// </summary>
    public bool IsSolidColor
    {
        get => _isSolidColor;
        set
        {
            if (value == _isSolidColor)
                return;

            _isSolidColor = value;

            // Reported as a complex change, unlike the color and opacity values that only need a
            // buffer change.
            NotifyMaterialComplexChange();
        }
    }


    private Color3 _diffuseColor = Color3.White;
    /// <summary>
    /// Gets or sets the diffuse color of the material.
    /// </summary>
    public Color3 DiffuseColor
    {
        get => _diffuseColor;
        set
        {
            if (value == _diffuseColor)
                return;

            _diffuseColor = value;

            NotifyMaterialBufferChange();
        }
    }

        
    private float _opacity = 1f;
    /// <summary>
    /// Gets or sets the overall opacity of the material.
    /// </summary>
    public float Opacity
    {
        get => _opacity;
        set
        {
            if (_opacity == value)
                return;

            _opacity = value;

            bool newHasTransparency;

            // Opacity below 1 always forces transparency. At 1 or more, a flag that was set is
            // kept; otherwise the flag is false.
            if (value < 1f)
                newHasTransparency = true;
            else if (_isHasTransparencySet)
                newHasTransparency = _hasTransparency;
            else
                newHasTransparency = false;

            
            // Example with no explicit flag: Opacity 0.5 sets transparency true and marks it as
            // set. Going back to 1 then keeps it true. Only a flip of the flag is a complex change
            // (render queue).
            if (newHasTransparency != _hasTransparency)
            {
                _hasTransparency = newHasTransparency;
                _isHasTransparencySet = true;
                NotifyMaterialComplexChange();
            }
            else
            {
                NotifyMaterialBufferChange();
            }
        }
    }
        
    /// <summary>
    /// Gets or sets a flag that specifies does position colors has alpha values that are premultiplied.
    /// </summary>
    public bool IsPreMultipliedAlphaColor
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            // IsPreMultipliedAlphaColor is stored in constant buffer, so we only need to set NotifyMaterialBufferChange
            NotifyMaterialBufferChange();
        }
    }

    

    /// <summary>
    /// Gets or sets a flag that specifies if position colors has transparency.
    /// This is needed for correct rendering of transparent objects as when material is defined to be transparent the mesh will be put to a transparent objects queue.
    /// When the VertexColorMaterial is created with PositionColors defined, then the constructor automatically calculates the HasTransparency value and it is not needef to set it manually. The HasTransparency will be correctly recalculated also when PositionColors changes or Opacity of the material is changed.
    /// When the material is created with solid color, then we also need to set the HasTransparency to true when Alpha component of the SolidColor is defined and lower then 1.
    /// </summary>
    /// <remarks>
    /// This method sets IsHasTransparencySet to true. When value is false (and it was not manually assigned) then the Material will be used as an opaque material. If we want the HasTransparency flag to be automatically calculated when the PositionColors changes, then we
    /// could set the IsHasTransparencySet back to false by calling UpdatePositionColorsTransparency() method.
    /// </remarks>
    public bool HasTransparency
    {
        get => _hasTransparency;
        set
        {
            // Marked as set even when the value does not change. Assigning false therefore still
            // stops automatic recomputation from PositionColors.
            _isHasTransparencySet = true;

            if (value == _hasTransparency)
                return;

            _hasTransparency = value;

            NotifyMaterialComplexChange();
        }
    }
        
    /// <summary>
    /// Gets or sets a flag that specifies if two sided material is used (the material will be visible from both sides no matter if that are front or back facing polygons)
    /// </summary>
    public bool IsTwoSided
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            NotifyMaterialChange();
        }
    } = false;


    /// <summary>
    /// Gets a flag specifying whether specular factors are fixed within the object.
    /// Sets to true if SpecularColor and SpecularPower are not black or 0.
    /// </summary>
    public bool HasSpecularColor => SpecularPower > 0 && SpecularColor != Color3.Black;

    private Color3 _specularColor = Color3.White;
    /// <summary>
    /// Gets or sets the specular color of the material.
    /// </summary>
    public Color3 SpecularColor
    {
        get => _specularColor;
        set
        {
            if (value == _specularColor)
                return;

            _specularColor = value;

            NotifyMaterialBufferChange();
        }
    }

    
    private float _specularPower;
    /// <summary>
    /// Gets or sets the specus power constant to use.
    /// </summary>
    public float SpecularPower
    {
        get => _specularPower;
        set
        {
            if (value == _specularPower)
                return;

            _specularPower = value;

            NotifyMaterialBufferChange();
        }
    }
        

    /// <summary>
    /// Initializes a new VertexColorMaterial class.
    /// </summary>
    /// <param name="name">optional name string (helpful for debugging).</param>
    public VertexColorMaterial(string? name = null) : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of a VertexColorMaterial with specified colors.
    /// </summary>
    /// <param name="positionColors">positionColors</param>
    /// <param name="name">optional name string (helpful for debugging).</param>
    public VertexColorMaterial(Color4[]? positionColors, string? name = null) : this(name)
    {
        // The flag stays unset here, so UpdateBuffers later derives HasTransparency from these
        // alphas.
        _positionColors = positionColors;
    }

    /// <summary>
    /// Initializes a new instance of a VertexColorMaterial with specified colors.
    /// </summary>
    /// <param name="positionColors">positionColors</param>
    /// <param name="hasTransparency">flag that specifies if positionColors contain transparency</param>
    /// <param name="name">optional name string (helpful for debugging).</param>
    public VertexColorMaterial(Color4[]? positionColors, bool hasTransparency, string? name = null) : this(name)
    {
        _positionColors = positionColors;
        _hasTransparency = hasTransparency;
        // Marking the flag as set makes UpdateBuffers keep hasTransparency and skip the alpha
        // scan.
        _isHasTransparencySet = true;
    }
        
    /// <summary>
    /// Called from InitializeSceneResources when Scene (and GpuDevice) are set.
    /// Creates and initializes the resources that this class needs for rendering.
    /// </summary>
    /// <param name="scene">Parent scene</param>
    /// <param name="gpuDevice">GpuDevice to use to create GpuDevice resources</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // OnEffectChanged rejects every effect that is not a VertexColorEffect.
        Effect = scene.EffectsManager.GetDefault<VertexColorEffect>();
            
        UpdateBuffers();
            
        base.OnInitializeSceneResources(scene, gpuDevice);
    }


    /// <summary>
    /// Call the UpdatePositionColors method when the _positionColors array is changed.
    /// This method release the GpuBuffers for PositionColors and update the values.
    /// </summary>
    public void UpdatePositionColors()
    {
        // The buffer is rebuilt and transparency may be recomputed. The result is then reported as
        // a complex change because transparency may have flipped.
        UpdateBuffers();
        NotifyMaterialComplexChange();
        
        base.Update();
    }


    private void UpdateBuffers()
    {
        CheckIfInitialized();

        // The old buffer is released even when no new one is created, so null or empty colors
        // leave VertexColorsBuffer null.
        DisposeVertexColorsBuffer();

        if (!_isHasTransparencySet)
            UpdatePositionColorsTransparency();

        if (_positionColors == null || _positionColors.Length == 0 || Scene!.GpuDevice == null)
            return; // Nothing to create or GpuDevice is not set

        // One Color4 per mesh position. Changes to the array after this call are only picked up by
        // another UpdatePositionColors.
        VertexColorsBuffer = Scene.GpuDevice.CreateBuffer(_positionColors, Telrabex.Vulkan.BufferUsageFlags.VertexBuffer, isDeviceLocal: true, canUseBatchStagingDataUpload: true, "VertexColorsMaterial-VertexBuffer");
    }

    /// <summary>
    /// Call the UpdatePositionColorsTransparency when the _positionColors array is changed and we need the HasTransparency value to be recalculated (if needed).
    /// This method is called automatically when the InitializeSceneResources is called, unless the HasTransparency value is manually set.
    /// </summary>
    public void UpdatePositionColorsTransparency()
    {
        // A null or empty array gives false, and the first alpha below 1 ends the scan. This
        // neither marks the flag as set nor notifies any change.
        bool newHasTransparency = false;

        if (_positionColors != null)
        {
            for (var i = 0; i < _positionColors.Length; i++)
            {
                if (_positionColors[i].Alpha < 1f)
                {
                    newHasTransparency = true;
                    break;
                }
            }
        }

        _hasTransparency = newHasTransparency;
    }


    /// <inheritdoc />
    protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
    {
        // Returning false rejects the new effect, and a warning is logged.
        if (newEffect is VertexColorEffect)
            return true;

        Log.Warn?.Write(LogSectionName, Id, $"VertexColorsMaterial's effect change prevented because only VertexColorEffect can be used to render VertexColorMaterial, but {newEffect?.GetType().Name ?? "<null>"} was used.");

        return false;
    }

    /// <inheritdoc />
    protected override ComponentBase CreateClone()
    {
        var clone = (VertexColorMaterial)base.CreateClone();

        // In CreateClone we only assign field values, but do not call InitializeSceneResources.
        // So we need to set the VertexColorsBuffer to null.
        clone.VertexColorsBuffer = null;

        // The clone gets its own buffer only when this material is already in a scene. Otherwise
        // the buffer is created when the clone is initialized.
        if (Scene != null)
            clone.InitializeSceneResources(Scene);
            
        return clone;
    }

    private void DisposeVertexColorsBuffer()
    {
        var gpuBuffer = VertexColorsBuffer;

        if (gpuBuffer != null)
        {
            // A buffer that is already disposed or disposing is only dropped, so Dispose is not
            // called twice.
            if (!gpuBuffer.IsDisposed && !gpuBuffer.IsDisposing)
                gpuBuffer.Dispose();

            VertexColorsBuffer = null;
        }
    }

    /// <summary>
    /// Called when Dispose method is called to dispose all unmanaged resources.
    /// </summary>
    /// <param name="disposing">false when method is called from finalizer</param>
    protected override void Dispose(bool disposing)
    {
        // The buffer is released only on an explicit Dispose. From the finalizer (disposing false)
        // it is left alone.
        base.Dispose(disposing);

        if (disposing)
            DisposeVertexColorsBuffer();
    }
}
