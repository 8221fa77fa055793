using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// The stencil generator's parameter semantic layer: settles the outer, plate, art, text lines,
/// bridges, holes, reference objects, motion, output and trace from the
/// <see cref="TemplateParameterValue"/> map the resolver already produced, and phrases the
/// stencil seam's readable names.
/// <para>
/// The SVG participation is a thin forwarding layer onto the shared drawing contract
/// (<see cref="CookieCutterParameterResolver"/>); only the stencil's own placement policy and
/// wording live here: the <c>outer</c> convention, the fit factor and the adoption domain.
/// </para>
/// </summary>
public static partial class StencilParameterResolver
{
    /// <summary>Resolve any <see cref="TemplateParameterValue"/> map — the resolver's output for
    /// the bound namespace — into the stencil seam. <paramref name="raw"/> supplies discarded editor
    /// text per slot; omit it for none.</summary>
    public static StencilSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        double Number(string k) => N(values, k);
        ArgumentNullException.ThrowIfNull(values);
        raw ??= NoRaw;
        IReadOnlyList<string> active = ActiveKeys(values);
        IReadOnlyList<(string Key, string Reason)> fieldErrors = FieldErrors(values, active, raw);
        List<(string Key, string Reason)> dormant = DormantErrors(values, raw);
        IReadOnlyList<(string Key, string Reason)> contentErrors = ContentErrors(values);
        // A count stored as a number; an unreadable one counts as zero.
        int CountOf(string k) => double.IsFinite(Number(k)) ? (int)Number(k) : 0;
        // Editor text for a slot replaces the stored value; blank text leaves the slot unfilled.
        bool IsFilled(string k) => raw.TryGetValue(k, out var t) ? !IsBlank(t) : double.IsFinite(Number(k));
        double Dimension(string k) => IsFilled(k) ? Number(k) : 0;
        // A reference's detail is invalid when any of its own fields has an error.
        bool DetailInvalid(string reference) => fieldErrors.Any(e => e.Key.StartsWith(reference + ".", StringComparison.Ordinal));
        StencilBridge ResolveBridge(StencilBridge b) => WithRaw(b, raw);
        StencilHole ResolveHole(StencilHole h) => WithRaw(h, raw);
        StencilTextLineSpec TextLine(int line)
        {
            var text = LineText(values, line).Normalize(NormalizationForm.FormC);
            var enabled = LineEnabled(values, line);
            var length = ScalarLength(text);
            var font = LineFont(values, line);
            double L(string field) => Number(StencilTemplateDefinition.LineKey(line, field));
            return new StencilTextLineSpec(
                Line: line, Enabled: enabled, On: enabled && length > 0, Text: text,
                ScalarLength: length, TooLong: enabled && length > 32,
                Font: font, FontFamily: StencilTemplateDefinition.FontFamily(font),
                FontStyleIndex: StencilTemplateDefinition.FontStyleIndex(font),
                Height: L("h"), X: L("x"), Y: L("y"), Rotation: L("rot"), Spacing: L("sp"),
                Align: LineAlign(values, line),
                Slots: enabled && length > 0 ? StencilTemplateDefinition.LineSlots(line, text) : new HashSet<string>(StringComparer.Ordinal));
        }

        // ---- Outer --------------------------------------------------------------------
        var outerSource = OuterSource(values);
        string? outerLib = OuterLibraryKey(values);
        // A parameter shape is looked up only for library outers; every other source carries null.
        StencilParamShape? shape = outerSource == "lib" ? StencilTemplateDefinition.ParamShape(outerLib) : null;
        CookieCutterDrawing drawing = Drawing(values);
        double ow = Number("o.W");
        var outer = new StencilOuterSpec(
            outerSource, outerLib, shape,
            W: ow, H: outerLib == "circle" ? ow : Number("o.H"), CornerRadius: Number("o.rc"),
            L: Number("o.L"), Rotation: outerLib == "circle" && outerSource == "lib" ? 0.0 : Number("o.rot"),
            Drawing: drawing, DrawIds: DrawIds(drawing), Svg: SvgOutline(values));

        // ---- Wall ---------------------------------------------------------------------
        var plate = new StencilPlateSpec(T: Number("k.t"), Margin: Number("k.m"), Web: Number("k.web"), MinBridge: Number("k.bmin"));

