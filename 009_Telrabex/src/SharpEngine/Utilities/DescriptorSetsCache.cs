using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// <para>
/// <see cref="DescriptorSetsCache"/> handles caching of Vulkan <see cref="DescriptorSet"/> allocations for a <see cref="DescriptorSetLayout"/> configuration
/// combined with <see cref="GpuBuffer"/> and/or <see cref="GpuImage"/> with <see cref="GpuSampler"/> resources.<br/>
/// Descriptor sets are low-level Vulkan objects that bind GPU resources (buffers, textures, samplers) to shaders.<br/>
/// Instead of creating and destroying descriptor sets for each render call, this cache creates them on demand
/// and returns the same descriptor sets for the same combination of resources.
/// </para>
/// <para>
/// A typical use is binding storage buffers (for example vertices, indices, instance/model buffers) and
/// textures/samplers used by draw calls or compute/raytracing dispatches.
/// </para>
/// <para>
/// You can use it by calling <see cref="GetDescriptorSets(Telrabex.SharpEngine.Core.GpuBuffer[])"/>,
/// <see cref="GetDescriptorSets(Telrabex.SharpEngine.Core.GpuImage, Telrabex.SharpEngine.Core.GpuSampler)"/>,
/// <see cref="GetDescriptorSets(Telrabex.SharpEngine.Core.GpuBuffer[], Telrabex.SharpEngine.Core.GpuImage, Telrabex.SharpEngine.Core.GpuSampler)"/>
/// or
/// <see cref="GetDescriptorSets(Telrabex.SharpEngine.Core.GpuBuffer[], Telrabex.SharpEngine.Core.GpuImage, Telrabex.SharpEngine.Core.GpuSampler, Telrabex.SharpEngine.Core.GpuImage, Telrabex.SharpEngine.Core.GpuSampler)"/>
/// methods.
/// </para>
/// <para>
/// Supported descriptor type combinations:<br/>
/// <see cref="Telrabex.Vulkan.DescriptorType.StorageBuffer"/>,<br/>
/// <see cref="Telrabex.Vulkan.DescriptorType.CombinedImageSampler"/>,<br/>
/// <see cref="Telrabex.Vulkan.DescriptorType.StorageBuffer"/> with <see cref="Telrabex.Vulkan.DescriptorType.CombinedImageSampler"/>,<br/>
/// <see cref="Telrabex.Vulkan.DescriptorType.StorageBuffer"/> with <see cref="Telrabex.Vulkan.DescriptorType.CombinedImageSampler"/> and <see cref="Telrabex.Vulkan.DescriptorType.CombinedImageSampler"/>
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// The cache stores descriptor sets per unique combination of provided buffer and image resources.<br/>
/// For resources provided as <see cref="GpuBuffer"/> the Id of the first <see cref="GpuBuffer"/> is used (the descriptor sets are written with
/// Buffer = GpuBuffer.Buffer, Offset = 0, Range = <see cref="ulong.MaxValue"/>).<br/>
/// For <see cref="GpuImage"/> its Id and the Vulkan <see cref="GpuImage.ImageView"/> handle are used, and for <see cref="GpuSampler"/> the Vulkan Sampler handle
/// (the descriptor sets are written with ImageView = <see cref="GpuImage.ImageView"/>, Sampler = <see cref="GpuSampler.Sampler"/> and the image's layout).<br/>
/// </para>
/// <para>
/// Cache entries can become invalid when underlying <see cref="GpuBuffer"/> or <see cref="GpuImage"/> instances are disposed.
/// Use <see cref="Cleanup"/> to remove stale entries; disposing of used images and samplers is detected by listening to their Disposing event,
/// and the cleanup is then done on the next call to GetDescriptorSets.<br/>
/// An application can also call <see cref="FreeDescriptorSets(Telrabex.SharpEngine.Core.GpuBuffer[])"/> or other overloads of this method
/// to directly free the descriptor sets for the specified resources, or <see cref="FreeDescriptorSetsForDataBuffers"/> to schedule their removal.
/// </para>
/// <para>
/// Useful query properties:<br/>
/// - <see cref="DescriptorTypes"/>, <see cref="StageFlags"/>, <see cref="StartBinding"/>, <see cref="MaxPoolCapacity"/>, <see cref="DescriptorSetLayout"/> (from the cache’s configuration).<br/>
/// Use <see cref="GetReportString"/> to obtain diagnostic information about a cache instance (cache entries with their ids and handles).
/// </para>
/// </remarks>
public class DescriptorSetsCache : GpuDeviceComponent, IDisposable
{
    #region Properties
    /// <summary>
    /// Gets the descriptor types composition used by this cache.
    /// Supported compositions: StorageBuffer, CombinedImageSampler, StorageBuffer with CombinedImageSampler, StorageBuffer with two CombinedImageSamplers.
    /// </summary>
    public DescriptorType[] DescriptorTypes { get; }

    /// <summary>
    /// Gets the shader stage flags used when creating <see cref="DescriptorSetLayout"/>.
    /// </summary>
    public ShaderStageFlags StageFlags { get; }

    /// <summary>
    /// Gets the starting binding index used for the first descriptor binding of the descriptor set.
    /// </summary>
    public int StartBinding { get; }

    /// <summary>
    /// Gets the maximum pool capacity (number of descriptor sets) that a pool may allocate.
    /// </summary>
    public int MaxPoolCapacity { get; }

    /// <summary>
    /// Gets the <see cref="DescriptorSetLayout"/> created for the descriptor types composition used by this cache.
    /// </summary>
    public DescriptorSetLayout DescriptorSetLayout { get; private set; }
    #endregion

    #region Fields
    private readonly Dictionary<DescriptorSetKey, (DescriptorSet[], int, WeakReference<GpuImage>? imageRef1, WeakReference<GpuImage>? imageRef2)> _cachedDescriptorSets = new(); // GpuImage can be null for StorageBuffer-only cache
    private readonly List<DescriptorSetKey> _cachedIdsToRemove = new();
    private readonly List<long> _gpuBufferIdsToRemove = new();

