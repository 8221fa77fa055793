using System;
using System.Collections.Generic;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// GpuSamplerManager is used to create and manage GPU samplers.
/// </summary>
public class GpuSamplerManager : GpuDeviceComponent
{
    private static readonly string s_className = typeof(GpuSamplerManager).FullName;

    // Default sampler
    private GpuSampler? _defaultSampler;

    // Basic samplers that will be dynamically created
    private GpuSampler? _wrapSampler;
    private GpuSampler? _mirrorSampler;

    private GpuSampler? _postProcessInputTextureSampler;
    private DisposeToken? _postProcessInputTextureDisposeToken;

    /// <summary>
    /// Maximum number of mip levels supported by GPU samplers.
    /// </summary>
    public const int MaxMipsCount = 16;

    private readonly Dictionary<(CommonSamplerTypes, int), ComponentWithDisposeToken<GpuSampler>> _dictSamplerTypeMips;

    /// <summary>
    /// Gets or sets the default sampler used for texture sampling.
    /// </summary>
    public GpuSampler DefaultSampler
    {
        get
        {
            if (_defaultSampler is null)
                _defaultSampler = MirrorSampler;

            return _defaultSampler;
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value); 
            _defaultSampler = value;
        }
    }

    /// <summary>
    /// Gets the wrapping sampler for texture operations, creating it with default parameters if it does not already
    /// exist.
    /// </summary>
    public GpuSampler WarpSampler
    {        
        get
        {
            if (_wrapSampler is null)
                _wrapSampler = GetSampler(CommonSamplerTypes.Wrap, MaxMipsCount);
           
            return _wrapSampler;
        }
    }

    /// <summary>
    /// Gets the mirror sampler used for texture sampling.
    /// </summary>
    public GpuSampler MirrorSampler
    {
        get
        {
            if (_mirrorSampler is null)
                _mirrorSampler = GetSampler(CommonSamplerTypes.Mirror, MaxMipsCount);

            return _mirrorSampler;
        }
    }   

    /// <summary>
    /// Gets the sampler used for sampling post-process input textures.
    /// </summary>
    public GpuSampler PostProcessInputTextureSampler
    {
        get
        {
            if (_postProcessInputTextureSampler is null)
            {
                var result = CreateSampler(textureMipsCount: 1, addressMode: SamplerAddressMode.ClampToEdge, filter: Filter.Linear, mipmapMode: SamplerMipmapMode.Linear, maxAnisotropy: 1f, borderColor: BorderColor.FloatOpaqueWhite, name: "PostProcessInputTextureSampler");

                _postProcessInputTextureSampler     = result.Item1;
                _postProcessInputTextureDisposeToken = result.Item2;
            }

            return _postProcessInputTextureSampler;
        }
    }

    private GpuSamplerManager(VulkanDevice vulkanDevice) : base(vulkanDevice)
    {
        _dictSamplerTypeMips = new Dictionary<(CommonSamplerTypes, int), ComponentWithDisposeToken<GpuSampler>>();
    }

    /// <summary>
    /// Creates a new instance of <see cref="GpuSamplerManager"/> for the specified Vulkan device.
    /// </summary>
    /// <param name="vulkanDevice">The Vulkan device used to manage GPU sampler resources. Cannot be null.</param>
    public static (GpuSamplerManager, DisposeToken) Create(VulkanDevice vulkanDevice)
    {
        var resource = new GpuSamplerManager(vulkanDevice);
        var disposeToken = new DisposeToken(resource.OnResourceDisposed);

        return (resource, disposeToken);
    }

    private void OnResourceDisposed()
    {
        CheckAndDispose(true);
    }

    /// <summary>
    /// Gets a sampler of the specified type with MaxMipsCount mip levels.
    /// </summary>
    /// <param name="samplerType">Sampler type.</param>
    /// <returns>Requested sampler.</returns>
    public GpuSampler GetSampler(CommonSamplerTypes samplerType)
    {
        if (samplerType == CommonSamplerTypes.Mirror && _mirrorSampler != null)
            return _mirrorSampler;

        return GetSampler(samplerType, MaxMipsCount);
    }

    /// <summary>
    /// Gets a sampler for the specified sampler type and number of mip levels. If a matching sampler does not exist, creates a new one.
    /// </summary>
    /// <param name="samplerType">The type of sampler to retrieve (e.g., Wrap, Mirror, Clamp, or ClampNoInterpolation).</param>
    /// <param name="mipsCount">The number of mip levels for the sampler. Must be greater than zero. If greater than MaxMipsCount, MaxMipsCount is used.</param>
    /// <returns>A sampler corresponding to the specified type and mip levels.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the sampler manager has been disposed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if mipsCount is less than or equal to zero.</exception>
    public GpuSampler GetSampler(CommonSamplerTypes samplerType, int mipsCount)
    {
        if (IsDisposed)
            throw new InvalidOperationException("GpuSamplerManager is already disposed");

        if (mipsCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(mipsCount));

        if (mipsCount > MaxMipsCount)
            mipsCount = MaxMipsCount;

        lock (this)
        {
            if (_dictSamplerTypeMips.TryGetValue((samplerType, mipsCount), out var sampler))
            {
                if (sampler.DisposeToken.IsDisposed)
                {
                    // The sampler was already disposed (can happen while the application is running and the shared GpuSamplerManager is not yet disposed)
                    _dictSamplerTypeMips.Remove((samplerType, mipsCount));
                    Log.Warn?.Write(s_className, Id, $"The cached sampler for samplerType {samplerType} and mipsCount {mipsCount} was already disposed - create a new sampler");
                }
                else
                {
                    return sampler.Component;
                }
            }
        }

        Filter textureFilter                    = Filter.Linear;
        SamplerMipmapMode textureMipMapMode     = SamplerMipmapMode.Linear;
        float maxAnisotropy                     = float.MaxValue;
        SamplerAddressMode uAddressMode;
        BorderColor borderColor = BorderColor.FloatOpaqueWhite;

        switch (samplerType)
        {
            case CommonSamplerTypes.Wrap:
                uAddressMode = SamplerAddressMode.Repeat;
                break;

            case CommonSamplerTypes.TransparentBorder:
                uAddressMode = SamplerAddressMode.ClampToBorder;
                borderColor = BorderColor.FloatTransparentBlack;
                break;

            case CommonSamplerTypes.Mirror:
                uAddressMode = SamplerAddressMode.MirroredRepeat;
                break;

            case CommonSamplerTypes.Clamp:
                uAddressMode = SamplerAddressMode.ClampToEdge;
                break;

            case CommonSamplerTypes.ClampNoInterpolation:
                uAddressMode = SamplerAddressMode.ClampToEdge;
                textureFilter = Filter.Nearest;
                textureMipMapMode = SamplerMipmapMode.Nearest;
                maxAnisotropy = 0;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(samplerType), samplerType, null);
        }

        // Create new sampler
        var newSampler = GpuDevice.CreateSampler(mipsCount, uAddressMode, textureFilter, textureMipMapMode, maxAnisotropy, borderColor);

        var samplerName = samplerType.ToString() + " / " + mipsCount.ToString();
        var createSamplerResult = GpuSampler.Create(GpuDevice, newSampler, samplerName);     // Sets name for GraphicsProfiler

        var gpuSampler = createSamplerResult.Item1;
        var gpuSamplerDisposeToken = createSamplerResult.Item2;

        // Cache sampler (it is shared between different meshes)
        lock (this)
        {
            // Another thread may have created and cached the same sampler in the meantime - use that one and dispose ours
            if (_dictSamplerTypeMips.TryGetValue((samplerType, mipsCount), out var cachedSampler))
            {
                gpuSamplerDisposeToken.Dispose();
                return cachedSampler.Component;
            }

            _dictSamplerTypeMips.Add((samplerType, mipsCount), new ComponentWithDisposeToken<GpuSampler>(gpuSampler, gpuSamplerDisposeToken));
        }

        // Also save to _mirrorSampler
        if (samplerType == CommonSamplerTypes.Mirror && mipsCount == MaxMipsCount && _mirrorSampler == null)
            _mirrorSampler = gpuSampler;

        return gpuSampler;
    }

    /// <summary>
    /// Creates new sampler with specified parameters.
    /// </summary>
    /// <param name="textureMipsCount">texture's mip maps count</param>
    /// <param name="addressMode">addressing mode</param>
    /// <param name="filter">filter</param>
    /// <param name="mipmapMode">mip map mode</param>
    /// <param name="maxAnisotropy">max anisotropy (max possible value is float.MaxValue, which also resolves to max value)</param>
    /// <param name="borderColor">border color when addressing mode is ClampToBorder</param>
    /// <param name="name">sampler name that will be shown in GraphicsProfiler</param>
    /// <returns>DisponseToken that should also be assigned to some GpuEffect that will dispose the sampler (if not shared between GpuEffect classes)</returns>
    public (GpuSampler, DisposeToken) CreateSampler(int textureMipsCount = MaxMipsCount,
                                                    SamplerAddressMode addressMode = SamplerAddressMode.MirroredRepeat,
                                                    Filter filter = Filter.Linear,
                                                    SamplerMipmapMode mipmapMode = SamplerMipmapMode.Linear,
                                                    float maxAnisotropy = float.MaxValue,
                                                    BorderColor borderColor = BorderColor.FloatOpaqueWhite,
                                                    string? name = null)
    {
        var newSampler = GpuDevice.CreateSampler(textureMipsCount, addressMode, filter, mipmapMode, maxAnisotropy, borderColor);
        return GpuSampler.Create(GpuDevice, newSampler, name);      // Sets name for GraphicsProfiler
    }

    /// <summary>
    /// Called when managed object is disposed - disposes all cached samplers.
    /// </summary>
    /// <param name="disposing">true when Dispose is called</param>
    protected override void Dispose(bool disposing)
    {
        try
        {
            Dictionary<(CommonSamplerTypes, int), ComponentWithDisposeToken<GpuSampler>> localDictSamplerTypeMips;

            lock (this)
            {
                localDictSamplerTypeMips = _dictSamplerTypeMips;
            }
            
            // Dispose all private samplers
            foreach (var kp in localDictSamplerTypeMips)
            {
                kp.Value.Dispose();
            }

            localDictSamplerTypeMips.Clear();

            if(_postProcessInputTextureSampler != null)
            {
                _postProcessInputTextureDisposeToken?.Dispose();
                // Sampler is disposed via PostProcessInputTextureDisposeToken
                _postProcessInputTextureSampler = null;
            }

            _mirrorSampler = null; 
        }
        catch
        {
            // Dispose methods should never throw exceptions, because they can be also called by Finalizer
            // Here we still catch all exceptions just in case to prevent a crash
        }
    }

}
