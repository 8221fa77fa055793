using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// DepthOnlyEffect only renders depth value (with alpha blending or discard) for the rendered items - no colors are rendered
/// </summary>
public class DepthOnlyEffect : SolidColorEffect, IEffectConstructor<DepthOnlyEffect>
{
    // Each effectTechnique is also used for BackFace rendering
    private StandardEffectTechnique[] _effectTechniques;
    private PipelineShaderStageCreateInfo[]? _positionColorNormalTexturePipelineShaderStages;
    private PipelineShaderStageCreateInfo[]? _positionPipelineShaderStages;

    /// <summary>
    /// Initializes a new instance of the <see cref="DepthOnlyEffect"/> class.
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="name">Optional name</param>
    private DepthOnlyEffect(Scene scene, string name)
        : base(scene, name)
    {
        // We can have:
        //  - position + normal + texture or position only
        //  - BackFaceMaterial, normal or TwoSided
        // This results in 2 * 3 = 6 different effect techniques

        _effectTechniques = new StandardEffectTechnique[6];
    }

    /// <summary>
    /// Gets the default built-in DepthOnlyEffect.
    /// </summary>
    /// <param name="scene">Current scene</param>
    /// <returns>DepthOnlyEffect</returns>
    public static DepthOnlyEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        if (scene.GpuDevice == null)
            throw new InvalidOperationException("scene.GpuDevice == null");

