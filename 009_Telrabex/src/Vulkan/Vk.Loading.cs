namespace Telrabex.Vulkan
{
    /// <summary>
    /// Loading of the function pointers: the global functions through the loader's
    /// vkGetInstanceProcAddr, the instance functions once an instance exists, and the device
    /// extension functions through the instance (their dispatch follows the first argument).
    /// </summary>
    public sealed unsafe partial class Vk
    {
        private static delegate* unmanaged[Stdcall]<IntPtr, byte*, IntPtr> VkGetInstanceProcAddrPtr;

        private delegate* unmanaged[Stdcall]<IntPtr, byte*, IntPtr> vkGetDeviceProcAddrPtr;

        internal static void LoadStaticCallbacks(IntPtr vkGetInstanceProcAddrPtr)
        {
            VkGetInstanceProcAddrPtr = (delegate* unmanaged[Stdcall]<IntPtr, byte*, IntPtr>)vkGetInstanceProcAddrPtr;
            LoadStaticFunctionPointers();
        }

        public static delegate* unmanaged[Stdcall]<void> GetInstanceProcAddr(IntPtr instance, string name)
        {
            Span<byte> nameUtf8Bytes = stackalloc byte[Math.Min(256, name.Length + 1)];
            System.Text.Encoding.ASCII.GetBytes(name.AsSpan(), nameUtf8Bytes);
            nameUtf8Bytes[nameUtf8Bytes.Length - 1] = 0;
            fixed (byte* nameUtf8 = nameUtf8Bytes)
                return (delegate* unmanaged[Stdcall]<void>)VkGetInstanceProcAddrPtr(instance, nameUtf8);
        }

        /// <summary>
        /// Binds this object to the created instance: loads the instance functions and, through the
        /// instance, the device functions of the core API version.
        /// </summary>
        public void InitializeInstanceCommands(Instance instance, Version32 apiVersion)
        {
            LoadInstanceLevelFunctionPointers(instance.Handle, GetInstanceProcAddr, apiVersion);
            LoadDeviceLevelFunctionPointers(instance.Handle, GetInstanceProcAddr, apiVersion);
            vkGetDeviceProcAddrPtr = (delegate* unmanaged[Stdcall]<IntPtr, byte*, IntPtr>)GetInstanceProcAddr(instance.Handle, "vkGetDeviceProcAddr");
            ParentInstance = instance;
        }

        public void LoadDeviceExtensionsFunctionPointers(Device device, SupportedDeviceExtensions enabledDeviceExtensions)
        {
            if (enabledDeviceExtensions == SupportedDeviceExtensions.None)
                return;

            if (ParentInstance.IsNull())
                throw new Telrabex.SharpEngine.Common.SharpEngineException("Cannot load device extension function pointers before the instance functions are loaded");

            LoadDeviceExtensionLevelFunctionPointers(enabledDeviceExtensions);
        }

        public IntPtr GetDeviceProcAddr(Device device, byte* pName)
        {
            return vkGetDeviceProcAddrPtr(device.Handle, pName);
        }
    }
}
