/*
 * Translates Pattern Coaster diagnostics, argument fragments, status words and evidence records
 * from source text into localized UI strings. Issue text tries three sources in turn: a registered
 * sentence frame for the code, then the shared template text, then argument translation. Argument
 * translation works through a fixed chain. It tries a whole-fragment key, then top-level splits on
 * clause, reading, name and pair separators, then embedded phrases and sentences, then item
 * separators, and finally a suffix split that calls back into the same routine for its head. Split
 * points are always found in the source text, and the translated pieces are rejoined with
 * localized separators. Phrase regexes are cached in PatternCoasterPhrasePatterns by format string
 * with a 200 ms timeout, and a timed-out match only skips that format.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, its LocalizeArgument replaces the static argument translation in
    /// PatternCoasterIssueText, and its LocalizeIssue handles plain geometry: codes; when null
    /// those paths use the static translation or the raw message.
    /// </summary>
    private TemplateSettingsViewModel? _pcoPanel;

    /// <summary>
    /// 论据的一片。定长片由内置词汇登记给出 key；不定长片在这里直接拼装，拼装出来的词都登记在 Strings.xlf。
    /// </summary>
    private static (string Text, bool Resolved) PatternCoasterArgumentCore (string piece)
    {
        // Written only by the local Split function: the first separator whose pieces all come back
        // Held but not all Resolved leaves its half-translated join here, returned with Resolved
        // false only if every later strategy fails.
        string? fallback = null;
        // A piece that is itself a registered fragment, condition or group is taken whole before
        // any splitting, so its inner separators are never broken apart.
        if (PatternCoasterFragmentKey(piece) is { } completeKey)
        {
            return (UiTexts[completeKey], true);
        }
        // 分隔符切分永远以原文为锚，绝不退回译文：按原文的分隔符拆开，逐片过本地化，
        // 再用本地化的分隔符接回去。
        string? Split (string[]? parts, string? separator, Func<string[], string> join, bool merge)
        {
            // Null (unbalanced brackets) or a single part means this separator does not apply, and
            // null sends the caller on to the next strategy.
            if (parts is not { Length: > 1 })
            {
                return null;
            }
            (string Text, bool Held, bool Resolved)[] pieces = parts.Select(p => PatternCoasterPart(p)).ToArray();
            if (pieces.All(p => p.Resolved))
            {
                return join(pieces.Select(p => p.Text).ToArray());
            }
            // Merging runs only when the parts did not all resolve alone; e.g. parts a, b, c where
            // only a and "b、c" resolve yield a plus the translation of "b、c", joined by the
            // localized separator.
            if (merge && separator is not null && PatternCoasterMergedSplit(parts, separator) is { } merged)
            {
                return join(merged);
            }
            if (pieces.All(p => p.Held))
            {
                fallback ??= join(pieces.Select(p => p.Text).ToArray());
            }
            return null;
        }
        // Separators go from coarsest to finest (clause, reading, name list), and the first split
        // where every piece resolves wins.
        if (Split(PatternCoasterTopLevelSplit(piece, "；"), "；",
            p => string.Join(UiTexts["PatternCoaster.Arg.ClauseSeparator"], p), true) is { } clauses)
        {
            return (clauses, true);
        }
        if (Split(PatternCoasterTopLevelSplit(piece, " · "), " · ",
            p => string.Join(UiTexts["PatternCoaster.Arg.ReadingSeparator"], p), true) is { } readings)
        {
            return (readings, true);
        }
        if (Split(PatternCoasterTopLevelSplit(piece, "、"), "、",
            p => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], p), true) is { } names)
        {
            return (names, true);
        }
        // 宽度对。括号是词的一部分，绝不当成段落切开。
        if (Split(PatternCoasterTopLevelSplit(piece, PatternCoasterPairSeparator.Value) is { Length: 2 } pair ? pair : null, null,
            p => UiTexts.Format("PatternCoaster.Arg.pair", p[0], p[1]), false) is { } extents)
        {
            return (extents, true);
        }
        // 句中嵌词组，放在拆字号之前：整词组一旦匹配，里面就没有要拆的东西了。
        var subPhrase = PatternCoasterSubPhrase(piece);
        // A fully resolved sub-phrase returns at once; a partial one stays in subPhrase and is
        // used only after fallback has been tried.
        if (subPhrase is { Item2: true } whole)
        {
            return whole;
        }
        // Embedded sentences return only when every slot resolves, so a partial match falls
        // through to item splitting.
        if (PatternCoasterEmbeddedSentence(piece) is { } sentence)
        {
            return (sentence, true);
        }
        // 项号分隔在词组之后，括里的没有词组就直接翻。
        if (Split(PatternCoasterTopLevelSplit(piece, PatternCoasterParameterResolver.Phrase("st.itemSep")), null,
            p => string.Join(UiTexts["PatternCoaster.Arg.st.itemSep"], p), false) is { } itemSep)
        {
            return (itemSep, true);
        }
        // The suffix split translates the head through this same method and accepts an
        // untranslated tail, yet its result still counts as resolved.
        if (PatternCoasterSuffixSplit(piece) is { } bearing)
        {
            return (bearing, true);
        }
        // 还是套不上：如果切分和词组只翻中了一半（带着原文），就拿这半句当结果。
        if (fallback is not null)
        {
            return (fallback, false);
        }
        if (subPhrase is { } partialPhrase)
        {
            return partialPhrase;
        }
        // Nothing matched; the text is null here, so only the Resolved flag carries meaning.
        return (null!, false);
    }

    /// <summary>
    /// 逐段译不齐时把相邻段并起来再译：取段数最少、每段都译得出的并法，并成整段的不算；超过八段不试。
    /// </summary>
    private static string[]? PatternCoasterMergedSplit (string[] parts, string separator)
    {
        // Over eight parts the search is skipped; for eight parts the loops test at most 35
        // contiguous spans, every span but the whole.
        int count = parts.Length;
        if (count > 8)
        {
            return null;
        }
        // best[k] holds the fewest translated pieces covering parts[0..k), or null when no
        // covering resolves; best[0] is the empty cover every span extends.
        var best = new List<string>?[count + 1];
        best[0] = new List<string>();
        for (int end = 1; end <= count; end++)
        {
            for (int start = 0; start < end; start++)
            {
                // Spans that start at an uncovered prefix are skipped, and the span over all parts
                // is excluded so merging never collapses into the whole piece.
                if (best[start] is not { } head || (start == 0 && end == count))
                {
                    continue;
                }
                // An existing cover is replaced only by a strictly shorter one, so among equally
                // short covers the one whose last span starts earliest wins.
                if (best[end] is { } current && current.Count <= head.Count + 1)
                {
                    continue;
                }
                (string Text, bool Held, bool Resolved) part = PatternCoasterPart(string.Join(separator, parts[start..end]));
                if (part.Resolved)
                {
                    best[end] = [.. head, part.Text];
                }
            }
        }
        return best[count]?.ToArray();
    }

    /// <summary>
    /// 拆尾：从第一个开括号起到串尾的括注，或以登记片结尾的尾巴，前后分开翻译再接上。
    /// </summary>
    private static string? PatternCoasterSuffixSplit (string piece)
    {
        // A cut is accepted only when the head translates fully; the tail goes through
        // PatternCoasterArgumentText and may stay in source text.
        string? Joined (int cut)
        {
            if (PatternCoasterArgumentCore(piece[..cut]) is not (var head, true))
            {
                return null;
            }
            return head + PatternCoasterArgumentText(piece[cut..]);
        }
        // 收束括从第一个开括号起盖到串尾才是词的一部分。
        int depth = 0, first = -1;
        // ASCII and full-width brackets share one depth, and first marks where depth first leaves
        // zero; a close bracket with no open aborts the whole suffix split, fixed-fragment tails
        // included.
        foreach (var (c, i) in piece.Select((c, i) => (c, i)))
        {
            if (c is '(' or '（')
            {
                if (depth++ == 0) first = i;
            }
            else if (c is ')' or '）' && --depth < 0)
            {
                return null;
            }
        }
        // Needs balanced brackets, a non-empty head and a closing bracket as the last character;
        // e.g. "gap (left)" cuts at index 4 into "gap " and "(left)".
        if (depth == 0 && first > 0 && piece[^1] is ')' or '）')
        {
            if (Joined(first) is { } bracketed)
            {
                return bracketed;
            }
        }
        // Registered fragments ending the piece, other than the whole piece, are tried longest
        // first, so the most specific tail is split off before its own suffixes.
        foreach (var fixedKey in PatternCoasterFixedFragments.Value.Keys.Where(f => f.Length < piece.Length && piece.EndsWith(f, StringComparison.Ordinal)).OrderByDescending(f => f.Length))
        {
            if (Joined(piece.Length - fixedKey.Length) is { } bearing)
            {
                return bearing;
            }
        }
        return null;
    }

    /// <summary>
    /// Splits only at separators outside (), 「」 and （）, all counted on one depth, and returns null
    /// when brackets don't balance; e.g. "A；B（C；D）" on "；" gives "A" and "B（C；D）".
    /// </summary>
    private static string[] PatternCoasterTopLevelSplit (string piece, string separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < piece.Length; i++)
        {
            if (piece[i] is '(' or '「' or '（' ) depth++;
            else if (piece[i] is ')' or '」' or '）' )
            {
                if (--depth < 0)
                {
                    return null!;
                }
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                // Adjacent or trailing separators yield empty parts, which are passed on like any
                // other part.
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Jumping past the separator stops a second, overlapping match inside it; the loop
                // increment supplies the last step.
                i += separator.Length - 1;
            }
        }
        if (depth != 0)
        {
            return null!;
        }
        parts.Add(piece[start..]);
        return parts.ToArray();
    }

    /// <summary>论据译不出时退回原文。</summary>
    private static string PatternCoasterArgumentText(string piece)
    {
        return PatternCoasterArgument(piece) ?? piece;
    }

    /// <summary>项内词表：论据词登记进 Strings.xlf。</summary>
    internal static string PatternCoasterArgKey(string fragment) => "PatternCoaster.Arg." + fragment;
    private static string PatternCoasterFragmentText(string fragment) => UiTexts[PatternCoasterArgKey(fragment)];

    /// <summary>判据词与片词同一登记处，按首字母区分：小写是判据（键就是判据 ID），大写是片词（枚举项名）。</summary>
    private static bool IsPatternCoasterFragment(string key) => key.Length > 0 && char.IsLower(key[0]);

    /// <summary>判据键登记前缀。</summary>
    internal static string PatternCoasterConditionKey(string key) => "PatternCoaster.Evidence.Cond." + key;

    /// <summary>
    /// A group with no registered name falls back to the "use" group key.
    /// </summary>
    internal static string PatternCoasterConditionGroupKey(string group) => "PatternCoaster.Evidence.Group." + (PatternCoasterConditionGroups.TryGetValue(group, out var name) ? name : "use");

    /// <summary>论据片本身就是词表登记词（如「夹具背面」）时，拼分隔句之前先取整译。</summary>
    private static string? PatternCoasterFragmentKey (string piece)
    {
        // Lookup order is fixed fragments, then record condition texts (matched on Item2, keyed by
        // the ID in Item1), then group names.
        if (PatternCoasterFixedFragments.Value.TryGetValue(piece, out var fragment))
        {
            return PatternCoasterArgKey(fragment);
        }
        // With no matching text FirstOrDefault gives a default tuple whose null Item1 fails the
        // pattern.
        if (PatternCoasterTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1 is { } conditionKey)
        {
            return PatternCoasterConditionKey(conditionKey);
        }
        if (PatternCoasterConditionGroups.ContainsKey(piece))
        {
            return PatternCoasterConditionGroupKey(piece);
        }
        return null;
    }

    /// <summary>词组本身当论据（句中嵌词组）：拆字号之前先试。</summary>
    private static (string, bool)? PatternCoasterSubPhrase(string piece)
    {
        string? partial = null, last = null;
        // Each format becomes an anchored regex in which every {n} turns into a lazy capture and
        // the literal text is escaped.
        foreach (var (fragment, format) in PatternCoasterSubPhrases.Value)
        {
            var regex = PatternCoasterPhrasePatterns.GetOrAdd(format, f =>
                new Regex("^" + string.Join(@"(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            System.Text.RegularExpressions.Match m;
            try { m = regex.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!m.Success)
            {
                continue;
            }
            (string Text, bool Held, bool Resolved)[] parts = m.Groups.Cast<Group>().Skip(1).Select(g => PatternCoasterPart(g.Value)).ToArray();
            var phrase = UiTexts.Format(PatternCoasterArgKey(fragment), PatternCoasterSlotArguments(format, parts));
            if (parts.All(p => p.Resolved))
            {
                return (phrase, true);
            }
            // partial keeps the first matched phrase whose captures are all Held, and last keeps
            // the first matched phrase at all; partial is preferred.
            if (parts.All(p => p.Held) && partial is null)
            {
                partial = phrase;
            }
            last ??= phrase;
        }
        if ((partial ?? last) is { } best)
        {
            return (best, false);
        }
        return null;
    }

    /// <summary>把捕获的片按格式串的槽号排好，空槽补空串。</summary>
    private static object[] PatternCoasterSlotArguments(string format, (string Text, bool Held, bool Resolved)[] parts)
    {
        // holes lists slot numbers in the order they appear, matching capture order; e.g. "{1}
        // from {0}" gives 1, 0, so the first capture fills slot 1.
        var holes = Regex.Matches(format, @"\{(\d+)\}")
            .Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var args = new object[holes.Length == 0 ? 0 : holes.Max() + 1];
        for (int i = 0; i < holes.Length && i < parts.Length; i++)
        {
            // A repeated slot keeps its first capture, and slots named by no placeholder become
            // empty strings below, giving max slot + 1 entries.
            args[holes[i]] ??= parts[i].Text;
        }
        for (int i = 0; i < args.Length; i++)
        {
            args[i] ??= "";
        }
        return args;
    }

    /// <summary>
    /// 登记成句的明细：整句以词表为准，含里面嵌的词组；没登记成句就返回 null。
    /// </summary>
    private static string? PatternCoasterEmbeddedSentence (string piece)
    {
        foreach (var (code, format) in PatternCoasterEmbeddedSentences.Value)
        {
            // Formats without slots are compared as plain text and return their sentence with no
            // arguments.
            if (!format.Contains('{', StringComparison.Ordinal))
            {
                if (format == piece)
                {
                    return UiTexts["PatternCoaster.Issue." + code];
                }
                continue;
            }
            var regex = PatternCoasterPhrasePatterns.GetOrAdd(format, f =>
                new Regex("^" + string.Join(@"(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            System.Text.RegularExpressions.Match m;
            try { m = regex.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!m.Success)
            {
                continue;
            }
            (string Text, bool Held, bool Resolved)[] parts = m.Groups.Cast<Group>().Skip(1).Select(g => PatternCoasterPart(g.Value)).ToArray();
            // A match with any unresolved capture is dropped and the next format is tried.
            if (parts.All(p => p.Resolved))
            {
                return UiTexts.Format("PatternCoaster.Issue." + code, PatternCoasterSlotArguments(format, parts));
            }
        }
        return null;
    }

    /// <summary>
    /// 诊断条的译文：先按词表可逆句，再走模板共用文，最后退回论据翻译。
    /// </summary>
    private string PatternCoasterIssueText (string code, string message)
    {
        Func<string, string> argument = _pcoPanel is { } panel ? panel.LocalizeArgument : PatternCoasterArgumentText;
        if (code is not null && PatternCoasterIssueSentence(code, message, argument) is { } rendered)
        {
            return rendered;
        }
        var head = TemplateSharedText.Resolve(code, message, argument);
        // An unchanged result from TemplateSharedText.Resolve means no shared text applied; the
        // message then goes through argument translation and stays as-is when that yields null.
        return head != message ? head : PatternCoasterArgument(message) ?? message;
    }

    /// <summary>
    /// 整行可逆翻译的查表：按 code、code.2、code.3… 逐条找词表帧，取字面最长的匹配，再按槽号把原文片逐个翻译填回。
    /// </summary>
    internal static string? PatternCoasterIssueSentence(string code, string message, Func<string, string> argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        (string key, string format, System.Text.RegularExpressions.Match m)? word = null;
        // Keys code, code.2, code.3 … are probed until the first missing one, so a gap in the
        // numbering hides every later variant.
        for (int height = 1; ; height++)
        {
            var key = height == 1 ? code : $"{code}.{height.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            if (!PatternCoasterParameterResolver.Phrases.TryGetValue(key, out var format))
            {
                break;
            }
            var regex = PatternCoasterPhrasePatterns.GetOrAdd(format, f =>
                new Regex("^" + string.Join(@"(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            System.Text.RegularExpressions.Match m;
            // A timeout skips only this variant; the loop goes on to the next height.
            try { m = regex.Match(message); }
            catch (RegexMatchTimeoutException) { continue; }
            // The variant with the most literal characters wins, ties keep the earlier: "{0} over
            // {1}" leaves 6 and "{0} over {1} mm" leaves 9, so "width over 5 mm" uses the second.
            if (m.Success && (word is null || Regex.Replace(format, @"\{\d+\}", "").Length > Regex.Replace(word.Value.format, @"\{\d+\}", "").Length))
            {
                word = (key, format, m);
            }
        }
        if (word is null)
        {
            return null;
        }
        var (_, wordFormat, found) = word.Value;
        var holes = Regex.Matches(wordFormat, @"\{(\d+)\}")
            .Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var args = new object[holes.Length == 0 ? 0 : holes.Max() + 1];
        // Group 0 is the whole match, so captures start at index 1 and bound the loop.
        for (int i = 0; i < holes.Length && i + 1 < found.Groups.Count; i++)
        {
            var text = found.Groups[i + 1].Value;
            var head = argument(text);
            ref var slot = ref args[holes[i]];
            // If the supplied localizer returns the text unchanged, the static argument
            // translation gets a second try; a repeated slot keeps its first capture.
            slot ??= head == text ? PatternCoasterArgumentText(text) : head;
        }
        for (int i = 0; i < args.Length; i++)
        {
            args[i] ??= "";
        }
        // The key is the winning variant's, e.g. code.2, not the bare code.
        return UiTexts.Format("PatternCoaster.Issue." + word.Value.key, args);
    }

    /// <summary>
    /// 字段类事务：geometry:typed: 前缀切掉后按词表可逆句走；其余 geometry: 结构码交给模板面板翻译。
    /// </summary>
    private string PatternCoasterFieldIssueText (string? code, string message)
    {
        // The typed prefix is tested first because it also starts with "geometry:"; the remainder
        // is handled as an ordinary issue code.
        if (code?.StartsWith("geometry:typed:", StringComparison.Ordinal) == true)
        {
            return PatternCoasterIssueText(code["geometry:typed:".Length..], message);
        }
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
        {
            // With no panel, or a null result from it, the raw message is shown.
            return _pcoPanel?.LocalizeIssue(code, message) ?? message;
        }
        return PatternCoasterIssueText(code!, message);
    }

    /// <summary>诊断条只留第一句。</summary>
    private string PatternCoasterIssueHead (string? code, string message)
    {
        var text = PatternCoasterIssueText(code!, message);
        // Cuts at the first full-width colon, ASCII colon or full stop, e.g. "Too thin: need 3"
        // becomes "Too thin"; a mark at index 0 or none keeps the whole text.
        int sentence = text.IndexOfAny(['：', ':', '。']);
        return sentence > 0 ? text[..sentence] : text;
    }

    /// <summary>状态词：有登记词就翻译它，否则按状态值取词表。</summary>
    internal static string PatternCoasterStatusWord (PatternCoasterStatus status, string key)
    {
        // An empty registered word counts as missing, and a status with no value for key uses
        // state.unknown.
        return status.Word.TryGetValue(key, out var word) && word.Length > 0
            ? PatternCoasterArgumentText(word)
            : UiTexts[PatternCoasterArgKey("state." + status.Value.GetValueOrDefault(key, "unknown"))];
    }

    /// <summary>lim 限制追加在状态词后。</summary>
    internal static string PatternCoasterStatusText (PatternCoasterStatus status, string key)
    {
        var word = PatternCoasterStatusWord(status, key);
        // The limit is appended only when non-empty, after its own argument translation.
        return status.Lim.TryGetValue(key, out var limit) && limit.Length > 0
            ? UiTexts.Format("PatternCoaster.Arg.status.lim", word, PatternCoasterArgumentText(limit))
            : word;
    }

    /// <summary>状态多行文本。</summary>
    internal static string PatternCoasterStatusLine (PatternCoasterStatus status, IReadOnlyList<string>? keys = null)
        => string.Join(UiTexts["PatternCoaster.Arg.ReadingSeparator"],
            (keys ?? PatternCoasterStatus.LineKeys).Where(status.Has)
                .Select(k => UiTexts.Format("PatternCoaster.Arg.status.item", PatternCoasterFragmentText("lay." + k), PatternCoasterStatusText(status, k))));

    /// <summary>
    /// 鼠标悬停的条目：词条后跟原因（why 槽；没有就不接括号）。
    /// </summary>
    internal static string PatternCoasterStatusDetail (PatternCoasterStatus status, string key)
    {
        // The reason is translated before the strip below, so the prefix test compares localized
        // text with the localized word.
        var reason = status.Why.TryGetValue(key, out var r) && r.Length > 0 ? PatternCoasterArgumentText(r) : "";
        // 缘由以「{词}：」开头时去掉这一截，免得复读。
        var word = PatternCoasterStatusWord(status, key);
        // The test uses the word without its limit, and only one prefix is removed; e.g. word
        // "Open" and reason "Open: door ajar" leave "door ajar".
        foreach (var sep in new[] { "：", ":" })
        {
            if (reason.StartsWith(word + sep, StringComparison.Ordinal))
            {
                reason = reason[(word.Length + sep.Length)..].TrimStart();
                break;
            }
        }
        // A reason that is empty after stripping shows just the status text.
        return reason.Length > 0 ? UiTexts.Format("PatternCoaster.Status.Why", PatternCoasterStatusText(status, key), reason) : PatternCoasterStatusText(status, key);
    }

    /// <summary>依据标签，full 时附上缘由。</summary>
    internal static string PatternCoasterEvidenceText (PatternCoasterEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label key is built straight from Kind and State, e.g. "ck" and "stale" give
        // PatternCoaster.Record.ck.stale.
        var label = UiTexts["PatternCoaster.Record." + evidence.Kind + "." + evidence.State];
        var why = PatternCoasterEvidenceWhy(evidence);
        return full && why.Length > 0 ? UiTexts.Format("PatternCoaster.Evidence.LabelWhy", label, why) : label;
    }

    internal static string PatternCoasterEvidenceWhy (PatternCoasterEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // oldrule returns only the old-rule note, with no changes, missing conditions or broken
        // text; a null CheckRule is named as rule 0.
        if (evidence.State == "oldrule")
        {
            return UiTexts.Format("PatternCoaster.Evidence.OldRule", PatternCoasterRuleName(evidence.CheckRule ?? 0), 1);
        }
        var sep = UiTexts["StorageLabel.Rules.NameSeparator"];
        var lines = new List<string>();
        // Each condition group becomes one line listing its changed conditions with the name
        // separator.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            lines.Add(UiTexts.Format("PatternCoaster.Evidence.GroupChange", UiTexts[PatternCoasterConditionGroupKey(group.Key)],
                string.Join(sep, group.Select(c =>
                {
                    var name = UiTexts[PatternCoasterConditionKey(c.Key)];
                    // 判据记了原句就拼原句；否则前后值各经词表显示。
                    if (c.Detail is { Length: > 0 } detail)
                    {
                        return UiTexts.Format("PatternCoaster.Evidence.Detail", name, PatternCoasterArgumentText(detail));
                    }
                    if (c.Key == "geo.body")
                    {
                        // 几何指纹：八字符一截，留辨识度而不刷屏。
                        static string Short8 (string token) => token.Length > 8 ? token[..8] : token;
                        // A 12-character token keeps its first 8 characters; shorter tokens pass
                        // through unchanged.
                        return UiTexts.Format("PatternCoaster.Evidence.GeoChanged", name, Short8(c.From), Short8(c.To));
                    }
                    return UiTexts.Format("PatternCoaster.Evidence.Change", name, PatternCoasterEvidenceShow(c.Key, c.From), PatternCoasterEvidenceShow(c.Key, c.To));
                }))));
        }
        var parts = new List<string>();
        if (lines.Count > 0)
        {
            parts.Add(UiTexts.Format("PatternCoaster.Evidence.Changes", string.Join(UiTexts["PatternCoaster.Arg.ClauseSeparator"], lines)));
        }
        if (evidence.Missing.Count > 0)
        {
            // Missing conditions are named by their ID in Item1 through the condition key table.
            parts.Add(UiTexts.Format("PatternCoaster.Evidence.Missing", string.Join(sep, evidence.Missing.Select(m => UiTexts[PatternCoasterConditionKey(m.Item1)]))));
        }
        // 没有分组变化时并入病因原句。
        if (evidence.Broken.Length > 0 && lines.Count == 0)
        {
            parts.Add(PatternCoasterArgumentText(evidence.Broken));
        }
        // A null CheckRule is not 1, so the note also appears then and names rule 0.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete" && evidence.CheckRule != 1)
        {
            parts.Add(UiTexts.Format("PatternCoaster.Evidence.CheckRuleNote", PatternCoasterRuleName(evidence.CheckRule ?? 0)));
        }
        // With nothing to report the result is an empty string, which PatternCoasterEvidenceText
        // treats as no reason.
        return string.Join(UiTexts["PatternCoaster.Arg.ClauseSeparator"], parts);
    }
}
