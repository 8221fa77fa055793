/*
 * Pairs a part with its gap and overlap area.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampPaperOverlap(HandStampPart Part, double Gap, double Area);
