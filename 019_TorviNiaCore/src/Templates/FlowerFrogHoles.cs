/*
 * Builds the hole layout of a flower frog template from parameter values, and turns holes and hole
 * keys into display text. The style string from the parameter resolver picks the layout: RU places
 * an optional centre hole and one ring, RZ places a centre group and an outer ring, SU places one
 * flat grid, and any other style places two offset grids. Every hole gets a key of the form
 * "style:body" and a name. The text helpers build their sentences from resolver phrases and parse
 * key bodies with the regex patterns at the end.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// 花留めテンプレートの穴（鍵・座標・径）を生成し、表示用の名称と説明文を作る共有型です。<br/>
/// 穴鍵は「名前空間:本体」の形（例 RU:R1、SU:r1c1、SZ:L-r1c1、RZ:Zc）で表します。
/// </summary>
public static partial class FlowerFrogHoles
{
    /// <summary>穴鍵名前空間。RU 花１面／RZ 花２面／S* 四角系。</summary>
    public static IReadOnlyList<string> Namespaces { get; } = ["RU", "RZ", "SU", "SZ"];

    /// <summary>名前空間（RU / RZ / SU / SZ）を鍵から取り出します。穴鍵でなければ null。</summary>
    public static (string Ns, string Body)? NamespaceOf(string? key)
    {
        // A null key is matched as an empty string, so it fails and returns null. The body must
        // not be empty, and "RU:R3" splits into ("RU", "R3").
        var match = NsPattern().Match(key ?? "");
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : null;
    }

    /// <summary>行のアルファベット指定（A…Z, AA…AZ）。</summary>
    public static string RowLetters(int i) => i >= 26
        ? RowLetters(i / 26 - 1) + (char)('A' + i % 26)
        : ((char)('A' + i)).ToString();

    public static IReadOnlyList<FlowerFrogHole> Build(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws. The local functions below all append to the shared tuple list
        // h, which is converted to holes only after the switch.
        ArgumentNullException.ThrowIfNull(values);
        var st = FlowerFrogParameterResolver.Style(values);

        double N(string k) => FlowerFrogParameterResolver.N(values, k);

        // A null Key means the key body is taken from Id when the holes are projected.
        var h = new List<(string Id, string? Key, int Ring, int Row, int Col, string Zone, double X, double Y, double D)>();
        // Any style other than RU, RZ or SU falls to the default branch, so an unknown style
        // builds the two-grid SZ layout.
        switch (st)
        {
            case "RU":                       // 花刺激穴 花１面（従来どおり）
                // The centre hole is added only when the u.c flag is set. It sits at the origin
                // with Ring 0, and its key becomes RU:C.
                if (FlowerFrogParameterResolver.B(values, "u.c"))
                    h.Add(("C", null, 0, 0, 0, "all", 0, 0, N("u.d")));
                Add("R", "all", N("u.n"), N("u.R"), N("u.a"), N("u.d"));
                break;
            case "RZ":                       // 花刺激穴 花２面
                // When the rounded count is exactly 1, a single hole is fixed at the origin with
                // key body Zc. Otherwise the centre ring starts at 90 degrees.
                if (Count(N("zc.n")) == 1) h.Add(("Z1", "Zc", 0, 0, 0, "center", 0, 0, N("zc.d")));   // 1個→光学中心固定
                else Add("Z", "center", N("zc.n"), N("zc.r"), 90, N("zc.d"));
                Add("O", "outer", N("zo.n"), N("zo.r"), N("zo.a"), N("zo.d"));
                break;
            case "SU":                       // 四角形穴 四角形１面（外側1面）
                Ring("", "all", N("q.nx"), N("q.ny"), N("q.px"), N("q.py"), 0d, 0d, N("q.d"), true);
                break;
            default:                         // 四角系 SZ（四角形２面・段付き）
                Ring("L", "left", N("zl.nx"), N("zl.ny"), N("zl.px"), N("zl.py"), N("zl.cx"), N("zl.cy"), N("zl.d"), false);
                Ring("Q", "right", N("zr.nx"), N("zr.ny"), N("zr.px"), N("zr.py"), N("zr.cx"), N("zr.cy"), N("zr.d"), false);
                break;
        }

        var result = new List<FlowerFrogHole>();
        result.AddRange(h.Select(x =>
        {
            // For example, the third RU ring hole gets "RU:R3", and the SU hole at row 2, column 3
            // gets "SU:r2c3".
            var key = $"{st}:{x.Key ?? x.Id}";     // 穴鍵は名前空間つき（0702）
            return new FlowerFrogHole(x.Id, key, x.Ring, x.Row, x.Col, x.Zone, x.X, x.Y, x.D,
                Name(x.Id, x.Zone, x.D));
        }));
        return [.. result];

        // 同心の等分配置。
        void Add(string pre, string zone, double n, double r, double a0, double d)
        {
            // The count is rounded first, so a zero, negative or non-finite parameter adds no
            // holes.
            var count = Count(n);
            for (var i = 0; i < count; i++)
            {
                // The angle is converted from degrees to radians. With n=4 and a0=0 the holes sit
                // at 0, 90, 180 and 270 degrees, and their Ring numbers are 1 to 4.
                var a = (a0 + 360d * i / count) * Math.PI / 180d;
                h.Add((pre + (i + 1), null, i + 1, 0, 0, zone,
                    FlowerFrogParameterResolver.Dec(r * Math.Cos(a)),
                    FlowerFrogParameterResolver.Dec(r * Math.Sin(a)), d));
            }
        }

        // 外側1面は一重フラット格子（rowLetters）、四角形2面は段付きSZ（各面 {面}-r{行}c{列} 命名）。
        void Ring(string pre, string zone, double nx0, double ny0, double px, double py,
            double cx, double cy, double d, bool rowLetters)
        {
            var nx = Count(nx0);
            var ny = Count(ny0);
            var index = 0;
            for (var row = 0; row < ny; row++)
                for (var col = 0; col < nx; col++)
                {
                    index++;
                    // index runs row by row, so with nx=3 the hole at row 2, column 1 gets id L4.
                    // SU ids use row letters instead, so that hole would be A1 for row 1.
                    var id = rowLetters ? RowLetters(row) + (col + 1) : pre + index;
                    var key = rowLetters ? "r" + (row + 1) + "c" + (col + 1) : $"{pre}-r{row + 1}c{col + 1}";
                    // The grid is centred on (cx, cy). With nx=3 and px=10, columns 0, 1 and 2 sit
                    // at -10, 0 and 10. Row 0 gets the largest Y, and Y decreases row by row.
                    h.Add((id, key, 0, row + 1, col + 1, zone,
                        FlowerFrogParameterResolver.Dec(cx + (col - (nx - 1) / 2d) * px),
                        FlowerFrogParameterResolver.Dec(cy + ((ny - 1) / 2d - row) * py), d));
                }
        }
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3. NaN, infinity and non-positive values give
    /// 0.
    /// </summary>
    private static int Count(double n) => double.IsFinite(n) && n > 0
        ? (int)Math.Round(n, MidpointRounding.AwayFromZero)
        : 0;

    /// <summary>
    /// Returns the first hole whose key equals the given key, or null if none does.
    /// </summary>
    public static FlowerFrogHole? ByKey(IReadOnlyList<FlowerFrogHole> holes, string key) =>
        holes.FirstOrDefault(h => h.Key == key);

    /// <summary>表示・候補一覧用の名称（id / ゾーン / d）。</summary>
    public static string Name(string id, string zone, double d)
    {
        // The diameter is formatted through the resolver with 2 as the precision argument.
        var dText = FlowerFrogParameterResolver.R(d, 2);
        // Zoned holes (RZ and SZ) name their zone. Holes with zone "all" (RU and SU) use the
        // centre wording only for id C.
        if (zone != "all")
            return FlowerFrogParameterResolver.Phrase("hole.zoneName", ZoneName(zone), id, dText);
        return id == "C"
            ? FlowerFrogParameterResolver.Phrase("hole.centerName", id, dText)
            : FlowerFrogParameterResolver.Phrase("hole.name", id, dText);
    }

    /// <summary>
    /// Any unrecognised zone, including "all", yields an empty string.
    /// </summary>
    public static string ZoneName(string zone) => zone switch
    {
        "center" => FlowerFrogParameterResolver.Phrase("zone.center"),
        "outer" => FlowerFrogParameterResolver.Phrase("zone.outer"),
        "left" => FlowerFrogParameterResolver.Phrase("zone.left"),
        "right" => FlowerFrogParameterResolver.Phrase("zone.right"),
        _ => ""
    };

    public static string Where(FlowerFrogHole? h)
    {
        if (h is null) return "";
        // The checks run in a fixed order: a grid position first, then a ring number, then the Zc
        // key, then the RU centre. Anything else gets no location text.
        if (h.Row > 0) return FlowerFrogParameterResolver.Phrase("hole.rowCol", h.Row, h.Col);
        if (h.Ring > 0)
            return h.Zone switch
            {
                "outer" => FlowerFrogParameterResolver.Phrase("hole.ringOuter", h.Ring),
                "center" => FlowerFrogParameterResolver.Phrase("hole.ringCenter", h.Ring),
                _ => FlowerFrogParameterResolver.Phrase("hole.ring", h.Ring)
            };
        // Zc（光学中心固定）は Ring・Row を持たないので鍵で判定する。
        if (h.Key == "RZ:Zc") return FlowerFrogParameterResolver.Phrase("hole.zc");
        if (h.Id == "C") return FlowerFrogParameterResolver.Phrase("hole.center");
        return "";
    }

    /// <summary>任意の穴鍵を文章で表現する（編集条件パネルの鍵表示用）。</summary>
    public static string KeyDescription(string? key)
    {
        var value = key ?? "";
        // A null or empty key gets the "none" phrase. Keys matching no rule below fall through to
        // the "bad" phrase.
        if (value.Length == 0) return FlowerFrogParameterResolver.Phrase("hole.none");
        if (NamespaceOf(value) is var (ns, body))
        {
            var styleName = FlowerFrogTemplateDefinition.StyleName(ns);
            // SU bodies r{row}c{col} need a row of at least 1. For example, r2c3 gets the label B3
            // from RowLetters(1) plus "3". A row of 0 falls through to the "bad" phrase.
            if (ns == "SU" && GridPattern().Match(body) is { Success: true } sum && int.Parse(sum.Groups[1].Value, CultureInfo.InvariantCulture) >= 1)
                return FlowerFrogParameterResolver.Phrase("holeKey.grid", styleName, sum.Groups[1].Value, sum.Groups[2].Value,
                    RowLetters(int.Parse(sum.Groups[1].Value, CultureInfo.InvariantCulture) - 1) + sum.Groups[2].Value);
            // Face L uses the left phrase and face Q uses the right phrase.
            if (ns == "SZ" && ZoneGridPattern().Match(body) is { Success: true } szg)
                return FlowerFrogParameterResolver.Phrase(szg.Groups[1].Value == "L" ? "holeKey.zoneGridL" : "holeKey.zoneGridR", styleName, szg.Groups[2].Value, szg.Groups[3].Value);
            if (ns == "RZ" && body == "Zc") return FlowerFrogParameterResolver.Phrase("holeKey.zc", styleName);
            if (ns == "RU" && body == "C") return FlowerFrogParameterResolver.Phrase("holeKey.center", styleName);
            // A ring body counts only under the namespace it belongs to: R under RU, and Z or O
            // under RZ. "RZ:O2" gives the outer-ring phrase with number 2, while "RU:Z2" is
            // reported as bad.
            if (RingPattern().Match(body) is { Success: true } rp &&
                (ns == "RU" && rp.Groups[1].Value == "R" || ns == "RZ" && rp.Groups[1].Value is "Z" or "O"))
                return rp.Groups[1].Value switch
                {
                    "Z" => FlowerFrogParameterResolver.Phrase("holeKey.ringCenter", styleName, rp.Groups[2].Value, body),
                    "O" => FlowerFrogParameterResolver.Phrase("holeKey.ringOuter", styleName, rp.Groups[2].Value, body),
                    _ => FlowerFrogParameterResolver.Phrase("holeKey.ring", styleName, rp.Groups[2].Value, body)
                };
        }
        return FlowerFrogParameterResolver.Phrase("holeKey.bad", value);
    }

    /// <summary>候補コンボボックスの表示（名称と位置の付記）。</summary>
    public static string OptionText(FlowerFrogHole h)
    {
        // A null hole throws.
        ArgumentNullException.ThrowIfNull(h);
        var where = Where(h);
        // The location is appended only when Where returns text. Otherwise the name is shown
        // alone.
        return where.Length > 0 ? FlowerFrogParameterResolver.Phrase("hole.option", h.Name, where) : h.Name;
    }

    /// <summary>
    /// Only the four style namespaces are recognised as key prefixes, and each pattern must match
    /// the whole body.
    /// </summary>
    [GeneratedRegex("^(RU|RZ|SU|SZ):(.+)$")] private static partial Regex NsPattern();
    [GeneratedRegex(@"^r(\d+)c(\d+)$")] private static partial Regex GridPattern();
    [GeneratedRegex(@"^([LQ])-r(\d+)c(\d+)$")] private static partial Regex ZoneGridPattern();
    [GeneratedRegex(@"^([RZO])(\d+)$")] private static partial Regex RingPattern();
}