    private VulkanDynamicDescriptorSetFactory? _descriptorSetFactory;
    private DisposeToken _descriptorSetFactoryDisposeToken;

    // based on DescriptorType[] determine what the cache supports and is expected to be provided
    private readonly bool _hasBufferDescriptor;
    private readonly bool _hasImageDescriptor;
    private readonly bool _hasImage2Descriptor;

    private volatile bool _needsCleanup;

    private static readonly string DefaultLogName = typeof(DescriptorSetsCache).FullName!;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes a new <see cref="DescriptorSetsCache"/> instance.
    /// </summary>
    /// <param name="gpuDevice">The <see cref="VulkanDevice"/> used to create descriptor layouts and pools.</param>
    /// <param name="descriptorTypes">The descriptor types composition. Must be one of the supported compositions.</param>
    /// <param name="stageFlags">Shader stage flags for descriptors. Default is <see cref="ShaderStageFlags.Fragment"/>.</param>
    /// <param name="startBinding">Starting binding index for the descriptor layout. Default is 0.</param>
    /// <param name="initialPoolCapacity">Initial pool capacity (number of sets per pool). Default is 16.</param>
    /// <param name="maxPoolCapacity">Maximum capacity for pools. Default is 512.</param>
    /// <param name="name">Optional name used for logging and debugging.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when an unsupported combination of <paramref name="descriptorTypes"/> is passed.</exception>
    public DescriptorSetsCache(VulkanDevice gpuDevice, DescriptorType[] descriptorTypes, ShaderStageFlags stageFlags = ShaderStageFlags.Fragment, int startBinding = 0, int initialPoolCapacity = 16, int maxPoolCapacity = 512, string? name = null)
        : base(gpuDevice, name)
    {
        // we check for only some cases but this is just to inform the user if there is a mistake
        if (descriptorTypes.Length == 3 && descriptorTypes[0] == DescriptorType.StorageBuffer && descriptorTypes[1] == DescriptorType.CombinedImageSampler && descriptorTypes[2] == DescriptorType.CombinedImageSampler)
            _hasBufferDescriptor = _hasImageDescriptor = _hasImage2Descriptor = true;
        else if (descriptorTypes.Length == 2 && descriptorTypes[0] == DescriptorType.StorageBuffer && descriptorTypes[1] == DescriptorType.CombinedImageSampler)
            _hasBufferDescriptor = _hasImageDescriptor = true;
        else if (descriptorTypes.Length == 1)
        {
            if (descriptorTypes[0] == DescriptorType.StorageBuffer)
                _hasBufferDescriptor = true;
            else if (descriptorTypes[0] == DescriptorType.CombinedImageSampler)
                _hasImageDescriptor = true;
            else throw new ArgumentOutOfRangeException(nameof(descriptorTypes));
        }
        else throw new ArgumentOutOfRangeException(nameof(descriptorTypes));


        DescriptorTypes = descriptorTypes;
        StageFlags = stageFlags;
        StartBinding = startBinding;
        MaxPoolCapacity = maxPoolCapacity;

        DescriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(descriptorTypes, stageFlags, startBinding, name);

        (_descriptorSetFactory, _descriptorSetFactoryDisposeToken) = VulkanDynamicDescriptorSetFactory.Create(gpuDevice, descriptorTypes, DescriptorSetLayout, initialPoolCapacity, maxPoolCapacity, name);
    }
    #endregion

    #region GetDescriptorSets
    /// <summary>
    /// Gets or creates the <see cref="DescriptorSet"/>s for the provided <see cref="GpuImage"/> (and a <see cref="GpuSampler"/>).
    /// </summary>
    /// <param name="textureImage">The texture image resource.</param>
    /// <param name="textureSampler">The texture sampler resource.</param>
    /// <returns>Array of <see cref="DescriptorSet"/> (one per frame) configured with the provided texture (and buffers, if provided during cache creation).</returns>
    /// <exception cref="ArgumentException">Thrown if the provided resources do not match the cache configuration.</exception>
    /// <exception cref="InvalidOperationException">Thrown when attempting to use disposed <see cref="GpuBuffer"/> or <see cref="GpuImage"/> resources.</exception>
    public DescriptorSet[] GetDescriptorSets(GpuImage textureImage, GpuSampler textureSampler)
    {
        return GetOrCreateDescriptorSets(null, textureImage, textureSampler, null, null);
    }

    /// <summary>
    /// Gets or creates descriptor sets for <see cref="GpuBuffer"/>[] resources (data buffers).
    /// </summary>
    /// <param name="dataGpuBuffers">Array of <see cref="GpuBuffer"/> instances representing per-frame data buffers.</param>
    /// <returns>Array of <see cref="DescriptorSet"/> (one per frame).</returns>
    /// <exception cref="ArgumentException">Thrown if the provided resources do not match the cache configuration.</exception>
    /// <exception cref="InvalidOperationException">Thrown when attempting to use disposed <see cref="GpuBuffer"/> or <see cref="GpuImage"/> resources.</exception>
    public DescriptorSet[] GetDescriptorSets(GpuBuffer[] dataGpuBuffers)
    {
        return GetOrCreateDescriptorSets(dataGpuBuffers, null, null, null, null);
    }

    /// <summary>
    /// Gets or creates the descriptor sets for <see cref="GpuBuffer"/>[] and <see cref="GpuImage"/> / <see cref="GpuSampler"/> resources.
    /// </summary>
    /// <param name="dataGpuBuffers">Array of <see cref="GpuBuffer"/> instances representing per-frame data buffers.</param>
    /// <param name="textureImage">The texture image resource</param>
    /// <param name="textureSampler">The texture sampler resource</param>
    /// <returns>Array of <see cref="DescriptorSet"/> (one per frame) configured with the provided texture and buffers.</returns>
    /// <exception cref="ArgumentException">Thrown if the provided resources do not match the cache configuration.</exception>
    /// <exception cref="InvalidOperationException">Thrown when attempting to use disposed <see cref="GpuBuffer"/> or <see cref="GpuImage"/> resources.</exception>
    public DescriptorSet[] GetDescriptorSets(GpuBuffer[] dataGpuBuffers, GpuImage textureImage, GpuSampler textureSampler)
    {
        return GetOrCreateDescriptorSets(dataGpuBuffers, textureImage, textureSampler, null, null);
    }

