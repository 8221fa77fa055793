using System;
using System.Diagnostics;
using Telrabex.SharpEngine.Common;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// VulkanSurfaceProvider is used to create a Vulkan Surface from a specific platform windows handle.
/// It is used in the <see cref="VulkanInstance"/> when creating a new Vulkan instance.
/// </summary>
public class VulkanSurfaceProvider : IDisposable
{
    /// <summary>
    /// Vulkan instance that is set when the CreateVulkanSurface method is called.
    /// </summary>
    protected Telrabex.Vulkan.Instance vkInstance;

    /// <summary>
    /// Vulkan surface that is set when the CreateVulkanSurface method is called or by the constructor.
    /// </summary>
    protected SurfaceKHR vkSurfaceKhr;
        
    private static System.Collections.Generic.List<string>? defaultSurfaceInstanceExtensionNames;
    ///<summary>
    /// RequiredInstanceExtensionNames is a list of strings with extension name that are required in the Vulkan Instnace.
    /// </summary>
    public System.Collections.Generic.List<string> RequiredInstanceExtensionNames { get; private set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="vkSurfaceKhr">Vulkan surface thta is already initialzied and provides connection to platform windows handle</param>
    /// <param name="addDefaultSurfaceExtensions">if true then adds default surface extension for current OS</param>
    // No need to call Dispose when vkSurfaceKhr was provided
    // ReSharper disable once MemberCanBePrivate.Global
    public VulkanSurfaceProvider(SurfaceKHR vkSurfaceKhr, bool addDefaultSurfaceExtensions = true)
        : this(addDefaultSurfaceExtensions)
    {
        if (vkSurfaceKhr.IsNull())
            throw new ArgumentException("vkSurfaceKhr cannot be null", nameof(vkSurfaceKhr));

        this.vkSurfaceKhr = vkSurfaceKhr;
    }

    /// <summary>
    /// Constructor without providing the platform windows handle.
    /// The CreateVulkanSurface needs to be overriden.
    /// </summary>
    /// <param name="addDefaultSurfaceExtensions">if true then adds default surface extension for current OS</param>
    protected VulkanSurfaceProvider(bool addDefaultSurfaceExtensions = true)
    {
        if (addDefaultSurfaceExtensions)
            RequiredInstanceExtensionNames = GetDefaultSurfaceInstanceExtensionNames();
        else
            RequiredInstanceExtensionNames = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Dispose all resources used by Vulkan surface
    /// </summary>
    ~VulkanSurfaceProvider()
    {
        Dispose();
    }

    ///<summary>
    /// Returns a collection of required instance extension names for current platform needed to create a Vulkan surface.
    /// </summary>
    public static System.Collections.Generic.List<string> GetDefaultSurfaceInstanceExtensionNames()
    {
        if (defaultSurfaceInstanceExtensionNames is not null)
            return defaultSurfaceInstanceExtensionNames;

        var requiredInstanceExtensions = new System.Collections.Generic.List<string>();

        // always add vk debug utils extension (for labled objects in validation messages)
        requiredInstanceExtensions.Add(SupportedInstanceExtensionNames.ExtDebugUtils);

        if (OperatingSystem.IsWindows())
        {
            requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrWin32Surface);
        }
        else if (OperatingSystem.IsAndroid())
        {
            requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrAndroidSurface);
        }
        else if(OperatingSystem.IsIOS() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.ExtMetalSurface);
        }
        else if (OperatingSystem.IsLinux())
        {
            Telrabex.SharpEngine.Vulkan.VulkanInstance.LoadVulkan(null);
            string[]? allInstanceExtensions = Telrabex.SharpEngine.Vulkan.VulkanInstance.AllInstanceExtensionNames;

            if (allInstanceExtensions != null)
            {
                if (Array.IndexOf(allInstanceExtensions, Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrXcbSurface) != -1)
                    requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrXcbSurface);
                if (Array.IndexOf(allInstanceExtensions, Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrXlibSurface) != -1)
                    requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrXlibSurface);
                if (Array.IndexOf(allInstanceExtensions, Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrWaylandSurface) != -1)
                    requiredInstanceExtensions.Add(Telrabex.Vulkan.SupportedInstanceExtensionNames.KhrWaylandSurface);
            }
        }

        defaultSurfaceInstanceExtensionNames = requiredInstanceExtensions;

        return requiredInstanceExtensions;
    }

    /// <summary>
    /// Returns a Vulkan Surface that was provided or is created by the CreateVulkanSurface method
    /// </summary>
    /// <param name="instance">Vulkan instance</param>
    /// <returns>Vulkan Surface</returns>
    public SurfaceKHR GetVulkanSurface(Telrabex.Vulkan.Instance instance)
    {
        if (vkSurfaceKhr.IsNotNull())
            return vkSurfaceKhr;

        this.vkInstance = instance;
        this.vkSurfaceKhr = CreateVulkanSurface(instance);
        return vkSurfaceKhr;
    }

    /// <summary>
    /// Returns a Vulkan Surface that is created in the GetVulkanSurface 
    /// </summary>
    /// <param name="instance">Vulkan Instance</param>
    /// <returns>Vulkan Surface</returns>
    protected virtual SurfaceKHR CreateVulkanSurface(Telrabex.Vulkan.Instance instance)
    {
        // Used needs to override this method or at least set the vkSurfaceKhr field
        return Telrabex.Vulkan.SurfaceKHR.Null;
    }

    /// <summary>
    /// Dispose the created Vulkan surface
    /// </summary>
    public virtual unsafe void DisposeSurface()
    {
        if (vkSurfaceKhr.IsNotNull() && vkInstance.IsNotNull())
        {
            try
            {
                VulkanInstance.KhrSurfaceExt.DestroySurface(vkInstance, vkSurfaceKhr, null);
            }
            catch (Exception ex)
            {
                Telrabex.SharpEngine.Utilities.Log.Error?.Write(typeof(VulkanSurfaceProvider).FullName,
                    "Cannot destroy Vulkan surface. Error: " + ex.Message, ex);
            }


            this.vkSurfaceKhr = SurfaceKHR.Null;
        }
    }

    /// <summary>
    /// Dispose all resources used by VulkanSurfaceProvider
    /// </summary>
    public virtual void Dispose()
    {
        DisposeSurface();
        vkInstance = Telrabex.Vulkan.Instance.Null;
    }
}



