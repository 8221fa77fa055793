using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates;

/// <summary>
/// Reads the hand stamp panel's form values into the typed spec, and supplies the
/// panel's status, label and SVG helpers.
/// </summary>
public static partial class HandStampParameterResolver
{
    /// <summary>Resolves one collected snapshot into the spec the consumers read.</summary>
    /// <param name="values">The collected declared-field values for this template.</param>
    /// <param name="raw">Each string the panel handed over, verbatim. When absent, no raw
    /// strings are used.</param>
    public static HandStampSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        raw ??= NoRaw;

        double Or0(double cs) => double.IsFinite(cs) ? cs : 0d;

        var activeKeys = ActiveKeys(values);
        var fieldErrors = FieldErrors(values, activeKeys, raw);
        var dormant = DormantErrors(values, raw);
        var contentErrors = ContentErrors(values);
        double Wc(string key) => Value(values, key, raw);
        bool Wm(string key) => Filled(values, key) && double.IsFinite(Wc(key));
        double Wu(string key) => Wm(key) ? Wc(key) : double.NaN;
        bool WorstRange(IReadOnlyDictionary<string, TemplateParameterValue> _, string reference) =>
            fieldErrors.Any(e => e.Key.StartsWith(reference + ".", StringComparison.Ordinal));

        var libKey = OuterLibraryKey(values);
        var ownShape = OuterSource(values) == "lib" ? HandStampTemplateDefinition.ParamShape(libKey) : null;
        var drawing = Drawing(values);

        // A circle's height is its width; a library circle carries no rotation of its own.
        var outer = new HandStampOuterSpec(
            Source: OuterSource(values),
            LibraryKey: libKey,
            Shape: ownShape,
            W: Wc("o.W"),
            H: libKey == "circle" ? Wc("o.W") : Wc("o.H"),
            CornerRadius: Wc("o.rc"),
            L: Wc("o.L"),
            Rotation: libKey == "circle" && OuterSource(values) == "lib" ? 0d : Wc("o.rot"),
            Drawing: drawing,
            DrawIds: DrawIds(drawing),
            Svg: SvgOutline(values));

        var face = new HandStampFaceSpec(
            Polarity: Polarity(values), Margin: Wc("k.m"), BorderOn: BorderOn(values),
            BorderWidth: Wc("b.w"), BorderGap: Wc("b.c"),
            Blank: Blank(values));

        var itemsList = Items(values);
        var art = new HandStampArtSpec(
            On: ArtOn(values),
            Source: ArtSource(values),
            GraphicKey: GraphicKey(values), Graphic: HandStampTemplateDefinition.Graphic(GraphicKey(values)),
            Items: itemsList ?? Array.Empty<CookieCutterItem>(),
            ItemsReadable: itemsList != null, Svg: SvgReference(values),
            Dx: Wc("i.dx"), Dy: Wc("i.dy"), ScalePercent: Wc("i.sc"),
            Rotation: Wc("i.rot"),
            Width: Wc("k.w"));

        var lines = HandStampTemplateDefinition.TextLines.Select(line =>
        {
            var text = LineText(values, line).Normalize(NormalizationForm.FormC);
            var enabled = LineEnabled(values, line);
            var length = ScalarLength(text);
            var font = LineFont(values, line);
            double L(string field) => Wc(HandStampTemplateDefinition.LineKey(line, field));
            return new HandStampTextLineSpec(
                Line: line, Enabled: enabled, On: enabled && length > 0,
                Text: text,
                ScalarLength: length, TooLong: enabled && length > 32,
                Font: font, FontFamily: HandStampTemplateDefinition.FontFamily(font),
                FontStyleIndex: HandStampTemplateDefinition.FontStyleIndex(font),
                Height: L("h"), X: L("x"), Y: L("y"), Rotation: L("rot"), Spacing: L("sp"),
                Align: LineAlign(values, line),
                Slots: enabled && length > 0 ? HandStampTemplateDefinition.LineSlots(line, text) : new HashSet<string>(StringComparer.Ordinal));
        }).ToList();

