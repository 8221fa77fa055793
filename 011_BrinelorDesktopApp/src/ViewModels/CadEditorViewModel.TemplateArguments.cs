/*
 * Renders engine message pieces of three templates into the interface language, and returns null
 * when a piece cannot be fully rendered. Each renderer first tries an exact phrase. It then tries
 * a split at punctuation whose parts must all render through the same method, and then placeholder
 * frames turned into anchored regular expressions whose captures are rendered recursively. The
 * stencil renderer works differently: it scores candidate renderings by how many Han characters
 * they leave, memoises results per language and piece, and falls back to cutting the piece in two.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Argument renderers of the shim-wedge, sponge-rack and stencil templates: one argument piece of
// an engine message in the user's language, or null when no form is recognised. They follow the
// sibling renderers (SoapDishArgument, KnobPullArgument, EmbossToolArgument).
public sealed partial class CadEditorViewModel : ObservableObject
{
    // ---- Shim wedge ----

    // Every wording table of the engine; fragment keys are the lowercase dotted ones, codes
    // (C-SHW-…, N-…) are whole messages.
    private static IEnumerable<KeyValuePair<string, string>> ShimWedgeAllPhrases =>
        ShimWedgeParameterResolver.Phrases.Concat(ShimWedgeParameterResolver.FixPhrases).Concat(ShimWedgeParameterResolver.SwitchPhrases);

    /// <summary>
    /// A key counts as a fragment when its first character is lowercase; an empty key never does,
    /// which also keeps key[0] in range.
    /// </summary>
    private static bool IsShimWedgeFragment(string key) => key.Length > 0 && char.IsLower(key[0]);

    internal static string? ShimWedgeArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        // The tables are searched in the order ShimWedgeAllPhrases concatenates them, so the first
        // matching key wins.
        foreach (var (key, value) in ShimWedgeAllPhrases)
        {
            // Only placeholder-free fragments are matched whole, since a value with braces is a
            // frame and is handled by the pattern loop further down.
            if (IsShimWedgeFragment(key) && value == piece && !value.Contains('{', StringComparison.Ordinal))
                return UiTexts["ShimWedge.Arg." + key];
        }
        // A top-level split is taken only when every peer renders.
        foreach (var (punct, sep) in new (string Punct, string Separator)[] { ("；", "ShimWedge.Arg.ClauseSeparator"), ("、", "StorageLabel.Rules.NameSeparator") })
        {
            // "；" is tried before "、", so when both would split successfully the clause split is
            // the one returned.
            if (KnobPullTopLevelSplit(piece, punct) is { Length: > 1 } raw
                && raw.Select(ShimWedgeArgument).ToArray() is { } parts && parts.All(i => i is not null))
                return string.Join(UiTexts[sep], parts!);
        }
        foreach (var (key, frame) in ShimWedgeSubPhrases.Value)
        {
            // The frame's {n} placeholders become lazy "(.+?)" groups between escaped literal
            // text, anchored at both ends, so a frame "A{0}B{1}" becomes ^A(.+?)B(.+?)$; each
            // regex is built once per frame and cached, and a match running past 200 ms throws
            // RegexMatchTimeoutException.
            var match = ShimWedgePhrasePatterns.GetOrAdd(frame, f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)))
                .Match(piece);
            if (!match.Success) continue;
            // Group 0 is the whole match and is skipped; each capture is rendered recursively and,
            // when it cannot be rendered, kept as written so the frame can still be filled.
            var args = match.Groups.Cast<Group>().Skip(1).Select(g => ShimWedgeArgument(g.Value) ?? g.Value).ToArray();
            // The first frame that matches wins, so the order of ShimWedgeSubPhrases decides
            // between overlapping forms.
            return UiTexts.Format("ShimWedge.Arg." + key, args);
        }
        // Han text with no known form gives null; plain text (numbers, units) passes as it is.
        return ShimWedgeHan.IsMatch(piece) ? null : piece;
    }

    // ---- Sponge rack (SoapDishArgument form) ----

    internal static string? SpongeRackArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        // An exact, placeholder-free fragment gives its key; when nothing matches, FirstOrDefault
        // yields a default pair whose Key is null.
        var whole = SpongeRackParameterResolver.Fragments
            .FirstOrDefault(p => p.Value == piece && !p.Value.Contains("{0}", StringComparison.Ordinal)).Key;
        if (whole is not null) return UiTexts["SpongeRack.Arg." + whole];
        // Numbered part fragments render with the number in invariant digits; a number of zero or
        // less skips this form.
        if (SpongeRackParameterResolver.PartFragment(piece) is var (carrier, number) && number > 0)
            return UiTexts.Format("SpongeRack.Arg." + carrier, number.ToString(CultureInfo.InvariantCulture));
        // Unlike the shim wedge renderer, "、" is tried before "；" here.
        foreach (var (punct, sep) in new (string Punct, string Separator)[] { ("、", "StorageLabel.Rules.NameSeparator"), ("；", "SpongeRack.Arg.ClauseSeparator") })
        {
            if (KnobPullTopLevelSplit(piece, punct) is { Length: > 1 } raw
                && raw.Select(SpongeRackArgument).ToArray() is { } parts && parts.All(i => i is not null))
                return string.Join(UiTexts[sep], parts!);
        }
        // Only phrases whose keys start with "field." act as frames.
        foreach (var (key, frame) in SpongeRackParameterResolver.Phrases.Where(p => p.Key.StartsWith("field.", StringComparison.Ordinal)))
        {
            var match = SpongeRackPhrasePatterns.GetOrAdd(frame, f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)))
                .Match(piece);
            if (!match.Success) continue;
            var args = match.Groups.Cast<Group>().Skip(1).Select(g => SpongeRackArgument(g.Value) ?? g.Value).ToArray();
            return UiTexts.Format("SpongeRack.Arg." + key, args);
        }
        // Unlike the shim wedge renderer, unmatched text never passes through unchanged.
        return null;
    }

    // ---- Stencil (EmbossToolArgument form) ----

    internal static string? StencilArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        // An exact indexed phrase is resolved directly, before the language check, so it applies
        // to a Chinese interface too.
        if (StencilPhraseIndex.Value.TryGetValue(piece, out var key)) return StencilResolve(key, piece);
        // For a Chinese interface the source phrases are already in the display language.
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return null;
        // Results are memoised per interface language, since the same piece renders differently in
        // each language.
        var cacheKey = (UiTexts.LanguageCode, piece);
        if (StencilArgumentMemo.TryGetValue(cacheKey, out var memo)) return memo;
        // A null placeholder is stored before the work starts, so a nested call for the same piece
        // and language during this computation finds it and returns null instead of computing
        // again.
        StencilArgumentMemo[cacheKey] = null!;
        string? best = null;
        var bestLeft = int.MaxValue;
        // Each separator present splits the piece at every occurrence; a split counts only when
        // every part renders, and the parts are joined with that separator's rendered text.
        foreach (var (sep, sepKey) in new[] { ("；", "Design.Stencil.Arg.ClauseSeparator"), ("、", "Design.Stencil.Arg.ListSeparator"), ("＋", "Design.Stencil.Arg.PlusSeparator") })
        {
            if (!piece.Contains(sep, StringComparison.Ordinal)) continue;
            var pieces = piece.Split(sep).Select(StencilPieceOrPlain).ToArray();
            if (pieces.All(p => p != null)) OfferStencilCut(string.Join(StencilResolve(sepKey, sep), pieces), ref best, ref bestLeft);
        }
        // Later strategies run only while the best candidate still leaves Han characters; a
        // candidate with none ends the search.
        if (bestLeft > 0)
        {
            foreach (var text in StencilPatternTexts(piece))
            {
                OfferStencilCut(text, ref best, ref bestLeft);
                if (bestLeft == 0) break;
            }
        }
        // Two-way cutting runs last, only when no earlier candidate removed every Han character.
        if (bestLeft > 0) OfferStencilCut(StencilJoinedText(piece), ref best, ref bestLeft);
        // The whole memo is cleared once it holds 8192 entries, which bounds its size.
        if (StencilArgumentMemo.Count >= 8192) StencilArgumentMemo.Clear();
        // best may still be null here, so a failed rendering is memoised as well.
        StencilArgumentMemo[cacheKey] = best!;
        return best;
    }

    /// <summary>
    /// A candidate replaces the best only when it leaves strictly fewer Han characters, so on a tie
    /// the earlier strategy keeps priority; null candidates are ignored.
    /// </summary>
    private static void OfferStencilCut(string? text, ref string? best, ref int bestLeft)
    {
        if (text is null) return;
        var left = StencilHanCount(text);
        if (left < bestLeft) { best = text; bestLeft = left; }
    }

    /// <summary>
    /// Counts characters in U+4E00–U+9FFF, the CJK Unified Ideographs block, as the measure of text
    /// left unrendered.
    /// </summary>
    private static int StencilHanCount(string text) => text.Count(c => c is >= '\u4E00' and <= '\u9FFF');

    // Cuts the piece in two at each boundary, renders both halves and keeps the join that leaves
    // the fewest Han characters.
    private static string? StencilJoinedText(string piece)
    {
        string? best = null;
        var bestLeft = int.MaxValue;
        // Cut positions are the lengths of known prefixes the piece starts with (each shorter than
        // the piece). They also include every index from 1 to length−1 that sits before a space or
        // listed punctuation, or after a closing mark, so neither half is ever empty.
        var cuts = StencilJoinedPrefixes.Value.Where(p => p.Length < piece.Length && piece.StartsWith(p, StringComparison.Ordinal)).Select(p => p.Length)
            .Concat(Enumerable.Range(1, Math.Max(0, piece.Length - 1)).Where(i => piece[i] is ' ' or '·' or '—' or '（' or '＋' or '，' or '：' or '；'
                || piece[i - 1] is '·' or '」' or '）' or '，' or '：' or '；'));
        foreach (var cut in cuts)
        {
            // A cut counts only when both halves render.
            if (StencilPieceOrPlain(piece[..cut]) is not { } head || StencilPieceOrPlain(piece[cut..]) is not { } tail) continue;
            // A space is inserted only when letters or digits would otherwise touch, so "Slot" and
            // "3" join as "Slot 3", while "Slot" and "（3）" join directly.
            var joined = head.Length > 0 && tail.Length > 0 && char.IsLetterOrDigit(head[^1]) && char.IsLetterOrDigit(tail[0]) ? head + " " + tail : head + tail;
            OfferStencilCut(joined, ref best, ref bestLeft);
            if (bestLeft == 0) break;
        }
        return best;
    }
}
