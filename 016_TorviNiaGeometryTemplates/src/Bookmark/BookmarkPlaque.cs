using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using static TorviNia.Geometry.Templates.NapkinRing.NapkinRingPlanar;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Plaque silhouettes for a bookmark, each fitted to the requested footprint. Unknown shape keys fall back to the rounded rectangle.</summary>
public static class BookmarkPlaque
{
    /// <summary>Rounded rectangle, the baseline shape.</summary>
    public const string RoundRect = "rrect";
    /// <summary>Cloud, round humps over a flat base.</summary>
    public const string Cloud = "cloud";
    /// <summary>Ticket with both ends notched out.</summary>
    public const string Ticket = "ticket";
    /// <summary>Flower, an ellipse ringed by twelve petals.</summary>
    public const string Flower = "flower";
    /// <summary>Shapes this helper draws, in panel order.</summary>
    public static IReadOnlyList<string> Shapes { get; } = [RoundRect, Cloud, Ticket, Flower];

    /// <summary>Shape a plaque key renders with, falling back to the rounded rectangle.</summary>
    public static string ShapeOf(string key)
        => key is Cloud or Ticket or Flower ? key : RoundRect;

    /// <summary>Whether a shape takes the page's corner radius.</summary>
    public static bool UsesCorner(string shape)
        => ShapeOf(shape) is RoundRect or Ticket;

    /// <summary>Largest corner radius, half the shorter side.</summary>
    public static double CornerLimit(double width, double height)
        => Math.Min(width, height) / 2;

    /// <summary>Outline of a plaque as <paramref name="shape"/>, fitted to the footprint. A corner radius may not exceed <see cref="CornerLimit"/>; a notch is the radius of the cut taken out of each end.</summary>
    public static Paths64 Outline(string shape, double width, double height, double corner = 0, double notch = 0)
    {
        // The negated comparison also rejects NaN, which fails every comparison.
        if (!(width > 0) || !double.IsFinite(width)) throw new ArgumentOutOfRangeException(nameof(width), width, null);
        if (!(height > 0) || !double.IsFinite(height)) throw new ArgumentOutOfRangeException(nameof(height), height, null);

        // Only exact keys match here; callers that want the fallback pass the key through ShapeOf
        // first, as Of does.
        switch (shape)
        {
            case RoundRect:
                return FitBox(Region(NapkinRingPlanar.RoundRect(width, height, Corner(width, height, corner), 0.01)), width, height);

            case Cloud:
            {
                // The cloud is drawn on a fixed base of 33 by 11, lifted 5.5 so its bottom sits at
                // zero, and FitBox scales the union of base and humps to the footprint afterwards.
                List<Paths64> bumps = [Region([.. NapkinRingPlanar.RoundRect(33, 11, 3, 0.01).Select(q => (q.Item1, q.Item2 + 5.5))])];
                (double Cx, double Cy, double Rx)[] humps =
                [
                    (-16.5, 9.0, 6.5),
                    (-6.5, 13.5, 8.5),
                    (6.5, 14.5, 7.5),
                    (16.5, 9.5, 6.5),
                ];
                foreach (var (cx, cy, rx) in humps) bumps.Add(Region(Circle(cx, cy, rx, 0.02)));
                return FitBox(CookieCutterPlanar.Union(bumps), width, height);
            }

            case Flower:
            {
                // Petals take a fifth of the shorter side, and the ellipse centres shrink by r so
                // the petals reach the footprint edge; for 100 by 60, r is 12 and the petal ring
                // runs on a 38 by 18 half-axis ellipse.
                var r = Math.Min(width, height) * 0.2;
                var cx = width / 2 - r;
                var cy = height / 2 - r;
                List<Paths64> petals = [Region(Ellipse(cx, cy, 0.02))];
                for (var i = 0; i < 12; i++)
                {
                    // Starting at minus a half turn puts the first petal straight below, then one
                    // every 30 degrees.
                    var angle = -Math.PI / 2 + 2 * Math.PI * i / 12;
                    petals.Add(Region(Circle(cx * Math.Cos(angle), cy * Math.Sin(angle), r, 0.02)));
                }
                return FitBox(CookieCutterPlanar.Union(petals), width, height);
            }

            case Ticket:
            {
                var pad = Region(NapkinRingPlanar.RoundRect(width, height, Corner(width, height, corner), 0.01));
                var n = notch;
                // A notch at or below 1e-9, or a non-finite one, leaves the ends uncut; each cut
                // is a circle centred on an end's midpoint, so it removes a half-disc of radius n
                // from that end.
                if (double.IsFinite(n) && n > 1e-9) pad = CookieCutterPlanar.Difference(pad, CookieCutterPlanar.Union([Region(Circle(-width / 2, 0, n, 0.02)), Region(Circle(width / 2, 0, n, 0.02))]));
                return FitBox(pad, width, height);
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(shape), shape, null);
        }
    }

    /// <summary>Outline of a plaque sized to a bookmark chain, shifted by the chain's vertical offset.</summary>
    public static Paths64 Of(string shape, BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // An S01 chain has no plaque outline and is refused.
        if (chain.IsS01) throw new ArgumentOutOfRangeException(nameof(chain));
        return CookieCutterPlanar.Translate(Outline(ShapeOf(shape), chain.Wq, chain.H, chain.Rc, chain.Nt), 0, chain.Yj);
    }

    private static double Corner(double width, double height, double corner)
    {
        // A non-finite radius counts as zero rather than failing.
        var c = double.IsFinite(corner) ? corner : 0;
        var limit = CornerLimit(width, height);
        // A small tolerance lets a radius a hair above the limit through, and the Min below clamps
        // it back to exactly half the shorter side.
        if (c < 0 || c > limit + 1e-9) throw new ArgumentOutOfRangeException(nameof(corner), corner, null);
        return Math.Min(c, limit);
    }
}