        var body = new HandStampBodySpec(
            T: Wc("k.t"), H: Wc("k.h"), HandleOn: HandleOn(values),
            HandleHeight: Wc("hl.hg"), RootDiameter: Wc("hl.dr"), GripDiameter: Wc("hl.de"),
            HandleX: Wc("hl.x"), HandleY: Wc("hl.y")){Split=Split(values), FlangeDiameter=Wc("hl.fd"),
            FlangeThickness=Wc("hl.ft"), ThreadClearance=Wc("hl.cr")};

        var paperRef = RefOn(values, "pp");
        var paperSource = Source(values, "pp");
        var paperExact = paperRef && SourceKnown(paperSource) && !WorstRange(values, "pp");
        var paperError = !paperRef || paperExact ? null
            : WorstRange(values, "pp") ? "paper.why.bad" : "paper.why.unk";
        var paper = new HandStampPaperSpec(
            Use: paperRef,
            Source: paperSource, Known: paperExact,
            X: Wc("pp.x"), Y: Wc("pp.y"), W: Wc("pp.w"), D: Wc("pp.d"),
            Z: Wc("pp.z"), ErrorZ: paperExact ? Or0(Wc("pp.ez")) : 0d,
            UnknownReason: paperError ?? "");

        // The obstacle is exact only when its source is known, its fields are in range
        // and all three box sizes are given.
        var obstacleRef = RefOn(values, "ob");
        var obstacleSource = Source(values, "ob");
        var boxSize = Wm("ob.w") && Wm("ob.h") && Wm("ob.d");
        var obstacleExact = obstacleRef && SourceKnown(obstacleSource) && !WorstRange(values, "ob") && boxSize;
        var obstacleError = !obstacleRef || obstacleExact ? null
            : obstacleSource == "unrec" ? "refUnk.unrec"
            : !SourceKnown(obstacleSource) ? "refUnk.unk"
            : WorstRange(values, "ob") ? "refUnk.bad"
            : "refUnk.size";
        var obstacle = new HandStampObstacleSpec(
            Use: obstacleRef,
            Source: obstacleSource, Known: obstacleExact,
            X: Wc("ob.x"), Y: Wc("ob.y"), Z: Wc("ob.z"),
            W: Wu("ob.w"), Height: Wu("ob.h"), Depth: Wu("ob.d"),
            ErrorX: Or0(Wc("ob.ex")), ErrorY: Or0(Wc("ob.ey")), ErrorZ: Or0(Wc("ob.ez")),
            UnknownReason: obstacleError ?? "");

