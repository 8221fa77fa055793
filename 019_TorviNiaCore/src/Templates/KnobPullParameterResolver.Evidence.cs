/*
 * Builds, stores and checks an evidence record of the condition values behind a knob-pull
 * template's result. EvidenceToken turns each condition into a comparable string, and
 * EvidenceCurrent collects those strings, plus a geometry signature, in the order of
 * KnobPullTemplateDefinition.EvidenceConditions. EvidenceLink freezes that list into ev.*
 * parameters as JSON and a SHA-256 hash. EvidenceState later parses the snapshot back, checks its
 * format and hash, and compares it with freshly computed tokens. EvidenceWhy, EvidenceLabel and
 * EvidenceShow turn the result into phrases, and EvidenceRelink, EvidenceUnlink and
 * EvidenceForCopy replace or clear the stored ev.* values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    public static string EvidenceToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A condition that does not apply yields the not-applied sentinel before raw overrides are
        // looked at, so a raw entry cannot make an inapplicable condition count.
        if (!EvidenceApplies(values, key))
        {
            return EvidenceNotApplied;
        }

        // A raw override wins over the parsed value and is tagged with the raw prefix, so it never
        // equals a token built from a parsed value.
        if (raw is not null && raw.TryGetValue(key, out var unknown))
        {
            return EvidenceRawPrefix + unknown;
        }
        // Free-text conditions become prefix, digest, colon and a preview of at most 24
        // characters. For example, 30 characters of text keep the first 24 followed by "…". The
        // digest still tells apart texts that share that preview.
        if (key is "ev.mnt" or "ev.sub" or "ev.load" or "ev.cyc")
        {
            var text = T(values, key);
            return text.Length == 0
                ? EvidenceUnknown
                : EvidenceTextPrefix + Digest(text) + ":" + (text.Length > 24 ? text[..24] + "…" : text);
        }
        // Numbers inside the field range, with Eps tolerance at both ends, are quantized. Integer
        // fields must also be within Eps of a whole number, so 2.5 on an integer key falls through
        // to the raw form. The "R" format keeps the exact value, so raw tokens still compare
        // exactly.
        if (KnobPullTemplateDefinition.NumberKeys.Contains(key, StringComparer.Ordinal))
        {
            if (!Known(values, key))
            {
                return EvidenceUnknown;
            }

            var value = N(values, key);
            var range = KnobPullTemplateDefinition.FieldRange(key);
            return double.IsFinite(value) && value >= range.Item1 - Eps && value <= range.Item2 + Eps &&
                   !(KnobPullTemplateDefinition.IsInteger(key) && Math.Abs(value - Math.Round(value)) > Eps)
                ? Quantize(value)
                : EvidenceRawPrefix + value.ToString("R", CultureInfo.InvariantCulture);
        }
        return values[key] switch
        {
            TemplateBooleanValue value => value.Value ? "true" : "false",
            TemplateEnumValue value => value.Value,
            TemplateTextValue value => value.Value.Length == 0 ? EvidenceUnknown : value.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>
    /// Returns one pair per evidence condition, in definition order. Because EvidenceHash depends
    /// on that order, a change in the order makes existing signatures mismatch. The "geo" entry
    /// comes from the model's geometry signature instead of a parameter, and an empty signature
    /// becomes the unknown sentinel.
    /// </summary>
    public static IReadOnlyList<(string key, string value)> EvidenceCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel model,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        var result = new List<(string, string)>();
        result.AddRange(KnobPullTemplateDefinition.EvidenceConditions.Select(c =>
        {
            var value = c.Item1 == "geo"
                ? GeometrySignature(model) is { Length: > 0 } signature ? signature : EvidenceUnknown
                : EvidenceToken(values, c.Item1, raw);
            return (c.Item1, value);
        }));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Each pair becomes "key=value", and the pairs are joined with the U+001F unit separator after
    /// a fixed tag and two format numbers. The SHA-256 digest is returned as 64 lowercase hex
    /// characters. The same pairs in another order give a different hash.
    /// </summary>
    public static string EvidenceHash(IReadOnlyList<(string key, string value)> cond)
    {
        var bytes = Encoding.UTF8.GetBytes(
            "F18ev" + 1.ToString(CultureInfo.InvariantCulture) + "|" + 1.ToString(CultureInfo.InvariantCulture) +
            "|" + string.Join("\u001F", cond.Select(c => c.key + "=" + c.value)));
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    private static string SnapshotJson(IReadOnlyList<(string key, string value)> cond)
    {
        using var output = new MemoryStream();
        // The writer sits in its own block so that disposing it flushes into the stream before
        // ToArray reads the bytes.
        using (var json = new Utf8JsonWriter(output))
        {
            json.WriteStartArray();
            // Output shape is an array of two-string arrays, for example
            // [["geo","ab12"],["style","2"]].
            foreach (var item in cond)
            {
                json.WriteStartArray();
                json.WriteStringValue(item.key);
                json.WriteStringValue(item.value);
                json.WriteEndArray();
            }
            json.WriteEndArray();
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Reverses SnapshotJson on the stored ev.cond text. Any defect, such as an empty text, a
    /// non-array root, an entry that is not exactly two strings, or unparsable JSON, returns null
    /// for the whole snapshot rather than a partial list. Duplicate keys are kept as they appear.
    /// </summary>
    public static IReadOnlyList<(string key, string value)>? EvidenceSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var text = T(values, "ev.cond");
        if (text.Length == 0)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var result = new List<(string, string)>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 2 ||
                    item[0].ValueKind != JsonValueKind.String || item[1].ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                result.Add((item[0].GetString()!, item[1].GetString()!));
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static KnobPullEvidence EvidenceState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        KnobPullModel model,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        var link = T(values, "ev.lk");
        // Only a state of "rec" is checked. Any other state reports unverified with no details,
        // even if other ev.* values remain.
        if (E(values, "ev.st") != "rec")
        {
            return new KnobPullEvidence(
                "unverified",
                [],
                [],
                "",
                link
            );
        }

        var current = EvidenceCurrent(values, model, raw);
        var snapshot = EvidenceSnapshot(values);
        var broken = "";
        var changes = new List<KnobPullEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // A format mismatch is recorded first, and it then suppresses the unreadable and
        // hash-mismatch messages.
        if (T(values, "ev.fmt") != 1.ToString(CultureInfo.InvariantCulture))
        {
            broken = Phrase("ev.badFormat");
        }
        // Without a readable snapshot, every condition that currently applies is reported as
        // missing.
        if (snapshot is null)
        {
            if (broken.Length == 0)
            {
                broken = Phrase("ev.unreadable");
            }
            foreach (var c in KnobPullTemplateDefinition.EvidenceConditions)
            {
                if (current.First(x => x.key == c.Item1).value != EvidenceNotApplied)
                {
                    missing.Add(c);
                }
            }
        }
        else
        {
            // The hash is recomputed from the parsed pairs, not from the JSON text, so only the
            // pair contents and their order matter.
            if (broken.Length == 0 && EvidenceHash(snapshot) != T(values, "ev.sig"))
            {
                broken = Phrase("ev.hashMismatch");
            }
            // For a duplicated key the first stored value is used. Snapshot keys that are not
            // evidence conditions are ignored by the loop below.
            var snap = snapshot
                .GroupBy(p => p.key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().value, StringComparer.Ordinal);
            foreach (var c in KnobPullTemplateDefinition.EvidenceConditions)
            {
                var value = current.First(x => x.key == c.Item1).value;
                if (!snap.TryGetValue(c.Item1, out var old))
                {
                    if (value != EvidenceNotApplied)
                    {
                        missing.Add(c);
                    }
                }
                else if (old != value)
                {
                    changes.Add(new KnobPullEvidenceChange(c.Item1, c.Item2, c.Item3, old, value));
                }
            }
        }
        // Precedence: any changed value gives "stale" even when the record is also broken or has
        // missing entries. Otherwise, broken or missing gives "incomplete", and only a clean match
        // gives "record".
        if (changes.Count > 0)
        {
            return new KnobPullEvidence("stale", changes, missing, broken, link);
        }
        return broken.Length > 0 || missing.Count > 0
            ? new KnobPullEvidence("incomplete", changes, missing, broken, link)
            : new KnobPullEvidence("record", [], [], "", link);
    }

    /// <summary>
    /// Sentinels are tested before prefixes and prefixes before key-specific formatting, so a raw
    /// or text token is shown as such whatever its key.
    /// </summary>
    public static string EvidenceShow(string key, string? token)
    {
        if (token is null)
        {
            return Phrase("ev.notSaved");
        }
        if (token == EvidenceNotApplied)
        {
            return Phrase("ev.na");
        }
        if (token == EvidenceUnknown)
        {
            return Phrase(key == "geo" ? "ev.noGeo" : "ev.unk");
        }
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }
        if (token.StartsWith(EvidenceTextPrefix, StringComparison.Ordinal))
        {
            // The search starts after the prefix, and the first colon there ends the digest, so a
            // preview that itself contains colons is kept whole.
            var colon = token.IndexOf(':', EvidenceTextPrefix.Length);
            return Phrase("ev.text", colon < 0 ? "" : token[(colon + 1)..]);
        }
        if (key == "geo")
        {
            // Geometry signatures are shown as at most their first 8 characters.
            return token.Length <= 8 ? token : token[..8];
        }
        if (token == "true")
        {
            return Phrase("ev.yes");
        }
        if (token == "false")
        {
            return Phrase("ev.no");
        }
        if (key is "h.src" or "b.src")
        {
            return Phrase(SourceKey(token));
        }
        if (key == "style")
        {
            return token + " " + KnobPullTemplateDefinition.StyleName(token);
        }
        if (key == "k.dir")
        {
            return Phrase("entry." + token);
        }
        if (key == "ev.dir")
        {
            return Phrase("evdir." + token);
        }
        if (key == "ev.mat")
        {
            return token == "other" ? Phrase("evmat.other") : token;
        }
        return token;
    }

    /// <summary>
    /// Changes are grouped by their group label and joined with "、". Then the missing names and the
    /// broken message follow, all joined with "；". An evidence with none of these gives an empty
    /// string.
    /// </summary>
    public static string EvidenceWhy(KnobPullEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            parts.Add(Phrase("ev.group", group.Key, string.Join("、", group.Select(c => Phrase("ev.change", c.Name,
                EvidenceShow(c.Key, c.From), EvidenceShow(c.Key, c.To))))));
        }
        if (evidence.Missing.Count > 0)
        {
            parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Item2))));
        }
        if (evidence.Broken.Length > 0)
        {
            parts.Add(evidence.Broken);
        }
        return string.Join("；", parts);
    }

    public static string EvidenceLabel(KnobPullEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var head = Phrase("ev.state." + evidence.State);
        var detail = EvidenceWhy(evidence);
        // The reason is appended only when full is set and EvidenceWhy found something.
        return full && detail.Length > 0 ? Phrase("ev.labelWhy", head, detail) : head;
    }

    public static Dictionary<string, TemplateParameterValue>? EvidenceLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var solved = EvaluateCached(values);
        // No record is made for an invalid result, one without geometry, or while any raw override
        // is present, so stored tokens always come from parsed values.
        if (!solved.IsValid || !solved.HasGeometry || raw is not null && raw.Count > 0)
        {
            return null;
        }
        var cond = EvidenceCurrent(values, solved);
        var sig = cond[0].value;
        // Summary line, for example "fmt=1;geo=<first 16 chars of signature>;n=<condition count>"
        // plus ";info" when info is given, cut to 400 characters.
        var link = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";geo=" + (sig.Length > 16 ? sig[..16] : sig) +
                   ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + (info.Length > 0 ? ";" + info : "");
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["ev.st"] = new TemplateEnumValue("rec"),
            ["ev.fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            ["ev.cond"] = new TemplateTextValue(SnapshotJson(cond)),
            ["ev.sig"] = new TemplateTextValue(EvidenceHash(cond)),
            ["ev.lk"] = new TemplateTextValue(link.Length > 400 ? link[..400] : link),
        };
    }

    /// <summary>
    /// Re-records only a stale or incomplete evidence. It keeps the previous state, link and reason
    /// in ev.prev, capped at 4000 characters, and returns null when no new record can be built.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? EvidenceRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var old = EvaluateCached(values);
        var evidence = EvidenceState(values, old, raw);
        if (evidence.State is "record" or "unverified")
        {
            return null;
        }
        var link = EvidenceLink(values, info, raw);
        if (link is null)
        {
            return null;
        }
        var prev = evidence.State + "|" + T(values, "ev.lk") + "|" + EvidenceWhy(evidence);
        link["ev.prev"] = new TemplateTextValue(prev.Length > 4000 ? prev[..4000] : prev);
        return link;
    }

    /// <summary>
    /// Only ev.st is reset. The other ev.* values stay, but EvidenceState then reports unverified.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> EvidenceUnlink() => new(StringComparer.Ordinal)
    {
        ["ev.st"] = new TemplateEnumValue("none"),
    };

    /// <summary>
    /// Blanks every ev.* value, including ev.prev, so a copy carries no earlier record.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> EvidenceForCopy() => new(StringComparer.Ordinal)
    {
        ["ev.st"] = new TemplateEnumValue("none"),
        ["ev.fmt"] = new TemplateTextValue(""),
        ["ev.cond"] = new TemplateTextValue(""),
        ["ev.sig"] = new TemplateTextValue(""),
        ["ev.lk"] = new TemplateTextValue(""),
        ["ev.prev"] = new TemplateTextValue(""),
    };
    /// <summary>
    /// Rounds up to a step of 1/s, and the Eps shift keeps values already on a step, such as 1.2,
    /// from rising. Up(1.23) gives 1.3 and Dn(1.27) gives 1.2.
    /// </summary>
    private static double Up(double v, double s = 10) => Math.Ceiling(v * s - Eps) / s;
    private static double Dn(double v, double s = 10) => Math.Floor(v * s + Eps) / s;
    /// <summary>
    /// "k.n" is stored as an integer rounded with Math.Round, so 3.6 becomes 4. Every other key
    /// becomes a number value.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Set(params (string key, double value)[] items) =>
        items.ToDictionary(i => i.key, i => i.key == "k.n" ? (TemplateParameterValue)new TemplateIntegerValue((int)Math.Round(i.value)) : new TemplateNumberValue(i.value), StringComparer.Ordinal);
}