    /// <summary>
    /// Gets or creates the descriptor sets for <see cref="GpuBuffer"/>[] and two <see cref="GpuImage"/> / <see cref="GpuSampler"/> resources.
    /// </summary>
    /// <param name="dataGpuBuffers">Array of <see cref="GpuBuffer"/> instances representing per-frame data buffers.</param>
    /// <param name="textureImage1">The first image resource.</param>
    /// <param name="textureSampler1">The first sampler resource.</param>
    /// <param name="textureImage2">The second image resource.</param>
    /// <param name="textureSampler2">The second sampler resource.</param>
    /// <returns>Array of <see cref="DescriptorSet"/> (one per frame) configured with the provided buffers and images.</returns>
    /// <exception cref="ArgumentException">Thrown if the provided resources do not match the cache configuration.</exception>
    /// <exception cref="InvalidOperationException">Thrown when attempting to use disposed <see cref="GpuBuffer"/> or <see cref="GpuImage"/> resources.</exception>
    public DescriptorSet[] GetDescriptorSets(GpuBuffer[] dataGpuBuffers, GpuImage textureImage1, GpuSampler textureSampler1, GpuImage textureImage2, GpuSampler textureSampler2)
    {
        return GetOrCreateDescriptorSets(dataGpuBuffers, textureImage1, textureSampler1, textureImage2, textureSampler2);
    }

    /// <summary>
    /// Core implementation used by all public GetDescriptorSets overloads.
    /// Validates resources, computes cache handles, checks cache, and updates descriptor sets when needed.
    /// </summary>
    /// <param name="dataGpuBuffers">Array of <see cref="GpuBuffer"/> instances representing per-frame data buffers, or null when not required.</param> <param name="textureImage">A texture image resource used by the first image descriptor.</param> <param name="textureSampler">A sampler used by the first image descriptor.</param> <param name="textureImage2">An optional second texture image resource.</param>
    /// <param name="textureSampler2">An optional second sampler resource.</param>
    /// <returns>Array of <see cref="DescriptorSet"/> (one per frame) configured with the provided buffers and images.</returns>
    /// <exception cref="ArgumentException">Thrown if the provided resources do not match the cache configuration.</exception>
    /// <exception cref="InvalidOperationException">Thrown when attempting to use disposed <see cref="GpuBuffer"/> or <see cref="GpuImage"/> resources.</exception>
    private DescriptorSet[] GetOrCreateDescriptorSets(GpuBuffer[]? dataGpuBuffers, GpuImage? textureImage, GpuSampler? textureSampler, GpuImage? textureImage2, GpuSampler? textureSampler2)
    {
        CheckIfDisposed();

        if (_needsCleanup)
            Cleanup();

        // Validate that provided resources match the configured cache requirements
        if (_hasImage2Descriptor) // second image
        {
            if (textureImage2 == null || textureSampler2 == null)
                throw new ArgumentException($"This DescriptorSetsCache expects two pairs, but second GpuImage or GpuSampler is null");
        }
        else
        {
            if (textureImage2 != null && textureSampler2 != null)
                throw new ArgumentException($"This DescriptorSetsCache expects one pair, but second GpuImage or GpuSampler is not null");
        }

        if (_hasImageDescriptor)
        {
            if (textureImage == null || textureSampler == null)
                throw new ArgumentException($"This DescriptorSetsCache expects an GpuImage and GpuSampler, but either GpuImage or GpuSampler are null");
        }
        else
        {
            if (textureImage != null && textureSampler != null)
                throw new ArgumentException($"This DescriptorSetsCache does not support GpuImage or GpuSampler, but an GpuImage or an GpuSampler is not null");
        }

        if (_hasBufferDescriptor)
        {
            if (dataGpuBuffers == null)
                throw new ArgumentException($"This DescriptorSetsCache expects an GpuBuffer, but GpuBuffer is null");
        }
        else
        {
            if (dataGpuBuffers != null)
                throw new ArgumentException($"This DescriptorSetsCache does not support GpuBuffer, but an GpuBuffer is not null");
        }


        long bufferId;
        if (dataGpuBuffers != null && dataGpuBuffers.Length > 0)
        {
            if (dataGpuBuffers[0].IsDisposed)
                throw new InvalidOperationException($"Cannot use a disposed GpuBuffer {dataGpuBuffers[0].Id} in DescriptorSetsCache");

            bufferId = dataGpuBuffers[0].Id;
        }
        else
        {
            bufferId = -1;
        }

        long imageId, image2Id;
        ulong imageView, image2View;
        if (textureImage != null)
        {
            if (textureImage.IsDisposed)
                throw new InvalidOperationException($"Cannot use a disposed image {textureImage.Id} in DescriptorSetsCache");

            imageId = textureImage.Id;
            imageView = textureImage.ImageView.Handle;
        }
        else
        {
            imageId = -1;
            imageView = 0;
        }

        ulong imageSampler;
        if (textureSampler != null)
        {
            if (textureSampler.IsDisposed)
                throw new InvalidOperationException($"Cannot use a disposed sampler with id {textureSampler.Id} in DescriptorSetsCache");

            imageSampler = textureSampler.Sampler.Handle;
        }
        else
        {
            imageSampler = 0;
        }

        ulong image2Sampler;
        if (textureImage2 != null)
        {
            if (textureImage2.IsDisposed)
                throw new InvalidOperationException($"Cannot use a disposed image {textureImage2.Id} in DescriptorSetsCache");

            image2Id = textureImage2.Id;
            image2View = textureImage2.ImageView.Handle;
        }
        else
        {
            image2Id = -1;
            image2View = 0;
        }

        if (textureSampler2 != null)
        {
            if (textureSampler2.IsDisposed)
                throw new InvalidOperationException($"Cannot use a disposed sampler with id {textureSampler2.Id} in DescriptorSetsCache");

            image2Sampler = textureSampler2.Sampler.Handle;
        }
        else
        {
            image2Sampler = 0;
        }

        DescriptorSet[] descriptorSets;

        var key = new DescriptorSetKey(bufferId, imageId, imageView, imageSampler, image2Id, image2View, image2Sampler);

        lock (this)
        {
            if (_cachedDescriptorSets.TryGetValue(key, out var value))
            {
                var (imageRef1, imageRef2) = (value.imageRef1, value.imageRef2);

                // if the resource is disposed or null, remove it from cache
                if ((imageRef1 != null && (!imageRef1.TryGetTarget(out var imageValue1) || imageValue1.IsDisposed)) ||
                    (imageRef2 != null && (!imageRef2.TryGetTarget(out var imageValue2) || imageValue2.IsDisposed)))
                {
                    _cachedDescriptorSets.Remove(key);
                    descriptorSets = null!;
                }
                else
                {
                    descriptorSets = value.Item1;
                }
            }
            else
                descriptorSets = null!;

            if (descriptorSets == null)
            {
                var name = Name ?? "";
                var length = dataGpuBuffers != null ? dataGpuBuffers.Length : 1;

                var (sets, capacity) = _descriptorSetFactory!.GetDescriptorSets(length, name);
                descriptorSets = sets;

                InitializeDescriptorSets(descriptorSets, dataGpuBuffers, textureImage, textureSampler, textureImage2, textureSampler2);

                var textureWeakRef1 = textureImage != null ? new WeakReference<GpuImage>(textureImage) : null;
                var textureWeakRef2 = textureImage2 != null ? new WeakReference<GpuImage>(textureImage2) : null;
                _cachedDescriptorSets.Add(key, (sets, capacity, textureWeakRef1, textureWeakRef2));

                if (textureImage != null)
                    textureImage.Disposing += OnResourceDisposing;

                if (textureSampler != null)
                    textureSampler.Disposing += OnResourceDisposing;

                if (textureImage2 != null)
                    textureImage2.Disposing += OnResourceDisposing;

                if (textureSampler2 != null)
                    textureSampler2.Disposing += OnResourceDisposing;
            }
        }

        return descriptorSets;
    }