        // ---- motion section ------------------------
        // The keys of the motion fields that carry a range error.
        var motionErrors = fieldErrors.Select(e => e.Item1)
            .Where(k => k.StartsWith("mv.", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
        var motion = new HandStampMotionSpec(
            Wc("mv.d0"),
            Wc("mv.d1"),
            Or0(Wc("mv.x")),
            Or0(Wc("mv.y")),
            motionErrors);

        var output = new HandStampOutputSpec(Pose(values), Wc("out.rot"));

        var trace = new HandStampTraceSpec(Flag(values, "tr.use", false), Flag(values, "tr.keep", false), Trace(values));

        var dormantIds = activeKeys;

        var issues = new List<HandStampBasicIssue>();

        // Range errors, one issue per field.
        foreach (var e in fieldErrors)
        {
            var (key, detail) = e;
            var (state, above) = PlaceOf(key);
            issues.Add(new("range", "error",
                Phrase("range", HandStampTemplateDefinition.FieldLabel(key), detail),
                key, state, Group: above));
        }

        // Content errors count only where the field they concern is in use.
        foreach (var e in contentErrors)
        {
            var (key, detail) = e;
            if (key switch
            {
                "i.items" => art.On, "o.draw" => outer.Source == DrawNamespace, "o.svg" => outer.Source == "svg",
                _ => false,
            })
            {
                var (state, above) = PlaceOf(key);
                issues.Add(new("range", "error",
                    Phrase("range", HandStampTemplateDefinition.FieldLabel(key),
                        key == "i.items" ? Phrase("content.unreadableItems") : detail),
                    key, state, Group: above));
            }
        }

        // Text lines that are too long; the limit shown is 32.
        foreach (var l in lines.Where(l => l.TooLong))
        {
            var lineKey = HandStampTemplateDefinition.LineKey(l.Line, "s");
            var (state, above) = HandStampTemplateDefinition.IssuePlace("txtLong", lineKey);
            issues.Add(new("txtLong", "error",
                Phrase("txtLong", HandStampTemplateDefinition.LineName(l.Line), l.Text, l.ScalarLength, 32),
                lineKey,
                state, above));
        }

        return new HandStampSpec(
            Values: values,
            Raw: raw,
            Preset: T(values, "preset"), Members: HandStampTemplateDefinition.MembersOf(values),
            Outer: outer, Face: face, Art: art, Lines: lines, Body: body,
            Paper: paper, Obstacle: obstacle,
            HandUse: Flag(values, "hn.use", false),
            Motion: motion, Output: output, Trace: trace,
            ActiveKeys: dormantIds, FieldErrors: fieldErrors, DormantErrors: dormant,
            ContentErrors: contentErrors, Issues: issues);
    }

    // ---- the sidebar mirror strings -------------

    /// <summary>A layer's display name, optionally the short form.</summary>
    public static string LayerName(string layer, bool shortName = false) =>
        Phrase((shortName ? "lay.short." : "lay.") + layer);

    /// <summary>The word for a state; an unknown state is returned as it is.</summary>
    public static string StateWord(string state) => Phrases.TryGetValue("st." + state, out var word) ? word : state;

    /// <summary>
    /// The sidebar mirror's state text: the state word, with the limit appended when one is
    /// given and the state is neither off nor unknown. <paramref name="word"/> replaces
    /// <see cref="StateWord"/>'s value when given.
    /// </summary>
    public static string StateText(string state, string? word, string? limit) =>
        string.IsNullOrEmpty(limit) || state is "off" or "unknown"
            ? word ?? StateWord(state)
            : Phrase("status.lim", word ?? StateWord(state), limit);

    /// <summary>
    /// The whole status line: each layer's short name with its state, joined by the
    /// reading separator.
    /// </summary>
    public static string StatusLine(IEnumerable<(string Layer, string State)> layers) =>
        string.Join(ReadingSeparator, (layers ?? throw new ArgumentNullException(nameof(layers)))
            .Select(l => Phrase("status.line", LayerName(l.Layer, shortName: true), l.State)));

    // ---- the picker labels -------

    /// <summary>The work part's name, positive or negative.</summary>
    public static string WorkPartName(bool negative) =>
        Phrase(negative ? "part.work.neg" : "part.work.pos");

    /// <summary>One part of the assembly, by the id the kernel and the file use.</summary>
    public static string PartName(string part, int k = 0, bool negative = false) => part switch
    {
        "work" => WorkPartName(negative),
        "flare" => FlarePartName(k),
        _ => Phrase("part." + part),
    };

    /// <summary>A flare part's name — its 1-based number out of 8.</summary>
    public static string FlarePartName(int k) => Phrase("part.flare", (k + 1).ToString(CultureInfo.InvariantCulture),
        8.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The part name without its bracketed note and trailing "n/m" number, so a joint's
    /// layers read alike.
    /// </summary>
    public static string JointShort(string partName)
    {
        ArgumentNullException.ThrowIfNull(partName);
        return Regex.Replace(Regex.Replace(partName, @"（[^）]*）", ""), @"\d+/\d+$", "");
    }

    /// <summary>A joint's name built from its distinct short part names.</summary>
    public static string JointName(IEnumerable<string> partNames)
    {
        ArgumentNullException.ThrowIfNull(partNames);
        return Phrase("joint.name", string.Join(Phrase("joint.plus"), partNames.Select(JointShort).Distinct(StringComparer.Ordinal)));
    }

    /// <summary>A joint's layer list: its distinct short part names joined.</summary>
    public static string JointLayers(IEnumerable<string> partNames)
    {
        ArgumentNullException.ThrowIfNull(partNames);
        return string.Join(Phrase("joint.and"), partNames.Select(JointShort).Distinct(StringComparer.Ordinal));
    }

    /// <summary>A gap class's name.</summary>
    public static string GapClassName(string cls) => Phrase("gap." + cls);

    /// <summary>A path state's name.</summary>
    public static string PathStateName(string state) => Phrase("path.st." + state);

    /// <summary>The "U+XXXX" code of a character.</summary>
    public static string CodePoint(System.Text.Rune rune) => "U+" + rune.Value.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>One missing glyph's tooltip line.</summary>
    public static string GlyphMissingItem(System.Text.Rune rune, string reason) =>
        Phrase("glyphMissing.item", rune.ToString(), CodePoint(rune), Phrase("glyphMissing." + reason));

    // ---- SVG inspection -------

    /// <summary>The loss codes an SVG reading may report.</summary>
    public static IReadOnlyList<string> SvgLossyCodes => CookieCutterParameterResolver.SvgLossyCodes;

    /// <summary>The built-in unit choices.</summary>
    public static IReadOnlyList<(string Label, double MillimetersPerUnit)> SvgUnitChoices => CookieCutterParameterResolver.SvgUnitChoices;

    /// <summary>Reads an SVG and localizes the reading.</summary>
    public static CookieCutterSvgRead ReadSvg(string text, double tolerance) =>
        Localize(CookieCutterParameterResolver.ReadSvg(text, tolerance));

    /// <summary>Reads an SVG for one role.</summary>
    /// <remarks>
    /// When no unit is given and the role is not the outer one, a requested fit size sets
    /// the unit: <see cref="SvgFitFactor"/> times that size over the drawing's larger extent.
    /// </remarks>
    public static CookieCutterSvgRoleResult SvgForRole(string text, string role, HandStampSvgRoleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(role);
        options ??= new HandStampSvgRoleOptions(44d, null, null);
        var mmPerUnit = options.MillimetersPerUnit;
        if (role != SvgRoleOuter && mmPerUnit == null && options.FitShortSide is { } fitShortSide)
        {
            var bounds = CookieCutterParameterResolver.ReadSvg(text, 0.05).Bounds;
            if (bounds != null)
            {
                var shortSide = Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0);
                if (!(shortSide > 0)) shortSide = 1;
                mmPerUnit = SvgFitFactor * fitShortSide / shortSide;
            }
        }
        var r = CookieCutterParameterResolver.SvgForRole(text, role,
            new CookieCutterSvgRoleOptions(options.TargetLongSide, mmPerUnit, null));
        return r with { Read = Localize(r.Read) };
    }

    /// <summary>The items of one chosen role.</summary>
    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource) =>
        CookieCutterParameterResolver.SvgItems(result, resource);

