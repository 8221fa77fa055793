/*
 * Holds one fit outcome as an immutable record with value-based equality.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampFitResult(
    bool Ok,
    string? Failure,
    double ScalePercent,
    double Dx,
    double Dy,
    bool Resolved,
    int Iterations);
