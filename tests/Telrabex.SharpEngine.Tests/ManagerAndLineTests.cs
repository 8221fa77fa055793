/*
 * Covers the effects manager, the missing-file resolver, the thread safety of the sampler factory,
 * line selection data in view space and edge-line creation for transformed models. The sampler
 * test runs four threads that meet at a barrier before every request, so all threads ask for each
 * sampler type and mip count at once. It then checks that they all received the same instance. The
 * line tests use an identity view matrix with a 1 by 1 viewport, so expected values can be worked
 * out by hand from the input coordinates.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class ManagerAndLineTests
{
    [Fact]
    public void Effects_no_longer_lists_an_effect_after_it_is_removed()
    {
        using var scene = new Scene("scene");
        // CreateNew returns the effect together with a dispose token. The token is disposed only
        // after the assertion, so the removal alone must take the effect off the list.
        var (effect, disposeToken) = scene.EffectsManager.CreateNew<SolidColorEffect>("solid");
        Assert.Contains(effect, scene.EffectsManager.Effects);

        scene.EffectsManager.RemoveRegisteredEffect(effect);

        Assert.DoesNotContain(effect, scene.EffectsManager.Effects);
        disposeToken.Dispose();
    }

    [Fact]
    public void File_resolver_finds_a_file_named_in_a_backslash_path_in_the_base_directory()
    {
        // A random name keeps the test file from colliding with any other file in the base
        // directory.
        var fileName = "h3_" + Guid.NewGuid().ToString("N") + ".txt";
        var baseDirectoryFile = Path.Combine(AppContext.BaseDirectory, fileName);
        File.WriteAllText(baseDirectoryFile, "");
        try
        {
            // The directory part names no real directory and uses a backslash. The resolver must
            // therefore fall back to the file name in the base directory, and on success it
            // rewrites the ref path to the found file.
            var filePath = "missing\\" + fileName;

            Assert.True(FileUtils.CommonFileNotFoundResolver(ref filePath));
            Assert.Equal(baseDirectoryFile, filePath);
        }
        finally
        {
            File.Delete(baseDirectoryFile);
        }
    }

    [Fact]
    public void Threads_asking_at_once_for_the_same_new_sampler_all_get_one_sampler()
    {
        using var device = VulkanDevice.Create();
        // Four sampler types times 15 mip counts give 60 requests per thread. Index i maps to type
        // i / 15 and mip count i % 15 + 1, so i = 16 asks for Clamp with 2 mips.
        var samplerTypes = new[] { CommonSamplerTypes.Wrap, CommonSamplerTypes.Clamp, CommonSamplerTypes.ClampNoInterpolation, CommonSamplerTypes.TransparentBorder };
        const int threadsCount = 4, mipsCount = 15;
        var samplers = new GpuSampler?[threadsCount, samplerTypes.Length * mipsCount];
        Exception? error = null;
        using var barrier = new Barrier(threadsCount);

        var threads = new Thread[threadsCount];
        for (int t = 0; t < threadsCount; t++)
        {
            int threadIndex = t;
            threads[t] = new Thread(() =>
            {
                for (int i = 0; i < samplerTypes.Length * mipsCount; i++)
                {
                    // Every thread waits here before each request, so all four reach the factory
                    // together while that sampler does not yet exist.
                    barrier.SignalAndWait();
                    // A failure is stored in the shared field instead of escaping the worker
                    // thread, so it can be asserted on the test thread after the joins.
                    try { samplers[threadIndex, i] = device.SamplerFactory.GetSampler(samplerTypes[i / mipsCount], i % mipsCount + 1); }
                    catch (Exception ex) { error = ex; }
                }
            });
            threads[t].Start();
        }
        foreach (var thread in threads)
            thread.Join();

        Assert.Null(error);
        // Thread 0's sampler for each request is the reference object, and every other thread's
        // result must be that same object.
        for (int i = 0; i < samplerTypes.Length * mipsCount; i++)
            for (int t = 1; t < threadsCount; t++)
                Assert.Same(samplers[0, i], samplers[t, i]);
    }

    [Fact]
    public void Line_strip_segment_starting_behind_the_camera_after_a_clipped_segment_is_clipped_at_the_near_plane()
    {
        // With an identity matrix the view position is (X, Y) and points with Z < 0 are behind the camera
        var lineSelectorData = new LineSelectorData(new[] { new Vector3(0, 0, 1), new Vector3(2, 0, -1), new Vector3(4, 0, 1) }, isLineStrip: true);

        // From (2,0,-1) to (4,0,1) the second segment crosses Z = 0 halfway, at X = 3. In a strip
        // its start is stored at view position index 2, after the first segment's pair.
        lineSelectorData.CalculateViewPositions(Matrix4x4.Identity, 1, 1);

        // The second segment starts where it crosses Z = 0, at X = 3
        Assert.Equal(3, lineSelectorData.ViewPositions![2].X, 0.01f);
    }

    [Fact]
    public void Closest_distance_to_a_line_list_with_an_odd_positions_count_ignores_the_last_position()
    {
        // With isLineStrip false the positions pair up into segments. That makes (0,0)-(10,0) the
        // only segment and drops the unpaired (5,5), and point (5,2) lies 2 above that segment.
        var lineSelectorData = new LineSelectorData(new[] { new Vector3(0, 0, 1), new Vector3(10, 0, 1), new Vector3(5, 5, 1) }, isLineStrip: false);
        lineSelectorData.CalculateViewPositions(Matrix4x4.Identity, 1, 1);

        Assert.Equal(2, lineSelectorData.GetClosestDistance(new Vector2(5, 2), 0), 0.001f);
    }

    [Fact]
    public void Edge_lines_of_a_translated_model_are_translated_once()
    {
        // The unit box around the origin is moved by 10 along X. Applying that move both to the
        // line positions and to the line node would put the center at X = 20.
        var modelNode = new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(1, 1, 1))) { Transform = new TranslateTransform(10, 0, 0) };
        var linesRootNode = new GroupNode();

        LineUtils.CreateEdgeLinesForEachSceneNode(modelNode, 25, new LineMaterial(Colors.Black, 1), linesRootNode);

        var lineNode = (MultiLineNode)linesRootNode[0];
        var center = BoundingBox.FromPoints(lineNode.GetPositions()).GetCenterPosition();
        // The line node's transform is applied to the center of its own positions, and together
        // they must give the model's X of 10.
        Assert.Equal(10, Vector3.Transform(center, lineNode.Transform!.Value).X, 0.001f);
    }

    [Fact]
    public void Creating_edge_lines_with_a_translated_parent_leaves_the_model_transform_unchanged()
    {
        // The model's own StandardTransform moves it 10 along X under a parent shifted by 5, so a
        // combined transform written back would read 15.
        var modelNode = new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(1, 1, 1))) { Transform = new StandardTransform(translateX: 10) };
        var groupNode = new GroupNode { Transform = new TranslateTransform(5, 0, 0) };
        groupNode.Add(modelNode);

        LineUtils.CreateEdgeLinesForEachSceneNode(groupNode, 25, new LineMaterial(Colors.Black, 1), new GroupNode());
        Assert.Equal(10, ((StandardTransform)modelNode.Transform!).TranslateX);

        // The factory is also called directly with the parent transform, and it too must leave the
        // model's TranslateX at 10.
        new EdgeLinesFactory().CreateEdgeLines(modelNode, 25, groupNode.Transform);
        Assert.Equal(10, ((StandardTransform)modelNode.Transform!).TranslateX);
    }
}