        // ---- Art ----------------------------------------------------------------------
        IReadOnlyList<CookieCutterItem>? articles = Items(values);
        string artSource = ArtSource(values);
        string artGraphic = GraphicKey(values);
        var art = new StencilArtSpec(
            On: ArtOn(values), Source: artSource, GraphicKey: artGraphic, Graphic: StencilTemplateDefinition.Graphic(artGraphic),
            Items: articles ?? [], ItemsReadable: articles is not null,
            Svg: SvgReference(values), Dx: Number("i.dx"), Dy: Number("i.dy"),
            ScalePercent: Number("i.sc"), Rotation: Number("i.rot"), Width: Number("k.w"));

        // ---- Text lines ---------------------------------------------------------------
        var lines = StencilTemplateDefinition.TextLines
            .Select(TextLine).ToList();

        // ---- Bridges -------------------------------------------------------------------
        IReadOnlyList<StencilBridge>? bridgeArgs = Bridges(values);
        // Unreadable bridges likewise become an empty list, with validity carried in the third
        // argument.
        var bridgeList = (bridgeArgs ?? []).Select(ResolveBridge).ToList();
        var bridges = new StencilBridgesSpec(Number("br.w"), bridgeList, bridgeArgs is not null, CountOf("br.n"));

        // ---- Holes ---------------------------------------------------------------------
        IReadOnlyList<StencilHole>? holeArgs = Holes(values);
        bool holeOn = HoleOn(values);
        var holeList = (holeArgs ?? []).Select(ResolveHole).ToList();
        var holes = new StencilHolesSpec(holeOn, holeList, holeArgs is not null, CountOf("hole.n"));

        // ---- Active reference objects ---------------------------------------------------
        bool penOn = RefOn(values, "pn");
        string penSource = Source(values, "pn");
        string penShape = PenShape(values);
        bool penDetailBad = DetailInvalid("pn");
        // The pen can be hidden only when it is requested, its source is known, its shape is round
        // and its detail is valid. Any other shape keeps it visible even when it is requested.
        bool penCanHide = penOn && SourceKnown(penSource) && penShape == "round" && !penDetailBad;
        var pen = new StencilPenSpec(
            Use: penOn, Source: penSource, Known: penCanHide, Shape: penShape, Shoulder: PenShoulder(values),
            D0: Number("pn.d0"), ConeLength: Number("pn.lc"), ConeDiameter: Number("pn.dc"), KnownLength: Number("pn.uk"), ShoulderStart: Number("pn.us"), ShoulderDiameter: Number("pn.dsh"),
            DiameterError: Or0(Number("pn.ed")), AxisError: Or0(Number("pn.exy")), HeightError: Or0(Number("pn.ez")), FieldBad: penDetailBad);

        bool paperOn = RefOn(values, "pp");
        string paperSource = Source(values, "pp");
        bool paperHasSize = paperOn && SourceKnown(paperSource) && !DetailInvalid("pp");
        // A paper that is off or fully sized has no reason. Otherwise an invalid detail takes
        // precedence over an unknown source.
        string? paperReason = !paperOn || paperHasSize ? null : DetailInvalid("pp") ? "paper.why.bad" : "paper.why.unk";
        var paper = new StencilPaperSpec(paperOn, paperSource, paperHasSize, Number("pp.x"), Number("pp.y"), Number("pp.w"), Number("pp.d"), paperReason);

        IReadOnlyList<(double Lo, double Hi)>? split = PathSplit(values);
        StencilPathSpec path = new(
            Use: RefOn(values, "pa"), Kind: PathKind(values), Reference: PathReference(values), Target: PathTarget(values),
            X0: Number("pa.x0"), Y0: Number("pa.y0"), X1: Number("pa.x1"), Y1: Number("pa.y1"),
            Split: split ?? [], SplitReadable: split is not null);