    private void OnResourceDisposing(object? sender, bool e)
    {
        if (sender is ComponentBase disposableObject)
            disposableObject.Disposing -= OnResourceDisposing;

        if (_cachedDescriptorSets.Count == 0)
            return;

        // just mark that we need to cleanup the cache
        if (_needsCleanup) // first check if already set to true
            return;

        _needsCleanup = true;
    }

    /// <summary>
    /// Frees the <see cref="DescriptorSet"/>s associated with the provided combination of resources
    /// and returns them to the descriptor set factory for reuse.
    /// </summary>
    /// <param name="dataGpuBuffers">Optional per-frame data buffers.</param>
    /// <param name="textureImage1">An optional first texture image resource.</param>
    /// <param name="textureSampler1">An optional first sampler resource.</param>
    /// <param name="textureImage2">An optional second texture image resource.</param>
    /// <param name="textureSampler2">An optional second sampler resource.</param>
    public void FreeDescriptorSets(GpuBuffer[]? dataGpuBuffers, GpuImage? textureImage1, GpuSampler? textureSampler1, GpuImage? textureImage2, GpuSampler? textureSampler2)
    {
        RemoveAndReturnDescriptorSets(dataGpuBuffers, textureImage1, textureSampler1, textureImage2, textureSampler2);
    }

    /// <summary>
    /// Frees the <see cref="DescriptorSet"/>s associated with the provided combination of resources
    /// and returns them to the descriptor set factory for reuse.</summary>
    /// <param name="dataGpuBuffers">An optional array of <see cref="GpuBuffer"/> instances (per-frame data). May be <c>null</c>.</param> <param name="textureImage">An optional texture image resource.</param> <param name="textureSampler">An optional sampler resource.</param>
    public void FreeDescriptorSets(GpuBuffer[]? dataGpuBuffers, GpuImage? textureImage, GpuSampler? textureSampler)
    {
        RemoveAndReturnDescriptorSets(dataGpuBuffers, textureImage, textureSampler, null, null);
    }

    /// <summary>
    /// Frees the <see cref="DescriptorSet"/>s associated with the provided image/sampler
    /// and returns them to the descriptor set factory for reuse.
    /// </summary>
    /// <param name="textureImage">The texture image resource.</param>
    /// <param name="textureSampler">The texture sampler resource.</param>
    public void FreeDescriptorSets(GpuImage textureImage, GpuSampler textureSampler)
    {
        RemoveAndReturnDescriptorSets(null, textureImage, textureSampler, null, null);
    }

    /// <summary>
    /// Frees the <see cref="DescriptorSet"/>s associated with the provided <see cref="GpuBuffer"/>s
    /// and returns them to the descriptor set factory for reuse.<br/>
    /// The <see cref="GpuBuffer"/> is identified by the Id of the first buffer in the array.
    /// </summary>
    /// <param name="dataGpuBuffers">An array of <see cref="GpuBuffer"/> instances (per-frame data).</param>
    public void FreeDescriptorSets(GpuBuffer[] dataGpuBuffers)
    {
        RemoveAndReturnDescriptorSets(dataGpuBuffers, null, null, null, null);
    }

