using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>The headphone-band rest solved against the saddle's top outline.</summary>
public sealed record HeadphoneStandBandRest(double Zc, double Zr, double Rb,
    IReadOnlyList<(double A, double B)> Segments, double Length, string Where)
{
    /// <summary>The rest height Zr measured from the saddle's support surface.</summary>
    public double GapCenter(HeadphoneStandSaddleProfile saddle)
    {
        return Zr - saddle.Zs;
    }

    /// <summary>
    /// Solve the rest: lower an arc of radius rb, centred on x = 0, until it touches the saddle top,
    /// then collect the stretches of the top that lie within 0.2 mm of the arc.
    /// </summary>
    public static HeadphoneStandBandRest? Solve(HeadphoneStandSaddleProfile saddle, double rb)
    {
        ArgumentNullException.ThrowIfNull(saddle);
        // The arc must span the whole footprint; rb no larger than Xmax cannot clear the ends.
        if (!double.IsFinite(rb) || rb <= saddle.Xmax + 1e-6)
            return null;
        // Zc is the lowest centre height that keeps every top point under the arc.
        var zc = double.NegativeInfinity;
        foreach (var p in saddle.Top)
        {
            var u2 = rb * rb - p.X * p.X;
            // A top point at or beyond |x| = rb cannot lie under the arc, so no rest exists.
            if (!(u2 > 0))
                return null;
            // Each point demands the centre sit at least √(rb² − x²) below it; the highest demand
            // wins.
            zc = Math.Max(zc, p.Y - Math.Sqrt(u2));
        }
        // Stays −∞ only when Top is empty.
        if (!double.IsFinite(zc))
            return null;
        // Scan the top and collect the contact intervals.
        var segments = new List<(double A, double B)>();
        (double A, double B)? current = null;
        const int n = 400;
        for (var i = 0; i <= n; i++)
        {
            var x = -saddle.Xmax + ((2.0 * saddle.Xmax) * i) / n;
            var zt = saddle.TopAt(x);
            // Within 0.2 mm of the arc counts as contact; points are never outside it since zc
            // clears every top sample.
            var blocked = double.Hypot(x, zt - zc) >= rb - 0.2;
            if (blocked)
                current = current is { } c ? (c.A, x) : (x, x);
            else if (current is { } finished)
            {
                segments.Add(finished);
                current = null;
            }
        }
        if (current is { } tail)
            segments.Add(tail);
        var length = segments.Sum(s => s.B - s.A);
        // One segment near x = 0 is "conform" above 60% of the chord, else "center"; segments all
        // centred beyond 30% of the chord are "ends"; anything else, including none, is "mixed".
        var where = segments.Count == 1 && Math.Abs(segments[0].A + segments[0].B) < 1.0
            ? (length > saddle.Chord * 0.6 ? "conform" : "center")
            : (segments.Count > 0 && segments.All(s => Math.Abs(s.A + s.B) / 2.0 > saddle.Chord * 0.3) ? "ends" : "mixed");
        // Zr is the arc's apex height, centre plus radius.
        return new HeadphoneStandBandRest(zc, zc + rb, rb, segments, length, where);
    }
}
