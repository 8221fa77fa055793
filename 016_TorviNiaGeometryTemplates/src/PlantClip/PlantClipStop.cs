/*
 * Closure result records: each stop contact pairs a stop with area and length, and a closure
 * collects contacts with travel and gap values.
 */
using TorviNia.Core.Templates;

using System.Numerics;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipStopContact(PlantClipStop Stop, double Area, double Length);

public sealed record PlantClipClosure(
    bool NotApplicable,
    string Kind,
    double Area,
    IReadOnlyList<PlantClipStopContact> Stops,
    bool Penetration,
    double? Travel,
    double EndGap,
    int Count);
