/*
 * Builds the vertex input state that a graphics pipeline needs from caller-supplied binding and
 * attribute descriptions. The constructor copies both arrays into unmanaged blocks taken from the
 * device memory tracker. It then builds a PipelineVertexInputStateCreateInfo that points at those
 * blocks and writes it into a third block. Create is the only way to get an instance, and it
 * returns a DisposeToken whose action frees all three blocks. Pipeline code reads
 * PipelineVertexInputStateCreateInfoPtr, and the struct behind it stays usable only while the
 * instance is not disposed, because it points into the other two blocks.
 */
using System;
using Telrabex.Vulkan;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

// Description of the created vertex buffer
// This will also need to be specified depending on the material that is used so a compatible pipeline can be created
public class VertexBufferDescription : GpuDeviceComponent
{
    /// <summary>
    /// Unmanaged copies owned by this instance; each is set back to IntPtr.Zero once freed, so
    /// disposal frees each block only once.
    /// </summary>
    IntPtr _vertexInputBindingDescriptionPtr;
    IntPtr _vertexInputAttributeDescriptionPtr;
    IntPtr _pipelineVertexInputStateCreateInfoPtr;

    /// <summary>
    /// The caller's arrays are stored as given, not copied, so later edits to them show through
    /// these properties but never reach the unmanaged copies.
    /// </summary>
    readonly VertexInputBindingDescription[] _vertexInputBindingDescription;
    readonly VertexInputAttributeDescription[] _vertexInputAttributeDescription;

    public VertexInputBindingDescription[] VertexInputBindingDescription { get { return _vertexInputBindingDescription; } }
    public VertexInputAttributeDescription[] VertexInputAttributeDescription { get { return _vertexInputAttributeDescription; } }
    /// <summary>
    /// Unlike the two array properties, this pointer is guarded by CheckIfDisposed because the
    /// memory behind it is freed on disposal.
    /// </summary>
    public IntPtr PipelineVertexInputStateCreateInfoPtr { get { CheckIfDisposed(); return _pipelineVertexInputStateCreateInfoPtr; } }

