/*
 * Reads SVG text with its own XML reader and turns each drawable shape into flattened point rings,
 * plus a list of diagnostics ordered by when they arose. Parse wraps Run; Run checks size and
 * emptiness, reads the XML, resolves namespaces and identities in Prep, derives units and the
 * viewport in RootUnits, then walks elements in Elem. During the walk each shape is flattened
 * through a Pen into a Rec held on a shared Ctx. After the walk, a weld distance is derived from
 * the viewport diagonal, Finish turns each Rec into closed rings or open polylines with y flipped
 * upward, and Build sorts diagnostics into the result. The Ctx carries every piece of shared
 * state, including diagnostics, records, the point budget, tolerance, viewport and unit notes, so
 * these steps must run in this order.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// Bounded SVG path reader for holiday-pendant artwork.
/// Numbers in messages follow JavaScript <c>Number</c> formatting, implemented in
/// <see cref="JsNumber"/>: <c>toPrecision(6)</c> and <c>String(Number)</c>.
/// </summary>
public static class HolidayPendantSvgReader
{
    /// <summary>
    /// Scale for the weld distance: Run multiplies it by the viewport diagonal, and RootUnits also
    /// uses it as the relative tolerance when comparing the width/height and viewBox aspect ratios.
    /// A 100 by 100 viewBox gives a diagonal of about 141.421 and a weld of about 0.000141421 user
    /// units.
    /// </summary>
    public const double WeldFactor = 1e-6;
    /// <summary>
    /// Flattening tolerance in transformed user units. It applies when Parse gets no tolerance, or
    /// one that is not a positive finite number. Curves and arcs are split until they stay within
    /// it.
    /// </summary>
    public const double DefaultTolerance = 0.01;
    /// <summary>
    /// Input cap, checked against both the UTF-16 length and the UTF-8 byte count before any
    /// parsing.
    /// </summary>
    public const int MaxBytes = 2000000;
    /// <summary>
    /// Cap on the points emitted by all Pens of one parse combined, counted through Ctx.Budget;
    /// exceeding it raises a tooComplex fault.
    /// </summary>
    public const int MaxPoints = 2000000;
    /// <summary>
    /// Deepest element nesting that ReadXml accepts; ReadXml also uses it as the character limit up
    /// to which element text is accumulated.
    /// </summary>
    public const int MaxDepth = 400;
    /// <summary>
    /// Maximum number of start tags; the 20001st makes ReadXml fail with code tooComplex instead of
    /// xml.
    /// </summary>
    public const int MaxElements = 20000;

    /// <summary>
    /// One diagnostic before sorting. Seq is a double so Finish can slot its messages between
    /// integer sequence numbers. Message is settable so the foreign-element placeholder can be
    /// filled in after the walk.
    /// </summary>
    private sealed class DiagEntry(string level, string code, string message, string element, double seq)
    {
        public string Level { get; } = level;
        public string Code { get; } = code;
        public string Message { get; set; } = message;
        public string Element { get; } = element;
        public double Seq { get; } = seq;
    }

    /// <summary>
    /// A shape ready for Finish: its node, tag, resolved style array, role, and raw subpaths in
    /// transformed user units. It also holds an optional exact circle and stroke, plus a sequence
    /// number taken after the shape's own diagnostics.
    /// </summary>
    private sealed record Rec(
        SvgNode El, string Tag, string[] St, string? Role, List<Sub> Subs,
        HolidayPendantSvgCircle? Circle, HolidayPendantSvgStroke? Stroke, int Seq);

    /// <summary>
    /// What a parent passes to its children in Elem: the accumulated transform matrix, the resolved
    /// style values indexed like Properties, and the inherited role.
    /// </summary>
    private sealed record Inherited(double[] M, string[] St, string? Role);

    /// <summary>
    /// Outcome of ReadXml. When Error is set, Root is null and ErrorCode is either xml (syntax,
    /// reported with line and column) or tooComplex. Otherwise Bad lists unresolved references in
    /// order of appearance, duplicates included.
    /// </summary>
    private sealed record XmlRead(SvgNode? Root, List<string> Bad, bool DtdEntities, int ErrorPos, string? Error, string ErrorCode);

    /// <summary>
    /// Shared state for one Parse call. Elem and Shape fill Diag and Recs, RootUnits fills the
    /// viewport and unit fields, Finish fills Items, and Build assembles them into the result.
    /// </summary>
    private sealed class Ctx
    {
        public List<DiagEntry> Diag { get; } = [];
        public List<Rec> Recs { get; } = [];

        /// <summary>
        /// Next diagnostic sequence number. It is also handed out to each Rec through Seq, so
        /// records and messages share one ordering.
        /// </summary>
        public int Counter { get; set; }
        /// <summary>
        /// Points pushed so far across all shapes; each Pen checks it against MaxPoints.
        /// </summary>
        public int Budget { get; set; }
        public double Tol { get; set; } = DefaultTolerance;
        /// <summary>
        /// VpX, VpY and VpD are the viewport width, height and a diagonal measure, used for
        /// percentage lengths on the x, y and other axes; each is null when unknown.
        /// </summary>
        public double? VpX { get; set; }
        public double? VpY { get; set; }
        public double? VpD { get; set; }
        /// <summary>
        /// Viewport diagonal used for the weld distance. When it is unset or zero, Run falls back
        /// to the bounding box of all recorded points.
        /// </summary>
        public double? DiagLen { get; set; }
        public string DiagSrc { get; set; } = "";
        /// <summary>
        /// Unit explanation produced by RootUnits; Run appends the weld explanation to it to form
        /// Note.
        /// </summary>
        public string Note0 { get; set; } = "";
        public SvgNode? Root { get; set; }

        /// <summary>
        /// Single placeholder diagnostic for all foreign-namespace elements; FdCount and FdNames
        /// collect what its message later summarises.
        /// </summary>
        public DiagEntry? Fd { get; set; }
        public int FdCount { get; set; }
        public List<string> FdNames { get; } = [];

        /// <summary>
        /// The fields from here to Bounds are copied by Build into the result's units, items and
        /// bounds.
        /// </summary>
        public IReadOnlyList<double>? ViewBox { get; set; }
        public string? Width { get; set; }
        public string? Height { get; set; }
        public HolidayPendantSvgLength? WidthLength { get; set; }
        public HolidayPendantSvgLength? HeightLength { get; set; }
        public string? Unit { get; set; }
        public double? MmPerUnit { get; set; }
        public bool UnitKnown { get; set; }
        public double? Weld { get; set; }
        public string Note { get; set; } = "";
        public List<HolidayPendantSvgItem> Items { get; } = [];
        public HolidayPendantSvgBounds? Bounds { get; set; }

        /// <summary>
        /// Maps axis 'x' to VpX and 'y' to VpY; any other character, such as the 'd' used for
        /// circle radii, maps to VpD.
        /// </summary>
        public double? Viewport(char axis) => axis == 'x' ? VpX : (axis == 'y' ? VpY : VpD);

        /// <summary>
        /// Prefixes the message with the element's local name, or its full name when the local name
        /// is empty, followed by its identity. An explicit at value replaces the sequence number
        /// without advancing Counter; Finish uses this to place messages right after their record.
        /// </summary>
        public void D(string level, string code, SvgNode? el, string message, double? at = null)
        {
            var ident = el?.Ident ?? "";
            var who = "<" + (el?.Local is { Length: > 0 } loc ? loc : (el?.Name ?? "")) + ">"
                + (ident.Length > 0 ? " " + ident : "") + "：";
            Diag.Add(new DiagEntry(level, code, who + message, ident, at ?? Counter++));
        }

        /// <summary>
        /// Variant for messages not tied to a parsed node: no prefix is added, and id is stored as
        /// the element reference.
        /// </summary>
        public void D(string level, string code, string id, string message)
            => Diag.Add(new DiagEntry(level, code, message, id, Counter++));

        public int Seq() => Counter++;

        /// <summary>
        /// The first foreign element adds one info entry at its place in the sequence. Later ones
        /// only bump the count and add unseen names, so the summary appears once, where the first
        /// foreign element was found.
        /// </summary>
        public void Foreign(SvgNode el)
        {
            if (Fd is null) Diag.Add(Fd = new DiagEntry("info", "foreign", "", el.Ident, Counter++));
            FdCount++;
            if (!FdNames.Contains(el.Name)) FdNames.Add(el.Name);
        }

        /// <summary>
        /// Sorting by Seq lets the fractional positions from Finish land right after the record
        /// they describe.
        /// </summary>
        public HolidayPendantSvgResult Build()
        {
            var diag = Diag
                .OrderBy(d => d.Seq)
                .Select(d => new HolidayPendantSvgDiagnostic(d.Level, d.Code, d.Message, d.Element))
                .ToArray();
            // The result counts as usable only when some item is counted and no error-level
            // diagnostic was raised anywhere in the document.
            var counted = Items.Exists(i => i.Counted) && Array.Exists(diag, d => d.Level == "error") is false;
            var units = new HolidayPendantSvgUnits(
                ViewBox, Width, Height, WidthLength, HeightLength,
                Unit, MmPerUnit, UnitKnown, Note, Weld);
            return new HolidayPendantSvgResult(counted, diag, units, Items.ToArray(), Bounds);
        }
    }

    /// <summary>
    /// Accepted values for data-pp-role after trimming and lower-casing; any other non-empty value
    /// clears the role.
    /// </summary>
    private static readonly HashSet<string> Roles =
        new(["solid", "cut", "engrave", "emboss", "hole", "aux"], StringComparer.Ordinal);

    /// <summary>
    /// Attributes that Prep scans for url(...) targets pointing outside the document.
    /// </summary>
    private static readonly HashSet<string> UrlAttributes = new(
        ["fill", "stroke", "clip-path", "mask", "filter",
         "marker-start", "marker-mid", "marker-end", "cursor"],
        StringComparer.Ordinal);

    /// <summary>
    /// Elements that Elem skips with no message; script and style are still reported by Prep.
    /// </summary>
    private static readonly HashSet<string> Silent =
        new(["title", "desc", "metadata", "script", "style"], StringComparer.Ordinal);

    /// <summary>
    /// Tags handed to Shape; in Shape's switch, any of these not matched by an earlier case is
    /// drawn as a line.
    /// </summary>
    private static readonly HashSet<string> Shapes =
        new(["path", "rect", "circle", "ellipse", "polygon", "polyline", "line"], StringComparer.Ordinal);

    /// <summary>
    /// Animation elements are reported once each and not run; the static attribute values are what
    /// get drawn.
    /// </summary>
    private static readonly HashSet<string> Animations =
        new(["animate", "animateTransform", "animateMotion", "animateColor", "set"], StringComparer.Ordinal);

    /// <summary>
    /// Elements that are never drawn. Meeting one, in the main walk or inside defs, emits its fixed
    /// level, code and message and skips its children.
    /// </summary>
    private static readonly Dictionary<string, (string Level, string Code, string Message)> Definitions =
        new(StringComparer.Ordinal)
        {
            ["clipPath"] = ("warn", "clip", "裁切路径（clipPath）未应用：引用它的元素按未裁切的几何计入"),
            ["mask"] = ("warn", "mask", "遮罩（mask）未应用：引用它的元素按无遮罩的几何计入"),
            ["filter"] = ("warn", "filter", "滤镜（filter）未应用：不影响轮廓"),
            ["linearGradient"] = ("info", "paint", "线性渐变只当作“有填充”，颜色不影响轮廓"),
            ["radialGradient"] = ("info", "paint", "径向渐变只当作“有填充”，颜色不影响轮廓"),
            ["pattern"] = ("info", "paint", "图案（pattern）只当作“有填充”，图案里的图形不绘制、不计入"),
            ["marker"] = ("info", "marker", "标记（marker）不绘制、不计入"),
        };

    /// <summary>
    /// Properties whose non-empty, non-none value on a drawn element only produces a warning; the
    /// geometry is kept as if unclipped, unmasked or unfiltered.
    /// </summary>
    private static readonly (string Name, string Code, string Meaning)[] References =
    [
        ("clip-path", "clip", "裁切"),
        ("mask", "mask", "遮罩"),
        ("filter", "filter", "滤镜"),
    ];

    /// <summary>
    /// Regex character class with the same characters JsText.IsSpace accepts, so padding inside
    /// url( ... ) is trimmed consistently with the rest of the reader.
    /// </summary>
    private const string WsClass =
        "\\t\\n\\v\\f\\r \\u00A0\\u1680\\u2000-\\u200A\\u2028\\u2029\\u202F\\u205F\\u3000\\uFEFF";

    /// <summary>
    /// Group 1 captures an optional quote, and the same quote must follow the target captured in
    /// group 2. The two-second timeout bounds matching time on long attribute values.
    /// </summary>
    private static readonly Regex UrlReference = new(
        "url\\([" + WsClass + "]*(['\"]?)([^'\")]*)\\1[" + WsClass + "]*\\)",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Properties, Init, Inherits and Allowed are parallel arrays indexed by the P constants, and
    /// every style array has one entry per property.
    /// </summary>
    private static readonly string[] Properties =
        ["fill", "fill-rule", "stroke", "stroke-width", "stroke-linecap",
         "stroke-linejoin", "visibility", "display"];

    /// <summary>
    /// Initial values: used at the root, for non-inherited properties, and for initial or unset
    /// where applicable.
    /// </summary>
    private static readonly string[] Init =
        ["black", "nonzero", "none", "1", "butt", "miter", "visible", "inline"];

    /// <summary>
    /// Only display, the last entry, is not inherited, so display:none on a group is tested on that
    /// element in Elem, and skipping it skips its subtree.
    /// </summary>
    private static readonly bool[] Inherits =
        [true, true, true, true, true, true, true, false];

    /// <summary>
    /// Keyword lists for validated properties. Null means any value is kept, except stroke-width,
    /// which Style checks with StrokeWidthOk.
    /// </summary>
    private static readonly string[]?[] Allowed =
    [
        null, ["nonzero", "evenodd"], null, null, ["butt", "round", "square"],
        ["miter", "round", "bevel", "arcs", "miter-clip"], ["visible", "hidden", "collapse"], null,
    ];

    // --- unit tables --------------------------------------------------------

    private static readonly Dictionary<string, double> MmPerAbsolute =
        new(StringComparer.Ordinal)
        {
            ["mm"] = 1,
            ["cm"] = 10,
            ["in"] = 25.4,
            ["pt"] = 25.4 / 72,
            ["pc"] = 25.4 / 6,
        };

    /// <summary>
    /// CSS user units per unit, at 96 per inch, used for attribute lengths and stroke widths; 10mm
    /// gives about 37.7953 user units. Percent, em and ex are handled or rejected before any lookup
    /// here.
    /// </summary>
    private static readonly Dictionary<string, double> CssPerUnit =
        new(StringComparer.Ordinal)
        {
            [""] = 1,
            ["px"] = 1,
            ["mm"] = 96 / 25.4,
            ["cm"] = 96 / 2.54,
            ["in"] = 96,
            ["pt"] = 96 / 72.0,
            ["pc"] = 96 / 6.0,
        };

    /// <summary>
    /// Suffixes LenParse accepts, matched case-insensitively and only as the whole remainder after
    /// the number.
    /// </summary>
    private static readonly string[] LengthUnits =
        ["px", "mm", "cm", "in", "pt", "pc", "em", "ex", "%"];

    /// <summary>
    /// Each transform function with the argument counts it accepts; rotate takes an angle alone, or
    /// an angle with a centre. Names are matched by prefix, in this order.
    /// </summary>
    private static readonly (string Name, int[] Args)[] TransformFunctions =
    [
        ("matrix", [6]),
        ("translate", [1, 2]),
        ("scale", [1, 2]),
        ("rotate", [1, 3]),
        ("skewX", [1]),
        ("skewY", [1]),
    ];

    /// <summary>
    /// The only named references Decode expands; any other name is kept literally and reported.
    /// </summary>
    private static readonly Dictionary<string, string> Entities =
        new(StringComparer.Ordinal)
        {
            ["amp"] = "&",
            ["lt"] = "<",
            ["gt"] = ">",
            ["quot"] = "\"",
            ["apos"] = "'",
        };

    // ------------------------------------------------------------------------
    // Formatting helpers
    // ------------------------------------------------------------------------

    private static string S(int v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats numbers for messages with six significant digits, the same way JsNumber.Format6
    /// does.
    /// </summary>
    private static string F(double v) => JsNumber.Format6(v);

    /// <summary>JavaScript truthiness for an optional number.</summary>
    private static bool Truthy(double? v) => v is { } x && x != 0 && !double.IsNaN(x);

    // ------------------------------------------------------------------------
    // Entry point
    // ------------------------------------------------------------------------

    /// <summary>Parse SVG text into the per-element result and a diagnostics list.</summary>
    public static HolidayPendantSvgResult Parse(string? text, double? tolerance = null)
    {
        // All output accumulates on this context, so whatever Run produced before an exception is
        // still returned.
        var w = new Ctx();
        try
        {
            Run(text, tolerance, w);
        }
        catch (Exception e)
        {
            // Any exception escaping Run becomes one internal error entry. That includes the
            // stack-depth guards in the recursive walks. The error level then makes Build report
            // the result as not counted.
            w.D("error", "internal", "", "解析器内部错误：" + JsText.Clip(e.Message, 120) + "；结果不完整");
        }
        return w.Build();
    }

    private static void Run(string? text, double? tolerance, Ctx w)
    {
        if (text is null)
        {
            w.D("error", "notSvg", "", "输入不是文本：不是 SVG");
            return;
        }
        // UTF-8 never needs fewer bytes than there are UTF-16 code units, so a string longer than
        // MaxBytes characters already exceeds the cap, and the byte count is skipped.
        if (text.Length > MaxBytes || Encoding.UTF8.GetByteCount(text) > MaxBytes)
        {
            w.D("error", "tooComplex", "", "SVG 文本超过 2 MB（" + S(MaxBytes) + " 字节，按 UTF-8 计）上限：不解析，请简化图形");
            return;
        }
        // A leading byte-order mark is dropped before the emptiness check and XML reading, so
        // positions in XML errors count from the character after it.
        var src = text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        if (!JsText.HasNonSpace(src, 0, src.Length))
        {
            w.D("error", "notSvg", "", "文件为空：不是 SVG");
            return;
        }
        // A given tolerance must be positive and finite; 0, -1 or NaN keeps 0.01 and adds a tol
        // warning. A null tolerance silently keeps the default.
        if (tolerance is { } givenTol)
        {
            if (double.IsFinite(givenTol) && givenTol > 0) w.Tol = givenTol;
            else w.D("warn", "tol", "",
                "opts.tol=" + JsText.Clip(JsNumber.ToJsString(givenTol), 40)
                + " 无效（须为正的有限数）：改用默认 " + JsNumber.ToJsString(DefaultTolerance));
        }
        // Reading stops at the first syntax problem; any XML error ends the parse with a single
        // error diagnostic and no items.
        var xr = ReadXml(src);
        if (xr.Error is not null)
        {
            w.D("error", xr.ErrorCode, "",
                xr.ErrorCode == "xml"
                    ? "XML 格式错误（" + LineCol(src, xr.ErrorPos) + "）：" + xr.Error + "；无法作为 SVG 解析"
                    : xr.Error);
            return;
        }
        if (xr.Root is null)
        {
            w.D("error", "notSvg", "", "没有根元素：不是 SVG");
            return;
        }
        var root = xr.Root;
        // The root gets an empty namespace map to inherit from. Prep later resolves each child
        // against its parent's map, so the root must be resolved here, before the svg check reads
        // Local and Svg.
        NsOf(root, new Dictionary<string, string>(StringComparer.Ordinal));
        // The root must have the local name svg and resolve to the SVG namespace, either
        // unprefixed under an absent, empty or SVG default, or through a prefix bound to it.
        if (root.Local != "svg" || !root.Svg)
        {
            w.D("error", "notSvg", "", "根元素是 <" + root.Name + ">，不是 SVG 的 <svg>");
            return;
        }
        w.Root = root;
        // Each unresolved reference is named once, at most five in order of first appearance, with
        // a suffix when there are more.
        if (xr.Bad.Count > 0)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in xr.Bad) if (seen.Add(e)) names.Add(e);
            w.D("warn", "entity", "",
                "无法识别的实体或字符引用 " + string.Join("、", names.Take(5))
                + (names.Count > 5 ? " 等" : "") + "：按原文保留（不展开自定义实体）");
        }
        if (xr.DtdEntities) w.D("info", "doctype", "", "DOCTYPE 里的实体声明已跳过、不展开");

        // Prep must run before the walk, because it sets Local, Key, NsMap and Ident on every
        // node, and those drive element dispatch and message prefixes.
        Prep(root, w);
        // The empty-prefix key exists only if the root itself declared xmlns, since the map it
        // inherited was empty.
        if (!root.NsMap!.ContainsKey(""))
            w.D("info", "xmlns", root, "缺少 xmlns=\"http://www.w3.org/2000/svg\" 命名空间声明：按 SVG 处理");

        // Units and viewport must be known before the walk, because percentage lengths in Len read
        // them.
        RootUnits(root, w);
        // The walk starts from the identity matrix, the initial style values and no role.
        Elem(root, new Inherited(Identity(), Init, null), w);
        // The foreign-element entry was added with an empty message. It is completed here, once
        // all foreign names are known, and names the first one seen.
        if (w.Fd is { } fd)
            fd.Message = "<" + w.FdNames[0] + ">"
                + (fd.Element.Length > 0 ? " " + fd.Element : "")
                + "：非 SVG 命名空间的元素 " + S(w.FdCount) + " 个（"
                + string.Join("、", w.FdNames.Take(6)) + (w.FdNames.Count > 6 ? " 等" : "")
                + "）是编辑器或其它格式的数据，已忽略";

        var src2 = w.DiagSrc;
        double diag;
        // The viewport diagonal is used when RootUnits found a positive width and height.
        // Otherwise the bounding box of every recorded subpath point, in transformed user units,
        // stands in. An empty drawing gives a diagonal and a weld of zero.
        if (w.DiagLen is { } dl && dl > 0)
        {
            diag = dl;
        }
        else
        {
            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var minY = double.PositiveInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var r in w.Recs)
                foreach (var s in r.Subs)
                    foreach (var (px, py) in s.Pts)
                    {
                        if (px < minX) minX = px;
                        if (px > maxX) maxX = px;
                        if (py < minY) minY = py;
                        if (py > maxY) maxY = py;
                    }
            diag = maxX >= minX ? JsNumber.Hypot(maxX - minX, maxY - minY) : 0;
            src2 = "没有可用视口，改用全部图形的包围盒";
        }
        var weld = WeldFactor * diag;
        w.Weld = weld;
        w.Note = w.Note0 + "；焊接容差 = F.SVG_WELD（1e-6）× 视口对角线 " + F(diag)
            + "（" + src2 + "）= " + F(weld)
            + " 用户单位：没有 Z 的子路径终点与起点距离不超过它时视为闭合并标 welded（polyline、line 除外）";

        // Finish needs the weld distance, so it runs only after the walk has recorded every shape.
        Finish(w, weld);
        // Bounds cover only counted items, in the y-up coordinates that Finish produced; with no
        // counted item, Bounds stays null.
        var iMinX = double.PositiveInfinity;
        var iMaxX = double.NegativeInfinity;
        var iMinY = double.PositiveInfinity;
        var iMaxY = double.NegativeInfinity;
        foreach (var it in w.Items)
            if (it.Counted)
                foreach (var ring in it.Rings)
                    foreach (var (px, py) in ring)
                    {
                        if (px < iMinX) iMinX = px;
                        if (px > iMaxX) iMaxX = px;
                        if (py < iMinY) iMinY = py;
                        if (py > iMaxY) iMaxY = py;
                    }
        w.Bounds = iMaxX >= iMinX ? new HolidayPendantSvgBounds(iMinX, iMaxX, iMinY, iMaxY) : null;
    }

    // --- root-element viewport / unit ---------------------------------------

    private static void RootUnits(SvgNode root, Ctx w)
    {
        // A viewBox is kept only when it has exactly four in-range numbers and a positive width
        // and height. Otherwise it is treated as absent, with a warning.
        var viewBox = root.Attr("viewBox");
        if (viewBox is not null)
        {
            var nums = Nums(viewBox);
            if (nums is null || nums.Count != 4 || !nums.TrueForAll(JsNumber.InRange))
                w.D("warn", "viewBox", root, "viewBox=\"" + JsText.Clip(viewBox, 40) + "\" 无法解析：按没有 viewBox 处理");
            else if (!(nums[2] > 0) || !(nums[3] > 0))
                w.D("warn", "viewBox", root, "viewBox 的宽高必须为正：按没有 viewBox 处理");
            else w.ViewBox = nums.ToArray();
        }
        var width = root.Attr("width");
        var height = root.Attr("height");
        w.Width = width;
        w.Height = height;
        var wDim = Dim("width");
        var hDim = Dim("height");
        w.WidthLength = wDim;
        w.HeightLength = hDim;
        var vb = w.ViewBox;
        static bool IsAbs(HolidayPendantSvgLength? d) => d is { } l && MmPerAbsolute.ContainsKey(l.Unit);
        // An absolute width wins, and height is used only when width lacks an absolute unit. For
        // width="50mm" and a viewBox width of 100, mmPerUnit is 50 / 100 = 0.5.
        var useLen = IsAbs(wDim) ? wDim : (IsAbs(hDim) ? hDim : null);
        var axis = IsAbs(wDim) ? "width" : "height";
        var dimPos = IsAbs(wDim) ? 2 : 3;

        if (useLen is { } u)
        {
            var mmLen = u.Value * MmPerAbsolute[u.Unit];
            w.Unit = u.Unit;
            w.UnitKnown = true;
            // Without a viewBox, the user unit is taken to be the root's own unit, so width="2in"
            // gives 25.4 mm per user unit.
            var mmPerUnit = vb is not null ? mmLen / vb[dimPos] : MmPerAbsolute[u.Unit];
            w.MmPerUnit = mmPerUnit;
            w.Note0 = vb is not null
                ? "1 用户单位 = " + F(mmPerUnit) + " mm（" + axis + "=" + JsText.Trim(root.Attr(axis)!)
                  + " 即 " + F(mmLen) + " mm，÷ viewBox " + (dimPos == 2 ? "宽 " : "高 ") + F(vb[dimPos]) + "）"
                : "没有 viewBox：按约定把用户单位视为 " + axis + " 的单位 " + u.Unit
                  + "，1 用户单位 = " + F(mmPerUnit)
                  + " mm（浏览器按 1 用户单位＝1 CSS px 显示，二者不同）";
            if (axis == "height") w.Note0 += "；width 没有绝对单位，改用 height 换算";
        }
        else
        {
            // With no absolute unit, the millimetre scale stays unknown; Unit is px only if either
            // dimension says px.
            w.Unit = wDim is { Unit: "px" } || hDim is { Unit: "px" } ? "px" : null;
            var reason = wDim is not null || hDim is not null
                ? ((wDim is { Unit: "%" }) || (hDim is { Unit: "%" })
                    ? "width/height 是百分比"
                    : "width/height 是 px、无单位或相对字号单位")
                : "根元素没有可用的 width/height";
            w.Note0 = "单位未知：不按像素或 DPI 换算成毫米，需按设计尺寸归一化或由用户选择单位（"
                      + reason + "）";
        }
        // The aspect check needs a viewBox and two non-percentage dimensions of the same kind.
        // Both absolute are compared in millimetres; both px or unitless are compared as raw
        // numbers. Mixed kinds skip the check.
        if (vb is not null && wDim is { } ww && hDim is { } hh && ww.Unit != "%" && hh.Unit != "%")
        {
            double? mmW = null;
            double? mmH = null;
            if (IsAbs(ww) && IsAbs(hh))
            {
                mmW = ww.Value * MmPerAbsolute[ww.Unit];
                mmH = hh.Value * MmPerAbsolute[hh.Unit];
            }
            else if (PxIsh(ww) && PxIsh(hh))
            {
                mmW = ww.Value;
                mmH = hh.Value;
            }
            // The check warns when the two ratios differ by more than a relative 1e-6. For
            // width="200" height="100" with a square viewBox, 2 against 1 triggers it.
            if (mmW is { } mm && mmH is { } mmH2
                && Math.Abs(mm / mmH2 / (vb[2] / vb[3]) - 1) > WeldFactor)
            {
                var par = root.Attr("preserveAspectRatio");
                var parTrim = par is null ? "" : JsText.Trim(par);
                var parWarn = "width/height 宽高比 " + F(mm / mmH2) + " 与 viewBox 宽高比 " + F(vb[2] / vb[3])
                              + " 不一致：按 preserveAspectRatio 默认 xMidYMid meet（等比缩放、居中）处理，mmPerUnit 只计宽度比例";
                if (IsAbs(ww) && IsAbs(hh))
                {
                    // With both dimensions absolute, the message also shows the meet scale, which
                    // is the smaller of the two per-axis millimetre scales.
                    parWarn += "（按宽度 " + F(mm / vb[2]) + " mm/单位；按 meet 实际显示为 "
                        + F(Math.Min(mm / vb[2], mmH2 / vb[3])) + " mm/单位）";
                }
                if (parTrim.Length > 0 && parTrim != "xMidYMid meet" && parTrim != "xMidYMid")
                    parWarn += "；本文件 preserveAspectRatio=\"" + JsText.Clip(parTrim, 40)
                                + "\" 未按其处理";
                w.D("warn", "aspect", root, parWarn + "，请核对设计尺寸");
            }
        }
        // The viewport is the viewBox size. Without a viewBox, width and height go through ToUser,
        // which leaves an axis null for a missing, percent, em or ex value.
        double? vpX;
        double? vpY;
        if (vb is not null)
        {
            vpX = vb[2];
            vpY = vb[3];
        }
        else
        {
            vpX = ToUser(wDim);
            vpY = ToUser(hDim);
        }
        w.VpX = vpX;
        w.VpY = vpY;
        // VpD is the root mean square of the two sides, used for percentages that are neither
        // horizontal nor vertical. For a 300 by 400 viewport it is about 353.553, while DiagLen is
        // 500.
        if (Truthy(vpX) && Truthy(vpY))
        {
            var vx = vpX!.Value;
            var vy = vpY!.Value;
            w.VpD = Math.Sqrt((vx * vx + vy * vy) / 2);
            w.DiagLen = JsNumber.Hypot(vx, vy);
        }
        w.DiagSrc = vb is not null ? "viewBox" : "width/height";

        // Unitless and px values count as the same kind for the aspect comparison.
        bool PxIsh(HolidayPendantSvgLength d) => d.Unit is "" or "px";

        // Reads width or height. An absent, blank or auto value gives null silently. Anything
        // unparseable, out of range or not positive gives null with a units warning.
        HolidayPendantSvgLength? Dim(string name)
        {
            if (root.Attr(name) is not { } raw || JsText.Trim(raw).Length == 0 || JsText.ToLower(JsText.Trim(raw)) == "auto")
                return null;
            var d = LenParse(raw);
            if (d is not { } l || !JsNumber.InRange(l.Value) || l.Value <= 0)
            {
                w.D("warn", "units", root,
                    name + "=\"" + JsText.Clip(raw, 40) + "\" 无法解析或不为正：按缺失处理");
                return null;
            }
            return l;
        }

        // Without a viewBox, absolute lengths are expressed in the unit chosen for user units, so
        // width="2in" height="50.8mm" yields a 2 by 2 viewport. Other lengths keep their plain
        // number.
        double? ToUser(HolidayPendantSvgLength? l)
        {
            if (l is not { } d || d.Unit is "%" or "em" or "ex") return null;
            return useLen is { } dl && IsAbs(d) ? d.Value * MmPerAbsolute[d.Unit] / MmPerAbsolute[dl.Unit] : d.Value;
        }
    }

    // --- quantize, dedup, downward reporting --------------------------------

    private static List<(double X, double Y)> Dedup(List<(double X, double Y)> pts, double tol)
    {
        // The result starts with the first point, so pts must not be empty. Each later point is
        // kept only if it is farther than tol from the last kept point, not from its original
        // neighbour.
        var y = new List<(double, double)>(pts.Count) { pts[0] };
        for (var a = 1; a < pts.Count; a++)
            if (Dist(pts[a], y[^1]) > tol) y.Add(pts[a]);
        return y;
    }

    /// <summary>
    /// Euclidean distance through the overflow-safe Hypot.
    /// </summary>
    private static double Dist((double X, double Y) p, (double X, double Y) q)
        => JsNumber.Hypot(p.X - q.X, p.Y - q.Y);

    /// <summary>
    /// Copies the points with y negated, turning SVG's downward y axis into an upward one for the
    /// result.
    /// </summary>
    private static (double X, double Y)[] YUp(List<(double X, double Y)> pts)
    {
        var r = new (double, double)[pts.Count];
        for (var i = 0; i < pts.Count; i++) r[i] = (pts[i].X, -pts[i].Y);
        return r;
    }

    private static void Finish(Ctx w, double weld)
    {
        // Each record becomes closed rings and open polylines; a record with neither produces only
        // diagnostics and no item.
        foreach (var r in w.Recs)
        {
            var el = r.El;
            var rings = new List<IReadOnlyList<(double, double)>>();
            var opened = new List<IReadOnlyList<(double, double)>>();
            var welded = 0;
            var degen = 0;
            var k = 0;
            // Diagnostics here use the record's sequence number plus hundredths. A record numbered
            // 7 gets 7.01, 7.02 and so on, which sort after the shape's own messages and before
            // the next integer entry.
            double At() => r.Seq + (++k) / 100d;
            foreach (var s in r.Subs)
            {
                var pts = s.Pts;
                // A subpath with fewer than two points adds nothing, and it counts as degenerate
                // only if it was closed with Z.
                if (pts.Count < 2) { if (s.Z) degen++; continue; }
                var z = s.Z;
                var wasOpen = false;
                // An open subpath of three or more points whose end lies within weld of its start
                // is treated as closed and counted as welded. Polyline and line subpaths carry Nw
                // and are never welded.
                if (!z && !s.Nw && pts.Count >= 3 && Dist(pts[0], pts[^1]) <= weld)
                {
                    z = true;
                    wasOpen = true;
                }
                var q = Dedup(pts, weld);
                if (z)
                {
                    // The repeated closing point is dropped so a ring lists each vertex once: a
                    // square given as five points, the last equal to the first, becomes four.
                    // Fewer than three remaining vertices is degenerate.
                    if (q.Count >= 2 && Dist(q[0], q[^1]) <= weld) q.RemoveAt(q.Count - 1);
                    if (q.Count < 3) { degen++; continue; }
                    rings.Add(YUp(q));
                    if (wasOpen) welded++;
                }
                else if (q.Count >= 2) opened.Add(YUp(q));
                else degen++;
            }
            // Filled means the resolved fill is anything but none, including url(...) paints.
            var filled = r.St[0] != "none";
            if (!filled)
            {
                if (r.Stroke is not null) w.D("error", "strokeOnly", el,
                    "只有描边：描边转实体首版不支持，未计入材料", At());
                else w.D("warn", "noPaint", el, "既无填充也无描边：不可见，未计入材料", At());
            }
            else if (r.Stroke is not null)
                w.D("info", "strokeIgnored", el, "描边不计入实体（只按填充）", At());
            if (opened.Count > 0)
                w.D("error", "openPath", el,
                    "开放路径没有实体宽度：未计入材料（不自动闭合、不扩成描边）；开放子路径 "
                    + S(opened.Count) + " 条"
                    + (r.Tag is "polyline" or "line" ? "（polyline、line 总是开放的）" : ""), At());
            if (welded > 0)
                w.D("info", "welded", el, "端点按焊接容差闭合：" + S(welded)
                    + " 个没有 Z 的子路径终点与起点距离 ≤ " + F(weld)
                    + " 用户单位，视为闭合", At());
            if (degen > 0)
                w.D("warn", "degenerate", el, "退化子路径 " + S(degen) + " 个（不足 3 个不同点或长度为 0）已忽略", At());
            if (rings.Count == 0 && opened.Count == 0)
            {
                w.D("warn", "empty", el, "没有可用的几何（子路径全部退化）：未计入", At());
                continue;
            }
            // Counted requires both a fill and at least one ring, and the exact circle is kept
            // only when rings exist.
            w.Items.Add(new HolidayPendantSvgItem(
                el.Ident, r.Tag, r.Role, r.St[1], filled, r.Stroke is not null,
                rings, opened, rings.Count > 0 ? r.Circle : null,
                welded > 0, filled && rings.Count > 0, r.Stroke));
        }
    }

    // --- XML namespaces -----------------------------------------------------

    private static void NsOf(SvgNode el, Dictionary<string, string> parentMap)
    {
        // The parent's map is reused until this element declares a namespace, then copied once, so
        // declarations on one element do not leak into its siblings.
        var m = parentMap;
        foreach (var (a, v) in el.AttrList)
        {
            if (a == "xmlns" || a.StartsWith("xmlns:", StringComparison.Ordinal))
            {
                if (ReferenceEquals(m, parentMap))
                    m = new Dictionary<string, string>(parentMap, StringComparer.Ordinal);
                // xmlns sets the empty-prefix entry and xmlns:p sets entry p; values are trimmed.
                m[a == "xmlns" ? "" : a[6..]] = JsText.Trim(v);
            }
        }
        var i = el.Name.IndexOf(':', StringComparison.Ordinal);
        el.Local = i < 0 ? el.Name : el.Name[(i + 1)..];
        m.TryGetValue(i >= 0 ? el.Name[..i] : "", out var space);
        // A prefixed name is SVG only when its prefix is bound to the SVG namespace. An unprefixed
        // name is SVG unless a non-empty default other than SVG is in scope.
        el.Svg = i >= 0
            ? space == SvgNs
            : (space is null || space.Length == 0 || space == SvgNs);
        // Key is the local name for SVG elements and the full name otherwise; it drives sibling
        // indexing in Prep.
        el.Key = el.Svg ? el.Local : el.Name;
        el.NsMap = m;
    }

    // --- details: style, references, scripts, xlink:href, entity resolution ---

    private static string Href(SvgNode el)
    {
        // A plain href is preferred. Otherwise the first attribute ending in :href in document
        // order is used, whatever its prefix.
        if (el.Attr("href") is { } h) return JsText.Trim(h);
        foreach (var (a, v) in el.AttrList)
            if (a.EndsWith(":href", StringComparison.Ordinal)) return JsText.Trim(v);
        return "";
    }

    /// <summary>
    /// External means non-empty, not a same-document fragment, and not a data: URL, compared
    /// case-insensitively. For example "#a" and "DATA:x" are internal, while "pic.png" is external.
    /// </summary>
    private static bool IsExternal(string h)
        => h.Length > 0 && h[0] != '#' && !JsText.AsciiEqualsIgnoreCase(h, 0, "data:");

    private static bool IsEventAttribute(string k)
    {
        // Matches "on" followed by at least one more character, all ASCII letters: onclick
        // matches, while on and on-load do not.
        if (!JsText.AsciiEqualsIgnoreCase(k, 0, "on") || k.Length < 3) return false;
        for (var i = 2; i < k.Length; i++) if (!char.IsAsciiLetter(k[i])) return false;
        return true;
    }

    private static void Prep(SvgNode root, Ctx w)
    {
        // Identifiers already claimed by an earlier element in document order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The first element with a given trimmed id is named #id. Elements without an id, or
        // repeating one, get a structural path instead, and a repeat gets a warning.
        void Id(SvgNode el, string path)
        {
            var raw = el.Attr("id");
            var id = raw is null ? "" : JsText.Trim(raw);
            if (id.Length > 0 && seen.Add(id)) { el.Ident = "#" + id; return; }
            el.Ident = path;
            if (id.Length > 0)
                w.D("warn", "dupId", el, "id=\"" + JsText.Clip(id, 40) + "\" 与前面的元素重复：本元素改用结构路径 "
                                         + path + " 作为身份");
        }

        // Warns once per script or style element and once per external href or url() target. Of an
        // element's event attributes, only the first is named.
        void Resource(SvgNode el)
        {
            if (el.Local == "script") w.D("warn", "script", el, "脚本不执行、已忽略");
            else if (el.Local == "style") w.D("warn", "css", el, "样式表不解析，只读属性与内联 style");
            string? onAttr = null;
            foreach (var (a, v) in el.AttrList)
            {
                if (IsEventAttribute(a))
                {
                    onAttr ??= a;
                    continue;
                }
                if (a == "href" || a.EndsWith(":href", StringComparison.Ordinal))
                {
                    // Links on a elements are not treated as resource fetches.
                    if (el.Local != "a" && IsExternal(JsText.Trim(v)))
                        w.D("warn", "external", el, "不追取外部资源：" + a + "=\"" + JsText.Clip(JsText.Trim(v), 60) + "\"");
                    continue;
                }
                if (!(a == "style" || UrlAttributes.Contains(a))) continue;
                foreach (Match m in UrlReference.Matches(v))
                {
                    var t = JsText.Trim(m.Groups[2].Value);
                    if (IsExternal(t))
                        w.D("warn", "external", el,
                            "不追取外部资源：" + a + " 引用 url(" + JsText.Clip(t, 60) + ")");
                }
            }
            if (onAttr is not null)
                w.D("warn", "script", el, "事件脚本属性 " + onAttr + " 不执行、已忽略");
        }

        // Children are namespace-resolved before Id, because the structural path uses Key. For
        // example, the second path under the root becomes svg/path[1] when neither path has an id.
        // A parent with an id contributes #id as the start of its children's paths.
        void Walk(SvgNode el)
        {
            // Throws before the thread stack runs out on deeply nested input; Parse turns that
            // into an internal error.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            Resource(el);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var k in el.Kids)
            {
                NsOf(k, el.NsMap!);
                var prev = counts.TryGetValue(k.Key, out var p) ? p + 1 : 0;
                counts[k.Key] = prev;
                Id(k, el.Ident + "/" + k.Key + "[" + S(prev) + "]");
                Walk(k);
            }
        }

        Id(root, root.Key);
        Walk(root);
    }

    /// <summary>
    /// Collects text depth-first and stops descending once more than 40 characters are gathered,
    /// which is enough for the 20-character label used in Elem.
    /// </summary>
    private static string TextOf(SvgNode el)
    {
        var t = el.Text;
        foreach (var k in el.Kids)
        {
            if (t.Length > 40) break;
            t += TextOf(k);
        }
        return t;
    }

    /// <summary>
    /// Counts drawable elements nested inside defs or symbol, descending through grouping
    /// containers, and reports definition-only and foreign elements on the way. Only the outermost
    /// call emits the summary.
    /// </summary>
    private static int Defs(SvgNode el, Ctx w, bool top)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        var n = 0;
        foreach (var k in el.Kids)
        {
            if (!k.Svg) { w.Foreign(k); continue; }
            var l = k.Local;
            if (Definitions.TryGetValue(l, out var bad)) { w.D(bad.Level, bad.Code, k, bad.Message); continue; }
            if (l is "g" or "a" or "switch" or "defs" or "symbol") { n += Defs(k, w, false); continue; }
            if (Shapes.Contains(l) || l is "text" or "image" or "use") n++;
        }
        if (top && n > 0)
            w.D("info", "defs", el, "其中 " + S(n) + " 个图形只作定义、不直接绘制（首版不展开 use 引用）");
        return n;
    }

    // --- element walk -------------------------------------------------------

    private static void Elem(SvgNode el, Inherited pc, Ctx w)
    {
        // Recursion depth follows element nesting, so the stack guard runs on every call.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        if (!el.Svg) { w.Foreign(el); return; }
        var l = el.Local;
        // The checks run in a fixed order: namespace, silent, definition-only, defs, then style.
        // Both display:none and an invalid transform stop the element and its whole subtree.
        if (Silent.Contains(l)) return;
        if (Definitions.TryGetValue(l, out var bad)) { w.D(bad.Level, bad.Code, el, bad.Message); return; }
        if (l is "defs" or "symbol") { Defs(el, w, true); return; }
        var st = Style(el, pc.St, w);
        // display is not inherited, so this tests only the element's own value.
        if (st[7] == "none")
        {
            w.D("info", "display", el, "display:none：" + (el.Kids.Count > 0 ? "元素及其子元素" : "元素") + "跳过，不计入");
            return;
        }
        var role = pc.Role;
        // An empty attribute keeps the inherited role. An unknown value clears it for this element
        // and its descendants.
        if (el.Attr("data-pp-role") is { } rAttr)
        {
            var r = JsText.ToLower(JsText.Trim(rAttr));
            if (r.Length > 0 && Roles.Contains(r)) role = r;
            else if (r.Length > 0)
            {
                role = null;
                w.D("warn", "role", el, "data-pp-role=\"" + JsText.Clip(r, 40) + "\" 不是已知角色（solid/cut/engrave/emboss/hole/aux）：按无角色处理");
            }
        }
        var m = pc.M;
        if (el.Attr("transform") is { } tr)
        {
            try
            {
                // The element's own transform is applied to points before the parent's, since
                // Mul(p, q) maps through q first.
                m = Mul(pc.M, Xform(tr));
            }
            catch (SvgFault e)
            {
                w.D("error", e.Code, el, e.Message + "；" + (el.Kids.Count > 0 ? "该元素及其子元素" : "该元素") + "未计入");
                return;
            }
        }
        var step = new Inherited(m, st, role);
        foreach (var (name, code, meaning) in References)
        {
            // Style must already have run, because it fills el.Decl; the declaration is read here
            // with priority over the attribute.
            var v = el.Decl!.TryGetValue(name, out var dv) ? dv : el.Attr(name);
            if (v is { } vv && JsText.Trim(vv).Length > 0 && JsText.ToLower(JsText.Trim(vv)) != "none")
                w.D("warn", code, el, name + "=\"" + JsText.Clip(JsText.Trim(vv), 40) + "\"：" + meaning + "未应用，按原几何计入");
        }
        // The root is handled as a group here. Without the ReferenceEquals test, its local name
        // svg would fall into the nested-svg branch.
        if (l is "g" or "a" || ReferenceEquals(el, w.Root))
        {
            foreach (var k in el.Kids) Elem(k, step, w);
            return;
        }
        if (l == "switch")
        {
            // The first child without a non-empty requiredExtensions is drawn, and every other
            // child is skipped.
            var picked = el.Kids.Find(c =>
            {
                var rq = c.Attr("requiredExtensions");
                return rq is null || !(JsText.Trim(rq).Length > 0);
            });
            w.D("warn", "switch", el,
                "条件选择（switch）不求值：按第一个没有 requiredExtensions 的子元素"
                + (picked is not null ? " " + picked.Ident : "（没有）") + "处理，其余子元素忽略");
            if (picked is not null) Elem(picked, step, w);
            return;
        }
        if (l == "svg")
        {
            w.D("warn", "nestedSvg", el, "嵌套的 <svg> 首版不处理其视口与 viewBox 变换：其内容未计入");
            return;
        }
        if (Shapes.Contains(l))
        {
            Shape(el, l, step, w);
            return;
        }
        var hidden = st[6] != "visible";
        if (l is "text" or "tspan" or "textPath")
        {
            var t = JsText.Trim(JsText.CollapseSpaces(TextOf(el)));
            if (hidden) w.D("info", "hidden", el, "visibility:" + st[6] + "：文字不可见，跳过");
            else w.D("error", "text", el, "SVG 文字未转曲：不作为轮廓，请转换为路径" + (t.Length > 0 ? "（文字“" + JsText.Clip(t, 20) + "”）" : ""));
            return;
        }
        if (l == "image")
        {
            if (hidden) w.D("info", "hidden", el, "visibility:" + st[6] + "：图像不可见，跳过");
            else w.D("error", "image", el, "位图图像不作为轮廓（不描摹位图）：未计入材料");
            return;
        }
        if (l == "use")
        {
            var h = Href(el);
            w.D("warn", "use", el, "引用元素首版不展开" + (h.Length > 0 ? "（href=\"" + JsText.Clip(h, 40) + "\"）" : "") + "：被引用的图形未在此处计入");
            return;
        }
        if (l == "foreignObject")
        {
            w.D("warn", "foreignObject", el, "外来对象（foreignObject，如 HTML）不解析，已忽略");
            return;
        }
        if (Animations.Contains(l))
        {
            w.D("warn", "animate", el, "动画元素不执行：按静态属性取值");
            return;
        }
        w.D("warn", "unknownEl", el, "未识别或首版不支持的元素 <" + l + ">：其内容未计入");
    }

    private static void Shape(SvgNode el, string tag, Inherited ctx, Ctx w)
    {
        var st = ctx.St;

        double L(string k, char axis, double fallback)
            => Len(el, k, axis, w, fallback);

        bool IsAuto(string name)
        {
            var a = el.Attr(name);
            return a is null || JsText.Trim(a).Length == 0 || JsText.ToLower(JsText.Trim(a)) == "auto";
        }

        void Empty(string why) => w.D("warn", "empty", el, why + "：不绘制，未计入");
        // Hidden or collapsed shapes are skipped before any geometry is built, so they use none of
        // the point budget.
        if (st[6] != "visible")
        {
            w.D("info", "hidden", el, "visibility:" + st[6] + "：元素不可见，跳过");
            return;
        }
        // Each shape gets its own Pen bound to the accumulated matrix; the point budget stays
        // shared through Ctx.
        var pen = new Pen(ctx.M, w.Tol, w);
        HolidayPendantSvgCircle? circle = null;
        try
        {
            switch (tag)
            {
                case "path":
                {
                    var d = el.Attr("d");
                    // A missing or blank d is reported as empty rather than as a syntax error.
                    if (d is null || JsText.Trim(d).Length == 0) { Empty("没有 d 属性或 d 为空"); return; }
                    PathData(d, pen);
                    break;
                }
                case "rect":
                {
                    var x = L("x", 'x', 0);
                    var y = L("y", 'y', 0);
                    var rw = L("width", 'x', 0);
                    var rh = L("height", 'y', 0);
                    if (rw < 0 || rh < 0) throw new SvgFault("badNumber", "width/height 不能为负");
                    if (rw == 0 || rh == 0) { Empty("宽或高为 0"); return; }
                    // A missing or auto rx or ry counts as omitted, and negative values raise
                    // badNumber.
                    var rxA = IsAuto("rx") ? null : (double?)L("rx", 'x', 0);
                    var ryA = IsAuto("ry") ? null : (double?)L("ry", 'y', 0);
                    if (rxA < 0 || ryA < 0) throw new SvgFault("badNumber", "rx/ry 不能为负");
                    // Both omitted mean 0; one omitted takes the other (SVG 1.1 rect).
                    var rx = rxA ?? ryA ?? 0;
                    // Both radii are then capped at half the side: width 10, height 4 and rx 3
                    // give rx 3 and ry 2.
                    var ry = ryA ?? rx;
                    rx = Math.Min(rx, rw / 2);
                    ry = Math.Min(ry, rh / 2);
                    // The rounded outline starts just right of the top-left corner and runs
                    // clockwise on screen. Each corner is a quarter turn of Ell that ends exactly
                    // on the next straight edge.
                    if (rx > 0 && ry > 0)
                    {
                        pen.MoveTo(x + rx, y);
                        pen.LineTo(x + rw - rx, y);
                        pen.Ell(x + rw - rx, y + ry, rx, ry, 0, -Math.PI / 2, Math.PI / 2, x + rw, y + ry);
                        pen.LineTo(x + rw, y + rh - ry);
                        pen.Ell(x + rw - rx, y + rh - ry, rx, ry, 0, 0, Math.PI / 2, x + rw - rx, y + rh);
                        pen.LineTo(x + rx, y + rh);
                        pen.Ell(x + rx, y + rh - ry, rx, ry, 0, Math.PI / 2, Math.PI / 2, x, y + rh - ry);
                        pen.LineTo(x, y + ry);
                        pen.Ell(x + rx, y + ry, rx, ry, 0, Math.PI, Math.PI / 2, x + rx, y);
                        pen.Close();
                    }
                    else
                    {
                        pen.MoveTo(x, y);
                        pen.LineTo(x + rw, y);
                        pen.LineTo(x + rw, y + rh);
                        pen.LineTo(x, y + rh);
                        pen.Close();
                    }
                    break;
                }
                case "circle":
                case "ellipse":
                {
                    var cx = L("cx", 'x', 0);
                    var cy = L("cy", 'y', 0);
                    double rx, ry;
                    // A circle's radius uses the 'd' viewport axis for percentages, so r="10%" on
                    // a 300 by 400 viewport is about 35.3553.
                    if (tag == "circle") { rx = ry = L("r", 'd', 0); }
                    else
                    {
                        var xr = IsAuto("rx") ? null : (double?)L("rx", 'x', 0);
                        var yr = IsAuto("ry") ? null : (double?)L("ry", 'y', 0);
                        rx = xr ?? yr ?? 0;
                        ry = yr ?? rx;
                    }
                    if (rx < 0 || ry < 0) throw new SvgFault("badNumber", (tag == "circle" ? "r" : "rx/ry") + " 不能为负");
                    if (rx == 0 || ry == 0) { Empty("半径为 0"); return; }
                    var rxv = rx;
                    var ryv = ry;
                    pen.MoveTo(cx + rxv, cy);
                    pen.Ell(cx, cy, rxv, ryv, 0, 0, Math.PI * 2, cx + rxv, cy);
                    pen.Close();
                    // An exact circle is recorded only for a round shape under a similarity
                    // transform. The centre has y negated like the rings, and the radius scales by
                    // the square root of the determinant, so scale(2) doubles it.
                    if (rx == ry && Similar(ctx.M))
                    {
                        var m = ctx.M;
                        var nx = m[0] * cx + m[2] * cy + m[4];
                        var ny = m[1] * cx + m[3] * cy + m[5];
                        circle = new HolidayPendantSvgCircle(nx, -ny, rx * Math.Sqrt(Math.Abs(m[0] * m[3] - m[1] * m[2])));
                    }
                    break;
                }
                case "polygon":
                case "polyline":
                {
                    var pts = el.Attr("points");
                    if (pts is null || JsText.Trim(pts).Length == 0) { Empty("没有 points"); return; }
                    // Nums rejects stray commas, and the count and range checks that follow reject
                    // odd or out-of-range lists, raising faults that exclude the element.
                    var nums = Nums(pts) ?? throw new SvgFault("pointsSyntax", "points 语法错误：“" + JsText.Clip(pts, 40) + "”");
                    if (nums.Count % 2 != 0) throw new SvgFault("pointsSyntax",
                        "points 的坐标个数为奇数（" + S(nums.Count) + " 个）");
                    foreach (var v in nums)
                        if (!JsNumber.InRange(v)) throw new SvgFault("badNumber",
                            "points 中的数值 " + JsNumber.ToJsString(v) + " 是非有限数或超出范围（|v| > 1e7）");
                    // Fewer than four numbers means fewer than two points, which is reported as
                    // empty, not as an error.
                    if (nums.Count < 4) { Empty("points 少于 2 个点"); return; }
                    pen.MoveTo(nums[0], nums[1]);
                    for (var i = 2; i < nums.Count; i += 2) pen.LineTo(nums[i], nums[i + 1]);
                    if (tag == "polygon") pen.Close();
                    break;
                }
                // Only line reaches this branch, since Elem sends just the Shapes tags here;
                // missing coordinates default to 0.
                default:
                {
                    var x1 = L("x1", 'x', 0);
                    var y1 = L("y1", 'y', 0);
                    var x2 = L("x2", 'x', 0);
                    var y2 = L("y2", 'y', 0);
                    pen.MoveTo(x1, y1);
                    pen.LineTo(x2, y2);
                    break;
                }
            }
        }
        catch (SvgFault e)
        {
            w.D("error", e.Code, el, e.Message + "；该元素未计入");
            return;
        }
        // Every transformed point is range-checked, because a transform can push in-range inputs
        // beyond 1e7. Polyline and line subpaths are marked so Finish never welds them.
        foreach (var s in pen.Subs)
        {
            foreach (var (px, py) in s.Pts)
                if (!JsNumber.InRange(px) || !JsNumber.InRange(py))
                {
                    w.D("error", "badNumber", el,
                        "变换后的坐标是非有限数或超出范围（|v| > 1e7）；该元素未计入");
                    return;
                }
            if (tag is "polyline" or "line") s.Nw = true;
        }
        HolidayPendantSvgStroke? stroke = null;
        if (st[2] != "none")
        {
            var sw = LenParse(st[3]);
            // Percent widths scale VpD, with an unknown viewport counting as 0; other units
            // convert through CssPerUnit, and an unparseable value falls back to 1. The width is
            // then scaled by the square root of the absolute determinant, so stroke-width 2 under
            // scale(3) becomes 6. A zero width records no stroke.
            var w1 = sw is { } d ? (d.Unit == "%" ? d.Value / 100 * w.VpD.GetValueOrDefault() : d.Value * CssPerUnit[d.Unit]) : 1.0;
            var m = ctx.M;
            w1 *= Math.Sqrt(Math.Abs(m[0] * m[3] - m[1] * m[2]));
            if (w1 > 0) stroke = new HolidayPendantSvgStroke(w1, st[4], st[5]);
        }
        // The sequence number is taken last, after any diagnostics Shape emitted, so Finish's
        // messages sort after them.
        w.Recs.Add(new Rec(el, tag, st, ctx.Role, pen.Subs, circle, stroke, w.Seq()));
    }

    /// <summary>
    /// Shared by Push and Ell, so both budget overruns report the same code and message.
    /// </summary>
    private static SvgFault TooComplex()
        => new("tooComplex", "离散点数超过上限 " + S(MaxPoints) + "：请增大 tol 或简化图形");

    /// <summary>
    /// Distance from p to segment ab. The projection parameter is clamped to 0..1, and a
    /// zero-length segment measures the distance to a.
    /// </summary>
    private static double SegDist((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        var t = len2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0;
        t = t < 0 ? 0 : (t > 1 ? 1 : t);
        return JsNumber.Hypot(a.X + t * dx - p.X, a.Y + t * dy - p.Y);
    }

    /// <summary>
    /// Midpoint of two points, used for de Casteljau subdivision in Flat.
    /// </summary>
    private static (double X, double Y) Mid((double X, double Y) a, (double X, double Y) b)
        => ((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    // --- path data ------------------------------------------------------------

    private static void PathData(string d, Pen pen)
    {
        // i is the shared cursor that every local helper below reads and advances.
        var n = d.Length;
        var i = 0;

        void Ws()
        {
            while (i < n && JsText.IsXmlSpace(d[i])) i++;
        }

        // The position in the message is 1-based and shows up to 12 characters from the failing
        // spot.
        SvgFault Fail(string msg)
            => new("pathSyntax", "路径语法错误（第 " + S(i + 1) + " 个字符"
                + (i < n ? "「" + JsText.ClipFrom(d, i, 12) + "」" : "，已到结尾") + "）：" + msg);

        // A comma may come before every argument except the first one after a command letter, so
        // "M,1 2" fails while "M1,2" works. Each number is checked against the 1e7 range.
        double Num(bool first)
        {
            Ws();
            var comma = false;
            if (!first && i < n && d[i] == ',')
            {
                comma = true;
                i++;
                Ws();
            }
            var end = JsNumber.Scan(d, i);
            if (end < 0) throw Fail(comma ? "逗号后缺少数值" : "缺少数值");
            var v = JsNumber.Parse(d, i, end);
            if (!JsNumber.InRange(v))
                throw new SvgFault("badNumber", "路径数值 " + JsText.Clip(d[i..end], 24) + "（第 " + S(i + 1)
                    + " 个字符）是非有限数或超出范围（|v| > 1e7）");
            i = end;
            return v;
        }

        // A flag is a single 0 or 1 with an optional comma before it, and needs no separator after
        // it. So "a5 5 0 107 8" reads large-arc 1 and sweep 0, followed by 7 and 8.
        bool Flag()
        {
            Ws();
            if (i < n && d[i] == ',')
            {
                i++;
                Ws();
            }
            var c = i < n ? d[i] : '\0';
            if (c != '0' && c != '1') throw Fail("弧的 large-arc / sweep 标志必须是 0 或 1");
            i++;
            return c == '1';
        }

        // Peeks without consuming anything. The command repeats only if the next token, after
        // whitespace and at most one comma, starts like a number.
        bool More()
        {
            var j = i;
            while (j < n && JsText.IsXmlSpace(d[j])) j++;
            if (j < n && d[j] == ',')
            {
                j++;
                while (j < n && JsText.IsXmlSpace(d[j])) j++;
            }
            return j < n && "0123456789+-.".Contains(d[j], StringComparison.Ordinal);
        }

        // cx, cy is the current point and sx, sy the subpath start. lcx, lcy is the last cubic's
        // second control point and lqx, lqy the last quadratic control point, both kept for
        // reflection.
        double cx = 0, cy = 0, sx = 0, sy = 0, lcx = 0, lcy = 0, lqx = 0, lqy = 0;
        var prev = '\0';
        var afterClose = false;
        var started = false;
        while (true)
        {
            Ws();
            if (i >= n) break;
            var ch = d[i];
            // Any non-command character here is an error, including a stray comma between
            // commands.
            if (!"MmZzLlHhVvCcSsQqTtAa".Contains(ch, StringComparison.Ordinal))
                throw Fail(ch == ',' ? "多余的逗号" : (started ? "未知的命令或多余的字符" : "路径必须以 M 或 m 开始"));
            if (!started && ch != 'M' && ch != 'm') throw Fail("路径必须以 M 或 m 开始");
            started = true;
            i++;
            var cmd = ch;
            var first = true;
            char up;
            do
            {
                up = char.ToUpperInvariant(cmd);
                var rel = cmd != up;
                // After Z, a drawing command other than M begins a new subpath at the closed
                // subpath's start, since cx, cy were reset to it.
                if (afterClose && up != 'M' && up != 'Z')
                {
                    pen.MoveTo(cx, cy);
                    afterClose = false;
                }
                switch (up)
                {
                    case 'M':
                    {
                        var x = Num(first);
                        var y = Num(false);
                        if (rel) { x += cx; y += cy; }
                        pen.MoveTo(x, y);
                        cx = sx = x;
                        cy = sy = y;
                        afterClose = false;
                        prev = 'M';
                        // Extra coordinate pairs after M are implicit line-tos, relative when the
                        // M was.
                        cmd = rel ? 'l' : 'L';
                        break;
                    }
                    // Z takes no arguments, and the loop condition never repeats it.
                    case 'Z':
                        pen.Close();
                        cx = sx;
                        cy = sy;
                        afterClose = true;
                        prev = 'Z';
                        break;
                    case 'L':
                    {
                        var x = Num(first);
                        var y = Num(false);
                        if (rel) { x += cx; y += cy; }
                        pen.LineTo(x, y);
                        cx = x;
                        cy = y;
                        prev = 'L';
                        break;
                    }
                    case 'H':
                    {
                        var x = Num(first);
                        if (rel) x += cx;
                        pen.LineTo(x, cy);
                        cx = x;
                        prev = 'L';
                        break;
                    }
                    case 'V':
                    {
                        var y = Num(first);
                        if (rel) y += cy;
                        pen.LineTo(cx, y);
                        cy = y;
                        prev = 'L';
                        break;
                    }
                    case 'C':
                    {
                        var x1 = Num(first);
                        var y1 = Num(false);
                        var x2 = Num(false);
                        var y2 = Num(false);
                        var x = Num(false);
                        var y = Num(false);
                        if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; x += cx; y += cy; }
                        pen.Cubic(cx, cy, x1, y1, x2, y2, x, y);
                        lcx = x2;
                        lcy = y2;
                        cx = x;
                        cy = y;
                        prev = 'C';
                        break;
                    }
                    case 'S':
                    {
                        var x2 = Num(first);
                        var y2 = Num(false);
                        var x = Num(false);
                        var y = Num(false);
                        if (rel) { x2 += cx; y2 += cy; x += cx; y += cy; }
                        // The first control point reflects the previous one only after C or S. For
                        // a prior C ending at 10,10 with second control 8,6, it is 12,14;
                        // otherwise it equals the current point.
                        var x1 = prev == 'C' ? 2 * cx - lcx : cx;
                        var y1 = prev == 'C' ? 2 * cy - lcy : cy;
                        pen.Cubic(cx, cy, x1, y1, x2, y2, x, y);
                        lcx = x2;
                        lcy = y2;
                        cx = x;
                        cy = y;
                        prev = 'C';
                        break;
                    }
                    case 'Q':
                    {
                        var x1 = Num(first);
                        var y1 = Num(false);
                        var x = Num(false);
                        var y = Num(false);
                        if (rel) { x1 += cx; y1 += cy; x += cx; y += cy; }
                        pen.Quad(cx, cy, x1, y1, x, y);
                        lqx = x1;
                        lqy = y1;
                        cx = x;
                        cy = y;
                        prev = 'Q';
                        break;
                    }
                    case 'T':
                    {
                        var x = Num(first);
                        var y = Num(false);
                        if (rel) { x += cx; y += cy; }
                        // T reflects the previous quadratic control only after Q or T, and stores
                        // the reflected point, so chained T commands keep reflecting.
                        var x1 = prev == 'Q' ? 2 * cx - lqx : cx;
                        var y1 = prev == 'Q' ? 2 * cy - lqy : cy;
                        pen.Quad(cx, cy, x1, y1, x, y);
                        lqx = x1;
                        lqy = y1;
                        cx = x;
                        cy = y;
                        prev = 'Q';
                        break;
                    }
                    default:
                    {
                        var rx = Num(first);
                        var ry = Num(false);
                        var rot = Num(false);
                        var large = Flag();
                        var sweep = Flag();
                        var x = Num(false);
                        var y = Num(false);
                        // Only the endpoint is relative; the radii, rotation and flags are taken
                        // as written.
                        if (rel) { x += cx; y += cy; }
                        pen.Arc(cx, cy, rx, ry, rot, large, sweep, x, y);
                        cx = x;
                        cy = y;
                        prev = 'A';
                        break;
                    }
                }
                // Only the first argument set after a letter may lack a leading comma; repeated
                // sets may start with one.
                first = false;
            } while (up != 'Z' && More());
        }
    }

    // --- transforms and numbers ---------------------------------------------

    private static double[] Identity() => [1, 0, 0, 1, 0, 0];

    /// <summary>
    /// Composes affine matrices stored as a, b, c, d, e, f, where x' = a x + c y + e and y' = b x +
    /// d y + f. The result applies q first, then p.
    /// </summary>
    private static double[] Mul(double[] p, double[] q) =>
    [
        p[0] * q[0] + p[2] * q[1], p[1] * q[0] + p[3] * q[1],
        p[0] * q[2] + p[2] * q[3], p[1] * q[2] + p[3] * q[3],
        p[0] * q[4] + p[2] * q[5] + p[4], p[1] * q[4] + p[3] * q[5] + p[5],
    ];

    /// <summary>
    /// True for a uniform scale with rotation (a = d, b = -c) or with a reflection (a = -d, b = c),
    /// within 1e-9 of the largest coefficient. A zero or NaN linear part gives false.
    /// </summary>
    private static bool Similar(double[] m)
    {
        var scale = Math.Max(Math.Max(Math.Abs(m[0]), Math.Abs(m[1])), Math.Max(Math.Abs(m[2]), Math.Abs(m[3])));
        if (!(scale > 0)) return false;
        var eps = 1e-9 * scale;
        return (Math.Abs(m[0] - m[3]) <= eps && Math.Abs(m[1] + m[2]) <= eps)
            || (Math.Abs(m[0] + m[3]) <= eps && Math.Abs(m[1] - m[2]) <= eps);
    }

    /// <summary>
    /// Splits a whitespace- or comma-separated list; a comma is allowed only between numbers. "1,2
    /// 3" gives three values and "1-2" gives 1 and -2, while ",1", "1," and "1,,2" give null. A
    /// blank string gives an empty list, and values are not range-checked.
    /// </summary>
    private static List<double>? Nums(string s)
    {
        var list = new List<double>();
        var n = s.Length;
        var i = 0;
        while (true)
        {
            while (i < n && JsText.IsXmlSpace(s[i])) i++;
            if (i >= n) return list;
            if (list.Count > 0 && s[i] == ',')
            {
                i++;
                while (i < n && JsText.IsXmlSpace(s[i])) i++;
                if (i >= n) return null;
            }
            var end = JsNumber.Scan(s, i);
            if (end < 0) return null;
            list.Add(JsNumber.Parse(s, i, end));
            i = end;
        }
    }

    /// <summary>
    /// Requires a number followed directly by a listed unit, or by nothing. "10MM" gives 10 mm,
    /// while "10 mm", "10q" and "1e" give null.
    /// </summary>
    private static HolidayPendantSvgLength? LenParse(string raw)
    {
        var t = JsText.Trim(raw);
        var end = JsNumber.Scan(t, 0);
        if (end < 0) return null;
        string unit;
        if (end == t.Length) unit = "";
        else
        {
            string? found = null;
            foreach (var u in LengthUnits)
                if (t.Length - end == u.Length && JsText.AsciiEqualsIgnoreCase(t, end, u))
                {
                    found = u;
                    break;
                }
            if (found is null) return null;
            unit = found;
        }
        return new HolidayPendantSvgLength(JsNumber.Parse(t, 0, end), unit);
    }

    /// <summary>
    /// Allows a non-negative in-range number with no unit, an absolute unit or a percentage; em and
    /// ex are refused because nothing here resolves font size.
    /// </summary>
    private static bool StrokeWidthOk(string v)
        => LenParse(v) is { } l && JsNumber.InRange(l.Value) && l.Value >= 0 && l.Unit != "em" && l.Unit != "ex";

    /// <summary>
    /// Parses an inline style declaration list. Comments are replaced by a space, and an unclosed
    /// comment drops the rest. Semicolons inside quotes or parentheses do not split, so url(a;b)
    /// stays whole. Names are lower-cased, later declarations override earlier ones, and parts
    /// without a colon are ignored.
    /// </summary>
    private static Dictionary<string, string> Decl(string? s)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(s)) return result;
        var text = s;
        int open;
        while ((open = text.IndexOf("/*", StringComparison.Ordinal)) >= 0)
        {
            var close = text.IndexOf("*/", open + 2, StringComparison.Ordinal);
            text = text[..open] + " " + (close >= 0 ? text[(close + 2)..] : "");
        }
        var parts = new List<string>();
        var depth = 0;
        var from = 0;
        var quote = '\0';
        for (var k = 0; k <= text.Length; k++)
        {
            var c = k < text.Length ? text[k] : '\0';
            if (k == text.Length || (c == ';' && depth == 0 && quote == '\0'))
            {
                parts.Add(text[from..k]);
                from = k + 1;
            }
            else if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'') quote = c;
            else if (c == '(') depth++;
            else if (c == ')' && depth > 0) depth--;
        }
        foreach (var part in parts)
        {
            var colon = part.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0) continue;
            var name = JsText.ToLower(JsText.Trim(part[..colon]));
            if (name.Length > 0) result[name] = StripImportant(JsText.Trim(part[(colon + 1)..]));
        }
        return result;
    }

    /// <summary>
    /// "red  !important" becomes "red"; the suffix is matched case-insensitively and only at the
    /// very end.
    /// </summary>
    private static string StripImportant(string v)
    {
        var a = v.Length - "!important".Length;
        if (a < 0 || !JsText.AsciiEqualsIgnoreCase(v, a, "!important")) return v;
        while (a > 0 && JsText.IsSpace(v[a - 1])) a--;
        return v[..a];
    }

    /// <summary>
    /// Resolves each property. The inline style beats the attribute, and blank values fall back.
    /// inherit, and unset on inherited properties, take the parent value; initial, and unset
    /// otherwise, take the initial value. Invalid keywords warn and fall back, and accepted values
    /// are stored trimmed and lower-cased.
    /// </summary>
    private static string[] Style(SvgNode el, string[] ps, Ctx w)
    {
        // Decl is parsed once per node and cached; Elem reads it again for the reference checks.
        el.Decl ??= Decl(el.Attr("style"));
        var result = new string[Properties.Length];
        for (var d = 0; d < Properties.Length; d++)
        {
            var name = Properties[d];
            var fallback = Inherits[d] ? ps[d] : Init[d];
            var raw = el.Decl.TryGetValue(name, out var dv) ? dv : el.Attr(name);
            if (raw is null)
            {
                result[d] = fallback;
                continue;
            }
            var v = JsText.ToLower(JsText.Trim(raw));
            if (v.Length == 0) result[d] = fallback;
            else if (v == "inherit" || (v == "unset" && Inherits[d])) result[d] = ps[d];
            else if (v is "initial" or "unset") result[d] = Init[d];
            else if ((Allowed[d] is { } allowed && Array.IndexOf(allowed, v) < 0) || (d == PStrokeWidth && !StrokeWidthOk(v)))
            {
                w.D("warn", "badStyle", el, name + ":" + JsText.Clip(v, 30) + " 不是有效取值，按"
                    + (Inherits[d] ? "继承值" : "默认值") + "处理");
                result[d] = fallback;
            }
            else result[d] = v;
        }
        return result;
    }

    /// <summary>
    /// Length attributes for shapes. A blank or missing value gives the fallback. Percentages use
    /// the viewport on the given axis and fail when it is unknown; em and ex fail. Other units
    /// convert at 96 per inch with an info note, so x="1in" becomes 96, and "50%" on a 200-wide
    /// viewport becomes 100.
    /// </summary>
    private static double Len(SvgNode el, string k, char axis, Ctx w, double fallback)
    {
        var raw = el.Attr(k);
        if (raw is null || JsText.Trim(raw).Length == 0) return fallback;
        var l = LenParse(raw)
            ?? throw new SvgFault("badNumber", "属性 " + k + "=\"" + JsText.Clip(raw, 40) + "\" 不是有效数值");
        if (!JsNumber.InRange(l.Value))
            throw new SvgFault("badNumber", "属性 " + k + "=\"" + JsText.Clip(raw, 40) + "\" 是非有限数或超出范围（|v| > 1e7）");
        if (l.Unit is "em" or "ex")
            throw new SvgFault("badNumber", "属性 " + k + "=\"" + JsText.Clip(raw, 40) + "\" 使用 em/ex 相对字号单位，首版不支持");
        if (l.Unit == "%")
        {
            if (w.Viewport(axis) is not { } vp || !(vp > 0))
                throw new SvgFault("badNumber", "属性 " + k + "=\"" + JsText.Clip(raw, 40) + "\" 是百分比，但视口尺寸未知");
            return l.Value / 100 * vp;
        }
        var v = l.Value * CssPerUnit[l.Unit];
        if (l.Unit.Length > 0 && l.Unit != "px")
            w.D("info", "cssUnit", el, "长度 " + k + "=\"" + JsText.Clip(JsText.Trim(raw), 40) + "\" 按 CSS 规则换算为 "
                + F(v) + " 用户单位（1in＝96 用户单位，与根元素的单位无关）");
        return v;
    }

    /// <summary>
    /// Degrees to radians, for rotate and skew angles.
    /// </summary>
    private static double Rad(double x) => x * Math.PI / 180;

    /// <summary>
    /// Parses a transform list left to right and right-multiplies each function. So in
    /// "translate(10) scale(2)" a point is scaled first, then translated: 1,0 maps to 12,0.
    /// Functions may be separated by whitespace or one comma.
    /// </summary>
    private static double[] Xform(string source)
    {
        var m = Identity();
        var s = JsText.Trim(source);
        if (s.Length == 0 || JsText.ToLower(s) == "none") return m;
        var pos = 0;
        while (pos < s.Length)
        {
            var j = pos;
            while (j < s.Length && JsText.IsSpace(s[j])) j++;
            (string Name, int[] Args)? fn = null;
            // Names are matched by prefix at the current position, then optional whitespace and an
            // opening parenthesis are required. The arguments end at the next parenthesis of
            // either kind, which must be a closing one.
            foreach (var f in TransformFunctions)
                if (s.AsSpan(j).StartsWith(f.Name, StringComparison.Ordinal))
                {
                    fn = f;
                    break;
                }
            var open = -1;
            var close = -1;
            if (fn is { } found)
            {
                j += found.Name.Length;
                while (j < s.Length && JsText.IsSpace(s[j])) j++;
                if (j < s.Length && s[j] == '(')
                {
                    open = j + 1;
                    var p = open;
                    while (p < s.Length && s[p] != '(' && s[p] != ')') p++;
                    if (p < s.Length && s[p] == ')') close = p;
                }
            }
            if (fn is not { } func || close < 0)
                throw new SvgFault("transformSyntax", "transform 语法错误（第 " + S(pos + 1) + " 个字符「"
                    + JsText.ClipFrom(s, pos, 16) + "」附近）");
            j = close + 1;
            while (j < s.Length && JsText.IsSpace(s[j])) j++;
            if (j < s.Length && s[j] == ',') j++;
            pos = j;
            var args = s[open..close];
            var k = Nums(args);
            // Arguments must parse with Nums and match an allowed count; for example, rotate(30,
            // 5) with two values fails.
            if (k is null || Array.IndexOf(func.Args, k.Count) < 0)
                throw new SvgFault("transformSyntax", "transform 中 " + func.Name + "(" + JsText.Clip(args, 30) + ") 的参数个数或格式不对");
            foreach (var v in k)
                if (!JsNumber.InRange(v))
                    throw new SvgFault("badNumber", "transform 中 " + func.Name + " 的数值 " + JsNumber.ToJsString(v)
                        + " 是非有限数或超出范围（|v| > 1e7）");
            double[] t;
            switch (func.Name)
            {
                case "matrix":
                    t = [k[0], k[1], k[2], k[3], k[4], k[5]];
                    break;
                case "translate":
                    t = [1, 0, 0, 1, k[0], k.Count > 1 ? k[1] : 0];
                    break;
                case "scale":
                    t = [k[0], 0, 0, k.Count > 1 ? k[1] : k[0], 0, 0];
                    break;
                case "rotate":
                {
                    var c = Math.Cos(Rad(k[0]));
                    var sn = Math.Sin(Rad(k[0]));
                    t = [c, sn, -sn, c, 0, 0];
                    // rotate with a centre becomes translate(cx,cy), then the rotation, then
                    // translate(-cx,-cy), so the centre point stays fixed.
                    if (k.Count == 3)
                        t = Mul(Mul([1, 0, 0, 1, k[1], k[2]], t), [1, 0, 0, 1, -k[1], -k[2]]);
                    break;
                }
                case "skewX":
                    t = [1, 0, Math.Tan(Rad(k[0])), 1, 0, 0];
                    break;
                default:
                    t = [1, Math.Tan(Rad(k[0])), 0, 1, 0, 0];
                    break;
            }
            m = Mul(m, t);
        }
        return m;
    }

    // --- XML reading ----------------------------------------------------------

    private static XmlRead XmlFail(int pos, string msg) => new(null, [], false, pos, msg, "xml");

    /// <summary>
    /// A synthetic #doc node sits at the bottom of the open-element stack, so top-level content can
    /// be told apart. Text outside the root must be whitespace. Comments, CDATA and processing
    /// instructions are skipped, and DOCTYPE is skipped after noting entity declarations. Every
    /// error stops reading with a position for LineCol.
    /// </summary>
    private static XmlRead ReadXml(string src)
    {
        var n = src.Length;
        var pos = 0;
        var count = 0;
        var doc = new SvgNode("#doc", null, 0);
        var stack = new List<SvgNode> { doc };
        var bad = new List<string>();
        SvgNode? root = null;
        var dtdEntities = false;
        while (pos < n)
        {
            var lt = src.IndexOf('<', pos);
            var textEnd = lt < 0 ? n : lt;
            if (textEnd > pos)
            {
                if (stack.Count == 1)
                {
                    if (JsText.HasNonSpace(src, pos, textEnd))
                        return XmlFail(pos, root is not null ? "根元素结束后还有多余文字" : "根元素之前出现文字");
                }
                else
                {
                    var top = stack[^1];
                    // Text is appended, entity-decoded, only while the element's text is shorter
                    // than MaxDepth characters; CDATA contents are never added.
                    if (top.Text.Length < MaxDepth) top.Text += Decode(src[pos..textEnd], bad);
                }
            }
            if (lt < 0) break;
            pos = lt;
            if (At(src, pos, "<!--"))
            {
                var end = src.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                if (end < 0) return XmlFail(pos, "注释没有结束（缺少 -->）");
                pos = end + 3;
            }
            else if (At(src, pos, "<![CDATA["))
            {
                if (stack.Count == 1) return XmlFail(pos, "CDATA 只能出现在元素内部");
                var end = src.IndexOf("]]>", pos + 9, StringComparison.Ordinal);
                if (end < 0) return XmlFail(pos, "CDATA 没有结束（缺少 ]]>）");
                pos = end + 3;
            }
            else if (At(src, pos, "<?"))
            {
                var end = src.IndexOf("?>", pos + 2, StringComparison.Ordinal);
                if (end < 0) return XmlFail(pos, "处理指令没有结束（缺少 ?>）");
                pos = end + 2;
            }
            else if (At(src, pos, "<!DOCTYPE"))
            {
                // The DOCTYPE is scanned to its closing bracket while skipping quoted strings,
                // comments and the bracketed internal subset, so a bracket inside them does not
                // end it.
                if (root is not null) return XmlFail(pos, "DOCTYPE 只能出现在根元素之前");
                var t = pos + 9;
                var depth = 0;
                var quote = '\0';
                for (; t < n; t++)
                {
                    var c = src[t];
                    if (quote != '\0')
                    {
                        if (c == quote) quote = '\0';
                    }
                    else if (At(src, t, "<!--"))
                    {
                        var end = src.IndexOf("-->", t + 4, StringComparison.Ordinal);
                        if (end < 0)
                        {
                            t = n;
                            break;
                        }
                        t = end + 2;
                    }
                    else if (c is '"' or '\'') quote = c;
                    else if (c == '[') depth++;
                    else if (c == ']') depth--;
                    else if (c == '>' && depth <= 0) break;
                }
                if (t >= n) return XmlFail(pos, "DOCTYPE 没有结束");
                // Only the presence of an ENTITY declaration is noted; nothing defined there is
                // expanded.
                dtdEntities = src.IndexOf("<!ENTITY", pos, t - pos, StringComparison.Ordinal) >= 0;
                pos = t + 1;
            }
            else if (pos + 1 < n && src[pos + 1] == '!')
            {
                return XmlFail(pos, "不支持的标记声明「" + JsText.ClipFrom(src, pos, 12) + "」");
            }
            else if (pos + 1 < n && src[pos + 1] == '/')
            {
                var nameEnd = ScanName(src, pos + 2);
                if (nameEnd < 0) return XmlFail(pos, "结束标签缺少元素名");
                var name = src[(pos + 2)..nameEnd];
                var gt = SkipXmlSpace(src, nameEnd);
                if (gt >= n || src[gt] != '>') return XmlFail(gt, "结束标签 </" + name + "> 格式错误");
                if (stack.Count == 1) return XmlFail(pos, "多余的结束标签 </" + name + ">");
                var current = stack[^1];
                // A closing tag must match the innermost open element exactly, prefix included.
                if (current.Name != name)
                    return XmlFail(pos, "结束标签 </" + name + "> 与开始标签 <" + current.Name + "> 不配对");
                stack.RemoveAt(stack.Count - 1);
                pos = gt + 1;
            }
            else
            {
                var nameEnd = ScanName(src, pos + 1);
                if (nameEnd < 0) return XmlFail(pos, "“<” 后面不是合法的元素名");
                if (stack.Count == 1 && root is not null) return XmlFail(pos, "文档只能有一个根元素");
                // The stack holds #doc plus the open elements, so more than 400 entries means a
                // new element would sit at depth 401.
                if (stack.Count > MaxDepth) return XmlFail(pos, "元素嵌套超过 400 层");
                if (++count > MaxElements)
                    return new XmlRead(null, [], false, pos,
                        "SVG 元素个数超过上限 " + S(MaxElements) + "（原生设防上限）：无法解析，请简化图形", "tooComplex");
                var parent = stack[^1];
                var node = new SvgNode(src[(pos + 1)..nameEnd], parent, pos);
                var j = nameEnd;
                var selfClose = false;
                while (true)
                {
                    var before = j;
                    j = SkipXmlSpace(src, j);
                    if (j >= n) return XmlFail(pos, "开始标签 <" + node.Name + "> 没有结束");
                    if (src[j] == '>')
                    {
                        j++;
                        break;
                    }
                    if (src[j] == '/' && j + 1 < n && src[j + 1] == '>')
                    {
                        j += 2;
                        selfClose = true;
                        break;
                    }
                    // If no whitespace was skipped since the tag name or the previous value, the
                    // next attribute is rejected.
                    if (j == before) return XmlFail(j, "属性之间缺少空白");
                    var attrEnd = ScanName(src, j);
                    if (attrEnd < 0) return XmlFail(j, "属性名不合法");
                    var attr = src[j..attrEnd];
                    j = SkipXmlSpace(src, attrEnd);
                    if (j >= n || src[j] != '=') return XmlFail(j, "属性 " + attr + " 缺少“=”");
                    j = SkipXmlSpace(src, j + 1);
                    var q = j < n ? src[j] : '\0';
                    if (q != '"' && q != '\'') return XmlFail(j, "属性 " + attr + " 的值必须用引号括起");
                    var qEnd = src.IndexOf(q, j + 1);
                    if (qEnd < 0) return XmlFail(j, "属性 " + attr + " 的值缺少结束引号");
                    var raw = src[(j + 1)..qEnd];
                    if (raw.Contains('<', StringComparison.Ordinal)) return XmlFail(j, "属性 " + attr + " 的值里不能出现“<”");
                    // Duplicate names are compared as written, so the same local name under two
                    // prefixes is allowed.
                    if (node.HasAttr(attr)) return XmlFail(j, "属性 " + attr + " 重复");
                    // Tabs, CR and LF in attribute values become spaces before entities are
                    // decoded. A literal newline is normalized, while &#10; still decodes to a
                    // newline.
                    node.AddAttr(attr, Decode(ReplaceTabsAndBreaks(raw), bad));
                    j = qEnd + 1;
                }
                parent.Kids.Add(node);
                // The first top-level element becomes the root; a second one was already rejected
                // above.
                if (stack.Count == 1) root = node;
                if (!selfClose) stack.Add(node);
                pos = j;
            }
        }
        if (stack.Count > 1)
        {
            var last = stack[^1];
            return XmlFail(last.Pos, "元素 <" + last.Name + "> 没有结束标签");
        }
        return new XmlRead(root, bad, dtdEntities, 0, null, "");
    }

    /// <summary>
    /// Ordinal prefix test at a position, with no substring allocation.
    /// </summary>
    private static bool At(string s, int i, string token)
        => s.AsSpan(i).StartsWith(token, StringComparison.Ordinal);

    private static int SkipXmlSpace(string s, int j)
    {
        while (j < s.Length && JsText.IsXmlSpace(s[j])) j++;
        return j;
    }

    /// <summary>
    /// Returns the index just past an XML-style name, or -1 when the first character cannot start
    /// one. Letters, underscore, colon and any character from U+00C0 up may start a name.
    /// </summary>
    private static int ScanName(string s, int start)
    {
        if (start >= s.Length || !IsNameStart(s[start])) return -1;
        var j = start + 1;
        while (j < s.Length && IsNameChar(s[j])) j++;
        return j;
    }

    private static bool IsNameStart(char c)
        => char.IsAsciiLetter(c) || c == '_' || c == ':' || c >= '\u00C0';

    private static bool IsNameChar(char c)
        => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_' or '\u00B7' || c >= '\u00C0';

    /// <summary>
    /// Each tab, CR or LF becomes one space, so a CRLF pair becomes two spaces.
    /// </summary>
    private static string ReplaceTabsAndBreaks(string raw)
    {
        if (raw.AsSpan().IndexOfAny('\t', '\n', '\r') < 0) return raw;
        var sb = new StringBuilder(raw);
        for (var i = 0; i < sb.Length; i++)
            if (sb[i] is '\t' or '\n' or '\r') sb[i] = ' ';
        return sb.ToString();
    }

    /// <summary>
    /// Expands the five predefined entities and numeric references. A reference to code point 0, a
    /// surrogate or a value beyond U+10FFFF is kept as written and added to bad, as is any other
    /// named entity. An &amp; that does not begin a well-formed reference is copied literally and
    /// not reported. For example, "&amp;#x41;" becomes A, while "&amp;nbsp;" stays and is listed.
    /// </summary>
    private static string Decode(string s, List<string> bad)
    {
        if (!s.Contains('&', StringComparison.Ordinal)) return s;
        var sb = new StringBuilder(s.Length);
        var pos = 0;
        while (true)
        {
            var amp = s.IndexOf('&', pos);
            if (amp < 0)
            {
                sb.Append(s, pos, s.Length - pos);
                break;
            }
            sb.Append(s, pos, amp - pos);
            var end = MatchEntity(s, amp);
            if (end < 0)
            {
                sb.Append('&');
                pos = amp + 1;
                continue;
            }
            var whole = s[amp..(end + 1)];
            var body = s[(amp + 1)..end];
            if (body[0] == '#')
            {
                var hex = body[1] is 'x' or 'X';
                long code = 0;
                for (var j = hex ? 2 : 1; j < body.Length; j++)
                {
                    var c = body[j];
                    // (c | 32) lower-cases ASCII letters, so A and a both give 10. MatchEntity has
                    // already limited the characters to decimal or hex digits.
                    var digit = char.IsAsciiDigit(c) ? c - '0' : (c | 32) - 'a' + 10;
                    code = code * (hex ? 16 : 10) + digit;
                    // Clamping keeps the accumulator from overflowing on long digit strings while
                    // still marking the value as invalid.
                    if (code > 0x10FFFF) code = 0x110000;
                }
                if (code is > 0 and <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF))
                    sb.Append(char.ConvertFromUtf32((int)code));
                else
                {
                    bad.Add(whole);
                    sb.Append(whole);
                }
            }
            else if (Entities.TryGetValue(body, out var text)) sb.Append(text);
            else
            {
                bad.Add(whole);
                sb.Append(whole);
            }
            pos = end + 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index of the semicolon ending &amp;#digits;, &amp;#xhex; or &amp;name;, or -1
    /// when the text after &amp; is not one of these.
    /// </summary>
    private static int MatchEntity(string s, int amp)
    {
        var n = s.Length;
        var i = amp + 1;
        if (i < n && s[i] == '#')
        {
            if (i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                var h = i + 2;
                while (h < n && char.IsAsciiHexDigit(s[h])) h++;
                return h > i + 2 && h < n && s[h] == ';' ? h : -1;
            }
            var d = i + 1;
            while (d < n && char.IsAsciiDigit(s[d])) d++;
            return d > i + 1 && d < n && s[d] == ';' ? d : -1;
        }
        if (i < n && (char.IsAsciiLetter(s[i]) || s[i] == '_'))
        {
            var j = i + 1;
            while (j < n && (char.IsAsciiLetterOrDigit(s[j]) || s[j] is '-' or '.' or '_')) j++;
            return j < n && s[j] == ';' ? j : -1;
        }
        return -1;
    }

    private static string LineCol(string src, int pos)
    {
        var line = 1;
        var lastBreak = -1;
        for (var i = 0; i < pos && i < src.Length; i++)
            if (src[i] == '\n')
            {
                line++;
                lastBreak = i;
            }
        return "第 " + S(line) + " 行第 " + S(pos - lastBreak) + " 列";
    }

    /// <summary>
    /// Carries a diagnostic code with its message; Elem and Shape catch it and report the element
    /// as not counted.
    /// </summary>
    private sealed class SvgFault(string code, string message) : InvalidOperationException(message)
    {
        public string Code { get; } = code;
    }

    private const string SvgNs = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Magnitude limit for every coordinate, length and transform number, checked by InRange.
    /// </summary>
    private const double Big = 1e7;

    /// <summary>
    /// Indexes into style arrays, matching the order of Properties.
    /// </summary>
    private const int PFill = 0, PFillRule = 1, PStroke = 2, PStrokeWidth = 3, PLinecap = 4,
        PLinejoin = 5, PVisibility = 6, PDisplay = 7;

    /// <summary>
    /// String helpers that follow JavaScript whitespace and casing rules, so messages and
    /// comparisons match that behaviour.
    /// </summary>
    internal static class JsText
    {
        /// <summary>
        /// The same whitespace set as WsClass, used by Trim, HasNonSpace and CollapseSpaces.
        /// </summary>
        public static bool IsSpace(char c) => c switch
        {
            '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' or
                '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF' => true,
            _ => c is >= '\u2000' and <= '\u200A',
        };

        /// <summary>Attribute and path whitespace: space, tab, CR, LF and form feed.</summary>
        public static bool IsXmlSpace(char c) => c is '\t' or '\n' or '\f' or '\r' or ' ';

        /// <summary>
        /// Returns the same instance when there is nothing to trim.
        /// </summary>
        public static string Trim(string s)
        {
            var a = 0;
            var b = s.Length;
            while (a < b && IsSpace(s[a])) a++;
            while (b > a && IsSpace(s[b - 1])) b--;
            return a == 0 && b == s.Length ? s : s[a..b];
        }

        public static bool HasNonSpace(string s, int start, int end)
        {
            for (var i = start; i < end; i++) if (!IsSpace(s[i])) return true;
            return false;
        }

        /// <summary>
        /// Turns each run of whitespace into one space, for the label shown in the text diagnostic.
        /// </summary>
        public static string CollapseSpaces(string s)
        {
            var sb = new StringBuilder(s.Length);
            var prev = false;
            foreach (var c in s)
            {
                if (IsSpace(c))
                {
                    if (!prev) sb.Append(' ');
                    prev = true;
                    continue;
                }
                sb.Append(c);
                prev = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unicode lower-casing matching JavaScript <c>toLowerCase</c> on the short
        /// attribute tokens the reader compares (role and keyword names). One JS/.NET
        /// casing difference is removed first: .NET applies the dotted/dotless-I
        /// special case, so "İ" would lower-case to "i" and wrongly match a keyword,
        /// where JavaScript yields "i̇" and does not match.
        /// </summary>
        public static string ToLower(string s)
            => (s.Contains('İ', StringComparison.Ordinal) ? s.Replace("İ", "i̇", StringComparison.Ordinal) : s)
                .ToLowerInvariant();

        /// <summary>
        /// Case-insensitive compare of a string slice against an ASCII token
        /// (JavaScript <c>toLowerCase()</c> equality for ASCII letters) without
        /// allocating a slice.
        /// </summary>
        public static bool AsciiEqualsIgnoreCase(string s, int start, string lowerAscii)
        {
            if (start < 0 || s.Length - start < lowerAscii.Length) return false;
            for (var i = 0; i < lowerAscii.Length; i++)
            {
                var c = s[start + i];
                // Only A to Z are folded; the unsigned comparison rejects every other character in
                // one test.
                if ((uint)(c - 'A') <= 'Z' - 'A') c = (char)(c + 32);
                if (c != lowerAscii[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Strings longer than k keep their first k characters plus an ellipsis.
        /// </summary>
        public static string Clip(string s, int k = 40) => s.Length <= k ? s : s[..k] + "…";

        public static string ClipFrom(string s, int start, int k)
            => s.Length - start <= k ? s[start..] : s.Substring(start, k) + "…";
    }

    /// <summary>
    /// One subpath. Z marks an explicit close, and Nw marks a subpath that must not be welded.
    /// </summary>
    private sealed class Sub
    {
        public List<(double X, double Y)> Pts { get; } = [];
        public bool Z { get; set; }
        public bool Nw { get; set; }
    }

    /// <summary>
    /// A parsed element. The dictionary answers lookups, while AttrList keeps document order for
    /// the namespace and href scans. NsOf sets Local, Svg, Key and NsMap; Prep sets Ident, and
    /// Style sets Decl.
    /// </summary>
    private sealed class SvgNode(string name, SvgNode? parent, int pos)
    {
        public string Name { get; } = name;
        public SvgNode? Parent { get; } = parent;
        public int Pos { get; } = pos;
        public List<KeyValuePair<string, string>> AttrList { get; } = [];
        public List<SvgNode> Kids { get; } = [];
        private readonly Dictionary<string, string> attributes = new(StringComparer.Ordinal);
        public string Text { get; set; } = "";
        public string Local { get; set; } = "";
        public bool Svg { get; set; }
        public string Key { get; set; } = "";
        public Dictionary<string, string>? NsMap { get; set; }
        public string Ident { get; set; } = "";
        public Dictionary<string, string>? Decl { get; set; }

        public string? Attr(string key)
            => attributes.TryGetValue(key, out var v) ? v : null;

        public bool HasAttr(string key)
            => attributes.ContainsKey(key);

        public void AddAttr(string key, string value)
        {
            attributes[key] = value;
            AttrList.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    /// <summary>JavaScript <c>Number</c> formatting and parsing helpers.</summary>
    internal static class JsNumber
    {
        /// <summary>
        /// A six-significant-digit integer lies in the range from Lower6 up to but not including
        /// Upper6.
        /// </summary>
        private static readonly BigInteger Lower6 = new(100_000);
        private static readonly BigInteger Upper6 = new(1_000_000);

        /// <summary>JavaScript <c>String(parseFloat(v.toPrecision(6)))</c>.</summary>
        public static string Format6(double v)
            => double.IsFinite(v) ? ToJsString(ToPrecision6(v)) : ToJsString(v);

        /// <summary>JavaScript <c>v.toPrecision(6)</c> followed by <c>parseFloat</c>.</summary>
        public static double ToPrecision6(double v)
        {
            if (!double.IsFinite(v)) return v;
            if (v == 0) return 0;
            var negative = v < 0;
            var abs = Math.Abs(v);
            // The value is decomposed exactly as mant × 2^exp, subnormals included, so the
            // division below works in exact integers.
            var bits = BitConverter.DoubleToInt64Bits(abs);
            var expBits = (int)((bits >> 52) & 0x7FF);
            var fracBits = bits & ((1L << 52) - 1);
            var mant = expBits == 0
                ? new BigInteger(fracBits)
                : new BigInteger(fracBits | (1L << 52)); // abs == mant * 2^exp
            var exp = expBits == 0 ? -1074 : expBits - 1075;
            // decimal exponent of the round-to-nearest 6-significant-digit result
            var e = (int)Math.Floor(Math.Log10(abs));
            // Each pass computes q = floor(abs / 10^k) for k = e - 5, and moves e by one when the
            // floating log10 estimate gave fewer or more than six digits.
            for (var guard = 0; guard < 8; guard++)
            {
                var k = e - 5;
                var numBig = mant;
                var denBig = BigInteger.One;
                if (exp >= 0) numBig <<= exp; else denBig <<= -exp;
                if (k >= 0) denBig *= BigInteger.Pow(10, k); else numBig *= BigInteger.Pow(10, -k);
                var q = BigInteger.DivRem(numBig, denBig, out var r);
                if (q < Lower6) { e--; continue; }
                if (q >= Upper6) { e++; continue; }
                // Ties round up in magnitude. 1234565 gives q 123456 with remainder 5 of 10, so
                // the result is 123457 × 10^1. Rounding 999999.5 reaches 1000000, which becomes
                // 100000 × 10^1.
                if (r * 2 >= denBig) q += BigInteger.One;
                if (q == Upper6) { q = Lower6; k++; }
                var magnitude = double.Parse(
                    q.ToString(CultureInfo.InvariantCulture) + "E" + k.ToString(CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture);
                return negative ? -magnitude : magnitude;
            }
            throw new InvalidOperationException("toPrecision 指数估计不收敛");
        }

        /// <summary>Shortest round-trip string, formatted like JavaScript <c>String(Number)</c>.</summary>
        public static string ToJsString(double v)
        {
            if (double.IsNaN(v)) return "NaN";
            if (v == 0) return "0";
            if (double.IsInfinity(v)) return v > 0 ? "Infinity" : "-Infinity";
            if (v < 0) return "-" + ToJsString(-v);
            // The round-trip R format is split into a digit string and a decimal point position,
            // then laid out as JavaScript does. That is plain integers up to 21 digits, fixed
            // notation down to 1e-6, and exponent form otherwise. 1.5E-07 gives digits 15 with
            // point -6 and prints 1.5e-7, while 1E-06 prints 0.000001.
            var s = v.ToString("R", CultureInfo.InvariantCulture);
            var epos = s.IndexOf('E', StringComparison.Ordinal);
            var mant = epos < 0 ? s : s[..epos];
            var exp = epos < 0 ? 0 : int.Parse(s.AsSpan(epos + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            var dot = mant.IndexOf('.', StringComparison.Ordinal);
            var ip = dot < 0 ? mant : mant[..dot];
            var digits = ip + (dot < 0 ? "" : mant[(dot + 1)..]);
            var point = ip.Length + exp;
            // Leading zeros, as in 0.001, are removed while the point moves left: digits 0001 with
            // point 1 become 1 with point -2.
            var lead = 0;
            while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
            digits = digits[lead..].TrimEnd('0');
            point -= lead;
            var n = digits.Length;
            if (n <= point && point <= 21) return digits + new string('0', point - n);
            if (0 < point && point <= 21) return digits[..point] + "." + digits[point..];
            if (-6 < point && point <= 0) return "0." + new string('0', -point) + digits;
            var dexp = point - 1;
            var dexpStr = (dexp < 0 ? "-" : "+") + Math.Abs(dexp).ToString(CultureInfo.InvariantCulture);
            return n == 1 ? digits + "e" + dexpStr : digits[..1] + "." + digits[1..] + "e" + dexpStr;
        }

        /// <summary>
        /// Both magnitudes are divided by the larger one before squaring, so very large or tiny
        /// inputs neither overflow nor underflow. An infinite input gives Infinity even when the
        /// other input is NaN.
        /// </summary>
        public static double Hypot(double x, double y)
        {
            var hadNaN = false;
            var max = 0.0;
            var ax = 0.0;
            var ay = 0.0;
            if (double.IsNaN(x))
                hadNaN = true;
            else
            {
                ax = Math.Abs(x);
                if (ax > max) max = ax;
            }
            if (double.IsNaN(y))
                hadNaN = true;
            else
            {
                ay = Math.Abs(y);
                if (ay > max) max = ay;
            }
            if (double.IsPositiveInfinity(max)) return double.PositiveInfinity;
            if (hadNaN) return double.NaN;
            if (max == 0) return 0;
            // The two squared ratios are added with compensated summation before the square root
            // is scaled back by max.
            var correction = 0.0;
            var compensation = 0.0;
            var q = ax / max;
            var termSquared = q * q;
            var correctedTerm = termSquared - compensation;
            var sum = correction + correctedTerm;
            compensation = sum - correction - correctedTerm;
            correction = sum;
            var r = ay / max;
            termSquared = r * r;
            correctedTerm = termSquared - compensation;
            sum = correction + correctedTerm;
            _ = sum - correction - correctedTerm;
            correction = sum;
            return Math.Sqrt(correction) * max;
        }

        /// <summary>
        /// Finite and at most 1e7 in magnitude; used for every number taken from the document.
        /// </summary>
        public static bool InRange(double v) => double.IsFinite(v) && Math.Abs(v) <= Big;

        /// <summary>
        /// Scan one SVG number with the path/transform grammar
        /// <c>[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?</c>; returns index after it or -1.
        /// </summary>
        public static int Scan(string s, int start)
        {
            var n = s.Length;
            var j = start;
            if (j < n && (s[j] == '+' || s[j] == '-')) j++;
            var dig0 = j;
            while (j < n && char.IsAsciiDigit(s[j])) j++;
            if (j > dig0)
            {
                if (j < n && s[j] == '.')
                {
                    j++;
                    while (j < n && char.IsAsciiDigit(s[j])) j++;
                }
            }
            else if (j + 1 < n && s[j] == '.' && char.IsAsciiDigit(s[j + 1]))
            {
                j += 2;
                while (j < n && char.IsAsciiDigit(s[j])) j++;
            }
            else return -1;

            // An exponent is taken only when digits follow it, so in "2e" the scan ends after the
            // 2 and leaves the e for the caller.
            if (j < n && (s[j] == 'e' || s[j] == 'E'))
            {
                var p = j + 1;
                if (p < n && (s[p] == '+' || s[p] == '-')) p++;
                var d0 = p;
                while (p < n && char.IsAsciiDigit(s[p])) p++;
                if (p > d0) j = p;
            }
            return j;
        }

        /// <summary>Parse a slice that <see cref="Scan"/> has already validated.</summary>
        public static double Parse(string s, int start, int end)
            => double.Parse(s.AsSpan(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Receives flattened path geometry. SVG coordinates are carried through the
    /// current transform.
    /// </summary>
    private sealed class Pen(double[] m, double tol, Ctx w)
    {
        /// <summary>
        /// The transform is fixed for the Pen's lifetime; Shape makes one Pen per shape.
        /// </summary>
        private double[] m = m;
        private readonly double tol = tol;
        private Ctx w = w;
        /// <summary>
        /// The subpath that LineTo appends to. Every shape starts with MoveTo, and PathData
        /// requires an M before any other command.
        /// </summary>
        private Sub? current;

        public List<Sub> Subs { get; } = [];

        private (double X, double Y) T(double x, double y)
            => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);

        private void Push((double X, double Y) p)
        {
            // The budget counts points across the whole document, not per shape.
            if (++w.Budget > MaxPoints) throw TooComplex();
            current!.Pts.Add(p);
        }

        /// <summary>
        /// Each MoveTo opens a new subpath, even one that stays a single point; Finish later drops
        /// such subpaths.
        /// </summary>
        public void MoveTo(double x, double y)
        {
            current = new Sub();
            Subs.Add(current);
            Push(T(x, y));
        }

        public void LineTo(double x, double y) => Push(T(x, y));

        /// <summary>
        /// Only marks the subpath; no closing point is added, and Finish decides how the ring
        /// closes.
        /// </summary>
        public void Close()
        {
            if (current is not null) current.Z = true;
        }

        /// <summary>
        /// Control points are transformed first, so flatness is measured in output units.
        /// </summary>
        public void Cubic(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
            => Flat(T(x0, y0), T(x1, y1), T(x2, y2), T(x3, y3), 0);

        /// <summary>
        /// Degree elevation: the cubic's control points lie two thirds of the way from each end
        /// toward the quadratic control point, which gives an identical curve.
        /// </summary>
        public void Quad(double x0, double y0, double x1, double y1, double x2, double y2)
            => Cubic(
                x0, y0,
                x0 + (x1 - x0) * 2.0 / 3.0, y0 + (y1 - y0) * 2.0 / 3.0,
                x2 + (x1 - x2) * 2.0 / 3.0, y2 + (y1 - y2) * 2.0 / 3.0,
                x2, y2);

        /// <summary>
        /// Splits at t = 0.5 through midpoints until both inner control points are within tol of
        /// the chord, or the depth reaches 24. Then it pushes only the end point, since the start
        /// is already the previous point.
        /// </summary>
        private void Flat((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, int depth)
        {
            if (depth >= 24 || Math.Max(SegDist(p1, p0, p3), SegDist(p2, p0, p3)) <= tol)
            {
                Push(p3);
                return;
            }
            var q0 = Mid(p0, p1);
            var q1 = Mid(p1, p2);
            var q2 = Mid(p2, p3);
            var r0 = Mid(q0, q1);
            var r1 = Mid(q1, q2);
            var s = Mid(r0, r1);
            Flat(p0, q0, r0, s, depth + 1);
            Flat(s, r1, q2, p3, depth + 1);
        }

        /// <summary>Largest parameter step per arc segment, whatever the tolerance.</summary>
        private const double DtMax = System.Math.PI / 4;

        /// <summary>
        /// Draws an elliptical arc in untransformed coordinates, from angle t1 through dt. norm is
        /// the largest radius after transform, and the step keeps each chord's sagitta within tol,
        /// capped at π/4. A radius-10 circle with tol 0.01 gets a step of about 0.0894, so 71
        /// segments for a full turn.
        /// </summary>
        public void Ell(double cx, double cy, double rx, double ry, double phi, double t1, double dt, double ex, double ey)
        {
            var cp = System.Math.Cos(phi);
            var sp = System.Math.Sin(phi);

            // Column vectors of rx*[cos p, sin p, 0]^T and ry*[-sin p, cos p, 0]^T
            var uX = m[0] * rx * cp + m[2] * rx * sp;
            var uY = m[1] * rx * cp + m[3] * rx * sp;
            var vX = -m[0] * ry * sp + m[2] * ry * cp;
            var vY = -m[1] * ry * sp + m[3] * ry * cp;
            var a1 = uX * uX + uY * uY + vX * vX + vY * vY;
            // a1 is the squared Frobenius norm and a2 the determinant of the 2×2 axis matrix; from
            // them, norm is its largest singular value.
            var a2 = uX * vY - uY * vX;
            var norm = Math.Sqrt((a1 + Math.Sqrt(Math.Max(0, a1 * a1 - 4 * a2 * a2))) / 2);
            var lim = Pen.DtMax;
            if (norm > 0 && tol < 2 * norm) lim = Math.Min(lim, 2 * Math.Acos(1 - tol / norm));
            var n = Math.Max(1, Math.Ceiling(Math.Abs(dt) / lim - 1e-9));
            // The whole segment count is checked against the budget before drawing, so a huge arc
            // fails before any of its points is pushed.
            if (!(n <= MaxPoints) || w.Budget + n > MaxPoints) throw TooComplex();
            for (var i = 1; i <= n; i++)
            {
                // The final point is the given endpoint rather than a computed one, so the arc
                // joins the next segment exactly.
                if (i == n) { LineTo(ex, ey); return; }
                var p = t1 + dt * i / n;
                var c = System.Math.Cos(p);
                var s = System.Math.Sin(p);
                LineTo(cx + rx * cp * c - ry * sp * s, cy + rx * sp * c + ry * cp * s);
            }
        }

        /// <summary>SVG endpoint arc converted to center form (SVG 1.1 F.6.5).</summary>
        public void Arc(double x1, double y1, double rx0, double ry0, double deg, bool fa, bool fs, double x2, double y2)
        {
            if (x1 == x2 && y1 == y2) return; // omitted from the shape
            var rx = Math.Abs(rx0);
            var ry = Math.Abs(ry0);
            // Zero radius is a straight segment (F.6.2)
            if (rx == 0 || ry == 0) { LineTo(x2, y2); return; }
            var phi = deg % 360 * Math.PI / 180;
            var cosPhi = Math.Cos(phi);
            var sinPhi = Math.Sin(phi);
            var px = (x1 - x2) / 2;
            var py = (y1 - y2) / 2;
            var x1p = cosPhi * px + sinPhi * py;
            var y1p = -sinPhi * px + cosPhi * py;
            // Oversized radii are scaled up until the arc closes
            var lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            if (lam > 1)
            {
                var s = Math.Sqrt(lam);
                rx *= s;
                ry *= s;
            }
            var r2x = rx * rx;
            var r2y = ry * ry;
            var k = r2x * r2y - r2x * y1p * y1p - r2y * x1p * x1p;
            var den = r2x * y1p * y1p + r2y * x1p * x1p;
            var c = den > 0 ? Math.Sqrt(Math.Max(0, k / den)) : 0;
            // The centre lies on the side given by the flags: equal large-arc and sweep flags take
            // the negative root.
            if (fa == fs) c = -c;
            var cxp = c * rx * y1p / ry;
            var cyp = -c * ry * x1p / rx;
            var cx = cosPhi * cxp - sinPhi * cyp + (x1 + x2) / 2;
            var cy = sinPhi * cxp + cosPhi * cyp + (y1 + y2) / 2;
            var ux = (x1p - cxp) / rx;
            var uy = (y1p - cyp) / ry;
            var vx = (-x1p - cxp) / rx;
            var vy = (-y1p - cyp) / ry;
            // For an arc from 0,0 to 10,0 with radius 5 and sweep 1: x1p is -5, lam is 1 and the
            // root is 0, so the centre is 5,0. t1 is π and dt is π, a half circle.
            var t1 = Math.Atan2(uy, ux);
            var dt = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            // Sweep 0 forces a negative angle and sweep 1 a positive one, by adding or subtracting
            // a full turn.
            if (!fs && dt > 0) dt -= Math.PI * 2;
            else if (fs && dt < 0) dt += Math.PI * 2;
            Ell(cx, cy, rx, ry, phi, t1, dt, x2, y2);
        }
    }
}
