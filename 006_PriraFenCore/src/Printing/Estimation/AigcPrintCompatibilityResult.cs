/*
 * Immutable record pairing a compatibility flag and failure value with two scalar sizes and two 3D
 * arranged sizes.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

public sealed record AigcPrintCompatibilityResult(
    bool IsCompatible,
    AigcPrintCompatibilityFailure Failure,
    float NoOpMinSize,
    float LegacyScale,
    Vector3 FinalArrangedSize,
    Vector3 LegacyArrangedSize);
