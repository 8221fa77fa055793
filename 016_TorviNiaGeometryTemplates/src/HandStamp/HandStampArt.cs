using System;
using System.Collections.Generic;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Linq;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>Settings for hand-stamp art: whether it is on, the items to place, and the scale (percent), rotation, offset and stroke
/// width applied to them.</summary>
public sealed record HandStampArtInput(bool On, IReadOnlyList<CookieCutterItem>? Items, double ScalePercent,
    double Rotation, double Dx, double Dy, double StrokeWidth)
{
    public CookieCutterInnerTransform Transform => HandStampArt.TransformOf(ScalePercent, Rotation, Dx, Dy);
}

/// <summary>One item with its region on the pattern and the area of that region.</summary>
public sealed record HandStampItemRegion(CookieCutterItem Item, Paths64 Region, double Area);

/// <summary>
/// Thin line items appear in both lists, since LineThin is filtered from Items.
/// </summary>
public sealed record HandStampArtResult(IReadOnlyList<HandStampItemRegion> Items, IReadOnlyList<HandStampItemRegion> LineThin)
{
    /// <summary>The regions of all items whose region is not empty.</summary>
    public IEnumerable<Paths64> Parts => Items.Where(i => i.Region.Count > 0).Select(i => i.Region);
}

/// <summary>Builds the pattern regions of hand-stamp art items: each item is transformed, its region and area are computed, and thin
/// line items are collected separately.</summary>
public static class HandStampArt
{
    public static CookieCutterInnerTransform TransformOf(double scalePercent, double rotation, double dx, double dy)
    {
        // A scale, rotation or offset that is zero, NaN or infinite falls back to its default, so
        // a scale of 0 or NaN becomes 100 percent (factor 1) rather than collapsing items; a real
        // rotation of 0 maps to 0 anyway.
        static double Or(double v, double d) => !double.IsFinite(v) || v == 0 ? d : v;
        // Scale is given in percent and turned into a factor here, for example 150 becomes 1.5.
        return new CookieCutterInnerTransform(Or(scalePercent, 100d) / 100d, Or(rotation, 0d), Or(dx, 0d), Or(dy, 0d));
    }

    /// <summary>An item's region on the pattern, as computed by the cookie-cutter pattern for the given transform and stroke width.</summary>
    public static Paths64 ItemRegion(CookieCutterItem item, CookieCutterInnerTransform transform, double strokeWidth)
        => CookieCutterPattern.ItemRegion(item, transform, strokeWidth);

    public static HandStampArtResult Build(HandStampArtInput input, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // When the art is off or has no items, both lists come back empty instead of null, so
        // callers can enumerate without checks.
        if (!input.On || input.Items == null) return new HandStampArtResult(Array.Empty<HandStampItemRegion>(), Array.Empty<HandStampItemRegion>());
        var transform = input.Transform;
        var items = new List<HandStampItemRegion>(input.Items.Count);
        foreach (var item in input.Items)
        {
            // Cancellation is checked once per item, so a long item list can be stopped between
            // region computations.
            token.ThrowIfCancellationRequested();
            var region = ItemRegion(item, transform, input.StrokeWidth);
            items.Add(new HandStampItemRegion(item, region, CookieCutterPlanar.Area(region)));
        }
        // Only line items with a positive width below about 0.6 count as thin; a width of zero or
        // less is never flagged.
        var lineThin = items.Where(r => r.Item.IsLine && (r.Item.Width is > 0 and < 0.5999999)).ToArray();
        return new HandStampArtResult(items.AsReadOnly(), Array.AsReadOnly(lineThin));
    }
}

/// <summary>A finished hand-stamp: its mesh plus metadata.</summary>
public sealed record HandStampCoupon(string Piece, double? Level, int Notches, CadMeshData Mesh,
    string PrintDirection, IReadOnlyDictionary<string, double> FitValues);
