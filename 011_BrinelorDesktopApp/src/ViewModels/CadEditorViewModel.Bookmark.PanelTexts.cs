/*
 * Turns bookmark template values, statuses, issues and evidence into display text in the current
 * UI language, and caches glyph outlines for the name text. Choice, label and name helpers build a
 * resource key and resolve it through BookmarkResolve, passing a definition or phrase-table name
 * as the fallback. BookmarkArgument translates host-composed pieces by trying several readings and
 * keeping the one with the fewest untranslated ideographs. It recurses through
 * BookmarkPieceOrPlain, BookmarkPatternTexts and BookmarkJoinedText, and memoizes results per
 * language and piece. The glyph part keeps a digest of the saved outlines inside every text-cache
 * key, so bundles built against older saved outlines are never returned.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Bookmark template panel: localized choice, status, issue and evidence texts, and the
/// cached glyph outlines of the name text.</summary>
public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Style and pose use their own helpers and skip the choice-key lookup. Every other field first
    /// picks a fallback from a per-field table and then resolves the template's choice key with it.
    /// For example, field "k.pol" with value "x" falls back to phrase "pol.x", or to "x" itself
    /// when that phrase is absent.
    /// </summary>
    internal static string BookmarkChoiceName(string field, string value)
    {
        if (field == "style")
        {
            return BookmarkStyleName(value);
        }

        if (field == "out.pose")
        {
            return BookmarkPoseName(value);
        }

        // The default arm scans every field of every group of every tab for a matching ParameterId
        // and takes that field's choice label for the value. If no field or no label is found, the
        // raw value is used.
        var fallback = field switch {
            "b.end" => BookmarkTemplateDefinition.EndName(value),
            "q.sh" => BookmarkTemplateDefinition.HeadName(value),
            "t1.dir" => BookmarkTemplateDefinition.DirectionName(value),
            "k.pol" => BookmarkParameterResolver.Phrases.GetValueOrDefault("pol." + value, value),
            "t1.f" => BookmarkTemplateDefinition.FontName(value),
            "i.src" => BookmarkParameterResolver.Phrases.GetValueOrDefault("isrc." + value, value),
            "pg.src" => BookmarkParameterResolver.Phrases.GetValueOrDefault("refsrc." + value, value),
            "i.lib" => BookmarkTemplateDefinition.Graphic(value)?.Name ?? value,
            _ => BookmarkSettingsPresentation.Definition.Tabs
                .SelectMany(t => t.Groups).SelectMany(g => g.Fields)
                .FirstOrDefault(f => f.ParameterId == field)?.ChoiceLabels?.GetValueOrDefault(value) ?? value,
        };
        return BookmarkResolve(TemplateUiText.ChoiceKey(BookmarkSettingsPresentation.Definition.AutomationPrefix, field, value), fallback);
    }

    /// <summary>Layout choice with the slip-along mapping applied: on a slip-along mark "lr"
    /// reads as text above the image.</summary>
    internal static string BookmarkLayoutChoiceName(bool slipAlongAxis, string value)
    {
        // With slipAlongAxis true and value "lr", the text-above-image phrase is used. Any other
        // value, or a mark that is not slip-along, goes through the ordinary "lay" choice name.
        return slipAlongAxis && value == "lr"
            ? BmkT("Design.Bookmark.Lay.TextAboveImage")
            : BookmarkChoiceName("lay", value);
    }

    /// <summary>
    /// Same rule as the BookmarkSpec overload, applied to raw parameter values: an S01 mark whose
    /// direction is anything but "top".
    /// </summary>
    static bool BookmarkSlipAlongAxis(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        return BookmarkParameterResolver.IsS01(values) && BookmarkParameterResolver.Direction(values) != "top";
    }

    static bool BookmarkSlipAlongAxis(BookmarkSpec spec)
    {
        return spec.IsS01 && spec.Name.Direction != "top";
    }

    string BookmarkSwitchName(string field, string value)
    {
        // Only the literal strings "true" and "false" are treated as switches and rendered as On
        // or Off with the field label inserted. Any other value is named as a choice of that
        // field.
        return value is "true" or "false" ? BmkF(value == "true" ? "Design.Bookmark.Switch.On" : "Design.Bookmark.Switch.Off", BookmarkFieldLabel(field)) : BookmarkChoiceName(field, value);
    }

    string BookmarkFieldLabel(string id)
    {
        // Prefers the label of the live panel's field view when a panel exists and holds this id.
        // Otherwise the template field key is resolved, with the resolver's label as fallback.
        return _bmkPanel?.Fields.TryGetValue(id, out TemplateSettingsFieldViewModel? view) == true
            ? view.Label
            : BookmarkResolve(TemplateUiText.FieldKey(BookmarkSettingsPresentation.Definition.AutomationPrefix, id), BookmarkParameterResolver.Label(id));
    }

    internal static string BookmarkRoleName(string role)
    {
        return BookmarkResolve(BookmarkParameterResolver.ResourceKey("role." + role), BookmarkTemplateDefinition.RoleName(role));
    }

    static string BookmarkPresetName(string presetId)
    {
        // Three-level fallback: the template preset key, then the resolver's preset key, then the
        // definition name. The template key lowercases the id and rewrites every "p0" to "f34-p0",
        // so "P01" becomes "Template.Preset.f34-p01.Name".
        return BookmarkResolve("Template.Preset." + presetId.ToLowerInvariant().Replace("p0", "f34-p0", StringComparison.Ordinal) + ".Name",
            BookmarkResolve(BookmarkParameterResolver.ResourceKey("preset." + presetId + ".name"), BookmarkTemplateDefinition.PresetName(presetId)));
    }

    static string BookmarkGraphicName(string key)
    {
        // A key with no graphic entry is returned unchanged instead of being resolved.
        return BookmarkTemplateDefinition.Graphic(key) is { } entry
            ? BookmarkResolve(BookmarkParameterResolver.ResourceKey(entry.NameKey), entry.Name)
            : key;
    }

    static string BookmarkStyleName(string style)
    {
        return BookmarkResolve(BookmarkParameterResolver.ResourceKey("style." + style),
            BookmarkTemplateDefinition.StyleName(style));
    }

    static string BookmarkPoseName(string pose)
    {
        return BookmarkResolve(BookmarkParameterResolver.ResourceKey("pose." + BookmarkTemplateDefinition.PoseKey(pose)),
            BookmarkTemplateDefinition.PoseName(pose));
    }

    static string BookmarkLayerName(string key)
    {
        return BookmarkResolve(BookmarkParameterResolver.ResourceKey("lay." + key), BookmarkParameterResolver.LayerName(key, false));
    }

    static string BmkMm(double value) => BookmarkParameterResolver.R(value, 2);

    static string BmkMm3(double value) => BookmarkParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three components gives a dash; any components beyond the third are ignored.
    /// </summary>
    static string BmkT3(IReadOnlyList<double> size) => size.Count >= 3
        ? $"{BmkMm(size[0])} × {BmkMm(size[1])} × {BmkMm(size[2])} mm"
        : "—";

    static string BmkT2(double x, double y) => BmkMm(x) + " × " + BmkMm(y) + " mm";

    static IEnumerable<string> BookmarkPatternTexts(string piece)
    {
        // Each index entry pairs a regex with a resource key and the number of arguments its
        // phrase takes. Readings are yielded lazily, one per matching pattern.
        foreach (var (pattern, resource, arity) in BookmarkPatternIndex.Value)
        {
            var match = pattern.Match(piece);
            if (match is not { Success: true })
            {
                continue;
            }

            var text = new object[arity];
            for (var i = 0; i < arity; i++)
            {
                // Arguments come from named groups a0, a1 and so on. A missing or unmatched group
                // becomes an empty string, and each captured value is itself translated
                // recursively.
                var group = match.Groups["a" + i.ToString(CultureInfo.InvariantCulture)];
                text[i] = group is { Success: true } ? BookmarkArgumentText(group.Value) : "";
            }

            // The localized phrase is resolved with the phrase-table text as fallback, so the
            // catalog text must exist in BookmarkPhraseTable for every indexed resource.
            var catalog = BookmarkResolve(resource, BookmarkPhraseTable.Value[resource]);
            string rendered;
            try
            {
                rendered = string.Format(CultureInfo.InvariantCulture, catalog, text);
            }
            catch (FormatException)
            {
                // A localized phrase whose placeholders do not fit the arguments, such as one
                // referring to {2} when the arity is 2, is skipped rather than thrown.
                continue;
            }

            yield return rendered;
        }
    }

    /// <summary>Reads a host-composed argument piece in the current language: catalog phrases
    /// first, then separator splits, phrase patterns and joined cuts, keeping the reading with
    /// the fewest untranslated ideographs; null when no reading is found.</summary>
    internal static string? BookmarkArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }

        // An exact phrase hit returns at once and is not memoized.
        if (BookmarkPhraseIndex.Value.TryGetValue(piece, out var resource))
        {
            return BookmarkResolve(resource, piece);
        }

        // For Chinese locales no composite reading is attempted. The null result makes
        // BookmarkArgumentText show the piece as it stands.
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The language code is part of the key, so switching languages never reuses a reading from
        // another language.
        var memoKey = (UiTexts.LanguageCode, piece);
        if (BookmarkArgumentMemo.TryGetValue(memoKey, out var memoized))
        {
            return memoized;      // null included
        }

        // Storing null before any work means a recursive call that reaches this same piece again
        // gets null from the memo instead of recursing without end.
        BookmarkArgumentMemo[memoKey] = null;    // path visited (cycle guard)
        string? best = null;
        // Starting at int.MaxValue lets the first non-null reading always win.
        var bestLeft = int.MaxValue;
        // A reading replaces the best one only when it leaves fewer untranslated ideographs.
        void Consider(string? text)
        {
            if (text is null) return;
            var left = BookmarkResidualHan(text);
            if (left < bestLeft) { best = text; bestLeft = left; }
        }
        // Each separator is tried on its own. A split counts only when every part is readable, and
        // the parts are rejoined with the localized separator. For example, "A、B" with both parts
        // readable becomes "a" + list separator + "b".
        foreach (var pair in new (string Marker, string Label)[] {
            ("\uff1b", "Design.Bookmark.Arg.ClauseSeparator"),
            (" \u00b7 ", "Design.Bookmark.Arg.ReadingSeparator"),
            ("\u3001", "Design.Bookmark.Arg.ListSeparator"),
            ("\uff0b", "Design.Bookmark.Arg.PlusSeparator")
        })
        {
            if (!piece.Contains(pair.Marker, StringComparison.Ordinal))
            {
                continue;
            }

            var parts = piece.Split(pair.Marker).Select(BookmarkPieceOrPlain).ToArray();
            if (parts.All(p => p is not null))
            {
                Consider(string.Join(BmkT(pair.Label), parts));
            }
        }

        // Pattern readings are tried only while no reading so far is fully translated, and the
        // loop stops at the first one with zero residue.
        if (bestLeft > 0)
        {
            foreach (var text in BookmarkPatternTexts(piece))
            {
                Consider(text);
                if (bestLeft == 0)
                {
                    break;
                }
            }
        }

        if (bestLeft > 0)
        {
            Consider(BookmarkJoinedText(piece));
        }

        // "、" outside parentheses separates list items; bracketed examples stay whole.
        if (bestLeft > 0)
        {
            // This split returns only when some "、" sits inside parentheses. A piece without
            // nesting was already handled by the plain list split above.
            var partsUnprotected = BookmarkOuterSplit(piece, "\u3001");
            if (partsUnprotected is not null)
            {
                var readable = partsUnprotected.Select(BookmarkPieceOrPlain).ToArray();
                if (readable.All(p => p is not null))
                {
                    Consider(string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"), readable));
                }
            }
        }

        // The memo is dropped as a whole once it reaches 8192 entries. This happens before the
        // store below, so the current result is still kept.
        if (BookmarkArgumentMemo.Count >= 8192)
        {
            BookmarkArgumentMemo.Clear();
        }

        BookmarkArgumentMemo[memoKey] = best;
        return best;
    }

    /// <summary>
    /// Returns null when the separator is empty or absent, when no occurrence is nested, or when
    /// fewer than two top-level parts result. For example, "a(b、c)、d" gives ["a(b、c)", "d"].
    /// </summary>
    static string[]? BookmarkOuterSplit(string piece, string separator)
    {
        if (separator.Length == 0 || !piece.Contains(separator, StringComparison.Ordinal))
        {
            return null;
        }

        var pieces = new List<string>();
        var depth = 0;
        var start = 0;
        var foundNested = false;
        for (var i = 0; i < piece.Length; i++)
        {
            var ch = piece[i];
            if (ch is '(' or '\uff08')
            {
                depth++;
                continue;
            }

            if (ch is ')' or '\uff09')
            {
                // Both ASCII and fullwidth parentheses count. A stray closing parenthesis cannot
                // push the depth below zero.
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (string.CompareOrdinal(piece, i, separator, 0, separator.Length) != 0)
            {
                continue;
            }

            if (depth > 0)
            {
                foundNested = true;
                continue;
            }

            pieces.Add(piece[start..i]);
            start = i + separator.Length;
            // Setting i to start - 1 lets the loop increment land on the first character after the
            // separator, which skips a multi-character separator.
            i = start - 1;
        }

        pieces.Add(piece[start..]);
        return foundNested && pieces.Count > 1 ? pieces.ToArray() : null;
    }

    static string? BookmarkPieceOrPlain(string piece)
    {
        // Bare fullwidth colon, semicolon and comma pieces map to localized separators. Other
        // pieces are translated, or kept as they stand when they hold no ideographs; otherwise the
        // result is null.
        var readable = piece switch
        {
            "\uff1a" => BmkT("Design.Bookmark.Arg.ColonSeparator"),
            "\uff1b" => BmkT("Design.Bookmark.Arg.ClauseSeparator"),
            "\uff0c" => BookmarkResolve(BookmarkParameterResolver.ResourceKey("st.itemSep"), piece),
            _ => BookmarkArgument(piece) ?? (BookmarkHanCount(piece) == 0 ? piece : null)
        };
        var trimmed = piece.Trim(' ');
        // An unreadable piece with surrounding spaces is retried on its trimmed core, and the
        // original spaces are put back around the reading. The length check ensures the recursion
        // always works on a shorter string.
        if (readable is null && trimmed.Length != 0 && trimmed.Length != piece.Length)
        {
            var trimmedReadable = BookmarkPieceOrPlain(trimmed);
            if (trimmedReadable is not null)
            {
                var start = piece.IndexOf(trimmed, StringComparison.Ordinal);
                return piece[..start] + trimmedReadable + piece[(start + trimmed.Length)..];
            }
        }

        return readable;
    }

    static int BookmarkHanCount(string text)
    {
        var count = 0;
        foreach (var ch in text)
        {
            // Counts only the CJK Unified Ideographs block U+4E00 to U+9FFF; extension blocks are
            // not counted.
            if (ch >= '\u4E00' && ch <= '\u9FFF')
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Ideographs left after translation, minus those the current locale's own catalog
    /// text uses.</summary>
    static int BookmarkResidualHan(string text)
    {
        // A Japanese reading legitimately contains kanji, so only ideographs absent from the
        // Japanese catalog count as untranslated.
        var own = BookmarkOwnHan();
        var count = 0;
        foreach (var ch in text)
        {
            if (ch >= '\u4E00' && ch <= '\u9FFF' && !own.Contains(ch))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>The ideographs the Japanese catalog phrases and host strings themselves use;
    /// empty for every other locale.</summary>
    static HashSet<char> BookmarkOwnHan()
    {
        var code = UiTexts.LanguageCode;
        if (!code.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return BookmarkNoOwnHan;
        }

        // Built once per language code and reused, so "ja" and "ja-JP" each get their own set.
        // Every phrase-table key and host-string key is resolved with an empty fallback, and the
        // ideographs found are collected.
        return BookmarkOwnHanSets.GetOrAdd(code, _ =>
        {
            var set = new HashSet<char>();
            foreach (var key in BookmarkPhraseTable.Value.Keys.Concat(BookmarkHostStrings.All.Keys))
            {
                foreach (var ch in BookmarkResolve(key, ""))
                {
                    if (ch >= '\u4E00' && ch <= '\u9FFF')
                    {
                        set.Add(ch);
                    }
                }
            }

            return set;
        });
    }

    static string? BookmarkJoinedText(string piece)
    {
        string? best = null;
        var bestResidual = int.MaxValue;
        // Both halves of a cut must be readable. The right half is evaluated only after the left
        // succeeds, which saves recursive work. The cut with the lowest residue wins, and the loop
        // stops at zero.
        foreach (var cut in BookmarkJoinedCuts(piece))
        {
            var left = BookmarkPieceOrPlain(piece[..cut]);
            var right = left is null ? null : BookmarkPieceOrPlain(piece[cut..]);
            if (right is null)
            {
                continue;
            }

            // Letters or digits meeting across the cut keep a space between them.
            var text = left!.Length > 0 && right.Length > 0
                       && char.IsLetterOrDigit(left[^1]) && char.IsLetterOrDigit(right[0])
                ? left + " " + right
                : left + right;
            var residual = BookmarkResidualHan(text);
            if (residual < bestResidual)
            {
                best = text;
                bestResidual = residual;
            }

            if (bestResidual == 0)
            {
                break;
            }
        }

        return best;
    }

    static IEnumerable<int> BookmarkJoinedCuts(string piece)
    {
        // Known prefixes are offered first and only when strictly shorter than the piece, so the
        // right half is never empty.
        foreach (var prefix in BookmarkJoinedPrefixes.Value)
        {
            if (prefix.Length < piece.Length && piece.StartsWith(prefix, StringComparison.Ordinal))
            {
                yield return prefix.Length;
            }
        }

        // Then every position that is followed by a space, middle dot, em dash or fullwidth
        // punctuation, or preceded by a middle dot, closing bracket or fullwidth punctuation, is
        // offered as a cut. Index 0 is excluded, so both halves stay non-empty.
        for (var i = 1; i < piece.Length; i++)
        {
            if (piece[i] is ' ' or '\u00b7' or '\u2014' or '\uff08' or '\uff0b' or '\uff0c' or '\uff1a' or '\uff1b'
                || piece[i - 1] is '\u00b7' or '\u300d' or '\uff09' or '\uff0c' or '\uff1a' or '\uff1b')
            {
                yield return i;
            }
        }
    }

    /// <summary>The translated argument, or the piece itself when no reading is found.</summary>
    internal static string BookmarkArgumentText(string piece)
    {
        return BookmarkArgument(piece) ?? piece;
    }

    /// <summary>Issue message, prefixed with its row name unless the message already starts with it.</summary>
    internal static string BookmarkIssueText(BookmarkIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var message = BookmarkArgumentText(issue.Message);
        var at = issue.RowName;
        // Both the row name and the message are translated before comparing. For example, row "R"
        // with message "R: bad" stays as it is, while "bad" becomes the Row format of "R" and
        // "bad".
        return at is not { Length: > 0 }
            ? message
            : message.StartsWith(BookmarkArgumentText(at), StringComparison.Ordinal)
                ? message
                : BmkF("Design.Bookmark.Issue.Row", BookmarkArgumentText(at), message);
    }

    static string BookmarkIssueTextOf(string? code, string message) => BookmarkArgumentText(message);

    string BookmarkFieldIssueText(string code, string message)
    {
        // Codes starting with "geometry:" are localized by the open panel, falling back to the raw
        // message when there is no panel or it returns null. Any other code only has its message
        // translated.
        return code?.StartsWith("geometry:", StringComparison.Ordinal) == true
            ? _bmkPanel?.LocalizeIssue(code, message) ?? message
            : BookmarkIssueTextOf(code, message);
    }

    internal static string BookmarkStatusWord(BookmarkStatus status, string key)
    {
        // A non-empty word supplied by the status is translated directly. Otherwise the state key
        // "st.<state>" is resolved, using "unknown" when the state is empty, with WordOf as the
        // fallback.
        return status.Word.TryGetValue(key, out var word) && word.Length > 0 ? BookmarkArgumentText(word) : BookmarkResolve(BookmarkParameterResolver.ResourceKey("st." + (status.Of(key) == "" ? "unknown" : status.Of(key))), status.WordOf(key));
    }

    /// <summary>The value column: status word, with the limit note inline unless the layer is
    /// off or unknown.</summary>
    internal static string BookmarkLayerValue(BookmarkStatus status, string key)
    {
        var word = BookmarkStatusWord(status, key);
        return status.Lim.TryGetValue(key, out var lim) && lim.Length > 0 && status.Of(key) is not ("off" or "unknown")
            ? BmkF("Design.Bookmark.Status.Lim", word, BookmarkArgumentText(lim))
            : word;
    }

    internal static string BookmarkStatusLine(BookmarkStatus status, IReadOnlyList<string>? keys = null)
    {
        // Keeps only the layers the status has, from the given keys or the default status-line
        // layers, and pairs each short layer name with its word. The result is empty when no layer
        // is present.
        return string.Join(BmkT("Design.Bookmark.Arg.ReadingSeparator"), (keys ?? BookmarkParameterResolver.StatusLineLayers).Where(status.Has)
            .Select(k => BmkF("Design.Bookmark.Status.Item", BookmarkResolve(BookmarkParameterResolver.ResourceKey("lay.short." + k), BookmarkParameterResolver.LayerName(k, true)), BookmarkStatusWord(status, k))));
    }

    internal static string BookmarkStatusDetail(BookmarkStatus status, string key)
    {
        // A non-empty reason is appended through the Why format; otherwise only the layer value is
        // shown.
        var reason = status.Why.TryGetValue(key, out var why) && why.Length > 0 ? BookmarkArgumentText(why) : "";
        return reason.Length <= 0 ? BookmarkLayerValue(status, key) : BmkF("Design.Bookmark.Status.Why", BookmarkLayerValue(status, key), reason);
    }

    internal static string BookmarkEvidenceText(BookmarkEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var label = BookmarkArgumentText(BookmarkParameterResolver.RecordLabel(evidence, false));
        // With full false the reason is never read, and only the label is returned.
        var why = full ? BookmarkParameterResolver.RecordWhy(evidence) : "";
        return why.Length <= 0 ? label : BmkF("Design.Bookmark.Evidence.LabelWhy", label, BookmarkArgumentText(why));
    }

    #region Glyphs (saved guide imports)

    void SetBookmarkSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // The entries are copied into a dictionary this class owns, so later changes to the
        // caller's dictionary do not affect it.
        _bmkSavedOutlines = outlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // The digest is "-" when nothing is saved. Otherwise it lists "key:hash" pairs in ordinal
        // key order, so the same outlines always give the same digest whatever order the
        // dictionary holds them in.
        _bmkSavedDigest = _bmkSavedOutlines.Count == 0 ? "-"
            : string.Join(",", _bmkSavedOutlines.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + CadTemplateInstance.Hash(p.Value)));
        // Old cache entries carry the previous digest in their keys and could never match again;
        // clearing them frees the memory they hold.
        lock (_bmkTextGate) _bmkTextCache.Clear();
    }

    string BookmarkTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The key combines font and text when the name is on ("-" when off), a fonts-available
        // flag, and the saved digest. For example, "F:Hi|a|-".
        return (BookmarkParameterResolver.NameOn(values) ? BookmarkParameterResolver.NameFont(values) + ":" + BookmarkParameterResolver.NameText(values) : "-")
               + "|" + (BookmarkFontsUnavailable ? "u" : "a") + "|" + _bmkSavedDigest;
    }

    /// <summary>
    /// Read-only lookup: it never builds a bundle, and returns null when text is off or not yet
    /// cached.
    /// </summary>
    BookmarkTextBundle? BookmarkTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!BookmarkParameterResolver.TextOn(values))
        {
            return null;
        }

        var key = BookmarkTextKey(values);
        lock (_bmkTextGate)
        {
            return _bmkTextCache.TryGetValue(key, out var cached) ? cached : null;
        }
    }

    async Task<BookmarkTextBundle?> BookmarkTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        if (!BookmarkParameterResolver.TextOn(values))
        {
            return null;
        }

        // The cache is checked under the lock, but glyphs are built outside it because an await
        // cannot sit inside a lock. Two calls for the same key may both build, and the later store
        // wins.
        var key = BookmarkTextKey(values);
        lock (_bmkTextGate)
        {
            if (_bmkTextCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // A fresh outline dictionary is handed to the glyph call and kept in the bundle together
        // with the returned lines.
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var lines = await EmbossToolLineGlyphsAsync(1, BookmarkParameterResolver.NameText(values),
            BookmarkParameterResolver.NameFont(values), outlines, token).ConfigureAwait(true);
        var bundle = new BookmarkTextBundle(lines, outlines);
        lock (_bmkTextGate)
        {
            // When the cache grows past SplitCollarFrozenScopeLimit entries it is cleared
            // wholesale before the new bundle is stored.
            if (_bmkTextCache.Count > SplitCollarFrozenScopeLimit)
            {
                _bmkTextCache.Clear();
            }

            _bmkTextCache[key] = bundle;
        }

        return bundle;
    }
    #endregion
}
