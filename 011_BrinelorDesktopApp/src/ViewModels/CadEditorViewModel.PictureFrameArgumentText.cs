using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PictureFrame;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {

        static readonly Regex PictureFrameHan = new(@"\p{IsCJKUnifiedIdeographs}", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        static readonly Regex PictureFrameKana = new(@"[\p{IsHiragana}\p{IsKatakana}]", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>The catalogue key for a translatable argument.</summary>
        internal static string PictureFrameArgKey(string fragment) => "PictureFrame.Arg." + fragment;

        /// <summary>The app's shared wording for one enumeration fragment.</summary>
        static string PictureFrameFragmentText(string fragment) => UiTexts[PictureFrameArgKey(fragment)];

        /// <summary>A <see cref="PictureFrameArgKey"/> argument that is an enumeration fragment (lower
        /// case) as against a template value (upper case).</summary>
        static bool IsPictureFrameFragment(string key) => key.Length > 0 && char.IsLower(key[0]);

        /// <summary>The catalogue key for a recorded crop condition.</summary>
        internal static string PictureFrameConditionKey(string key) => "PictureFrame.Evidence.Cond." + key;

        /// <summary>The catalogue key for a condition group, <c>use</c> when the group is unknown.</summary>
        internal static string PictureFrameConditionGroupKey(string group)
            => "PictureFrame.Evidence.Group." + (PictureFrameConditionGroups.TryGetValue(group, out var k) ? k : "use");

        static string PictureFrameFragmentKey(string piece) =>
            PictureFrameFixedFragments.Value.TryGetValue(piece, out var k) ? PictureFrameArgKey(k)
            : PictureFrameTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1 is { } cond
                ? PictureFrameConditionKey(cond)
                : PictureFrameConditionGroups.ContainsKey(piece) ? PictureFrameConditionGroupKey(piece) : null;

        static (string Value, bool Ok) PictureFrameArgumentResult(string piece)
        {
            // Null or empty input resolves to no text yet counts as usable, so an empty slot does
            // not mark its phrase as untranslated.
            if (string.IsNullOrEmpty(piece)) return (null, true);
            // The cache key is the language and the value, not the fresh string instance — the issue
            // strings this resolves recur across re-assessments.
            var key = (UiTexts.LanguageCode, piece);
            if (PictureFrameArgumentCache.TryGetValue(key, out var hit)) return hit;
            var result = PictureFrameArgumentCore(piece);
            // The cache is emptied wholesale past 8192 entries rather than trimmed, which keeps it
            // bounded whatever messages arrive; the next lookups simply recompute.
            if (PictureFrameArgumentCache.Count > 8192) PictureFrameArgumentCache.Clear();
            // Stores the result even when it is not usable, so a failing piece is not recomputed
            // on every re-assessment in the same language.
            return PictureFrameArgumentCache[key] = result;
        }

        /// <summary>One argument, resolved exactly once: the translated text, whether it is usable, and
        /// whether it counts as a translation.</summary>
        static (string Value, bool Ok, bool Translated) PictureFramePart(string raw)
        {
            var (v, ok) = PictureFrameArgumentResult(raw);
            // Han text without kana that nothing resolved is not a reading of known prose; any other
            // unresolved value is passed through untouched.
            var translated = PictureFrameHan.IsMatch(raw) && !PictureFrameKana.IsMatch(raw);
            // Usable means a resolved value, or an unresolved value that is not bare Han text;
            // translated uses the resolver's own flag when something resolved, otherwise the same
            // Han test.
            return (v ?? raw, v != null || !translated, (v != null) ? ok : !translated);
        }

        static (string Value, bool Ok) PictureFrameArgumentCore(string piece)
        {
            // Fixed fragments win over condition texts, and condition texts over group names,
            // because the lookup tries them in that order.
            if (PictureFrameFragmentKey(piece) is { } key)
                return (UiTexts[key], true);

            string fallback = null;
            // A compound is told apart from its parts by the separator that joined them, so resolve it
            // with the glyphs the writer used. Ideographic comma 、 is tried last.
            if (PictureFrameSentence(PictureFrameTopLevelSplit(piece, "；"), "；", p => string.Join(UiTexts["PictureFrame.Arg.ClauseSeparator"], p), true, ref fallback) is { } resolved)
                return (resolved, true);
            if (PictureFrameSentence(PictureFrameTopLevelSplit(piece, " · "), " · ", p => string.Join(UiTexts["PictureFrame.Arg.ReadingSeparator"], p), true, ref fallback) is { } reading)
                return (reading, true);
            if (PictureFrameSentence(PictureFrameTopLevelSplit(piece, "、"), "、", p => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], p), true, ref fallback) is { } list)
                return (list, true);
            // A pair is accepted only when the separator splits the piece into exactly two
            // top-level halves; any other count is not treated as a pair.
            var pair = PictureFrameTopLevelSplit(piece, PictureFramePairSeparator.Value);
            if (PictureFrameSentence(pair is { Length: 2 } ? pair : null, null, p => UiTexts.Format("PictureFrame.Arg.pair", p[0], p[1]), false, ref fallback) is { } pairStr)
                return (pairStr, true);

            var subPhrase = PictureFrameSubPhrase(piece);
            // A sub-phrase is returned straight away only when every slot translated; a partial
            // reading is held back until every other strategy has failed.
            if (subPhrase is { Ok: true } whole)
                return whole;

            if (PictureFrameEmbeddedSentence(piece) is { } embedded)
                return (embedded, true);

            if (PictureFrameSentence(PictureFrameTopLevelSplit(piece, PictureFrameParameterResolver.Phrase("st.itemSep")), null, p => string.Join(UiTexts["PictureFrame.Arg.st.itemSep"], p), false, ref fallback) is { } items)
                return (items, true);

            if (PictureFrameSuffixSplit(piece) is { } suffixed)
                return (suffixed, true);

            // A partial split reading from the separator attempts beats the partial sub-phrase,
            // and is returned as not usable.
            if (fallback != null) return (fallback, false);
            // With nothing resolved at all, the value is null and not usable, so callers fall back
            // to the raw piece.
            return subPhrase ?? (null, false);
        }

        // Joins split parts when every part resolves: a merge over the separator wins first; a
        // join whose parts are not all translations is kept only as the first fallback.
        static string PictureFrameSentence(string[] parts, string separator, Func<string[], string> join, bool keepFallback, ref string fallback)
        {
            if (parts is null || parts.Length <= 1) return null;
            if (separator is not null && PictureFrameMergedSplit(parts, separator) is { } merged) return join(merged);
            var tagged = parts.Select(PictureFramePart).ToArray();
            if (!tagged.All(i => i.Ok)) return null;
            var composed = join(tagged.Select(i => i.Value).ToArray());
            if (tagged.All(i => i.Translated)) return composed;
            if (keepFallback && fallback is null) fallback = composed;
            return null;
        }

        static string[] PictureFrameMergedSplit(string[] parts, string separator)
        {
            var n = parts.Length;
            // Bounded guard: the search is quadratic in the number of parts.
            if (n > 8) return null;
            // For every prefix, the fewest translated pieces that cover it; the whole as one piece is
            // not a split.
            var bestLen = new List<string>[n + 1];
            bestLen[0] = [];
            for (int stop = 1; stop <= n; stop++)
            for (int start = 0; start < stop; start++)
            {
                var cand = bestLen[start];
                // Skips a range that cannot start from a covered prefix, the whole message taken
                // as a single piece, and any range that cannot give a strictly shorter cover than
                // the one already stored for this prefix end.
                if (cand == null || (start == 0 && stop == n) || (bestLen[stop] is { Count: var longest } && longest <= cand.Count + 1)) continue;
                // Each candidate range is rejoined with the separator it was split on, so a piece
                // such as "a、b" among parts "a", "b", "c" is looked up in the form the writer
                // produced.
                var (r, _, t) = PictureFramePart(string.Join(separator, parts[start..stop]));
                // Only pieces that count as translations may extend a cover; a pass-through piece
                // would make a split look complete when it is not.
                if (!t) continue;
                bestLen[stop] = [.. cand, r];
            }
            // Null when no cover of more than one translated piece spans every part, for example
            // when the last part never translates.
            return bestLen[n]?.ToArray();
        }

        static string PictureFrameSuffixSplit(string piece)
        {
            // The suffix split by bracket needs the piece to end in a closing bracket, either
            // half-width or full-width.
            bool ends_close = piece.Length > 0 && (piece[^1] == ')' || piece[^1] == '）');
            int first_open = -1;
            int tail_depth_before = 0;
            foreach (var (ch, i) in piece.Select((ch, i) => (ch, i)))
            {
                // Records only the first opening bracket at depth zero; the tail from there is
                // read as the suffix.
                if (ch is '(' or '（') { if (tail_depth_before++ == 0) first_open = i; }
                else if (ch is ')' or '）' && --tail_depth_before < 0) return null;
            }
            // first_open must be above zero so that some head text stands before the bracketed
            // tail.
            if (tail_depth_before == 0 && first_open > 0 && ends_close && PictureFrameSuffixTail(piece, first_open) is { } tailed)
                return tailed;

            // Longer fixed fragments are tried first so that a short fragment that ends a longer
            // one does not shadow it.
            foreach (var frag in PictureFrameFixedFragments.Value.Keys.Where(f => PictureFrameSuffixCandidate(piece, f)).OrderByDescending(f => f.Length))
                if (PictureFrameSuffixTail(piece, piece.Length - frag.Length) is { } f) return f;

            return null;
        }

        // The head before the cut must translate fully; the tail may fall back to its original text
        // (PatternCoasterSuffixSplit's Joined form).
        static string? PictureFrameSuffixTail(string piece, int cut)
        {
            if (PictureFrameArgumentCore(piece[..cut]) is not (var head, true))
                return null;
            return head + PictureFrameArgumentText(piece[cut..]);
        }

        // A registered ending counts only when it is strictly shorter than the piece, so the head is
        // never empty (PatternCoasterSuffixSplit form).
        static bool PictureFrameSuffixCandidate(string piece, string fragment) =>
            fragment.Length < piece.Length && piece.EndsWith(fragment, StringComparison.Ordinal);

        static string[] PictureFrameTopLevelSplit(string piece, string separator)
        {
            // No splits on separators nested inside brackets.
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < piece.Length; i++)
            {
                // Half-width, full-width and corner brackets all count for depth, so a separator
                // quoted in 「…」 stays inside its part.
                if (piece[i] is '(' or '「' or '（') { depth++; continue; }
                // An unmatched closer returns null, which callers treat as "no split" rather than
                // as a single part.
                if (piece[i] is ')' or '」' or '）') { if (--depth < 0) return null; continue; }
                if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
                {
                    // Jumps past the whole separator so that a multi-character separator such as "
                    // · " cannot match again partway through.
                    parts.Add(piece[start..i]); start = i + separator.Length; i += separator.Length - 1;
                }
            }
            // An unclosed bracket likewise gives no split.
            if (depth != 0) return null;
            parts.Add(piece[start..]);
            return parts.ToArray();
        }

        static string PictureFrameArgumentText(string piece) => PictureFrameArgument(piece) ?? piece;

        /// <summary>A piece that matches a catalogued sub-phrase, with its slots resolved. Ok only when
        /// every slot translated; otherwise the best partial reading.</summary>
        static (string Value, bool Ok)? PictureFrameSubPhrase(string piece)
        {
            string partial = null;
            string first = null;
            foreach (var (key, phrase) in PictureFrameSubPhrases.Value)
            {
                // Each fixed stretch of the phrase is escaped and every {n} becomes a lazy group,
                // so "{0}の{1}" matches as ^(.+?)の(.+?)$; the 200 ms timeout bounds backtracking on
                // long messages.
                var pattern = PictureFramePhrasePatterns.GetOrAdd(phrase, static f =>
                    new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                              RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
                Match match;
                // A match that times out is counted as no match for this phrase, and the loop
                // moves on.
                try { match = pattern.Match(piece); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue;
                var parts = match.Groups.Cast<Group>().Skip(1).Select(g => PictureFramePart(g.Value)).ToArray();
                var text = UiTexts.Format(PictureFrameArgKey(key), PictureFrameSlotArguments(phrase, parts));
                if (parts.All(p => p.Translated)) return (text, true);
                // Of the partial readings, the first whose slots were all usable is preferred, and
                // otherwise the first match of any kind.
                if (parts.All(p => p.Ok) && partial == null) partial = text;
                first ??= text;
            }
            var best = partial ?? first;
            return best != null ? (best, false) : null;
        }

        /// <summary>The format arguments for a phrase's slots, in slot order; a slot with no part is empty.</summary>
        static object[] PictureFrameSlotArguments(string format, (string Value, bool Ok, bool Translated)[] parts)
        {
            var indices = Regex.Matches(format, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            // Slots are sized by the highest index, so "{1}…{0}" fills slot 1 from the first
            // group; a repeated index keeps its first value.
            var slots = new object[indices.Length == 0 ? 0 : indices.Max() + 1];
            for (var i = 0; i < indices.Length && i < parts.Length; i++)
                slots[indices[i]] ??= parts[i].Value;
            // Indices the phrase never uses are filled with empty text so that formatting never
            // meets a null.
            for (var i = 0; i < slots.Length; i++) slots[i] ??= "";
            return slots;
        }

        /// <summary>A piece that is a whole catalogued issue sentence, fixed or with every slot translated.</summary>
        static string PictureFrameEmbeddedSentence(string piece)
        {
            foreach (var (code, sentence) in PictureFrameEmbeddedSentences.Value)
            {
                // A sentence without slots must equal the piece exactly; no pattern is built for
                // it.
                if (!sentence.Contains('{', StringComparison.Ordinal))
                {
                    if (sentence == piece) return UiTexts["PictureFrame.Issue." + code];
                    continue;
                }
                var pattern = PictureFramePhrasePatterns.GetOrAdd(sentence, static f =>
                    new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                              RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
                Match match;
                try { match = pattern.Match(piece); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue;
                var parts = match.Groups.Cast<Group>().Skip(1).Select(g => PictureFramePart(g.Value)).ToArray();
                // An embedded sentence is taken only when every slot translated, so that no
                // mixed-language sentence is shown as a match.
                if (parts.All(p => p.Translated))
                    return UiTexts.Format("PictureFrame.Issue." + code, PictureFrameSlotArguments(sentence, parts));
            }
            return null;
        }

        /// <summary>A finding's message as the user reads it: the code's catalogued sentence, then the
        /// shared template wording, then the argument reading of the message, else the message itself.</summary>
        string PictureFrameIssueText(string code, string message)
        {
            // The panel's argument wording is used when a panel is attached, and the static
            // argument reading otherwise.
            Func<string, string> a = _pfrPanel != null ? _pfrPanel.LocalizeArgument : PictureFrameArgumentText;
            if (code != null)
            {
                if (PictureFrameIssueSentence(code, message, a) is { } sentence)
                    return sentence;
            }
            var named = TemplateSharedText.Resolve(code, message, a);
            // Shared wording counts only if it differs from the message; otherwise the argument
            // reading is tried, and then the raw message.
            return named != message ? named : PictureFrameArgument(message) ?? message;
        }

        /// <summary>
        /// The catalogued sentence for a code's message. Every numbered occurrence of the code's phrase
        /// (<c>code</c>, <c>code.2</c>, …) is tried; the match with the longest fixed text wins, and each
        /// slot is filled with its localized argument. Null when no phrase matches.
        /// </summary>
        internal static string PictureFrameIssueSentence(string code, string message, Func<string, string> argument)
        {
            ArgumentNullException.ThrowIfNull(argument);
            (string Key, string Phrase, Match Match)? hit = null;
            // Occurrences are numbered without gaps: the first missing key ends the search, so a
            // missing "code.2" hides "code.3".
            for (var occurrence = 1; ; occurrence++)
            {
                var key = occurrence == 1 ? code : $"{code}.{occurrence.ToString(CultureInfo.InvariantCulture)}";
                if (!PictureFrameParameterResolver.Phrases.TryGetValue(key, out var phrase)) break;
                var pattern = PictureFramePhrasePatterns.GetOrAdd(phrase, static f =>
                    new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                              RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
                Match match;
                try { match = pattern.Match(message); }
                catch (RegexMatchTimeoutException) { continue; }
                // Ties on fixed-text length keep the earlier occurrence, because only a strictly
                // longer fixed text replaces the hit.
                if (match.Success && (hit == null || Regex.Replace(phrase, @"\{\d+\}", "").Length >
                                                    Regex.Replace(hit.Value.Phrase, @"\{\d+\}", "").Length))
                    hit = (key, phrase, match);
            }
            if (hit is not { } found) return null;
            var (hitKey, hitPhrase, hitMatch) = found;
            // Every slot gets a word: an argument that passed through unchanged is read as a fragment.
            var indices = Regex.Matches(hitPhrase, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            var slots = new object[indices.Length == 0 ? 0 : indices.Max() + 1];
            for (var i = 0; i < indices.Length && i + 1 < hitMatch.Groups.Count; i++)
            {
                var raw = hitMatch.Groups[i + 1].Value;
                var t = argument(raw);
                // An argument that the delegate left unchanged is re-read through the static
                // argument wording, so the panel delegate cannot leave source text in a slot it
                // does not know.
                if (slots[indices[i]] is null) slots[indices[i]] = t == raw ? PictureFrameArgumentText(raw) : t;
            }
            for (var i = 0; i < slots.Length; i++) slots[i] ??= "";
            return UiTexts.Format("PictureFrame.Issue." + hitKey, slots);
        }

        /// <summary>The sentence for a field-scoped delivery finding (<c>geometry:&lt;reason&gt;</c>)
        /// — the panel's wording for its own subject fields, the shared catalogue for the rest.
        /// Falls back to the message when the panel has no wording.</summary>
        private string PictureFrameFieldIssueText(string code, string message)
        {
            // The "geometry:typed:" prefix is checked before "geometry:", because otherwise the
            // typed codes would go to the panel wording too.
            if (code?.StartsWith("geometry:typed:", StringComparison.Ordinal) == true)
                return PictureFrameIssueText(code["geometry:typed:".Length..], message);
            return code?.StartsWith("geometry:", StringComparison.Ordinal) == true ? _pfrPanel?.LocalizeIssue(code, message) ?? message : PictureFrameIssueText(code, message);
        }

        /// <summary>The head of one message as the user reads it: everything before a status body or
        /// its terminal stop.</summary>
        string PictureFrameIssueHead(string code, string message)
        {
            var text = PictureFrameIssueText(code, message);
            // Cuts at the first colon, half-width or full-width, or at the ideographic full stop;
            // a cut at position zero keeps the whole text.
            var cut = text.IndexOfAny(['：', ':', '。']);
            return cut > 0 ? text[..cut] : text;
        }

        /// <summary>One cell of the path: the phase wording, then the state read at one progress, then
        /// the pair that decided it. An unreached step reads as the phase alone.</summary>
        internal static string PictureFramePathLabel(PictureFrameModel model, double progress)
        {
            var path = model.PathAt(progress);
            // The "none" state gives only the phase, with no state or deciding pair.
            if (path.State == "none") return PictureFramePhaseText(model, progress);

            var state = UiTexts["PictureFrame.Path.At." + path.State];
            var label = UiTexts.Format("PictureFrame.Path.LabelValue", PictureFramePhaseText(model, progress), state);
            // The deciding touch: a hit, else an unknown, else the first touch that was not expected.
            var decider = path.Items.FirstOrDefault(i => i.Now == "hit")
                          ?? path.Items.FirstOrDefault(i => i.Now == "unk")
                          ?? path.Items.FirstOrDefault(i => i.Now == "touch" && !i.Event.Exp);
            return decider is null
                ? label
                : label + UiTexts["PictureFrame.Arg.ReadingSeparator"] + UiTexts.Format("PictureFrame.Arg.pair", PictureFrameArgumentText(decider.Event.A), PictureFrameArgumentText(decider.Event.B));
        }

        /// <summary>The phase a progress value falls in, read through the argument wording — the
        /// geometry carries a stable phase token, never the user's language.</summary>
        internal static string PictureFramePhaseText(PictureFrameModel model, double progress)
            => model.Path is { } path
                ? PictureFrameArgumentText(PictureFramePaths.StepOf(path, progress).Text)
                : "";

        /// <summary>One status layer's word: the judged word when there is one, else the state's wording.</summary>
        internal static string PictureFrameStatusWord(PictureFrameStatus status, string key)
        {
            var layer = status[key];
            // An empty judged word falls back to the state's wording through the "state." fragment
            // key.
            return layer.Word.Length > 0 ? PictureFrameArgumentText(layer.Word) : UiTexts[PictureFrameArgKey("state." + layer.State)];
        }

        internal static string PictureFrameStatusText(PictureFrameStatus status, string key)
        {
            var layer = status[key];
            var word = PictureFrameStatusWord(status, key);
            return layer.Lim.Length > 0 ? UiTexts.Format("PictureFrame.Arg.status.lim", word, PictureFrameArgumentText(layer.Lim)) : word;
        }

        /// <summary>The layers' names and states as one scannable reading.</summary>
        internal static string PictureFrameStatusLine(PictureFrameStatus status, IReadOnlyList<string>? keys = null)
            => string.Join(UiTexts["PictureFrame.Arg.ReadingSeparator"], (keys ?? PictureFrameStatus.LineKeys).Where(status.Has)
                .Select(k => UiTexts.Format("PictureFrame.Arg.status.item", PictureFrameLayerName(status, k), PictureFrameStatusText(status, k))));

        internal static string PictureFrameLayerName(PictureFrameStatus status, string key)
            => PictureFrameFragmentText(key == "mount" ? (status.Use == "wall" ? "layer.mountWall" : "layer.mountDesk") : "layer." + key);

        /// <summary>One status layer's text followed by its reason; a reason that opens with the status
        /// word is cut back to its evidence.</summary>
        internal static string PictureFrameStatusDetail(PictureFrameStatus status, string key)
        {
            var layer = status[key];
            var why = layer.Why.Length > 0 ? PictureFrameArgumentText(layer.Why) : "";
            // The status text names the word already, so an echo of it in the reason is cut.
            var word = PictureFrameStatusWord(status, key);
            // The full-width colon is tried before the half-width one, and only the first one that
            // matches is cut.
            foreach (var sep in new[] { "：", ":" })
                if (why.StartsWith(word + sep, StringComparison.Ordinal))
                {
                    var rest = why[(word.Length + sep.Length)..];
                    why = rest.TrimStart();
                    break;
                }
            // A reason left empty after the cut gives the status text alone.
            return why.Length > 0 ? UiTexts.Format("PictureFrame.Status.Why", PictureFrameStatusText(status, key), why) : PictureFrameStatusText(status, key);
        }

        /// <summary>The report's reading of one recorded condition: its state label, then its reason
        /// when read in full.</summary>
        internal static string PictureFrameEvidenceText(PictureFrameEvidence evidence, bool full = true)
        {
            ArgumentNullException.ThrowIfNull(evidence);
            var state = UiTexts["PictureFrame.Record." + evidence.Kind + "." + evidence.State];
            var why = PictureFrameEvidenceWhy(evidence);
            return full && why.Length > 0 ? UiTexts.Format("PictureFrame.Evidence.LabelWhy", state, why) : state;
        }
    }
}
