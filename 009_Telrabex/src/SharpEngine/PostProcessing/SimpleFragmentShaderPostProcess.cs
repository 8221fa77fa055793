/*
 * Wraps one fragment shader, named by its resource, as a post-process: the base class asks
 * GetFragmentShader for the stage, which is built from the stored resource name and entry point.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

public class SimpleFragmentShaderPostProcess : StandardPostProcess
{
    protected string fragmentShaderResourceName;
    protected string entryPointName;
    
    public SimpleFragmentShaderPostProcess(string fragmentShaderResourceName, string name) : base(name)
    {
        this.fragmentShaderResourceName = fragmentShaderResourceName;
        // The entry point defaults to main unless the three-argument constructor replaces it.
        this.entryPointName = "main";
    }

    /// <summary>
    /// Runs the two-argument constructor first, so the default entry point is set there and then
    /// overwritten here.
    /// </summary>
    public SimpleFragmentShaderPostProcess(string pixelShaderResourceName, string entryPointName, string name) : this(pixelShaderResourceName, name)
    {
        this.entryPointName = entryPointName;
    }

    protected override PipelineShaderStageCreateInfo GetFragmentShader(VulkanDevice gpuDevice)
    {
        // Looks up the fragment stage by resource name, stage and entry point through the device's
        // shaders manager.
        return gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(fragmentShaderResourceName, ShaderStageFlags.Fragment, entryPointName);
    }

    public override string ToString()
    {
        return GetType().Name + ": " + fragmentShaderResourceName + "; EntryPoint '";
    }
}
