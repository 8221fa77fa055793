/*
 * Immutable records that the control's software renderer uses as cache keys, frame results and
 * render requests; record value equality means two keys match only when every member matches.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brinelor.Desktop.Workspace;


namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
private sealed partial record SoftwareFrameKey
{
 internal SoftwareSmoothNormals Normals { get; init; }
 internal SoftwareEdgePassSettings Edges { get; init; }
 internal bool ReuseShading { get; init; }
 internal bool Refined { get; init; }
 /// <summary>How the refined pass relates to the foreground frame (timing tags only).</summary>
 internal SoftwarePreviewRefinementSignal Refinement { get; init; }
 /// <summary>Whether the frame was drawn with transparency forced on (listeners are told when it changes).</summary>
 internal bool ForcedTransparency { get; init; }
}

/// <summary>
/// Record equality compares the list members by reference, so keys built from distinct triangle or
/// color lists never match, even with equal contents.
/// </summary>
private sealed record SoftwareSurfaceKey(
 ModelWorkspaceSnapshot Snapshot,
 IReadOnlyList<WorkspacePreviewTriangle> Triangles,
 IReadOnlyList<string> Colors,
 long ErrorAppearanceVersion,
 double Heading,
 double Attitude,
 SoftwareSmoothNormals Normals);

private sealed record SoftwareSurfaceShading(uint[] VertexColors, uint[] Attributes);
/// <summary>
/// Milliseconds holds the total time; the prepare, raster and merge timings default to zero when a
/// caller does not supply them.
/// </summary>
private sealed record SoftwareFrame(SoftwareTriangleDepthBuffer Buffer, IReadOnlyList<TransparentProjectedTriangle> TransparentTriangles, double Milliseconds,
double PrepareMilliseconds = 0, double RasterMilliseconds = 0, double MergeMilliseconds = 0)
{
/// <summary>
/// Declared non-null but defaulted with null!, so each creator must set it in an object
/// initializer.
/// </summary>
internal SoftwareRasterBufferPool Pool { get; init; } = null!;
}
/// <summary>
/// The two sets also compare by reference under record equality.
/// </summary>
private sealed record SoftwareFrameRequest(SoftwareFrameKey Key, HashSet<Guid> Suppressed, HashSet<Guid> Selection);
}
