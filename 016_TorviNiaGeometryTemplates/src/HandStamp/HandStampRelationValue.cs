/*
 * Two immutable records: one gives a part's CookieCutterInterval lists under Hit, Poss, Touch and
 * PTouch, and the other ties a single interval and part to layer parts, three Z ranges and XY
 * basis entries.
 */
using System.Collections.Generic;
using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampPartRelation(HandStampPart Part,
    IReadOnlyList<CookieCutterInterval> Hit, IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch, IReadOnlyList<CookieCutterInterval> PTouch);

/// <summary>
/// Each Z range is stored as a separate start and end double, and the record does not check that Z0
/// is at most Z1.
/// </summary>
public sealed record HandStampJointEvidence(CookieCutterInterval Interval, HandStampPart Part,
    IReadOnlyList<HandStampPart> Layers, double MaterialZ0, double MaterialZ1,
    double CenterZ0, double CenterZ1, double OccupyZ0, double OccupyZ1,
    IReadOnlyList<HandStampXyBasis> XyBasis);