/// <summary>
/// WindowsVulkanSurfaceProvider is used to create a Vulkan surface for a Windows Handle (HWND)
/// </summary>
public class WindowsVulkanSurfaceProvider : VulkanSurfaceProvider
{
    /// <summary>
    /// Window Handle (HWND) of a WPF control.
    /// </summary>
    protected IntPtr hWnd;
    private SurfaceKHR _vkSurfaceKhr;

    /// <summary>
    /// WindowsVulkanSurfaceProvider Constructor
    /// </summary>
    /// <param name="hWnd">Window Handle (HWND) of a WPF control.</param>
    /// <param name="addDefaultSurfaceExtensions">if true then required vulkan instance extensions for WindowsSurface are added to VulkanInstance</param>
    public WindowsVulkanSurfaceProvider(IntPtr hWnd, bool addDefaultSurfaceExtensions = true)
        : base(addDefaultSurfaceExtensions)
    {
        if (hWnd == IntPtr.Zero)
            throw new ArgumentException("hWnd is IntPtr.Zero", nameof(hWnd));

        this.hWnd = hWnd;
    }

    /// <summary>
    /// Returns a Vulkan Surface that is created in the GetVulkanSurface 
    /// </summary>
    /// <param name="instance">Vulkan Instance</param>
    /// <returns>Vulkan Surface</returns>
    protected override unsafe SurfaceKHR CreateVulkanSurface(Telrabex.Vulkan.Instance instance)
    {
        // if vkSurfaceKhr is already set, then return it
        if (_vkSurfaceKhr.IsNotNull())
            return _vkSurfaceKhr;

        var win32SurfaceCreateInfoKhr = new Telrabex.Vulkan.Win32SurfaceCreateInfoKHR()
        {
            SType = Telrabex.Vulkan.StructureType.Win32SurfaceCreateInfoKhr,
            Hinstance = Process.GetCurrentProcess().Handle,
            Hwnd = this.hWnd
        };

        SurfaceKHR vkSurface;
        Result createWin32SurfaceResult = VulkanInstance.Win32SurfaceExt.CreateWin32Surface(instance, &win32SurfaceCreateInfoKhr, null, &vkSurface);

        if (createWin32SurfaceResult != Result.Success || vkSurface.Handle == 0)
            throw new SharpEngineException("CreateWin32SurfaceKHR failed: " + createWin32SurfaceResult);

        this._vkSurfaceKhr = vkSurface;
        return vkSurface;
    }

    /// <summary>
    /// Dispose the created Vulkan surface
    /// </summary>
    public override void DisposeSurface()
    {
        base.DisposeSurface();

        this._vkSurfaceKhr = SurfaceKHR.Null;
    }
}
