/*
 * Builds a deterministic signature for one role's member parts of a soap-dish model. Each part is
 * turned by K quarter turns, shifted by the negated local Z of the role, quantized to thousandths
 * and written as a text token. The sorted tokens are joined and passed to Hash, and Canon makes
 * polygon text independent of start vertex, winding and redundant points.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>皂碟参数化体确定性成员签名。</summary>
public static class SoapDishSignature
{
    public static string Of(SoapDishModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Xf turns (x, y) counterclockwise by K quarter turns, so K=1 maps (1,0) to (0,1); any K
        // other than 1–3 leaves the point unchanged.
        int k = model.K; double oz = -model.LocalZ(role);
        (double, double) Xf(double x, double y) => k switch { 1 => (-y, x), 2 => (-x, -y), 3 => (y, -x), _ => (x, y) };
        List<string> parts = [];
        foreach (SoapDishPart p in model.MemberParts(role))
        {
            // A convex part is a vertex set, so the vertex strings are sorted to remove any
            // dependence on vertex order.
            if (p.Axis == 'c') { List<string> ps = [.. p.Convex.Vertices.Select(v => { var (x, y) = Xf(v.X, v.Y); return mix(x).ToString(CultureInfo.InvariantCulture) + "," + mix(y).ToString(CultureInfo.InvariantCulture) + "," + mix(v.Z + oz).ToString(CultureInfo.InvariantCulture); })]; ps.Sort(StringComparer.Ordinal); parts.Add(p.Tag + ":cv:" + string.Join(";", ps)); continue; }
            Func<CadVector2, CadVector2> map;
            char nax; double na0, na1;
            // Z-axis parts keep their axis and only shift. Other parts lift their profile's second
            // coordinate by oz, and for K=2 or 3 the interval is negated and swapped so the lower
            // bound stays first, e.g. 0..5 becomes -5..0.
            if (p.Axis == 'z') { nax = 'z'; na0 = p.A0 + oz; na1 = p.A1 + oz; map = q => { var (x, y) = Xf(q.X, q.Y); return new CadVector2(x, y); }; }
            else { double ou0 = p.A0, ou1 = p.A1; (nax, na0, na1, map) = k switch
                { 0 => ('x', ou0, ou1, (Func<CadVector2, CadVector2>)(q => new CadVector2(q.X, q.Y + oz))),
                  1 => ('y', ou0, ou1, (Func<CadVector2, CadVector2>)(q => { var m = new CadVector2(q.X, q.Y + oz); return new CadVector2(-m.X, m.Y); })),
                  2 => ('x', -ou1, -ou0, (Func<CadVector2, CadVector2>)(q => { var m = new CadVector2(q.X, q.Y + oz); return new CadVector2(-m.X, m.Y); })),
                  _ => ('y', -ou1, -ou0, (Func<CadVector2, CadVector2>)(q => new CadVector2(q.X, q.Y + oz))) }; }
            string base0 = p.Tag + ":" + nax + ":" + mix(na0).ToString(CultureInfo.InvariantCulture) + "," + mix(na1).ToString(CultureInfo.InvariantCulture) + ":" + Canon(p.Outer.Select(map));
            if (p.Holes.Count > 0) { List<string> hh = p.Holes.Select(h => Canon(h.Select(map))).OrderBy(s => s, StringComparer.Ordinal).ToList(); base0 += "|孔:" + string.Join("/", hh); }
            parts.Add(base0); }
        // Sorting the tokens keeps the hash independent of the order in which MemberParts yields
        // them.
        parts.Sort(StringComparer.Ordinal); return Hash(string.Join("|", parts));
    }

    private static string Canon(IEnumerable<CadVector2> polygon)
    {
        // Integer thousandths make the equality and cross-product tests exact.
        var p = polygon.Select(q => (x: JsRound(q.X * 1000), y: JsRound(q.Y * 1000))).ToList();
        var dedup = p.Where((q, i) => !(q.x == p[(i + p.Count - 1) % p.Count].x && q.y == p[(i + p.Count - 1) % p.Count].y)).ToList();
        // Drops vertices whose edges have a zero cross product, such as the middle of three
        // collinear points.
        var simp = dedup.Where((q, i) => { var a = dedup[(i + dedup.Count - 1) % dedup.Count]; var b = dedup[(i + 1) % dedup.Count]; return (q.x - a.x) * (b.y - q.y) - (q.y - a.y) * (b.x - q.x) != 0; }).ToList();
        // A negative doubled shoelace area means clockwise order, so the ring is reversed.
        long area2 = 0; for (int i = 0; i < simp.Count; i++) { var a = simp[i]; var b = simp[(i + 1) % simp.Count]; area2 += a.x * b.y - b.x * a.y; } if (area2 < 0) simp.Reverse();
        int start = 0; for (int i = 1; i < simp.Count; i++) if (simp[i].x < simp[start].x || (simp[i].x == simp[start].x && simp[i].y < simp[start].y)) start = i;
        return string.Join(";", simp.Skip(start).Concat(simp.Take(start)).Select(q => q.x.ToString(CultureInfo.InvariantCulture) + "," + q.y.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>等价 Math.floor(v + 0.5)。</summary>
    private static long JsRound(double v) => (long)Math.Floor(v + 0.5);
    public static string Hash(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        uint h1 = 0x811c9dc5, h2 = 0x5ad1e806;
        // h1 is 32-bit FNV-1a over UTF-16 code units, while h2 also mixes in the index; the
        // products wrap modulo 2^32.
        for (int i = 0; i < text.Length; i++) { uint code = text[i]; h1 ^= code; h1 *= 16777619; h2 ^= code + (uint)i; h2 *= 2246822519; }
        return h1.ToString("x8", CultureInfo.InvariantCulture) + h2.ToString("x8", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Rounds half up, so a scaled -2.5 becomes -2.
    /// </summary>
    internal static long mix(double v) => JsRound(v * 1000);
}

public sealed record SoapDishFacePlane(CadVector3 Normal, double D, IReadOnlyList<CadVector3> Points);
