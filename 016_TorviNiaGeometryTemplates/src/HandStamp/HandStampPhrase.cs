using System.Globalization;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// A sentence <em>asked for</em>: a message key plus the things to interpolate — strings, numbers, interval
/// sets, other phrases. Resolution to words is deferred to <see cref="Render(Func{string, string})"/>, so the
/// same phrase is reusable across languages and the language is chosen exactly once, at the end.
/// </summary>
/// <remarks>
/// This type knows nothing about translations or localization providers. It deliberately exposes only
/// <c>Func&lt;string,string&gt;</c>. The argument at index <c>i</c> fills the placeholder <c>{i}</c>.
/// </remarks>
public sealed class HandStampPhrase
{
    /// <summary>Key for the list separator used when interval lists are interpolated.</summary>
    public const string ListSeparatorKey = "rel.sep.list";

    /// <summary>Key for the separator between a contact's sentence and its relation clauses.</summary>
    public const string ClauseSeparatorKey = "rel.sep.clause";

    /// <summary>Key for the joint separator.</summary>
    public const string JointSeparatorKey = "rel.sep.joint";

    /// <summary>Key for "and".</summary>
    public const string AndSeparatorKey = "rel.sep.and";

    private HandStampPhrase(string? key, IReadOnlyList<object> args, string? separatorKey)
    {
        Key = key;
        Args = args;
        SeparatorKey = separatorKey;
    }

    /// <summary>The empty phrase: no key and no arguments.</summary>
    public static HandStampPhrase Empty { get; } = new(null, [], null);

    /// <summary>The message key, or <c>null</c> for <see cref="Concat"/>/<see cref="Join"/>.</summary>
    public string? Key { get; }

    /// <summary>The interpolation arguments (for a key-less phrase, the joined items).</summary>
    public IReadOnlyList<object> Args { get; }

    /// <summary>For <see cref="Join"/>, the key of the separator placed between items.</summary>
    public string? SeparatorKey { get; }

    /// <summary>Nothing asked for: the empty phrase, equal to <see cref="Empty"/>.</summary>
    public bool IsEmpty => Key is null && Args.Count == 0;

    /// <summary>A phrase: key <paramref name="key"/> with interpolation <paramref name="args"/> (strings, numbers,
    /// interval sets, other phrases).</summary>
    public static HandStampPhrase Of(string key, params object[] args)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return new(key, (args ?? []).ToArray(), null);
    }

    /// <summary>Items glued with no separator — for example <c>Concat(Fg(d), " mm")</c>; <c>null</c> items and
    /// empty phrases are dropped. Compose summary sentences with <see cref="Concat"/>, never by gluing rendered
    /// strings in code.</summary>
    public static HandStampPhrase Concat(params object[] items)
    {
        // Null items and empty phrases are filtered here, so rendering never emits a blank gap and
        // IsEmpty stays false for a Concat that had real items.
        return new(null, (items ?? []).Where(static i => i is not null and not HandStampPhrase { IsEmpty: true }).ToArray(), null);
    }

    /// <summary>Items glued with the word registered under <paramref name="separatorKey"/>.</summary>
    public static HandStampPhrase Join(string separatorKey, IEnumerable<object> items)
    {
        ArgumentException.ThrowIfNullOrEmpty(separatorKey);
        ArgumentNullException.ThrowIfNull(items);
        return new(null, [.. items], separatorKey);
    }

    /// <summary>Renders against <paramref name="lookup"/> (the installed provider's translation function):
    /// interpolations are formatted culture-invariantly, and joined items are glued with the separator's own
    /// wording.</summary>
    public string Render(Func<string, string> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        if (Key is null)
        {   // pure join (Concat has none)
            // A key-less phrase with no separator key is a Concat and glues items directly; with
            // one, the separator's localized wording goes between items.
            return string.Join(SeparatorKey is null ? "" : lookup(SeparatorKey), Args.Select(a => Format(a, lookup)));
        }

        string wording = lookup(Key);
        // A keyed phrase with no arguments skips string.Format, so literal braces in its wording
        // are left as they are; with arguments, a placeholder beyond the argument count throws
        // FormatException.
        return Args.Count == 0 ? wording : string.Format(CultureInfo.InvariantCulture, wording, Args.Select(a => Format(a, lookup)).ToArray());
    }

    /// <summary>Every message key this phrase depends on, nested and separators included.</summary>
    public IReadOnlyList<string> Keys()
    {
        List<string> keys = [];
        Collect(this, keys);
        // Ordinal distinct keeps first-seen order, so keys appear in the order the phrase tree is
        // walked.
        return [.. keys.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>A finite value as a small fixed-point number with trailing zeros and trailing decimal separators
    /// trimmed, so the same words serve every culture. Values with <c>|d| &lt; 1e-4</c> keep 7 decimals, others 4;
    /// a missing or non-finite value is the neutral: "—".</summary>
    public static string Fg(double? value)
    {
        if (value is not { } d || !double.IsFinite(d))
        {
            return "—";
        }

        // Values within 1e-12 of zero print as "0"; below 1e-4 seven decimals are kept so small
        // values do not round away, e.g. 0.00003 stays "0.00003" while 1.23456 becomes "1.2346".
        return Math.Abs(d) < 1e-12 ? "0" : Fixed(d, Math.Abs(d) < 1e-4 ? 7 : 4);
    }

    /// <summary>Round-half-away-from-zero with no exponent and no grouping separators; "—" for non-finite.</summary>
    public static string Fixed(double value, int digits)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }

        string text = digits <= 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // Rounding a small negative such as -0.00001 to 4 digits yields "-0", which is normalized
        // so the sign never shows on a zero.
        return text == "-0" ? "0" : text;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Key ?? (SeparatorKey is not null ? "join:" + SeparatorKey : "concat");
    }

    private static string Format(object arg, Func<string, string> lookup)
    {
        switch (arg)
        {
            // The null case cannot match because the switch is on an object pattern after null;
            // keeping it costs nothing and documents the intent.
            case null: return "";
            case string s: return s;
            case HandStampPhrase p: return p.Render(lookup);
            case HandStampPart part: return part.Name.Render(lookup);
            case double d: return Fg(d);
            // Float goes through Fg after widening to double, so it gets the same precision rules
            // as a double argument.
            case float f: return Fg(f);
            case int i: return i.ToString(CultureInfo.InvariantCulture);
            case CookieCutterInterval itv: return CookieCutterIntervals.Text(itv);
            // This case must follow the single-interval case; a list of intervals is rendered with
            // the localized list separator between items.
            case IEnumerable<CookieCutterInterval> itvList:
                return string.Join(lookup(ListSeparatorKey), itvList.Select(CookieCutterIntervals.Text));
            // Any other type falls back to invariant conversion so numbers and dates do not take
            // the current culture's format.
            default: return Convert.ToString(arg, CultureInfo.InvariantCulture) ?? "";
        }
    }

    private static void Collect(HandStampPhrase p, List<string> into)
    {
        if (p.Key is not null)
        {
            into.Add(p.Key);
        }

        if (p.SeparatorKey is not null)
        {
            into.Add(p.SeparatorKey);
        }

        foreach (object arg in p.Args)
        {
            switch (arg)
            {
                case HandStampPhrase nested:
                    Collect(nested, into);
                    break;
                case HandStampPart part:
                    Collect(part.Name, into);
                    break;
                // The list separator key is recorded because Format looks it up for interval
                // lists, and Keys must cover every lookup Render makes.
                case IEnumerable<CookieCutterInterval>:
                    // Rendered through the localized list separator.
                    into.Add(ListSeparatorKey);
                    break;
            }
        }
    }
}
