/*
 * Holds position measurements for a stamp relation as plain numbers.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampRelationPosition(
    double FaceHeight, double D0, double D1, double AlignX, double AlignY, double Travel, double Top);
