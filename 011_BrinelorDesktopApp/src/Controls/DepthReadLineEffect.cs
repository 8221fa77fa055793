/*
 * Draws solid-colour lines that are hidden behind nearer depth but leave the depth buffer
 * unchanged, so they never block geometry drawn after them. The effect registers itself with the
 * scene's effects manager when built and unregisters in Dispose.
 */
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.Vulkan;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Solid colour effect that is depth-tested but does not write depth.
/// </summary>
internal sealed class DepthReadLineEffect : SolidColorEffect, IDisposable
{
    public DepthReadLineEffect(Telrabex.SharpEngine.Scene scene) : base(scene, "CAD depth-tested outlines")
    {
        scene.EffectsManager.RegisterEffect(this);
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        Scene.EffectsManager.RemoveRegisteredEffect(this);
        CheckAndDispose(true);
        GC.SuppressFinalize(this);
    }

    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        base.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);
        // Flips the flag and resets the pipeline only while depth writing is still on, so the
        // reset is not repeated for every item.
        if (renderingItem.EffectTechnique is StandardEffectTechnique technique && technique.DepthStencilState.DepthWriteEnable)
        {
            technique.DepthStencilState.DepthWriteEnable = (Bool32)false;
            technique.ResetPipeline();
        }
    }
}
