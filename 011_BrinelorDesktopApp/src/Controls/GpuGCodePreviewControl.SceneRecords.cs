/*
 * Nested record types describe the preview's scene pipeline. A request bundles the inputs for one
 * build, and the finished geometry comes back as previous and current toolpath sets. Each toolpath
 * set holds line data keyed by color, prepared meshes and build counters. Published history chunks
 * pair a scene root with its meshes, byte size and a mutable last-use stamp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Clipper2Lib;
using Brinelor.Desktop.Slicing;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Point = Avalonia.Point;
using Vector = Avalonia.Vector;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
    private sealed partial record SceneRequest
    {
        /// <summary>
        /// Each initializer copies the positional parameter of the same name into an init-only
        /// property, so a with-expression can replace any one of them.
        /// </summary>
        public HistoryGeometryKey HistoryKey { get; init; } = HistoryKey;

        public GCodePreviewDocument Document { get; init; } = Document;

        public IDisposable ReadLease { get; init; } = ReadLease;

        public ulong InputTimestamp { get; init; } = InputTimestamp;

        /// <summary>
        /// This has no initializer, so it is filled only by an object initializer or a
        /// with-expression.
        /// </summary>
        public IReadOnlyDictionary<GeometryChunkKey, ToolpathGeometry> PublishedChunks { get; init; }

        /// <summary>
        /// Yields six values and leaves out PublishedChunks, so positional deconstruction never
        /// exposes the chunk map and callers must read it by name.
        /// </summary>
        public void Deconstruct(
            out GCodePreviewLayerPlaybackRange[] Ranges,
            out SceneSettings Settings,
            out HistoryGeometryKey HistoryKey,
            out GCodePreviewDocument Document,
            out IDisposable ReadLease,
            out ulong InputTimestamp)
        {
            Ranges = this.Ranges;
            Settings = this.Settings;
            HistoryKey = this.HistoryKey;
            Document = this.Document;
            ReadLease = this.ReadLease;
            InputTimestamp = this.InputTimestamp;
        }
    }

    /// <summary>
    /// As a record struct it compares and hashes all four fields by value, so two keys match only
    /// when First, Last, Count and Current are all equal, which suits it as a dictionary key.
    /// </summary>
    private readonly record struct GeometryChunkKey(int First, int Last, int Count, bool Current);

    private sealed record PublishedHistoryChunk(GroupNode Root, List<StandardMesh> Meshes, long Bytes)
    {
        /// <summary>
        /// This is the only mutable member. Record equality includes it, so updating it changes how
        /// the record compares and hashes.
        /// </summary>
        public long LastUse { get; set; }
    }

    /// <summary>
    /// The arrays and geometry records inside compare by reference under record equality, not by
    /// content.
    /// </summary>
    private sealed record SceneGeometry(
        ToolpathGeometry[] Previous,
        ToolpathGeometry Current,
        double Minimum,
        double Maximum,
        double Milliseconds,
        bool HistoryReused);

    /// <summary>
    /// When Instances is left at its default of null, the mesh carries no per-instance data.
    /// </summary>
    private sealed record PreparedMesh(
        PositionNormalTextureVertex[] Vertices,
        int[] Indices,
        PreviewLineColor Color,
        WorldColorInstanceData[]? Instances = null);

    private sealed partial record ToolpathGeometry
    {
        public Dictionary<PreviewLineColor, Vector3[]> Lines { get; init; }
        public List<PreparedMesh> Meshes { get; init; }
        public int SkippedSegmentCount { get; init; }
        public int DimensionFallbackCount { get; init; }
        public int CappedFallbackCount { get; init; }
        public int ClippedOutLineCount { get; init; }
        public int PartiallyClippedLineCount { get; init; }
        public int RetractionMarkerCount { get; init; }
        public int SeamMarkerCount { get; init; }
        public int SolidBuiltCount { get; init; }
        public int SolidTriangleCount { get; init; }
        public int SolidSourceTriangleCount { get; init; }
        public int SolidSkippedCount { get; init; }
        public int InstancedCount { get; init; }

        /// <summary>
        /// The explicit constructor assigns every property in one step. Because the properties are
        /// init-only, later changes go through with-expressions that copy the record.
        /// </summary>
        public ToolpathGeometry(
            Dictionary<PreviewLineColor, Vector3[]> Lines,
            List<PreparedMesh> Meshes,
            int SkippedSegmentCount,
            int DimensionFallbackCount,
            int CappedFallbackCount,
            int ClippedOutLineCount,
            int PartiallyClippedLineCount,
            int RetractionMarkerCount,
            int SeamMarkerCount,
            int SolidBuiltCount,
            int SolidTriangleCount,
            int SolidSourceTriangleCount,
            int SolidSkippedCount,
            int InstancedCount)
        {
            this.Lines = Lines;
            this.Meshes = Meshes;
            this.SkippedSegmentCount = SkippedSegmentCount;
            this.DimensionFallbackCount = DimensionFallbackCount;
            this.CappedFallbackCount = CappedFallbackCount;
            this.ClippedOutLineCount = ClippedOutLineCount;
            this.PartiallyClippedLineCount = PartiallyClippedLineCount;
            this.RetractionMarkerCount = RetractionMarkerCount;
            this.SeamMarkerCount = SeamMarkerCount;
            this.SolidBuiltCount = SolidBuiltCount;
            this.SolidTriangleCount = SolidTriangleCount;
            this.SolidSourceTriangleCount = SolidSourceTriangleCount;
            this.SolidSkippedCount = SolidSkippedCount;
            this.InstancedCount = InstancedCount;
        }
    }
}
