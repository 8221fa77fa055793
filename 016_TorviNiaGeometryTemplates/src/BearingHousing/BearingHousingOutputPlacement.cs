/*
 * Pairs an output transform with its box and translation, and derives the envelope from the box.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingOutputPlacement(
    BearingHousingOutputTransform Transform,
    HandStampBox3 Box,
    CadVector3 Translation)
{
    /// <summary>
    /// Recomputed from Box on every read.
    /// </summary>
    public IReadOnlyList<double> Envelope => BearingHousingEnvelope.SizeOf(Box);
}
