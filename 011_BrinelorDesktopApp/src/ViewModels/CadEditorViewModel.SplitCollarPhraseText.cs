/*
 * Resolves split-collar UI text and turns source-language sentences (issues, status lines, lock
 * messages) into the host language. Plain lookups go through TemplateUiText.Resolve, with the
 * phrase table, host strings or the key itself as fallback. Full translation runs from
 * SplitCollarArgument into SplitCollarConvert. That tries an exact phrase match, then separator
 * splits, phrase patterns matched by SplitCollarSplits, bracket suffixes and space-led prefixes,
 * and keeps the reading that leaves the fewest Han characters untranslated. Readings are memoised
 * per language and piece in the static SplitCollarArgumentMemo, which is emptied once it holds
 * 8192 entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using NumericsVector3 = System.Numerics.Vector3;
using TorviNia.Geometry;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    internal static string SclT(string key)
    {
        // The fallback chain is the host string for the key, then the phrase table entry, then the
        // key itself. Resolve receives that chain as the text to use when it has nothing of its
        // own.
        return TemplateUiText.Resolve(key, SplitCollarHostStrings.Find(key) ?? SplitCollarPhraseTable.Value.GetValueOrDefault(key) ?? key);
    }

    /// <summary>Localised phrase with positional arguments. A pattern that resolves but does not
    /// fit its arguments (a wording and its placeholders changed apart) falls back to the raw
    /// wording rather than raising mid-view.</summary>
    internal static string SclF(string key, params object[] args)
    {
        var text = SclT(key);
        // This formats with the current culture, unlike SplitCollarPhraseFormat. A wording that
        // names {1} while only one argument is passed throws FormatException, and the caller gets
        // the unfilled wording instead.
        try { return string.Format(CultureInfo.CurrentCulture, text, args); }
        catch (FormatException) { return text; }
    }

    private static string SplitCollarResolve(string key, string fallback)
        => TemplateUiText.Resolve(key, fallback);

    private static string SplitCollarCatalogText(string shortKey, string fallback)
        => SplitCollarResolve(SplitCollarParameterResolver.ResourceKey(shortKey), fallback);

    internal static string SplitCollarPhraseFormat(string key, object[] args)
    {
        // The short key is mapped to its resource key first. The phrase table is searched under
        // that resource key, and the bare short key is the last fallback.
        var resourceKey = SplitCollarParameterResolver.ResourceKey(key);
        var text = SplitCollarResolve(resourceKey, SplitCollarPhraseTable.Value.GetValueOrDefault(resourceKey) ?? key);
        // With no arguments the text is returned without formatting, so a wording that still holds
        // placeholders comes back intact. Formatting uses the invariant culture, so numbers read
        // the same under every UI language.
        try { return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }

    internal static string SplitCollarStructureName(string structure)
        => SplitCollarCatalogText($"structure.{structure}", SplitCollarTemplateDefinition.StructureName(structure));

    internal static string SplitCollarRoleName(string role)
        => SplitCollarCatalogText($"role.{role}", SplitCollarTemplateDefinition.RoleName(role));

    /// <summary>
    /// Every member that will actually be printed, under the name it will carry in the part
    /// list: the root label on its own when one member prints, or <c>"label · 紧固件"</c> whenever
    /// the member is printed apart.
    /// </summary>
    private Dictionary<string, string> SplitCollarMemberNames(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var roles = SplitCollarParameterResolver.PrintMembers(values);
        // ToDictionary throws if PrintMembers yields the same role twice. With one member the name
        // is _sclName alone; with several, each member gets _sclName, the localised reading
        // separator and its role name.
        return roles.ToDictionary(r => r, r => roles.Count == 1
            ? _sclName
            : $"{_sclName}{SclT("Design.SplitCollar.Arg.ReadingSeparator")}{SplitCollarRoleName(r)}", StringComparer.Ordinal);
    }

    internal static string SplitCollarPresetName(string presetId)
        => SplitCollarResolve($"Template.Preset.e03-{presetId.ToLowerInvariant()}.Name",
            SplitCollarCatalogText($"preset.{presetId}.name", SplitCollarTemplateDefinition.PresetName(presetId)));

    internal static string SplitCollarLayerName(string layer)
        => SplitCollarCatalogText($"layer.{layer}", SplitCollarTemplateDefinition.LayerName(layer));

    /// <summary>
    /// The fallback label comes from the first Derived entry whose Key matches, or is the key
    /// itself when none does.
    /// </summary>
    internal static string SplitCollarDerivedName(string key)
        => SplitCollarCatalogText($"derived.{key}", SplitCollarTemplateDefinition.Derived.FirstOrDefault(d => d.Key == key)?.Label ?? key);

    internal static string SplitCollarChoiceName(string field, string value)
    {
        // A structure value goes through its own catalog key instead of the field's choice labels.
        if (field == "structure") return SplitCollarStructureName(value);
        // This scans every field of every group of every tab for the first one with this
        // ParameterId. It takes that field's label for the value, or the raw value when the field
        // or the label is missing.
        var label = SplitCollarSettingsPresentation.Definition.Tabs
            .SelectMany(t => t.Groups).SelectMany(g => g.Fields)
            .FirstOrDefault(f => f.ParameterId == field)?.ChoiceLabels?.GetValueOrDefault(value) ?? value;
        return SplitCollarResolve(TemplateUiText.ChoiceKey(SplitCollarSettingsPresentation.Definition.AutomationPrefix, field, value), label);
    }

    private string SplitCollarSwitchName(string field, string value)
    {
        // Only the literal strings "true" and "false" count as switches. Any other value,
        // including "True", is treated as a choice.
        if (value is not ("true" or "false")) return SplitCollarChoiceName(field, value);
        // The On or Off phrase is formatted with the field's label as its argument.
        return SclF(value == "true" ? "Design.SplitCollar.Switch.On" : "Design.SplitCollar.Switch.Off", SplitCollarFieldLabel(field));
    }

    private string SplitCollarFieldLabel(string id)
        => _sclPanel?.Fields.TryGetValue(id, out var row) == true
            ? row.Label
            : SplitCollarResolve(TemplateUiText.FieldKey(SplitCollarSettingsPresentation.Definition.AutomationPrefix, id), SplitCollarParameterResolver.Label(id));

    private static string SclMm(double value) => SplitCollarParameterResolver.R(value, 2);

    private static string SclMm3(double value) => SplitCollarParameterResolver.R(value, 3);

    private static string SclT3(IReadOnlyList<double> size)
        => size is { Count: >= 3 } ? $"{SclMm(size[0])} × {SclMm(size[1])} × {SclMm(size[2])} mm" : "—";
    /// <summary>
    /// Every way a pattern can read a piece of text: the first literal must
    /// open it, the last must close it, and the slots in between soak up whatever falls
    /// between. A slot takes at least one character — an empty run would otherwise pair the
    /// same characters twice, once into each neighbour.
    /// </summary>
    private static IEnumerable<string[]> SplitCollarSplits(string piece, string[] literals, int[] slots, int count, int limit = 48)
    {
        // A piece that does not open with the first literal and close with the last cannot match
        // at all, so no split is attempted.
        if (!piece.StartsWith(literals[0], StringComparison.Ordinal)) yield break;
        if (!piece.EndsWith(literals[^1], StringComparison.Ordinal)) yield break;
        if (piece.Length < literals.Sum(l => l.Length)) yield break;
        // args is one buffer shared by the whole recursion. Each finished match yields a copy, so
        // later overwrites do not change splits already returned.
        var args = new string[count];
        var given = 0;
        foreach (var pieces in Split(literals[0].Length, 0))
        {
            yield return pieces;
            // The limit, 48 by default, caps how many splits one piece may produce.
            if (++given >= limit) yield break;
        }
        yield break;

        IEnumerable<string[]> Split(int at, int index)
        {
            // tail is the combined length of every literal after the current slot, the least text
            // that must still follow this slot's run.
            var tail = literals[(index + 1)..].Sum(l => l.Length);
            // Once all slots are filled the tail is zero, so the match stands only if the run
            // ended exactly at the piece's end. Example: literals ["A","-","B"], slots [0,1],
            // piece "Ax-yB" gives slot 0 "x" (followed by "-"), then slot 1 "y", ending at length
            // 5, so ["x","y"] is yielded.
            if (index == slots.Length)
            {
                if (piece.Length - at == tail) yield return args.ToArray();
                yield break;
            }
            var lastSlot = index == slots.Length - 1;
            for (var length = 1; at + length + tail <= piece.Length; length++)
            {
                // a run before an inner literal must end exactly where that literal
                // stands in the piece
                if (!lastSlot && string.CompareOrdinal(piece, at + length, literals[index + 1], 0, literals[index + 1].Length) != 0) continue;
                // slots maps the n-th gap in the text to its argument index. Placeholders that
                // appear out of order in a wording are still filled correctly.
                args[slots[index]] = piece.Substring(at, length);
                foreach (var rest in Split(at + length + literals[index + 1].Length, index + 1)) yield return rest;
            }
        }
    }

    private static IEnumerable<(string Text, int Left)> SplitCollarPatternTexts(string piece)
    {
        // Each index entry carries the pattern's literals, the slot-to-argument map, the phrase
        // key, the argument count and a literal used as a quick filter.
        foreach (var (literals, slots, key, count, cheapLiteral) in SplitCollarPatternIndex.Value)
        {
            // a piece without the pattern's own literal cannot match it
            if (cheapLiteral.Length > 0 && !piece.Contains(cheapLiteral, StringComparison.Ordinal)) continue;
            foreach (var pieces in SplitCollarSplits(piece, literals, slots, count))
            {
                var args = new object[count];
                var left = 0;
                for (var j = 0; j < count; j++)
                {
                    // A run that converts adds its own leftover count. A run that does not is kept
                    // raw, and all of its Han characters count as untranslated.
                    var (converted, rest) = SplitCollarConvert(pieces[j]);
                    args[j] = converted ?? pieces[j];
                    left += converted is null ? SplitCollarHanCount(pieces[j]) : rest;
                }
                var filled = SplitCollarResolve(key, SplitCollarPhraseTable.Value[key]);
                string text;
                // A wording that rejects its arguments skips only this split. The other splits of
                // the same pattern are still tried.
                try { text = string.Format(CultureInfo.InvariantCulture, filled, args); }
                catch (FormatException) { continue; }
                yield return (text, left);
            }
        }
    }

    /// <summary>Turns one piece of a sentence into host localized text, or null when it
    /// cannot be read at all.</summary>
    internal static string? SplitCollarArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        // An exact phrase match always wins. Under a language code starting with "zh" nothing
        // further is tried, so a partial phrase yields null.
        if (SplitCollarPhraseIndex.Value.TryGetValue(piece, out var key)) return SplitCollarResolve(key, piece);
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return null;
        return SplitCollarConvert(piece).Text;
    }

    /// <summary>Best reading of a piece in the host language, with the number of Han
    /// characters it leaves untranslated; the text is null when nothing could be read.</summary>
    private static (string? Text, int Left) SplitCollarConvert(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return (null, 0);
        if (SplitCollarPhraseIndex.Value.TryGetValue(piece, out var key)) return (SplitCollarResolve(key, piece), 0);
        var han = SplitCollarHanCount(piece);
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return (null, han);
        // The memo key includes the language, so a reading made for one UI language is never
        // reused after a switch.
        var memoKey = (UiTexts.LanguageCode, piece);
        if (SplitCollarArgumentMemo.TryGetValue(memoKey, out var memo)) return memo;
        // a piece that leads back to itself while being read counts as unread
        SplitCollarArgumentMemo[memoKey] = (null, han);
        string? best = null;
        // left starts at int.MaxValue, so the first reading offered is always taken. After that a
        // reading replaces it only if it leaves strictly fewer Han characters.
        var left = int.MaxValue;
        void Offer(string text, int rest)
        {
            if (rest < left)
            {
                best = text;
                left = rest;
            }
        }
        // Separators are tried in this order, and Offer keeps the earlier reading on a tie, so
        // order decides between equal readings. An empty key keeps the separator character as it
        // stands.
        var separators = new[]
        {
            ("；", "Design.SplitCollar.Arg.ClauseSeparator"),
            (" · ", "Design.SplitCollar.Arg.ReadingSeparator"),
            ("、", "Design.SplitCollar.Arg.ListSeparator"),
            ("＋", "Design.SplitCollar.Arg.PlusSeparator"),
            (" / ", ""),
            ("，", "Design.SplitCollar.Arg.ListSeparator"),
            (" ↔ ", ""),
            ("↔", ""),
        };
        foreach (var (separator, separatorKey) in separators)
        {
            if (!piece.Contains(separator, StringComparison.Ordinal)) continue;
            var plain = piece.Split(separator, StringSplitOptions.None);
            var topLevel = SplitCollarTopLevel(piece, separator);
            // The plain split and the bracket-aware split are both tried only when they differ.
            // For example "a、(b、c)" splits plainly into three parts but at top level into two.
            foreach (var parts in topLevel.Length == plain.Length ? new[] { plain } : new[] { plain, topLevel })
            {
                var read = parts.Select(SplitCollarPieceOrPlain).ToArray();
                // A split counts only if every part reads. The parts are joined with the localised
                // separator, and their leftover counts are added.
                if (read.All(s => s.Text is not null))
                {
                    Offer(string.Join(separatorKey.Length == 0 ? separator : SclT(separatorKey), read.Select(s => s.Text)), read.Sum(s => s.Left));
                }
            }
        }
        // Later stages run only while some Han text remains untranslated, and each stops as soon
        // as a reading leaves none.
        if (left > 0)
        {
            foreach (var (text, textLeft) in SplitCollarPatternTexts(piece))
            {
                Offer(text, textLeft);
                if (left == 0) break;
            }
        }
        if (left > 0)
        {
            foreach (var (suffix, suffixKey) in SplitCollarBracketSuffixes.Value)
            {
                // The suffix must be strictly shorter than the piece, so the head is never empty.
                if (piece.Length <= suffix.Length || !piece.EndsWith(suffix, StringComparison.Ordinal)) continue;
                var head = SplitCollarPieceOrPlain(piece[..^suffix.Length]);
                if (head.Text is null) continue;
                var bracket = SplitCollarResolve(suffixKey, suffix);
                // When the translated bracket opens with "(" and the head does not end in
                // whitespace, a space goes between them.
                if (bracket.StartsWith('(') && head.Text.Length > 0 && !char.IsWhiteSpace(head.Text[^1])) bracket = " " + bracket;
                Offer(head.Text + bracket, head.Left);
                if (left == 0) break;
            }
        }
        if (left > 0)
        {
            foreach (var (prefix, label) in SplitCollarSpacePrefixes.Value)
            {
                // The prefix must be followed by a space and at least one more character. The
                // remainder after that space is read as the item text.
                if (piece.Length <= prefix.Length + 1 || !piece.StartsWith(prefix, StringComparison.Ordinal) || piece[prefix.Length] != ' ') continue;
                var tail = SplitCollarPieceOrPlain(piece[(prefix.Length + 1)..]);
                if (tail.Text is null) continue;
                // label is a function, so the prefix label is resolved only when this reading is
                // offered.
                Offer(SplitCollarPhraseFormat("sct.line.item", new object[] { label(), tail.Text }), tail.Left);
                if (left == 0) break;
            }
        }
        (string? Text, int Left) result = best is null ? (null, han) : (best, left);
        // The memo is emptied wholesale at 8192 entries before the new result is stored, so its
        // size stays bounded.
        if (SplitCollarArgumentMemo.Count >= 8192) SplitCollarArgumentMemo.Clear();
        SplitCollarArgumentMemo[memoKey] = result;
        return result;
    }

    /// <summary>Splits a piece at a separator, but only where the separator stands outside
    /// any brackets or quotes.</summary>
    private static string[] SplitCollarTopLevel(string piece, string separator)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var ch = piece[i];
            // Round, square, quote and full-width brackets all share one depth counter.
            if (ch is '(' or '[' or '“' or '「' or '（')
            {
                depth++;
            }
            else if (ch is ')' or ']' or '”' or '」' or '）')
            {
                // The depth never goes below zero, so a stray closing bracket does not hide later
                // separators.
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // i is set so that the loop increment lands on the first character after the
                // separator.
                i = start - 1;
            }
        }
        // The final part is always added, so n top-level separators give n+1 parts, and any of
        // them may be empty.
        parts.Add(piece[start..]);
        return parts.ToArray();
    }

    private static (string? Text, int Left) SplitCollarPieceOrPlain(string piece)
    {
        // A lone colon or clause separator maps straight to its localised punctuation.
        switch (piece)
        {
            case "：":
                return (SclT("Design.SplitCollar.Arg.ColonSeparator"), 0);
            case "；":
                return (SclT("Design.SplitCollar.Arg.ClauseSeparator"), 0);
        }
        var converted = SplitCollarConvert(piece);
        if (converted.Text is not null) return converted;
        // Text that does not read but holds Han characters returns null, which fails the whole
        // enclosing reading. Text without Han characters, such as numbers or Latin, is kept as it
        // is and leaves nothing untranslated.
        return SplitCollarHanCount(piece) != 0 ? (null, 0) : (piece, 0);
    }

    private static int SplitCollarHanCount(string text)
    {
        var count = 0;
        foreach (var ch in text)
        {
            // Only the CJK Unified Ideographs block, U+4E00 to U+9FFF, is counted.
            if (ch >= '\u4E00' && ch <= '\u9FFF') count++;
        }
        return count;
    }

    internal static string SplitCollarWithBracket(string head, string bracketKey)
    {
        var bracket = SclT(bracketKey);
        // This applies the same spacing rule as the bracket-suffix stage in SplitCollarConvert.
        if (bracket.StartsWith('(') && head.Length > 0 && !char.IsWhiteSpace(head[^1])) bracket = " " + bracket;
        return head + bracket;
    }

    /// <summary>
    /// Turns a sentence, or any one of its parts, into host localized text. A part — or a whole
    /// sentence of several such parts — the table phrases completely is swapped straight; a
    /// sentence that merely quotes a word or two, or carries a clause of its own, is swapped
    /// around those quotes only. Text that cannot be read comes back as it is.
    /// </summary>
    internal static string SplitCollarArgumentText(string piece) => SplitCollarArgument(piece) ?? piece;

    internal static string SplitCollarIssueText(SplitCollarIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return SplitCollarArgumentText(issue.Message);
    }

    private string SplitCollarFieldIssueText(string code, string message)
        => code?.StartsWith("geometry:", StringComparison.Ordinal) == true
            ? _sclPanel?.LocalizeIssue(code, message) ?? message
            : SplitCollarArgumentText(message);

    internal static string SplitCollarStatusText(SplitCollarStatus status, string layer)
    {
        ArgumentNullException.ThrowIfNull(status);
        return SplitCollarArgumentText(status.StText(layer));
    }

    internal static string SplitCollarStatusLine(SplitCollarStatus status, IReadOnlyList<string>? layers = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Under a language code starting with "zh" the source line is built and then passed
        // through phrase translation. Otherwise Line receives the phrase formatter and the
        // argument translator and builds the host-language line directly.
        return UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? SplitCollarArgumentText(status.Line(layers))
            : status.Line(layers, SplitCollarPhraseFormat, SplitCollarArgumentText);
    }

    internal static string SplitCollarLockMessageText(SplitCollarLockBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The block's title phrase comes first, followed by its lock lines, all joined with the
        // localised reading separator.
        return string.Join(SclT("Design.SplitCollar.Arg.ReadingSeparator"),
            new[] { SplitCollarPhraseFormat(block.TitleKey, Array.Empty<object>()) }.Concat(SplitCollarLockLines(block)));
    }
}