    /// <summary>
    /// Core implementation used by all public FreeDescriptorSets overloads.
    /// Removes the cache entry and returns the descriptor sets to the factory pool for reuse.
    /// </summary>
    /// <param name="dataGpuBuffers">Optional per-frame data buffers.</param>
    /// <param name="textureImage">An optional first texture image resource.</param>
    /// <param name="textureSampler">An optional first sampler resource.</param>
    /// <param name="textureImage2">An optional second texture image resource.</param>
    /// <param name="textureSampler2">An optional second sampler resource.</param>
    private void RemoveAndReturnDescriptorSets(GpuBuffer[]? dataGpuBuffers, GpuImage? textureImage, GpuSampler? textureSampler, GpuImage? textureImage2, GpuSampler? textureSampler2)
    {
        if (IsDisposed || _descriptorSetFactory == null)
            return;

        var bufferId = (dataGpuBuffers != null && dataGpuBuffers.Length > 0)
            ? dataGpuBuffers[0].Id
            : -1;

        var imageId = textureImage?.Id ?? -1;
        var image2Id = textureImage2?.Id ?? -1;

        var imageView = (ulong)(textureImage != null ? textureImage.ImageView.Handle : 0);
        var imageSampler = (ulong)(textureSampler != null ? textureSampler.Sampler.Handle : 0);
        var image2View = (ulong)(textureImage2 != null ? textureImage2.ImageView.Handle : 0);
        var image2Sampler = (ulong)(textureSampler2 != null ? textureSampler2.Sampler.Handle : 0);

        var key = new DescriptorSetKey(bufferId, imageId, imageView, imageSampler, image2Id, image2View, image2Sampler);
        lock (this)
        {
            if ((_descriptorSetFactory != null) && _cachedDescriptorSets.TryGetValue(key, out var value))
            {
                _descriptorSetFactory.FreeDescriptorSets(value.Item1, value.Item2);
                _cachedDescriptorSets.Remove(key);
            }
        }
    }

    /// <summary>
    /// Schedules the removal of cached entries that reference the specified <see cref="GpuBuffer"/> instance.
    /// Any descriptor sets for that buffer will be returned to the factory pool during the next cleanup pass.
    /// </summary>
    /// <param name="dataGpuBuffers">The per-frame data buffer </param>
    public void FreeDescriptorSetsForDataBuffers(GpuBuffer[] dataGpuBuffers)
    {
        if (_cachedDescriptorSets.Count == 0)
            return;

        if (IsDisposed || dataGpuBuffers.Length == 0)
            return;

        var bufferId = dataGpuBuffers[0].Id;

        lock (this)
        {
            _gpuBufferIdsToRemove.Add(bufferId);
        }

        _needsCleanup = true;
    }

    /// <summary>
    /// Performs a cleanup pass that removes cache entries which:
    /// - reference disposed or garbage collected images, or
    /// - reference data buffers that were scheduled for removal.
    /// Descriptor sets freed during this pass are returned to the factory pool.
    /// </summary>
    public void Cleanup()
    {
        if ((_cachedDescriptorSets.Count == 0) || _descriptorSetFactory == null)
        {
            _needsCleanup = false;
            return;
        }

        lock (this)
        {
            var hasBufferIds = _gpuBufferIdsToRemove.Count > 0;

            foreach (var kvp in _cachedDescriptorSets)
            {
                var (sets, numberOfSets, imageRef1, imageRef2) = kvp.Value;

                // first check if any texture is no longer valid - by checking the WeakReferences
                if (imageRef1 != null)
                {
                    // WeakReference target was collected or the image was disposed
                    if (!imageRef1.TryGetTarget(out var imageValue1) || imageValue1.IsDisposed)
                    {
                        var key1 = kvp.Key;
                        _descriptorSetFactory.FreeDescriptorSets(sets, numberOfSets);
                        _cachedIdsToRemove.Add(key1);

                        continue;
                    }
                }

                if (imageRef2 != null)
                {
                    // WeakReference target was collected or the image was disposed
                    if (!imageRef2.TryGetTarget(out var imageValue2) || imageValue2.IsDisposed)
                    {
                        var key2 = kvp.Key;
                        _descriptorSetFactory.FreeDescriptorSets(sets, numberOfSets);
                        _cachedIdsToRemove.Add(key2);

                        continue;
                    }
                }


                // then check for data buffers that were scheduled for removal
                if (hasBufferIds)
                {
                    var key1 = kvp.Key;
                    var bufferId = key1.BufferId;

                    if (_gpuBufferIdsToRemove.Contains(bufferId))
                    {
                        _descriptorSetFactory.FreeDescriptorSets(sets, numberOfSets);
                        _cachedIdsToRemove.Add(key1);
                    }
                }
            }

            if (_cachedIdsToRemove.Count > 0)
            {
                // Remove entries that were flagged during enumeration
                for (var i = 0; i < _cachedIdsToRemove.Count; i++)
                    _cachedDescriptorSets.Remove(_cachedIdsToRemove[i]);

                _cachedIdsToRemove.Clear();
            }
        }

        _gpuBufferIdsToRemove?.Clear();
        _needsCleanup = false;
    }
    #endregion

