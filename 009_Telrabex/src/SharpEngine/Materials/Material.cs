using System;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Material class is a base class for all materials such as ColorMaterial, DiffuseMaterial, MaterialGroup, etc.
/// </summary>
/// <remarks>
/// <para>
/// <b>Version</b> property is an integer that is incremented every time the material or texture resources are changed.
/// This is used to check if the material or texture is changed and start updating the GPU resources.
/// </para>
/// <para>
/// <b>MaterialBlockIndex</b> and <b>MaterialIndex</b> define where the material values are stored in GPU memory.
/// </para>
/// <para>
/// <b>Effect</b> property is used to specify custom effect that should be used to render the material.
/// </para>
/// </remarks>
public abstract class Material : InitializedSceneComponent, IDisposable
{
    /// <summary>
    /// Starts with all flags set, so a new material is fully uploaded on its first Update unless
    /// effect initialization already did it.
    /// </summary>
    private SceneDirtyFlags _sceneDirtyFlags = SceneDirtyFlags.All;
    
    /// <summary>
    /// -1 for both indexes means no GPU slot is allocated. DisposeMaterialMemoryBlock and Clone
    /// reset them to this value.
    /// </summary>
    private int _materialBlockIndex = -1;
    
    private int _materialIndex = -1;

    /// <summary>
    /// Gets the index of the GpuDynamicMemoryBlockPool where the value is stored.
    /// </summary>
    public int MaterialBlockIndex { get { return _materialBlockIndex; } }

    /// <summary>
    /// Gets the index of the array item where the material value is stored.
    /// </summary>
    public int MaterialIndex { get { return _materialIndex; } }


    /// <summary>
    /// SetMaterialBlock method sets the materialBlockIndex and materialIndex values.
    /// </summary>
    /// <param name="materialBlockIndex">Index of the GpuDynamicMemoryBlockPool array</param>
    /// <param name="materialIndex">Index of the GpuDynamicMemoryBlock array</param>
    protected internal void SetMaterialBlock(int materialBlockIndex, int materialIndex)
    {
        _materialBlockIndex = materialBlockIndex;
        _materialIndex = materialIndex;
    }


    /// <summary>
    /// Event that is called whenever a material value is changed
    /// </summary>
    public event EventHandler? MaterialChanged;

    /// <summary>
    /// Gets or sets a custom effect that should be used to render the material
    /// </summary>
    public Effect? Effect
    {
        get { return _effect; }
        set
        {
            if (_effect == value)
                return;

            var prevEffect = _effect;
            _effect = value;

            // A derived class can reject the new effect by returning false. The previous effect is
            // then restored.
            var isValid = OnEffectChanged(prevEffect, _effect);
            if (!isValid)
            {
                // undo set effect value
                _effect = prevEffect;
            }
        }
    }
    private Effect? _effect;

    /// <summary>
    /// Gets a value that is incremented every time the material or texture resources are changed.
    /// This is used to check if the material or texture is changed and start updating the GPU resources.
    /// </summary>
    public int Version
    {
        get { return _version; }
        private set { _version = value; }
    }
    /// <summary>
    /// Starts at 1 and increases once for each newly set dirty flag, so comparing versions tells
    /// whether GPU data may be stale.
    /// </summary>
    private int _version = 1;


    protected Material(string? name = null)
        : base(name)
    {
    }


    protected virtual bool OnEffectChanged(Effect? oldEffect, Effect? newEffect)
    {
        return true;
    }


    #region Initialize and Update

