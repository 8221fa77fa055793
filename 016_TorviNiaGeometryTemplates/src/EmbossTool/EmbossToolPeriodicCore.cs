/*
 * Splits a region along a periodic axis with period c0 into one fragment per period on an unrolled
 * face, measures how much those fragments overlap once stacked, and checks whether texture meets
 * itself across the seam. Wrap and Fragments both go through Pieces, which uses ShiftU to move
 * each period back onto the face. Seam takes a Wrap result plus two LineCut samples taken just
 * inside the seam edges. Blank and PitchAdvice are standalone helpers for trimming the seam band
 * and choosing a repeat count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolWrapResult(
    IReadOnlyList<EmbossToolPeriodicPiece> Pieces,
    Paths64 Union,
    bool Wrapped,
    double SumArea,
    double Area,
    double Overlap,
    CookieCutterPoint? OverlapAt);

public readonly record struct EmbossToolPitchAdvice(double Radius, int Count, double Pitch);

public static class EmbossToolPeriodic
{
    public const double OverlapEps = 1.0e-4;
    public const double CutOffset = 1.0e-9;
    public const double CutTolerance = 1.0e-4;

    public static double PhaseShift(double r0, double phaseDegrees)
    {
        // A NaN or infinite phase counts as 0°; the phase becomes an arc length r0·radians, so r0
        // = 5 with a normalized phase of 90° gives about 7.854.
        double phase = EmbossToolParameterResolver.NormalizePhase(double.IsFinite(phaseDegrees) ? phaseDegrees : 0.0);
        return r0 * phase * Math.PI / 180.0;
    }

    public static double Normalize(double u, double c0)
    {
        // This wraps u into [0, c0). The check on the next line catches rounding: u = -1e-17 and
        // c0 = 10 gives floor = -1, and the sum rounds to exactly 10, which is returned as 0.
        double value = u - (Math.Floor(u / c0) * c0);
        return value >= c0 ? 0.0 : value;
    }

    public static Paths64 ShiftU(Paths64 region, long du)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (du == 0)
        {
            // The same instance is returned unchanged, so callers must not assume they hold a copy
            // when du is zero.
            return region;
        }

        var shifted = new Paths64(region.Count);
        foreach (var path in region)
        {
            var next = new Path64(path.Count);
            foreach (var point in path)
            {
                next.Add(new Point64(point.X, point.Y + du));
            }

            shifted.Add(next);
        }

        return shifted;
    }

    public static EmbossToolWrapResult Wrap(
        Paths64 region,
        double length,
        double c0,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(region);
        IReadOnlyList<EmbossToolPeriodicPiece> pieces = Pieces(region, length, c0, token);
        Paths64 union = pieces.Count > 1
            ? CookieCutterPlanar.Union(pieces.Select(static p => p.Region))
            : pieces.Count == 1 ? pieces[0].Region : new Paths64();
        double sum = pieces.Sum(static p => CookieCutterPlanar.Area(p.Region));
        double area = CookieCutterPlanar.Area(union);
        bool wrapped = pieces.Any(static p => p.Turn != 0);
        // Overlap is the stacked area minus the union area; at or below OverlapEps it is reported
        // as zero with no location.
        double overlap = sum - area;
        if (overlap <= OverlapEps)
        {
            return new EmbossToolWrapResult(pieces, union, wrapped, sum, area, 0.0, null);
        }

        // Only the first two pieces are intersected to locate the overlap.
        CookieCutterPoint? overlapAt = pieces.Count <= 1
            ? null
            : HandStampRegions.FirstCentroid(CookieCutterPlanar.Intersect(pieces[0].Region, pieces[1].Region));
        return new EmbossToolWrapResult(pieces, union, wrapped, sum, area, overlap, overlapAt);
    }

    public static IReadOnlyList<EmbossToolPeriodicPiece> Fragments(
        EmbossToolPart part,
        double r0,
        double phaseDegrees,
        double length)
    {
        ArgumentNullException.ThrowIfNull(part);
        return Pieces(
            ShiftU(part.Region, CookieCutterPlanar.Q(PhaseShift(r0, phaseDegrees))),
            length,
            2.0 * Math.PI * r0,
            CancellationToken.None);
    }

    public static (Paths64 Texture, double Removed) Blank(Paths64 texture, double length, double c0, double width)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // The !(width > 0.0) test also treats a NaN width as no blanking.
        if (!(width > 0.0) || texture.Count == 0)
        {
            return (texture, 0.0);
        }

        var blanket = new Paths64();
        // These two strips, of width/2 at each edge of the periodic axis, span the length with one
        // extra unit on each side, and their area removed from the texture is returned.
        blanket.AddRange(EmbossToolFace.Rect(-length / 2.0 - 1.0, length / 2.0 + 1.0, 0.0, width / 2.0));
        blanket.AddRange(EmbossToolFace.Rect(-length / 2.0 - 1.0, length / 2.0 + 1.0, c0 - width / 2.0, c0));
        Paths64 cleaned = CookieCutterPlanar.Difference(texture, blanket);
        return (cleaned, CookieCutterPlanar.Area(texture) - CookieCutterPlanar.Area(cleaned));
    }

    public static IReadOnlyList<(double From, double To)> LineCut(Paths64 region, double u)
    {
        ArgumentNullException.ThrowIfNull(region);
        var hits = new List<double>();
        foreach (var path in region)
        {
            for (int i = 0; i < path.Count; i++)
            {
                Point64 a = path[i];
                Point64 b = path[(i + 1) % path.Count];
                double ua = CookieCutterPlanar.U(a.Y);
                double ub = CookieCutterPlanar.U(b.Y);
                // The half-open test counts a vertex that lies exactly on the line once, and it
                // guarantees ua != ub before the division.
                if ((ua <= u) == (ub <= u))
                {
                    continue;
                }

                double xa = CookieCutterPlanar.U(a.X);
                double xb = CookieCutterPlanar.U(b.X);
                hits.Add(xa + ((u - ua) * (xb - xa) / (ub - ua)));
            }
        }

        hits.Sort();
        var intervals = new List<(double From, double To)>(hits.Count / 2);
        // Sorted hits are paired even-odd: a square spanning 0..4 crossed at mid-height gives hits
        // 0 and 4, so one interval (0, 4). Slivers no longer than CutOffset are dropped.
        for (int i = 0; i + 1 < hits.Count; i += 2)
        {
            if (hits[i + 1] - hits[i] > CutOffset)
            {
                intervals.Add((hits[i], hits[i + 1]));
            }
        }

        return intervals.AsReadOnly();
    }

    public static EmbossToolSeamState Seam(
        Paths64 texture,
        double c0,
        EmbossToolWrapResult wrap,
        double width,
        double cut)
    {
        ArgumentNullException.ThrowIfNull(texture);
        ArgumentNullException.ThrowIfNull(wrap);
        bool hasTexture = texture.Count > 0;
        // Both edges are sampled CutOffset inside the seam so that the line never runs along the
        // boundary edges themselves.
        IReadOnlyList<(double From, double To)> left = hasTexture ? LineCut(texture, CutOffset) : [];
        IReadOnlyList<(double From, double To)> right = hasTexture ? LineCut(texture, c0 - CutOffset) : [];
        bool mismatch = left.Count != right.Count;
        for (int i = 0; i < left.Count && !mismatch; i++)
        {
            mismatch = Math.Abs(left[i].From - right[i].From) > CutTolerance
                || Math.Abs(left[i].To - right[i].To) > CutTolerance;
        }

        return new EmbossToolSeamState(
            wrap.Wrapped,
            wrap.Wrapped || (left.Count > 0 && right.Count > 0),
            left,
            right,
            width > 0.0,
            mismatch,
            width,
            cut,
            wrap.Overlap,
            wrap.OverlapAt);
    }

    public static EmbossToolPitchAdvice PitchAdvice(double target, double c0, double nTheta)
    {
        // The count is c0/target rounded to the nearest whole number, with a minimum of 1. For
        // example, c0 = 100 and target = 30 give 3, a pitch of 33.33.
        int count = Math.Max(1, (int)Math.Floor((c0 / target) + 0.5));
        double radius = (nTheta * target) / (2.0 * Math.PI);
        return new EmbossToolPitchAdvice(radius, count, c0 / count);
    }

    private static ReadOnlyCollection<EmbossToolPeriodicPiece> Pieces(
        Paths64 region,
        double length,
        double c0,
        CancellationToken token)
    {
        var pieces = new List<EmbossToolPeriodicPiece>();
        if (CookieCutterPlanar.Bounds(region) is not { } bbox)
        {
            return pieces.AsReadOnly();
        }

        Paths64 face = EmbossToolFace.Unrolled(length, c0);
        long pitch = CookieCutterPlanar.Q(c0);
        // For c0 = 10 and bounds from -3 to 25, first = -1 and last = 2. The epsilon on Y0 makes a
        // bound of exactly 0 also try period -1, while a top bound of exactly 20 stops at period
        // 1. Periods that come out empty are skipped below.
        int first = (int)Math.Floor((bbox.Y0 / c0) - 1.0e-12);
        int last = (int)Math.Floor(((bbox.Y1 - 1.0e-12) / c0));
        for (int n = first; n <= last; n++)
        {
            token.ThrowIfCancellationRequested();
            Paths64 fragment = CookieCutterPlanar.Intersect(ShiftU(region, -n * pitch), face);
            if (fragment.Count > 0)
            {
                pieces.Add(new EmbossToolPeriodicPiece(n, fragment));
            }
        }

        return pieces.AsReadOnly();
    }
}
