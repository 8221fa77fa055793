/*
 * Builds canonical text keys for 2D polygons, and gathers small helpers that generate parameter
 * candidates, edge segments, ring clearances, arc points and path findings. Each helper reads and
 * writes its working state through a scope struct passed by ref. The structs hold no logic;
 * callers fill their fields before calling a helper. Collector records validation issues and notes
 * on the model it wraps.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>값을 1/1000 격자의 정수로 반올림합니다(중간값은 0에서 먼 쪽으로).</summary>
    internal static long QuantizeGrid(double v) => (long)Math.Round(v * 1000, MidpointRounding.AwayFromZero);

    /// <summary>2D 폴리곤의 정규 문자열 — 격자로 반올림하고, 연속 중복과 일직선 꼭짓점을 지운 뒤 반시계 방향으로 맞추고, (X, Y)가 가장 작은 꼭짓점부터 나열합니다.</summary>
    internal static string PolygonKey(IEnumerable<CadVector2> poly)
    {
        // 반올림으로 같아진 연속 꼭짓점은 하나로 접습니다.
        var l = poly.Select(v => (QuantizeGrid(v.X), QuantizeGrid(v.Y))).ToList();
        // Each vertex is compared with its cyclic predecessor, so a duplicate across the wrap
        // (last equal to first) is also dropped. A single-point list compares with itself and
        // becomes empty.
        l = l.Where((v, i) => v != l[(i + l.Count - 1) % l.Count]).ToList();
        // 면적 0(일직선) 꼭짓점 제거.
        l = l.Where((v, i) =>
        {
            var a = l[(i + l.Count - 1) % l.Count]; var b = l[(i + 1) % l.Count];
            // Cross product of the incoming and outgoing edges; zero means the vertex lies on the
            // line through its neighbours, or the path doubles back there.
            return (v.Item1 - a.Item1) * (b.Item2 - v.Item2) - (v.Item2 - a.Item2) * (b.Item1 - v.Item1) != 0;
        }).ToList();
        // Shoelace sum, twice the signed area. For (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1,
        // 0, so s = 2 and the order is kept.
        long s = 0;
        for (int i = 0; i < l.Count; i++)
        {
            var n = l[(i + 1) % l.Count];
            s += l[i].Item1 * n.Item2 - n.Item1 * l[i].Item2;
        }

        // A negative sum means clockwise order; reversing makes the key independent of input
        // winding.
        if (s < 0) l.Reverse();
        int best = 0;
        // Finds the lexicographically smallest vertex (X first, then Y) to use as the start, so
        // any rotation of the same ring gives one key.
        for (int i = 1; i < l.Count; i++)
            if (l[i].Item1 < l[best].Item1 || (l[i].Item1 == l[best].Item1 && l[i].Item2 < l[best].Item2))
                best = i;

        // Invariant culture keeps the key independent of the current locale.
        var k = l.Skip(best).Concat(l.Take(best)).Select(v => v.Item1.ToString(CultureInfo.InvariantCulture) + "," + v.Item2.ToString(CultureInfo.InvariantCulture));
        return string.Join(';', k);
    }

    /// <summary>파라미터 값을 읽습니다.</summary>
    private static double Param(string k, ref CandidateScope a) => N(a.p, k);

    /// <summary>
    /// The tuple order (code, args, set) must match the element type of CandidateScope.c.
    /// </summary>
    private static void AddCandidate(string code, Dictionary<string, TemplateParameterValue> set, string[] args, ref CandidateScope a) =>
        a.c.Add((code, args, set));

    /// <summary>간격 후보 하나를 추가합니다 — edge면 양쪽 여백(s.e), 아니면 간격(s.p)을 설정합니다.</summary>
    private static void AddSpacing(double sp, string pitchCode, string edgeCode, string[] extra, ref CandidateScope a)
    {
        // Edge margin is half the leftover width: with p.w = 10 and sp = 6, e = 2. The stored s.e
        // is rounded to 4 decimals.
        if (a.edge) { var e = (Param("p.w", ref a) - sp) / 2; AddCandidate(edgeCode, Set(("s.e", Math.Round(e, 4, MidpointRounding.AwayFromZero))), [R(e, 2), R(sp, 2), .. extra], ref a); }
        else AddCandidate(pitchCode, Set(("s.p", sp)), [R(sp, 2), .. extra], ref a);
    }

    /// <summary>좌표열→선분 목록(마지막 닫는 변 제외).</summary>
    private static void AddSegments(IReadOnlyList<CadVector2> l, ref SegmentScope a)
    {
        // Lists with fewer than two points add no segments.
        for (int i = 0; i < l.Count - 1; i++) a.segs.Add((l[i], l[i + 1]));
    }

    /// <summary>중심 (0, YF + y, ZC + zr), 축 +Y인 링의 여유를 구합니다. `skip`의 키는 검사에서 뺍니다.</summary>
    private static LightHookRingClearance RingAt(double y, IReadOnlyCollection<string>? skip, ref RingScope a) =>
        RingClear(a.m, new CadVector3(0, a.m.YF + y, a.m.ZC + a.zr), new CadVector3(0, 1, 0), a.di, a.dr, skip);

    /// <summary>y 위치의 링이 간섭 없이 놓이는지(gap ≥ −1e-6).</summary>
    private static bool RingFree(double y, ref RingScope a) => RingAt(y, null, ref a).Gap >= -1e-6;

    /// <summary>호 위 매개변수 s 위치의 (y, z, 각도).</summary>
    private static (double y, double z, double ang) ArcPoint(double s, ref ArcScope a)
    {
        // At s = 0 the point is (cy + rcl, cz) at 90 degrees; at s = 1 it is (cy, cz − (rcl + dh))
        // at 0 degrees, the radius growing by dh along the way.
        var th = -s * Math.PI / 2;
        var bg = a.dh * (1 - Math.Cos(s * Math.PI / 2));
        return (a.cy + (a.rcl + bg) * Math.Cos(th), a.cz + (a.rcl + bg) * Math.Sin(th), 90 - s * 90);
    }

    private static string PhaseLabel(int t, ref PathScope a) => PhaseName(a.s, PhaseOf(a.s, t), a.ring);
    /// <summary>
    /// The key set keeps only the first hit per key.
    /// </summary>
    private static void AddHit(string key, int t, string msg, string part, string field, string fix, ref PathScope a) { if (a.hk.Add(key)) a.hits.Add(new LightHookPathHit(key, t, PhaseLabel(t, ref a), msg, part, field, fix)); }
    private static void AddMaybe(string key, int t, string msg, string with_, string field, ref PathScope a) { if (a.mk.Add(key)) a.maybes.Add(new LightHookPathMaybe(key, t, PhaseLabel(t, ref a), msg, with_, field)); }
    /// <summary>
    /// Only gaps strictly between 0.005 and 0.1 count; a new one replaces the stored one only when
    /// smaller by more than Eps.
    /// </summary>
    private static void TrackClose(int t, double gap, string what, string field, ref PathScope a)
    { if (gap > 0.005 && gap < 0.099999999) { if (a.close == null || gap < a.close.Gap - Eps) a.close = new LightHookPathClose(t, PhaseLabel(t, ref a), gap, what, field); } }
    private sealed class Collector(LightHookModel model)
    {
        public void Error(string code, string message, string field, LightHookIssueContext? context = null)
        {
            // Issues and Contexts are appended together so their indices stay aligned; a missing
            // context becomes a placeholder with NaN.
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            model.Contexts.Add(context ?? new LightHookIssueContext(null, null, null, double.NaN));
        }

        public void Warn(string code, string message, string field, string? fixGen = null) =>
            model.Notes.Add(new LightHookNote(field, code, message, "warn", fixGen));

        public void Info(string code, string message, string field) =>
            model.Notes.Add(new LightHookNote(field, code, message, "info"));

        /// <summary>
        /// Looks at errors only, not notes.
        /// </summary>
        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        public bool HasWarn(string code) => model.Notes.Any(n => n.Level == "warn" && n.Code == code);

        /// <summary>
        /// Warnings and infos do not make this true.
        /// </summary>
        public bool Any => model.Issues.Count > 0;
    }

    private struct CandidateScope
    {
        public IReadOnlyDictionary<string, TemplateParameterValue> p;
        public List<(string, string[], Dictionary<string, TemplateParameterValue>)> c;
        /// <summary>
        /// Chooses the edge-margin branch in AddSpacing instead of the pitch branch.
        /// </summary>
        public bool edge;
    }

    private struct SegmentScope
    {
        public List<(CadVector2, CadVector2)> segs;
    }

    private struct RingScope
    {
        public LightHookModel m;
        /// <summary>
        /// Added to the model's ZC to place ring centres.
        /// </summary>
        public double zr;
        public double di;
        public double dr;
    }

    private struct ArcScope
    {
        public double dh;
        public double cy;
        public double rcl;
        public double cz;
    }

    private struct PathScope
    {
        public string s;
        public bool ring;
        public HashSet<string> hk;
        public List<LightHookPathHit> hits;
        public HashSet<string> mk;
        public List<LightHookPathMaybe> maybes;
        public LightHookPathClose? close;
    }
}