    #region Other private methods
    /// <summary>
    /// Updates a set of <see cref="DescriptorSet"/> objects by writing the supplied <see cref="GpuBuffer"/>s and/or <see cref="GpuImage"/>/<see cref="GpuSampler"/> pairs.
    /// </summary>
    /// <param name="descriptorSets">Array of <see cref="DescriptorSet"/> target instances.</param> <param name="dataGpuBuffers">Optional array of <see cref="GpuBuffer"/> instances used to populate binding 0 of each descriptor set.</param> <param name="textureImage">Optional <see cref="GpuImage"/> whose ImageView will be written into the descriptor sets.</param> <param name="textureSampler">Optional <see cref="GpuSampler"/> to use for the write.</param>
    /// <param name="textureImage2">Optional second <see cref="GpuImage"/> whose ImageView will be written into the descriptor sets.</param> <param name="textureSampler2">Optional second <see cref="GpuSampler"/> to use for the write.</param>
    /// <remarks>
    /// This method performs an in-place update of the descriptor sets using Vulkan's UpdateDescriptorSets.
    /// It does not destroy or recreate the <see cref="DescriptorSet"/> objects.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void InitializeDescriptorSets(DescriptorSet[] descriptorSets, GpuBuffer[]? dataGpuBuffers, GpuImage? textureImage, GpuSampler? textureSampler, GpuImage? textureImage2, GpuSampler? textureSampler2)
    {
        var vulkanDevice = GpuDevice;

        #region Check if ImageLayout is set
        if (textureImage != null)
        {
            if (textureImage.imageLayout != ImageLayout.ShaderReadOnlyOptimal &&
                textureImage.imageLayout != ImageLayout.DepthReadOnlyOptimal && textureImage.imageLayout != ImageLayout.DepthStencilReadOnlyOptimal)
            {
                Log.Warn?.Write(DefaultLogName, Id, $"DescriptorSetsCache.InitializeDescriptorSets is called with GpuImage {textureImage.Id} '{textureImage.Name ?? ""}' that has Undefined ImageLayout {textureImage.imageLayout}");
            }

            if (textureImage.IsDisposed)
            {
                Log.Error?.Write(DefaultLogName, Id, $"DescriptorSetsCache.InitializeDescriptorSets is called with a disposed GpuImage {textureImage.Id}");
                return;
            }
        }

        if (textureImage2 != null)
        {
            if (textureImage2.imageLayout != ImageLayout.ShaderReadOnlyOptimal &&
                textureImage2.imageLayout != ImageLayout.DepthReadOnlyOptimal && textureImage2.imageLayout != ImageLayout.DepthStencilReadOnlyOptimal)
            {
                Log.Warn?.Write(DefaultLogName, Id, $"DescriptorSetsCache.InitializeDescriptorSets is called with GpuImage {textureImage2.Id} '{textureImage2.Name ?? ""}' that has Undefined ImageLayout {textureImage2.imageLayout}");
            }

            if (textureImage2.IsDisposed)
            {
                Log.Error?.Write(DefaultLogName, Id, $"DescriptorSetsCache.InitializeDescriptorSets is called with a disposed GpuImage {textureImage2.Id}");
                return;
            }
        }

        if (dataGpuBuffers != null && dataGpuBuffers.Length != descriptorSets.Length)
            throw new ArgumentException("descriptorSets.Length != gpuBuffers.Length");
        #endregion

        // we need to update one binding per frame
        var length = 0;
        if (dataGpuBuffers != null)
            length += 1;
        if (textureImage != null && textureSampler != null)
            length += 1;
        if (textureImage2 != null && textureSampler2 != null)
            length += 1;

        WriteDescriptorSet* writeDescriptorSets = stackalloc WriteDescriptorSet[length];

        for (var frameIndex = 0; frameIndex < descriptorSets.Length; frameIndex++)
        {
            uint currentBinding = 0;
            if (dataGpuBuffers != null)
            {
                var bufferInfo = new DescriptorBufferInfo
                {
                    Buffer = dataGpuBuffers[frameIndex].Buffer,
                    Offset = 0,
                    Range = ulong.MaxValue
                };

                writeDescriptorSets[0] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = descriptorSets[frameIndex],
                    DescriptorType = DescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    DstBinding = 0, // always write binding 0 first
                    PBufferInfo = &bufferInfo
                };

                currentBinding++;
            }

            if (textureImage != null && textureSampler != null)
            {
                var imageInfo = new DescriptorImageInfo
                {
                    ImageView = textureImage.ImageView,
                    Sampler = textureSampler.Sampler,
                    ImageLayout = textureImage.imageLayout
                };

                writeDescriptorSets[(int)currentBinding] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = descriptorSets[frameIndex],
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    DstBinding = currentBinding,
                    PImageInfo = &imageInfo
                };

                currentBinding++;
            }