    /// <summary>The line items whose width is positive and below 0.6 mm.</summary>
    public static IReadOnlyList<CookieCutterItem> ThinLineItems(IEnumerable<CookieCutterItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var r = new List<CookieCutterItem>();
        r.AddRange(items.Where(i => i.IsLine && i.Width is { } w && w > 0 && w < 0.5999999));
        return r;
    }

    /// <summary>The identity an SVG's adoption is bound to, taken from its content.</summary>
    public static string SvgContentId(string? source) => CookieCutterParameterResolver.SvgContentId(source);

    /// <summary>Whether the id is an SVG content id.</summary>
    public static bool IsSvgContentId(string? id) => CookieCutterParameterResolver.IsSvgContentId(id);

    /// <summary>The adoption key: a SHA-256 over the rule, content id, role, kept keys and losses.</summary>
    public static string SvgAdoptKey(string? contentId, CookieCutterSvgRead read, string role, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        // A JSON array, not string.Concat(",").
        var material = "F30adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + role
            + "|" + JsonSerializer.Serialize(read.Keep.Select(k => k.Name).ToArray())
            + "|" + JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>Records a reading as adopted.</summary>
    public static CookieCutterSvgAdoption SvgAdoption(string contentId, CookieCutterSvgRead read, string role, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        var key = SvgAdoptKey(contentId, read, role, 1);
        return new CookieCutterSvgAdoption(key, 1, role,
            Keep: read.Keep.Select(k => k.Name).ToList(),
            Drop: read.Loss.Select(x => (x.Code, x.Element)).ToList(),
            At: at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The adoption state of one reading: no decision needed when nothing is lost,
    /// otherwise whether the saved adoption matches or is stale.
    /// </summary>
    public static CookieCutterSvgAdoptState SvgAdoptState(string? contentId, CookieCutterSvgRead read, string role, CookieCutterSvgAdoption? saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (read.Loss.Count == 0)
            return new CookieCutterSvgAdoptState(Need: false, Ok: true, Stale: false, Key: null);
        var key = SvgAdoptKey(contentId, read, role, 1);
        var matching = saved != null && saved.Key == key && saved.Rule == 1 && saved.Role == role;
        return new CookieCutterSvgAdoptState(Need: true, Ok: matching,
            Stale: saved != null && !matching, Key: key);
    }

    /// <summary>The kept items and the losses grouped by element, for the panel's details.</summary>
    /// <remarks>
    /// Groups are in the order of their first loss.
    /// </remarks>
    public static (IReadOnlyList<(string Key, string Why)> Keep, IReadOnlyList<(string Element, string Why)> Lost) SvgDescribe(CookieCutterSvgRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var groups = new List<(string Element, List<string> Why)>();
        foreach (var x in read.Loss)
        {
            var element = x.Element.Length > 0 ? x.Element : Phrase("svg.fileEl");
            var g = groups.FirstOrDefault(d => d.Element == element);
            if (g.Why == null) groups.Add(g = (element, new List<string>()));
            if (!g.Why.Contains(x.Why)) g.Why.Add(x.Why);
        }
        return (read.Keep, groups.Select(g => (g.Element, string.Join("、", g.Why))).ToList());
    }

    /// <summary>The panel's one reading line when nothing was found.</summary>
    public static string SvgNoneMessage(string role) => Phrase(role == SvgRoleOuter ? "svg.none.outer" : "svg.none.inner");

    /// <summary>One loss code's reason; an unknown code is returned as it is.</summary>
    public static string SvgLossWhy(string code) => Phrases.TryGetValue("svg.loss." + code, out var w) ? w : code;

    private static CookieCutterSvgRead Localize(CookieCutterSvgRead read)
    {
        var byId = read.Parsed.Items.GroupBy(i => i.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var keep = new List<(string Key, string Name)>();
        foreach (var item in read.Parsed.Items)
        {
            if (item.Fill && item.Rings.Count > 0) keep.Add((item.Id, Phrase("svg.keepFill", item.Tag)));
            if (item.StrokeStyle is { Width: > 0 } stroke && (item.Rings.Count > 0 || item.Open.Count > 0)) keep.Add((item.Id, Phrase("svg.keepStroke", item.Tag, R(stroke.Width, 3))));
        }
        if (keep.Count != read.Keep.Count || keep.Where((k, i) => k != read.Keep[i]).Any()) keep = read.Keep.ToList();
        var loss = read.Loss.Select(x => x with { Element = byId.TryGetValue(x.Element, out var i) ? i.Tag : x.Element }).ToList();
        var diag = read.Diagnostics.Select(d => d with { Element = byId.TryGetValue(d.Element, out var i) ? i.Tag : d.Element }).ToList();
        return read with { Keep = keep, Loss = loss, Diagnostics = diag };
    }
}
