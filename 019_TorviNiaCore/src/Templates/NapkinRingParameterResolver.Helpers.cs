/*
 * Settles the napkin ring's parameter map into a typed spec and produces the tokens used by check
 * records. Resolve gathers the active keys and the field, dormant and content errors first. It
 * then builds each section spec, and values read through Num become null when their key is not
 * active under the current choices. Finally it turns those errors and a few cross-field conditions
 * into basic issues. RecordToken maps a single record key to a token, mostly a JSON of rows built
 * from the same section helpers, or to the not-applied and unknown markers. NapkinRingCheckRules
 * exposes the rule revision that records are stamped with.
 */
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>The napkin ring's check-rule revision stamped into check records.</summary>
public static class NapkinRingCheckRules
{
    public static int Current => NapkinRingTemplateDefinition.CheckRuleVersion;
}

public static partial class NapkinRingParameterResolver
{
    /// <summary>
    /// Settles the parameter map into the napkin ring's spec: every section with its numbers
    /// (null where the field does not take part under the current choices), the field, dormant
    /// and content errors, and the basic issues they raise. <paramref name="raw"/> supplies
    /// discarded editor text per slot; omit it for none.
    /// </summary>
    public static NapkinRingSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        // A missing raw map becomes an empty ordinal dictionary, so the lookups below never need a
        // null check.
        ArgumentNullException.ThrowIfNull(values);
        raw ??= new Dictionary<string, string>(StringComparer.Ordinal);
        // The ordered list goes into the spec unchanged, and the set only speeds up the activity
        // tests in Num and the ellipse check.
        IReadOnlyList<string> active = ActiveKeys(values);
        var on = active.ToHashSet(StringComparer.Ordinal);
        var fieldErrors = FieldErrors(values, active, raw).Select(e => (Key: e.key, Message: e.text)).ToList();
        var dormant = DormantErrors(values, raw).Select(e => (Key: e.key, Message: e.text)).ToList();
        var contentErrors = ContentErrors(values);
        // V reads a value whether or not its field is active, whereas Num returns null for
        // inactive keys. That is why optional spec numbers are null when they do not take part.
        double V(string k) => Value(values, k, raw);
        double? Num(string k) => on.Contains(k) ? V(k) : null;

        bool ellipse = IsEllipse(values);
        bool round = RoundOn(values);
        // An ellipse has no diameter and takes its two axes from h.A and h.B. A round bore uses
        // h.D for both axes, so h.D = 40 gives axes 40 and 40. The fillet radius is 0 whenever
        // rounding is off.
        var bore = new NapkinRingBoreSpec(HoleShape(values), ellipse,
            ellipse ? null : V("h.D"), ellipse ? V("h.A") : null, ellipse ? V("h.B") : null,
            ellipse ? V("h.A") : V("h.D"), ellipse ? V("h.B") : V("h.D"),
            V("r.L"), V("r.t"), round, round ? V("r.rf") : 0);
        bool ticket = IsTicket(values);
        // The two ticket values are null unless the ticket shape is chosen.
        var plaque = new NapkinRingPlaqueSpec(V("q.W"), V("q.H"), V("q.tp"), V("q.ov"), V("q.rw"), V("q.rh"), V("q.bn"),
            ticket ? V("q.rc") : null, ticket ? V("q.nt") : null, V("q.m"));
        var relief = new NapkinRingReliefSpec(Polarity(values), Neg(values), Num("k.h"), Num("k.d"), Num("k.rmin"));
        var border = new NapkinRingBorderSpec(Flag(values, "bd.on"), BorderOn(values), Num("bd.w"), Num("bd.i"));

        // The name is put into composed Unicode form before its length is taken, and that length
        // is what the limit of 32 is compared with.
        string text = NameText(values).Normalize(NormalizationForm.FormC);
        bool nameEnabled = NameEnabled(values);
        bool nameOn = NameOn(values);
        int length = ScalarLength(text);
        string font = NameFont(values);
        // TooLong applies only while the name is on. With the name off, the slot set is empty
        // rather than computed.
        var name = new NapkinRingNameSpec(nameEnabled, nameOn, text, length, nameOn && length > 32,
            font, NapkinRingTemplateDefinition.FontFamily(font), NapkinRingTemplateDefinition.FontStyleIndex(font),
            HeightMode(values), Num("t1.h"), Num("t1.hmin"), Num("t1.sp"), Num("t1.dx"), Num("t1.dy"),
            nameOn ? NapkinRingTemplateDefinition.NameSlots(text) : new HashSet<string>(StringComparer.Ordinal));