    /// <summary>
    /// Called from Initialize method to initialize resources
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="gpuDevice">GPU device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        var effect = _effect;
        // An uninitialized effect is skipped. The dirty flags stay set so Update can apply them
        // once the effect is ready.
        if (effect is not null && effect.IsInitialized)
        {
            try
            {
                effect.InitializeMaterial(this);
                _sceneDirtyFlags = SceneDirtyFlags.None; // no need to call Update because we called effect.InitializeMaterial
            }
            catch (Exception ex)
            {
                // A failure is logged rather than rethrown, and the dirty flags are left as they
                // were, so scene initialization continues.
                var errorMessage = $"Error initializing material resources for material id: {this.Id} ('{this.Name ?? ""}'): {ex.Message}";
                Log.Error?.Write(GetType().FullName, this.Id, errorMessage, ex);
            }

            
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Called from Update method before any references to resources are used.
    /// If there are some changes to the properties then this changes should be set to GPU resources.
    /// </summary>
    public virtual void Update()
    {
        if (_sceneDirtyFlags == SceneDirtyFlags.None)
            return;

        var effect = _effect;
        // Returning here keeps the dirty flags, so a later Update retries once the effect and the
        // material are initialized and the material is not disposed.
        if (effect == null || !effect.IsInitialized || !IsInitialized || IsDisposed)
            return;

        effect.UpdateMaterial(this);

        // Cleared only after UpdateMaterial returns. If it throws, the flags remain set.
        _sceneDirtyFlags = SceneDirtyFlags.None;
    }

    #endregion

    #region NotifyMaterialBufferChange, NotifyMaterialChange, NotifyMaterialComplexChange

    /// <summary>
    /// NotifyMaterialBufferChange is called when the material needs to update the material buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected void NotifyMaterialBufferChange()
    {
        NotifySceneAboutDirtyFlagChange(SceneDirtyFlags.MaterialBufferChanged);
    }

    /// <summary>
    /// NotifyMaterialChange is called when the material needs to update the material buffer and the effect need to feed additional resources.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected void NotifyMaterialChange()
    {
        NotifySceneAboutDirtyFlagChange(SceneDirtyFlags.MaterialChanged);
    }

    /// <summary>
    /// NotifyMaterialComplexChange is called when the material needs to regenerate resources such as pipelines or mesh objects
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected void NotifyMaterialComplexChange()
    {
        NotifySceneAboutDirtyFlagChange(SceneDirtyFlags.MaterialComplexChange);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void NotifySceneAboutDirtyFlagChange(SceneDirtyFlags sceneDirtyFlags)
    {
        var prevSceneDirtyFlags = _sceneDirtyFlags;

        // Call Scene.NotifyChange only when needed (not on all property changes)
        // This enables better performance when changing multiple properties.
        if (this.Scene != null && !_sceneDirtyFlags.HasFlag(sceneDirtyFlags))
        {
            // The material is registered with the scene only on the transition from clean to
            // dirty, so it is tracked once per update cycle.
            if (prevSceneDirtyFlags == SceneDirtyFlags.None)
                Scene.TrackMaterial(this);

            _sceneDirtyFlags = _sceneDirtyFlags | sceneDirtyFlags;

            Scene.NotifyChange(sceneDirtyFlags);

            Version++; // Also increase version
        }
    }

    #endregion

    /// <summary>
    /// Raises the MaterialChanged event
    /// </summary>
    protected void OnMaterialChanged()
    {
        MaterialChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refresh method is used to tell that the material is changed (for example if in init method some values are updated).
    /// It does not call Scene.NotifyChange method.
    /// </summary>
    public virtual void Refresh()
    {

    }

    /// <summary>
    /// ProcessMeshDataChannels method is called just before a Mesh is created.
    /// Material can use this method to optmize the dataChannels and remove channels that are not needed for this particular material.
    /// At the end of the ProcessMeshDataChannels method, dataChannels.Optimize() method is called - no need to call this method as well.
    /// </summary>
    /// <remarks>
    /// This method is used by MeshFactory methods.
    /// </remarks>
    /// <param name="mesh">Mesh instance that materail is used by</param>
    public virtual void ProcessMeshDataChannels(Mesh mesh)
    { }


    /// <summary>
    /// Creates and returns a new cloned Material from this material.
    /// </summary>
    /// <param name="name">Name for cloned material</param>
    /// <returns>Cloned Material</returns>
    public virtual Material Clone(string? name = null)
    {
        var clonedMaterial = (Material)CreateClone();

        if (this.Scene == null)
        {
            clonedMaterial._sceneDirtyFlags = SceneDirtyFlags.All; // init all the values - this will be initialized when the material will be added to the SceneObject
            // -1 keeps the clone from referring to the source material's GPU slot.
            clonedMaterial._materialBlockIndex = -1;
            clonedMaterial._materialIndex = -1;
        }

        if (name != null)
            clonedMaterial.Name = name;

        return clonedMaterial;
    }

    protected override ComponentBase CreateClone()
    {
        var clone = (Material)base.CreateClone();

        clone._sceneDirtyFlags = SceneDirtyFlags.All;
        clone._materialBlockIndex = -1;
        clone._materialIndex = -1;

        // A clone of a material that belongs to a scene is initialized for that same scene.
        if (this.Scene != null)
            clone.InitializeSceneResources(this.Scene);

        return clone;
    }

    /// <summary>
    /// Gets detailed description of the material for debugging purposes.
    /// </summary>
    /// <returns>Description string</returns>
    public override string ToString()
    {
        var sb = new StringBuilder();
        // Dirty flags are left out of ToString, but the version is shown.
        GetDetailsText(sb, showDirtyFlags: false);

        return sb.ToString();
    }
    
    /// <summary>
    /// Gets detailed description of the material for debugging purposes.
    /// </summary>
    /// <param name="showDirtyFlags">if set to <c>true</c> [show dirty flags].</param>
    /// <param name="showVersion">if set to <c>true</c> [show version].</param>
    /// <returns>Description string</returns>
    public string GetDetailsText(bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        var sb = new StringBuilder();
        GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        return sb.ToString();
    }

    /// <summary>
    /// GetDetailsText method gets material details that can be shown
    /// </summary>
    /// <param name="sb">StringBuilder</param>
    /// <param name="showDirtyFlags">if set to <c>true</c> [show dirty flags].</param>
    /// <param name="showVersion">if set to <c>true</c> [show version].</param>
    public virtual void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        if (!string.IsNullOrEmpty(this.Name))
            sb.AppendFormat("{0} ({1}) '{2}'", GetType().Name, Id, Name);
        else
            sb.AppendFormat("{0} ({1})", GetType().Name, Id);

        if (this.IsDisposed)
            sb.Append("(DISPOSED) ");

        sb.AppendFormat(" BlockId: {0}.{1}", _materialBlockIndex, _materialIndex);

        if (showDirtyFlags && _sceneDirtyFlags != SceneDirtyFlags.None)
            sb.Append(" (").Append(_sceneDirtyFlags).Append(")");

        if (showVersion)
            sb.Append(" v").Append(this.Version);
    }

    /// <summary>
    /// Disposes material from material memory block.
    /// </summary>
    /// <remarks>
    /// This method is protected but can be used by inherited materials in case a material ends using a memory block.
    /// Note that this disposes the material from directly GpuMemoryBlock which is only good for standard materials.
    /// If a material uses GpuMemoryBlockPool to manager material memory blocks, then the DisposeMaterialMemoryBlock(Material, IGpuDynamicMemoryBlockPool, DescriptorSetsCache) should be used.
    /// </remarks>
    /// <param name="material">Material to dispose from the memory block</param>
    /// <param name="memoryBlock">GpuMemoryBlock or derived memory block instance</param>
    protected void DisposeMaterialMemoryBlock(Material material, IDynamicMemoryBlock memoryBlock)
    {
        var materialIndex = material.MaterialIndex;
        if (memoryBlock != null && materialIndex >= 0)
        {
            // With a GPU device the slot is freed on the main thread after the current frame is
            // rendered, since a frame in flight may still read it. Without a device it is freed at
            // once.
            if (this.Scene is { GpuDevice: not null })
                this.Scene.GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock, materialIndex);
            else
                memoryBlock.FreeIndex(materialIndex);


            this.Scene?.NotifyChange(SceneDirtyFlags.MaterialDisposed);

            // -1 marks the material as unallocated, so a second call does nothing.
            material.SetMaterialBlock(-1, -1);
        }
    }

    /// <summary>
    /// Disposes material from GpuMemoryBlockPool along with texture and texture sampler.
    /// </summary>
    /// <param name="material">Material instance.</param>
    /// <param name="memoryBlockPool">GpuMemoryBlockPool.</param>
    /// <param name="textureDescriptorSetsCache">DescriptorSetsCache.</param>
    public void DisposeMaterialMemoryBlock(Material material, IGpuDynamicMemoryBlockPool? memoryBlockPool, DescriptorSetsCache? textureDescriptorSetsCache)
    {
        var materialBlockIndex = material.MaterialBlockIndex; // material block index where the material is stored
        var materialIndex = material.MaterialIndex;           // index in the memory block

        // A material without a slot is ignored, so calling this twice is harmless.
        if (materialBlockIndex < 0 || materialIndex < 0)
            return;

        // The indexes are reset before the pool lookup, so the material is marked unallocated even
        // when the pool is null or the block is not found.
        material.SetMaterialBlock(-1, -1);

        if (memoryBlockPool == null)
            return;


        // 1. Free material from the memory block.
        var gpuBlock = memoryBlockPool.GetDynamicMemoryBlockOrDefault(materialBlockIndex, materialIndex);
        if (gpuBlock == null)
            return;


        var memoryBlock = gpuBlock.GetMemoryBlock();

        // Uses the same deferred free as the other overload.
        if (this.Scene != null && this.Scene.GpuDevice != null)
            this.Scene.GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock, materialIndex);
        else
            memoryBlock.FreeIndex(materialIndex);


        // 2. Free descriptor sets for texture and texture sampler.
        if (textureDescriptorSetsCache != null)
        {
            // Only diffuse-texture materials with both a texture and a sampler have texture
            // descriptor sets to free.
            if (material is IDiffuseTextureMaterial diffuseTextureMaterial)
            {
                var diffuseTexture = diffuseTextureMaterial.DiffuseTexture;
                var diffuseTextureSampler = diffuseTextureMaterial.DiffuseTextureSampler;

                if (diffuseTexture != null && diffuseTextureSampler != null)
                {
                    var descriptorSetsDict = gpuBlock.GpuBuffers;

                    textureDescriptorSetsCache.FreeDescriptorSets(descriptorSetsDict, diffuseTexture, diffuseTextureSampler);
                }
            }
        }


        // The scene is notified only when a block was actually freed. The early returns above skip
        // it.
        this.Scene?.NotifyChange(SceneDirtyFlags.MaterialDisposed);
    }

    protected override void Dispose(bool disposing)
    {
        // Exceptions during release are ignored, so disposing never throws.
        try
        {
            if (this._effect != null)
            {
                // The effect releases its per-material resources before the reference is dropped.
                // After that, Update finds no effect and does nothing.
                this._effect.DisposeMaterial(this);
                this._effect = null;
            }

            this.Scene?.NotifyChange(SceneDirtyFlags.MaterialDisposed);
        }
        catch { }
    }


    public void Dispose()
    {
        this.CheckAndDispose(true);
    }
}
