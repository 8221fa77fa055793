// Written from the Vulkan headers (libvulkan-dev, VK_HEADER_VERSION 239): only the types the engine uses.

namespace Telrabex.Vulkan
{
    #region BufferView
    /// <summary>
    /// Represents a <see cref="VkBufferView"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct BufferView : IVulkanNonDispatchableHandle, IEquatable<BufferView>
    {
        /// <summary>
        /// The only state is the raw 64-bit number Vulkan gave for this object. It is readonly, so
        /// a value never changes after construction, and default(BufferView) holds 0, the same
        /// value as Null.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        /// <summary>
        /// Takes any number without checks. Nothing here tests whether the value names a live
        /// buffer view, so a stale or unrelated number is wrapped as it is.
        /// </summary>
        public BufferView(ulong existingHandle) => _handle = existingHandle;
        public static BufferView Null => new BufferView(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Any ulong converts silently, so a raw value from a native call can be assigned with no
        /// cast. There is no conversion back, so reading the number needs Handle.
        /// </summary>
        public static implicit operator BufferView(ulong handle) => new BufferView(handle);
        public static bool operator ==(BufferView left, BufferView right) => left._handle == right._handle;
        public static bool operator !=(BufferView left, BufferView right) => left._handle != right._handle;
        /// <summary>
        /// Compares against a bare number, so view == 0UL gives the same answer as IsNull(). With
        /// the ulong on the left, the implicit conversion above makes the two-handle operator apply
        /// instead.
        /// </summary>
        public static bool operator ==(BufferView left, ulong right) => left._handle == right;
        public static bool operator !=(BufferView left, ulong right) => left._handle != right;
        public bool Equals(BufferView h) => _handle == h._handle;
        /// <summary>
        /// Matches only a boxed BufferView. A boxed ulong, another handle type carrying the same
        /// number, or null all return false.
        /// </summary>
        public override bool Equals(object? o) => o is BufferView h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Prints upper-case hex with no padding, so a handle of 255 shows as "BufferView [0xFF]"
        /// and Null as "BufferView [0x0]". The nq in the attribute drops the surrounding quotes.
        /// </summary>
        private string DebuggerDisplay => $"BufferView [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DebugReportCallbackEXT
    /// <summary>
    /// Represents a <see cref="VkDebugReportCallbackEXT"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DebugReportCallbackEXT : IVulkanNonDispatchableHandle, IEquatable<DebugReportCallbackEXT>
    {
        /// <summary>
        /// One ulong and nothing else, so the struct is eight bytes. That is the width Vulkan gives
        /// every non-dispatchable handle on both 32-bit and 64-bit builds.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public DebugReportCallbackEXT(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Builds a new zero-valued instance on each read. It matches
        /// default(DebugReportCallbackEXT), and comparing against it is the same as comparing
        /// against 0.
        /// </summary>
        public static DebugReportCallbackEXT Null => new DebugReportCallbackEXT(0);
        public bool IsNull() => _handle == 0;
        /// <summary>
        /// Exactly the negation of IsNull(). Any nonzero number counts, whether or not the callback
        /// it names still exists.
        /// </summary>
        public bool IsNotNull() => _handle != 0;
        public static implicit operator DebugReportCallbackEXT(ulong handle) => new DebugReportCallbackEXT(handle);
        public static bool operator ==(DebugReportCallbackEXT left, DebugReportCallbackEXT right) => left._handle == right._handle;
        public static bool operator !=(DebugReportCallbackEXT left, DebugReportCallbackEXT right) => left._handle != right._handle;
        /// <summary>
        /// The handle-versus-number overload. No overload takes a different handle type, so
        /// comparing a callback with, for example, a DebugUtilsMessengerEXT fails to compile
        /// instead of comparing numbers.
        /// </summary>
        public static bool operator ==(DebugReportCallbackEXT left, ulong right) => left._handle == right;
        public static bool operator !=(DebugReportCallbackEXT left, ulong right) => left._handle != right;
        /// <summary>
        /// The typed IEquatable overload, which generic collections call without boxing. It agrees
        /// with == for every pair.
        /// </summary>
        public bool Equals(DebugReportCallbackEXT h) => _handle == h._handle;
        public override bool Equals(object? o) => o is DebugReportCallbackEXT h && Equals(h);
        /// <summary>
        /// Forwards to ulong's hash, so values that are equal under Equals always hash alike and
        /// the struct works as a dictionary key.
        /// </summary>
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"DebugReportCallbackEXT [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DebugUtilsMessengerEXT
    /// <summary>
    /// Represents a <see cref="VkDebugUtilsMessengerEXT"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DebugUtilsMessengerEXT : IVulkanNonDispatchableHandle, IEquatable<DebugUtilsMessengerEXT>
    {
        /// <summary>
        /// An unset field or array slot of this type holds 0 and reads as a null messenger without
        /// any constructor running.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public DebugUtilsMessengerEXT(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Returns 0, the value the Vulkan headers define as VK_NULL_HANDLE for non-dispatchable
        /// handles.
        /// </summary>
        public static DebugUtilsMessengerEXT Null => new DebugUtilsMessengerEXT(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Checks nothing, so any number becomes a messenger. Because the conversion is implicit, a
        /// ulong also binds to a DebugUtilsMessengerEXT parameter.
        /// </summary>
        public static implicit operator DebugUtilsMessengerEXT(ulong handle) => new DebugUtilsMessengerEXT(handle);
        public static bool operator ==(DebugUtilsMessengerEXT left, DebugUtilsMessengerEXT right) => left._handle == right._handle;
        /// <summary>
        /// Written directly on the raw values rather than as !(left == right). Both forms give the
        /// same result for every pair.
        /// </summary>
        public static bool operator !=(DebugUtilsMessengerEXT left, DebugUtilsMessengerEXT right) => left._handle != right._handle;
        public static bool operator ==(DebugUtilsMessengerEXT left, ulong right) => left._handle == right;
        public static bool operator !=(DebugUtilsMessengerEXT left, ulong right) => left._handle != right;
        public bool Equals(DebugUtilsMessengerEXT h) => _handle == h._handle;
        /// <summary>
        /// The type test requires an exact DebugUtilsMessengerEXT. A boxed ulong holding the same
        /// number compares unequal here, even though == against that ulong reports equal.
        /// </summary>
        public override bool Equals(object? o) => o is DebugUtilsMessengerEXT h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// A handle of 6699 shows in the debugger as "DebugUtilsMessengerEXT [0x1A2B]": upper-case
        /// hex with no leading zeros.
        /// </summary>
        private string DebuggerDisplay => $"DebugUtilsMessengerEXT [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DescriptorPool
    /// <summary>
    /// Represents a <see cref="VkDescriptorPool"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DescriptorPool : IVulkanNonDispatchableHandle, IEquatable<DescriptorPool>
    {
        /// <summary>
        /// The field is readonly, so a pool value cannot change after construction. Passing it
        /// around copies the number, and no copy can drift from another.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        /// <summary>
        /// Wraps the given number unchanged. Passing 0 yields a value equal to Null.
        /// </summary>
        public DescriptorPool(ulong existingHandle) => _handle = existingHandle;
        public static DescriptorPool Null => new DescriptorPool(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Because this conversion is implicit, a ulong argument binds to any DescriptorPool
        /// parameter without a cast. Getting the number back requires Handle.
        /// </summary>
        public static implicit operator DescriptorPool(ulong handle) => new DescriptorPool(handle);
        public static bool operator ==(DescriptorPool left, DescriptorPool right) => left._handle == right._handle;
        public static bool operator !=(DescriptorPool left, DescriptorPool right) => left._handle != right._handle;
        /// <summary>
        /// Lets callers write pool == 0UL against a bare number. This is the same test IsNull()
        /// performs.
        /// </summary>
        public static bool operator ==(DescriptorPool left, ulong right) => left._handle == right;
        public static bool operator !=(DescriptorPool left, ulong right) => left._handle != right;
        public bool Equals(DescriptorPool h) => _handle == h._handle;
        public override bool Equals(object? o) => o is DescriptorPool h && Equals(h);
        /// <summary>
        /// Hashes the raw number, which keeps it consistent with Equals: equal pools always give
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"DescriptorPool [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DescriptorSet
    /// <summary>
    /// Represents a <see cref="VkDescriptorSet"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DescriptorSet : IVulkanNonDispatchableHandle, IEquatable<DescriptorSet>
    {
        /// <summary>
        /// Holds only the raw 64-bit number. The struct adds no ownership or lifetime tracking, so
        /// every copy of a set carries the same value and none of them releases anything.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public DescriptorSet(ulong existingHandle) => _handle = existingHandle;
        public static DescriptorSet Null => new DescriptorSet(0);
        /// <summary>
        /// True only for 0. That covers Null, default(DescriptorSet) and a set built from 0.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        public static implicit operator DescriptorSet(ulong handle) => new DescriptorSet(handle);
        /// <summary>
        /// Compares numbers only. Two copies obtained along different paths are equal whenever they
        /// carry the same native value.
        /// </summary>
        public static bool operator ==(DescriptorSet left, DescriptorSet right) => left._handle == right._handle;
        public static bool operator !=(DescriptorSet left, DescriptorSet right) => left._handle != right._handle;
        public static bool operator ==(DescriptorSet left, ulong right) => left._handle == right;
        public static bool operator !=(DescriptorSet left, ulong right) => left._handle != right;
        public bool Equals(DescriptorSet h) => _handle == h._handle;
        /// <summary>
        /// Returns false for null and for any boxed value that is not a DescriptorSet. Otherwise it
        /// defers to the typed Equals.
        /// </summary>
        public override bool Equals(object? o) => o is DescriptorSet h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// For example, 4096 appears as "DescriptorSet [0x1000]" in the debugger.
        /// </summary>
        private string DebuggerDisplay => $"DescriptorSet [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DescriptorSetLayout
    /// <summary>
    /// Represents a <see cref="VkDescriptorSetLayout"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DescriptorSetLayout : IVulkanNonDispatchableHandle, IEquatable<DescriptorSetLayout>
    {
        /// <summary>
        /// The readonly field makes the layout value immutable. default(DescriptorSetLayout)
        /// carries 0 and therefore tests as null.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public DescriptorSetLayout(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// A fresh zero-valued instance on every read. Since instances cannot be mutated, this
        /// behaves like a constant.
        /// </summary>
        public static DescriptorSetLayout Null => new DescriptorSetLayout(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Converts a raw ulong without validation. A layout can therefore be created from any
        /// number, including one never returned by Vulkan.
        /// </summary>
        public static implicit operator DescriptorSetLayout(ulong handle) => new DescriptorSetLayout(handle);
        public static bool operator ==(DescriptorSetLayout left, DescriptorSetLayout right) => left._handle == right._handle;
        public static bool operator !=(DescriptorSetLayout left, DescriptorSetLayout right) => left._handle != right._handle;
        /// <summary>
        /// The number is compared on the right only. The reversed form 0UL == layout still compiles
        /// through the implicit conversion and the two-handle operator.
        /// </summary>
        public static bool operator ==(DescriptorSetLayout left, ulong right) => left._handle == right;
        public static bool operator !=(DescriptorSetLayout left, ulong right) => left._handle != right;
        public bool Equals(DescriptorSetLayout h) => _handle == h._handle;
        /// <summary>
        /// An unboxing type test: only a boxed DescriptorSetLayout with the same number returns
        /// true.
        /// </summary>
        public override bool Equals(object? o) => o is DescriptorSetLayout h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"DescriptorSetLayout [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region DescriptorUpdateTemplate
    /// <summary>
    /// Represents a <see cref="VkDescriptorUpdateTemplate"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct DescriptorUpdateTemplate : IVulkanNonDispatchableHandle, IEquatable<DescriptorUpdateTemplate>
    {
        /// <summary>
        /// A single ulong. Equality, hashing and the null checks below all read this field and
        /// nothing else.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public DescriptorUpdateTemplate(ulong existingHandle) => _handle = existingHandle;
        public static DescriptorUpdateTemplate Null => new DescriptorUpdateTemplate(0);
        /// <summary>
        /// Zero is the sole null value. Every other number, including the largest ulong, counts as
        /// a template.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Implicit, so a plain number can be assigned or passed where a template is expected. No
        /// explicit cast is needed or offered.
        /// </summary>
        public static implicit operator DescriptorUpdateTemplate(ulong handle) => new DescriptorUpdateTemplate(handle);
        public static bool operator ==(DescriptorUpdateTemplate left, DescriptorUpdateTemplate right) => left._handle == right._handle;
        public static bool operator !=(DescriptorUpdateTemplate left, DescriptorUpdateTemplate right) => left._handle != right._handle;
        /// <summary>
        /// Equal exactly when the stored number matches the given ulong. For example, a template
        /// built from 42 compared with 42UL gives true.
        /// </summary>
        public static bool operator ==(DescriptorUpdateTemplate left, ulong right) => left._handle == right;
        public static bool operator !=(DescriptorUpdateTemplate left, ulong right) => left._handle != right;
        public bool Equals(DescriptorUpdateTemplate h) => _handle == h._handle;
        public override bool Equals(object? o) => o is DescriptorUpdateTemplate h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Hex output without padding: 42 is shown as "DescriptorUpdateTemplate [0x2A]".
        /// </summary>
        private string DebuggerDisplay => $"DescriptorUpdateTemplate [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Event
    /// <summary>
    /// Represents a <see cref="VkEvent"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Event : IVulkanNonDispatchableHandle, IEquatable<Event>
    {
        /// <summary>
        /// Raw native value only. The readonly modifier ensures the number set by the constructor
        /// is the one every later check sees.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        /// <summary>
        /// Stores the argument as given. No range or liveness check is made.
        /// </summary>
        public Event(ulong existingHandle) => _handle = existingHandle;
        public static Event Null => new Event(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// The only conversion offered goes from ulong to Event. Code that needs the number for
        /// interop reads Handle.
        /// </summary>
        public static implicit operator Event(ulong handle) => new Event(handle);
        public static bool operator ==(Event left, Event right) => left._handle == right._handle;
        public static bool operator !=(Event left, Event right) => left._handle != right._handle;
        /// <summary>
        /// Comparison with a bare ulong. Testing against 0UL is equivalent to IsNull().
        /// </summary>
        public static bool operator ==(Event left, ulong right) => left._handle == right;
        public static bool operator !=(Event left, ulong right) => left._handle != right;
        public bool Equals(Event h) => _handle == h._handle;
        /// <summary>
        /// False for null, for a boxed ulong and for any other handle type, even one holding the
        /// same number.
        /// </summary>
        public override bool Equals(object? o) => o is Event h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// An event built from 16 displays as "Event [0x10]".
        /// </summary>
        private string DebuggerDisplay => $"Event [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Fence
    /// <summary>
    /// Represents a <see cref="VkFence"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Fence : IVulkanNonDispatchableHandle, IEquatable<Fence>
    {
        /// <summary>
        /// A fence value is eight bytes holding the native number. default(Fence) is 0, the same as
        /// Fence.Null.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public Fence(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Returns the zero fence on each read. It compares equal to any other fence built from 0.
        /// </summary>
        public static Fence Null => new Fence(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Accepts every ulong without checks. A number meant for another handle type converts just
        /// as readily, because the source is a plain ulong.
        /// </summary>
        public static implicit operator Fence(ulong handle) => new Fence(handle);
        public static bool operator ==(Fence left, Fence right) => left._handle == right._handle;
        public static bool operator !=(Fence left, Fence right) => left._handle != right._handle;
        /// <summary>
        /// Handle-versus-number comparison. The reversed order, with the ulong first, resolves
        /// through the implicit conversion to the two-fence operator and gives the same result.
        /// </summary>
        public static bool operator ==(Fence left, ulong right) => left._handle == right;
        public static bool operator !=(Fence left, ulong right) => left._handle != right;
        /// <summary>
        /// The IEquatable&lt;Fence&gt; overload, used by generic collections to avoid boxing. It
        /// matches == on every pair.
        /// </summary>
        public bool Equals(Fence h) => _handle == h._handle;
        public override bool Equals(object? o) => o is Fence h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Displays as "Fence [0x...]" in upper-case hex; for example, 3054 appears as "Fence
        /// [0xBEE]".
        /// </summary>
        private string DebuggerDisplay => $"Fence [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Framebuffer
    /// <summary>
    /// Represents a <see cref="VkFramebuffer"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Framebuffer : IVulkanNonDispatchableHandle, IEquatable<Framebuffer>
    {
        /// <summary>
        /// The only field. The struct's equality and hash depend on nothing else, so two
        /// framebuffers with the same number cannot be told apart.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public Framebuffer(ulong existingHandle) => _handle = existingHandle;
        public static Framebuffer Null => new Framebuffer(0);
        /// <summary>
        /// Only 0 counts as null. Any nonzero number passes, whether or not the framebuffer was
        /// destroyed.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Silent conversion from ulong. Assigning a raw value to a Framebuffer variable needs no
        /// cast.
        /// </summary>
        public static implicit operator Framebuffer(ulong handle) => new Framebuffer(handle);
        public static bool operator ==(Framebuffer left, Framebuffer right) => left._handle == right._handle;
        /// <summary>
        /// Written on the raw values directly. It is the exact opposite of the two-framebuffer ==
        /// for every pair.
        /// </summary>
        public static bool operator !=(Framebuffer left, Framebuffer right) => left._handle != right._handle;
        public static bool operator ==(Framebuffer left, ulong right) => left._handle == right;
        public static bool operator !=(Framebuffer left, ulong right) => left._handle != right;
        public bool Equals(Framebuffer h) => _handle == h._handle;
        /// <summary>
        /// Requires a boxed Framebuffer; anything else, including null, returns false.
        /// </summary>
        public override bool Equals(object? o) => o is Framebuffer h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"Framebuffer [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Image
    /// <summary>
    /// Represents a <see cref="VkImage"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Image : IVulkanNonDispatchableHandle, IEquatable<Image>
    {
        /// <summary>
        /// Stores the native image number. Because it is readonly, copies of an Image can never
        /// disagree about which image they name.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        /// <summary>
        /// Wraps any number unchanged, including 0, which yields a value equal to Image.Null.
        /// </summary>
        public Image(ulong existingHandle) => _handle = existingHandle;
        public static Image Null => new Image(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Implicit, so a ulong converts to Image wherever one is expected. The reverse direction
        /// is only through Handle.
        /// </summary>
        public static implicit operator Image(ulong handle) => new Image(handle);
        public static bool operator ==(Image left, Image right) => left._handle == right._handle;
        public static bool operator !=(Image left, Image right) => left._handle != right._handle;
        /// <summary>
        /// Against a bare number: image == 0UL is true exactly when IsNull() is.
        /// </summary>
        public static bool operator ==(Image left, ulong right) => left._handle == right;
        public static bool operator !=(Image left, ulong right) => left._handle != right;
        public bool Equals(Image h) => _handle == h._handle;
        /// <summary>
        /// Returns true only for a boxed Image carrying the same number.
        /// </summary>
        public override bool Equals(object? o) => o is Image h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"Image [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region ImageView
    /// <summary>
    /// Represents a <see cref="VkImageView"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct ImageView : IVulkanNonDispatchableHandle, IEquatable<ImageView>
    {
        /// <summary>
        /// A single ulong. default(ImageView) holds 0 and thus reads as a null view.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public ImageView(ulong existingHandle) => _handle = existingHandle;
        public static ImageView Null => new ImageView(0);
        /// <summary>
        /// True for 0 only, which covers Null, default values and views built from 0.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// No validation. A number that names an image rather than a view still converts, because
        /// only the ulong type is checked.
        /// </summary>
        public static implicit operator ImageView(ulong handle) => new ImageView(handle);
        public static bool operator ==(ImageView left, ImageView right) => left._handle == right._handle;
        public static bool operator !=(ImageView left, ImageView right) => left._handle != right._handle;
        /// <summary>
        /// Compares the stored number with a bare ulong. The reversed order compiles too, through
        /// the implicit conversion.
        /// </summary>
        public static bool operator ==(ImageView left, ulong right) => left._handle == right;
        public static bool operator !=(ImageView left, ulong right) => left._handle != right;
        public bool Equals(ImageView h) => _handle == h._handle;
        public override bool Equals(object? o) => o is ImageView h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Prints the number in upper-case hex without padding; for example, 511 shows as
        /// "ImageView [0x1FF]".
        /// </summary>
        private string DebuggerDisplay => $"ImageView [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Pipeline
    /// <summary>
    /// Represents a <see cref="VkPipeline"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Pipeline : IVulkanNonDispatchableHandle, IEquatable<Pipeline>
    {
        /// <summary>
        /// One readonly ulong. All members read it, and none can change it after construction.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public Pipeline(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// The zero pipeline, rebuilt on each access. Because values are immutable, repeated reads
        /// are interchangeable.
        /// </summary>
        public static Pipeline Null => new Pipeline(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Implicit conversion from a raw number, with no checks and no reverse conversion.
        /// </summary>
        public static implicit operator Pipeline(ulong handle) => new Pipeline(handle);
        public static bool operator ==(Pipeline left, Pipeline right) => left._handle == right._handle;
        public static bool operator !=(Pipeline left, Pipeline right) => left._handle != right._handle;
        /// <summary>
        /// Pipeline compared with a number. Testing 0UL here gives the same answer as IsNull().
        /// </summary>
        public static bool operator ==(Pipeline left, ulong right) => left._handle == right;
        public static bool operator !=(Pipeline left, ulong right) => left._handle != right;
        public bool Equals(Pipeline h) => _handle == h._handle;
        public override bool Equals(object? o) => o is Pipeline h && Equals(h);
        /// <summary>
        /// Uses ulong's hash of the stored number, so pipelines that are equal under Equals always
        /// produce the same hash.
        /// </summary>
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"Pipeline [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region PipelineCache
    /// <summary>
    /// Represents a <see cref="VkPipelineCache"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct PipelineCache : IVulkanNonDispatchableHandle, IEquatable<PipelineCache>
    {
        /// <summary>
        /// Raw native cache number. default(PipelineCache) is 0 and so counts as null.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public PipelineCache(ulong existingHandle) => _handle = existingHandle;
        public static PipelineCache Null => new PipelineCache(0);
        /// <summary>
        /// Null means exactly 0. Every other number counts as a cache, valid or not.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Accepts any ulong. Assigning a raw number to a PipelineCache variable needs no cast.
        /// </summary>
        public static implicit operator PipelineCache(ulong handle) => new PipelineCache(handle);
        public static bool operator ==(PipelineCache left, PipelineCache right) => left._handle == right._handle;
        public static bool operator !=(PipelineCache left, PipelineCache right) => left._handle != right._handle;
        /// <summary>
        /// Comparison against a bare ulong. A cache built from 7 equals 7UL and no other number.
        /// </summary>
        public static bool operator ==(PipelineCache left, ulong right) => left._handle == right;
        public static bool operator !=(PipelineCache left, ulong right) => left._handle != right;
        public bool Equals(PipelineCache h) => _handle == h._handle;
        public override bool Equals(object? o) => o is PipelineCache h && Equals(h);
        /// <summary>
        /// Delegates to ulong, so equal caches always share a hash code.
        /// </summary>
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"PipelineCache [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region PipelineLayout
    /// <summary>
    /// Represents a <see cref="VkPipelineLayout"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct PipelineLayout : IVulkanNonDispatchableHandle, IEquatable<PipelineLayout>
    {
        /// <summary>
        /// Holds the layout's native number and nothing else. The struct is eight bytes.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public PipelineLayout(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Returns a value holding 0, equal to default(PipelineLayout).
        /// </summary>
        public static PipelineLayout Null => new PipelineLayout(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// The conversion is implicit and unchecked. The number is kept exactly as given.
        /// </summary>
        public static implicit operator PipelineLayout(ulong handle) => new PipelineLayout(handle);
        public static bool operator ==(PipelineLayout left, PipelineLayout right) => left._handle == right._handle;
        public static bool operator !=(PipelineLayout left, PipelineLayout right) => left._handle != right._handle;
        /// <summary>
        /// Compares with the raw number. The reversed operand order also compiles through the
        /// implicit conversion.
        /// </summary>
        public static bool operator ==(PipelineLayout left, ulong right) => left._handle == right;
        public static bool operator !=(PipelineLayout left, ulong right) => left._handle != right;
        public bool Equals(PipelineLayout h) => _handle == h._handle;
        public override bool Equals(object? o) => o is PipelineLayout h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Upper-case hex with no leading zeros: 160 shows as "PipelineLayout [0xA0]".
        /// </summary>
        private string DebuggerDisplay => $"PipelineLayout [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region QueryPool
    /// <summary>
    /// Represents a <see cref="VkQueryPool"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct QueryPool : IVulkanNonDispatchableHandle, IEquatable<QueryPool>
    {
        /// <summary>
        /// A single readonly ulong. Copies of a QueryPool all carry the same number, and none can
        /// change it.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public QueryPool(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// The zero pool. It compares equal to a pool built from 0 and to default(QueryPool).
        /// </summary>
        public static QueryPool Null => new QueryPool(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Wraps any ulong without validation. There is no conversion back other than Handle.
        /// </summary>
        public static implicit operator QueryPool(ulong handle) => new QueryPool(handle);
        public static bool operator ==(QueryPool left, QueryPool right) => left._handle == right._handle;
        public static bool operator !=(QueryPool left, QueryPool right) => left._handle != right._handle;
        /// <summary>
        /// Number comparison. pool == 0UL is the same test as IsNull().
        /// </summary>
        public static bool operator ==(QueryPool left, ulong right) => left._handle == right;
        public static bool operator !=(QueryPool left, ulong right) => left._handle != right;
        public bool Equals(QueryPool h) => _handle == h._handle;
        /// <summary>
        /// Hashes the stored number, which stays consistent with the Equals and == defined above.
        /// </summary>
        public override bool Equals(object? o) => o is QueryPool h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"QueryPool [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region RenderPass
    /// <summary>
    /// Represents a <see cref="VkRenderPass"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct RenderPass : IVulkanNonDispatchableHandle, IEquatable<RenderPass>
    {
        /// <summary>
        /// Native render pass number. The readonly field means a RenderPass value cannot be changed
        /// once built.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public RenderPass(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// A new zero-valued instance each time, interchangeable with default(RenderPass).
        /// </summary>
        public static RenderPass Null => new RenderPass(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Silent conversion. Any ulong argument binds to a RenderPass parameter.
        /// </summary>
        public static implicit operator RenderPass(ulong handle) => new RenderPass(handle);
        public static bool operator ==(RenderPass left, RenderPass right) => left._handle == right._handle;
        public static bool operator !=(RenderPass left, RenderPass right) => left._handle != right._handle;
        /// <summary>
        /// Compares with a bare number. A pass built from 8 equals 8UL.
        /// </summary>
        public static bool operator ==(RenderPass left, ulong right) => left._handle == right;
        public static bool operator !=(RenderPass left, ulong right) => left._handle != right;
        public bool Equals(RenderPass h) => _handle == h._handle;
        public override bool Equals(object? o) => o is RenderPass h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// For example, 8 is displayed as "RenderPass [0x8]".
        /// </summary>
        private string DebuggerDisplay => $"RenderPass [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Sampler
    /// <summary>
    /// Represents a <see cref="VkSampler"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Sampler : IVulkanNonDispatchableHandle, IEquatable<Sampler>
    {
        /// <summary>
        /// Holds the sampler's raw number. Zero is the null value, and default(Sampler) carries it.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public Sampler(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Returns 0 wrapped as a Sampler.
        /// </summary>
        public static Sampler Null => new Sampler(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Implicit and unchecked. The wrapped number is exactly the ulong given.
        /// </summary>
        public static implicit operator Sampler(ulong handle) => new Sampler(handle);
        public static bool operator ==(Sampler left, Sampler right) => left._handle == right._handle;
        public static bool operator !=(Sampler left, Sampler right) => left._handle != right._handle;
        /// <summary>
        /// Handle-versus-number overload. Comparing with 0UL is equivalent to IsNull().
        /// </summary>
        public static bool operator ==(Sampler left, ulong right) => left._handle == right;
        public static bool operator !=(Sampler left, ulong right) => left._handle != right;
        public bool Equals(Sampler h) => _handle == h._handle;
        public override bool Equals(object? o) => o is Sampler h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Debugger text in upper-case hex: 43981 appears as "Sampler [0xABCD]".
        /// </summary>
        private string DebuggerDisplay => $"Sampler [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region Semaphore
    /// <summary>
    /// Represents a <see cref="VkSemaphore"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct Semaphore : IVulkanNonDispatchableHandle, IEquatable<Semaphore>
    {
        /// <summary>
        /// One readonly ulong. Equality and hashing depend only on it, so a semaphore's identity
        /// here is its number.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public Semaphore(ulong existingHandle) => _handle = existingHandle;
        public static Semaphore Null => new Semaphore(0);
        /// <summary>
        /// False only for 0. Any other number, live or destroyed, counts as not null.
        /// </summary>
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Converts a raw ulong without checks, so a number can be stored straight into a Semaphore
        /// variable.
        /// </summary>
        public static implicit operator Semaphore(ulong handle) => new Semaphore(handle);
        public static bool operator ==(Semaphore left, Semaphore right) => left._handle == right._handle;
        public static bool operator !=(Semaphore left, Semaphore right) => left._handle != right._handle;
        /// <summary>
        /// Compares the stored number with a bare ulong. The ulong-first order resolves through the
        /// implicit conversion.
        /// </summary>
        public static bool operator ==(Semaphore left, ulong right) => left._handle == right;
        public static bool operator !=(Semaphore left, ulong right) => left._handle != right;
        public bool Equals(Semaphore h) => _handle == h._handle;
        public override bool Equals(object? o) => o is Semaphore h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// For example, 12 is shown as "Semaphore [0xC]".
        /// </summary>
        private string DebuggerDisplay => $"Semaphore [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region ShaderModule
    /// <summary>
    /// Represents a <see cref="VkShaderModule"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct ShaderModule : IVulkanNonDispatchableHandle, IEquatable<ShaderModule>
    {
        /// <summary>
        /// Stores the module's raw number. default(ShaderModule) holds 0 and tests as null.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public ShaderModule(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// The zero module, equal to any module built from 0.
        /// </summary>
        public static ShaderModule Null => new ShaderModule(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Unchecked implicit conversion from ulong. The only way back to the number is Handle.
        /// </summary>
        public static implicit operator ShaderModule(ulong handle) => new ShaderModule(handle);
        public static bool operator ==(ShaderModule left, ShaderModule right) => left._handle == right._handle;
        public static bool operator !=(ShaderModule left, ShaderModule right) => left._handle != right._handle;
        /// <summary>
        /// Comparison with a bare ulong, equivalent to comparing Handle directly.
        /// </summary>
        public static bool operator ==(ShaderModule left, ulong right) => left._handle == right;
        public static bool operator !=(ShaderModule left, ulong right) => left._handle != right;
        public bool Equals(ShaderModule h) => _handle == h._handle;
        /// <summary>
        /// False for null, for boxed numbers and for other handle types. Only a boxed ShaderModule
        /// can match.
        /// </summary>
        public override bool Equals(object? o) => o is ShaderModule h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        private string DebuggerDisplay => $"ShaderModule [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region SurfaceKHR
    /// <summary>
    /// Represents a <see cref="VkSurfaceKHR"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct SurfaceKHR : IVulkanNonDispatchableHandle, IEquatable<SurfaceKHR>
    {
        /// <summary>
        /// The surface's native number, readonly after construction. default(SurfaceKHR) is the
        /// null surface.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public SurfaceKHR(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// Returns 0 as a surface, the Vulkan null value for non-dispatchable handles.
        /// </summary>
        public static SurfaceKHR Null => new SurfaceKHR(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Any ulong converts silently. Nothing checks that it names a surface.
        /// </summary>
        public static implicit operator SurfaceKHR(ulong handle) => new SurfaceKHR(handle);
        public static bool operator ==(SurfaceKHR left, SurfaceKHR right) => left._handle == right._handle;
        public static bool operator !=(SurfaceKHR left, SurfaceKHR right) => left._handle != right._handle;
        /// <summary>
        /// Compares with a number. surface == 0UL matches IsNull().
        /// </summary>
        public static bool operator ==(SurfaceKHR left, ulong right) => left._handle == right;
        public static bool operator !=(SurfaceKHR left, ulong right) => left._handle != right;
        public bool Equals(SurfaceKHR h) => _handle == h._handle;
        public override bool Equals(object? o) => o is SurfaceKHR h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// Upper-case hex without padding: 256 shows as "SurfaceKHR [0x100]".
        /// </summary>
        private string DebuggerDisplay => $"SurfaceKHR [0x{_handle.ToString("X")}]";
    }
    #endregion

    #region SwapchainKHR
    /// <summary>
    /// Represents a <see cref="VkSwapchainKHR"/> non-dispatchable handle.<br/>
    /// 
    /// The underlying type of this non-dispatchable handle is: ulong
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public struct SwapchainKHR : IVulkanNonDispatchableHandle, IEquatable<SwapchainKHR>
    {
        /// <summary>
        /// The swapchain's raw native number. Copies share it, and none can change it.
        /// </summary>
        private readonly ulong _handle;
        public ulong Handle => _handle;
        public SwapchainKHR(ulong existingHandle) => _handle = existingHandle;
        /// <summary>
        /// A zero swapchain, equal to default(SwapchainKHR) and to one built from 0.
        /// </summary>
        public static SwapchainKHR Null => new SwapchainKHR(0);
        public bool IsNull() => _handle == 0;
        public bool IsNotNull() => _handle != 0;
        /// <summary>
        /// Implicit conversion from any ulong, with no validation and no reverse conversion.
        /// </summary>
        public static implicit operator SwapchainKHR(ulong handle) => new SwapchainKHR(handle);
        public static bool operator ==(SwapchainKHR left, SwapchainKHR right) => left._handle == right._handle;
        public static bool operator !=(SwapchainKHR left, SwapchainKHR right) => left._handle != right._handle;
        /// <summary>
        /// Number comparison. The reversed operand order compiles through the implicit conversion
        /// above.
        /// </summary>
        public static bool operator ==(SwapchainKHR left, ulong right) => left._handle == right;
        public static bool operator !=(SwapchainKHR left, ulong right) => left._handle != right;
        public bool Equals(SwapchainKHR h) => _handle == h._handle;
        /// <summary>
        /// Returns true only for a boxed SwapchainKHR with the same number.
        /// </summary>
        public override bool Equals(object? o) => o is SwapchainKHR h && Equals(h);
        public override int GetHashCode() => _handle.GetHashCode();
        /// <summary>
        /// For example, 4095 displays as "SwapchainKHR [0xFFF]".
        /// </summary>
        private string DebuggerDisplay => $"SwapchainKHR [0x{_handle.ToString("X")}]";
    }
    #endregion

}
