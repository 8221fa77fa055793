/*
 * Turns SVG text into either source-coordinate outline rings or centred, millimetre-scaled line
 * and fill items for a cookie-cutter template, and records whether the user accepted what the SVG
 * read dropped. SvgForRole reads once at a fixed precision to learn the bounds and units, then, on
 * its success paths, reads again at a precision tied to the chosen scale. SvgItems turns that
 * result into items. SvgAdoption builds a saved record keyed by a SHA-256 hash, and SvgAdoptState
 * later compares a recomputed key against it. The switch methods build preview plans: a draft
 * parameter set plus readable lines from the phrase table, with an optional before and after
 * evaluation.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class CookieCutterParameterResolver
{
    public static CookieCutterSvgRoleResult SvgForRole(string text, string role, CookieCutterSvgRoleOptions? options = null)
    {
        // Without options, a default is used whose only non-null argument is 60.
        options ??= new CookieCutterSvgRoleOptions(60, null, null);
        // This coarse survey supplies only the bounds, the units and the failure result; the
        // geometry returned on success comes from a second read.
        var survey = ReadSvg(text, 0.05);
        // The SVG's own millimetres per unit, when it declares one, is reported in every result.
        // For roles other than outer, it also outranks the options.
        double? scaleUnits = survey.Units.UnitKnown ? survey.Units.MmPerUnit : null;
        // A failed read or a read without bounds yields a NaN scale and empty collections.
        if (!survey.Ok || survey.Bounds is not { } bounds)
        {
            return new CookieCutterSvgRoleResult(false, role, survey, double.NaN, scaleUnits, false, [], [], []);
        }

        double longSide = Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0);
        // The negated comparison also catches NaN, so an empty or degenerate extent becomes 1 and
        // the divisions below stay finite.
        if (!(longSide > 0)) longSide = 1;
        if (role == "outer")
        {
            // The outer role fits the longer side to the target. For example, a 300-unit long side
            // with a target of 60 gives a scale of 0.2, and a tolerance of 0.02 / 0.2 = 0.1 source
            // units.
            double scale = options.TargetLongSide / longSide;
            double precision = ToPrecision2(0.02 / (scale > 0 ? scale : 1));
            var outer = ReadSvg(text, precision);
            // Outer rings are the fill rings plus the points of closed lines, left uncentred and
            // unscaled. Open lines are dropped, and the result counts as ok only if at least one
            // ring exists.
            var rings = outer.Fills.SelectMany(f => f.Rings)
                .Concat(outer.Lines.Where(l => l.Closed).Select(l => l.Points))
                .ToList();
            return new CookieCutterSvgRoleResult(rings.Count > 0, role, outer, scale, scaleUnits, false, rings, [], []);
        }

        // The scale is chosen in priority order: declared units, then the explicit millimetres per
        // unit, then fitting. Fitting uses 0.7 × the fit short side / the survey's long side; for
        // example, 50 and 100 give 0.35.
        double? requestedScale = scaleUnits ?? options.MillimetersPerUnit ?? (options.FitShortSide is { } shortSide ? 0.7 * shortSide / longSide : null);
        // With no usable scale, the role fails with the sixth flag set to true. The other failure
        // results and the outer branch leave that flag false.
        if (requestedScale is not { } scaleMm || scaleMm <= 0)
        {
            return new CookieCutterSvgRoleResult(false, role, survey, double.NaN, scaleUnits, true, [], [], []);
        }

        double scale2 = scaleMm;
        // The read tolerance stays at 0.02 in scaled units; for example, a scale of 0.5 reads at
        // 0.04 source units.
        double precision2 = ToPrecision2(0.02 / scale2);
        var read = ReadSvg(text, precision2);
        // The centre comes from the survey bounds, and y is flipped so that up is positive. With x
        // in 0..100, y in 0..50 and a scale of 0.5, the source point (100, 0) becomes (25, 12.5).
        double cx = (bounds.X0 + bounds.X1) / 2;
        double cy = (bounds.Y0 + bounds.Y1) / 2;
        // Each tuple holds the id, the transformed points, the closed flag, the scaled width and
        // the raw width. SvgItems reads the last two as ScaledWidth and Width.
        var lines = read.Lines.Select<CookieCutterSvgLine, (string, IReadOnlyList<CookieCutterPoint>, bool, double, double)>(line => (
            line.Id,
            line.Points.Select(p => new CookieCutterPoint(Fixed((p.X - cx) * scale2, 4), Fixed((cy - p.Y) * scale2, 4))).ToList(),
            line.Closed,
            line.Width * scale2,
            line.Width)).ToList();
        // The `with` copy changes only the rings, so the rule and the other fill fields carry over
        // unchanged.
        var fills = read.Fills.Select(fill => fill with { Rings = fill.Rings.Select(ring => ring.Select(p => new CookieCutterPoint(Fixed((p.X - cx) * scale2, 4), Fixed((cy - p.Y) * scale2, 4))).ToList()).ToList() }).ToList();
        return new CookieCutterSvgRoleResult(fills.Count + lines.Count > 0, role, read, scale2, scaleUnits, false, [], lines, fills);
    }

    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(resource);
        // Every item shares the namespace derived from the resource, and a leading '#' is trimmed
        // from ids before ItemId combines them.
        string ns = SvgNamespace(resource);
        var items = new List<CookieCutterItem>();
        foreach (var line in result.Lines)
        {
            // A non-positive scaled width becomes null, so both the item width and "ws" are null,
            // while "wRaw" keeps the unscaled source width.
            double? width = line.ScaledWidth > 0 ? line.ScaledWidth : null;
            items.Add(CookieCutterItem.Line(ItemId(ns, line.Id.TrimStart('#')), ns, line.Points, line.Closed, width)
                .WithNumber("ws", width)
                .WithNumber("wRaw", line.Width)
                .WithText("wHow", "src"));
        }

        foreach (var fill in result.Fills)
        {
            items.Add(CookieCutterItem.Fill(ItemId(ns, fill.Id.TrimStart('#')), ns, fill.Rings, fill.Rule));
        }

        return items;
    }

    public static string SvgContentId(string source) => HolidayPendantParameterResolver.SvgContentId(source);

    /// <summary>
    /// A null id is passed on as an empty string.
    /// </summary>
    public static bool IsSvgContentId(string id) => HolidayPendantParameterResolver.IsSvgContentId(id ?? "");

    // English: Source key over content + expanded loss + rule + role.
    // 中文：source 原鍵；內容 + 被砍項目展開 + 規則 + 角色。
    public static string SvgAdoptKey(string contentId, CookieCutterSvgRead read, string role, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        // Only the kept names and the (code, element) pairs of losses enter the key; loss reasons
        // do not. Because the arrays are ordered, reordered entries give a different key.
        string keep = JsonSerializer.Serialize(read.Keep.Select(k => k.Name).ToArray());
        string loss = JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        // The literal prefix and the rule number are hashed with the content, so changing either
        // invalidates every saved adoption.
        string parts = "F29adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + role + "|" + keep + "|" + loss;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(parts)));
    }

    public static CookieCutterSvgAdoption SvgAdoption(string contentId, CookieCutterSvgRead read, string role, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(read);
        string key = SvgAdoptKey(contentId, read, role, 1);
        return new CookieCutterSvgAdoption(
            key,
            1,
            role,
            read.Keep.Select(k => k.Name).ToList(),
            read.Loss.Select(x => (x.Code, x.Element)).ToList(),
            at.UtcDateTime.ToString(@"yyyy-MM-dd\THH:mm:ss\Z", CultureInfo.InvariantCulture));
    }

    public static CookieCutterSvgAdoptState SvgAdoptState(string contentId, CookieCutterSvgRead read, string role, CookieCutterSvgAdoption? saved)
    {
        ArgumentNullException.ThrowIfNull(read);
        // When nothing was lost, the state has nothing to adopt, counts as adopted and carries no
        // key.
        if (read.Loss.Count == 0)
        {
            return new CookieCutterSvgAdoptState(false, true, false, null);
        }

        string key = SvgAdoptKey(contentId, read, role, 1);
        // A saved record counts only if its key, rule and role all match. Any other saved record
        // is reported as stale, for example after the SVG content changes.
        bool adopted = saved is { } s && s.Key == key && s.Rule == 1 && s.Role == role;
        return new CookieCutterSvgAdoptState(true, adopted, saved is not null && !adopted, key);
    }

    public static (IReadOnlyList<(string Code, string Element)> Keep, IReadOnlyList<(string Element, string Why)> Loss) SvgDescribe(CookieCutterSvgRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Losses are grouped by element in first-seen order, and an empty element gets the
        // file-level phrase. For example, (path,a), (path,b), (path,a), ("",c) gives path → "a、b"
        // and file → "c".
        var order = new List<(string Element, List<string> Whys)>();
        foreach (var x in read.Loss)
        {
            string el = x.Element.Length > 0 ? x.Element : Phrase("svg.fileEl");
            var hit = order.FirstOrDefault(d => d.Element == el);
            // FirstOrDefault on the tuple list returns a default tuple with null Whys when there
            // is no match. Because Whys is a shared list reference, adding to hit.Whys also
            // updates the entry stored in order.
            if (hit.Whys is null)
            {
                hit = (Element: el, Whys: []);
                order.Add(hit);
            }

            if (!hit.Whys.Contains(x.Why)) hit.Whys.Add(x.Why);
        }

        return (read.Keep, order.Select(d => (d.Element, string.Join("、", d.Whys))).ToList());
    }

    public static string SvgLossWhy(string code)
        => Phrases.TryGetValue("svg.loss." + code, out string? p) ? p : code;
    /// <summary>
    /// Rounds by formatting to fixed digits and parsing back, and passes non-finite values through.
    /// A zero result, including −0, is returned as 0; for example, −0.00001 at 4 digits becomes 0.
    /// </summary>
    private static double Fixed(double v, int digits) => double.IsFinite(v) ? double.Parse(v.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) is var r && r != 0 ? r : 0 : v;

    public static CookieCutterSwitchPlan DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, CookieCutterSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);

        // The library key "o.lib" is stored as text, and every other switched key as an enum
        // value.
        TemplateParameterValue replacement = key == "o.lib" ? new TemplateTextValue(to) : new TemplateEnumValue(to);
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = replacement });
        var lines = new List<string>();
        string title;
        bool ok;

        // Three branches: structure, outer source, and any other key, which is described as a
        // library switch.
        if (key == "mt")
        {
            var old = Members(values);
            var next = Members(draft);
            title = Phrase("switch.mt.title", CookieCutterTemplateDefinition.StructureName(Structure(values)), CookieCutterTemplateDefinition.StructureName(Structure(draft)));
            string members = Phrase("switch.mt.members", RoleList(old), RoleList(next));
            // The retire and add suffixes are each appended only when one member set has roles the
            // other lacks.
            if (old.Except(next).Any()) members += Phrase("switch.mt.retire");
            if (next.Except(old).Any()) members += Phrase("switch.mt.add");
            lines.Add(members);
            if (Structure(draft) == "S01")
            {
                lines.Add(Phrase("switch.mt.toS01"));
            }
            else
            {
                // For targets other than S01, the line reports the current item count and, if
                // present, the text source; when both are empty, a separate phrase is used.
                int n = Items(values)?.Count ?? 0;
                string text = TextSource(values);
                lines.Add(n > 0 || ScalarLength(text) > 0
                    ? Phrase("switch.mt.toS02", n, ScalarLength(text) > 0 ? Phrase("switch.mt.text", text) : "")
                    : Phrase("switch.mt.toS02Empty"));
            }
        }
        else if (key == "o.src")
        {
            title = Phrase("switch.src.title", Phrase("src." + OuterSource(values)), Phrase("src." + OuterSource(draft)));
            // The line lists what the current outer source has: the library key, then the SVG name
            // and a drawing mark when present.
            string lib = Phrase("switch.src.lib", LibraryKey(values));
            var previewSvg = SvgOutline(values);
            if (previewSvg is not null) lib += "、" + Phrase("switch.src.svg", previewSvg.Name);
            if (Drawing(values) is not null) lib += "、" + Phrase("switch.src.draw");
            lines.Add(Phrase("switch.src.line", lib));
        }
        else
        {
            title = Phrase("switch.lib.title", LibraryName(LibraryKey(values)), LibraryName(to));
            lines.Add(Phrase("switch.lib.size", RoundTrip(N(values, "o.L"))));
            lines.Add(IsS02(values) ? Phrase("switch.lib.innerS02") : Phrase("switch.lib.innerS01"));
        }

        // ok is decided only by the evaluation helper, after the branch lines.
        AddRecordAndEvaluationLines(values, draft, lines, evaluate, out ok);
        return new CookieCutterSwitchPlan(key, title, lines, draft, Members(values), Members(draft), ok);
    }

    public static CookieCutterSwitchPlan PresetSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string presetId,
        Func<string, string?>? assetText = null,
        bool importBusy = false,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, CookieCutterSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(presetId);
        var preset = CookieCutterTemplateDefinition.CreatePreset(presetId, assetText);
        // Reference values under "prefix." override the preset. A prefix is skipped only when its
        // source is "demo" and it is not turned on; hd and tr are always copied, and tr also
        // copies its bare key.
        foreach (string prefix in CookieCutterTemplateDefinition.ReferenceKeys)
        {
            if (prefix is not ("hd" or "tr") && Source(values, prefix) == "demo" && !RefOn(values, prefix)) continue;
            foreach (var (key, value) in values)
            {
                if (key.StartsWith(prefix + ".", StringComparison.Ordinal) || (prefix == "tr" && key == "tr")) preset[key] = value;
            }
        }

        // Movement, output, log, lost-resource and evidence values always carry over into the
        // preset.
        foreach (var (key, value) in values)
        {
            if (key.StartsWith("mv.", StringComparison.Ordinal) || key.StartsWith("out.", StringComparison.Ordinal)
                || key is "id.log" or "res.lost"
                || CookieCutterTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                preset[key] = value;
            }
        }

        // Drawn items are kept by placing them ahead of the preset's items, but only when the
        // preset's inner source is not the drawing namespace.
        var kept = (Items(values) ?? []).Where(i => i.Namespace == DrawNamespace).ToList();
        bool hasDrawing = kept.Count > 0 && InnerSource(preset) != DrawNamespace;
        if (hasDrawing)
        {
            preset["i.items"] = new TemplateTextValue(FormatItems(kept.Concat(Items(preset) ?? [])));
        }

        // An empty current preset is shown with the custom phrase.
        string current = T(values, "preset");
        var lines = new List<string>
        {
            Phrase("switch.preset.line",
                current.Length > 0 ? current : Phrase("switch.preset.custom"),
                presetId,
                CookieCutterTemplateDefinition.PresetName(presetId)),
            Phrase("switch.preset.mt", StructureLabel(values), StructureLabel(preset)),
            Phrase("switch.preset.outer", OuterLabel(values), OuterLabel(preset)),
            Phrase("switch.preset.inner", InnerLabel(values), InnerLabel(preset)) + (hasDrawing ? Phrase("switch.preset.keepDraw", kept.Count) : ""),
            Phrase("switch.preset.keep"),
        };

        if (importBusy) lines.Add(Phrase("switch.preset.import"));
        // Preset plans omit the recorded-evidence line.
        AddRecordAndEvaluationLines(values, preset, lines, evaluate, out bool ok, records: false);
        return new CookieCutterSwitchPlan("preset", Phrase("switch.preset.title", presetId, CookieCutterTemplateDefinition.PresetName(presetId)), lines, preset, Members(values), Members(preset), ok);
    }

    public static (Dictionary<string, TemplateParameterValue> Values, IReadOnlyList<string> Lines) UseSwitch(string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The reference prefix is the text before the first dot, or the whole key when there is no
        // dot.
        string prefix = key.Split('.')[0];
        return (
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateBooleanValue(on) },
            [Phrase(on ? "switch.use.on" : "switch.use.off", Phrase("ref." + prefix), Phrase("ref." + prefix + ".what"))]);
    }

    public static string ShowSwitchLine(string reference, bool on) => Phrase(on ? "switch.show.on" : "switch.show.off", Phrase("ref." + reference));

    private static void AddRecordAndEvaluationLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> draft,
        List<string> lines,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, CookieCutterSwitchEvaluation>? evaluate,
        out bool ok,
        bool records = true)
    {
        // An evidence kind counts as recorded when its "<kind>.st" value is the enum "rec".
        var recordedKinds = CookieCutterTemplateDefinition.EvidenceKinds
            .Where(k => values.TryGetValue(k + ".st", out var value) && value is TemplateEnumValue { Value: "rec" })
            .ToList();
        if (records && recordedKinds.Count > 0)
        {
            lines.Add(Phrase("switch.records", string.Join("、", recordedKinds.Select(CookieCutterTemplateDefinition.RecordName))));
        }

        ok = true;
        // Without an evaluator, ok stays true and no envelope or result line is added.
        if (evaluate is null) return;
        var before = evaluate(values);
        var after = evaluate(draft);
        // The envelope comparison appears only when both evaluations produce an envelope.
        if (before.Envelope is { } old && after.Envelope is { } next)
        {
            lines.Add(Phrase("switch.envelope", Size(old), Size(next)));
        }

        // The plan is ok when the draft evaluates without errors, and at most the first two error
        // heads are shown.
        ok = after.ErrorHeads.Count == 0;
        lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
    }

    private static string RoleList(IEnumerable<string> roles) => string.Join("＋", roles.Select(CookieCutterTemplateDefinition.RoleName));

    public static string LibraryName(string key) => CookieCutterTemplateDefinition.LibraryEntry(key)?.Name ?? key;

    public static string StructureLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Phrase("label.structure", CookieCutterTemplateDefinition.StructureName(Structure(values)), RoleList(Members(values)));

    public static string OuterLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => OuterSource(values) switch
        {
            "svg" => Phrase("label.outerSvg", SvgOutline(values)?.Name is { Length: > 0 } name ? name : "—"),
            DrawNamespace => Phrase("label.outerDraw"),
            _ => LibraryName(LibraryKey(values))
        };

    public static string InnerLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!IsS02(values)) return Phrase("label.innerS01");
        int count = Items(values)?.Count ?? 0;
        string text = TextOn(values) ? Phrase("label.innerText", TextSource(values)) : "";
        if (count == 0 && text.Length == 0) return Phrase("label.innerNone");
        // For example, 3 items plus a text source gives the items phrase, "＋", then the text
        // phrase.
        return (count > 0 ? Phrase("label.innerItems", count) : "") + (count > 0 && text.Length > 0 ? "＋" : "") + text;
    }

    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;
}
