/*
 * Immutable records hold settings for a napkin, its motion and its output; nullable numbers let a
 * value be absent, and string lists carry the key names or input errors that go with it.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Record equality compares the list members by reference, so two specs with equal list contents in
/// different list instances are not equal.
/// </summary>
public sealed record NapkinRingNapkinSpec(
    bool Use,
    bool Show,
    string Source,
    bool SourceKnown,
    bool Known,
    string Section,
    double? D,
    double? A,
    double? B,
    double? Angle,
    double? Length,
    double? X,
    double? Y,
    double? ErrD,
    double? ErrX,
    double? ErrY,
    double? ErrZ,
    string Coverage,
    double? S0,
    double? S1,
    string Knot,
    double? KnotStart,
    double? KnotLength,
    double? KnotDiameter,
    IReadOnlyList<string> BadKeys,
    IReadOnlyList<string> BlankKeys,
    string UnknownReason);

public sealed record NapkinRingMotionSpec(
    double Gap,
    string TargetMode,
    double? TargetZ,
    IReadOnlyList<string> InputErrors);

public sealed record NapkinRingOutputSpec(string Pose, double Rotation);
