/*
 * Immutable record pairing a string item identifier with one required number and three optional
 * ones.
 */
namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolFixAsk(string ItemId, double From, double? To, double? Global, double? SourceWidth) { }