        bool obsOn = RefOn(values, "ob");
        string obsSource = Source(values, "ob");
        bool obsHasBox = IsFilled("ob.w") && IsFilled("ob.h") && IsFilled("ob.d");
        bool obsHasRef = obsOn && SourceKnown(obsSource) && !DetailInvalid("ob") && obsHasBox;
        // Reasons are checked in a fixed order: an unrecognised source, then any other unknown
        // source, then an invalid detail, and last a missing box size. Only the first one that
        // applies is reported.
        string? obsWhy = !obsOn || obsHasRef ? null : obsSource == "unrec" ? "refUnk.unrec" :
            !SourceKnown(obsSource) ? "refUnk.unk" : DetailInvalid("ob") ? "refUnk.bad" : "refUnk.size";
        var obstacle = new StencilObstacleSpec(
            Use: obsOn, Source: obsSource, Known: obsHasRef, X: Number("ob.x"), Y: Number("ob.y"), Z: Number("ob.z"),
            W: Dimension("ob.w"), Height: Dimension("ob.h"), Depth: Dimension("ob.d"),
            ErrorX: Or0(Number("ob.ex")), ErrorY: Or0(Number("ob.ey")), ErrorZ: Or0(Number("ob.ez")), UnknownReason: obsWhy);

        // Motion errors are the distinct "mv." keys among the field errors. The ordinal prefix
        // match means that only lowercase "mv." keys qualify.
        IReadOnlyList<string> motionErrors = fieldErrors.Select(e => e.Key).Where(k => k.StartsWith("mv.", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToList();
        var motion = new StencilMotionSpec(
            Number("mv.lift"), Number("mv.app"), Number("mv.d0"), motionErrors);

        var output = new StencilOutputSpec(Pose(values), Number("out.rot"));
        var trace = new StencilTraceSpec(
            Use: Flag(values, "tr.use"), Keep: Flag(values, "tr.keep"), Reference: Trace(values));

        var issues = new List<StencilBasicIssue>();
        foreach ((string Key, string Text) e in fieldErrors)
        {
            (string Group, string Part) place = PlaceOf(e.Key);
            issues.Add(new("range", "error", Phrase("range", StencilTemplateDefinition.FieldLabel(e.Key), e.Text), e.Key, place.Group, place.Part));
        }

        foreach ((string Key, string Text) in contentErrors)
        {
            // A content error is reported only when its section is in use: item errors while art
            // is on, drawing errors while the outer comes from the drawing namespace, SVG errors
            // while the outer is an SVG, split errors while the path is used, and hole errors
            // while holes are on. Bridge errors are always reported, and unknown keys never are.
            bool applies = Key switch
            {
                "i.items" => art.On, "o.draw" => outer.Source == DrawNamespace,
                "o.svg" => outer.Source == "svg", "br.items" => true, "hole.items" => holes.On, "pa.split" => path.Use, _ => false,
            };
            if (!applies)
            {
                continue;
            }
            (string Group, string Part) place = PlaceOf(Key);
            issues.Add(new("range", "error",
                Phrase("range", StencilTemplateDefinition.FieldLabel(Key), Key == "i.items" ? Phrase("content.unreadableItems") : Text), Key, place.Group, place.Part));
        }

        foreach (StencilTextLineSpec l in lines.Where(l => l.TooLong))
        {
            string storage = StencilTemplateDefinition.LineKey(l.Line, "s");
            (string VGroup, string VPart) violation = StencilTemplateDefinition.IssuePlace("txtLong", storage);
            // The limit shown to the user is 32, and it has to stay equal to the length limit that
            // sets TooLong.
            issues.Add(new("txtLong", "error", Phrase("txtLong", StencilTemplateDefinition.LineName(l.Line), l.Text, l.ScalarLength, 32), storage, violation.VGroup, violation.VPart));
        }

        // Bridges are counted against the 40-edge budget even when holes are off. Holes count
        // against their own budget of 12 only while holes are on.
        if (bridgeList.Count > 40)
        {
            (string VGroup, string VPart) place = StencilTemplateDefinition.IssuePlace("edgeBudget");
            issues.Add(new("edgeBudget", "error", Phrase("edgeBudget.bridges", bridgeList.Count, 40), (string?)null, place.VGroup, place.VPart));
        }

        if (holeOn && holeList.Count > 12)
        {
            (string VGroup, string VPart) place = StencilTemplateDefinition.IssuePlace("edgeBudget");
            issues.Add(new("edgeBudget", "error", Phrase("edgeBudget.holes", holeList.Count, 12), (string?)null, place.VGroup, place.VPart));
        }

        return new StencilSpec(
            Values: values, Raw: raw, Preset: T(values, "preset"),
            Members: StencilTemplateDefinition.MembersOf(values),
            Outer: outer, Plate: plate, Art: art, Lines: lines,
            BridgeList: bridges, HoleList: holes, Pen: pen, Paper: paper, Path: path, Obstacle: obstacle,
            Motion: motion, Output: output, Trace: trace,
            ActiveKeys: active, FieldErrors: fieldErrors, DormantErrors: dormant,
            ContentErrors: contentErrors, Issues: issues);
    }

    private static StencilBridge WithRaw(StencilBridge b, IReadOnlyDictionary<string, string> raw)
    {
        foreach (string f in StencilTemplateDefinition.BridgeFields)
        {
            if (raw.TryGetValue(StencilTemplateDefinition.BridgeKey(b.Id, f), out string? text))
            {
                // Editor text for a field replaces the resolved number for that field. A slot
                // without raw text keeps the resolved value.
                b = b.WithNumber(f, ParseNumber(text));
            }
        }
        return b;
    }

    private static StencilHole WithRaw(StencilHole h, IReadOnlyDictionary<string, string> raw)
    {
        foreach (string f in StencilTemplateDefinition.HoleFields)
        {
            if (raw.TryGetValue(StencilTemplateDefinition.HoleKey(h.Id, f), out string? text))
            {
                h = h.WithNumber(f, ParseNumber(text));
            }
        }
        return h;
    }

    // ------------------------------------------------------------------ seam helpers
    // Every design term has ONE name; these are the only sanctioned ways to phrase the
    // stencil seam's terms.

    /// <summary>A layer's readable name, full or short.</summary>
    public static string LayerName(string layer, bool shortName = false) =>
        Phrase((shortName ? "lay.short." : "lay.") + layer);

    /// <summary>A state's readable word.</summary>
    public static string StateWord(string state) =>
        Phrases.TryGetValue("st." + state, out string? w) ? w : state;

    /// <summary>One status reading: the state word, plus the cause passed as
    /// <paramref name="limit"/> unless the state is off or unknown.</summary>
    public static string StateText(string state, string? word, string? limit)
    {
        // A word passed by the caller takes precedence over the phrased state word.
        string w = word ?? StateWord(state);
        // Off and unknown states never show a cause, and an empty limit is treated the same as a
        // missing one.
        if (limit is null || limit.Length == 0 || state is "off" or "unknown")
        {
            return w;
        }
        return Phrase("status.lim", w, limit);
    }

    /// <summary>The status line — layers in the caller's order, joined by the reading separator.</summary>
    public static string StatusLine(IEnumerable<(string Layer, string Text)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        return string.Join(ReadingSeparator, layers.Select(l => Phrase("status.line", LayerName(l.Layer, true), l.Text)));
    }

    /// <summary>A part's readable name — the <c>part.*</c> table.</summary>
    public static string PartName(string part) => Phrase("part." + part);

    /// <summary>The body part behind a joint reference's readable name: a parenthetical naming a
    /// 「计算切片」 yields its inner text without that phrase; every other parenthetical is removed whole.</summary>
    public static string JointShort(string partName)
    {
        ArgumentNullException.ThrowIfNull(partName);
        // Only the first full-width parenthetical is examined. If it holds 「计算切片」, only its inner
        // text is returned with that phrase removed. Otherwise every full-width parenthetical is
        // stripped from the whole name.
        System.Text.RegularExpressions.Match ty = System.Text.RegularExpressions.Regex.Match(partName, "（([^）]*)）");
        if (ty.Success)
        {
            return ty.Groups[1].Value.Contains("计算切片", StringComparison.Ordinal)
                ? ty.Groups[1].Value.Replace("计算切片", "", StringComparison.Ordinal)
                : System.Text.RegularExpressions.Regex.Replace(partName, "（[^）]*）", "");
        }
        return partName;
    }

    /// <summary>The preview name of a joint reference: the distinct short names of the pieces,
    /// in the caller-given order, joined by the joint plus.</summary>
    public static string JointName(IEnumerable<string> partNames)
    {
        ArgumentNullException.ThrowIfNull(partNames);
        // Duplicate short names are dropped by ordinal comparison, keeping the first occurrence,
        // so two slices of one body part show a single name.
        return Phrase("joint.name", string.Join(Phrase("joint.plus"),
            [.. partNames.Select(JointShort).Distinct(StringComparer.Ordinal)]));
    }

    /// <summary>The layers of a joint reference's evidence: the distinct parts' short names
    /// joined by the <c>joint.and</c> phrase, in first-appearance order.</summary>
    public static string JointLayers(IEnumerable<string> partNames)
    {
        ArgumentNullException.ThrowIfNull(partNames);
        return string.Join(Phrase("joint.and"), partNames.Select(JointShort).Distinct(StringComparer.Ordinal));
    }

    /// <summary>A pen class's readable word (the <c>pen.cls.*</c> table).</summary>
    public static string PenClassName(string cls) => Phrase("pen.cls." + cls);

    /// <summary>A path state's readable reason word (the <c>path.st.*</c> table).</summary>
    public static string PathStateName(string state) => Phrase("path.st." + state);

    /// <summary>A code point's readable seat: <c>U+2460</c> — uppercase hexadecimal, at least
    /// four digits. Never a glyph rendered from the code point.</summary>
    public static string CodePoint(System.Text.Rune rune) =>
        "U+" + rune.Value.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One glyph item of the missing-glyph error: the glyph (a space reads as its
    /// phrase), its code point and the reason.</summary>
    public static string GlyphMissingItem(System.Text.Rune rune, string reason) =>
        Phrase("glyphMissing.item", rune.Value == 32 ? Phrase("glyph.space") : rune.ToString(),
            CodePoint(rune), Phrase("glyphMissing." + reason));

    /// <summary>One glyph island's displayed name: line readable word + the glyph + its
    /// 1-based ordinal.</summary>
    public static string GlyphName(int line, string character, int index) =>
        Phrase("island.glyphName", StencilTemplateDefinition.LineName(line), character,
            (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>One displayed glyph island's FULL name: the base island name + the rank
    /// suffix — two copies by position (上／下), more by ordinal.</summary>
    public static string GlyphIslandName(
        int line, string character, int index, int rank, int total)
    {
        string baseName = Phrase("island.glyph", GlyphName(line, character, index));
        if (total <= 1)
        {
            return baseName;
        }
        // Exactly two copies are named upper and lower, by rank 0 and rank 1. Three or more are
        // named by a 1-based ordinal.
        return baseName + (total == 2
            ? Phrase(rank == 0 ? "island.upper" : "island.lower")
            : Phrase("island.nth", (rank + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>One item island's FULL name: the item's readable name + the ordinal suffix
    /// when there is more than one copy.</summary>
    public static string ItemIslandName(string itemName, int rank, int total) =>
        Phrase("island.item", itemName) + (total > 1
            ? Phrase("island.nth", (rank + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)) : "");

    /// <summary>The base island's readable name.</summary>
    public static string EnclosedIslandName() => Phrase("island.enc");

    /// <summary>An opening's readable name, composed by joining ONLY the caller-supplied pieces'
    /// names with「＋」— never a complement or a guessed attribution.</summary>
    public static string OpeningName(IEnumerable<string> partNames)
    {
        ArgumentNullException.ThrowIfNull(partNames);
        return string.Join("＋", partNames) + Phrase("open.suffix");
    }

    /// <summary>One relation's readable text: head + body + the one-sided-error sentence.</summary>
    public static string FaceRelationText(StencilFaceRelation relation, double thickness, string scope)
    {
        ArgumentNullException.ThrowIfNull(relation);
        string head = Phrase("face.head", relation.Name, R(relation.Diameter, 3), R(thickness, 3));
        string body = relation.Kind switch
        {
            "edge" => Phrase("face.body.edge", Phrase("face.edge")),
            "clear" => Phrase("face.body.clear",
                Phrase("face.clear"), scope == "path" ? Phrase("face.alongPath") : "", G(relation.Gap)),
            _ => Phrase("face.body.over",
                Phrase("face.over"), scope == "path" ? Phrase("face.maxCover") : " ", G(relation.Cover)),
        };
        // The one-sided-error sentence appears only when the error span is above 1e-12 and its
        // kind differs from the relation's own kind.
        string err = relation.ErrorSpan > 1e-12 && relation.ErrorKind != relation.Kind
            ? Phrase("face.error", R(relation.ErrorSpan, 3),
                relation.ErrorKind == "mixed" ? Phrase("face.mixedErr") : Phrase("face." + relation.ErrorKind)) : "";
        return head + body + err;
    }

    /// <summary>The shared drawing contract's lossy loss codes.</summary>
    public static IReadOnlyList<string> SvgLossyCodes => CookieCutterParameterResolver.SvgLossyCodes;

    /// <summary>
    /// The unit choices in reference order — the SAME ids the drawing contract's
    /// provenance names, so a stencil adoption authorises exactly what the contract later reads.
    /// </summary>
    public static IReadOnlyList<(string Id, double Scale)> SvgUnitChoices => CookieCutterParameterResolver.SvgUnitChoices;

    /// <summary>The single scanner, with the stencil's wording.</summary>
    public static CookieCutterSvgRead ReadSvg(string text, double tolerance)
        => Localize(CookieCutterParameterResolver.ReadSvg(text, tolerance));

    /// <summary>
    /// Placement for a role against explicit options, forwarded to the shared drawing contract.
    /// An inner role without a unit scale derives one from the fit short side.
    /// </summary>
    public static CookieCutterSvgRoleResult SvgForRole(string text, string role, StencilSvgRoleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(role);
        // When options are omitted, the target long side defaults to 80 with no unit scale and no
        // fit side.
        options ??= new StencilSvgRoleOptions(80, null, null);
        double? mpu = options.MillimetersPerUnit;
        // The outer role, an explicit unit scale, or a missing fit short side all skip the
        // derivation, and the shared contract then decides the scale on its own.
        if (role != SvgRoleOuter && mpu is null && options.FitShortSide is { } acceptable)
        {
            // Bounds are read here at a fixed 0.05 tolerance. A drawing with no readable bounds
            // leaves mpu null.
            HolidayPendantSvgBounds? b = CookieCutterParameterResolver.ReadSvg(text, 0.05).Bounds;
            if (b is not null)
            {
                // Inner roles: the fit factor of the short side over the drawing's larger extent.
                double extent = Math.Max(b.X1 - b.X0, b.Y1 - b.Y0);
                // This derives millimetres per unit from the larger extent so that the drawing's
                // long side comes to the fit factor times the acceptable short side. For example,
                // with an extent of 200 units and a short side of 40, mpu is SvgFitFactor × 0.2. A
                // zero extent divides by 1 instead of 0.
                mpu = SvgFitFactor * acceptable / (extent > 0 ? extent : 1);
            }
        }
        var result = CookieCutterParameterResolver.SvgForRole(text, role,
            new CookieCutterSvgRoleOptions(options.TargetLongSide, mpu, null));
        // Only the read is re-worded for the stencil; the placement itself stays exactly as the
        // shared contract returned it.
        return result with { Read = Localize(result.Read) };
    }

    /// <summary>Only an accepted <c>keep</c> reaches a reader — anything else is not a drawing.</summary>
    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource)
        => CookieCutterParameterResolver.SvgItems(result, resource);

    /// <summary>
    /// Lines thinner than 0.6: ONLY lines, measured by the shared effective-width function.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> ThinLineItems(IEnumerable<CookieCutterItem> items, double globalWidth)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The upper bound sits just under 0.6, so a width of exactly 0.6 is not thin. A width of
        // zero or below is excluded, which keeps lines without a width out of this list.
        return [.. items.Where(i => i.IsLine && i.EffectiveWidth(globalWidth) is > 0 and < 0.5999999)];
    }

    // ------------------------------------------------------------------ seam: adoption identity

    /// <summary>File identity (<see cref="CookieCutterParameterResolver.SvgContentId"/>).</summary>
    public static string? SvgContentId(string? source) => CookieCutterParameterResolver.SvgContentId(source);

    /// <summary>Whether an id names REAL content (a hash) rather than the external/embedded origin ids.</summary>
    public static bool IsSvgContentId(string? id) => CookieCutterParameterResolver.IsSvgContentId(id);

    /// <summary>
    /// One reproducible read identity inside the adoption envelope, digested under the
    /// stencil's own domain (<c>F31adopt</c>), so a stencil adoption is never mistaken for a
    /// cookie-cutter envelope and vice versa.
    /// </summary>
    public static string SvgAdoptKey(string contentId, CookieCutterSvgRead read, string role, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        // Only the first member of each kept fact enters the key, serialized as a JSON array in
        // read order, so reordering the kept facts yields a different key.
        string keep = JsonSerializer.Serialize(read.Keep.Select(k => k.Item1).ToArray());
        // Each loss contributes its code and element as a two-element array; the readable reason
        // is left out, so rewording a loss does not invalidate an adoption.
        string loss = JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        string payload = "F31adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId
            + "|" + role + "|" + keep + "|" + loss;
        // The payload is built in a fixed order (domain tag, rule, content id, role, kept facts,
        // losses), so the same file, role and read always give the same lowercase SHA-256 hex key.
        // Changing the order, the separators or the "F31adopt" tag changes every key and marks
        // every saved adoption as superseded.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>The stencil's exact adoption record, given a completed read (owns the UTC time).</summary>
    public static CookieCutterSvgAdoption SvgAdoption(string contentId, CookieCutterSvgRead read, string role, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        string key = SvgAdoptKey(contentId, read, role);
        return new(key, 1, role,
            read.Keep.Select(k => k.Item1).ToArray(),
            read.Loss.Select(x => (x.Code, x.Element)).ToArray(),
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// How a selected, readable file's adoption relates to the current role. A file without
    /// losses needs no adoption at all; an envelope for ANOTHER key is <i>superseded</i>.
    /// </summary>
    public static CookieCutterSvgAdoptState SvgAdoptState(string contentId, CookieCutterSvgRead read, string role, CookieCutterSvgAdoption? saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        // With no losses the file is usable as read, so the state reports no adoption needed and
        // current, whatever envelope is saved, and carries no key.
        if (read.Loss.Count == 0)
        {
            return new(false, true, false, null);
        }
        string key = SvgAdoptKey(contentId, read, role);
        // An envelope counts as current only when its key, its rule and its role all match. Rule 1
        // here must stay in step with the default rule that SvgAdoptKey and SvgAdoption use.
        bool current = saved is not null && saved.Key == key && saved.Rule == 1 && saved.Role == role;
        // "Superseded" means an envelope exists but was made for another key, rule or role. When
        // nothing is saved the state is neither current nor superseded.
        return new(true, current, saved is not null && !current, key);
    }

    /// <summary>
    /// One readable file's wording: the kept facts, and losses grouped by <i>element</i> — one
    /// line per element — each naming that element's <i>reasons</i>.
    /// </summary>
    public static (IReadOnlyList<(string Element, string Why)> Read, IReadOnlyList<(string Element, string Reasons)> Lost) SvgDescribe(CookieCutterSvgRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var byElement = new List<(string Element, List<string> Reasons)>();
        foreach (CookieCutterSvgLoss loss in read.Loss)
        {
            // Losses with an empty element name are grouped under the phrased whole-file element.
            string element = loss.Element.Length > 0 ? loss.Element : Phrase("svg.fileEl");
            (string Element, List<string> Reasons) slot = byElement.FirstOrDefault(d => d.Element == element);
            if (slot.Reasons is null)
            {
                slot = (element, []);
                byElement.Add(slot);
            }
            // Repeated reasons for one element are listed once, in the order they first appear.
            if (!slot.Reasons.Contains(loss.Why))
            {
                slot.Reasons.Add(loss.Why);
            }
        }
        return (read.Keep,
            byElement.Select(d => (d.Element, Reasons: string.Join("、", d.Reasons))).ToArray());
    }

    /// <summary>The no-SVG message for a role.</summary>
    public static string SvgNoneMessage(string role) => Phrase(role == SvgRoleOuter ? "svg.none.outer" : "svg.none.inner");

    /// <summary>A loss code's readable reason (the shared <c>svg.loss.*</c> copy).</summary>
    public static string SvgLossWhy(string code) => Phrases.TryGetValue("svg.loss." + code, out string? w) ? w : code;
}