        var items = Items(values);
        string graphic = GraphicKey(values);
        var art = new NapkinRingArtSpec(Flag(values, "i.on"), ArtOn(values), ArtSource(values), graphic,
            NapkinRingTemplateDefinition.Graphic(graphic), items ?? [], items is not null, SvgReference(values),
            Num("i.dx"), Num("i.dy"), Num("i.sc"), Num("i.rot"), Num("k.w"));

        // The napkin's numbers count only while its dimensions apply; a bad or blank one leaves
        // the napkin unknown, with the first reason that applies.
        string source = Source(values);
        bool sourceKnown = SourceKnown(source);
        var refKeys = RefKeys(values);
        // A napkin field whose raw text is blank goes only into blank, never into bad, even if it
        // also has a field error.
        List<string> bad = [.. refKeys.Where(k => fieldErrors.Any(e => e.Key == k) && !(raw.TryGetValue(k, out var t) && IsBlank(t)))];
        List<string> blank = [.. refKeys.Where(k => raw.TryGetValue(k, out var t) && IsBlank(t))];
        bool use = RefOn(values);
        bool known = RefDims(values) && bad.Count == 0 && blank.Count == 0;
        // The reason follows a fixed priority: an unknown source comes first ("unrec" gets its own
        // reason), then bad fields, then blank ones. It is null when the napkin is not used or is
        // known.
        string? why = !use || known ? null
            : !sourceKnown ? (source == "unrec" ? "nk.why.unrec" : "nk.why.unk")
            : bad.Count > 0 ? "nk.why.bad" : "nk.why.blank";
        var napkin = new NapkinRingNapkinSpec(use, RefShown(values), source, sourceKnown, known, Section(values),
            Num("nk.D"), Num("nk.A"), Num("nk.B"), Num("nk.ang"), Num("nk.L"), Num("nk.x"), Num("nk.y"),
            Num("nk.eD"), Num("nk.ex"), Num("nk.ey"), Num("nk.ez"),
            Coverage(values), Num("nk.s0"), Num("nk.s1"), Knot(values), Num("nk.kp"), Num("nk.kl"), Num("nk.kd"),
            bad, blank, why!);

        string targetMode = TargetMode(values);
        var motion = new NapkinRingMotionSpec(V("mv.g"), targetMode, Num("mv.zc"),
            [.. fieldErrors.Select(e => e.Key).Where(k => k.StartsWith("mv.", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal)]);
        var output = new NapkinRingOutputSpec(Pose(values), V("out.rot"));
        var trace = new NapkinRingTraceSpec(Flag(values, "tr.use"), Flag(values, "tr.keep"), Trace(values));

        var issues = new List<NapkinRingBasicIssue>();
        void Add(string code, string message, string? field)
        {
            // Every basic issue is an "error", and IssuePlace decides its tab and group from the
            // code and field.
            var place = NapkinRingTemplateDefinition.IssuePlace(code, field);
            issues.Add(new(code, "error", message, field, place.Tab, place.Group));
        }
        foreach (var (key, message) in fieldErrors) Add("range", Phrase("range", Label(key), message), key);
        foreach (var (key, message) in contentErrors)
        {
            // A content error counts only while its section is in use.
            bool applies = key switch
            {
                "i.items" or "i.svg" => art.On,
                "tr" => trace.Use,
                _ => false,
            };
            // Keys other than i.items, i.svg and tr never raise an issue here, though they stay in
            // contentErrors.
            if (applies) Add("range", Phrase("range", Label(key), message), key);
        }
        // The length limit of 32 is passed in as a value so the message shows it.
        if (name.TooLong) Add("txtLong", Phrase("txtLong", text, length, 32), "t1.s");
        // Swapped axes are flagged only when both axis fields are active and A is smaller than B.
        // Example: A = 30, B = 40 raises ellSwap on h.A.
        if (ellipse && on.Contains("h.A") && on.Contains("h.B") && bore.A < bore.B)
            Add("ellSwap", Phrase("ellSwap", R(bore.A, 3), R(bore.B, 3)), "h.A");
        // The inner rounding meets itself when 2r is not below the ring depth.
        if (round && 2 * bore.R >= bore.L)
            Add("filBig", Phrase("filBig", R(bore.R, 3), R(bore.L, 3)), "r.rf");

        // The raw map passed on here is the defaulted one, so it is never null in the spec.
        return new NapkinRingSpec(values, raw, T(values, "preset"), Style(values), Members(values),
            bore, plaque, relief, border, name, Layout(values), art, napkin, motion, output, trace,
            active, fieldErrors, dormant, contentErrors, issues);
    }

