using System;
using System.Diagnostics;

namespace Brinelor.Desktop.App.Services;

/// <summary>Why a preview frame is drawn: a plain render, or one that also uploads geometry.</summary>
[Flags]
internal enum FrameMarkerReasons
{
    None = 0,
    Render = 1,
    Upload = 2,
}

/// <summary>G-code GPU preview timing shared by all preview controls.</summary>
internal static class GCodePreviewGpuPerformance
{
    /// <summary>Id of the first render-only frame that was logged; 0 until one is.</summary>
    internal static ulong RenderOnlyFrameLogFrame;

    /// <summary>Microseconds since a Stopwatch timestamp.</summary>
    internal static long ElapsedMicroseconds(long startTimestamp) =>
        (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMicroseconds;
}
