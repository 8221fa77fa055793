using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// Custom vulkan surface provider that does not create the Vulkan instance instance but instead the user must provide the created Instance and a SurfaceKHR.
/// <para>
/// A vulkanSurfaceCreatorFunc func must be passed to the constructor. The method will be called in a call to <see cref="VulkanSurfaceProvider.CreateInstance"/>.
/// </para>
/// This func must return created Vulkan surface or SurfaceKHR.Null in case of error
/// </summary>
/// <remarks>
/// This provider can be used when running inside a MAUI control where the VulkanInstance and Surface are already created.
/// </remarks>
public class CustomVulkanSurfaceProvider : VulkanSurfaceProvider
{
    private readonly Func<Instance, SurfaceKHR> _vulkanSurfaceCreator;

    /// <summary>
    /// Initializes a new instance of the CustomVulkanSurfaceProvider.
    /// </summary>
    /// <param name="vulkanSurfaceCreator">This func will be called when CreateInstance is called and it must return created SurfaceKHR or SurfaceKHR.Null in case of an error.</param>
    /// <param name="addDefaultSurfaceExtensions">By default this parameter is true and the CreateInstance method will add the extensions that are needed for surface KHR extensions. Set this parameter to false if you want to set the surface extension names yourself.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public CustomVulkanSurfaceProvider(Func<Instance, SurfaceKHR> vulkanSurfaceCreator, bool addDefaultSurfaceExtensions = true)
        : base(addDefaultSurfaceExtensions)
    {
        if (vulkanSurfaceCreator == null)
            throw new ArgumentNullException(nameof(vulkanSurfaceCreator));

        this._vulkanSurfaceCreator = vulkanSurfaceCreator;
    }

    /// <summary>
    /// Creates a VulkanSurface when given the provided instance.
    /// <para>
    /// This method is called by <see cref="VulkanSurfaceProvider.CreateInstance"/> method when Instance is created.
    /// </para>
    /// </summary>
    /// <param name="instance"></param>
    /// <returns>SurfaceKHR</returns>
    protected override SurfaceKHR CreateVulkanSurface(Instance instance)
    {
        SurfaceKHR surfaceKHR;

        try
        {
            surfaceKHR = _vulkanSurfaceCreator.Invoke(instance);
        }
        catch (Exception ex)
        {
            Log.Warn?.Write($"Cannot create Vulkan surface: {ex.Message}");
            surfaceKHR = SurfaceKHR.Null;
        }

        if (surfaceKHR.IsNull())
        {
            var message = "Could not create Android Vulkan Surface. The app can probably run without this surface, but the rendering will be done to offscreen bitmap.";
            Log.Warn?.Write(Environment.NewLine + message);
            throw new SharpEngineException(message);
        }

        return surfaceKHR;
    }
}