        return scene.EffectsManager.GetDefault<DepthOnlyEffect>();
    }

    /// <summary>
    /// Creates a new DepthOnlyEffect and registers it to the EffectsManager.
    /// </summary>
    /// <param name="scene">Current scene</param>
    /// <param name="uniqueEffectName">Unique effect name</param>
    /// <returns>DepthOnlyEffect and its DisposeToken</returns>
    public static (DepthOnlyEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var depthOnlyEffect = new DepthOnlyEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(depthOnlyEffect);

        var disposeToken = new DisposeToken(depthOnlyEffect.DisposeTheEffect);

        return (depthOnlyEffect, disposeToken);
    }

    private void DisposeTheEffect()
    {
        CheckAndDispose(true);
    }


    /// <inheritdoc cref="Effect.ApplyRenderingItemMaterial" />
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        base.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);

        var isPositionColorNormalTexture = renderingItem.VertexBufferDescription == null || 
                                           renderingItem.VertexBufferDescription == positionNormalTextureVertexBufferDescription;

        var isTwoSided = material is ITwoSidedMaterial twoSidedMaterial && twoSidedMaterial.IsTwoSided;

        var isBackFaceMaterial = (renderingItem.Flags & RenderingItemFlags.IsBackFaceMaterial) != 0;
        if (!renderingContext.Scene.IsRightHandedCoordinateSystem)
            isBackFaceMaterial = !isBackFaceMaterial; // In LeftHandedCoordinateSystem the backface is BackFaceMaterial instead of the frontface material

        // Here we select suitable effect technique
        renderingItem.EffectTechnique = GetEffectTechnique(renderingContext, isPositionColorNormalTexture, isTwoSided, isBackFaceMaterial);
    }

    // Selection of a proper technique is done on each frame when the scene is rendered based on parameters set to each renderingItem.
    // 
    // We need a different technique for two sided rendering, for normal rendering and for BackFaceMaterial rendering (invert the culling mode).
    // Each of them exists for position + normal + texture vertex buffers and for position only vertex buffers.
    // 
    // Calling effectTechnique.CreatePipeline will always try to create a new pipeline because an existing pipeline can be changed
    //  (if properties - for example cullingMode - are changed befre a BeginPipeline call).
    // If no properties are changed, BeginPipeline will check it the pipeline is the same as before.
    private StandardEffectTechnique GetEffectTechnique(RenderingContext renderingContext, bool isPositionColorNormalTexture, bool isTwoSided, bool isBackFaceMaterial)
    {
        int effectTechniqueIndex = (isTwoSided ? 2 : !isBackFaceMaterial ? 1 : 0) +
                                   (isPositionColorNormalTexture ? 0 : 3);

        var effectTechnique = _effectTechniques[effectTechniqueIndex];
        if (effectTechnique != null)
        {
            if (effectTechnique.Pipeline.IsNotNull()) // We can have effectTechnique without any pipeline - when only Device is changed (but effectsBase.ResetEffectTechniques is not called)
            {
                return effectTechnique;
            }
        }

        // If this effectTechnique has not yet been created or we just need to select different pipeline, create it (or select existing pipeline)
        // The CreateEffectTechnique method will call effectTechnique.CreatePipeline which will create a pipeline or select the existing one.
        if (effectTechnique is null)
        {
            PipelineShaderStageCreateInfo[] pipelineCreateInfos;
            VertexBufferDescription vertexBufferDescription;

            if (isPositionColorNormalTexture)
            {
                if (_positionColorNormalTexturePipelineShaderStages is null)
                    _positionColorNormalTexturePipelineShaderStages = [standardPipelineShaderStages![0]]; // position only

                pipelineCreateInfos = _positionColorNormalTexturePipelineShaderStages;
                vertexBufferDescription = positionNormalTextureVertexBufferDescription;
            }
            else
            {
                if (_positionPipelineShaderStages is null)
                {
                    var vertShaderStageCreateInfo = renderingContext.GpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("FragmentColorPosition_VS",
                                                                                                                              ShaderStageFlags.Vertex,
                                                                                                                              "main");

                    _positionPipelineShaderStages = [vertShaderStageCreateInfo];
                }

                pipelineCreateInfos = _positionPipelineShaderStages;
                vertexBufferDescription = positionVertexBufferDescription;
            }

            var rasterizationState = isTwoSided ? CommonStatesManager.CullNone
                : isBackFaceMaterial ? CommonStatesManager.CullClockwise
                : CommonStatesManager.CullCounterClockwise;

            var effectTechniqueName = "DepthOnly_ET" + 
                                      (isPositionColorNormalTexture ? "" : "_onlyPositions") +
                                      (isTwoSided ? "_TS" :
                                       isBackFaceMaterial ? "_BF" :
                                       "") +
                                      renderingContext.MultisampleCount + "_";

            effectTechnique = new StandardEffectTechnique(Scene, effectTechniqueName)
                {
                    VertexInputStatePtr = vertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = pipelineCreateInfos,
                    PipelineLayout = standardPipelineLayout!,

                    // Use depth test with write, depth compare is LessOrEqual
                    DepthStencilState = CommonStatesManager.DepthReadWrite,

                    RasterizationState = rasterizationState,
                };

            _effectTechniques[effectTechniqueIndex] = effectTechnique;
        }

        effectTechnique.CreatePipeline(renderingContext,
                                       PipelineCreateFlags.None,
                                       effectTechnique.Name);


        // Store PipelineLayout so that it can be later used to create other related pipelines
        effectTechnique.PipelineLayout = standardPipelineLayout!;

        return effectTechnique;
    }

    /// <inheritdoc cref="Effect.ResetPipelines" />
    public override void ResetPipelines()
    {
        base.ResetPipelines();

        foreach (var effectTechnique in _effectTechniques)
            effectTechnique?.ResetPipeline();
    }

    /// <inheritdoc cref="Effect.ResetEffectTechniques" />
    public override void ResetEffectTechniques()
    {
        base.ResetEffectTechniques();
        DisposeStandardEffectTechniques();
    }

    private void DisposeStandardEffectTechniques()
    {
        for (var i = 0; i < _effectTechniques.Length; i++)
        {
            var effectTechnique = _effectTechniques[i];
            if (effectTechnique != null && !effectTechnique.IsDisposed)
            {
                effectTechnique.Dispose();
                _effectTechniques[i] = null!;
            }
        }
    }

    /// <inheritdoc cref="SceneComponent.Dispose" />
    protected override void Dispose(bool disposing)
    {
        DisposePipelineShaderStages(_positionColorNormalTexturePipelineShaderStages);
        DisposePipelineShaderStages(_positionPipelineShaderStages);

        if (disposing)
            DisposeEffectTechniques();

        base.Dispose(disposing);
    }
}
