using System;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Custom EffectTechnique can be notified before/after running a RenderingStep and before/after SceneView rendering.
/// </summary>
public abstract class CustomEffectTechnique : SceneComponent, IDisposable
{
    /// <summary>
    /// Rendering method
    /// </summary>
    public abstract void Render(CommandBuffer commandBuffer, RenderingItem renderingItem, RenderingContext renderingContext);


    /// <summary>
    /// Initializes a new instance of the <see cref="CustomEffectTechnique"/> class.
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="name">Optional name</param>
    protected CustomEffectTechnique(Scene scene, string? name = null)
        : base(scene, name)
    {
    }


    /// <summary>
    /// A virtual method that is called before each rendering step is run.
    /// </summary>
    /// <param name="renderingStep">Current rendering step</param>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void OnBeforeRunningRenderingStep(RenderingStep renderingStep, RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// A virtual method that is called after each rendering step is run.
    /// </summary>
    /// <param name="renderingStep">renderingStep</param>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void OnAfterRunningRenderingStep(RenderingStep renderingStep, RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// A method that is called at the beginning of the SceneView.Render (before the actual rendering is started)
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void OnUpdate(RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// A method that can be overriden and is called before the SceneView.Render method is called to render the next frame.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void OnBeforeFrameRendering(RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// A method that can be overriden and is called after the SceneView.Render method has finished rendering the next frame.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public virtual void OnAfterFrameRendering(RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// Disposes this effect technique.
    /// </summary>
    public void Dispose()
    {
        CheckAndDispose(true);
    }
}