    unsafe VertexBufferDescription(VulkanDevice vulkanDevice, VertexInputBindingDescription[] vertexInputBindingDescription, VertexInputAttributeDescription[] vertexInputAttributeDescription, string name)
        : base(vulkanDevice, name)
    {
        // Null or empty arrays are rejected up front, so the create-info counts below are always
        // at least 1.
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (vertexInputBindingDescription == null) throw new ArgumentNullException(nameof(vertexInputBindingDescription));
        if (vertexInputBindingDescription.Length == 0) throw new ArgumentException(nameof(vertexInputBindingDescription));
        if (vertexInputAttributeDescription == null) throw new ArgumentNullException(nameof(vertexInputAttributeDescription));
        if (vertexInputAttributeDescription.Length == 0) throw new ArgumentException(nameof(vertexInputAttributeDescription));

        _vertexInputBindingDescription = vertexInputBindingDescription;
        _vertexInputAttributeDescription = vertexInputAttributeDescription;

        // bindings
        _vertexInputBindingDescriptionPtr = vulkanDevice.memoryTracker.AllocBlock<VertexInputBindingDescription>(vertexInputBindingDescription.Length, zeroMemory: true, name: name + " VertexInputBindingDescriptions");

        // The Span views the tracker block as a typed array, so the loop writes straight into
        // unmanaged memory with bounds checks.
        var bindingsPtr = new Span<VertexInputBindingDescription>(_vertexInputBindingDescriptionPtr.ToPointer(), vertexInputBindingDescription.Length);

        for (int i = 0; i < vertexInputBindingDescription.Length; i++)
        {
            bindingsPtr[i].Binding   = vertexInputBindingDescription[i].Binding;
            bindingsPtr[i].Stride    = vertexInputBindingDescription[i].Stride;
            bindingsPtr[i].InputRate = vertexInputBindingDescription[i].InputRate;
        }

        // attributes
        _vertexInputAttributeDescriptionPtr = vulkanDevice.memoryTracker.AllocBlock<VertexInputAttributeDescription>(vertexInputAttributeDescription.Length, zeroMemory: true, name: name + " VertexInputAttributeDescriptions");

        var attributesPtr = new Span<VertexInputAttributeDescription>(_vertexInputAttributeDescriptionPtr.ToPointer(), vertexInputAttributeDescription.Length);

        for (int i = 0; i < vertexInputAttributeDescription.Length; i++)
        {
            attributesPtr[i].Location = vertexInputAttributeDescription[i].Location;
            attributesPtr[i].Binding  = vertexInputAttributeDescription[i].Binding;
            attributesPtr[i].Offset   = vertexInputAttributeDescription[i].Offset;
            attributesPtr[i].Format   = vertexInputAttributeDescription[i].Format;
        }

        // The counts come from the span lengths, which equal the input lengths; for example, 1
        // binding and 3 attributes give counts of 1 and 3.
        var pipelineVertexInputStateCreateInfo = new PipelineVertexInputStateCreateInfo()
        {
            SType                           = StructureType.PipelineVertexInputStateCreateInfo,
            VertexBindingDescriptionCount   = (uint)bindingsPtr.Length,
            PVertexBindingDescriptions      = (VertexInputBindingDescription*)_vertexInputBindingDescriptionPtr,
            VertexAttributeDescriptionCount = (uint)attributesPtr.Length,
            PVertexAttributeDescriptions    = (VertexInputAttributeDescription*)_vertexInputAttributeDescriptionPtr,
            Flags                           = 0,
            PNext                           = null,
        };
        
        _pipelineVertexInputStateCreateInfoPtr = vulkanDevice.memoryTracker.AllocBlock<PipelineVertexInputStateCreateInfo>(1, zeroMemory: true, name: null);
		// fDeleteOld is false because the block was just allocated and zeroed, so it holds no
		// earlier structure whose contents need releasing.
		System.Runtime.InteropServices.Marshal.StructureToPtr(pipelineVertexInputStateCreateInfo, _pipelineVertexInputStateCreateInfoPtr, fDeleteOld: false);
    }

    public static (VertexBufferDescription, DisposeToken) Create(VulkanDevice vulkanDevice, VertexInputBindingDescription[] vertexInputBindingDescription, VertexInputAttributeDescription[] vertexInputAttributeDescription, string name = nameof(VertexBufferDescription))
    {
        var vertexBufferDescription = new VertexBufferDescription(vulkanDevice, vertexInputBindingDescription, vertexInputAttributeDescription, name);

        // The token captures the private Dispose, so disposal is reached through the token.
        var disposeToken = new DisposeToken(vertexBufferDescription.Dispose);

        return (vertexBufferDescription, disposeToken);
    }

    void Dispose()
    {
        CheckAndDispose(true);
    }

    public override string ToString() => $"VertexBufferDescription: {Name}";

    protected override void Dispose(bool disposing)
	{
		// The create-info block is freed first because it points into the attribute and binding
		// blocks freed after it.
		if (PipelineVertexInputStateCreateInfoPtr != IntPtr.Zero)
		{
			GpuDevice.memoryTracker.Free(PipelineVertexInputStateCreateInfoPtr);
			_pipelineVertexInputStateCreateInfoPtr = IntPtr.Zero;
		}

		if (_vertexInputAttributeDescriptionPtr != IntPtr.Zero)
		{
			GpuDevice.memoryTracker.Free(_vertexInputAttributeDescriptionPtr);
			_vertexInputAttributeDescriptionPtr = IntPtr.Zero;
		}

		if (_vertexInputBindingDescriptionPtr != IntPtr.Zero)
		{
			GpuDevice.memoryTracker.Free(_vertexInputBindingDescriptionPtr);
			_vertexInputBindingDescriptionPtr = IntPtr.Zero;
		}
	}
}
