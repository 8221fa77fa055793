/*
 * Merge failure values; None is zero, so default(T) is None.
 */
using System.Numerics;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.CookieCutter;

public enum CookieCutterMergeFailure { None, NoSelection, NoOverlap, Pieces, Holes }
