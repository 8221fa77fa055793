/*
 * Tests polygon triangulation with a hole, text meshes with a no-break space, memory freed from
 * many threads at once, and main-thread execution after a thrown action. The hole test sums the
 * areas of the triangles it gets back and compares the total with the outline minus the hole.
 */
using System.Numerics;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class TriangulatorAndDeviceTests
{
    [Fact]
    public void Hole_in_a_clockwise_polygon_is_bridged_to_an_edge_that_goes_down()
    {
        // Clockwise (y up) outline, area 150; its right edge goes down from (10, 10) to (20, 0) and passes x = 18 at y = 2
        var outline = new[] { new Vector2(0, 0), new Vector2(0, 10), new Vector2(10, 10), new Vector2(20, 0) };
        // Counter-clockwise hole, area 2, its rightmost point (15, 2)
        var hole = new[] { new Vector2(13, 1), new Vector2(15, 2), new Vector2(13, 3) };

        Triangulator.Triangulate(new[] { outline, hole }, out var positions, out var indices);

        float area = 0;
        // Each triangle's area is half the absolute cross product of two of its edges, so winding
        // order does not change the sum.
        for (int i = 0; i < indices.Count; i += 3)
        {
            var a = positions[indices[i]];
            var b = positions[indices[i + 1]];
            var c = positions[indices[i + 2]];
            area += MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
        }

        // Outline 4 points, hole 3 and bridge 2 give 9 points, hence 7 triangles and 21 indices.
        Assert.Equal((4 + 3 + 2 - 2) * 3, indices.Count); // one polygon joined by a bridge (two more points)
        // 150 for the outline minus 2 for the hole.
        Assert.Equal(148f, area, 3);
    }

    [Fact]
    public void Text_with_a_no_break_space_is_triangulated_like_text_with_a_space()
    {
        TrueTypeFontLoader.Instance.LoadFontFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "DejaVuSans"); // fonts-dejavu-core
        var fontFactory = new VectorFontFactory("DejaVuSans");

        var mesh = fontFactory.CreateTextMesh("a\u00A0b", Vector3.Zero, TextPositionTypes.Baseline, Vector3.UnitX, Vector3.UnitY, 10);
        var spaceMesh = fontFactory.CreateTextMesh("a b", Vector3.Zero, TextPositionTypes.Baseline, Vector3.UnitX, Vector3.UnitY, 10);
        var characterMeshes = fontFactory.CreateIndividualTextMeshes("a\u00A0b", Vector3.Zero, TextPositionTypes.Baseline, Vector3.UnitX, Vector3.UnitY, 10);

        // Equal index counts show the no-break space is meshed like the plain space.
        Assert.Equal(spaceMesh!.TriangleIndices!.Length, mesh!.TriangleIndices!.Length);
        // The per-character meshes must add up to the same count as the whole text.
        Assert.Equal(spaceMesh.TriangleIndices.Length, characterMeshes.Sum(m => m.characterMesh.TriangleIndices!.Length));
    }

    [Fact]
    public void Memory_freed_by_background_threads_at_once_is_not_freed_before_the_frame_is_rendered()
    {
        using var device = VulkanDevice.Create();
        var allocator = (VulkanMemoryAllocator)device.MemoryAllocator;
        var memoryTypeIndex = (uint)device.PhysicalDeviceDetails.FindMemoryTypeIndex(uint.MaxValue, MemoryPropertyFlags.HostVisible);
        const int threadsCount = 8, allocationsCount = 4000;
        var memories = Enumerable.Range(0, allocationsCount)
                                 .Select(_ => allocator.AllocateMemory(256, memoryTypeIndex, 0, MemoryPropertyFlags.HostVisible, isImage: false, isDedicatedAllocation: true))
                                 .ToArray();
        // Taken after all 4000 allocations; the freeing threads must leave this count unchanged.
        var allocationsCountBefore = allocator.TotalAllocationsCount;
        using var barrier = new Barrier(threadsCount);

        var threads = new Thread[threadsCount];
        for (int t = 0; t < threadsCount; t++)
        {
            // Each lambda needs its own copy; otherwise all of them share the loop variable t and
            // may read it after it has moved on.
            int threadIndex = t;
            threads[t] = new Thread(() =>
            {
                // All eight threads wait here, so their frees overlap.
                barrier.SignalAndWait();
                // Thread k frees k, k + 8, k + 16 and so on, so each of the 4000 allocations is
                // freed exactly once, by one thread.
                for (int i = threadIndex; i < allocationsCount; i += threadsCount)
                    allocator.FreeMemory(memories[i]);
            });
            threads[t].Start();
        }
        foreach (var thread in threads)
            thread.Join();

        // Memory freed off the main thread is only queued; no Vulkan memory is freed yet
        Assert.Equal(allocationsCountBefore, allocator.TotalAllocationsCount);
    }

    [Fact]
    public void Action_on_the_main_thread_runs_at_once_after_an_earlier_action_threw()
    {
        using var device = VulkanDevice.Create();
        // The exception thrown by the action reaches the caller of ExecuteOnMainThread.
        Assert.Throws<InvalidOperationException>(() => device.ExecuteOnMainThread(() => throw new InvalidOperationException()));

        bool isExecuted = false;
        device.ExecuteOnMainThread(() => isExecuted = true);

        // Checked right after the call, so the second action must have run before
        // ExecuteOnMainThread returned.
        Assert.True(isExecuted);
    }
}
