using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// DepthOnlyMaterial is a material that is used to render objects to shadow maps or other places that require only depth information.
/// It does not have any color information.
/// </summary>
public class DepthOnlyMaterial : Material, ITwoSidedMaterial
{
    private bool _isTwoSided;

    /// <summary>
    /// Gets or sets a value indicating whether to disable back face culling and affect the face normal for back face.
    /// Default value is false.
    /// </summary>
    public bool IsTwoSided { get => _isTwoSided; set => _isTwoSided = value; }

    /// <summary>
    /// Called from Initialize method to initialize resources
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="gpuDevice">GPU device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // A custom effect assigned before initialization is kept. Only a missing one falls back to
        // the default DepthOnlyEffect.
        if (Effect == null)
            Effect = scene.EffectsManager.GetDefault<DepthOnlyEffect>();

        // The effect must be set first, because the base initialization passes this material to
        // the effect and skips that step when there is none.
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    public DepthOnlyMaterial()
        : base(null)
    {
    }
}
