using System.Globalization;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// The globally-explicit sizing fields a sculptor dictates for the BRep intake: the
/// total envelope <c>{X}×{Y}×{Z}mm</c>, the total height <c>总高{H}mm</c> (= Z), the
/// whole-piece hole count, the hole spacing <c>孔距{S}mm</c>, and whether the holes are
/// demanded to be even.
/// <para>Local geometry is deliberately NOT among them: a dimension that names a
/// groove/slot/pocket such as <c>中间凹进去5mm的槽</c> is never read as the envelope.</para>
/// </summary>
/// <param name="Envelope">Final total envelope in mm, when requested.</param>
/// <param name="TotalHeight">Final total External Z in mm, when requested.</param>
/// <param name="HoleCount">Final whole-piece hole count, when requested.</param>
/// <param name="HoleSpacing">Final hole spacing in mm, when requested.</param>
/// <param name="EnvelopeAmbiguous">True when more than one envelope request exists.</param>
/// <param name="SpacingUniform">True when the request explicitly demands the holes be even.</param>
/// <param name="Sources">
/// Per requirement key (<c>envelope</c> / <c>totalHeight</c> / <c>holeCount</c> /
/// <c>holeSpacing</c>), the request sentence in which the accepted spelling was found
/// and whether that sentence is a definite harness prompt rather than LLM critique
/// prose.
/// </param>
public sealed partial record DesktopCadBrepHardRequirements(
    double[]? Envelope,
    double? TotalHeight,
    int? HoleCount,
    double? HoleSpacing,
    bool EnvelopeAmbiguous = false,
    bool SpacingUniform = false,
    IReadOnlyDictionary<string, DesktopCadBrepRequirementSource>? Sources = null)
{
    /// <summary>True when no sizing requirement and no envelope ambiguity was found.</summary>
    public bool IsEmpty
        => Envelope is null && TotalHeight is null && HoleCount is null && HoleSpacing is null && !EnvelopeAmbiguous;

    /// <summary>Where the given requirement was written; an empty, non-definite source when it was not.</summary>
    public DesktopCadBrepRequirementSource SourceOf(string requirement)
        => Sources?.GetValueOrDefault(requirement) ?? new DesktopCadBrepRequirementSource("", false);

    /// <summary>Parses untagged requests, treating none of them as a definite prompt.</summary>
    public static DesktopCadBrepHardRequirements Parse(IEnumerable<string> requests)
        => Parse(requests.Select(text => (text, false)));

    /// <summary>
    /// Parses hard-sizing wording from requests, each flagged as a definite harness prompt
    /// or not. Every accepted value records the sentence it came from and that flag
    /// (<see cref="SourceOf"/>); a later request overrides an earlier one.
    /// </summary>
    public static DesktopCadBrepHardRequirements Parse(IEnumerable<(string Text, bool Definite)> requests)
    {
        double[]? envelope = null;
        double? height = null;
        double? spacing = null;
        int? holes = null;
        var ambiguous = false;
        var uniform = false;
        var sources = new Dictionary<string, DesktopCadBrepRequirementSource>(StringComparer.Ordinal);

        foreach (var entry in requests)
        {
            var request = entry.Text;
            var definite = entry.Definite;
            // Blank requests are skipped entirely and neither add nor clear any value.
            if (string.IsNullOrWhiteSpace(request))
            {
                continue;
            }

            foreach (var sentence in SentenceSplit().Split(request))
            {
                // A local feature width (槽宽12mm, 凹进5mm) is never an envelope
                // component: a reading is LOCAL only when a feature noun follows it
                // or a feature verb precedes it in its clause.
                var dims = EnvelopePattern().Matches(sentence).Where(m => !IsLocalFeature(sentence, m)).ToArray();
                // More than one envelope reading in a single sentence means no single value can be
                // trusted. The envelope and its source are dropped, whatever earlier sentences
                // set.
                if (dims.Length > 1)
                {
                    // Conflicting envelopes: there is no single truthful value, so the
                    // envelope is dropped and flagged as ambiguous.
                    envelope = null;
                    // The flag stays set until a later sentence yields exactly one envelope
                    // reading.
                    ambiguous = true;
                    sources.Remove("envelope");
                }
                else if (dims.Length == 1)
                {
                    var match = dims[0];
                    // Values are parsed with the invariant culture, so "12.5" always uses a dot
                    // decimal separator.
                    envelope = [Number(match.Groups[1].Value), Number(match.Groups[2].Value), Number(match.Groups[3].Value)];
                    // A later sentence with exactly one non-local reading clears an earlier
                    // ambiguity. Across sentences and requests, the last single reading wins.
                    ambiguous = false;
                    sources["envelope"] = new DesktopCadBrepRequirementSource(sentence.Trim(), definite);
                }
            }

            // Every match overwrites the previous one, so the last height spelling across all
            // requests wins. The same holds for spacing below.
            foreach (Match match in HeightPattern().Matches(request))
            {
                height = Number(match.Groups[1].Value);
                sources["totalHeight"] = new DesktopCadBrepRequirementSource(SentenceAt(request, match.Index), definite);
            }

            foreach (Match match in SpacingPattern().Matches(request))
            {
                spacing = Number(match.Groups[1].Value);
                sources["holeSpacing"] = new DesktopCadBrepRequirementSource(SentenceAt(request, match.Index), definite);
            }

            // When a request has no hole count, the count from an earlier request stays in force.
            var total = HoleTotal(request);
            if (total is (var count, var at))
            {
                holes = count;
                sources["holeCount"] = new DesktopCadBrepRequirementSource(SentenceAt(request, at), definite);
            }

            // Once any request demands even holes, the flag stays true. No later wording clears
            // it.
            if (UniformPattern().IsMatch(request))
            {
                uniform = true;
            }
        }

        return new DesktopCadBrepHardRequirements(envelope, height, holes, spacing, ambiguous, uniform, sources);
    }

    /// <summary>Grand total: Chinese quantifier + <c>孔</c>, skipping counts qualified by a distributive or additive word (e.g. <c>每</c>, <c>另</c>).</summary>
    private static (int Value, int At)? HoleTotal(string text)
    {
        var totals = new List<(int, int)>();
        var others = new List<(int, int)>();
        foreach (Match match in HoleCountPattern().Matches(text))
        {
            var count = Count(match.Groups[1].Value);
            if (count is not { } value)
            {
                continue;
            }

            // Only the four characters before the quantifier are inspected. In "另外一个孔" that window
            // is "另外", which is enough for the adjacent-adverb rules in LocalQualifier and
            // TotalMarker.
            var context = text[Math.Max(0, match.Index - 4)..match.Index];
            if (LocalQualifier().IsMatch(context))
            {
                continue;
            }

            (TotalMarker().IsMatch(context) ? totals : others).Add((value, match.Index));
        }

        // One hole on each of N loaded items (`装8支…每支…一个孔`) promises N holes in
        // all: it counts as a grand total. The last grand total wins; without one, the
        // plain counts must all agree.
        foreach (Match match in PerItemHolePattern().Matches(text))
        {
            var value = Count(match.Groups[1].Value);
            if (value is not { } perItem)
            {
                continue;
            }

            totals.Add((perItem, match.Index));
        }

        if (totals.Count > 0)
        {
            // Per-item totals are appended after all explicit 共/合计 totals. So any per-item match
            // beats an explicit total in the same request, even one written later in the text.
            return totals[^1];
        }

        // Plain counts must agree. "两个孔…2个孔" gives 2, but "2个孔…3个孔" gives no count. With no plain
        // counts, Distinct().Count() is 0, so the result is also null.
        return others.Select(pair => pair.Item1).Distinct().Count() == 1
            ? others[^1]
            : null;
    }

    /// <summary>The complete trimmed sentence around an index, cut to 160 characters.</summary>
    private static string SentenceAt(string text, int index)
    {
        // The search starts at index - 1, so a delimiter at the index itself does not end the
        // sentence early. With no delimiter before it, LastIndexOfAny returns -1 and start becomes
        // 0.
        var start = text.LastIndexOfAny(['。', '；', ';', '！', '!', '？', '?', '\n'], Math.Max(0, index - 1)) + 1;
        var stop = text.IndexOfAny(['。', '；', ';', '！', '!', '？', '?', '\n'], index);
        var sentence = text[start..(stop < 0 ? text.Length : stop)].Trim();
        // A cut sentence keeps 160 characters plus the ellipsis, so a quote is at most 161
        // characters long.
        return sentence.Length <= 160 ? sentence : sentence[..160] + "…";
    }

    /// <summary>True when a dimension reading names a LOCAL feature, not the envelope.</summary>
    private static bool IsLocalFeature(string sentence, Match match)
    {
        var after = sentence[(match.Index + match.Length)..];
        // Only the eight characters after the reading are checked for a feature noun. This is
        // enough for "mm的凹槽" but misses nouns further away.
        after = after[..Math.Min(after.Length, 8)];
        var before = sentence[..match.Index];
        // The clause is everything after the last comma or enumeration mark. When there is none,
        // the -1 + 1 start takes the whole prefix.
        var clause = before[(before.LastIndexOfAny(['，', ',', '、']) + 1)..];
        return LocalFeatureNoun().IsMatch(after) || LocalFeatureVerb().IsMatch(clause);
    }

    private static double Number(string text)
        => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>An Arabic run from 1 to 256, or a small Chinese numeral other than zero.</summary>
    private static int? Count(string text)
    {
        // NumberStyles.None rejects signs and whitespace. Digits outside 1–256 (e.g. "0" or "300")
        // return null and are not retried as Chinese numerals.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return value is >= 1 and <= 256 ? value : null;
        }

        // 两 counts the same as 二, so "两个孔" reads as 2.
        text = text.Replace('两', '二');
        const string head = "零一二三四五六七八九";
        if (text.Length == 1)
        {
            var index = head.IndexOf(text[0]);
            if (index > 0)
            {
                return index;
            }
        }

        // Compound numerals up to 99: "十二" → 12, "三十" → 30, "三十五" → 35. Any 零 digit, e.g. "十零",
        // gives null.
        return text switch
        {
            "十" => 10,
            _ when text.Length == 2 && text[0] == '十' => head.IndexOf(text[1]) is var rest and > 0 ? 10 + rest : null,
            _ when text.Length == 2 && text[1] == '十' => head.IndexOf(text[0]) is var tens and > 0 ? tens * 10 : null,
            _ when text.Length == 3 && text[1] == '十' => head.IndexOf(text[0]) is var tens and > 0
                && head.IndexOf(text[2]) is var units and > 0 ? tens * 10 + units : null,
            _ => null,
        };
    }

    [GeneratedRegex(@"([0-9]+(?:\.[0-9]+)?)\s*[×xX*]\s*([0-9]+(?:\.[0-9]+)?)\s*[×xX*]\s*([0-9]+(?:\.[0-9]+)?)\s*(?:mm|毫米)", RegexOptions.CultureInvariant)]
    private static partial Regex EnvelopePattern();

    /// <summary>
    /// The unit is optional here, so "总高120" is accepted as 120 mm. The envelope pattern, by
    /// contrast, requires mm or 毫米.
    /// </summary>
    [GeneratedRegex(@"(?:总高|整体高|整件高)(?:度)?(?:为|是|改为|改成|\s)*([0-9]+(?:\.[0-9]+)?)\s*(?:mm|毫米)?", RegexOptions.CultureInvariant)]
    private static partial Regex HeightPattern();

    [GeneratedRegex(@"孔距(?:为|是|改为|改成|\s)*([0-9]+(?:\.[0-9]+)?)\s*(?:mm|毫米)?", RegexOptions.CultureInvariant)]
    private static partial Regex SpacingPattern();

    // Digits, or up to three Chinese numeral characters, before `个…孔`; a `孔` that
    // starts a compound such as 孔距 or 孔径 is not a hole count.
    [GeneratedRegex(@"([0-9]{1,3}|[一二两三四五六七八九十]{1,3})\s*个[^，。,;；\s]{0,6}孔(?![心距径深位口边壁])", RegexOptions.CultureInvariant)]
    private static partial Regex HoleCountPattern();

    // A LOCAL qualifier is the adverb ADJACENT to the quantifier (`另外一个…孔`),
    // not a word merely somewhere in the preceding clause.
    [GeneratedRegex(@"(?:各|每|另|再|还|其中)[^，。,;；]{0,2}$", RegexOptions.CultureInvariant)]
    private static partial Regex LocalQualifier();

    /// <summary>
    /// Like LocalQualifier, a total word counts only when at most two characters separate it from
    /// the quantifier, e.g. "共8个孔" or "总共有8个孔".
    /// </summary>
    [GeneratedRegex(@"(?:共|一共|总共|合计|总计|全部)[^，。,;；]{0,2}$", RegexOptions.CultureInvariant)]
    private static partial Regex TotalMarker();

    /// <summary>`装{N}支…每支…一个…孔`: one hole on each of N items makes N the grand total.</summary>
    [GeneratedRegex(@"装\s*([0-9]{1,3}|[一二两三四五六七八九十]{1,3})\s*[支根个把][^。;；]{0,12}每[支根个把][^，。,;；]{0,4}一个[^，。,;；]{0,6}孔", RegexOptions.CultureInvariant)]
    private static partial Regex PerItemHolePattern();

    /// <summary>
    /// These delimiters match the ones SentenceAt searches for, so quoted sources line up with the
    /// split sentences.
    /// </summary>
    [GeneratedRegex(@"[。；;！!？?\n]", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceSplit();

    /// <summary>A feature noun directly after a dimension reading names a local feature, not the envelope.</summary>
    [GeneratedRegex(@"^\s*(?:mm|毫米)?\s*的?\s*(?:凹?槽|孔|缺口|凸台|开口|台阶|凹坑|凹位|窗口|方孔|圆孔)", RegexOptions.CultureInvariant)]
    private static partial Regex LocalFeatureNoun();

    [GeneratedRegex(@"(?:切|开|挖|钻|铣|打|凹进|凸出)[^，,、]{0,4}$", RegexOptions.CultureInvariant)]
    private static partial Regex LocalFeatureVerb();

    [GeneratedRegex(@"均匀|等距|均布|等间距|间距相等", RegexOptions.CultureInvariant)]
    private static partial Regex UniformPattern();
}

/// <summary>
/// Where one accepted hard-sizing value was written, and whether that sentence is a
/// definite harness prompt (not LLM critique prose).
/// </summary>
public sealed record DesktopCadBrepRequirementSource(string Quote, bool Definite);
