using System;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// This is base class for SharpEngine effects that implement how 3D objects and lines are rendered.
/// </summary>
/// <remarks>
/// SharpEngine contains several build-in effects that inherit from this class:
/// <see cref="SimpleMeshEffect"/>, <see cref="MeshEffect"/>, <see cref="LinesEffect"/>, <see cref="PointsEffect"/>.
/// To create new effect that renders 3D objects or lines, you need to create a class that will inherit from this class.
/// </remarks>
public abstract class Effect : SceneComponent
{
    private static readonly string Log = typeof(Effect).FullName;

    // This is set when Initialize or BeginUpdate is called to the number of frames in rendering
    private int _inFlightFramesCount = 0;

    internal bool isMaterialUpdatePending;
    private bool _isDefaultEffect; // A flag specifying if this is one of the default effects (for points, lines and meshes)

    /// <summary>
    /// Create a new Effect object.
    /// </summary>
    /// <param name="scene">Scene object.</param>
    /// <param name="name">Name of the effect instance.</param>
    protected Effect(Scene scene, string name)
        : base(scene, name)
    {
    }

    /// <inheritdoc cref="SceneComponent" />
    public bool IsDefaultEffect
    {
        get { return _isDefaultEffect; }
        internal set { _isDefaultEffect = value; }
    }

    /// <summary>
    /// Called by the SharpEngine to initialize the material that is used by the effect.
    /// The main responsibility of this method is to call the SetMaterialBlock method - with returned value from some memory block pool.
    /// </summary>
    /// <param name="material">material</param>
    public abstract void InitializeMaterial(Material material);

    /// <summary>
    /// Called by the SharpEngine to update the material data - for example when any material property changes.
    /// </summary>
    /// <param name="material">material</param>
    public abstract void UpdateMaterial(Material material);

    /// <summary>
    /// Called by the SharpEngine to dispose all resource for the specified material (free objects and remove internal caching).
    /// </summary>
    /// <param name="material">material</param>
    public abstract void DisposeMaterial(Material material);

