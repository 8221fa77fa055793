using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public class VulkanDynamicDescriptorSetFactory : GpuDeviceComponent
{
    static readonly string TypeName = typeof(VulkanDynamicDescriptorSetFactory).FullName!;

    readonly DescriptorType[] _descriptorTypes;
    readonly DescriptorSetLayout _layout;

    int _nextDescriptorPoolCapacity;
    readonly int _maxDescriptorPoolCapacity;

    PoolInfo _activeDescriptorPool;
    readonly List<PoolInfo> _existingDescriptorPools;

    VulkanDynamicDescriptorSetFactory(VulkanDevice vulkanDevice, DescriptorType[] descriptorTypes, DescriptorSetLayout descriptorSetLayout, int initialPoolCapacity = 16, int maxPoolCapacity = 512, string? name = null)
        : base(vulkanDevice, name ?? "DynamicDescriptorSetFactory")
    {
        if (vulkanDevice == null) throw new ArgumentNullException(nameof(vulkanDevice));

        GpuDevice!.CheckIsOnMainThread(); // VulkanDynamicDescriptorSetFactory should be used to create descriptor sets only on the main thread

        _descriptorTypes = descriptorTypes;
        _layout = descriptorSetLayout;

        _nextDescriptorPoolCapacity = initialPoolCapacity;

        if (maxPoolCapacity < initialPoolCapacity)
            maxPoolCapacity = initialPoolCapacity;

        _maxDescriptorPoolCapacity = maxPoolCapacity;

        _existingDescriptorPools = new List<PoolInfo>();

        _activeDescriptorPool = GetFreeDescriptorPoolOrCreateNew();
    }

    public static (VulkanDynamicDescriptorSetFactory, DisposeToken) Create(VulkanDevice vulkanDevice, DescriptorType[] descriptorTypes, DescriptorSetLayout descriptorSetLayout, int initialPoolCapacity = 16, int maxPoolCapacity = 512, string? name = null)
    {
        var vulkanDescriptorSetFactory = new VulkanDynamicDescriptorSetFactory(vulkanDevice, descriptorTypes, descriptorSetLayout, initialPoolCapacity, maxPoolCapacity, name);

        var disposeToken = new DisposeToken(disposeAction: vulkanDescriptorSetFactory.Dispose);

        return (vulkanDescriptorSetFactory, disposeToken);
    }


    void Dispose()
    {
        CheckAndDispose(true);
    }



    // Allocate a descriptor set with a resource descriptor to point to the vulkan buffer
    public (DescriptorSet[], int poolIndex) GetDescriptorSets(int setsCount, string? name = null)
    {
        GpuDevice!.CheckIsOnMainThread(); // VulkanDynamicDescriptorSetFactory should be used to create descriptor sets only on the main thread

        DescriptorSet[] descriptorSets;

        lock (this)
        {
            if (_activeDescriptorPool.AvailableCount < setsCount)
            {
                // When current pool has not enough free descriptors, we first try to find another descriptor pool that can hold this new request
                // Only when not found, we create a new descriptor pool
                int bestPoolIndex = -1;
                int maxAvailable = 0;

                for (int i = 0; i < _existingDescriptorPools.Count; i++)
                {
                    var checkPool = _existingDescriptorPools[i];

                    if (checkPool.AvailableCount > maxAvailable)
                    {
                        maxAvailable = checkPool.AvailableCount;
                        bestPoolIndex = i;
                    }
                }

                if (maxAvailable >= setsCount)
                {
                    _activeDescriptorPool = _existingDescriptorPools[bestPoolIndex];
                }
                else
                {
                    // No free descriptor sets - create a new descriptor pool
                    _activeDescriptorPool = GetFreeDescriptorPoolOrCreateNew();
                }
            }


            descriptorSets = GpuDevice!.CreateDescriptorSets(_layout, _activeDescriptorPool.Pool, setsCount, name, 0);

            _activeDescriptorPool.AllocatedCount += setsCount;
        }

        return (descriptorSets, _activeDescriptorPool.Index);
    }

    /// <summary>
    /// Free the descriptor set allocated with the GetDescriptorSet method
    /// </summary>
    /// <param name="descriptorSets">DescriptorSet</param>
    /// <param name="poolIndex">pool index that is returned from the GetDescriptorSets method</param>
    public void FreeDescriptorSets(DescriptorSet[] descriptorSets, int poolIndex)
    {
        if (descriptorSets == null)
            throw new ArgumentNullException(nameof(descriptorSets));

        if (IsDisposed)
            return; // Cannot execute FreeDescriptorSets when VulkanDynamicDescriptorSetFactory is disposed

        // We need to call vkFreeDescriptorSets only when it is safe.
        // When we directly call vkFreeDescriptorSets the SharpEngine is crashing randomly without any validations reported.
        GpuDevice!.ExecuteOnMainThreadAfterFrameRendered(() =>
        {
            if (!IsDisposed)
                FreeDescriptorSetsNow(descriptorSets, poolIndex);
        });
    }
    void FreeDescriptorSetsNow(DescriptorSet[] descriptorSets, int poolIndex)
    {
        unsafe
        {
            lock (this)
            {
                if (IsDisposed || IsDisposing)
                    return;

                if (poolIndex < 0 || poolIndex >= _existingDescriptorPools.Count)
                    throw new ArgumentOutOfRangeException(nameof(poolIndex));

                // We do not free all descriptor sets with one vkFreeDescriptorSets call 
                // because when descriptorSets also contains SharpEngine managed descriptor sets (and not only descriptor sets allocated by this factory)
                // the vkFreeDescriptorSets crashes because it tries to call free on memory that is not allocated by vkAllocateDescriptorSets
                // (for some reason this does not result that validations error it just fails).

                var existingDescriptorPool = _existingDescriptorPools[poolIndex];
                var descriptorPool = existingDescriptorPool.Pool;

                for (int i = 0; i < descriptorSets.Length; i++)
                {
                    var currentDescriptorSet = descriptorSets[i];

                    GpuDevice.Vk.FreeDescriptorSets(GpuDevice.Device, descriptorPool, descriptorSetCount: 1, &currentDescriptorSet);
                }

                existingDescriptorPool.AllocatedCount -= descriptorSets.Length;


                // Check if we need to set free descriptor sets to be active
                if (_activeDescriptorPool.AvailableCount < existingDescriptorPool.AvailableCount)
                {
                    _activeDescriptorPool = existingDescriptorPool;
                }
            }
        }
    }


    // Creates a new descriptor pool with the next pool capacity and adds it to the existing descriptor pools
    PoolInfo GetFreeDescriptorPoolOrCreateNew()
    {
        PoolInfo resultExistingPoolEx;

        lock (this)
        {
            int existingDescriptorPoolsCount = _existingDescriptorPools.Count;

            string poolName = Name + " - AllocatedCount: " + (existingDescriptorPoolsCount + 1).ToString();

            var newExistingPool = GpuDevice!.CreateDescriptorPool(_descriptorTypes, _nextDescriptorPoolCapacity, allowFreeDescriptorSet: true, poolName);
            
            resultExistingPoolEx = new PoolInfo(existingDescriptorPoolsCount, newExistingPool, _nextDescriptorPoolCapacity);

            _existingDescriptorPools.Add(resultExistingPoolEx);

            _nextDescriptorPoolCapacity = Math.Min(_maxDescriptorPoolCapacity, _nextDescriptorPoolCapacity * 2);
        }

        return resultExistingPoolEx;
    }

    public string GetReportString()
    {
        var sb = new StringBuilder();

        int totalAllocatedCount = _existingDescriptorPools.Sum(p => p.AllocatedCount);

        sb.AppendFormat("VulkanDynamicDescriptorSetFactory:\r\n");
        if (!string.IsNullOrEmpty(Name))
            sb.Append('\'').Append(Name).Append("':\r\n");

        sb.Append("  Total AllocatedCount: ").Append(totalAllocatedCount).Append(", Pools count: ").Append(_existingDescriptorPools.Count).AppendLine();

        for (int i = 0; i < _existingDescriptorPools.Count; i++)
        {
            sb.Append("  Pool ").Append(i).Append(": Allocated: ").Append(_existingDescriptorPools[i].AllocatedCount).Append(", Capacity: ").Append(_existingDescriptorPools[i].Capacity).AppendLine();
        }

        sb.AppendLine();

        return sb.ToString();
    }


    protected override void Dispose(bool disposing)
    {
        if (GpuDevice == null || GpuDevice.IsDisposed) // This instances of GpuDeviceComponent can be already disposed when GpuDevice is disposed
            return;
        
        lock (this)
        {
            if (_existingDescriptorPools != null)
            {
                for (int i = 0; i < _existingDescriptorPools.Count; i++)
                {
                    var currentPool = _existingDescriptorPools[i];
                   
                    GpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(currentPool.Pool.Handle, typeof(DescriptorPool));
                }

                _existingDescriptorPools.Clear();
            }
        }
    }

    class PoolInfo
    {
        public int Index;

        public DescriptorPool Pool;
        public int Capacity;

        public int AvailableCount => Capacity - AllocatedCount;

        public int AllocatedCount;

        public PoolInfo(int poolIndex, DescriptorPool descriptorPool, int capacity)
        {
            Index    = poolIndex;
            Pool     = descriptorPool;
            Capacity = capacity;
            
            AllocatedCount = 0;
        }
    }
}
