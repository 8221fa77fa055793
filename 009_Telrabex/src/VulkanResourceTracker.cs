/*
 * Collects resources registered through the Add methods (disposable objects with an optional
 * predicate, raw handles with their types, cleanup actions, dynamic memory block indices and
 * allocator allocations), each kept in its own list under a lock on the instance. ReleaseAll runs
 * DisposeTrackedObjects, and runs it a second time if anything is still tracked, because releasing
 * can register new entries. Each pass runs actions first, then disposables, then handles through
 * the device's ImmediateReleaser, then block indices, then allocator memory. A failure is logged
 * and the pass moves on to the next entry. Clear drops every entry without releasing it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

internal class VulkanResourceTracker
{
    private string name;

    protected readonly VulkanDevice Device;
    /// <summary>
    /// Each entry pairs an object with an optional predicate that decides at release time whether
    /// it is disposed; RemoveDisposable leaves (null, null) placeholders here until a release pass
    /// clears the list.
    /// </summary>
    protected readonly List<(IDisposable, Predicate<IDisposable>)> Disposables;
    protected readonly List<(ulong, Type)> Handles;
    protected readonly List<Action> Actions;
    protected readonly List<(IDynamicMemoryBlock, int)> MemoryBlocks;
    protected readonly List<(IVulkanMemoryAllocator, int, uint, string)> MemoryAllocations;

    /// <summary>
    /// Counts all five lists, including the null placeholders in Disposables, so an object removed
    /// with RemoveDisposable still counts until a pass runs; the sum is read without taking the
    /// lock.
    /// </summary>
    public int ResourceCount => Disposables.Count + Handles.Count + Actions.Count + MemoryBlocks.Count + MemoryAllocations.Count;

    public VulkanResourceTracker(VulkanDevice vulkanDevice, string name = null)
    {
        this.Device = vulkanDevice;
        this.name = name;

        Disposables = new List<(IDisposable, Predicate<IDisposable>)>();
        Handles = new List<(ulong, Type)>();
        Actions = new List<Action>();
        MemoryBlocks = new List<(IDynamicMemoryBlock, int)>();
        MemoryAllocations = new List<(IVulkanMemoryAllocator, int, uint, string)>();
    }


    public void AddHandle(ulong resourceHandle, Type resourceType)
    {
        // A zero handle is ignored, so it never reaches the releaser.
        if (resourceHandle == 0)
            return;

        lock (this)
        {
            Handles.Add((resourceHandle, resourceType));
        }
    }

    /// <summary>
    /// A null predicate means the object is always disposed; a predicate that returns false or
    /// throws skips the Dispose call, but the entry is still dropped after the pass.
    /// </summary>
    public void AddDisposable(IDisposable disposableObject, Predicate<IDisposable> disposePredicate)
    {
        if (disposableObject == null)
            return;

        lock (this)
        {
            Disposables.Add((disposableObject, disposePredicate));
        }
    }

    public void AddAction(Action action)
    {
        if (action == null)
            return;

        lock (this)
        {
            Actions.Add(action);
        }
    }

    public void AddMemoryBlock(IDynamicMemoryBlock dynamicMemoryBlock, int memoryIndex)
    {
        lock (this)
        {
            MemoryBlocks.Add((dynamicMemoryBlock, memoryIndex));
        }
    }

    public void AddMemoryAllocation(IVulkanMemoryAllocator memoryAllocator, int memoryBlockId, uint memoryOffset, string name)
    {
        lock (this)
        {
            MemoryAllocations.Add((memoryAllocator, memoryBlockId, memoryOffset, name));
        }
    }

    public void AddMemoryInfo(VulkanMemoryInfo memoryInfo)
    {
        // Entries without an allocator are ignored; otherwise this stores the same tuple that
        // AddMemoryAllocation would.
        if (memoryInfo.MemoryAllocator == null)
            return;

        lock (this)
        {
            MemoryAllocations.Add((memoryInfo.MemoryAllocator, memoryInfo.MemoryBlockId, memoryInfo.MemoryOffset, memoryInfo.Name));
        }
    }


    /// <summary>
    /// Matches by reference and replaces only the first match with a placeholder instead of
    /// removing it, so the positions of later entries and the indices printed by AppendReport stay
    /// stable; returns false for null or when nothing matched.
    /// </summary>
    public bool RemoveDisposable(IDisposable disposableObject)
    {
        if (disposableObject == null)
            return false;

        bool removed = false;

        lock (this)
        {
            var objects = Disposables;
            for (var i = 0; i < objects.Count; i++)
            {
                if (objects[i].Item1 == disposableObject)
                {
                    // this will be skipped when DisposeTrackedObjects will be called
                    objects[i] = (null, null);
                    removed = true;
                    break;
                }
            }
        }

        return removed;
    }

    public void ReleaseAll()
    {
        // Entries added during the second pass stay tracked. When the device is null or disposed,
        // both passes return early and the warning is logged twice.
        DisposeTrackedObjects();

        // disposing may add new objects to track, so dispose them too
        if (ResourceCount > 0)
            DisposeTrackedObjects();
    }

    private void DisposeTrackedObjects()
    {
        if (ResourceCount == 0)
            return;

        // Returning here leaves every entry in place, so a later call after Clear or with a live
        // device still sees them.
        if (Device == null || Device.IsDisposed)
        {
            Log.Warn?.Write(errorSource, $"Cannot dispose {ResourceCount} tracked objects because parent VulkanDevice dispose");
            return;
        }

        lock (this)
        {
            // First Dispose object that needs a list to be disposed.
            // If those objects are added to tracked lists when they are disposed, the they will also
            // be disposed in this method when the parent list is disposed.

            // Dispose objects:
            var ta = Actions;
            // The count is captured first, so actions registered while these run are not executed
            // in this pass. For example, with 3 actions where one adds a fourth, Count becomes 4,
            // RemoveRange(0, 3) keeps the new one, and ResourceCount above zero makes ReleaseAll
            // run a second pass. The lock is reentrant, so Add calls made on the same thread
            // during disposal do not block.
            var count = ta.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        ta[i]();
                    }
                    catch (Exception ex)
                    {
                        Log.Error?.Write(errorSource, $"Error disposing tracked action", ex);
                    }
                }
                if (ta.Count == count)
                    ta.Clear();
                else
                    ta.RemoveRange(0, count); // new added objects to tracked
            }


            var to = Disposables;
            count = to.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var objectToDispose = to[i].Item1;
                    // Placeholders left by RemoveDisposable are skipped here and removed along
                    // with the rest.
                    if (objectToDispose == null)
                        continue;

                    // Components that already report being disposed are not disposed a second
                    // time.
                    if (objectToDispose is IComponentBase componentBase && componentBase.IsDisposed)
                        continue;

                    if (to[i].Item2 != null)
                    {
                        bool ok;
                        try
                        {
                            ok = to[i].Item2(objectToDispose);
                        }
                        catch (Exception ex)
                        {
                            ok = false;
                            Log.Error?.Write(errorSource, $"Error calling delegate in DisposeTrackedObjects - disposing resource {objectToDispose.ToString()}", ex);
                        }

                        // A false or failed predicate leaves the object undisposed, but it is
                        // still removed from tracking below.
                        if (!ok)
                            continue;
                    }

                    try
                    {
                        objectToDispose.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Error?.Write(errorSource, $"Error disposing tracked object {objectToDispose.ToString()}", ex);
                    }
                }

                if (to.Count == count)
                    to.Clear();
                else
                    to.RemoveRange(0, count); // new added objects to tracked
            }

            var th = Handles;
            count = th.Count;
            if (count > 0)
            {
                // Each handle is passed with its recorded type to the device's immediate releaser.
                // A failed release is logged and its entry is cleared all the same.
                var releaser = Device.ImmediateReleaser;

                for (var i = 0; i < count; i++)
                {
                    try
                    {
                        releaser.ReleaseHandle(th[i].Item1, th[i].Item2);
                    }
                    catch (Exception ex)
                    {
                        Log.Error?.Write(errorSource, $"Error handle type {th[i].Item2.Name} with handle 0x{th[i].Item1:X} in DisposeTrackedObjects", ex);
                    }
                }

                th.Clear();
            }

            var tdb = MemoryBlocks;
            count = tdb.Count;
            if (count > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    try
                    {
                        // Each block gets back the index recorded for it. The whole list is
                        // cleared after the loop, whatever the outcome of each call.
                        tdb[i].Item1.FreeIndex(tdb[i].Item2);
                    }
                    catch (Exception ex)
                    {
                        Log.Error?.Write(errorSource, $"Error freeing dynamic memory (index {i}) in DisposeTrackedObjects", ex);
                    }
                }

                tdb.Clear();
            }

            var tmam = MemoryAllocations;
            count = tmam.Count;
            if (count > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    try
                    {
                        // Frees each allocation by block id, offset and name on the allocator it
                        // came from.
                        tmam[i].Item1.FreeMemory(tmam[i].Item2, tmam[i].Item3, tmam[i].Item4);
                    }
                    catch (Exception ex)
                    {
                        Log.Error?.Write(errorSource, $"Error freeing memory allocator memory (index {i}) in DisposeTrackedObjects", ex);
                    }
                }

                tmam.Clear();
            }
        }
    }

    /// <summary>
    /// Forgets every entry without releasing anything and without taking the lock, so the resources
    /// are no longer freed by this tracker.
    /// </summary>
    public virtual void Clear()
    {
        Disposables.Clear();
        Handles.Clear();
        Actions.Clear();
        MemoryBlocks.Clear();
        MemoryAllocations.Clear();
    }

    protected internal virtual string GetContextName()
    {
        // Without a name an empty string is returned, never null; subclasses may override this.
        if (name != null)
            return name;

        return "";
    }

    /// <summary>
    /// Lists handles, objects and dynamic buffers only; actions and allocator allocations are not
    /// reported. A blank line separates sections only when an earlier section printed something.
    /// </summary>
    internal void AppendReport(StringBuilder stringBuilder, string indent)
    {
        if (Handles.Count > 0)
        {
            stringBuilder.Append(indent).Append($"Handles ({Handles.Count}):").AppendLine();
            for (var index = 0; index < Handles.Count; index++)
            {
                stringBuilder.Append(indent)
                    .AppendFormat("[{0}] 0x{1:X}", Handles[index].Item2.Name, Handles[index].Item1)
                    .AppendLine();
            }
        }

        if (Disposables.Count > 0)
        {
            if (Handles.Count > 0)
                stringBuilder.AppendLine();

            // The header count includes placeholders while their rows are skipped, so printed
            // indices can have gaps.
            stringBuilder.Append(indent).Append($"Objects ({Disposables.Count}):").AppendLine();
            for (var index = 0; index < Disposables.Count; index++)
            {
                var trackedObject = Disposables[index];
                if (trackedObject.Item1 == null)
                    continue;

                stringBuilder.Append(indent).Append("[").Append(index.ToString().PadLeft(3)).Append("] ").Append(trackedObject.Item1);
                if (trackedObject.Item2 != null)
                {
                    // The dispose predicate is actually invoked while the report is built, and its
                    // result is printed after the "skip dispose" label.
                    var disposePredicateResult = trackedObject.Item2(trackedObject.Item1);
                    stringBuilder.Append($" !!! skip dispose: {disposePredicateResult}");
                }
                stringBuilder.AppendLine();
            }
        }

        if (MemoryBlocks.Count > 0)
        {
            if (Disposables.Count > 0 || Handles.Count > 0)
                stringBuilder.AppendLine();

            stringBuilder.Append(indent).Append($"Dynamic Buffers ({MemoryBlocks.Count}):").AppendLine();
            for (var index = 0; index < MemoryBlocks.Count; index++)
            {
                var trackedBuffer = MemoryBlocks[index];

                stringBuilder.Append(indent).Append("  ").Append("Buffer index: ").Append(trackedBuffer.Item2);
                if (!String.IsNullOrEmpty(trackedBuffer.Item1.Name))
                    stringBuilder.Append($"    (name: {trackedBuffer.Item1.Name})");
                stringBuilder.AppendLine();
            }
        }
    }

    private static readonly string errorSource = typeof(VulkanResourceTracker).FullName;
}
