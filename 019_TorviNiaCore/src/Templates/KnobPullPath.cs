/*
 * Immutable data records with no logic: KnobPullPath gathers lists of entries plus one
 * KnobPullPathClose, and both entry records tag values with a progress number and phase string.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record KnobPullPathMaybe(string Key, double Progress, string Phase, string Message,
    string With, string Field);

public sealed record KnobPullPathClose(double Progress, string Phase, double Gap, string What, string Field);

/// <summary>
/// Record equality compares these lists by their own Equals, which for List&lt;T&gt; and arrays
/// means reference identity.
/// </summary>
public sealed record KnobPullPath(
    int SampleCount,
    IReadOnlyList<KnobPullPathHit> Hits,
    IReadOnlyList<KnobPullPathMaybe> Maybes,
    KnobPullPathClose Close,
    IReadOnlyList<(double Progress, string What)> Series,
    IReadOnlyList<string> Unknown,
    IReadOnlyList<double> Breaks,
    IReadOnlyList<double> Samples);
