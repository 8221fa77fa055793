/*
 * Turns raw holiday pendant issue messages, status readings and evidence records into localized UI
 * text, and holds the editor's pendant view mode and progress. Issue text first tries
 * code-specific phrase formats: each format with {n} slots becomes an anchored regex cached per
 * format, captured slots go through an argument localizer, and the result is formatted under a
 * "HolidayPendant.Issue." key. Smaller helpers split argument pieces on top-level separators or a
 * trailing bracketed suffix and map them to Arg, Cond or Group keys. The view setters do nothing
 * without an open edit; otherwise they raise property changes before refreshing observation,
 * preview and viewport.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Read only through IsHolidayPendantTranslucent, which also requires an open edit.
    /// </summary>
    private bool _hpdTranslucent;

    /// <summary>
    /// Renders a piece as head plus a recognised trailing fragment via the "callWith" format, or
    /// returns null. It first tries the last top-level bracket group when the piece ends in a
    /// closing bracket, then falls back to known fixed-fragment endings. For example "abc(def)"
    /// gives head "abc" and tail "def" when "def" maps to a key.
    /// </summary>
    private static string HolidayPendantSuffixSplit(string piece)
    {
        var depth = 0;
        var innermost = -1;
        foreach (var (ch, i) in piece.Select((c, i) => (c, i)))
        {
            // The index is recorded only when depth goes from 0 to 1, so it ends on the last
            // top-level opening bracket; ASCII and full-width brackets count alike.
            if (ch is '(' or '（') { if (depth++ == 0) innermost = i; }
            else if (ch is ')' or '）') { if (--depth < 0) return null; }
        }
        // Requiring innermost > 0 keeps the head non-empty, and an empty piece stops before
        // piece[^1] is indexed.
        if (depth == 0 && innermost > 0 && piece[^1] is ')' or '）')
        {
            var called = Split(innermost);
            if (called != null)
                return called;
        }
        // Empty keys are skipped because every string ends with "". Longer endings are tried first
        // so the longest known fragment wins.
        foreach (var key in HolidayPendantFixedFragments.Value.Keys.Where(k => k.Length > 0 && piece.EndsWith(k, StringComparison.Ordinal))
            .OrderByDescending(f => f.Length))
        {
            var suffix = Split(piece.Length - key.Length);
            if (suffix != null)
                return suffix;
        }
        return null;

        // Strips one pair of outer brackets from the tail, then looks up its key. The head is
        // rendered as an Arg fragment by its raw text.
        string Split(int at)
        {
            var tail = piece[at..];
            if (tail.Length >= 2 && tail[0] is '(' or '（' && tail[^1] is ')' or '）') tail = tail[1..^1];
            var found = HolidayPendantFragmentKey(tail);
            return found == null ? null
                : UiTexts.Format("HolidayPendant.Issue.sub.callWith", HolidayPendantFragmentText(piece[..at]), UiTexts[found]);
        }
    }

    /// <summary>
    /// Splits on the separator only at bracket depth zero, counting (), 「」 and （） alike. It returns
    /// null when brackets are unbalanced. For example "a,(b,c),d" split on "," gives
    /// ["a","(b,c)","d"], and an empty piece gives [""].
    /// </summary>
    private static string[] HolidayPendantTopLevelSplit(string piece, string separator)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            if (c is '(' or '「' or '（') depth++;
            else if (c is ')' or '」' or '）')
            {
                if (--depth < 0) return null;
            }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Skips the rest of the separator; the loop's i++ then moves past its last
                // character.
                i += separator.Length - 1;
            }
        }
        if (depth != 0) return null;
        parts.Add(piece[start..]);
        return [.. parts];
    }

    /// <summary>
    /// Falls back to the piece unchanged when HolidayPendantArgument yields null.
    /// </summary>
    private static string HolidayPendantArgumentText(string piece) => HolidayPendantArgument(piece) ?? piece;

    internal static string HolidayPendantArgKey(string fragment) => "HolidayPendant.Arg." + fragment;

    private static string HolidayPendantFragmentText(string fragment) => UiTexts[HolidayPendantArgKey(fragment)];

    private static bool IsHolidayPendantFragment(string key) =>
        key.Length > 0 && char.IsLower(key[0]);

    internal static string HolidayPendantConditionKey(string key) => "HolidayPendant.Evidence.Cond." + key;

    /// <summary>
    /// A group absent from HolidayPendantConditionGroups falls back to the "use" group label.
    /// </summary>
    internal static string HolidayPendantConditionGroupKey(string group) =>
        "HolidayPendant.Evidence.Group." + (HolidayPendantConditionGroups.TryGetValue(group, out var key) ? key : "use");

    /// <summary>
    /// Lookup order is fixed fragments, then record conditions matched by display text, then
    /// condition groups. It returns null when none match.
    /// </summary>
    private static string HolidayPendantFragmentKey(string piece)
    {
        if (HolidayPendantFixedFragments.Value.TryGetValue(piece, out var key)) return HolidayPendantArgKey(key);
        // When nothing matches, FirstOrDefault yields a default tuple whose Item1 is null.
        var condition = HolidayPendantTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item2 == piece).Item1;
        if (condition != null) return HolidayPendantConditionKey(condition);
        if (HolidayPendantConditionGroups.ContainsKey(piece)) return HolidayPendantConditionGroupKey(piece);
        return null;
    }

    /// <summary>
    /// Tries every sub-phrase sample and prefers the first match whose parts are all fully
    /// resolved. Otherwise it takes the first match whose parts are all at least partial, then the
    /// first match of any kind. Only the first case is reported as Full.
    /// </summary>
    private static (string Text, bool Full)? HolidayPendantSubPhrase(string piece)
    {
        string part = null, fallback = null;
        foreach (var (key, sample) in HolidayPendantSubPhrases.Value)
        {
            // Splits the sample on {n} placeholders, escapes the literal pieces and joins them
            // with lazy (.+?) groups between ^ and $. The 200 ms timeout means a slow match just
            // skips this sample.
            var pattern = HolidayPendantPhrasePatterns.GetOrAdd(sample,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match m;
            try { m = pattern.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!m.Success) continue;
            // Group 0 is the whole match, so the remaining groups line up with the placeholders in
            // the order they appear in the sample.
            var parts = m.Groups.Cast<Group>().Skip(1)
                .Select(g => HolidayPendantPart(g.Value)).ToArray();
            var text = UiTexts.Format(HolidayPendantArgKey(key), HolidayPendantSlotArguments(sample, parts));
            if (parts.All(p => p.Item3)) return (text, true);
            if (part == null && parts.All(p => p.Item2)) part = text;
            fallback ??= text;
        }
        if (part != null) return (part, false);
        return fallback == null ? null : (fallback, false);
    }

    /// <summary>
    /// Maps captures, in textual order, onto slot numbers. The array is sized to the highest slot
    /// plus one, a repeated slot keeps its first capture, and unused slots become "". For example
    /// "{1} then {0}" with parts [A,B] gives arguments [B,A].
    /// </summary>
    private static object[] HolidayPendantSlotArguments(string format, (string Text, bool Partial, bool Full)[] parts)
    {
        var order = Regex.Matches(format, @"\{(\d+)\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        var arguments = new object[order.Length == 0 ? 0 : order.Max() + 1];
        for (var i = 0; i < order.Length && i < parts.Length; i++)
            arguments[order[i]] ??= parts[i].Text;
        for (var i = 0; i < arguments.Length; i++) arguments[i] ??= "";
        return arguments;
    }

    /// <summary>
    /// Samples without placeholders must equal the piece exactly. Patterned samples are used only
    /// when every captured part is fully resolved; otherwise the next sample is tried.
    /// </summary>
    private static string HolidayPendantEmbeddedSentence(string piece)
    {
        foreach (var (code, sample) in HolidayPendantEmbeddedSentences.Value)
        {
            if (!sample.Contains('{', StringComparison.Ordinal)) { if (sample == piece) return UiTexts["HolidayPendant.Issue." + code]; continue; }
            var pattern = HolidayPendantPhrasePatterns.GetOrAdd(sample,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match m;
            try { m = pattern.Match(piece); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!m.Success) continue;
            var parts = m.Groups.Cast<Group>().Skip(1).Select(g => HolidayPendantPart(g.Value)).ToArray();
            if (!parts.All(p => p.Item3)) continue;
            return UiTexts.Format("HolidayPendant.Issue." + code, HolidayPendantSlotArguments(sample, parts));
        }
        return null;
    }

    /// <summary>
    /// Tries the code's own phrase variants first, then TemplateSharedText.Resolve. A null code
    /// skips the phrase step.
    /// </summary>
    private string HolidayPendantIssueText(string code, string message)
    {
        // 窗口还没打开时，退回牌子自己的话本。
        Func<string, string> argument = _hpdPanel is { } panel ? panel.LocalizeArgument : HolidayPendantArgumentText;
        if (code != null)
        {
            var sentence = HolidayPendantIssueSentence(code, message, argument);
            if (sentence != null) return sentence;
        }
        // 问题只带稳定码、详情在内核那边：按码查回词条，参数也好好解出来。
        var resolved = TemplateSharedText.Resolve(code, message, argument);
        // When Resolve leaves the message unchanged, a translation of the whole message as an
        // argument is preferred if one exists.
        return resolved != message || HolidayPendantArgument(message) == null ? resolved : HolidayPendantArgument(message);
    }

    /// <summary>
    /// Checks phrase keys code, code.2, code.3 and so on, stopping at the first missing key. Among
    /// matching phrases it keeps the one with the most literal text, and the earlier one on ties.
    /// For example, if "{0}" (width 0) and "{0} too long" (width 9) both match "x too long", key
    /// code.2 wins.
    /// </summary>
    internal static string HolidayPendantIssueSentence(string code, string message,
        Func<string, string> argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        ((string Code, string Sentence, Match Match)? Pick, int RestWidth) best = (null, -1);
        for (var variant = 1; ; variant++)
        {
            var key = variant == 1 ? code : code + "." + variant.ToString(CultureInfo.InvariantCulture);
            if (!TorviNia.Core.Templates.HolidayPendantParameterResolver.Phrases.TryGetValue(key, out var phrase)) break;
            var pattern = HolidayPendantPhrasePatterns.GetOrAdd(phrase,
                f => new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d+\}").Select(Regex.Escape)) + "$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match match;
            try { match = pattern.Match(message); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            var width = Regex.Replace(phrase, @"\{\d+\}", "").Length;
            if (best.Pick == null || width > best.RestWidth) best = ((key, phrase, match), width);
        }
        if (best.Pick == null) return null;
        var (ruleKey, format, found) = best.Pick.Value;
        var slots = Regex.Matches(format, @"\{(\d+)\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        var arguments = new object[slots.Length == 0 ? 0 : slots.Max() + 1];
        for (var i = 0; i < slots.Length && i + 1 < found.Groups.Count; i++)
        {
            var raw = found.Groups[i + 1].Value;
            var shown = argument(raw);
            // If the supplied localizer returns the raw capture unchanged, the static argument
            // lookup gets a chance. A slot that repeats keeps its first value.
            arguments[slots[i]] ??= shown == raw ? HolidayPendantArgumentText(raw) : shown;
        }
        for (var i = 0; i < arguments.Length; i++) arguments[i] ??= "";
        return UiTexts.Format("HolidayPendant.Issue." + ruleKey, arguments);
    }

    /// <summary>
    /// The typed prefix must be checked first because it also starts with "geometry:". Its stripped
    /// code is handled like an ordinary issue code.
    /// </summary>
    private string HolidayPendantFieldIssueText(string code, string message)
    {
        if (code?.StartsWith("geometry:typed:", StringComparison.Ordinal) == true)
            return HolidayPendantIssueText(code["geometry:typed:".Length..], message);
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
            return _hpdPanel?.LocalizeIssue(code, message) ?? message;
        return HolidayPendantIssueText(code, message);
    }

    /// <summary>按钮上只放一小段头部，详情留给「说明」与悬停。</summary>
    private string HolidayPendantIssueHead(string code, string message)
    {
        var text = HolidayPendantIssueText(code, message);
        // Cuts at the first full-width colon, ASCII colon or full-width full stop. For example
        // "Gap：too small" gives "Gap"; a cut at index 0, or no cut, keeps the whole text.
        var cut = text.IndexOfAny(['：', ':', '。']);
        return cut <= 0 ? text : text[..cut];
    }

    /// <summary>
    /// A non-empty explicit word wins. Otherwise the state value picks an Arg key, using "unknown"
    /// when no value is stored for the key.
    /// </summary>
    internal static string HolidayPendantStatusWord(HolidayPendantStatus status, string key) =>
        status.Word.TryGetValue(key, out var word) && word.Length > 0 ? HolidayPendantArgumentText(word)
            : UiTexts[HolidayPendantArgKey("state." + status.Value.GetValueOrDefault(key, "unknown"))];

    /// <summary>
    /// A non-empty limit is appended through the status.lim format; otherwise only the word is
    /// returned.
    /// </summary>
    internal static string HolidayPendantStatusText(HolidayPendantStatus status, string key)
    {
        var word = HolidayPendantStatusWord(status, key);
        return !status.Lim.TryGetValue(key, out var lim) || lim.Length <= 0 ? word
            : UiTexts.Format("HolidayPendant.Arg.status.lim", word, HolidayPendantArgumentText(lim));
    }

    /// <summary>
    /// Uses LineKeys when no keys are given and skips keys the status lacks. Each item pairs the
    /// layer name, passed through AsFirstUpper, with its status text, joined by the reading
    /// separator.
    /// </summary>
    internal static string HolidayPendantStatusLine(HolidayPendantStatus status,
        IReadOnlyList<string> keys = null) => string.Join(UiTexts["HolidayPendant.Arg.ReadingSeparator"],
        (keys ?? HolidayPendantStatus.LineKeys).Where(status.Has)
            .Select(k => UiTexts.Format("HolidayPendant.Arg.status.item", HolidayPendantFragmentText("layer." + k).AsFirstUpper(), HolidayPendantStatusText(status, k))));

    /// <summary>
    /// Drops a leading repeat of the status word plus a colon from the reason, trying the
    /// full-width colon first. For example word "Blocked" and reason "Blocked: hole" give "hole".
    /// An empty reason returns the plain status text.
    /// </summary>
    internal static string HolidayPendantStatusDetail(HolidayPendantStatus status, string key)
    {
        var why = status.Why.TryGetValue(key, out var r) && r.Length > 0
            ? HolidayPendantArgumentText(r) : "";
        var word = HolidayPendantStatusWord(status, key);
        foreach (var sep in new[] { "：", ":" })
            if (why.StartsWith(word + sep, StringComparison.Ordinal))
            {
                why = why[(word.Length + sep.Length)..].TrimStart();
                break;
            }
        return why.Length <= 0 ? HolidayPendantStatusText(status, key)
            : UiTexts.Format("HolidayPendant.Status.Why", HolidayPendantStatusText(status, key), why);
    }

    /// <summary>
    /// The label always appears. The reason is added only when full is set and the reason is
    /// non-empty.
    /// </summary>
    internal static string HolidayPendantEvidenceText(HolidayPendantEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var label = UiTexts["HolidayPendant.Record." + evidence.Kind + "." + evidence.State];   // 键由 evidence.State 挑出来，抽取器看不见
        var why = HolidayPendantEvidenceWhy(evidence);
        return full && why.Length > 0 ? UiTexts.Format("HolidayPendant.Evidence.LabelWhy", label, why) : label;
    }

    /// <summary>
    /// Builds clauses in order: changes grouped by condition group, each listed as key from→to;
    /// then missing conditions; then broken text; then a check-rule note. Clauses are joined with
    /// the clause separator, and the result is "" when there is nothing to report.
    /// </summary>
    internal static string HolidayPendantEvidenceWhy(HolidayPendantEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var separator = UiTexts["StorageLabel.Rules.NameSeparator"];
        var clauses = new List<string>();
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            clauses.Add(UiTexts.Format("HolidayPendant.Evidence.GroupChange",
                UiTexts[HolidayPendantConditionGroupKey(group.Key)],
                string.Join(separator, group.Select(c => UiTexts.Format("HolidayPendant.Evidence.Change",
                    UiTexts[HolidayPendantConditionKey(c.Key)],
                    HolidayPendantEvidenceShow(c.Key, c.From),
                    HolidayPendantEvidenceShow(c.Key, c.To))))));
        }
        var parts = new List<string>();
        if (clauses.Count > 0)
            parts.Add(UiTexts.Format("HolidayPendant.Evidence.Changes", string.Join(UiTexts["HolidayPendant.Arg.ClauseSeparator"], clauses)));
        if (evidence.Missing.Count > 0)
            parts.Add(UiTexts.Format("HolidayPendant.Evidence.Missing", string.Join(separator,
                evidence.Missing.Select(m => UiTexts[HolidayPendantConditionKey(m.Item1)]))));
        if (evidence.Broken.Length > 0)
            parts.Add(HolidayPendantArgumentText(evidence.Broken));
        // For "ck" evidence in record, stale or incomplete state, a CheckRule other than 1 is
        // reported. A missing rule reads as 0 here and so also produces a note.
        if (evidence.Kind == "ck" && evidence.State is "record" or "stale" or "incomplete"
            && evidence.CheckRule.GetValueOrDefault() != 1)
            parts.Add(evidence.CheckRule is { } rule
                ? UiTexts.Format("HolidayPendant.Evidence.CheckRule", rule, 1)
                : UiTexts.Format("HolidayPendant.Evidence.CheckRuleMissing", 1));
        return string.Join(UiTexts["HolidayPendant.Arg.ClauseSeparator"], parts);
    }

    /// <summary>
    /// Tokens are checked in this order: null, "#na", "#unk", "#raw:"-prefixed, "x." keys, "geo."
    /// keys, booleans, numeric keys, listed choice keys, then anything else shown raw.
    /// </summary>
    private static string HolidayPendantEvidenceShow(string key, string token)
    {
        if (token == null) return UiTexts["HolidayPendant.Arg.ev.notSaved"];
        if (token == "#na") return UiTexts["HolidayPendant.Arg.ev.na"];
        if (token == "#unk") return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal)
            || key.StartsWith("x.", StringComparison.Ordinal) ? "HolidayPendant.Arg.ev.noGeo" : "HolidayPendant.Arg.ev.unk"];
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
            return UiTexts.Format("HolidayPendant.Arg.ev.raw", token[5..]);
        if (key.StartsWith("x.", StringComparison.Ordinal))
            return HolidayPendantArgumentText(TorviNia.Core.Templates.HolidayPendantParameterResolver.RecordShow(key, token));
        if (key.StartsWith("geo.", StringComparison.Ordinal))
        {
            // For example a geo token "a1b2c3d4e5" is shown as "a1b2c3d4".
            return token.Length <= 8 ? token : token[..8];
        }
        if (token == "true") return UiTexts["HolidayPendant.Arg.ev.yes"];
        if (token == "false") return UiTexts["HolidayPendant.Arg.ev.no"];
        if (HolidayPendantTemplateDefinition.IsNumber(key))
            return TorviNia.Core.Templates.HolidayPendantParameterResolver.RecordShow(key, token);
        return key switch
        {
            "st" or "r.src" or "r.mode" or "pr.mat" or "as.mat" or "ev.mat" or "out.pose" => HolidayPendantChoiceName(key, token),
            "r.hole" => token,
            _ => token,
        };
    }

    /// <summary>
    /// SetHolidayPendantViewMode accepts only these modes.
    /// </summary>
    public static IReadOnlyList<string> HolidayPendantViewModes { get; } = ["flat", "walkway", "section", "layers", "space", "path"];

    /// <summary>
    /// Without an open edit the getters report defaults: flat mode, reference level 2, reference
    /// shown, not translucent and no region. Progress and section are reported as stored.
    /// </summary>
    public string HolidayPendantViewMode => _hpdEdit is { } ? _hpdViewMode : "flat";
    public int HolidayPendantProgress => _hpdProgress;
    public int HolidayPendantReferenceLevel => _hpdEdit is { } ? _hpdReference : 2;
    public bool IsHolidayPendantReferenceShown => _hpdEdit == null || _hpdReference > 0;
    public bool IsHolidayPendantTranslucent => _hpdEdit is { } && _hpdTranslucent;
    public string HolidayPendantSection => _hpdSection;
    public string HolidayPendantRegion => _hpdEdit is { } ? _hpdRegion : null;

    /// <summary>
    /// Returns null without an edit. Otherwise it finds the part-set instance with the edit's
    /// InstanceId in the document, falling back to _hpdResult when none is found.
    /// </summary>
    private CadPartSetTemplateInstance HolidayPendantObservedInstance(CadDocument document)
    {
        var edit = _hpdEdit;
        return edit is null ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _hpdResult;
    }

    /// <summary>显示读当前参数求出来的方案；一个求解都没成过，才退回实例上那份。</summary>
    private HolidayPendantModel HolidayPendantDisplayedModel(CadPartSetTemplateInstance instance) =>
        _hpdDiagnostic?.Model ?? (instance is null ? null : HolidayPendantSavedModel(instance));

    public void SetHolidayPendantViewMode(string mode)
    {
        // Does nothing without an edit, for the current mode, or for a mode not in the list.
        if (_hpdEdit == null || _hpdViewMode == mode || !HolidayPendantViewModes.Contains(mode)) return;
        if (mode == "path") _hpdProgress = 0;   // 重新进来一律从头读，方便照着复现
        _hpdViewMode = mode;
        OnPropertyChanged(nameof(HolidayPendantViewMode));
        // Progress is announced even when only the mode changed, because entering path mode resets
        // it to 0.
        OnPropertyChanged(nameof(HolidayPendantProgress));
        RefreshHolidayPendantObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Clamps the value to 0..100, so 150 becomes 100 and -5 becomes 0, and always switches to path
    /// mode. It returns early only when path mode already shows that value. Unlike the mode setter,
    /// it also refreshes the panel.
    /// </summary>
    public void SetHolidayPendantProgress(int progress)
    {
        if (_hpdEdit == null) return;
        var clamped = Math.Clamp(progress, 0, 100);
        if (_hpdViewMode == "path" && _hpdProgress == clamped) return;
        _hpdProgress = clamped;
        _hpdViewMode = "path";
        OnPropertyChanged(nameof(HolidayPendantProgress));
        OnPropertyChanged(nameof(HolidayPendantViewMode));
        RefreshHolidayPendantObservation();
        RefreshHolidayPendantPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
