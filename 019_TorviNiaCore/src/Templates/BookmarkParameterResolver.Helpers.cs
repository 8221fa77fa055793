/*
 * Reads the bookmark page reference and builds the record tokens used to compare a record's
 * conditions with the current values. ResolvePage combines the page switch, the source and the
 * field errors into a readiness flag and a reason key. RecordToken maps each condition key to a
 * string, mostly a JSON list of key-value rows drawn from the current values.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class BookmarkParameterResolver
{
    /// <summary>A string property of a JSON object, or null.</summary>
    private static string? ReadString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A signature as shown in a reason: its first eight characters, or a dash when absent.</summary>
    private static string Excerpt(string? signature) => signature is null ? "—" : Short8(signature);

    /// <summary>The page reference: its use and source, its numbers (null when unreadable) and why it is not
    /// known (field errors on page keys, blank typed fields, an unknown source).</summary>
    private static BookmarkPageSpec ResolvePage(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw,
        IReadOnlyList<(string Key, string Why)> fieldErrors)
    {
        var use = RefOn(values);
        var source = Source(values);
        var known = SourceKnown(source);
        // A page key counts as bad only when the field-error list names it; it counts as blank
        // when raw text exists for it and that text is blank.
        var bad = PageKeys.Where(k => fieldErrors.Any(e => e.Key == k)).ToList();
        var blank = PageKeys.Where(k => raw.TryGetValue(k, out var text) && IsBlank(text)).ToList();
        double? Num(string key)
        {
            var v = Value(values, key, raw);
            return double.IsFinite(v) ? v : null;
        }
        // Reasons take precedence in this order: an unused page gives none, then an unknown source
        // (unrec or unk), then bad fields, then blank fields. Example: an unknown source together
        // with a blank pg.D reports only the source reason.
        var reason = !use ? ""
            : !known ? (source == "unrec" ? "pg.why.unrec" : "pg.why.unk")
            : bad.Count > 0 ? "pg.why.bad"
            : blank.Count > 0 ? "pg.why.blank"
            : "";
        // Only the blank reason lists field labels, joined with the ideographic comma; an empty
        // reason gives null text.
        var text = reason switch
        {
            "" => null,
            "pg.why.blank" => Phrase(reason, string.Join("、", blank.Select(BookmarkTemplateDefinition.FieldLabel))),
            _ => Phrase(reason),
        };
        // The reference is ready only with use on, a known source and no bad or blank keys. Any
        // number that is not finite comes out as null.
        return new BookmarkPageSpec(
            use, RefShown(values), source, known, use && known && bad.Count == 0 && blank.Count == 0,
            Num("pg.Gz"), Num("pg.pu"), Num("pg.pl"), Num("pg.x0"), Num("pg.x1"), Num("pg.y0"),
            Num("pg.E"), Num("pg.zb"), Num("pg.dx"), Num("pg.D"),
            Num("pg.eG"), Num("pg.ez"), Num("pg.ed"), Num("pg.ex"),
            bad, blank, reason, text!);
    }

    /// <summary>The current token of one record condition key: a digest row list per condition group, the
    /// official or recorded body signature for <c>geo.body</c>, and the plain value for other keys; keys that do
    /// not apply give <see cref="EvidenceNotApplied" />.</summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key, BookmarkRecordFacts facts,
        string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Keys that do not apply to this kind return before any value is read.
        if (!RecordApplies(values, key, kind))
        {
            return EvidenceNotApplied;
        }

        // geo.body prefers a non-empty official signature, then the recorded one, else unknown.
        // Body rows exclude head and slot keys, which have their own tokens. Content rows read k.d
        // or k.h by Neg, and add art transform keys and name rows only when those features are on.
        // Check rows keep only q.m and k.rmin unless IsS03 holds.
        return key switch
        {
            "geo.body" => official is { Length: > 0 } ? official
                : facts.BodySignature is { Length: > 0 } signature ? signature : EvidenceUnknown,
            "x.body" => Json(new List<string[]> { Row("style", Style(values)), Row("end", End(values)), Row("hole", HoleOn(values) ? "1" : "0") }
                .Concat(BodyKeys(values).Where(k => !HeadConditionKeys.Contains(k) && !SlotKeys.Contains(k)).Select(k => Sub(values, k, raw)))),
            "x.head" => Json(new List<string[]> { Row("sh", Head(values)) }
                .Concat(BodyKeys(values).Where(k => HeadConditionKeys.Contains(k)).Select(k => Sub(values, k, raw)))),
            "x.slot" => Json(SlotConditionKeys.Select(k => Sub(values, k, raw))),
            "x.content" => Json(new List<string[]>
                {
                    Row("items", ArtToken(values)),
                    Row("pol", Polarity(values)),
                    Sub(values, Neg(values) ? "k.d" : "k.h", raw),
                }
                .Concat(ArtOn(values) ? ArtTransformKeys.Select(k => Sub(values, k, raw)) : Enumerable.Empty<string[]>())
                .Concat(NameOn(values)
                    ? new[]
                    {
                        Row("text", NameText(values)), Row("font", NameFont(values)), Row("am", HeightMode(values)),
                        Row("dir", Direction(values)), Row("lay", Layout(values)),
                    }.Concat(new[] { "t1.h", "t1.hmin", "t1.hcap", "t1.sp", "t1.dx", "t1.dy" }.Select(k => Sub(values, k, raw)))
                    : Enumerable.Empty<string[]>())),
            "x.chk" => Json(CheckConditionKeys.Where(k => k is "q.m" or "k.rmin" || IsS03(values)).Select(k => Sub(values, k, raw))),
            "x.pg" => Json(PageKeys.Select(k => Sub(values, k, raw))),
            "x.mv" => Json(MvKeys(values).Select(k => Sub(values, k, raw))),
            "x.out" => Json([Row("pose", Pose(values)), Sub(values, "out.rot", raw)]),
            "x.fx" => EvidenceNotApplied,
            "pr.mat" => PrintMaterial(values),
            _ when BookmarkTemplateDefinition.IsNumber(key) => NumberToken(values, key, raw),
            _ => values.GetValueOrDefault(key) switch
            {
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => t.Value.Trim().Length == 0 ? EvidenceUnknown : t.Value,
                _ => EvidenceUnknown,
            },
        };
    }
}