    /// <summary>
    /// The token of one record key from the current values and the record facts; <c>#na</c> when
    /// the key does not apply to the kind.
    /// </summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key, NapkinRingRecordFacts facts,
        string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Keys that do not apply to this kind all give the same not-applied marker, before any
        // key-specific handling.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            case "geo.body":
                // A non-empty official value comes first, then a non-empty signature from the
                // facts, and otherwise the unknown marker.
                return official is { Length: > 0 } ? official : facts.Signature is { Length: > 0 } signature ? signature : EvidenceUnknown;
            case "x.bore":
                return Json(new[] { Row("sh", HoleShape(values)), Row("fo", RoundOn(values) ? "true" : "false") }
                    .Concat(BoreKeys(values).Select(k => Sub(values, k, raw))));
            case "x.plaque":
                return Json(new[] { Row("style", Style(values)) }.Concat(PlaqueKeys(values).Select(k => Sub(values, k, raw))));
            case "x.content":
                var rows = new List<string[]> { Row("pol", Polarity(values)), Row("lay", Layout(values)), Row("items", ArtToken(values)) };
                if (NameOn(values)) rows.AddRange([Row("text", NameText(values)), Row("font", NameFont(values)), Row("am", HeightMode(values))]);
                rows.Add(Row("bd", BorderOn(values) ? "true" : "false"));
                // q.m and k.rmin are left out of the content token and form x.chk on their own.
                // Changing them alters only x.chk.
                rows.AddRange(InnerKeys(values).Where(k => k is not ("q.m" or "k.rmin")).Select(k => Sub(values, k, raw)));
                return Json(rows);
            case "x.chk":
                return Json(new[] { "q.m", "k.rmin" }.Select(k => Sub(values, k, raw)));
            case "nk.src":
                return Source(values);
            case "x.nk":
                return Json(new[] { Row("sh", Section(values)), Row("cov", Coverage(values)), Row("kn", Knot(values)) }
                    .Concat(RefKeys(values).Select(k => Sub(values, k, raw))));
            case "x.mv":
                return Json(new[] { Row("zm", TargetMode(values)) }.Concat(MvKeys(values).Select(k => Sub(values, k, raw))));
            case "x.fx":
                // x.fx never yields a value token.
                return EvidenceNotApplied;
            case "x.out":
                return Json([Row("pose", Pose(values)), Sub(values, "out.rot", raw)]);
            case "pr.mat":
                return PrintMaterial(values);
        }
        // Every key not handled above is a number through NumberToken or plain text, and blank
        // text becomes the unknown marker.
        if (NapkinRingTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
        var text = T(values, key);
        return IsBlank(text) ? EvidenceUnknown : text;
    }

    /// <summary>One changed condition: its breakdown when there is one, else its old and new values.</summary>
    private static string ChangeText(NapkinRingEvidenceChange c)
        => c.Detail is { Length: > 0 } d
            ? Phrase("ev.detail", c.Name, d)
            : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));

    /// <summary>A signature as shown in a reason: at most 24 characters, or a dash when absent.</summary>
    private static string Abbreviate(string? signature)
        => signature is null ? "—" : signature.Length <= 24 ? signature : signature[..24];
}
