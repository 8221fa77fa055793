using System;
using System.Collections.Generic;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public class VulkanDescriptorSetFactory : GpuDeviceComponent
{
    public int NextAllocatedPoolCapacity { get; set; }

    static readonly string TypeName = typeof(VulkanDescriptorSetFactory).FullName!;

    int _currentRemaining;
    DescriptorPool _currentPool;

    readonly List<DescriptorPool> _existingPools = new();
    readonly List<DescriptorSet[]> _freeDescriptorSets = new();

    readonly DescriptorType _descriptorType;
    readonly DescriptorSetLayout _layout;
    int _descriptorSetCount;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="vulkanDevice">VulkanDevice</param>
    /// <param name="descriptorType">An <see cref="DescriptorType"/> specifying the type of resource descriptors that will be created from the pool.</param>
    /// <param name="descriptorSetLayout">DescriptorSetLayout to create descriptor sets.</param>
    /// <param name="poolCapacity">Initial number of descriptors in vulkan pool</param>
    /// <param name="name">Optional name used for debugging</param>
    VulkanDescriptorSetFactory(VulkanDevice vulkanDevice, DescriptorType descriptorType, DescriptorSetLayout descriptorSetLayout, int poolCapacity = 16, string? name = null)
        : base(vulkanDevice, name)
    {
        if (vulkanDevice == null) throw new ArgumentNullException(nameof(vulkanDevice));

        _descriptorType = descriptorType;
        _layout = descriptorSetLayout;

        NextAllocatedPoolCapacity = poolCapacity;

        _currentPool = vulkanDevice.CreateDescriptorPool(descriptorType, poolCapacity, allowFreeDescriptorSet: false, name: name);

        _currentRemaining = poolCapacity;
    }

    public static (VulkanDescriptorSetFactory, DisposeToken) Create(VulkanDevice vulkanDevice, DescriptorType descriptorType, DescriptorSetLayout descriptorSetLayout, int poolCapacity = 16, string? name = null)
    {
        var vulkanDescriptorSetFactory = new VulkanDescriptorSetFactory(vulkanDevice, descriptorType,  descriptorSetLayout,  poolCapacity, name);

        var disposeToken = new DisposeToken(disposeAction: vulkanDescriptorSetFactory.Dispose);

        return (vulkanDescriptorSetFactory, disposeToken);
    }

    void Dispose()
    {
        if (IsDisposed) // This instances of GpuDeviceComponent can be already disposed when GpuDevice is disposed
            return;
        
        GpuDevice!.ExecuteOnMainThreadAfterFrameRendered(() =>
        {
            if (!IsDisposed) // Check again, the instance can already be disposed here
                CheckAndDispose(true);
        });
    }



    // Allocate a descriptor set with a resource descriptor to point to the vulkan buffer
    public DescriptorSet[] CreateDescriptorSets(GpuBuffer[] vulkanBuffers)
    {
        if (vulkanBuffers == null || vulkanBuffers.Length == 0)
            throw new ArgumentNullException(nameof(vulkanBuffers));

        int count = vulkanBuffers.Length;

        DescriptorSet[]? descriptorSet = null;

        // Check if there is a free descriptor set with the same count so we save some memory
        if (_freeDescriptorSets.Count > 0)
        {
            lock (_freeDescriptorSets)
            {
                for (int i = _freeDescriptorSets.Count - 1; i >= 0; i--)
                {
                    var currentDescriptorSets = _freeDescriptorSets[i];

                    if (currentDescriptorSets.Length == count)
                    {
                        descriptorSet = currentDescriptorSets;
                        _freeDescriptorSets.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // There is no free descriptor set - allocate a new one
        if (descriptorSet == null)
        {
            var descriptorPool = GetDescriptorPool(count);

            try
            {
                descriptorSet = GpuDevice!.CreateDescriptorSets(_layout, descriptorPool, count, Name, _descriptorSetCount);
            }
            catch (VulkanException ex)
            {
                // This is most probably because the pool is empty

                Log.Warn?.Write(TypeName, Id, "CreateDescriptorSets failed - creating a new descriptor pool; DescriptorPool Handle: {0}; {1}", _currentPool.Handle, ex.Message);

                descriptorPool = GetDescriptorPool(count);
                descriptorSet  = GpuDevice!.CreateDescriptorSets(_layout, descriptorPool, count, Name, _descriptorSetCount);
            }
        }

        GpuDevice!.UpdateDescriptorSets(descriptorSet, vulkanBuffers, _descriptorType);

        _descriptorSetCount += count;

        return descriptorSet;
    }

    /// <summary>
    /// Free the descriptor set allocated with the CreateDescriptorSets method
    /// </summary>
    /// <param name="descriptorSets">DescriptorSet</param>
    public void FreeDescriptorSets(DescriptorSet[] descriptorSets)
    {
        if (descriptorSets != null)
        {
            lock (_freeDescriptorSets)
                _freeDescriptorSets.Add(descriptorSets);
        }
    }

    DescriptorPool GetDescriptorPool(int requiredCount)
    {
        if (_currentRemaining >= requiredCount)
        {
            _currentRemaining -= requiredCount;
            return _currentPool;
        }

        _existingPools.Add(_currentPool);

        _currentPool     = GpuDevice!.CreateDescriptorPool(_descriptorType, NextAllocatedPoolCapacity, allowFreeDescriptorSet: false);
        _currentRemaining = NextAllocatedPoolCapacity - requiredCount;

        return _currentPool;
    }


    protected override unsafe void Dispose(bool disposing)
    {
        if (GpuDevice == null || GpuDevice.IsDisposed) // This instances of GpuDeviceComponent can be already disposed when GpuDevice is disposed
            return;

        for (int i = 0; i < _existingPools.Count; i++)
            GpuDevice.Vk.DestroyDescriptorPool(GpuDevice.Device, _existingPools[i], null);

        _existingPools.Clear();

        if (_currentPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyDescriptorPool(GpuDevice.Device, _currentPool, null);
            _currentPool = DescriptorPool.Null;
        }

        lock (_freeDescriptorSets)
            _freeDescriptorSets.Clear();

        _currentRemaining = 0;
        _descriptorSetCount    = 0;
    }
}
