/*
 * Translates messages whose wording comes from zh-CN TemplateShared texts into the current UI
 * language. Each zh-CN text becomes an anchored regex in which the {n} placeholders are capture
 * groups a0, a1 and so on. A message that matches is re-formatted with the current-language text
 * of the same key, and its captured pieces are translated by a caller callback or by a nested pass
 * over shared snippet codes. Resolve tries the given code's keys first and then every known key,
 * most specific first. ResolveFailure accepts only matches whose arguments are all finite numbers,
 * optionally wrapped in a field-label form, and otherwise returns a fallback. Compiled patterns
 * and key lists are cached for the life of the process.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

public static class TemplateSharedText
{
    public const string Prefix = "TemplateShared.";
    /// <summary>
    /// Used by ResolveFailure(Exception) to format procedural capacity failures with their limit in
    /// mebibytes.
    /// </summary>
    internal const string ProceduralCapacityKey = Prefix + "B-PROC-CAPACITY";
    private const string ResourceBaseName = "Brinelor.Desktop.Localization.Resources.DesktopStrings";
    /// <summary>
    /// zh-CN is the source language: its texts define the patterns that incoming messages are
    /// matched against.
    /// </summary>
    private static readonly IDesktopLocalizationService Chinese = new DesktopLocalizationService("zh-CN");
    /// <summary>
    /// Keyed by resource key; a null value records that a key has no usable zh-CN pattern, so the
    /// lookup is not repeated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex?> Patterns = new(StringComparer.Ordinal);
    /// <summary>
    /// Patterns built from current-language texts, cached per language so the same key can hold a
    /// different regex in each language.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Language, string Key), Regex> TranslatedPatterns = new();
    /// <summary>
    /// Matches numeric placeholders such as {0} or {12}; group 1 holds the index digits.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// Shared detail snippets embedded inside richer translated messages.
    public static readonly IReadOnlyList<string> NestedCodes =
    [
        "range", "length", "required", "finite", "allowlist", "color", "pixels", "paths", "parts", "parts-allowlist", "type", "file"
    ];

    /// <summary>
    /// A null or blank code maps to the catch-all key "TemplateShared.Any".
    /// </summary>
    public static string BaseKey(string code) => Prefix + (string.IsNullOrWhiteSpace(code) ? "Any" : code);

    /// <summary>
    /// Yields the base key and then the numbered variants .2, .3 and so on, stopping at the first
    /// key without a usable pattern. For example, if base and .2 exist but .3 does not, it yields
    /// two keys. No variants are reached if the base key itself is missing.
    /// </summary>
    public static IEnumerable<string> CandidateKeys(string code)
    {
        var baseKey = BaseKey(code);
        for (var variant = 1;; variant++)
        {
            var key = variant == 1 ? baseKey : $"{baseKey}.{variant}";
            if (Pattern(key) is null)
                yield break;
            yield return key;
        }
    }

    public static string Resolve(string? code, string message, Func<string, string?>? argument = null)
    {
        // Null or empty messages are returned as they are.
        if (string.IsNullOrEmpty(message)) return message;
        var texts = ControlLanguageSubscription.ResolveTexts();
        // A message already in current-language form is left alone, so a second call does not
        // translate it again; any argument values are accepted here.
        if (IsRegisteredPresentation(message, texts, requireFailureIdentity: false))
            return message;
        // The code-specific keys come first; only if none match is every other key tried, and the
        // message is returned unchanged if nothing matches.
        return TryResolve(code, message, argument, nested: true, out var resolved)
               || TryResolveAny(message, argument, code, out resolved)
            ? resolved
            : message;
    }

    private static bool TryResolve(
        string? code,
        string message,
        Func<string, string?>? argument,
        bool nested,
        out string resolved)
    {
        foreach (var key in CandidateKeys(code))
        {
            if (TryKey(key, message, argument, nested, out resolved))
                return true;
        }
        resolved = message;
        return false;
    }

    /// <summary>
    /// Returns true whenever the key's zh-CN pattern matches, even if formatting then fails.
    /// Callers therefore stop searching at the first matching key.
    /// </summary>
    private static bool TryKey(
        string key,
        string message,
        Func<string, string?>? argument,
        bool nested,
        out string resolved)
    {
        // Preset so that every false return leaves the caller's output equal to the input message.
        resolved = message;
        var pattern = Pattern(key);
        if (pattern is null)
            return false;

        Match match;
        // A match that exceeds the 200 ms pattern timeout counts as no match.
        try { match = pattern.Match(message); }
        catch (RegexMatchTimeoutException) { return false; }
        if (!match.Success)
            return false;
        // Backreferences add no groups, so this counts the distinct placeholders. BuildPattern's
        // contiguity rule guarantees that groups a0 through a(n-1) all exist.
        var parameterCount = pattern.GetGroupNames().Count(name => name.StartsWith('a'));
        var values = new object?[parameterCount];
        for (var ordinal = 0; ordinal < parameterCount; ordinal++)
        {
            var piece = match.Groups["a" + ordinal.ToString(CultureInfo.InvariantCulture)].Value;
            // The callback translates a piece first; a null result keeps the piece as it is.
            var translated = argument?.Invoke(piece) ?? piece;
            // A piece the callback left unchanged is tried against the shared snippet patterns.
            if (nested && translated == piece)
                translated = ResolveNested(piece, argument);
            values[ordinal] = translated;
        }

        try
        {
            // Current-culture formatting is applied to the current-language text of the matched
            // key, with the translated pieces filled in by placeholder index.
            resolved = string.Format(
                CultureInfo.CurrentCulture,
                ControlLanguageSubscription.ResolveTexts()[key],
                values);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FormatException)
        {
            // A missing translation or a placeholder mismatch falls back to the original message,
            // but the key still counts as matched.
            resolved = message;
        }
        return true;
    }

    private static string ResolveNested(string piece, Func<string, string?>? argument)
    {
        // The snippet codes are tried in list order and the "Any" keys last. Passing nested: false
        // limits the recursion to one level.
        foreach (var code in NestedCodes.Append(null))
        {
            if (TryResolve(code, piece, argument, nested: false, out var translated))
                return translated;
        }
        return piece;
    }

    private static bool TryResolveAny(
        string message,
        Func<string, string?>? argument,
        string? skip,
        out string resolved)
    {
        // The given code's base key and its numeric variants were already tried by TryResolve and
        // are skipped. For example, with skip "range", both "TemplateShared.range" and
        // "TemplateShared.range.2" are skipped, but "TemplateShared.range.x" is not.
        var skipped = BaseKey(skip);
        foreach (var key in AllKeys.Value)
        {
            if (key == skipped)
                continue;
            if (key.StartsWith(skipped + ".", StringComparison.Ordinal)
                && int.TryParse(key[(skipped.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                continue;
            }
            if (TryKey(key, message, argument, nested: true, out resolved))
                return true;
        }
        resolved = message;
        return false;
    }

    /// <summary>
    /// A null code means the "Any" keys are tried first, then every other key.
    /// </summary>
    public static string ResolveAny(string message, Func<string, string?>? argument = null) =>
        Resolve(null, message, argument);

    /// Translate an adapter failure only when it carries a factual contract
    /// identity. Unregistered adapter text remains an unknown failure.
    public static string ResolveFailure(
        string message,
        string fallbackResourceKey,
        Func<string, string?>? argument = null) =>
        ResolveFailureCore(
            message,
            () => ControlLanguageSubscription.ResolveTexts()[fallbackResourceKey],
            argument);

    internal static string ResolveFailure(
        string message,
        DesktopDisplayMessage fallback,
        Func<string, string?>? argument = null) =>
        ResolveFailureCore(
            message,
            () => fallback.Format(ControlLanguageSubscription.ResolveTexts()),
            argument);

    /// <summary>
    /// Checked in order: a host failure carrying its own presentation, then a procedural capacity
    /// failure, then pattern translation of the exception message.
    /// </summary>
    internal static string ResolveFailure(Exception error, string fallbackResourceKey)
    {
        if (error is TemplateHostFailureException domain)
            return domain.Presentation.Format(ControlLanguageSubscription.ResolveTexts());

        var capacity = CadProceduralCapacityFailure.From(error);
        if (capacity is not null)
        {
            return ControlLanguageSubscription.ResolveTexts().Format(
                ProceduralCapacityKey,
                capacity.LimitMebibytes);
        }

        return ResolveFailure(error.Message, fallbackResourceKey);
    }

    /// <summary>
    /// The fallback is evaluated only when no translation applies.
    /// </summary>
    private static string ResolveFailureCore(
        string message,
        Func<string> fallback,
        Func<string, string?>? argument)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        // A message already in current-language form, with numeric arguments, is returned
        // unchanged.
        if (IsRegisteredPresentation(message, texts))
            return message;
        // AllKeys order means the patterns with the longest literal text are tried first.
        foreach (var key in AllKeys.Value.Where(IsSpecificFailurePattern))
        {
            // The numeric check runs on the zh-CN pattern before translation, so a message with
            // any non-numeric captured piece is never translated here.
            if (IsSafeFailureMatch(Pattern(key), message)
                && TryKey(key, message, argument, nested: true, out var resolved))
            {
                return resolved;
            }
        }
        // This handles the wrapped form, in which group a0 is a field label and a1 is the failure
        // detail.
        var field = Pattern("TemplateShared.C-FIELD");
        var match = field?.Match(message);
        if (match?.Success == true)
        {
            var detail = match.Groups["a1"].Value;
            // An unknown label gives the fallback even if the detail alone could be translated.
            if (!IsRegisteredFieldLabel(match.Groups["a0"].Value))
                return fallback();
            foreach (var key in AllKeys.Value.Where(IsSpecificFailurePattern))
            {
                if (!IsSafeFailureMatch(Pattern(key), detail)
                    || !TryKey(key, detail, argument, nested: true, out var translatedDetail))
                {
                    continue;
                }
                // The label is translated by the callback when it returns a value; otherwise the
                // raw label is kept.
                return texts.Format(
                    "TemplateShared.C-FIELD",
                    argument?.Invoke(match.Groups["a0"].Value) ?? match.Groups["a0"].Value,
                    translatedDetail);
            }
        }
        return fallback();
    }

    /// <summary>
    /// Excludes the field wrapper and every "TemplateShared.Fix." key from failure matching.
    /// </summary>
    private static bool IsSpecificFailurePattern(string key) =>
        key != "TemplateShared.C-FIELD"
        && !key.StartsWith("TemplateShared.Fix.", StringComparison.Ordinal);

    private static bool IsRegisteredPresentation(
        string message,
        IDesktopLocalizationService texts,
        bool requireFailureIdentity = true)
    {
        // Matches against the current language's texts, not the zh-CN ones, to recognise messages
        // that were already translated.
        bool ResolvedRoot(string value) => AllKeys.Value
            .Where(IsSpecificFailurePattern)
            .Any(key => MatchesTranslated(
                texts.LanguageCode,
                key,
                texts[key],
                value,
                requireFailureIdentity));

        if (ResolvedRoot(message))
            return true;

        // The wrapper pattern is rebuilt from the current-language text on each call rather than
        // taken from a cache.
        var field = BuildPattern(texts["TemplateShared.C-FIELD"]).Match(message);
        return field.Success
               && (!requireFailureIdentity || IsRegisteredFieldLabel(field.Groups["a0"].Value))
               && ResolvedRoot(field.Groups["a1"].Value);
    }

    /// <summary>
    /// Returns null when the zh-CN text is missing, empty or equal to the key itself.
    /// </summary>
    public static string? ChineseText(string key)
    {
        try
        {
            var text = Chinese[key];
            return string.IsNullOrEmpty(text) || text == key ? null : text;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// True only when the key has a non-empty zh-CN text, other than the key itself, whose
    /// placeholders are contiguous from {0}.
    /// </summary>
    public static bool IsValidPattern(string key) => Pattern(key) is not null;

    private static Regex? Pattern(string key) => Patterns.GetOrAdd(key, static k =>
    {
        string zh;
        try { zh = Chinese[k]; }
        catch (KeyNotFoundException) { return null; }
        // A text equal to its own key is treated as missing.
        if (string.IsNullOrEmpty(zh) || zh == k) return null;
        try { return BuildPattern(zh); }
        catch (FormatException) { return null; }
    });

    private static bool MatchesTranslated(
        string language,
        string key,
        string template,
        string message,
        bool requireFailureIdentity)
    {
        try
        {
            // The cache key leaves out the template text, so the first pattern built for a
            // language and key pair is reused. A factory that throws caches nothing, so the build
            // is retried on the next call.
            var pattern = TranslatedPatterns.GetOrAdd((language, key), _ => BuildPattern(template));
            return requireFailureIdentity
                ? IsSafeFailureMatch(pattern, message)
                : pattern.IsMatch(message);
        }
        catch (Exception ex) when (ex is RegexMatchTimeoutException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every a-group must parse as a finite double in the invariant culture or the current culture.
    /// For example, "5.5" passes, while "abc" and "NaN" fail. A null pattern or a timeout gives
    /// false.
    /// </summary>
    private static bool IsSafeFailureMatch(Regex? pattern, string message)
    {
        try
        {
            var match = pattern?.Match(message);
            return match?.Success == true
                && match.Groups.Cast<Group>()
                    .Where(group => group.Name.StartsWith('a'))
                    .All(group =>
                        (double.TryParse(
                             group.Value,
                             NumberStyles.Float,
                             CultureInfo.InvariantCulture,
                             out var invariant)
                         && double.IsFinite(invariant))
                        || (double.TryParse(
                                group.Value,
                                NumberStyles.Float,
                                CultureInfo.CurrentCulture,
                                out var current)
                            && double.IsFinite(current)));
        }
        catch (Exception ex) when (ex is RegexMatchTimeoutException or FormatException)
        {
            return false;
        }
    }

    private static bool IsRegisteredFieldLabel(string field)
    {
        // A new ResourceManager is created on each call and is not cached.
        var resources = new System.Resources.ResourceManager(
            ResourceBaseName,
            typeof(DesktopLocalizationService).Assembly);
        // Labels from both zh-CN and the current language are accepted, because a wrapped message
        // may be in either.
        foreach (var language in new[] { "zh-CN", ControlLanguageSubscription.ResolveTexts().LanguageCode })
        {
            // With tryParents set to true, a specific culture can fall back to its parent's
            // resources.
            var set = resources.GetResourceSet(CultureInfo.GetCultureInfo(language), true, true);
            if (set is null)
                continue;
            foreach (System.Collections.DictionaryEntry entry in set)
            {
                // Only values of "TemplateUi.*.Field.*" keys count, compared for exact ordinal
                // equality.
                if (entry.Key is string key
                    && key.StartsWith("TemplateUi.", StringComparison.Ordinal)
                    && key.Contains(".Field.", StringComparison.Ordinal)
                    && entry.Value is string label
                    && label == field)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Literal text is escaped and each first {n} becomes a lazy group (?&lt;an&gt;.+?). A repeat
    /// becomes a backreference, so "A{0}B{0}" yields ^A(?&lt;a0&gt;.+?)B\k&lt;a0&gt;$.
    /// </summary>
    private static Regex BuildPattern(string zh)
    {
        var builder = new StringBuilder("^");
        var seen = new HashSet<int>();
        var cursor = 0;
        foreach (Match match in Placeholder.Matches(zh))
        {
            builder.Append(Regex.Escape(zh[cursor..match.Index]));
            var index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            builder.Append(seen.Add(index) ? $"(?<a{index}>.+?)" : $@"\k<a{index}>");
            cursor = match.Index + match.Length;
        }
        builder.Append(Regex.Escape(zh[cursor..])).Append('$');
        // Placeholders must run from {0} with no gaps; for example, "{0}{2}" throws here, and
        // Pattern then stores null.
        if (seen.Count > 0 && (seen.Min() != 0 || seen.Max() != seen.Count - 1))
            throw new FormatException("Template presentation placeholders must be contiguous.");
        // Singleline lets captured pieces span line breaks; the 200 ms timeout bounds matching
        // cost.
        return new Regex(builder.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    }

    /// <summary>
    /// Collects, sorted and without duplicates, every code under the prefix in the zh-CN resources,
    /// with a trailing numeric variant removed. For example, "TemplateShared.range.2" yields
    /// "range".
    /// </summary>
    private static readonly System.Lazy<string[]> AllCodes = new(() =>
    {
        var resources = new System.Resources.ResourceManager(
            ResourceBaseName,
            typeof(DesktopLocalizationService).Assembly);
        var codes = new SortedSet<string>(StringComparer.Ordinal);
        var set = resources.GetResourceSet(CultureInfo.GetCultureInfo("zh-CN"), true, true);
        if (set is not null)
        {
            foreach (System.Collections.DictionaryEntry entry in set)
            {
                if (entry.Key is not string key
                    || !key.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                var code = key[Prefix.Length..];
                var dot = code.LastIndexOf('.');
                // The test dot > 0 keeps codes that start with a dot from being cut to an empty
                // string.
                if (dot > 0
                    && int.TryParse(code[(dot + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    code = code[..dot];
                }
                codes.Add(code);
            }
        }
        return codes.ToArray();
    });

    /// <summary>
    /// "Any" is mapped back to a null code, then each code is expanded into its existing variant
    /// keys.
    /// </summary>
    private static readonly System.Lazy<string[]> AllKeys = new(() => AllCodes.Value
        .SelectMany(code => CandidateKeys(code == "Any" ? null : code))
        .OrderByDescending(key => Placeholder.Replace(Chinese[key], "").Length)
        .ThenBy(key => key, StringComparer.Ordinal)
        .ToArray());
}
