using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// EffectTechnique contains a Vulkan pipeline that is used in RenderRenderingItems method of the Effect.
/// </summary>
public abstract class EffectTechnique : SceneComponent
{
    private string? _cachedKey;
    private EffectTechniqueFlags _flags;

    private Pipeline _pipeline;
    private PipelineLayout _pipelineLayout;

    /// <summary>
    /// CachedKey is the key that is used to get EffectTechnique from the cache.
    /// If the key is not set, then the Name property is returned.
    /// </summary>
    public string CachedKey
    {
        get { return _cachedKey ?? Name ?? ""; } // if _cachedKey is not set then return the Name property
        set { _cachedKey = value; }
    }

    /// <summary>
    /// Gets or sets the flags that specify how to render the effect.
    /// </summary>
    public EffectTechniqueFlags Flags
    {
        get { return _flags; }
        set { _flags = value; }
    }

    /// <summary>
    /// Vulkan Pipeline
    /// </summary>
    public Pipeline Pipeline
    {
        get { return _pipeline; }
        protected set { _pipeline = value; }
    }

    /// <summary>
    /// Vulkan PipelineLayout
    /// </summary>
    public PipelineLayout PipelineLayout
    {
        get { return _pipelineLayout; }
        set { _pipelineLayout = value; }
    }

    protected EffectTechnique(Scene scene, string? name = null)
        : base(scene, name)
    {
        if (name == null)
            throw new ArgumentNullException(nameof(name));
    }

    /// <summary>
    /// EffectTechnique implements the rendering of the specified renderingItem in this method.
    /// </summary>
    public abstract void Render(CommandBuffer commandBuffer, RenderingItem renderingItem, RenderingContext renderingContext);

    /// <summary>
    /// Destroys and reconstructs the pipelines.
    /// </summary>
    public virtual void ResetPipeline()
    {
        // Do nothing here (will be overriden)
    }


    public virtual void Dispose()
    {
        CheckAndDispose(true);
    }
}
