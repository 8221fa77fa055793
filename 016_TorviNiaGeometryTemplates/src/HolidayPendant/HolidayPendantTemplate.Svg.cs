/*
 * Describes one SVG lookup for a pendant: the resource, whether it was found, its parsed result,
 * fit flag, size, counts of kept and skipped items, and holes taken from the asset.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantSvgInfo(HolidayPendantSvgResource Resource, bool Found, HolidayPendantSvgResult? Parsed, double K, bool Fit, (double Width, double Height) Size, int Items, int Skipped, IReadOnlyList<HolidayPendantHole> AssetHoles);
