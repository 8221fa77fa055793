/*
 * Pairs a part with a Z0-to-Z1 layer span.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampUseLayer(HandStampPart Part, double Z0, double Z1);
