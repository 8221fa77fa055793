/*
 * Tests fence waiting with a late signal, a surface provider built from an existing surface, and
 * reference tracking in the device's internal unmanaged memory pool. The pool test reaches the
 * internal UnmanagedMemoryPool type through reflection and calls its methods by name. Interned and
 * array strings share constant pointers. Freeing one array must drop only the strings nothing else
 * still uses.
 */
using System.Reflection;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class FenceAndMemoryPoolTests
{
    [Fact]
    public unsafe void WaitForFence_reports_success_when_the_fence_is_signaled_during_the_wait()
    {
        using var device = VulkanDevice.Create();
        // Created unsignaled, so the wait below has to block until the other thread submits.
        var fence = device.CreateFence(FenceCreateFlags.None, "late fence");
        try
        {
            // An empty submission signals the fence a little after the wait has begun.
            var signaler = new Thread(() =>
            {
                // Sleeping first makes the signal come after the wait has started.
                Thread.Sleep(300);
                // A submission with zero batches only signals the fence.
                device.Vk.QueueSubmit(device.GraphicsQueue, 0, null, fence);
            });
            signaler.Start();

            // The wait must return true for a fence signaled during it. resetFence returns the
            // fence to unsignaled afterward.
            Assert.True(device.WaitForFence(fence, resetFence: true));
            signaler.Join();
            // NotReady is the unsignaled status, which confirms the reset.
            Assert.Equal(Result.NotReady, device.Vk.GetFenceStatus(device.Device, fence)); // reset after the wait
        }
        finally
        {
            // Destroyed in finally so the fence is released even when an assert fails.
            device.Vk.DestroyFence(device.Device, fence);
        }
    }

    [Fact]
    public void Surface_provider_takes_an_already_created_surface_and_hands_it_back()
    {
        // An arbitrary nonzero handle; the provider only stores and returns it.
        var surface = new SurfaceKHR(0x1234);

        var provider = new VulkanSurfaceProvider(surface, addDefaultSurfaceExtensions: false);

        // The provider hands back the given surface without using the instance argument.
        Assert.Equal(surface, provider.GetVulkanSurface(Instance.Null));
        // A null surface is refused at construction with ArgumentException.
        Assert.Throws<ArgumentException>(() => new VulkanSurfaceProvider(SurfaceKHR.Null, addDefaultSurfaceExtensions: false));
    }

    [Fact]
    public unsafe void Freeing_a_string_array_keeps_the_strings_that_others_still_use()
    {
        var poolType = typeof(VulkanDevice).Assembly.GetType("UnmanagedMemoryPool")!;
        using var pool = (IDisposable)Activator.CreateInstance(poolType, nonPublic: true)!;
        // Helpers that invoke the pool's public instance methods by name and free pointers it
        // returned.
        T Call<T>(string name, params object?[] args) => (T)poolType.GetMethod(name, BindingFlags.Public | BindingFlags.Instance)!.Invoke(pool, args)!;
        void Free(IntPtr pointer) => poolType.GetMethod("Free")!.Invoke(pool, [pointer]);
        string[] Read(IntPtr array, int count) => [.. Enumerable.Range(0, count).Select(i => Ascii(((IntPtr*)array)[i]))];

        // Interns "main", which the first array also contains.
        var entryPoint = Call<IntPtr>("InternAscii", "main");
        var first = Call<IntPtr>("AllocStringArray", new[] { "a", "shared", "main" }, null);
        // "shared" appears in both arrays, so freeing the first must keep it.
        var second = Call<IntPtr>("AllocStringArray", new[] { "shared", "b" }, null);

        Free(first);

        // After the first array is freed, "a" is gone and three constant strings remain: main
        // (still interned), shared and b.
        Assert.Contains(" - constant string pointers: 3", Call<string>("Describe", false)); // main, shared, b
        Assert.Equal(["shared", "b"], Read(second, 2));
        Assert.Equal("main", Ascii(entryPoint));

        Free(second);

        // After the second array is freed, only the interned "main" remains.
        Assert.Contains(" - constant string pointers: 1", Call<string>("Describe", false)); // main

        string Ascii(IntPtr pointer)
            => (string)poolType.GetMethod("PtrToAsciiString")!.Invoke(null, [Pointer.Box((void*)pointer, typeof(byte*)), 4096u])!;
    }
}
