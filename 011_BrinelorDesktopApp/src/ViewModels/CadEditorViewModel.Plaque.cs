using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>Snapshot a photo instance into preview inputs. The built-in demo image is supplied when a saved plaque references it without byte staging.</summary>
    private static TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueSource PhotoPlaqueInstanceSource(CadPartSetTemplateInstance instance)
    {
        if (PhotoPlaqueParameterResolver.ImageResource(instance.Parameters)?.Id == "img-c942a3872c95703e"
            && (instance.ImageSources is null || !instance.ImageSources.ContainsKey("img-c942a3872c95703e")))
            return PhotoPlaqueGenerator.SourceFrom(instance.Parameters, new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["img-c942a3872c95703e"] = PhotoPlaqueBuiltIn.DemoBytes,
            }, instance.SignalFields);
        return PhotoPlaqueGenerator.SourceFromInstance(instance);
    }

    private PhotoPlaqueInputs PhotoPlaqueInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => new(values, null, PhotoPlaqueSourceFor(values));

    /// <summary>Build inputs off the UI thread.</summary>
    private Task<PhotoPlaqueInputs> PhotoPlaqueInputsAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.Run(() => new PhotoPlaqueInputs(values, null, PhotoPlaqueSourceFor(values)), token);
    }

    private (IReadOnlyDictionary<string, byte[]>? Images, IReadOnlyDictionary<string, PhotoPlaqueStoredField>? Fields, Dictionary<string, TemplateParameterValue> Update)
        PhotoPlaqueStorage(IReadOnlyDictionary<string, TemplateParameterValue> values, PhotoPlaqueResult result)
    {
        var update = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var resource = PhotoPlaqueParameterResolver.ImageResource(values);
        var fieldId = PhotoPlaqueParameterResolver.FieldId(values);
        var hasResource = resource is not null && _plqImages.ContainsKey(resource.Id);
        if (PhotoPlaqueParameterResolver.KeepSource(values) && hasResource)
        {
            // The image is kept, so a leftover signal-field reference is cleared.
            if (fieldId.Length > 0)
                update["im.fld"] = new TemplateTextValue(string.Empty);
            var bytes = _plqImages[resource!.Id];
            return (new Dictionary<string, byte[]>(StringComparer.Ordinal) { [resource.Id] = bytes }, null, update);
        }

        if (!PhotoPlaqueParameterResolver.KeepSource(values) && hasResource
            && result.Field is { Proxy: false } generated)
        {
            var stored = new PhotoPlaqueStoredField(
                generated.Nx, generated.Ny, generated.Wi, generated.Hi,
                PhotoPlaqueParameterResolver.N(values, "px-mm"),
                generated.Key,
                generated.Data);
            var id = stored.ComputeId();
            _plqFields[id] = stored;
            if (fieldId != id)
                update["im.fld"] = new TemplateTextValue(id);
            return (null, new Dictionary<string, PhotoPlaqueStoredField>(StringComparer.Ordinal) { [id] = stored }, update);
        }

        if (fieldId.Length > 0 && _plqFields.TryGetValue(fieldId, out var referenced))
            return (null, new Dictionary<string, PhotoPlaqueStoredField>(StringComparer.Ordinal) { [fieldId] = referenced }, update);
        return (null, null, update);
    }

    internal static string PhotoPlaqueChoiceName(string field, string value)
        => TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(PhotoPlaqueSettingsPresentation.Definition.AutomationPrefix, field, value), value);
    private string PhotoPlaqueFieldLabel(string id)
    {
        id = PhotoPlaqueTemplateDefinition.BaseOf(id);
        if (_plqPanel?.Fields.TryGetValue(id, out var descriptor) == true) return descriptor.Label;
        return TemplateUiText.Resolve(
            TemplateUiText.FieldKey(PhotoPlaqueSettingsPresentation.Definition.AutomationPrefix, id),
            PhotoPlaqueParameterResolver.Label(id));
    }
    internal static string PhotoPlaqueRoleName(string role, string style)
        => UiTexts["PhotoPlaque.Role." + (PhotoPlaqueTemplateDefinition.AllRoles.Contains(role) ? role : "panel")];
    internal static string PhotoPlaqueDimensionName(string key, string value)
        => key == "im.keep" ? UiTexts["PhotoPlaque.Keep." + (value == "true" ? "on" : "off")] : PhotoPlaqueChoiceName(key, value);
    private static string PlqMm(double value) => PhotoPlaqueParameterResolver.R(value, 2);
    private static string PlqMm3(double value) => PhotoPlaqueParameterResolver.R(value, 3);
    private static string PlqMm4(double value) => PhotoPlaqueParameterResolver.G(value);
    private static string PlqT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{PlqMm(size[0])} × {PlqMm(size[1])} × {PlqMm(size[2])} mm" : "—";
    internal static string PhotoPlaqueArgument(string piece) => PhotoPlaqueArgumentResult(piece).text;
    private static (string? text, bool full) PhotoPlaqueArgumentResult(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return (null, true);
        // Keyed by language so a cached localization can never outlive a language switch.
        var key = (UiTexts.LanguageCode, piece);
        if (PhotoPlaqueArgumentCache.TryGetValue(key, out var hit)) return hit;
        var value = PhotoPlaqueArgumentCore(piece);
        if (PhotoPlaqueArgumentCache.Count > 8192) PhotoPlaqueArgumentCache.Clear();
        PhotoPlaqueArgumentCache[key] = value;
        return value;
    }

    // Localizes one slot part. Untranslated Han text without kana is neither accepted nor a phrase;
    // any other untranslated text passes through as an accepted phrase.
    private static (string? localized, bool ok, bool phrase) PhotoPlaquePart(string raw)
    {
        var (text, full) = PhotoPlaqueArgumentResult(raw);
        var phrase = PhotoPlaqueHan.IsMatch(raw) && !PhotoPlaqueKana.IsMatch(raw);
        return (text ?? raw, text is not null || !phrase, text is not null ? full : !phrase);
    }

    private static (string? text, bool full) PhotoPlaqueArgumentCore(string piece)
    {
        if (PhotoPlaqueFragmentKey(piece) is { } fragment)
            return (UiTexts[fragment], true);

        // Strategies run in order: clause, reading and name lists, a two-item pair, a fully
        // translated sub-phrase, an embedded sentence, an item list and the suffix grammar.
        // A partial list or pair rewrite is kept as fallback and wins over a partial sub-phrase.
        string? fallback = null;

        string? Relay(string[]? parts, string? separator, Func<string[], string> join, bool fallOn)
        {
            // A piece with no top-level separator splits into itself alone, which is no split (as
            // the sibling templates read a single part); relaying it would recurse on the piece.
            if (parts is not { Length: > 1 }) return null;
            var eligible = parts.Select(PhotoPlaquePart).ToArray();
            if (eligible.Any(e => !e.ok)
                || fallOn && eligible.All(e => !e.phrase))
                return null;
            var translated = string.Join(separator ?? "", eligible.Select(e => e.localized));
            if (eligible.All(e => e.phrase)) return translated;
            fallback ??= separator is null ? translated : join(parts);
            return separator != null && eligible.Any(e => e.phrase)
                ? (eligible.Any(e => e.phrase && e.localized!.AsSpan().IndexOfAnyInRange('0', '9') >= 0)
                    || eligible.Any(e => e.phrase && e.localized!.Contains('—')) ? translated : fallback)
                : null;
        }

        if (Relay(PhotoPlaqueTopLevelSplit(piece, "；"), "；",
            p => string.Join(UiTexts["PhotoPlaque.Arg.ClauseSeparator"], p), fallOn: true) is { } clauses)
            return (clauses, true);
        if (Relay(PhotoPlaqueTopLevelSplit(piece, " · "), " · ",
            p => string.Join(UiTexts["PhotoPlaque.Arg.ReadingSeparator"], p), fallOn: true) is { } readings)
            return (readings, true);
        if (Relay(PhotoPlaqueTopLevelSplit(piece, "、"), "、",
            p => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], p), fallOn: true) is { } names)
            return (names, true);
        var pairParts = PhotoPlaqueTopLevelSplit(piece, PhotoPlaquePairSeparator.Value);
        if (Relay(pairParts is { Length: 2 } ? pairParts : null, null,
            p => UiTexts.Format("PhotoPlaque.Arg.pair", p[0], p[1]), fallOn: false) is { } pair)
            return (pair, true);
        var subPhrase = PhotoPlaqueSubPhrase(piece);
        if (subPhrase is { full: true } complete) return complete;
        if (PhotoPlaqueEmbeddedSentence(piece) is { } sentence) return (sentence, true);
        if (Relay(PhotoPlaqueTopLevelSplit(piece, TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrase("st.itemSep")), null,
            p => string.Join(UiTexts["PhotoPlaque.Arg.st.itemSep"], p), fallOn: false) is { } items)
            return (items, true);
        if (PhotoPlaqueSuffixSplit(piece) is { } suffix) return (suffix, true);
        if (fallback is null) return subPhrase is { } partial ? partial : (null, false);
        return (fallback, false);
    }

    /// Splits the parts into the fewest merged groups that each read as a phrase, never keeping
    /// the whole piece as one group; null when no such split exists or there are too many parts.
    private static string[]? PhotoPlaqueMergedSplit(string[] parts, string separator)
    {
        int count = parts.Length;
        if (count > 8) return null;
        var groups = new List<string>?[count + 1];
        groups[0] = [];
        for (int end = 1; end <= count; end++)
            for (int start = 0; start < end; start++)
            {
                var prefix = groups[start];
                if (prefix is null || start == 0 && end == count || groups[end] is { } optimum && optimum.Count <= prefix.Count + 1)
                    continue;
                var part = PhotoPlaquePart(string.Join(separator, parts[start..end]));
                if (part.phrase) groups[end] = [..prefix, part.localized];
            }
        return groups[count]?.ToArray();
    }

    /// Rewrites a piece that ends in a balanced bracketed tail or in a catalogued suffix
    /// fragment; null when brackets are unbalanced or nothing applies.
    private static string? PhotoPlaqueSuffixSplit(string piece)
    {
        int depth = 0, firstOpen = -1;
        foreach (var (character, index) in piece.Select((character, index) => (character, index)))
        {
            if (character is '(' or '（') { if (depth++ == 0) firstOpen = index; continue; }
            if (character is ')' or '）') { if (--depth < 0) return null; }
        }
        // Sibling form (PatternCoasterSuffixSplit): the head must translate fully, the tail is translated
        // on its own (or kept); no PhotoPlaqueEachPart exists in any part.
        string? Joined(int cut)
            => PhotoPlaqueArgumentCore(piece[..cut]) is (string head, true) ? head + PhotoPlaqueArgumentText(piece[cut..]) : null;
        if (depth == 0 && firstOpen > 0 && piece[^1] is ')' or '）'
            && Joined(firstOpen) is { } whole)
            return whole;
        foreach (var stem in PhotoPlaqueFixedFragments.Value.Keys.Where(value => value.Length < piece.Length && piece.EndsWith(value, StringComparison.Ordinal) && !value.EndsWith(")", StringComparison.Ordinal) && !value.EndsWith("）", StringComparison.Ordinal)).OrderByDescending(value => value.Length))
            if (Joined(piece.Length - stem.Length) is { } rewritten)
                return rewritten;
        return null;
    }

    /// Splits on <paramref name="separator"/> only at bracket depth zero; a separator inside
    /// any bracket level stays part of its item. Null when the brackets are unbalanced.
    private static string[]? PhotoPlaqueTopLevelSplit(string piece, string separator)
    {
        var items = new List<string>();
        int depth = 0, start = 0;
        for (int index = 0; index < piece.Length; index++)
        {
            var character = piece[index];
            if (character is '(' or '「' or '（') depth++;
            else if (character is ')' or '」' or '）') { if (--depth < 0) return null; }
            else if (depth == 0 && string.CompareOrdinal(piece, index, separator, 0, separator.Length) == 0)
            {
                items.Add(piece[start..index]);
                start = index + separator.Length;
                index += separator.Length - 1;
            }
        }
        if (depth != 0) return null;
        items.Add(piece[start..]);
        return items.ToArray();
    }

    private static string PhotoPlaqueArgumentText(string piece) => PhotoPlaqueArgument(piece) ?? piece;

    internal static string PhotoPlaqueArgKey(string fragment) => "PhotoPlaque.Arg." + fragment;

    private static string PhotoPlaqueFragmentText(string fragment) => UiTexts[PhotoPlaqueArgKey(fragment)];

    private static bool IsPhotoPlaqueFragment(string key) => key.Length > 0 && char.IsLower(key[0]);
    /// Translation key of one evidence condition.
    internal static string PhotoPlaqueConditionKey(string key) => "PhotoPlaque.Evidence.Cond." + key;

    /// Translation key of one condition group; an unknown group falls back to "use".
    internal static string PhotoPlaqueConditionGroupKey(string group)
        => "PhotoPlaque.Evidence.Group." + (PhotoPlaqueConditionGroups.TryGetValue(group, out var mapped) ? mapped : "use");

    /// Exact operand or separator literal → its locale key, or null.
    private static string? PhotoPlaqueFragmentKey(string piece)
    {
        if (PhotoPlaqueFixedFragments.Value.TryGetValue(piece, out var fragment))
            return PhotoPlaqueArgKey(fragment);
        if (TorviNia.Core.Templates.PhotoPlaqueTemplateDefinition.RecordConditions
            .FirstOrDefault(c => c.Item2 == piece).Item1 is { } condition)
            return PhotoPlaqueConditionKey(condition);
        if (PhotoPlaqueConditionGroups.ContainsKey(piece))
            return PhotoPlaqueConditionGroupKey(piece);
        return null;
    }

    /// Match of a whole display phrase against the sub-phrase catalog. Each captured part is
    /// translated on its own. Returns the first fully translated form; otherwise the first form whose
    /// parts are all accepted, else the first match, as a partial; null when nothing matches.
    private static (string text, bool full)? PhotoPlaqueSubPhrase(string piece)
    {
        string? accepted = null, first = null;
        foreach (var rule in PhotoPlaqueSubPhrases.Value)
        {
            var pattern = PhotoPlaquePhrasePatterns.GetOrAdd(rule.Value, static format => new Regex("^" + string.Join("(.+?)", Regex.Split(format, @"\{\d+\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match match; try { match = pattern.Match(piece); } catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            var parts = match.Groups.Cast<Group>().Skip(1).Select(g => PhotoPlaquePart(g.Value)).ToArray();
            var text = UiTexts.Format(PhotoPlaqueArgKey(rule.Key), PhotoPlaqueSlotArguments(rule.Value, parts));
            if (parts.All(p => p.phrase)) return (text, true);
            if (parts.All(p => p.ok)) accepted ??= text;
            first ??= text;
        }
        var best = accepted ?? first;
        return best is null ? null : (best, false);
    }

    /// Orders the captured parts by the "{n}" placeholders of <paramref name="format"/>;
    /// arguments without a part become empty.
    private static object[] PhotoPlaqueSlotArguments(string format, (string text, bool ok, bool phrase)[] parts)
    {
        var order = Regex.Matches(format, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var args = new object[order.Length == 0 ? 0 : order.Max() + 1];
        for (int i = 0; i < order.Length && i < parts.Length; i++)
            if (args[order[i]] is null) args[order[i]] = parts[i].text;
        for (int i = 0; i < args.Length; i++) args[i] ??= string.Empty;
        return args;
    }
    private static string? PhotoPlaqueEmbeddedSentence(string piece)
    {
        foreach (var rule in PhotoPlaqueEmbeddedSentences.Value)
        {
            if (!rule.Value.Contains('{', StringComparison.Ordinal))
            {
                if (rule.Value == piece) return UiTexts["PhotoPlaque.Issue." + rule.Key];
                continue;
            }
            var pattern = PhotoPlaquePhrasePatterns.GetOrAdd(rule.Value, static format => new Regex("^" + string.Join("(.+?)", Regex.Split(format, @"\{\d+\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match match; try { match = pattern.Match(piece); } catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            // Every captured value must read as a phrase before the sentence is localized.
            var captures = match.Groups.Cast<Group>().Skip(1).Select(g => PhotoPlaquePart(g.Value)).ToArray();
            if (captures.All(p => p.phrase)) return UiTexts.Format("PhotoPlaque.Issue." + rule.Key, PhotoPlaqueSlotArguments(rule.Value, captures));
        }
        return null;
    }
    // A marked issue sentence wins, then the shared text, then argument localization.
    private string PhotoPlaqueIssueText(string? code, string message)
    {
        Func<string, string> argument = _plqPanel is { } panel ? panel.LocalizeArgument : PhotoPlaqueArgumentText;
        if (code is not null && PhotoPlaqueIssueSentence(code, message, argument) is { } marked)
            return marked;
        var shared = TemplateSharedText.Resolve(code, message, argument);
        return shared != message ? shared : PhotoPlaqueArgument(message) ?? message;
    }
}
