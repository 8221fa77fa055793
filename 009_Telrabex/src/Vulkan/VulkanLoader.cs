/*
 * Loads the native Vulkan loader library once per process, finds its vkGetInstanceProcAddr export
 * and passes that pointer to Vk.LoadStaticCallbacks. Each later call returns a new Vk without
 * loading anything again. The public Initialize forwards to a private overload that also takes a
 * search folder, and only the VK_DRIVER_FILES retry supplies that folder. Because the stored
 * function pointer is the only "already loaded" check, a second call with a different custom
 * library name still reuses the first library.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.Vulkan;

/// <summary>
/// Provides methods for initializing the low-level VulkanLoader.
/// </summary>
public static class VulkanLoader
{
    private static readonly string LogSource = typeof(VulkanLoader).FullName; // use default namespace + class name for log source
    /// <summary>
    /// Handle of the loader library. No code in this class frees it, so it stays loaded for the
    /// life of the process.
    /// </summary>
    private static IntPtr _vulkanLoaderLibrary = IntPtr.Zero;
    /// <summary>
    /// Becomes non-zero only when a library with the export was found, and then every later
    /// Initialize call skips loading.
    /// </summary>
    private static IntPtr _vkGetInstanceProcAddrPtr;

    /// <summary>
    /// Initializes the low-level VulkanLoader. This method must be called before any Vulkan API calls are performed.
    /// </summary>
    /// <param name="customVulkanLoaderLibrary">A string that specifies a custom Vulkan loader library.
    /// This string can either be a path to a file or just a name of the Vulkan loader library. If null (by default), the default Vulkan loader library for the current system is used.</param>
    public static Telrabex.Vulkan.Vk Initialize(string? customVulkanLoaderLibrary = null)
    {
        return Initialize(customVulkanLoaderLibrary, null);
    }

    private static Telrabex.Vulkan.Vk Initialize(string? customVulkanLoaderLibrary1, string? searchLocation)
    {
        if (_vkGetInstanceProcAddrPtr == IntPtr.Zero)
        {
            if (OperatingSystem.IsBrowser())
            {
                var errorMessage = "Telrabex.SharpEngine cannot run in a browser because Vulkan is not supported there.";
                Log.Fatal?.Write(errorMessage);
                throw new NotSupportedException(errorMessage);
            }

            // An empty string counts as no custom library, so the platform defaults are used.
            var isCustomLibrary = !string.IsNullOrEmpty(customVulkanLoaderLibrary1);
            // Candidates are tried in this order and the first one that loads and has the export
            // wins; on macOS and iOS the MoltenVK library is the last fallback.
            var possibleLibraryNames = isCustomLibrary
                ? new[] { customVulkanLoaderLibrary1! }
                : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? new[] { "vulkan-1.dll" }
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || OperatingSystem.IsIOS()
                        ? ["libvulkan.dylib", "libvulkan.1.dylib", /* MoltenVK */ "libMoltenVK.dylib"]
                        : new[] { "libvulkan.so.1", "libvulkan.so" };

            var loaded = false;
            var exportLoaded = false;
            var isLibraryFound = false;
            var loaderLibraryName = "";

            foreach (var possibleLibraryName in possibleLibraryNames)
            {
                var libraryPath = possibleLibraryName;

                // A custom name is passed to TryLoad exactly as given. File.Exists only records
                // whether that file exists, and only the error message uses the result.
                if (isCustomLibrary)
                {
                    isLibraryFound = File.Exists(libraryPath);
                }
                else if (!string.IsNullOrEmpty(searchLocation))
                {
                    // Rooted candidate names are used as they are; relative ones are resolved
                    // against the search folder.
                    if (!Path.IsPathRooted(libraryPath))
                        libraryPath = Path.Combine(searchLocation, libraryPath);

                    isLibraryFound = File.Exists(libraryPath);
                }
                else
                {
                    // The application folder is checked first. If the file is not there, the bare
                    // name is kept, so NativeLibrary.TryLoad falls back to the operating system's
                    // library search.
                    var exePath = AppDomain.CurrentDomain.BaseDirectory;
                    var exePathLibraryPath = Path.Combine(exePath, libraryPath);
                    isLibraryFound = File.Exists(exePathLibraryPath);

                    if (isLibraryFound)
                        libraryPath = exePathLibraryPath;
                }

                // Each attempt overwrites the handle, so after a failed attempt it is IntPtr.Zero
                // again.
                loaded = NativeLibrary.TryLoad(libraryPath, out _vulkanLoaderLibrary);
                if (loaded)
                {
                    loaderLibraryName = possibleLibraryName;
                    exportLoaded = NativeLibrary.TryGetExport(_vulkanLoaderLibrary, "vkGetInstanceProcAddr", out _vkGetInstanceProcAddrPtr);
                    // A library without the export moves the loop on to the next candidate.
                    if (!exportLoaded)
                        continue;
                    break;
                }
            }

            if (!loaded || _vulkanLoaderLibrary == IntPtr.Zero)
            {
                var vkDriverFilesSearchLocation = Environment.GetEnvironmentVariable("VK_DRIVER_FILES");
                // Only a top-level default call retries. The recursive call passes a non-null
                // search location, so it cannot retry a second time.
                if (customVulkanLoaderLibrary1 == null && searchLocation == null && !string.IsNullOrEmpty(vkDriverFilesSearchLocation))
                {
                    // Vulkan loader library not found in default locations - check the "VK_DRIVER_FILES" environment variable
                    return Initialize(null, vkDriverFilesSearchLocation);
                }

                var errorMessage = "Cannot load Vulkan loader library (" + string.Join(", ", possibleLibraryNames) + "). ";

                // This reflects only the last candidate checked, because each iteration reassigns
                // it.
                if (isLibraryFound)
                {
                    errorMessage += $"The library was found but cannot be loaded. Check that the library supports the current process architecture: {RuntimeInformation.ProcessArchitecture} and platform: {RuntimeInformation.RuntimeIdentifier}.";

                    if (RuntimeInformation.RuntimeIdentifier.StartsWith("iossimulator"))
                        errorMessage += " For iOS Simulator you need to use a special libMoltenVK.dylib from the Telrabex.SharpEngine.Samples/lib/MoltenVK/ios-arm64_x86_64-simulator folder.";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || OperatingSystem.IsIOS())
                {
                    errorMessage += "On macOS or iOS the libMoltenVK.dylib must be present in the same folder as the application or the EngineCreateOptions.CustomVulkanLoaderLibrary property needs to be set to the location of that library. The libMoltenVK.dylib library can be get from the libs folder in the Telrabex.SharpEngine.Samples repository or by downloading the VulkanSDK and then copying the libMoltenVK.dylib from the MoltenVK folder (usually in users/[user]/VulkanSDK/MoltenVK/).";
                }
                else
                {
                    errorMessage += "Please check that Vulkan 3D runtime is supported on the operating system. In this case check that any of the loader libraries is present in the application executable folder or available system-wide. If you are running in a Virtual Machine see: https://www.vendor.example/SharpEngine/using-vulkan-in-virtual-machine-mesa-llvmpipe.aspx";
                }

                Log.Fatal?.Write(LogSource, new SharpEngineException(errorMessage));
                throw new SharpEngineException(errorMessage);
            }

            // This is reached when a library loaded but no candidate exposed
            // vkGetInstanceProcAddr.
            if (!exportLoaded || _vkGetInstanceProcAddrPtr == IntPtr.Zero)
            {
                var exportErrorMessage = $"Cannot get the address of the vkGetInstanceProcAddr function from Vulkan loader library '{loaderLibraryName}'.";
                Log.Fatal?.Write(LogSource, new SharpEngineException(exportErrorMessage));
                throw new SharpEngineException(exportErrorMessage);
            }

            // This must happen before any other Vulkan call, because the static callbacks are
            // resolved through this pointer.
            Telrabex.Vulkan.Vk.LoadStaticCallbacks(_vkGetInstanceProcAddrPtr);
        }

        // A new Vk is returned on every call, including the ones that skip loading.
        return new Telrabex.Vulkan.Vk();
    }
}
