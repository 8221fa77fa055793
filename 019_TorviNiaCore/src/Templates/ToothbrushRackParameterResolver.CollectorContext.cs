/*
 * Supplies the resolver's shared working state and helpers: a context object holding levels,
 * slots, layout and derived dimensions, geometric tests between outlines and rings over height
 * ranges, interior sample points, and a collector that records issues and notes on the model. The
 * geometric helpers give null or 0 whenever height ranges do not overlap, so planar clearance
 * counts only where heights coincide.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    private sealed class Ctx
    {
        public required ToothbrushRackLevels L;
        public required List<ToothbrushRackSlot> Slots;
        public required ToothbrushRackLayout Lay;
        public double Hw, Hd, R, Tw, H, Tb, ZRest, ZBase, Bc, Hl, Rw, Sw;
        public bool Same, Two;
        public int N;
        public string F = "holes";
        public string Rack = "body";

        /// <summary>
        /// Linear search: with duplicate ids the first wins, and an unknown id gives null.
        /// </summary>
        public ToothbrushRackPoint? Pt(string id) => Lay.Points.FirstOrDefault(q => q.Id == id);

        /// <summary>바닥이 하나일 때(같은 깊이) 도구 경로는 한 기둥만 잡는다.</summary>
        public bool Once(int index) => !Same || index == 0;
    }

    /// <summary>두 높이 구간이 겹치면 (평면 틈, 겹친 높이)를, 아니면 null을 낸다.</summary>
    internal static (double Gap, double Overlap)? OverlapGap(
        double z0a, double z1a, TorviNia.Core.Models.CadVector2[] pa,
        double z0b, double z1b, TorviNia.Core.Models.CadVector2[] pb)
    {
        var overlap = Math.Min(z1a, z1b) - Math.Max(z0a, z0b);
        // The negated test also treats zero and NaN as no overlap; for example 0–10 against 8–20
        // gives overlap 2.
        if (!(overlap > 0))
            return null;
        return (ToothbrushRackPolygons.Gap(pa, pb), overlap);
    }

    /// <summary>윤곽이 고리(안 반지름 Ri ~ 바깥 반지름 Ro) 안으로 파고든 깊이. 높이가 안 겹치면 0.</summary>
    private static double RingPenetration(TorviNia.Core.Models.CadVector2[] q, double z0, double z1, PathRing rg)
    {
        // Height ranges must share more than Eps, not merely touch.
        if (Math.Min(z1, rg.Z1) - Math.Max(z0, rg.Z0) <= Eps)
            return 0;

        // far is the largest vertex distance from the ring centre; an empty outline leaves 0 and
        // so returns 0.
        var far = 0.0;
        foreach (var v in q)
            far = Math.Max(far, Math.Sqrt((v.X - rg.X) * (v.X - rg.X) + (v.Y - rg.Y) * (v.Y - rg.Y)));

        var center = new TorviNia.Core.Models.CadVector2(rg.X, rg.Y);
        var near = ToothbrushRackPolygons.Inside(center, q) ? 0 : ToothbrushRackPolygons.Distance(center, q);
        // No penetration if the outline stays within the hole (far ≤ Ri) or outside the ring (near
        // ≥ Ro), each with 0.01 tolerance.
        if (far <= rg.Ri + 0.01 || near >= rg.Ro - 0.01)
            return 0;
        // Example: Ri 3, Ro 5, far 4, centre inside so near 0 gives min(1, 5) = 1.
        return Math.Min(far - rg.Ri, rg.Ro - near);
    }

    /// <summary>윤곽 안쪽 표본 — 무게중심과, 각 꼭짓점·변 중점을 중심 쪽으로 2% 당긴 점.</summary>
    internal static List<TorviNia.Core.Models.CadVector2> InteriorSamples(IReadOnlyList<TorviNia.Core.Models.CadVector2> q)
    {
        if (q.Count == 0)
            return [];

        var center = ToothbrushRackPolygons.Centroid(q);
        var samples = new List<TorviNia.Core.Models.CadVector2> { center };
        // Yields 1 + 2n points, so a 4-vertex outline gives 9; the modulo closes the last edge
        // back to the first vertex.
        for (var i = 0; i < q.Count; i++)
        {
            var a = q[i];
            var b = q[(i + 1) % q.Count];
            // Each point moves 2% of the way toward the centroid.
            samples.Add(new TorviNia.Core.Models.CadVector2(a.X + (center.X - a.X) * 0.02, a.Y + (center.Y - a.Y) * 0.02));
            var mid = new TorviNia.Core.Models.CadVector2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            samples.Add(new TorviNia.Core.Models.CadVector2(mid.X + (center.X - mid.X) * 0.02, mid.Y + (center.Y - mid.Y) * 0.02));
        }
        return samples;
    }

    private sealed class Collector
    {
        private ToothbrushRackModel model;
        public bool Mute;

        public Collector(ToothbrushRackModel model)
        {
            this.model = model;
        }

        public void Error(string code, string message, string field, ToothbrushRackIssueContext? context = null)
        {
            // When muted, nothing is recorded, so Has and Any cannot see suppressed errors.
            if (Mute)
                return;
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // Without a context, a blank one with NaN is used, and Position is filled from the
            // field when available.
            var ctx = context ?? new ToothbrushRackIssueContext(null, null, null, null, double.NaN, false);
            if (ctx.Position is null && ToothbrushRackTemplateDefinition.PositionOf(field) is { } position)
                ctx = ctx with { Position = position };
            // Each recorded error adds exactly one issue and one context.
            model.Contexts.Add(ctx);
        }

        public void Warn(string code, string message, string field, string? fixGen = null, string? position = null)
        {
            if (!Mute)
                model.Notes.Add(new ToothbrushRackNote(field, code, message, "warn", fixGen,
                    position ?? ToothbrushRackTemplateDefinition.PositionOf(field)));
        }

        public void Info(string code, string message, string field, string? position = null)
        {
            if (!Mute)
                model.Notes.Add(new ToothbrushRackNote(field, code, message, "info", null,
                    position ?? ToothbrushRackTemplateDefinition.PositionOf(field)));
        }

        /// <summary>
        /// Has searches issues only; HasWarn searches notes at warn level, so info notes match
        /// neither.
        /// </summary>
        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        public bool HasWarn(string code) => model.Notes.Any(n => n.Level == "warn" && n.Code == code);

        /// <summary>
        /// Counts issues only; notes never make this true.
        /// </summary>
        public bool Any => model.Issues.Count > 0;
    }

    private sealed record PathPart(
        TorviNia.Core.Models.CadVector2[] Poly,
        double Z0,
        double Z1,
        bool Envelope,
        string? EnvelopeWhy,
        double EnvelopeDiameter,
        string What);

    /// <summary>
    /// A ring centred at X, Y with inner radius Ri and outer radius Ro, spanning heights Z0 to Z1,
    /// as read by RingPenetration.
    /// </summary>
    private sealed record PathRing(string Id, double X, double Y, double Ri, double Ro, double Z0, double Z1);
}
