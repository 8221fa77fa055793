using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// PrimitiveIdMaterial is used to render primitive ID values into the WebcolorImage that is used in the IdFrameBuffer.
/// <para>
/// This material is used internally. It is also needed to just create this material so you can detect mouse move over scene object.
/// </para>
/// </summary>
public class PrimitiveIdMaterial : Material, ITwoSidedMaterial
{
    /// <summary>
    /// AddedColor is used to add a small color value to primitive ID. For example, this way we can give different id values 
    /// to outline lines and outline fill that surrounds a 3D object.
    /// </summary>
    public Color4 AddedColor
    {
        get => _addedColor;
        set
        {
            // An unchanged color skips the change notification.
            if (_addedColor == value)
                return;

            _addedColor = value;

            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the rendered mesh is two sided (and do not be rendered with front face culling when BackCulling is turned on).
    /// </summary>
    public bool IsTwoSided
    {
        get => _isTwoSided;
        set
        {
            if (_isTwoSided == value)
                return;

            _isTwoSided = value;

            // The culling setup changes with this flag, so a material change is raised.
            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// TransparentBlack adds zero to every channel, so the primitive ID is left as it is.
    /// </summary>
    private Color4 _addedColor = Color4.TransparentBlack;
    private bool _isTwoSided;


    /// <summary>
    /// Constructor that sets the TransparentBlack color as the AddedColor
    /// </summary>
    /// <param name="name">Optional name</param>
    public PrimitiveIdMaterial(string? name = null)
        : base(name)
    {
    }


    /// <summary>
    /// Constructor that sets the specified addedColor
    /// </summary>
    /// <param name="addedColor">AddedColot that is used to add a small color value to primitive ID</param>
    /// <param name="name">Optional name</param>
    public PrimitiveIdMaterial(Color4 addedColor, string? name = null)
        : base(name)
    {
        // Assigned through the property, so an addedColor equal to TransparentBlack raises no
        // notification.
        AddedColor = addedColor;
    }

    /// <summary>
    /// OnInitializeSceneResources is called when the material is used in a scene.
    /// It sets GpuDevice property and it also calls the CreateSharedResources method.
    /// </summary>
    /// <param name="scene">current Scene object</param>
    /// <param name="gpuDevice">current gpu device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Keeps an effect that was assigned before the material joined a scene.
        if (Effect == null)
            Effect = scene.EffectsManager.GetDefault<Effects.SolidColorEffect>();
        
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <inheritdoc cref="Material.CreateClone" />
    protected override ComponentBase CreateClone()
    {
        return (PrimitiveIdMaterial)base.CreateClone(); // keep this in a separate line - we need to break the execution to the derived classes before InitializeSceneResources method is called
    }
}
