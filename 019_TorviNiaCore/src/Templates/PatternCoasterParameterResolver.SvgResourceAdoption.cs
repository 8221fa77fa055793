/*
 * Handles the stored parameters of a pattern coaster. It keeps a migration log as size-bounded
 * JSON and reads and writes the SVG resource record held as JSON text under "pt.res". It also
 * derives a SHA-256 adoption key from an SVG parse result and builds display text for imported
 * SVGs and for dimension switches. SvgLoss is the common filter: SvgAdoptKey, SvgAdoption,
 * SvgAdoptState and SvgDescribe all build on its output, so changing which diagnostics count as
 * lossy changes keys and whether saved adoptions still match. FormatSvgResource writes the same
 * property names that ParseSvgResource reads.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>Resolves stored pattern-coaster parameters: migration log, SVG resource records, adoption and dimension switches.</summary>
public static partial class PatternCoasterParameterResolver
{
    /// <summary>Append a migration record and serialize the newest eight entries, dropping the oldest while the JSON exceeds 8000 characters.</summary>
    public static string AppendMigration(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // Takes the existing log, adds the new record and keeps only the last eight, so a log of 8
        // entries plus one new record loses its oldest entry before any size check.
        var log = MigrationLog(values).Items.Append(record).TakeLast(8).ToList();
        // Each pass serializes the whole list again. The loop ends once the text fits in 8000
        // characters or one entry is left, so a single oversized entry is still returned as is.
        while (true)
        {
            // A fresh stream and writer are created on every pass and disposed at the end of it,
            // so text from an earlier, too-long attempt never carries over.
            using var stream = new MemoryStream();
            using var json = new Utf8JsonWriter(stream);
            json.WriteStartArray();
            foreach (var item in log)
            {
                json.WriteStartObject();
                json.WriteString("at", item.At);
                json.WriteString("how", item.How);
                // A missing source rule is written as an explicit JSON null, so every entry
                // carries the "r0" property.
                if (item.RuleFrom is { } r) json.WriteNumber("r0", r); else json.WriteNull("r0");
                json.WriteNumber("r1", item.RuleTo);
                json.WriteNumber("v0", item.InstanceFrom);
                json.WriteNumber("v1", item.InstanceTo);
                json.WriteStartObject("m");
                // Members are written in ordinal key order, so the same set of changes always
                // yields the same JSON whatever order the dictionary enumerates in.
                foreach (var (member, change) in item.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    json.WriteStartObject(member);
                    json.WriteString("g0", change.From); json.WriteString("g1", change.To);
                    json.WriteBoolean("same", change.Recomputed);
                    json.WriteNumber("b0", change.RuleFrom); json.WriteNumber("b1", change.RuleTo);
                    json.WriteEndObject();
                }
                json.WriteEndObject();
                json.WriteEndObject();
            }
            json.WriteEndArray();
            // Utf8JsonWriter buffers its output; without this flush the stream could hold an
            // incomplete array when it is read below.
            json.Flush();
            var text = Encoding.UTF8.GetString(stream.ToArray());
            // The limit is measured in UTF-16 characters of the decoded string, not in UTF-8
            // bytes.
            if (text.Length <= 8000 || log.Count <= 1) return text;
            log.RemoveAt(0);
        }
    }

    /// <summary>Read the stored SVG resource record from the pattern resource parameter.</summary>
    public static PatternCoasterSvgResource? SvgResource(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key or a non-text value is passed on as an empty string, which
        // ParseSvgResource turns into null.
        return ParseSvgResource(values.TryGetValue("pt.res", out var value) && value is TemplateTextValue text ? text.Value : "");
    }

    /// <summary>Parse a stored SVG resource record; malformed JSON or an invalid content ID yields null.</summary>
    public static PatternCoasterSvgResource? ParseSvgResource(string text)
    {
        // Blank input returns null before parsing, so it never reaches the JSON exception path.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text; the catch below turns
            // that into null.
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // The record is rejected unless the root is an object with a string "id"; every other
            // property is optional.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("id", out var idElement) ||
                idElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var id = idElement.GetString() ?? "";
            if (!IsSvgContentId(id)) return null;
            var name = root.TryGetProperty("name", out var nameElement) &&
                nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() ?? "" : "";
            // "parser" falls back to 0 when it is missing, not a number, or not an Int32, as with
            // 1.5 or 3e10.
            var parser = root.TryGetProperty("parser", out var parserElement) &&
                parserElement.ValueKind == JsonValueKind.Number && parserElement.TryGetInt32(out var parserValue)
                ? parserValue : 0;
            PatternCoasterSvgAdoption? adopt = null;
            // Adoption data is read only when "adopt" is an object with a string "key". Otherwise
            // the resource is still returned, with no adoption.
            if (root.TryGetProperty("adopt", out var adoptElement) &&
                adoptElement.ValueKind == JsonValueKind.Object &&
                adoptElement.TryGetProperty("key", out var keyElement) &&
                keyElement.ValueKind == JsonValueKind.String)
            {
                var rule = adoptElement.TryGetProperty("rule", out var ruleElement) &&
                    ruleElement.ValueKind == JsonValueKind.Number && ruleElement.TryGetInt32(out var ruleValue)
                    ? ruleValue : 0;
                // Non-string entries in "keep" are skipped silently rather than failing the whole
                // record.
                var keep = adoptElement.TryGetProperty("keep", out var keepElement) &&
                    keepElement.ValueKind == JsonValueKind.Array
                    ? keepElement.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? "").ToList()
                    : [];
                var drop = new List<(string Code, string Element)>();
                if (adoptElement.TryGetProperty("drop", out var dropElement) && dropElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in dropElement.EnumerateArray())
                    {
                        // Only rows that are exactly two strings are kept; a row such as
                        // ["openPath"] or ["a", 1] is dropped.
                        if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() == 2 &&
                            row[0].ValueKind == JsonValueKind.String && row[1].ValueKind == JsonValueKind.String)
                        {
                            drop.Add((row[0].GetString() ?? "", row[1].GetString() ?? ""));
                        }
                    }
                }
                var at = adoptElement.TryGetProperty("at", out var atElement) && atElement.ValueKind == JsonValueKind.String
                    ? atElement.GetString() ?? "" : "";
                adopt = new PatternCoasterSvgAdoption(keyElement.GetString() ?? "", rule, keep, drop, at);
            }
            return new PatternCoasterSvgResource(id, name, parser, adopt);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Format an SVG resource record as canonical JSON, including its adoption data.</summary>
    public static string FormatSvgResource(PatternCoasterSvgResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Strings go through JsonSerializer.Serialize for quoting and escaping, and numbers use
        // the invariant culture so no locale separators appear. The property order is fixed, so
        // equal records give equal text.
        var text = new StringBuilder("{\"id\":")
            .Append(JsonSerializer.Serialize(resource.Id))
            .Append(",\"name\":").Append(JsonSerializer.Serialize(resource.Name))
            .Append(",\"parser\":").Append(resource.Parser.ToString(CultureInfo.InvariantCulture))
            .Append(",\"adopt\":");
        // With no adoption the record holds "adopt":null, which ParseSvgResource reads back as no
        // adoption because it is not an object.
        if (resource.Adopt is not { } adopt)
        {
            text.Append("null");
        }
        else
        {
            text.Append("{\"key\":").Append(JsonSerializer.Serialize(adopt.Key))
                .Append(",\"rule\":").Append(adopt.Rule.ToString(CultureInfo.InvariantCulture))
                .Append(",\"keep\":[")
                .Append(string.Join(",", adopt.Keep.Select(k => JsonSerializer.Serialize(k))))
                .Append("],\"drop\":[")
                .Append(string.Join(",", adopt.Drop.Select(d => "[" + JsonSerializer.Serialize(d.Part) + "," + JsonSerializer.Serialize(d.Name) + "]")))
                .Append("],\"at\":").Append(JsonSerializer.Serialize(adopt.At))
                .Append('}');
        }
        return text.Append('}').ToString();
    }

    /// <summary>Compute the content ID of an SVG source.</summary>
    public static string SvgContentId(string source) => HolidayPendantParameterResolver.SvgContentId(source);

    /// <summary>Whether a string is a valid SVG content ID.</summary>
    public static bool IsSvgContentId(string id) => HolidayPendantParameterResolver.IsSvgContentId(id);

    /// <summary>Map lossy import diagnostics to loss facts, skipping open-path diagnostics for elements already reported as unpainted.</summary>
    public static IReadOnlyList<PatternCoasterSvgLoss> SvgLoss(HolidayPendantSvgResult parsed)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        // Collects the elements that have a noPaint diagnostic, so an open-path report for the
        // same element can be suppressed below.
        var noPaint = parsed.Diagnostics
            .Where(d => d.Code == "noPaint")
            .Select(d => d.Element)
            .ToHashSet(StringComparer.Ordinal);
        // Keeps only codes present in LossyCodes. If element "p1" has both noPaint and openPath,
        // its openPath entry is dropped. A null element becomes an empty string, and the reason
        // text comes from the phrase mapped to the code.
        return [.. parsed.Diagnostics
            .Where(d => LossyCodes.ContainsKey(d.Code) && (d.Code != "openPath" || !noPaint.Contains(d.Element)))
            .Select(d => new PatternCoasterSvgLoss(d.Code, d.Element ?? "", Phrase(LossyCodes[d.Code]), d.Message))];
    }

    /// <summary>Hash the rule, content ID, counted item IDs and loss facts into an adoption key.</summary>
    public static string SvgAdoptKey(string contentId, HolidayPendantSvgResult parsed, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(parsed);
        // Counted item IDs are serialized in parse order, so reordering the items changes the key.
        var keep = JsonSerializer.Serialize(parsed.Items.Where(i => i.Counted).Select(i => i.Id).ToArray());
        var loss = JsonSerializer.Serialize(SvgLoss(parsed).Select(x => new[] { x.Code, x.Element }).ToArray());
        // The prefix, rule number, content ID and both JSON arrays are joined with '|'. A
        // different rule therefore yields a different key, and the result is 64 lowercase hex
        // characters.
        var text = "F27adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + keep + "|" + loss;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Create an adoption record from the counted items, loss facts, rule-1 key and UTC timestamp.</summary>
    public static PatternCoasterSvgAdoption SvgAdoption(string contentId, HolidayPendantSvgResult parsed, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        // The key uses the default rule 1, which matches the constant stored below and the rule
        // that SvgAdoptState requires.
        var key = SvgAdoptKey(contentId, parsed);
        const int rule = 1;
        IReadOnlyList<string> keep = [.. parsed.Items.Where(i => i.Counted).Select(i => i.Id)];
        IReadOnlyList<(string, string)> drop = [.. SvgLoss(parsed).Select(x => (x.Code, x.Element))];
        // The timestamp is converted to UTC and written to whole seconds in a fixed,
        // culture-independent format.
        return new PatternCoasterSvgAdoption(key, rule, keep, drop, at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    /// <summary>Compare a resource's saved adoption with the key of the current parse result.</summary>
    public static PatternCoasterSvgAdoptState SvgAdoptState(PatternCoasterSvgResource? resource, HolidayPendantSvgResult? parsed)
    {
        // If either input is missing, an all-false state with no key and no losses is returned.
        if (resource is null || parsed is null) return new PatternCoasterSvgAdoptState(false, false, false, false, null, []);
        var loss = SvgLoss(parsed);
        // A lossless parse needs no adoption, so no key is computed. The third flag still reports
        // whether an adoption is saved, and the fourth stays false.
        if (loss.Count == 0)
        {
            return new PatternCoasterSvgAdoptState(false, false, resource.Adopt is not null, false, null, loss);
        }
        var key = SvgAdoptKey(resource.Id, parsed);
        // A saved adoption matches only when its key equals the freshly computed one and its rule
        // is 1. A saved adoption that does not match sets the fourth flag.
        var match = resource.Adopt is { } a && a.Key == key && a.Rule == 1;
        return new PatternCoasterSvgAdoptState(true, match, resource.Adopt is not null,
            resource.Adopt is not null && !match, key, loss);
    }

    /// <summary>Describe the counted fills and the lossy elements of an imported SVG for display.</summary>
    public static PatternCoasterSvgDescription SvgDescribe(HolidayPendantSvgResult parsed)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        var items = parsed.Items;
        // Pairs each counted item's ID with a fill phrase built from its tag's display name.
        var built = items
            .Where(i => i.Counted)
            .Select(i => (i.Id, Phrase("svg.fill", TagName(i.Tag))))
            .ToList();
        var lossyMessages = new List<(string Element, List<string> Messages)>();
        foreach (var loss in SvgLoss(parsed))
        {
            // Finds the first parsed item whose ID equals the loss element. For file-level losses
            // the element is empty, so usually no item is found and the generic reason is kept.
            var item = items.FirstOrDefault(q => q.Id == loss.Element);
            var why = loss.Why;
            // Uncounted stroked items reported as openPath or strokeOnly get a more specific
            // reason, based on the shape of their open subpaths.
            if (item is not null && (loss.Code == "openPath" || loss.Code == "strokeOnly") &&
                item.Stroke && !item.Counted)
            {
                var open = item.Open;
                // Checks for one open subpath of at least two points that all lie on the line
                // through its first and last point, using a cross product below Eps. For
                // (0,0),(1,1),(2,2), the middle point gives 1·2 − 1·2 = 0, so the test passes.
                var halfLine = open.Count == 1 && open[0].Count >= 2 &&
                    open[0].All(q => Math.Abs((q.X - open[0][0].X) *
                        (open[0][^1].Y - open[0][0].Y) - (q.Y - open[0][0].Y) *
                        (open[0][^1].X - open[0][0].X)) < Eps);
                var dx = halfLine ? open[0][^1].X - open[0][0].X : 0.0;
                var dy = halfLine ? open[0][^1].Y - open[0][0].Y : 0.0;
                // A line with both dx and dy above Eps counts as slanted. With dx=2 and dy=0 it
                // counts as a straight line. Non-collinear paths use the open-stroke reason if any
                // open subpath exists, otherwise a stroke reason naming the tag.
                why = halfLine
                    ? Phrase(Math.Abs(dx) > Eps && Math.Abs(dy) > Eps
                        ? "svg.strokeSlant" : "svg.strokeLine")
                    : open.Count > 0 ? Phrase("svg.strokeOpen") : Phrase("svg.stroke", TagName(item.Tag));
            }
            else if (item is not null && loss.Code == "strokeIgnored")
            {
                why = Phrase("svg.strokeOf", TagName(item.Tag));
            }
            // Losses with no element name are grouped under a file-level label.
            var element = loss.Element.Length > 0 ? loss.Element : Phrase("svg.fileEl");
            // A missing slot shows up as a default tuple with null Messages. The new slot shares
            // its list with the entry added to lossyMessages, so adding to slot.Messages updates
            // the stored entry.
            var slot = lossyMessages.FirstOrDefault(d => d.Element == element);
            if (slot.Messages is null) { slot = (element, []); lossyMessages.Add(slot); }
            // The same reason is recorded only once per element.
            if (!slot.Messages.Contains(why)) slot.Messages.Add(why);
        }
        var drawn = lossyMessages.Select(d => (d.Element, string.Join("、", d.Messages))).ToList();
        // The summary line lists the distinct fill phrases and the distinct loss reasons across
        // all elements, joined with the Chinese enumeration comma.
        var adopt = Phrase("svg.adoptLine", string.Join("、", built.Select(k => k.Item2).Distinct()),
            string.Join("、", lossyMessages.SelectMany(d => d.Messages).Distinct()));
        return new PatternCoasterSvgDescription(built, drawn, adopt);
    }

    /// <summary>Local display name of an SVG tag.</summary>
    public static string TagName(string tag) => tag switch
    {
        "rect" => "矩形", "circle" => "圆", "ellipse" => "椭圆", "path" => "路径",
        "polygon" => "多边形", "polyline" => "折线", "line" => "直线", _ => tag
    };
    /// <summary>Local display name of a shape, section, mode or position value.</summary>
    public static string DimensionValueName(string key, string value) => key switch
    {
        "sh" => PatternCoasterTemplateDefinition.ShapeName(value),
        "sec" => PatternCoasterTemplateDefinition.SectionName(value),
        "pt.mode" => PatternCoasterTemplateDefinition.ModeName(value),
        _ => PatternCoasterTemplateDefinition.PositionName(value)
    };

    /// <summary>Build the title, confirmation, facts and resulting values for switching a dimension.</summary>
    public static (string Title, string Confirm, List<string> Facts, Dictionary<string, TemplateParameterValue> Values) DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only keys listed in DimensionKeys are accepted; any other key throws before any values
        // are computed.
        if (!DimensionKeys.Contains(key)) throw new ArgumentException("不是维度切换键。", nameof(key));
        // The switch is applied as a one-entry change through Apply, and that result is what the
        // caller receives as the new values.
        var result = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = new TemplateEnumValue(to)
        });
        var facts = new List<string>();
        // Formats a parameter's current numeric value through N and R for use inside the fact
        // text.
        string V(string k) => R(N(values, k), 3);
        string title;
        // Titles and facts read the values from before the switch, so they describe the move from
        // the current state to the target.
        switch (key)
        {
        // The guarded rrect case must come before the plain "sh" case. Any other target shape
        // falls through to the next case, which describes it with the diameter only.
        case "sh" when to == "rrect":
            title = Phrase("dim.sh.title", PatternCoasterTemplateDefinition.ShapeName(Shape(values)), PatternCoasterTemplateDefinition.ShapeName(to));
            facts.Add(Phrase("dim.sh.toRrect", V("b.D"), V("b.W"), V("b.L"), V("b.Ro"), Phrase(B(values, "b.lock") ? "dim.lockOn" : "dim.lockOff")));
            facts.Add(Phrase("dim.sh.keep"));
            facts.Add(Phrase("dim.sh.pattern")); break;
        case "sh":
            title = Phrase("dim.sh.title", PatternCoasterTemplateDefinition.ShapeName(Shape(values)), PatternCoasterTemplateDefinition.ShapeName(to));
            facts.Add(Phrase("dim.sh.toCircle", V("b.D")));
            facts.Add(Phrase("dim.sh.keep"));
            facts.Add(Phrase("dim.sh.pattern")); break;
        case "sec":
            title = Phrase("dim.sec.title", PatternCoasterTemplateDefinition.SectionName(Section(values)), PatternCoasterTemplateDefinition.SectionName(to));
            facts.Add(Phrase(to == "groove" ? "dim.sec.toGroove" : "dim.sec.toFlat", V("b.H")));
            facts.Add(Phrase(to == "groove" ? "dim.sec.targetGroove" : "dim.sec.targetFlat"));
            // The extra hosting fact appears only when a pattern mode is active and the pattern
            // sits on the border.
            if (Mode(values) != "none" && Position(values) == "border")
                facts.Add(Phrase(to == "groove" ? "dim.sec.hostGroove" : "dim.sec.hostFlat"));
            break;
        case "pt.mode":
            title = Phrase("dim.mode.title", PatternCoasterTemplateDefinition.ModeName(Mode(values)), PatternCoasterTemplateDefinition.ModeName(to));
            // The previous mode decides whether the fact mentions converting from the other depth
            // parameter, pt.h or pt.e.
            var old = Mode(values); var pat = PatternCoasterTemplateDefinition.PatternName(PatternSource(values));
            if (to == "none") facts.Add(Phrase("dim.mode.none"));
            else if (to == "engrave") facts.Add(old == "emboss" ? Phrase("dim.mode.engraveFromEmboss", V("pt.e"), V("pt.h"), pat) : Phrase("dim.mode.engrave", V("pt.e"), pat));
            else facts.Add(old == "engrave" ? Phrase("dim.mode.embossFromEngrave", V("pt.h"), V("pt.e"), pat) : Phrase("dim.mode.emboss", V("pt.h"), pat));
            break;
        // Every remaining accepted key is treated as the position. The border text gets a Groove
        // or Flat suffix from the current section.
        default:
            title = Phrase("dim.pos.title", PatternCoasterTemplateDefinition.PositionName(Position(values)), PatternCoasterTemplateDefinition.PositionName(to));
            facts.Add(Phrase(to == "border" ? "dim.pos.toBorder" + (Section(values) == "groove" ? "Groove" : "Flat") : "dim.pos.toInner"));
            facts.Add(Phrase("dim.pos.keep"));
            break;
        }
        // The confirmation names the target value through DimensionValueName for the same key.
        return (title, Phrase("dim.confirm", DimensionValueName(key, to)), facts, result);
    }

    /// <summary>Lines describing a use switch being turned on or off.</summary>
    public static List<string> UseSwitchLines(string key, bool on) => [Phrase("use." + key + (on ? ".on" : ".off"))];
}
