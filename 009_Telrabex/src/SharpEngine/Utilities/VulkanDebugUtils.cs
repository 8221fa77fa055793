using System;
using System.Text;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public class VulkanDebugUtils
{
    private readonly Device _device;

    public static bool AddObjectTypeToName;

    private const int MaxObjectNameLength = 1024;

    private StringBuilder _stringBuilder;

    private string[] _objectTypesNames;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="vulkanDevice">VulkanDevice</param>
    public VulkanDebugUtils(VulkanDevice vulkanDevice)
    {
        if (vulkanDevice.IsDebugUtilsExtensionEnabled)
        {
            _device = vulkanDevice.Device;

            _stringBuilder = new StringBuilder();

            _objectTypesNames = Enum.GetNames(typeof(ObjectType));
        }
        else
        {
            _device = Device.Null;
        }
    }

    /// <summary>
    /// SetName is used to give a custom name to a VkObject. Custom names appear in validation messages,
    /// and can also be retrieved with vkGetDebugUtilsObjectNameEXT. This allows debuggers and validation
    /// layers to give better error messages and assist debugging.
    /// If "AddObjectTypeToName" is true, object type is added to the name before calling SetDebugUtilsObjectName - for example "SwapchainKHR:DestkopSwapchain"
    /// </summary>
    /// <param name="objectType">ObjectType</param>
    /// <param name="objectHandle">uint64 handle</param>
    /// <param name="name">Name</param>
    public void SetName(ObjectType objectType, ulong objectHandle, string name)
    {
        if (_device.IsNull() || objectHandle == 0 || string.IsNullOrEmpty(name))
            return;

        if (AddObjectTypeToName)
        {
            string? objectTypeName;
            if ((int)objectType < _objectTypesNames.Length)
                objectTypeName = _objectTypesNames[(int)objectType];
            else
                objectTypeName = objectType.ToString();

            _stringBuilder.Append(objectTypeName);
            _stringBuilder.Append(':');
            _stringBuilder.Append(name);

            name = _stringBuilder.ToString();

            _stringBuilder.Clear();
        }

        // Custom names cannot be any longer than 1024 chars
        if (name.Length > MaxObjectNameLength)
            name = name.Substring(0, MaxObjectNameLength);

        int maxNameByteCount = System.Text.Encoding.UTF8.GetByteCount(name) + 1;

        Span<byte> nameBytes = stackalloc byte[maxNameByteCount];

        System.Text.Encoding.UTF8.GetBytes(name.AsSpan(), nameBytes);

        nameBytes[maxNameByteCount - 1] = 0; // String is null terminated

        unsafe
        {
            fixed (byte* fixedNameBytes = nameBytes)
            {
                var nameInfo = new DebugUtilsObjectNameInfoEXT()
                {
                    SType        = StructureType.DebugUtilsObjectNameInfoExt,
                    ObjectHandle = objectHandle,
                    ObjectType   = objectType,
                    PObjectName  = fixedNameBytes
                };

                VulkanInstance.DebugUtilsExt.SetDebugUtilsObjectName(_device, &nameInfo)
                             .CheckResult();
            }
        }
    }

    /// <summary>
    /// SetTag is used to attach arbitrary data to a VkObject. This may be useful for passing large amounts of data to validation layers (or otherwise).
    /// For example, you might use this to attach a GPU timestamps for later consumption by your visualization
    /// </summary>
    /// <param name="objectType">ObjectType</param>
    /// <param name="objectHandle">uint64 handle</param>
    /// <param name="tagId">uint64</param>
    /// <param name="tagSize">size of data</param>
    /// <param name="tagPointer">pointer to data</param>
    public void SetTag(ObjectType objectType, ulong objectHandle, ulong tagId, uint tagSize, IntPtr tagPointer)
    {
        if (_device.IsNull() || objectHandle == 0)
            return;

        unsafe
        {
            var debugTag = new DebugUtilsObjectTagInfoEXT()
            {
                SType        = StructureType.DebugUtilsObjectTagInfoExt,
                ObjectHandle = objectHandle, ObjectType = objectType,
                TagSize      = new nuint(tagSize),
                PTag         = tagPointer.ToPointer(),
                TagName      = tagId
            };

            VulkanInstance.DebugUtilsExt.SetDebugUtilsObjectTag(_device, &debugTag)
                         .CheckResult();
        }
    }

    /// <summary>
    /// End the label (started by Begin...Label method)
    /// Must be called from inside a queue or command buffer
    /// </summary>
    public void EndLabel(CommandBuffer commandBuffer)
    {
        if (_device.IsNull() || commandBuffer.IsNull())
            return;

        VulkanInstance.DebugUtilsExt.CmdEndDebugUtilsLabel(commandBuffer);
    }

    /// <summary>
    /// End the label (started by Begin...Label method)
    /// Must be called from inside a queue or command buffer
    /// </summary>
    public void EndLabel(Queue queue)
    {
        if (_device.IsNull() || queue.IsNull())
            return;

        VulkanInstance.DebugUtilsExt.QueueEndDebugUtilsLabel(queue);
    }
}
