/*
 * Turns Chinese emboss-tool argument, issue, status and evidence strings into the current UI
 * language, and builds the glyph outlines for the tool's text lines. EmbossToolArgument first
 * looks for a whole-phrase match. If there is none, it builds candidates by splitting on
 * full-width separators, by regex patterns and by two-way cuts, and recurses through
 * EmbossToolPieceOrPlain. It keeps the candidate with the fewest Han characters that are foreign
 * to the language and memoizes the result per language. Text bundles and shaped outlines are
 * cached under _emtTextGate. The bundle key includes a digest of the saved outlines, which serve
 * as the fallback when no font face is available.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Shared empty set, so for non-Japanese languages every Han character in a candidate counts as
    /// residual.
    /// </summary>
    private static readonly HashSet<char> EmbossToolNoOwnHan = new();

    /// <summary>
    /// Runs lazily, one pattern at a time, so a caller that breaks early stops the remaining regex
    /// matches and formats.
    /// </summary>
    private static IEnumerable<string> EmbossToolPatternTexts(string piece)
    {
        foreach (var (re, key, argc) in EmbossToolPatternIndex.Value)
        {
            var match = re.Match(piece);
            if (!match.Success)
            {
                continue;
            }

            // Groups are named a0, a1, …; each matched group is translated with a raw-text
            // fallback, and each unmatched group becomes an empty string.
            var args = new object[argc];
            for (var i = 0; i < argc; i++)
            {
                args[i] = match.Groups["a" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)] is { Success: true } g
                    ? EmbossToolArgumentText(g.Value)
                    : "";
            }

            // The resource phrase for the key is the fallback format when the current language has
            // no entry.
            var format = EmbossToolResolve(key, TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases[key]);
            string text;
            try
            {
                text = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A format that does not fit the argument count is skipped rather than ending the
                // search.
                continue;
            }

            yield return text;
        }
    }

    /// <summary>
    /// Returns null when nothing translates. Callers that need text use EmbossToolArgumentText,
    /// which falls back to the input.
    /// </summary>
    internal static string EmbossToolArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }

        if (EmbossToolPhraseIndex.Value.TryGetValue(piece, out var key))
        {
            return EmbossToolResolve(key, piece);
        }

        // Chinese UI gets only exact phrase matches; every composed translation below is skipped.
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Short pose names drop their parenthetical from the resolved text, e.g. "Name (detail)"
        // becomes "Name".
        if (EmbossToolPoseShortIndex.Value.TryGetValue(piece, out var shortKey))
        {
            return EmbossToolShortName(EmbossToolResolve(shortKey, piece));
        }

        // The memo is keyed by language as well as text, so switching UI language never reuses
        // another language's result.
        var cacheKey = (UiTexts.LanguageCode, piece);
        if (EmbossToolArgumentMemo.TryGetValue(cacheKey, out var memo))
        {
            return memo;
        }

        // 未命中记一次阴性缓存
        EmbossToolArgumentMemo[cacheKey] = null;

        // bestLeft starts at int.MaxValue so the first candidate is always recorded; best and
        // bestLeft are updated through ref.
        string best = null;
        var bestLeft = int.MaxValue;

        // A separator counts only if it occurs in the piece. Every part must translate or pass
        // through Han-free, and the parts are rejoined with the localized form of the separator.
        foreach (var (sep, sepKey) in new[] { ("；", "Design.EmbossTool.Arg.ClauseSeparator"), (" · ", "Design.EmbossTool.Arg.ReadingSeparator"), ("、", "Design.EmbossTool.Arg.ListSeparator"), ("＋", "Design.EmbossTool.Arg.PlusSeparator") })
        {
            if (!piece.Contains(sep, StringComparison.Ordinal))
            {
                continue;
            }

            var pieces = piece.Split(sep).Select(EmbossToolPieceOrPlain).ToArray();
            if (pieces.All(p => p != null))
            {
                KeepFewestResidualHan(string.Join(EmbossToolResolve(sepKey, sep), pieces), ref best, ref bestLeft);
            }
        }

        // Pattern and cut searches run only while the best candidate still has residual Han,
        // because both can recurse deeply.
        if (bestLeft > 0)
        {
            foreach (var text in EmbossToolPatternTexts(piece))
            {
                KeepFewestResidualHan(text, ref best, ref bestLeft);
                if (bestLeft == 0)
                {
                    break;
                }
            }
        }

        if (bestLeft > 0)
        {
            KeepFewestResidualHan(EmbossToolJoinedText(piece), ref best, ref bestLeft);
        }

        // Once 8192 entries are reached, the whole memo is dropped at once rather than trimmed.
        if (EmbossToolArgumentMemo.Count >= 8192)
        {
            EmbossToolArgumentMemo.Clear();
        }

        EmbossToolArgumentMemo[cacheKey] = best;
        return best;
    }

    /// <summary>返回分段的译文//无汉字的分段原样返回//译不出时返回 null</summary>
    private static string EmbossToolPieceOrPlain(string piece)
    {
        // The three punctuation pieces map straight to their localized separators. Any other piece
        // recurses into EmbossToolArgument; Han-free text such as digits passes through unchanged.
        var result = piece switch
        {
            "：" => EmbossToolResolve("Design.EmbossTool.Arg.ColonSeparator", piece),
            "；" => EmbossToolResolve("Design.EmbossTool.Arg.ClauseSeparator", piece),
            "，" => EmbossToolResolve(TorviNia.Core.Templates.EmbossToolParameterResolver.ResourceKey("st.itemSep"), piece),
            _ => EmbossToolArgument(piece) is var translated && translated != null ? translated
                : EmbossToolHanCount(piece) == 0 ? piece
                : null,
        };

        // 只剥半角空格//剥后再译//译文放回原来的空格之间
        var trimmed = piece.Trim(' ');
        // Retried only when the untrimmed piece failed and trimming removed something. For
        // example, "  X " trims to "X", at is 2, and the result keeps "  " before and " " after
        // the translation.
        if (result == null && trimmed.Length != 0 && trimmed.Length != piece.Length && EmbossToolPieceOrPlain(trimmed) is { } inner)
        {
            var at = piece.IndexOf(trimmed, StringComparison.Ordinal);
            return piece[..at] + inner + piece[(at + trimmed.Length)..];
        }

        return result;
    }

    /// <summary>截掉第一个括注及其后的内容</summary>
    private static string EmbossToolShortName(string text)
    {
        // A parenthesis at index 0 (cut 0) or no parenthesis (cut -1) leaves the text unchanged.
        var cut = text.IndexOfAny(new[] { '（', '(' });
        return cut <= 0 ? text : text[..cut].TrimEnd();
    }

    /// <summary>
    /// Counts only U+4E00–U+9FFF; kana, punctuation and ideographs outside that block are not
    /// counted.
    /// </summary>
    private static int EmbossToolHanCount(string text)
    {
        var n = 0;
        foreach (var c in text)
        {
            if (c is >= '\u4E00' and <= '\u9FFF')
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>统计不属于当前语言自身用字的汉字个数</summary>
    private static int EmbossToolResidualHan(string text)
    {
        // Characters in the current language's own set are excluded, so Japanese kanji found in
        // its own resources are not penalized.
        var own = EmbossToolOwnHan();
        var n = 0;
        foreach (var c in text)
        {
            if (c is >= '\u4E00' and <= '\u9FFF' && !own.Contains(c))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// For ja* languages the set is built once per language code. It holds every character in
    /// U+4E00–U+9FFF that appears in any resolved resource phrase or host string, and an empty
    /// fallback keeps unresolved keys from adding Chinese characters.
    /// </summary>
    private static HashSet<char> EmbossToolOwnHan()
    {
        var language = UiTexts.LanguageCode;
        return language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            ? EmbossToolOwnHanSets.GetOrAdd(language, _ =>
                [
                    .. TorviNia.Core.Templates.EmbossToolParameterResolver.ResourcePhrases.Keys.Concat(EmbossToolHostStrings.All.Keys)
                        .SelectMany(key => EmbossToolResolve(key, ""))
                        .Where(c => c is >= '\u4E00' and <= '\u9FFF'),
                ])
            : EmbossToolNoOwnHan;
    }

    /// <summary>在各切位把整串分成前后两段分别翻译再接起来//取残留汉字最少的那一种</summary>
    private static string EmbossToolJoinedText(string piece)
    {
        // Returns null when no cut gives two translatable halves.
        string best = null;
        var bestResidual = int.MaxValue;
        foreach (var cut in EmbossToolJoinedCuts(piece))
        {
            var head = EmbossToolPieceOrPlain(piece[..cut]);
            if (head == null)
            {
                continue;
            }

            var tail = EmbossToolPieceOrPlain(piece[cut..]);
            if (tail == null)
            {
                continue;
            }

            // A space goes in only between two letters or digits at the seam, e.g. "Deep" +
            // "Relief" gives "Deep Relief", while "Deep" + "·x" stays unspaced.
            var joined = head.Length > 0 && tail.Length > 0 && char.IsLetterOrDigit(head[^1]) && char.IsLetterOrDigit(tail[0])
                ? head + " " + tail
                : head + tail;
            var residual = EmbossToolResidualHan(joined);
            if (residual < bestResidual)
            {
                best = joined;
                bestResidual = residual;
            }

            // A zero-residual join cannot be beaten, so later cuts are not tried.
            if (bestResidual == 0)
            {
                break;
            }
        }

        return best;
    }

    private static IEnumerable<int> EmbossToolJoinedCuts(string piece)
    {
        // Known prefixes are offered first and only when strictly shorter than the piece, so the
        // tail is never empty.
        foreach (var prefix in EmbossToolJoinedPrefixes.Value)
        {
            if (prefix.Length < piece.Length && piece.StartsWith(prefix, StringComparison.Ordinal))
            {
                yield return prefix.Length;
            }
        }

        // Starting at 1 keeps both halves non-empty. The cut falls before a separator-like
        // character or just after a closing bracket or punctuation mark.
        for (var i = 1; i < piece.Length; i++)
        {
            var cut = piece[i] is ' ' or '·' or '—' or '（' or '＋' or '，' or '：' or '；'
                || piece[i - 1] is '·' or '」' or '）' or '，' or '：' or '；';
            if (cut)
            {
                yield return i;
            }
        }
    }

    /// <summary>译不出时原样返回</summary>
    internal static string EmbossToolArgumentText(string piece) => EmbossToolArgument(piece) ?? piece;

    /// <summary>检视器把一条阻塞原因译成当前语言</summary>
    internal static string EmbossToolIssueText(EmbossToolIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return EmbossToolIssueTextOf(issue.Code, issue.Message);
    }

    private static string EmbossToolIssueTextOf(string code, string message)
    {
        return EmbossToolArgumentText(message);
    }

    /// <summary>
    /// Codes starting with "geometry:" are localized by the panel; the raw message is used when
    /// there is no panel or it returns null.
    /// </summary>
    private string EmbossToolFieldIssueText(string code, string message)
    {
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
        {
            return _emtPanel?.LocalizeIssue(code, message) ?? message;
        }

        return EmbossToolIssueTextOf(code, message);
    }

    /// <summary>维度的状态词//没有自带译词时按状态值取资源//缺值时落「unknown」那一档</summary>
    internal static string EmbossToolStatusWord(EmbossToolStatus status, string key)
    {
        // A non-empty word carried by the status wins. Otherwise the key is built from the state
        // value, with "unknown" when the value is missing, and WordOf is the fallback text.
        return status.Word.TryGetValue(key, out var th) && th.Length > 0
            ? EmbossToolArgumentText(th)
            : EmbossToolResolve(TorviNia.Core.Templates.EmbossToolParameterResolver.ResourceKey("st." + status.Value.GetValueOrDefault(key, "unknown")), status.WordOf(key));
    }

    internal static string EmbossToolStatusText(EmbossToolStatus status, string key)
    {
        var word = EmbossToolStatusWord(status, key);
        // The limit is appended only when a non-empty limit exists and the state is neither "off"
        // nor "unknown"; a missing value gives null, which passes the check.
        var limited = status.Lim.TryGetValue(key, out var lim) && lim.Length > 0
            && status.Value.GetValueOrDefault(key) is not ("off" or "unknown");
        return limited
            ? EmtF("Design.EmbossTool.Status.Lim", new object[] { word, EmbossToolArgumentText(lim) })
            : word;
    }

    internal static string EmbossToolStatusLine(EmbossToolStatus status, IReadOnlyList<string> keys = null)
    {
        // Layers the status does not have are skipped. Each item pairs the short layer name with
        // its status word, and items are joined with the localized reading separator.
        return string.Join(
            EmtT("Design.EmbossTool.Arg.ReadingSeparator"),
            (keys ?? EmbossToolParameterResolver.StatusLineLayers)
                .Where(k => status.Has(k))
                .Select(k => EmtF("Design.EmbossTool.Status.Item", new object[]
                {
                    EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("lay.short." + k), EmbossToolParameterResolver.LayerName(k, true)),
                    EmbossToolStatusWord(status, k),
                })));
    }

    internal static string EmbossToolStatusDetail(EmbossToolStatus status, string key)
    {
        // A non-empty reason wraps the full status text; without one, the status text is returned
        // alone.
        var why = status.Why.TryGetValue(key, out var reason) && reason.Length > 0 ? EmbossToolArgumentText(reason) : "";
        return why.Length > 0
            ? EmtF("Design.EmbossTool.Status.Why", new object[] { EmbossToolStatusText(status, key), why })
            : EmbossToolStatusText(status, key);
    }

    internal static string EmbossToolEvidenceText(EmbossToolEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label key combines kind and state, with RecordLabel as fallback text. The reason is
        // added only when full is true and non-empty.
        var label = EmbossToolResolve(
            EmbossToolParameterResolver.ResourceKey("rec." + evidence.Kind + "." + evidence.State),
            EmbossToolParameterResolver.RecordLabel(evidence, false));
        var why = full ? EmbossToolParameterResolver.RecordWhy(evidence) : "";
        return why.Length > 0
            ? EmtF("Design.EmbossTool.Evidence.LabelWhy", new object[] { label, EmbossToolArgumentText(why) })
            : label;
    }

    private void SetEmbossToolSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline> outlines)
    {
        // The input is copied into an ordinal dictionary, so later changes to the caller's
        // dictionary do not affect it; null becomes an empty dictionary.
        _emtSavedOutlines = outlines == null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // The digest lists key:hash pairs in ordinal key order, so equal outline sets give equal
        // digests whatever their insertion order; "-" marks an empty set.
        _emtSavedDigest = _emtSavedOutlines.Count == 0
            ? "-"
            : string.Join(",", _emtSavedOutlines
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + CadTemplateInstance.Hash(p.Value)));
        // Bundles may have been built from the previous saved outlines, so all of them are
        // dropped.
        lock (_emtTextGate)
        {
            _emtTextCache.Clear();
        }
    }

    private string EmbossToolTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Each text line contributes "font:text" when it is on and "-" when it is off. The
        // font-availability flag and the saved-outline digest complete the key.
        var lines = EmbossToolTemplateDefinition.TextLines.Select(n => EmbossToolParameterResolver.LineOn(values, n)
            ? EmbossToolParameterResolver.LineFont(values, n) + ":" + EmbossToolParameterResolver.LineText(values, n)
            : "-");
        return string.Join("|", lines) + "|" + (EmbossToolFontsUnavailable ? "u" : "a") + "|" + _emtSavedDigest;
    }

    /// <summary>
    /// Only reads the cache and never shapes, so it returns null both when text is off and when no
    /// bundle has been built yet.
    /// </summary>
    private EmbossToolTextBundle EmbossToolTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!EmbossToolParameterResolver.TextOn(values))
        {
            return null;
        }

        var key = EmbossToolTextKey(values);
        lock (_emtTextGate)
        {
            return _emtTextCache.TryGetValue(key, out var bundle) ? bundle : null;
        }
    }

    private async Task<EmbossToolTextBundle> EmbossToolTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        if (!EmbossToolParameterResolver.TextOn(values))
        {
            return null;
        }

        var key = EmbossToolTextKey(values);
        lock (_emtTextGate)
        {
            if (_emtTextCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // Shaping runs outside the lock. Two concurrent calls with the same key may both build,
        // and the last one to store its bundle wins.
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var lines = new HandStampTextGlyphs[3];
        foreach (var line in EmbossToolTemplateDefinition.TextLines)
        {
            if (EmbossToolParameterResolver.LineOn(values, line))
            {
                lines[line] = await EmbossToolLineGlyphsAsync(
                    line,
                    EmbossToolParameterResolver.LineText(values, line),
                    EmbossToolParameterResolver.LineFont(values, line),
                    outlines,
                    token);
            }
        }

        var bundle = new EmbossToolTextBundle(lines[1], lines[2], outlines);
        lock (_emtTextGate)
        {
            // When the count passes SplitCollarFrozenScopeLimit, the whole cache is cleared before
            // the new bundle is stored.
            if (_emtTextCache.Count > SplitCollarFrozenScopeLimit)
            {
                _emtTextCache.Clear();
            }

            _emtTextCache[key] = bundle;
        }

        return bundle;
    }

    private async Task<HandStampTextGlyphs> EmbossToolLineGlyphsAsync(int line, string text, string font, Dictionary<string, TemplateTextOutline> outlines, CancellationToken token)
    {
        // The limit counts runes, not UTF-16 units, so a surrogate pair counts once; empty or
        // over-long text gives a null line.
        var runes = text.EnumerateRunes().ToList();
        if (runes.Count == 0 || runes.Count > 32)
        {
            return null;
        }

        var family = EmbossToolTemplateDefinition.FontFamily(font);
        // Control characters stop the line before any font lookup; each distinct one is reported
        // once as missing.
        var controls = runes
            .Where(r => Rune.IsControl(r))
            .Select(r => r.ToString())
            .Distinct()
            .Select(s => HandStampMissingGlyph.Of(s, "missing"))
            .ToArray();
        if (controls.Length != 0)
        {
            return new HandStampTextGlyphs(Array.Empty<HandStampGlyph>(), controls, null, null, family);
        }

        // Distinct reference classes in ordinal order decide which reference slots are shaped.
        var classes = runes
            .Select(r => EmbossToolTemplateDefinition.ReferenceClass(r))
            .Distinct()
            .Order(StringComparer.Ordinal)
            .ToList();

        var face = EmbossToolFontsUnavailable ? null : await EmbossToolFaceAsync(font, token);
        if (face is not null)
        {
            // Whitespace is exempt from the coverage check. Any uncovered rune turns the whole
            // line into missing glyphs with no outlines.
            var uncovered = runes
                .Where(r => !Rune.IsWhiteSpace(r) && !DesktopTemplateFontService.Covers(face, r.ToString()))
                .Select(r => r.ToString())
                .Distinct()
                .Select(s => HandStampMissingGlyph.Of(s, "missing"))
                .ToArray();
            if (uncovered.Length != 0)
            {
                return new HandStampTextGlyphs(Array.Empty<HandStampGlyph>(), uncovered, null, null, family);
            }

            // The main slot gets the full text; each class slot gets the text SlotText derives for
            // it.
            var main = await EmbossToolShapeAsync(face, font, text, token);
            outlines[EmbossToolTemplateDefinition.MainSlot(line)] = main;
            TemplateTextOutline cjk = null;
            TemplateTextOutline lat = null;
            foreach (var cls in classes)
            {
                var slot = EmbossToolTemplateDefinition.ReferenceSlot(line, cls);
                var outline = await EmbossToolShapeAsync(face, font, EmbossToolTemplateDefinition.SlotText(slot, text), token);
                outlines[slot] = outline;
                // The "cjk" class feeds the cjk reference; any other class is passed as the lat
                // reference.
                if (cls == "cjk")
                {
                    cjk = outline;
                }
                else
                {
                    lat = outline;
                }
            }

            return HandStampTextGlyphs.FromOutline(main, cjk, lat, null);
        }

        // 没有可用字体时沿用已保存的轮廓//字族与文字都须一致
        var slots = EmbossToolTemplateDefinition.LineSlots(line, text);
        var mainSlot = EmbossToolTemplateDefinition.MainSlot(line);
        // Saved outlines are reused only when the main slot's text matches exactly and every slot
        // of the line exists with the same font family.
        if (_emtSavedOutlines.TryGetValue(mainSlot, out var saved)
            && saved.Text == text
            && saved.Font.Family == family
            && slots.All(s => _emtSavedOutlines.TryGetValue(s, out var o) && o.Font.Family == family))
        {
            foreach (var slot in slots)
            {
                outlines[slot] = _emtSavedOutlines[slot];
            }

            return HandStampTextGlyphs.FromOutline(
                _emtSavedOutlines[mainSlot],
                _emtSavedOutlines.GetValueOrDefault(EmbossToolTemplateDefinition.ReferenceSlot(line, "cjk")),
                _emtSavedOutlines.GetValueOrDefault(EmbossToolTemplateDefinition.ReferenceSlot(line, "lat")),
                null);
        }

        // With neither a font nor matching saved outlines, each distinct non-whitespace rune is
        // reported once as "nofont".
        return new HandStampTextGlyphs(
            [],
            [.. runes.Where(r => !Rune.IsWhiteSpace(r)).Select(r => r.ToString()).Distinct().Select(s => HandStampMissingGlyph.Of(s, "nofont"))],
            null,
            null,
            family);
    }

    /// <summary>
    /// Outlines are cached by font and text across lines and bundles. Shaping happens outside the
    /// lock, so concurrent calls may both shape the same text.
    /// </summary>
    private async Task<TemplateTextOutline> EmbossToolShapeAsync(DesktopTemplateFontFace face, string font, string text, CancellationToken token)
    {
        lock (_emtTextGate)
        {
            if (_emtOutlineCache.TryGetValue((font, text), out var cached))
            {
                return cached;
            }
        }

        var outline = await _nameplateFonts.ShapeRunesAsync(face, text, 32, token);
        lock (_emtTextGate)
        {
            // Past 256 entries the outline cache is cleared wholesale before the new outline is
            // stored.
            if (_emtOutlineCache.Count > 256)
            {
                _emtOutlineCache.Clear();
            }

            _emtOutlineCache[(font, text)] = outline;
        }

        return outline;
    }
}
