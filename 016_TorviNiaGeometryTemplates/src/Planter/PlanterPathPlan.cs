/*
 * Maps a path offset to a 0–100 progress scale and reports where recorded intersection intervals
 * block that path. Progress 0–46 covers the offset falling from O0 to 0, 46–54 holds it at 0, and
 * 54–100 covers it rising back to O0. Events and Breaks turn interval ends into sorted sample
 * points, and Hits turns each relevant interval into a located, phrased message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
namespace TorviNia.Geometry.Templates.Planter;

/// <summary>One fixed z layer in planter-local coordinates.</summary>
public sealed record PlanterFixedBody(string Name, double Z0, double Z1,
    IReadOnlyList<(double X, double Y)>? Convex = null,
    IReadOnlyList<(double X, double Y)>? Ring = null,
    bool External = false, bool Floor = false);

/// <summary>One intersection interval along the test line.</summary>
public sealed record PlanterHit(string Part, string With, bool External, bool Floor,
    double A, double B, double Zl, double Zu)
{
    /// <summary>
    /// True only for a floor interval that spans offset 0, past a 1e-7 tolerance on both sides;
    /// HitAt and Hits skip these.
    /// </summary>
    public bool FloorPenetration => Floor && A < -1e-7 && B > 1e-7;
}

public sealed class PlanterPathPlan
{
    public required double O0 { get; init; }
    public required double Zs { get; init; }
    public required IReadOnlyList<PlanterHit> All { get; init; }
    public required IReadOnlyList<PlanterHit> Intervals { get; init; }
    public required IReadOnlyList<PlanterHit> Blocks { get; init; }
    public required double Top { get; init; }
    public required IReadOnlyList<PlanterHit> First { get; init; }
    public required IReadOnlyList<PlanterHit> AtTarget { get; init; }
    public required IReadOnlyList<PlanterHit> Touch { get; init; }
    public required IReadOnlyList<PlanterHit> Near { get; init; }
    public bool Blocked => Top > 1e-7;
    public double? Progress => Blocked ? ProgressIn(Top) : null;

    /// <summary>
    /// With O0 = 10, offset 5 gives 23 on the way in and ProgressOut gives 77 on the way out;
    /// OffsetAt inverts both.
    /// </summary>
    public double ProgressIn(double o) => 46.0 * (1.0 - o / O0);
    public double ProgressOut(double o) => 54.0 + 46.0 * o / O0;
    public double OffsetAt(double t) => t <= 0 ? O0 : t <= 46 ? O0 * (1 - t / 46) : t <= 54 ? 0 : t <= 100 ? O0 * (t - 54) / 46 : O0;

    public IReadOnlyList<double> Events
    {
        get
        {
            List<double> v = new();
            // O0 and 0 are always kept, and only interval ends strictly between them are added;
            // rounding to 9 places lets near-equal ends merge under Distinct.
            v.AddRange(new[] { O0, 0.0 }.Concat(Intervals.SelectMany(x => new[] { x.A, x.B })
                    .Where(e => double.IsFinite(e) && e > 0 && e < O0))
                .Select(e => Math.Round(e, 9)).Distinct().OrderBy(x => x));
            return v;
        }
    }

    public IReadOnlyList<double> Breaks
    {
        get
        {
            List<double> v = new();
            // Each event appears twice, once for each direction, beside the fixed phase
            // boundaries.
            v.AddRange(new[] { 0.0, 46.0, 54.0, 100.0 }.Concat(Events.SelectMany(q => new[] { Math.Round(ProgressIn(q), 6), Math.Round(ProgressOut(q), 6) }))
                .Where(x => x >= 0 && x <= 100).Distinct().OrderBy(x => x));
            return v;
        }
    }

    /// <summary>
    /// The interval is shrunk by 1e-7 at each end, so an offset on a boundary does not count as a
    /// hit.
    /// </summary>
    public bool HitAt(double o) => Intervals.Any(x => !x.FloorPenetration && o > x.A + 1e-7 && o < x.B - 1e-7);

    public IReadOnlyList<(double Source, string Blocking, string Blocked, bool External, bool DirectHit, double O, double Clearance, string Message)> Hits
    {
        get
        {
            List<(double Source, string Blocking, string Blocked, bool External, bool DirectHit, double O,
                double Clearance, string Message)> items = new();
            foreach (PlanterHit iv in Intervals)
            {
                if (iv.B <= 1e-7 || iv.FloorPenetration)
                    continue;
                // Moving in, the offset first meets the interval at B, capped at O0, so u is the
                // progress where contact begins.
                double o = Math.Min(iv.B, O0), u = ProgressIn(o);
                // An interval starting at or below 0 reaches the target itself; otherwise A,
                // floored at 0, is the clearance left.
                bool direct = !(iv.A > 1e-7);
                string text = direct
                    ? PlanterParameterResolver.Phrase("path.hit.final", iv.Part, iv.With, PlanterParameterResolver.R(u, 2), PlanterParameterResolver.R(o, 3))
                    : PlanterParameterResolver.Phrase("path.hit.mid", iv.Part, iv.With, PlanterParameterResolver.R(u, 2), PlanterParameterResolver.R(o, 3), PlanterParameterResolver.R(Math.Max(iv.A, 0), 3));
                items.Add((Math.Round(u, 4), iv.Part, iv.With, iv.External, direct, o, Math.Max(iv.A, 0), text));
            }
            return items;
        }
    }
}
