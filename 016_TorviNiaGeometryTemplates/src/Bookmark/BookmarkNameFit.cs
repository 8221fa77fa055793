/*
 * Holds one immutable result: a height, an ok flag and X, Y.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

public sealed record BookmarkNameFit(double Height, bool Ok, double X, double Y);
