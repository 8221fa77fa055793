/*
 * Wraps an OS handle exported from Vulkan device memory or a semaphore in a SafeHandle that owns
 * it, with one subclass for POSIX file descriptors and one for Windows NT handles. Each subclass's
 * static Create fills the get-handle info and calls the matching export function through
 * VulkanInstance.Vk. It passes the exported value to a private constructor, or the subclass's
 * invalid value when the result is not Success. The base class then calls ReleaseHandle on Dispose
 * or finalization, and only when IsInvalid is false.
 */
using System.Runtime.InteropServices;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// SharedHandle is an OS handle (Win32 HANDLE or Linux file descriptor) exported from Vulkan memory or semaphore so that another API (OpenGL, DirectX, compositor) can import it.
/// The handle is closed when the SharedHandle is disposed.
/// </summary>
public abstract class SharedHandle : SafeHandle
{
    /// <summary>
    /// ownsHandle: true makes SafeHandle call ReleaseHandle; invalidHandleValue is the handle's
    /// starting value until a subclass calls SetHandle.
    /// </summary>
    protected SharedHandle(nint invalidHandleValue) : base(invalidHandleValue, ownsHandle: true)
    {
    }

    /// <summary>
    /// Gets the OS handle value.
    /// </summary>
    public nint Handle => handle;

    /// <summary>
    /// Prints the raw value in hex, so a descriptor 5 gives "SharedFdHandle: 0x5".
    /// </summary>
    public override string ToString() => $"{GetType().Name}: 0x{(long)handle:X}";
}

/// <summary>
/// SharedFdHandle is a POSIX file descriptor exported by VK_KHR_external_memory_fd or VK_KHR_external_semaphore_fd.
/// </summary>
public sealed partial class SharedFdHandle : SharedHandle
{
    private SharedFdHandle(int fd) : base(-1)
    {
        SetHandle(fd);
    }

    /// <summary>
    /// Any negative value counts as invalid, so the -1 stored after a failed export is never passed
    /// to close.
    /// </summary>
    public override bool IsInvalid => handle < 0;

    public static unsafe SharedFdHandle Create(VulkanDevice gpuDevice, DeviceMemory deviceMemory)
    {
        var getFdInfo = new MemoryGetFdInfoKHR
        {
            SType = StructureType.MemoryGetFdInfoKhr,
            Memory = deviceMemory,
            HandleType = ExternalMemoryHandleTypeFlags.OpaqueFd
        };

        int fd = -1;
        var result = VulkanInstance.Vk!.GetMemoryFd(gpuDevice.Device, &getFdInfo, &fd);
        // The out value is used only on Result.Success; any other result stores -1 instead.
        return new SharedFdHandle(result == Result.Success ? fd : -1);
    }

    public static unsafe SharedFdHandle Create(VulkanDevice gpuDevice, Semaphore semaphore)
    {
        var getFdInfo = new SemaphoreGetFdInfoKHR
        {
            SType = StructureType.SemaphoreGetFdInfoKhr,
            Semaphore = semaphore,
            HandleType = ExternalSemaphoreHandleTypeFlags.OpaqueFd
        };

        int fd = -1;
        var result = VulkanInstance.Vk!.GetSemaphoreFd(gpuDevice.Device, &getFdInfo, &fd);
        return new SharedFdHandle(result == Result.Success ? fd : -1);
    }

    /// <summary>
    /// close returns 0 on success; a false result tells SafeHandle that the release failed.
    /// </summary>
    protected override bool ReleaseHandle() => close((int)handle) == 0;

    [LibraryImport("libc", SetLastError = true)]
    private static partial int close(int fd);
}

/// <summary>
/// SharedWin32Handle is a Windows NT handle exported by VK_KHR_external_memory_win32 or VK_KHR_external_semaphore_win32 (Windows only).
/// </summary>
public sealed partial class SharedWin32Handle : SharedHandle
{
    private SharedWin32Handle(nint handle) : base(0)
    {
        SetHandle(handle);
    }

    /// <summary>
    /// Both 0 and -1 count as invalid, so the 0 stored after a failed export is never passed to
    /// CloseHandle.
    /// </summary>
    public override bool IsInvalid => handle == 0 || handle == -1;

    public static unsafe SharedWin32Handle Create(VulkanDevice gpuDevice, DeviceMemory deviceMemory)
    {
        var getHandleInfo = new MemoryGetWin32HandleInfoKHR
        {
            SType = StructureType.MemoryGetWin32HandleInfoKhr,
            Memory = deviceMemory,
            HandleType = ExternalMemoryHandleTypeFlags.OpaqueWin32
        };

        nint win32Handle = 0;
        var result = VulkanInstance.Vk!.GetMemoryWin32Handle(gpuDevice.Device, &getHandleInfo, &win32Handle);
        return new SharedWin32Handle(result == Result.Success ? win32Handle : 0);
    }

    public static unsafe SharedWin32Handle Create(VulkanDevice gpuDevice, Semaphore semaphore)
    {
        var getHandleInfo = new SemaphoreGetWin32HandleInfoKHR
        {
            SType = StructureType.SemaphoreGetWin32HandleInfoKhr,
            Semaphore = semaphore,
            HandleType = ExternalSemaphoreHandleTypeFlags.OpaqueWin32
        };

        nint win32Handle = 0;
        var result = VulkanInstance.Vk!.GetSemaphoreWin32Handle(gpuDevice.Device, &getHandleInfo, &win32Handle);
        return new SharedWin32Handle(result == Result.Success ? win32Handle : 0);
    }

    protected override bool ReleaseHandle() => CloseHandle(handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint hObject);
}
