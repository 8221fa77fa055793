using Telrabex.SharpEngine.Common;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// Android Vulkan surface provider that should be used when app is running in a Android environment
/// </summary>
public class AndroidVulkanSurfaceProvider : VulkanSurfaceProvider
{
    /// <summary>
    /// Gets the native window pointer that was called in the constructor.
    /// </summary>
    protected nint nativeAndroidWindowPtr;

    SurfaceKHR _surfaceKHR;

    /// <summary>
    /// Initializes a new instance of the AndroidVulkanSurfaceProvider.
    /// </summary>
    /// <param name="nativeAndroidWindowPtr">The nativeAndroidWindowPtr</param>
    /// <param name="addDefaultSurfaceExtensions">By default this parameter is true and the CreateInstance method will add the extensions that are needed for surface KHR extensions. Set this parameter to false if you want to set the surface extension names yourself.</param>
    /// <exception cref="ArgumentException"></exception>
    public AndroidVulkanSurfaceProvider(nint nativeAndroidWindowPtr, bool addDefaultSurfaceExtensions = true)
        : base(addDefaultSurfaceExtensions)
    {
        if (nativeAndroidWindowPtr == IntPtr.Zero)
            throw new ArgumentException("nativeAndroidWindowPtr == IntPtr.Zero", nameof(nativeAndroidWindowPtr));

        this.nativeAndroidWindowPtr = nativeAndroidWindowPtr;
    }

    /// <summary>
    /// Creates a VulkanSurface when given the provided instance.
    /// <para>
    /// This method is called by <see cref="VulkanSurfaceProvider.CreateInstance"/> method when Instance is created.
    /// </para>
    /// </summary>
    /// <param name="instance"></param>
    /// <returns>SurfaceKHR</returns>
    protected override unsafe SurfaceKHR CreateVulkanSurface(Instance instance)
    {
        if (_surfaceKHR.IsNotNull())
            return _surfaceKHR;


        ulong nativeVulkanSurfaceHandle;
        string? errorMessage = null;

        try
        {
            var surfaceCreateInfo = new AndroidSurfaceCreateInfoKHR()
            {
                SType = Telrabex.Vulkan.StructureType.AndroidSurfaceCreateInfoKhr,
                Window = (nint*)nativeAndroidWindowPtr
            };

            SurfaceKHR surface;
            var result = VulkanInstance.Vk.CreateAndroidSurface(instance, &surfaceCreateInfo, null, &surface);

            if (result == Result.Success)
            {
                nativeVulkanSurfaceHandle = surface.Handle;
            }
            else
            {
                nativeVulkanSurfaceHandle = 0;
                errorMessage = "Could not create CreateAndroidSurface: " + result.ToString();
            }
        }
        catch (Exception ex)
        {
            errorMessage = "Could not create CreateAndroidSurface: " + ex.Message;
            nativeVulkanSurfaceHandle = 0;
        }

        if (nativeVulkanSurfaceHandle == 0)
            throw new SharpEngineException("Cannot create Android surface: " + errorMessage);


        _surfaceKHR = new SurfaceKHR(nativeVulkanSurfaceHandle);
        return _surfaceKHR;
    }

    /// <summary>
    /// Disposes the Vulkan surface created with <see cref="CreateVulkanSurface"/>.
    /// </summary>
    public override void DisposeSurface()
    {
        base.DisposeSurface();
        _surfaceKHR = SurfaceKHR.Null;
    }
}
