/*
 * Immutable record for one stop face: its name, inner and outer edges, band data, touch flag,
 * split gap, plane Y and a nullable Gap.
 */
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingStopFaceSpec(
    BearingHousingStopFace Face,
    string Name,
    double InnerEdge,
    double OuterEdge,
    BearingHousingFaceData Band,
    bool Touching,
    double SplitGap,
    double PlaneY,
    double? Gap);
