/*
 * Value-type wrappers for Vulkan object handles, kept distinct so a handle of one kind cannot be
 * passed where another is expected. Dispatchable handles wrap a native pointer as IntPtr.
 * Non-dispatchable ones wrap a 64-bit ulong whatever the process bitness. In every struct a zero
 * value is the null handle, so default(T) and T.Null are equal. Equality, hashing and the debugger
 * text all come from the raw value alone.
 */
namespace Telrabex.Vulkan
{
    #region Handles

    #region Dispatchable Handles

    #region Instance
    /// <summary>
    /// Represents a <see cref="VkInstance"/> dispatchable handle.<br/>
    /// 
    /// The underlying type of this dispatchable handle is pointer to: void
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Instance : IVulkanDispatchableHandle, IEquatable<Instance>
    {
        /// <summary>
        /// The only state, and readonly, so a handle value never changes after construction; the
        /// struct's default is the zero, null handle.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// Gets the raw IntPtr address of this dispatchable handle.
        /// </summary>
        public IntPtr Handle => _handle;

        /// <summary>
        /// Wraps any pointer as given, with no check that it refers to a live instance.
        /// </summary>
        public Instance(IntPtr existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Built fresh on each access; it equals default(Instance), so either can be used to test
        /// or reset a handle.
        /// </summary>
        public static Instance Null => new Instance(IntPtr.Zero);

        public bool IsNull() => _handle == IntPtr.Zero;

        /// <summary>
        /// Same test as IsNull, negated; Vk.AreFunctionsLoaded uses it on ParentInstance.
        /// </summary>
        public bool IsNotNull() => !(_handle == IntPtr.Zero);

        /// <summary>
        /// Implicit, so a raw IntPtr can be passed or assigned wherever an Instance is expected
        /// without a cast.
        /// </summary>
        public static implicit operator Instance(IntPtr handle) => new Instance(handle);

        /// <summary>
        /// Compares addresses only, so two wrappers of the same pointer are equal;
        /// Vk.LoadInstanceExtensionsFunctionPointers uses != to reject a different instance.
        /// </summary>
        public static bool operator ==(Instance left, Instance right) => left._handle == right._handle;
        public static bool operator !=(Instance left, Instance right) => left._handle != right._handle;

        /// <summary>
        /// Lets an Instance on the left be compared with a raw IntPtr, e.g. instance ==
        /// IntPtr.Zero.
        /// </summary>
        public static bool operator ==(Instance left, IntPtr right) => left._handle == right;
        public static bool operator !=(Instance left, IntPtr right) => left._handle != right;

        public bool Equals(Instance h) => _handle == h._handle;
        /// <summary>
        /// A boxed handle of another wrapper type is never equal, even at the same address: a boxed
        /// Device holding 0x10 does not equal an Instance holding 0x10.
        /// </summary>
        public override bool Equals(object? o) => o is Instance h && Equals(h);
        /// <summary>
        /// Hashes the pointer, so equal handles hash alike and the struct works as a dictionary
        /// key.
        /// </summary>
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Shows the address in hex without leading zeros; a handle of 255 displays as Instance
        /// [0xFF].
        /// </summary>
        private string DebuggerDisplay => $"Instance [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region PhysicalDevice
    /// <summary>
    /// Represents a <see cref="VkPhysicalDevice"/> dispatchable handle.<br/>
    /// 
    /// The underlying type of this dispatchable handle is pointer to: void
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct PhysicalDevice : IVulkanDispatchableHandle, IEquatable<PhysicalDevice>
    {
        /// <summary>
        /// One pointer-sized field, so the struct has the size of a native pointer on the running
        /// platform.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// Gets the raw IntPtr address of this dispatchable handle.
        /// </summary>
        public IntPtr Handle => _handle;

        public PhysicalDevice(IntPtr existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Zero address; IsNull is true both for this and for default(PhysicalDevice).
        /// </summary>
        public static PhysicalDevice Null => new PhysicalDevice(IntPtr.Zero);

        public bool IsNull() => _handle == IntPtr.Zero;

        public bool IsNotNull() => !(_handle == IntPtr.Zero);

        /// <summary>
        /// No validation is done: IntPtr.Zero converts to the null handle and any other value is
        /// taken as is.
        /// </summary>
        public static implicit operator PhysicalDevice(IntPtr handle) => new PhysicalDevice(handle);

        public static bool operator ==(PhysicalDevice left, PhysicalDevice right) => left._handle == right._handle;
        public static bool operator !=(PhysicalDevice left, PhysicalDevice right) => left._handle != right._handle;

        /// <summary>
        /// Only the PhysicalDevice-on-the-left form is declared here.
        /// </summary>
        public static bool operator ==(PhysicalDevice left, IntPtr right) => left._handle == right;
        public static bool operator !=(PhysicalDevice left, IntPtr right) => left._handle != right;

        public bool Equals(PhysicalDevice h) => _handle == h._handle;
        /// <summary>
        /// Type-checked first, so comparing against a boxed pointer or another handle kind gives
        /// false.
        /// </summary>
        public override bool Equals(object? o) => o is PhysicalDevice h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Hex of the raw address, e.g. PhysicalDevice [0x1000] for 4096.
        /// </summary>
        private string DebuggerDisplay => $"PhysicalDevice [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Device
    /// <summary>
    /// Represents a <see cref="VkDevice"/> dispatchable handle.<br/>
    /// 
    /// The underlying type of this dispatchable handle is pointer to: void
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Device : IVulkanDispatchableHandle, IEquatable<Device>
    {
        /// <summary>
        /// Pointer-sized. VkCore.GetDeviceProcAddr builds one from a raw IntPtr, and VkCore.Dispose
        /// resets ParentDevice to Null.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// Gets the raw IntPtr address of this dispatchable handle.
        /// </summary>
        public IntPtr Handle => _handle;

        public Device(IntPtr existingHandle) => _handle = existingHandle;

        /// <summary>
        /// VkCore.Dispose stores this, after which the base AreFunctionsLoaded reports false.
        /// </summary>
        public static Device Null => new Device(IntPtr.Zero);

        public bool IsNull() => _handle == IntPtr.Zero;

        /// <summary>
        /// VkCore.AreFunctionsLoaded is exactly this test on ParentDevice.
        /// </summary>
        public bool IsNotNull() => !(_handle == IntPtr.Zero);

        public static implicit operator Device(IntPtr handle) => new Device(handle);

        /// <summary>
        /// Address-only comparison, so any two Device values wrapping the same pointer are
        /// interchangeable.
        /// </summary>
        public static bool operator ==(Device left, Device right) => left._handle == right._handle;
        public static bool operator !=(Device left, Device right) => left._handle != right._handle;

        public static bool operator ==(Device left, IntPtr right) => left._handle == right;
        public static bool operator !=(Device left, IntPtr right) => left._handle != right;

        public bool Equals(Device h) => _handle == h._handle;
        /// <summary>
        /// Unboxes only a Device, so an IntPtr boxed as object is not equal even when the addresses
        /// match.
        /// </summary>
        public override bool Equals(object? o) => o is Device h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"Device [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Queue
    /// <summary>
    /// Represents a <see cref="VkQueue"/> dispatchable handle.<br/>
    /// 
    /// The underlying type of this dispatchable handle is pointer to: void
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Queue : IVulkanDispatchableHandle, IEquatable<Queue>
    {
        /// <summary>
        /// Same pointer-sized layout as the other dispatchable handles; zero means no queue.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// Gets the raw IntPtr address of this dispatchable handle.
        /// </summary>
        public IntPtr Handle => _handle;

        /// <summary>
        /// Stores the pointer unchecked; validity is up to the caller.
        /// </summary>
        public Queue(IntPtr existingHandle) => _handle = existingHandle;

        public static Queue Null => new Queue(IntPtr.Zero);

        public bool IsNull() => _handle == IntPtr.Zero;

        public bool IsNotNull() => !(_handle == IntPtr.Zero);

        /// <summary>
        /// Implicit from IntPtr, so raw results can be assigned to a Queue directly.
        /// </summary>
        public static implicit operator Queue(IntPtr handle) => new Queue(handle);

        public static bool operator ==(Queue left, Queue right) => left._handle == right._handle;
        public static bool operator !=(Queue left, Queue right) => left._handle != right._handle;

        public static bool operator ==(Queue left, IntPtr right) => left._handle == right;
        public static bool operator !=(Queue left, IntPtr right) => left._handle != right;

        /// <summary>
        /// Equal exactly when both wrap the same address.
        /// </summary>
        public bool Equals(Queue h) => _handle == h._handle;
        public override bool Equals(object? o) => o is Queue h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Hex address in the debugger, e.g. Queue [0x2A] for 42.
        /// </summary>
        private string DebuggerDisplay => $"Queue [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region CommandBuffer
    /// <summary>
    /// Represents a <see cref="VkCommandBuffer"/> dispatchable handle.<br/>
    /// 
    /// The underlying type of this dispatchable handle is pointer to: void
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct CommandBuffer : IVulkanDispatchableHandle, IEquatable<CommandBuffer>
    {
        /// <summary>
        /// Pointer-sized, like the other dispatchable handles, with zero as the null command
        /// buffer.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// Gets the raw IntPtr address of this dispatchable handle.
        /// </summary>
        public IntPtr Handle => _handle;

        public CommandBuffer(IntPtr existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Fresh zero-valued wrapper on every access, equal to default(CommandBuffer).
        /// </summary>
        public static CommandBuffer Null => new CommandBuffer(IntPtr.Zero);

        public bool IsNull() => _handle == IntPtr.Zero;

        public bool IsNotNull() => !(_handle == IntPtr.Zero);

        /// <summary>
        /// Any IntPtr converts silently, including zero.
        /// </summary>
        public static implicit operator CommandBuffer(IntPtr handle) => new CommandBuffer(handle);

        public static bool operator ==(CommandBuffer left, CommandBuffer right) => left._handle == right._handle;
        public static bool operator !=(CommandBuffer left, CommandBuffer right) => left._handle != right._handle;

        public static bool operator ==(CommandBuffer left, IntPtr right) => left._handle == right;
        public static bool operator !=(CommandBuffer left, IntPtr right) => left._handle != right;

        /// <summary>
        /// Compares only the wrapped address.
        /// </summary>
        public bool Equals(CommandBuffer h) => _handle == h._handle;
        public override bool Equals(object? o) => o is CommandBuffer h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Unpadded hex, e.g. CommandBuffer [0xFF] for 255.
        /// </summary>
        private string DebuggerDisplay => $"CommandBuffer [0x{_handle.ToString("X")}]";
    }
    #endregion
    #endregion

    #region Non Dispatchable Handles

    #region DeviceMemory
    /// <summary>
    /// Represents a <see cref="VkDeviceMemory"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DeviceMemory : IVulkanNonDispatchableHandle, IEquatable<DeviceMemory>
    {
        /// <summary>
        /// Stored as a 64-bit ulong on every platform, unlike the dispatchable handles, whose size
        /// follows the process pointer size.
        /// </summary>
        private readonly ulong _handle;

        /// <summary>
        /// Gets the raw 64-bit handle value of this handle.
        /// </summary>
        public ulong Handle => _handle;

        public DeviceMemory(ulong existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Handle 0 is the null value; IsNull and IsNotNull test against it.
        /// </summary>
        public static DeviceMemory Null => new DeviceMemory(0);

        public bool IsNull() => _handle == 0;

        public bool IsNotNull() => _handle != 0;

        /// <summary>
        /// Any ulong converts implicitly, including values that name no allocation.
        /// </summary>
        public static implicit operator DeviceMemory(ulong handle) => new DeviceMemory(handle);

        public static bool operator ==(DeviceMemory left, DeviceMemory right) => left._handle == right._handle;
        public static bool operator !=(DeviceMemory left, DeviceMemory right) => left._handle != right._handle;

        /// <summary>
        /// Compares against a raw ulong, so memory == 0 is the same test as IsNull().
        /// </summary>
        public static bool operator ==(DeviceMemory left, ulong right) => left._handle == right;
        public static bool operator !=(DeviceMemory left, ulong right) => left._handle != right;

        public bool Equals(DeviceMemory h) => _handle == h._handle;
        public override bool Equals(object? o) => o is DeviceMemory h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// ulong.ToString("X") prints hex without padding: handle 4096 shows as DeviceMemory
        /// [0x1000].
        /// </summary>
        private string DebuggerDisplay => $"DeviceMemory [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region CommandPool
    /// <summary>
    /// Represents a <see cref="VkCommandPool"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct CommandPool : IVulkanNonDispatchableHandle, IEquatable<CommandPool>
    {
        /// <summary>
        /// 64-bit value on every platform; zero is the null pool.
        /// </summary>
        private readonly ulong _handle;

        /// <summary>
        /// Gets the raw 64-bit handle value of this handle.
        /// </summary>
        public ulong Handle => _handle;

        public CommandPool(ulong existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Zero handle, equal to default(CommandPool).
        /// </summary>
        public static CommandPool Null => new CommandPool(0);

        public bool IsNull() => _handle == 0;

        public bool IsNotNull() => _handle != 0;

        /// <summary>
        /// No range or validity check on the incoming value.
        /// </summary>
        public static implicit operator CommandPool(ulong handle) => new CommandPool(handle);

        public static bool operator ==(CommandPool left, CommandPool right) => left._handle == right._handle;
        public static bool operator !=(CommandPool left, CommandPool right) => left._handle != right._handle;

        public static bool operator ==(CommandPool left, ulong right) => left._handle == right;
        public static bool operator !=(CommandPool left, ulong right) => left._handle != right;

        /// <summary>
        /// Value equality on the 64-bit handle only.
        /// </summary>
        public bool Equals(CommandPool h) => _handle == h._handle;
        public override bool Equals(object? o) => o is CommandPool h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Unpadded hex, e.g. CommandPool [0x10] for 16.
        /// </summary>
        private string DebuggerDisplay => $"CommandPool [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Buffer
    /// <summary>
    /// Represents a <see cref="VkBuffer"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Buffer : IVulkanNonDispatchableHandle, IEquatable<Buffer>
    {
        /// <summary>
        /// Inside Telrabex.Vulkan this name takes precedence over System.Buffer, but code elsewhere
        /// that imports both namespaces must qualify it.
        /// </summary>
        private readonly ulong _handle;

        /// <summary>
        /// Gets the raw 64-bit handle value of this handle.
        /// </summary>
        public ulong Handle => _handle;

        public Buffer(ulong existingHandle) => _handle = existingHandle;

        /// <summary>
        /// Zero handle; IsNull is true for it and for default(Buffer).
        /// </summary>
        public static Buffer Null => new Buffer(0);

        public bool IsNull() => _handle == 0;

        public bool IsNotNull() => _handle != 0;

        /// <summary>
        /// Implicit from ulong, with no validation.
        /// </summary>
        public static implicit operator Buffer(ulong handle) => new Buffer(handle);

        public static bool operator ==(Buffer left, Buffer right) => left._handle == right._handle;
        public static bool operator !=(Buffer left, Buffer right) => left._handle != right._handle;

        public static bool operator ==(Buffer left, ulong right) => left._handle == right;
        public static bool operator !=(Buffer left, ulong right) => left._handle != right;

        public bool Equals(Buffer h) => _handle == h._handle;
        /// <summary>
        /// A boxed ulong or another handle type never compares equal here.
        /// </summary>
        public override bool Equals(object? o) => o is Buffer h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Hex of the 64-bit value without padding, e.g. Buffer [0x1000] for 4096.
        /// </summary>
        private string DebuggerDisplay => $"Buffer [0x{_handle.ToString("X")}]";
    }
    #endregion
    #endregion

    #endregion
}
