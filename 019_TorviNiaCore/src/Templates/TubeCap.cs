/*
 * Immutable records hold path sampling results (a sample count, hits, maybes, unknown names, a
 * progress series, breaks and samples) and a three-axis bounding envelope; they only carry data,
 * with no shared state or call order.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record TubeCapPathPose(
    double Progress, double Q, string Phase,
    IReadOnlyList<string> Readings, double Offset);

public sealed record TubeCapPathHit(
    string Key, double Progress, string Phase, string Message,
    string Part, string Field);

public sealed record TubeCapPathMaybe(
    string Key, double Progress, string Phase, string Message,
    string With, string Field);

public sealed record TubeCapPath(
    int SampleCount, IReadOnlyList<TubeCapPathHit> Hits,
    IReadOnlyList<TubeCapPathMaybe> Maybes, IReadOnlyList<string> Unknown,
    IReadOnlyList<(double Progress, string Phase)> Series,
    IReadOnlyList<double> Breaks, IReadOnlyList<double> Samples);

public sealed record TubeCapEnvelope(
    double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Each access builds a new array of per-axis extents, computed as upper minus lower bound; for
    /// example, X0 = 1 and X1 = 4 give 3, and reversed bounds give a negative extent.
    /// </summary>
    public double[] Size => new[] { X1 - X0, Y1 - Y0, Z1 - Z0 };
}