            if (textureImage2 != null && textureSampler2 != null)
            {
                var imageInfo2 = new DescriptorImageInfo
                {
                    ImageView = textureImage2.ImageView,
                    Sampler = textureSampler2.Sampler,
                    ImageLayout = textureImage2.imageLayout
                };

                writeDescriptorSets[(int)currentBinding] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = descriptorSets[frameIndex],
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    DstBinding = currentBinding,
                    PImageInfo = &imageInfo2
                };
            }

            // Update the descriptor set, reusing the same set
            vulkanDevice.Vk.UpdateDescriptorSets(vulkanDevice.Device, (uint)length, writeDescriptorSets, 0, null);

            if (Log.IsTrace)
            {
                var info = $"DescriptorSetsCache updated descriptorSet {descriptorSets[frameIndex].Handle:X8}";
                if (dataGpuBuffers != null)
                    info += $" with GpuBuffer {dataGpuBuffers[frameIndex].Buffer.Handle:X8}";

                if (textureImage != null && textureSampler != null)
                    info += $" with Image {textureImage.ImageView.Handle:X8} and Sampler {textureSampler.Sampler.Handle:X8}";

                if (textureImage2 != null && textureSampler2 != null)
                    info += $" with Image2 {textureImage2.ImageView.Handle:X8} and Sampler2 {textureSampler2.Sampler.Handle:X8}";
            }
        }
    }
    #endregion

    #region GetReportString
    /// <summary>
    /// Returns a multi-line string with diagnostic information about the cache instance.<br/>
    /// Includes name, whether cleanup is needed and a line for each cached entry with its resource ids,
    /// handles and the cached descriptor set handles.
    /// </summary>
    /// <returns>A diagnostic string describing the cache state.</returns>
    public string GetReportString()
    {
        var sb = new StringBuilder();

        sb.AppendFormat($"DescriptorSetsCache");
        if (!string.IsNullOrEmpty(Name))
            sb.Append('\'').Append(Name).Append($"'");

        if (_needsCleanup)
            sb.Append($" needs cleanup");

        sb.AppendLine(":");

        lock (this)
        {
            foreach (var keyValuePair in _cachedDescriptorSets)
            {
                var key = keyValuePair.Key;
                key.Deconstruct(out long bufferId, out long image1Id, out ulong image1Handle, out ulong sampler1Handle, out long image2Id, out ulong image2Handle, out ulong sampler2Handle);

                sb.Append("   Entry");

                // Resource IDs
                if (bufferId > 0)
                    sb.Append($" with GpuBuffer id {bufferId}");

                if (image1Id > 0)          // Image
                {
                    sb.Append(" with Image1");
                    sb.Append($" id {image1Id} (handle 0x{image1Handle:X8}, sampler 0x{sampler1Handle:X8})");
                    var val = keyValuePair.Value;

                    var imageReference1 = val.imageRef1; // Image reference
                    if (imageReference1 != null)
                    {
                        if (!imageReference1.TryGetTarget(out var img) || img.IsDisposed)
                        {
                            sb.Append(" WARNING: the image is disposed");
                        }
                    }
                }

                if (image2Id > 0)          // Image 2
                {
                    sb.Append(" with Image2");
                    sb.Append($" id {image2Id} (handle 0x{image2Handle:X8}, sampler 0x{sampler2Handle:X8})");
                    var val = keyValuePair.Value;

                    var imageReference2 = val.imageRef2; // Image reference
                    if (imageReference2 != null)
                    {
                        if (!imageReference2.TryGetTarget(out var img) || img.IsDisposed)
                        {
                            sb.Append(" WARNING: the image2 is disposed");
                        }
                    }
                }
                // Descriptor sets
                sb.Append($" with DescriptorSets: {string.Join(", ", keyValuePair.Value.Item1.Select(s => s.Handle.ToString($"X8")))}");

                sb.AppendLine();
            }
        }

        return sb.ToString();
    }
    #endregion

    #region Dispose
    /// <summary>
    /// Releases resources held by the <see cref="DescriptorSetsCache"/>.
    /// </summary>
    public void Dispose()
    {
        CheckAndDispose(true);
    }

    /// <summary>
    /// Releases the descriptor set layout and the descriptor set factory with its Vulkan objects.
    /// Called from CheckAndDispose().
    /// </summary>
    /// <param name="disposing"><see langword="true"/> if disposing managed resources as well (the cached descriptor sets entries).</param>
    protected override void Dispose(bool disposing)
    {
        if (GpuDevice == null || GpuDevice.IsDisposed)
            return;

        try
        {
            if (DescriptorSetLayout.IsNotNull())
            {
                // wait until all pending command buffers are completed and then dispose the descriptor set layout
                GpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(DescriptorSetLayout.Handle, typeof(DescriptorSetLayout));
                DescriptorSetLayout = DescriptorSetLayout.Null;
            }

            if (_descriptorSetFactory != null)
            {
                if (disposing)
                    _cachedDescriptorSets.Clear();

                _descriptorSetFactoryDisposeToken.Dispose();
                _descriptorSetFactory = null;
            }
        }
        catch
        {
        }
    }
    #endregion


    //
    // Structs
    //

    #region DescriptorSetKey struct
    /// <summary>
    /// Immutable key made of Vulkan handles/IDs that uniquely identifies a combination of resources used for a cached <see cref="DescriptorSet"/>.
    /// </summary>
    private readonly struct DescriptorSetKey : IEquatable<DescriptorSetKey>
    {
        /// <summary>
        /// Gets the id of the first data <see cref="GpuBuffer"/>.
        /// Value is -1 if no buffer resource is present.
        /// </summary>
        public long BufferId { get; init; }

        /// <summary>
        /// Gets the image identifier used for the first image descriptor.
        /// For image value is -1 if no image resource is present.
        /// </summary>
        public long ImageId { get; init; }

        /// <summary>
        /// Gets the image view handle used for the first image descriptor.
        /// Zero if not present.
        /// </summary>
        public ulong ImageViewHandle { get; init; }

        /// <summary>
        /// Gets the sampler handle used for the first sampler descriptor.
        /// Zero if not present.
        /// </summary>
        public ulong SamplerHandle { get; init; }

        /// <summary>
        /// Gets the image identifier used for the second image descriptor.
        /// For image value is -1 if no image resource is present
        /// </summary>
        public long SecondImageId { get; init; }

        /// <summary>
        /// Gets the image view handle used for the second image descriptor.
        /// Zero if not present.
        /// </summary>
        public ulong SecondImageViewHandle { get; init; }

        /// <summary>
        /// Gets the sampler handle used for the second image descriptor.
        /// Zero if not present.
        /// </summary>
        public ulong SecondSamplerHandle { get; init; }


        /// <summary>
        /// Initializes a new <see cref="DescriptorSetKey"/> with the specified ids and vulkan handles.
        /// </summary>
        /// <param name="bufferId">Value to assign to <see cref="BufferId"/>.</param>
        /// <param name="image1Id">Value to assign to <see cref="ImageId"/>.</param>
        /// <param name="image1Handle">Value to assign to <see cref="ImageViewHandle"/>.</param>
        /// <param name="sampler1Handle">Value to assign to <see cref="SamplerHandle"/>.</param>
        /// <param name="image2Id">Value to assign to <see cref="SecondImageId"/>.</param>
        /// <param name="image2Handle">Value to assign to <see cref="SecondImageViewHandle"/>.</param>
        /// <param name="sampler2Handle">Value to assign to <see cref="SecondSamplerHandle"/>.</param>
        public DescriptorSetKey(long bufferId, long image1Id, ulong image1Handle, ulong sampler1Handle, long image2Id, ulong image2Handle, ulong sampler2Handle)
        {
            BufferId = bufferId;

            ImageId = image1Id;
            ImageViewHandle = image1Handle;
            SamplerHandle = sampler1Handle;

            SecondImageId = image2Id;
            SecondImageViewHandle = image2Handle;
            SecondSamplerHandle = sampler2Handle;
        }

        /// <summary>
        /// Returns a string that represents the current <see cref="DescriptorSetKey"/> object,
        /// including the IDs and handles of all associated resources.
        /// </summary>
        /// <returns>A string representation of this cache key instance.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(DescriptorSetKey));
            sb.Append("{ ");

            if (Values(sb))
                sb.Append(' ');

            sb.Append('}');

            return sb.ToString();
        }

        // Appends the formatted representation of the struct’s values to the provided StringBuilder.
        private bool Values(StringBuilder sb)
        {
            sb.Append("Id = ");
            sb.Append(BufferId.ToString());

            sb.Append(", Image1Id = ");
            sb.Append(ImageId.ToString());

            sb.Append(", Image1 handle = ");
            sb.Append(ImageViewHandle.ToString());

            sb.Append(", Sampler1 handle = ");
            sb.Append(SamplerHandle.ToString());

            sb.Append(", Image2Id = ");
            sb.Append(SecondImageId.ToString());

            sb.Append(", Image2Handle = ");
            sb.Append(SecondImageViewHandle.ToString());

            sb.Append(", Sampler2Handle = ");
            sb.Append(SecondSamplerHandle.ToString());

            return true;
        }

        /// <summary>
        /// Determines whether two <see cref="DescriptorSetKey"/> instances are not equal.
        /// </summary>
        /// <param name="left">The first <see cref="DescriptorSetKey"/> to compare.</param>
        /// <param name="right">The second <see cref="DescriptorSetKey"/> to compare.</param>
        /// <returns><see langword="true"/> if the instances are not equal; otherwise, <see langword="false"/>.</returns>
        public static bool operator !=(DescriptorSetKey left, DescriptorSetKey right) => !(left == right);

        /// <summary>
        /// Determines whether two <see cref="DescriptorSetKey"/> instances are equal by comparing their resource identifiers and handle values.
        /// </summary>
        /// <param name="left">The first <see cref="DescriptorSetKey"/> to compare.</param>
        /// <param name="right">The second <see cref="DescriptorSetKey"/> to compare.</param>
        /// <returns><see langword="true"/> if the instances are equal; otherwise, <see langword="false"/>.</returns>
        public static bool operator ==(DescriptorSetKey left, DescriptorSetKey right)
            => left.Equals(right);

        /// <summary>
        /// Computes a hash code for the current instance based on the combination of its resource IDs and handle values.
        /// </summary>
        /// <returns> An integer hash code value representing the state of this instance.</returns>
        public override int GetHashCode()
        {
            var hashCode = EqualityComparer<long>.Default.GetHashCode(BufferId);
            hashCode = hashCode * -1521134295 + EqualityComparer<long>.Default.GetHashCode(ImageId);
            hashCode = hashCode * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(ImageViewHandle);
            hashCode = hashCode * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(SamplerHandle);

            hashCode = hashCode * -1521134295 + EqualityComparer<long>.Default.GetHashCode(SecondImageId);
            hashCode = hashCode * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(SecondImageViewHandle);
            hashCode = hashCode * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(SecondSamplerHandle);
            return hashCode;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current <see cref="DescriptorSetKey"/> instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current <see cref="DescriptorSetKey"/>.</param>
        /// <returns><see langword="true"/> if the specified object is an <see cref="DescriptorSetKey"/> and has equal values; otherwise, <see langword="false"/>.</returns>
        public override bool Equals([NotNullWhen(true)] object? obj) => obj is DescriptorSetKey key && Equals(key);

        /// <summary>
        /// Determines whether the specified <see cref="DescriptorSetKey"/> has the same resource identifiers and handle values as the current instance.
        /// </summary>
        /// <param name="other">The <see cref="DescriptorSetKey"/> to compare with the current instance.</param>
        /// <returns><see langword="true"/> if all resource IDs and handles match; otherwise, <see langword="false"/>.</returns>
        public bool Equals(DescriptorSetKey other)
        {
            return EqualityComparer<long>.Default.Equals(BufferId, other.BufferId) &&
                   EqualityComparer<long>.Default.Equals(ImageId, other.ImageId) &&
                   EqualityComparer<ulong>.Default.Equals(ImageViewHandle, other.ImageViewHandle) &&
                   EqualityComparer<ulong>.Default.Equals(SamplerHandle, other.SamplerHandle) &&
                   EqualityComparer<long>.Default.Equals(SecondImageId, other.SecondImageId) &&
                   EqualityComparer<ulong>.Default.Equals(SecondImageViewHandle, other.SecondImageViewHandle) &&
                   EqualityComparer<ulong>.Default.Equals(SecondSamplerHandle, other.SecondSamplerHandle);
        }

        /// <summary>
        /// Retrieves the individual id and handle values from this instance.
        /// </summary>
        /// <param name="bufferId">On exit, it is set to value of <see cref="BufferId"/>.</param>
        /// <param name="image1Id">On exit, it is set to value of <see cref="ImageId"/>.</param>
        /// <param name="image1Handle">On exit, it is set to value of <see cref="ImageViewHandle"/>.</param>
        /// <param name="sampler1Handle">On exit, it is set to value of <see cref="SamplerHandle"/>.</param>
        /// <param name="image2Id">On exit, it is set to value of <see cref="SecondImageId"/>.</param>
        /// <param name="image2Handle">On exit, it is set to value of <see cref="SecondImageViewHandle"/>.</param>
        /// <param name="sampler2Handle">On exit, it is set to value of <see cref="SecondSamplerHandle"/>.</param>
        public void Deconstruct(out long bufferId, out long image1Id, out ulong image1Handle, out ulong sampler1Handle, out long image2Id, out ulong image2Handle, out ulong sampler2Handle)
        {
            bufferId = BufferId;

            image1Id = ImageId;
            image1Handle = ImageViewHandle;
            sampler1Handle = SamplerHandle;

            image2Id = SecondImageId;
            image2Handle = SecondImageViewHandle;
            sampler2Handle = SecondSamplerHandle;
        }
    }
    #endregion
}
