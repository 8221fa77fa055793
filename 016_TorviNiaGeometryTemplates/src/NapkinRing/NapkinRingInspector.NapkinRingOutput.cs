using System;
using System.Collections.Generic;
using System.Numerics;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// One output row for a model.
/// </summary>
public sealed record NapkinRingOutputEntry(
    string Role,
    Guid ItemId,
    int InstanceVersion,
    int MemberVersion,
    string Pose,
    double Rotation,
    IReadOnlyList<double> Envelope,
    string Signature,
    int CheckRule);

/// <summary>
/// A pose advisory.
/// </summary>
public sealed record NapkinRingPoseAdvice(
    string Pose,
    double Overhang,
    double Bed,
    double MaxHeight,
    bool NoBed,
    bool Recommended);
