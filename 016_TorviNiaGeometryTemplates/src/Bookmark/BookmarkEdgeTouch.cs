/*
 * Immutable sealed record with value equality, holding four doubles: Top, Length, Side and
 * Thickness.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

public sealed record BookmarkEdgeTouch(double Top, double Length, double Side, double Thickness);
