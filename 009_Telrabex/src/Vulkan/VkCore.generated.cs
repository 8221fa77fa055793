/*
 * Holds the device-level half of Vulkan function loading: a parent device, a loader delegate type,
 * and a device proc-address lookup. The lookup turns a managed name into a zero-terminated byte
 * string before asking the driver. InitializeDeviceCommands loads the entry points first and only
 * then records the device, so AreFunctionsLoaded turns true once loading has finished. Dispose
 * clears the device again.
 */
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.Vulkan
{
    public unsafe partial class VkCore : IDisposable
    {
        /// <summary>
        /// GetDeviceProcAddr matches this shape (context pointer plus name), which is why it can be
        /// passed as the loader.
        /// </summary>
        public delegate delegate*unmanaged[Stdcall]<void> LoadFunctionDelegate(IntPtr context, string name);

        public Device ParentDevice { get; private set; }

        public virtual bool AreFunctionsLoaded => ParentDevice.IsNotNull();

        public void InitializeDeviceCommands(Device vulkanDevice, Version32 apiVersion)
        {
            LoadDeviceLevelFunctionPointers(vulkanDevice.Handle, GetDeviceProcAddr, apiVersion);
            ParentDevice = vulkanDevice;
        }

        private static readonly string LogAreaName = typeof(VkCore).FullName!;

        public delegate*unmanaged[Stdcall]<void> GetDeviceProcAddr(IntPtr device, string name)
        {
            // One byte is reserved for the terminating zero. For example, "vkGetDeviceQueue" (16
            // characters) takes 17 bytes; the size is capped at 256.
            Span<byte> nameUtf8Bytes = stackalloc byte[Math.Min(256, name.Length + 1)];
            System.Text.Encoding.ASCII.GetBytes(name.AsSpan(), nameUtf8Bytes);
            // Forces the last byte to 0 so the native call sees a terminated string.
            nameUtf8Bytes[nameUtf8Bytes.Length - 1] = 0;
            fixed (byte* nameUtf8 = nameUtf8Bytes)
            {
                var ptr = VulkanInstance.Vk.GetDeviceProcAddr(new Device(device), nameUtf8);
                // A missing entry point is logged, not thrown; the zero pointer is still returned
                // and callers must test it.
                if (ptr == IntPtr.Zero)
                {
                    Log.Error?.Write(LogAreaName, "Cannot get device proc address for " + name);
                }

                return (delegate*unmanaged[Stdcall]<void>)ptr;
            }
        }

        /// <summary>
        /// Protected so derived classes can raise it when a version-gated pointer is zero.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        protected static void ThrowApiVersionFunctionPointerNullException(string methodName, string apiVersion)
        {
            throw new VulkanException($"Cannot call {methodName} because its Vulkan function pointer was not loaded because the {apiVersion} API version is not supported.");
        }

        public virtual void Dispose()
        {
            ParentDevice = Device.Null;
        }
    }
}