    /// <summary>
    /// Called by the SharpEngine before rendering of each material.
    /// The method is called before rendering (before calling Render method) because the effect can prepare the underlying material
    /// for rendering. For example LineMaterial supports adjusting the line color based on DepthColor - but we need to do this before
    /// the LineMaterial data are send to the GPU.
    /// Material is not used often and in that case this method could return immediately.
    /// </summary>
    /// <param name="renderingItem">RenderingItem</param>
    /// <param name="material">material</param>
    /// <param name="renderingContext">RenderingContext</param>
    public abstract void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext);

    /// <summary>
    /// Reset all pipelines in the effect to that they can be recreated when PrepareRendering is called.
    /// </summary>
    public abstract void ResetPipelines();

    /// <summary>
    /// Reset all effect techniques in the effect and reset pipelines.
    /// </summary>
    public abstract void ResetEffectTechniques();

    /// <summary>
    /// This method is called by SharpEngine before effect is used to render one or more RenderingItems.
    /// Effect usually checks if pipelines are initialized and recreates them if needed.
    /// </summary>
    /// <param name="renderingContext"><see cref="RenderingContext" /></param>
    public abstract void OnBeginUpdate(RenderingContext renderingContext);

    /// <summary>
    /// This method is called by SharpEngine after effect was used to render one or more RenderingItems.
    /// </summary>
    /// <param name="renderingContext"><see cref="RenderingContext" /></param>
    public abstract void OnEndUpdate(RenderingContext renderingContext);

    /// <summary>
    /// This method is called in regular intervals (after frame is rendered - in FreeOldMemoryBlocks method).
    /// Effect can do some cleanup work.
    /// </summary>
    /// <param name="increaseFrameNumber">
    /// This is true when 20 frames passed (this is specified by
    /// LocalCleanupIterationFrames property) and FrameNumber is increased in GpuDevice.
    /// </param>
    /// <param name="freeEmptyMemoryBlocks">
    /// This is true every 200 frames and is the used setting for DisposeFreeMemoryBlocksAfterFrames.
    /// According to this setting the free dynamic memory blocks can be freed.
    /// </param>
    public abstract void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks);

    /// <summary>
    /// Reset all pipelines in the effect to that they can be recreated when PrepareRendering is called.
    /// </summary>
    /// <param name="effectTechniques">Array of EffectTechniqueBase</param>
    protected void ResetPipelines(EffectTechnique[]? effectTechniques)
    {
        if (effectTechniques == null)
            return;

        for (int i = 0; i < effectTechniques.Length; i++)
            effectTechniques[i]?.ResetPipeline();
    }

    /// <summary>
    /// Reset all pipelines in the effect to that they can be recreated when PrepareRendering is called.
    /// </summary>
    /// <param name="effectTechniques">Array of EffectTechniqueBase</param>
    protected void ResetPipelines(StandardEffectTechnique?[]? effectTechniques)
    {
        if (effectTechniques == null)
            return;

        for (int i = 0; i < effectTechniques.Length; i++)
            effectTechniques[i]?.ResetPipeline();
    }

    public void BeginUpdate(RenderingContext renderingContext)
    {
        if (IsInitialized)
        {
            if (_inFlightFramesCount == 0)
                _inFlightFramesCount = renderingContext.InFlightFramesCount;
            else if (_inFlightFramesCount < renderingContext.InFlightFramesCount)
                throw new SharpEngineException((Name ?? GetType().Name) + "  was initialized with " + _inFlightFramesCount + " in flight frames, but now is called with " + renderingContext.InFlightFramesCount + " in flight frames count.");
        }

        if (!IsInitialized)
        {
            InitializeDeviceResources();
            _inFlightFramesCount = renderingContext.InFlightFramesCount;
        }

        OnBeginUpdate(renderingContext);
    }

    public void EndUpdate(RenderingContext renderingContext)
    {
        OnEndUpdate(renderingContext);
    }

    /// <summary>
    /// Returns a memory usage information for all effect techniques and all their current blocks.
    /// </summary>
    public virtual string GetMemoryInfo(bool dumpBlockUsageTable = true)
    {
        return "";
    }

    protected void CheckIsDefaultEffect()
    {
        if (IsDefaultEffect)
            throw new InvalidOperationException("The effect named " + Name + " is the default effect and cannot be changed.");
    }

    protected void SetMaterialBlock(Material material, int materialBlockIndex, int materialIndex)
    {
        material.SetMaterialBlock(materialBlockIndex, materialIndex);
    }

    protected internal virtual void OnInFlightFramesCountChanged(int newInFlightFramesCount)
    {

    }

    /// <summary>
    /// ToString returns a string that represents the current object.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        var sb = new StringBuilder();
        GetDetailsText(sb);
        return sb.ToString();
    }

    /// <summary>
    /// GetDetails returns a string containing details about this object.
    /// </summary>
    /// <returns></returns>
    public virtual void GetDetailsText(StringBuilder sb)
    {
        if (!string.IsNullOrEmpty(Name))
            sb.AppendFormat("{0} [{1}, {2}]", GetType().Name, Id, Name);
        else
            sb.AppendFormat("{0} [{1}]", GetType().Name, Id);

        if (IsDefaultEffect)
            sb.Append("; is DefaultEffect");
    }

    protected void DisposeMaterial(Material material, IGpuDynamicMemoryBlockPool memoryBlockPool, DescriptorSetsCache textureDescriptorSetsCache)
    {
        // Make sure that the memory value of material is not changed when DisposeMaterial is called multiple times.
        int materialBlockIndex = material.MaterialBlockIndex;
        int materialIndex = material.MaterialIndex;
        if (materialBlockIndex < 0 || materialIndex < 0)
            return;

        material.SetMaterialBlock(-1, -1);

        if (memoryBlockPool == null)
            return;

        var linesMemoryBlock = memoryBlockPool.GetDynamicMemoryBlockOrDefault(materialBlockIndex, materialIndex);
        if (linesMemoryBlock == null)
            return;

        var memoryBlock = linesMemoryBlock.GetMemoryBlock();


        if (Scene.GpuDevice != null)
            Scene.GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock, materialIndex); // Make sure that freeing memory block is executed on the main thread (because updating GPU frame and referencing it is not thread safe)
        else
            memoryBlock.FreeIndex(materialIndex); // In case GpuDevice is not yet created (this is happening when using Scene.ModelContainer without initializing the Scene) - then free memory immediately here


        if (textureDescriptorSetsCache != null && material is IDiffuseTextureMaterial diffuseTextureMaterial)
        {
            var diffuseTexture = diffuseTextureMaterial.DiffuseTexture;
            var sampler = diffuseTextureMaterial.DiffuseTextureSampler;

            if (sampler == null && diffuseTextureMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Other)
            {
                // Get a sampler from the specified DiffuseTextureSamplerType if there is no DiffuseTextureSampler specified
                // We need to get the sampler here (and use exactly the same code in RenderingItem) so that the returned sampler instance is the same (because the Sampler instance are cached in GpuSamplerFactory and we need to get exactly the same instance as when we created the pipeline and registered the texture to the descriptor set)
                sampler = Scene.GpuDevice?.SamplerFactory.GetSampler(diffuseTextureMaterial.DiffuseTextureSamplerType);
            }

            if (diffuseTexture != null && sampler != null)
            {
                textureDescriptorSetsCache.FreeDescriptorSets(linesMemoryBlock.GpuBuffers, diffuseTexture, sampler);
                // NOTE: we cannot call GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered because this can be called in a worker thread when loading multiple textures (see TextureHelper.LoadMultipleTexturesFromArchiveAsync and TextureLoader.LoadAsync)
            }
        }

        Scene.NotifyChange(SceneDirtyFlags.MaterialDisposed);
    }

    protected override void Dispose(bool disposing)
    {
        // Remove this effect from the registered effects in the effects manager
        Scene.EffectsManager.RemoveRegisteredEffect(this);
    }

    /// <summary>
    /// This method is used internally and is not part of public API.
    /// </summary>
    internal void CheckAndDisposeInternal()
    {
        base.CheckAndDispose(true);
    }
}
