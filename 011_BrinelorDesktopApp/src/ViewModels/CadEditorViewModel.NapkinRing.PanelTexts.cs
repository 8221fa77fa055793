using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Commits an imported SVG to the napkin ring once its evaluation was made
    /// against the settings that are still current.
    /// </summary>
    private async Task CommitNapkinRingSvgImportAsync(
        string name,
        string source,
        string id,
        CookieCutterSvgRoleResult result,
        CookieCutterSvgAdoption? adopt,
        Func<bool> owned,
        Action drop)
    {
        // The changes and the texts behind them are keyed to the same values, so they
        // are built together from one snapshot.
        Dictionary<string, TemplateParameterValue> before;
        Dictionary<string, TemplateParameterValue> changes;
        NapkinRingEvaluation candidate;
        do
        {
            // Each pass takes a fresh snapshot. If the values changed during the previous pass,
            // the changes, texts and evaluation are all rebuilt against the newer values.
            before = NapkinRingValues();
            changes = NapkinRingSvgChanges(before, id, name, result, adopt);
            var next = NapkinRingParameterResolver.Apply(before, changes);
            var candidateText = await NapkinRingTextAsync(next, CancellationToken.None);
            // After each await the import may no longer belong to this call. In that case it is
            // dropped and nothing is written.
            if (!owned())
            {
                drop();
                return;
            }

            var inputs = NapkinRingInputsFor(next, candidateText);
            var device = NapkinRingCurrentDevice();
            // Runs on a worker thread so the editor stays responsive while the geometry is
            // evaluated.
            candidate = await Task.Run(() => NapkinRingEvaluator.EvaluateCached(
                inputs,
                device));
            if (!owned())
            {
                drop();
                return;
            }

            // The evaluation takes a moment, and the editor stays usable over it.
            // A change made meanwhile - in either direction - must not be overwritten
            // by geometry that no longer matches the values.
        }
        // Compares canonical forms, so the loop ends as soon as the values after evaluation match
        // the snapshot the pass started from.
        while (NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before));

        AddNapkinRingSvgSource(source);
        // Records that the current import serial has now been committed.
        _nkrImportCommittedSerial = _nkrImportSerial;
        _nkrImport = null;
        _nkrAdopt = null;
        var valid = candidate.IsValid;
        var roleName = NkrT("Design.NapkinRing.Import.Role.art");
        var dropped = result.Read.Loss.Count;
        var suffix = NapkinRingSvgWidthText(result);
        var widths = suffix is not null ? NkrT("Design.NapkinRing.Arg.ClauseSeparator") + suffix : "";
        // The note is kept as a delegate, so the final text is formatted each time it is shown.
        // The role name and width suffix are fixed here.
        Func<string> noteText = !valid
            ? () => NkrF("Design.NapkinRing.Import.Invalid", roleName, name) + widths
            : adopt is not null
                ? () => NkrF("Design.NapkinRing.Import.Adopted", roleName, name, dropped) + widths
                : () => NkrF("Design.NapkinRing.Import.Valid", roleName, name) + widths;
        // An invalid result is still committed, but its note is shown as a warning.
        _nkrImportNote = (valid ? PpNoticeKind.Success : PpNoticeKind.Warning, noteText, "art");
        _nkrNote = noteText;
        // When the content is not written, the pending note is dropped again.
        if (!WriteNapkinRingContent(changes, "import")) { _nkrNote = null; }
        RefreshNapkinRingImportState();
    }
    internal bool NapkinRingFontsUnavailable { get; set; }
    private (long serial, string source, long reference)? _nkrAdopt;
    private long _nkrImportSerial;
    private long _nkrImportCommittedSerial;

    /// <summary>Characters of the interface's own text that do not count as left
    /// untranslated; only a Japanese interface has its own ideographs.</summary>
    private static readonly HashSet<char> NapkinRingNoOwnHan = ['·'];

    internal static string NkrT(string key) => Desktop.App.Services.TemplateUiText.Resolve(key,
        NapkinRingHostStrings.Find(key) ?? NapkinRingPhraseTable.Value.GetValueOrDefault(key) ?? key);

    /// <summary>One catalog entry formatted with the interface culture. Most phrases
    /// carry no braces and pass through unchanged.</summary>
    internal static string NkrF(string key, params object[] args)
    {
        var pattern = NkrT(key);
        // A translated pattern whose braces do not fit the arguments is shown unformatted rather
        // than throwing.
        try { return string.Format(CultureInfo.CurrentCulture, pattern, args); }
        catch (FormatException) { return pattern; }
    }

    private static string NapkinRingResolve(string key, string fallback)
        => Desktop.App.Services.TemplateUiText.Resolve(key, fallback);

    /// <summary>One generation-time phrase rendered with its arguments. The pattern
    /// comes from the host catalog when present (tracker note 60q). Arguments may
    /// themselves be phrases and are translated before formatting.</summary>
    private static string NapkinRingPhraseText(string key, IReadOnlyList<string> args)
    {
        // Lookup order is the interface resource, then the host phrase table, then the raw key.
        var pattern = NapkinRingResolve(NapkinRingParameterResolver.ResourceKey(key),
            NapkinRingPhraseTable.Value.GetValueOrDefault(
                NapkinRingParameterResolver.ResourceKey(key)) ?? key);
        if (args.Count == 0) { return pattern; }
        try
        {
            // Generation phrases are formatted with the invariant culture. Their arguments are
            // already text, each translated first.
            return string.Format(CultureInfo.InvariantCulture, pattern,
                args.Select(NapkinRingArgumentText).ToArray());
        }
        catch (FormatException) { return pattern; }
    }

    /// <summary>The user-facing name of one parameter choice, whichever side owns it
    /// (tracker note 58). Values that carry no meaning of their own, such as a text
    /// outline file's name, fall back to the value itself, since that is all there is.</summary>
    internal static string NapkinRingChoiceName(string field, string value) => NapkinRingResolve(
        Desktop.App.Services.TemplateUiText.ChoiceKey(
            NapkinRingSettingsPresentation.Definition.AutomationPrefix, field, value),
        field switch
        {
            "style" => NapkinRingTemplateDefinition.StyleName(value),
            "h.sh" => NapkinRingTemplateDefinition.HoleShapeName(value),
            "k.pol" => NapkinRingParameterResolver.Phrases.GetValueOrDefault("pol." + value, value),
            "t1.f" => NapkinRingTemplateDefinition.FontName(value),
            "i.src" => NapkinRingParameterResolver.Phrases.GetValueOrDefault("isrc." + value, value),
            "nk.src" => NapkinRingParameterResolver.Phrases.GetValueOrDefault("refsrc." + value, value),
            "out.pose" => NapkinRingTemplateDefinition.PoseName(value),
            "i.lib" => NapkinRingTemplateDefinition.Graphic(value)?.Name ?? value,
            _ => NapkinRingSettingsPresentation.Definition.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Fields)
                     .FirstOrDefault(f => f.ParameterId == field)?.ChoiceLabels?.GetValueOrDefault(value) ?? value,
        });

    /// <summary>The user-facing name of one switch value. Switches have no choice lists,
    /// so "true" and "false" are named through the field's own label.</summary>
    private string NapkinRingSwitchName(string field, string value)
        => value is "true" or "false"
            ? NkrF(value == "true" ? "Design.NapkinRing.Switch.On" : "Design.NapkinRing.Switch.Off",
                NapkinRingFieldLabel(field))
            : NapkinRingChoiceName(field, value);

    /// <summary>A parameter's own label: the open panel's row when there is one, else
    /// the catalog entry, so a notice still names the field while the panel is closed.</summary>
    private string NapkinRingFieldLabel(string id)
        => _nkrPanel?.Fields.TryGetValue(id, out var row) == true ? row.Label
            : NapkinRingResolve(Desktop.App.Services.TemplateUiText.FieldKey(
                NapkinRingSettingsPresentation.Definition.AutomationPrefix, id), NapkinRingParameterResolver.Label(id));

    internal static string NapkinRingRoleName(string role) => NapkinRingResolve(
        NapkinRingParameterResolver.ResourceKey("role." + role),
        NapkinRingTemplateDefinition.RoleName(role));

    /// <summary>
    /// Interface preset keys use an "f33-" prefix before "p0". For example, preset "P01" is looked
    /// up as "Template.Preset.f33-p01.Name", falling back to the module resource and then the
    /// definition's name.
    /// </summary>
    private static string NapkinRingPresetName(string presetId) => NapkinRingResolve(
        "Template.Preset." + presetId.ToLowerInvariant().Replace("p0", "f33-p0", StringComparison.Ordinal) + ".Name",
        NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("preset." + presetId + ".name"),
        NapkinRingTemplateDefinition.PresetName(presetId)));

    private static string NapkinRingGraphicName(string key)
    {
        var entry = NapkinRingTemplateDefinition.Graphic(key);
        // A key with no graphic entry is shown as the key itself.
        return entry is null
            ? key
            : NapkinRingResolve(NapkinRingParameterResolver.ResourceKey(entry.NameKey), entry.Name);
    }

    private static string NapkinRingStyleName(string style) => NapkinRingResolve(
        NapkinRingParameterResolver.ResourceKey("style." + style),
        NapkinRingTemplateDefinition.StyleName(style));

    private static string NapkinRingPoseName(string pose) => NapkinRingResolve(
        NapkinRingParameterResolver.ResourceKey("pose." + NapkinRingTemplateDefinition.PoseKey(pose)),
        NapkinRingTemplateDefinition.PoseName(pose));

    private static string NapkinRingLayerName(string key) => NapkinRingResolve(
        NapkinRingParameterResolver.ResourceKey("lay." + key), NapkinRingParameterResolver.LayerName(key));

    /// <summary>A length in millimetres with two decimal places.</summary>
    private static string NkrMm(double value) => NapkinRingParameterResolver.R(value);
    private static string NkrMm3(double value) => NapkinRingParameterResolver.R(value, 3);

    /// <summary>
    /// Fewer than three extents are shown as a dash.
    /// </summary>
    private static string NkrT3(IReadOnlyList<double> size) =>
        size.Count >= 3 ? $"{NkrMm(size[0])} × {NkrMm(size[1])} × {NkrMm(size[2])} mm" : "—";

    private static string NkrT2(double x, double y) => $"{NkrMm(x)} × {NkrMm(y)} mm";

    /// <summary>One remark piece rendered through each phrase pattern it fits
    /// (tracker note 60), the captured arguments phrased again on their own.
    /// A pattern whose translation cannot be formatted is skipped.</summary>
    private static IEnumerable<string> NapkinRingPatternTexts(string piece)
    {
        foreach (var (pattern, entryId, count) in NapkinRingPatternIndex.Value)
        {
            var match = pattern.Match(piece);
            if (!match.Success) { continue; }
            var args = new object[count];
            for (var i = 0; i < count; i++)
            {
                var group = match.Groups["a" + i.ToString(CultureInfo.InvariantCulture)];
                // An optional group that did not take part in the match contributes an empty
                // string.
                args[i] = group.Success ? NapkinRingArgumentText(group.Value) : "";
            }
            var pattern2 = NapkinRingResolve(entryId, NapkinRingPhraseTable.Value[entryId]);
            string text;
            // If a translated pattern cannot take these arguments, that pattern is skipped and the
            // next one is tried.
            try { text = string.Format(CultureInfo.InvariantCulture, pattern2, args); }
            catch (FormatException) { continue; }
            yield return text;
        }
    }

    /// <summary>The catalog text for one raw value - an exact phrase, a joining
    /// punctuation piece, a pattern shape - or null when the catalog cannot name it.</summary>
    internal static string? NapkinRingArgument(string piece)
    {
        if (string.IsNullOrEmpty(piece)) { return null; }
        if (NapkinRingPhraseIndex.Value.TryGetValue(piece, out var hit))
        {
            return NapkinRingResolve(hit, piece);
        }
        // In a Chinese interface the raw pieces already read in the interface language.
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A piece is re-scanned once per candidate cut it exhausts, and the raw values
        // underneath recur between requests as well as within one (tracker note 60q).
        var memoKey = (language: UiTexts.LanguageCode, piece);
        if (NapkinRingArgumentMemo.TryGetValue(memoKey, out var memoized)) { return memoized; }
        // Claimed before computing: a piece containing itself (possible through the
        // space cuts below) must resolve to null instead of recursing without bound.
        NapkinRingArgumentMemo[memoKey] = null;
        string? best = null;
        var left = int.MaxValue;
        foreach (var (raw, id) in new[]
        {
            (Raw: "；", Id: "Design.NapkinRing.Arg.ClauseSeparator"),
            (Raw: " · ", Id: "Design.NapkinRing.Arg.ReadingSeparator"),
            (Raw: "、", Id: "Design.NapkinRing.Arg.ListSeparator"),
            (Raw: "＋", Id: "Design.NapkinRing.Arg.PlusSeparator"),
        })
        {
            if (!piece.Contains(raw, StringComparison.Ordinal)) { continue; }
            var pieces = piece.Split(raw).Select(NapkinRingPieceOrPlain).ToArray();
            if (!pieces.All(s => s is not null)) { continue; }
            // The connective joins the catalog pieces in the interface language's own
            // rendering (tracker note 60e).
            Try(string.Join(NkrT(id), pieces!), ref best, ref left);
        }
        // A separator split that already leaves nothing untranslated is final, so the more costly
        // pattern scan is skipped.
        if (left > 0)
        {
            foreach (var known in NapkinRingPatternTexts(piece))
            {
                Try(known, ref best, ref left);
                if (left == 0) { break; }
            }
        }
        // Joinings no strict pattern catches are tried once the shapes have had their
        // own readings (tracker notes 60h, 60j).
        if (left > 0) { Try(NapkinRingJoinedText(piece), ref best, ref left); }
        // Bounded: at the ceiling the table starts over, and the next request pays
        // the first scans again.
        if (NapkinRingArgumentMemo.Count >= 8192) { NapkinRingArgumentMemo.Clear(); }
        NapkinRingArgumentMemo[memoKey] = best;
        return best;

        static void Try(string? text, ref string? best, ref int left)
        {
            if (text is null) { return; }
            var residual = NapkinRingResidualHan(text);
            // Only a strictly smaller count replaces the current best, so on a tie the candidate
            // tried first wins. Separator splits come before patterns, and patterns before joined
            // cuts.
            if (residual < left) { best = text; left = residual; }
        }
    }

    /// <summary>One small punctuation piece, or a piece whose text is itself known.
    /// Unknown pieces count as untranslated exactly when they contain Chinese text:
    /// "1:1" stays as it is, while "3和Rust支持" does not. Surrounding spaces are kept
    /// around a trimmed piece that is known.</summary>
    private static string? NapkinRingPieceOrPlain(string piece)
    {
        var text = piece switch
        {
            "：" => NkrT("Design.NapkinRing.Arg.ColonSeparator"),
            "；" => NkrT("Design.NapkinRing.Arg.ClauseSeparator"),
            "，" => NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("st.itemSep"), piece),
            _ => NapkinRingArgument(piece) ?? (NapkinRingHanCount(piece) == 0 ? piece : null),
        };
        var trimmed = piece.Trim(' ');
        // The trimmed form is retried only when the full piece is unknown and trimming actually
        // removed spaces, so this recursion always works on a shorter string.
        if (text is null && trimmed.Length != 0 && trimmed.Length != piece.Length
            && NapkinRingPieceOrPlain(trimmed) is { } inner)
        {
            var at = piece.IndexOf(trimmed, StringComparison.Ordinal);
            // The original leading and trailing spaces are put back around the translated inner
            // text.
            return piece[..at] + inner + piece[(at + trimmed.Length)..];
        }
        return text;
    }

    private static int NapkinRingHanCount(string text)
    {
        var n = 0;
        foreach (var c in text)
        {
            // Counts characters in the CJK Unified Ideographs block, U+4E00 to U+9FFF.
            if (c is >= '一' and <= '鿿') { n++; }
        }
        return n;
    }

    /// <summary>The ideographic text a candidate translation would still leave
    /// untranslated, ignoring the interface's own characters (tracker note 60h).</summary>
    private static int NapkinRingResidualHan(string text)
    {
        var own = NapkinRingOwnHan();
        var n = 0;
        foreach (var ch in text)
        {
            if (ch is >= '一' and <= '鿿' && !own.Contains(ch)) { n++; }
        }
        return n;
    }

    private static HashSet<char> NapkinRingOwnHan()
    {
        var lang = UiTexts.LanguageCode;
        // Interfaces other than Japanese use a set that holds no ideographs, so every ideograph
        // counts as left untranslated.
        if (!lang.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) { return NapkinRingNoOwnHan; }
        // The Japanese set is built once per language code from every resolved catalog text.
        // Ideographs that the interface itself uses do not count against a candidate.
        return NapkinRingOwnHanSets.GetOrAdd(lang, _ =>
        {
            var set = new HashSet<char>();
            foreach (var key in NapkinRingPhraseTable.Value.Keys.Concat(NapkinRingHostStrings.All.Keys))
            {
                var text = NapkinRingResolve(key, "");
                foreach (var ch in text)
                {
                    if (ch is >= '一' and <= '鿿') { set.Add(ch); }
                }
            }
            return set;
        });
    }

    /// <summary>A piece split in two at each candidate cut, both halves translated;
    /// the reading that leaves the least untranslated text wins, or null when no cut
    /// gives two known halves.</summary>
    private static string? NapkinRingJoinedText(string piece)
    {
        string? best = null;
        var left = int.MaxValue;
        foreach (var cut in NapkinRingJoinedCuts(piece))
        {
            var front = NapkinRingPieceOrPlain(piece[..cut]);
            if (front is null) { continue; }
            var rest = NapkinRingPieceOrPlain(piece[cut..]);
            if (rest is null) { continue; }
            // A space is inserted only where two letters or digits would otherwise run together.
            // This matters for target languages that separate words with spaces.
            var text = front.Length > 0 && rest.Length > 0 && char.IsLetterOrDigit(front[^1]) && char.IsLetterOrDigit(rest[0])
                ? front + " " + rest : front + rest;
            var residual = NapkinRingResidualHan(text);
            if (residual < left) { best = text; left = residual; }
            if (left == 0) { break; }
        }
        return best;
    }

    /// <summary>The known literal prefixes first, and then the boundaries at
    /// punctuation and spaces (tracker note 60e).</summary>
    private static IEnumerable<int> NapkinRingJoinedCuts(string piece)
    {
        foreach (var prefix in NapkinRingJoinedPrefixes.Value)
        {
            // A prefix as long as the whole piece is skipped, so both halves of a cut are
            // non-empty.
            if (prefix.Length < piece.Length && piece.StartsWith(prefix, StringComparison.Ordinal))
            {
                yield return prefix.Length;
            }
        }
        for (var i = 1; i < piece.Length; i++)
        {
            // A cut falls before a separator or opening mark, or just after a closing mark or
            // separator. For "半径：3", cuts are yielded at the "：" and again just after it.
            var boundary = piece[i] is ' ' or '·' or '—' or '（' or '＋' or '，' or '：' or '；'
                || piece[i - 1] is '·' or '」' or '）' or '，' or '：' or '；';
            if (boundary) { yield return i; }
        }
    }

    /// <summary>One remark piece in the interface language (note 59). A piece the
    /// catalog does not know stays raw.</summary>
    internal static string NapkinRingArgumentText(string piece)
        => NapkinRingArgument(piece) ?? piece;

    /// <summary>One geometry issue in the interface language (note 59), prefixed with
    /// its row's name when it has one. Whatever the catalog cannot take stays raw.</summary>
    internal static string NapkinRingIssueText(NapkinRingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var text = NapkinRingArgumentText(issue.Message);
        var row = issue.RowName;
        return row is { Length: > 0 } ? NkrF("Design.NapkinRing.Issue.Row", NapkinRingArgumentText(row), text) : text;
    }

    /// <summary>The result-model copy of the same rule (tracker note 59b).</summary>
    private static string NapkinRingIssueTextOf(string code, string message)
    {
        // Geometry issues are catalog-backed before they reach this helper. The
        // Chinese-shape recovery remains for the few non-machine display messages a
        // host status may still provide.
        return NapkinRingArgumentText(message);
    }

    /// <summary>The same rule for a field issue (tracker note 59e); geometry issues
    /// keep their owner's localization.</summary>
    private string NapkinRingFieldIssueText(string? code, string message)
    {
        // Codes prefixed "geometry:" go to the open panel. With the panel closed, the raw message
        // is shown.
        return code?.StartsWith("geometry:", StringComparison.Ordinal) == true
            ? _nkrPanel?.LocalizeIssue(code, message) ?? message
            : NapkinRingIssueTextOf(code ?? "", message);
    }

    /// <summary>One status value in the interface language (note 59).</summary>
    internal static string NapkinRingStatusWord(NapkinRingStatus status, string key)
    {
        // An empty word falls back to the status code's catalog entry. When the layer has no code,
        // the "unknown" entry is used.
        return status.Word.TryGetValue(key, out var word) && word.Length > 0
            ? NapkinRingArgumentText(word)
            : NapkinRingResolve(NapkinRingParameterResolver.ResourceKey(
                "st." + (status.Of(key) is not "" and var code ? code : "unknown")), status.WordOf(key));
    }

    /// <summary>A layer's status value: its height limit is a client datum and is
    /// composed around the status word, unless the layer is off or unknown (note 60p).</summary>
    internal static string NapkinRingLayerValue(NapkinRingStatus status, string key)
    {
        var word = NapkinRingStatusWord(status, key);
        // A limit is shown only when it is non-empty and the layer is neither off nor unknown.
        return status.Lim.TryGetValue(key, out var limit) && limit.Length > 0
            && status.Of(key) is not ("off" or "unknown")
            ? NkrF("Design.NapkinRing.Status.Lim", word, NapkinRingArgumentText(limit))
            : word;
    }

    /// <summary>The given layers' short names and status words on one line, for the
    /// layers the status holds.</summary>
    internal static string NapkinRingStatusLine(
        NapkinRingStatus status, IReadOnlyList<string>? keys = null)
    {
        var order = keys ?? NapkinRingParameterResolver.StatusLineLayers;
        return string.Join(NkrT("Design.NapkinRing.Arg.ReadingSeparator"),
            order.Where(status.Has).Select(k => NkrF("Design.NapkinRing.Status.Item",
                NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("lay.short." + k),
                NapkinRingParameterResolver.LayerName(k, true)), NapkinRingStatusWord(status, k))));
    }

    /// <summary>Why a container layer is what it is: the reason the checker itself gives
    /// in its why-line, else the layer's own value (G11/note 58c). That why-line is a
    /// generation-time string and is translated like every other.</summary>
    internal static string NapkinRingStatusDetail(NapkinRingStatus status, string key)
    {
        var why = status.Why.TryGetValue(key, out var w) && w.Length > 0
            ? NapkinRingArgumentText(w) : "";
        return why.Length > 0 ? NkrF("Design.NapkinRing.Status.Why", NapkinRingLayerValue(status, key), why)
            : NapkinRingLayerValue(status, key);
    }

    internal static string NapkinRingEvidenceText(NapkinRingEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var name = NapkinRingArgumentText(NapkinRingParameterResolver.RecordLabel(evidence));
        // With full set to false the why-part is left out and only the name is shown.
        var why = full ? NapkinRingParameterResolver.RecordWhy(evidence) : "";
        return why.Length > 0 ? NkrF("Design.NapkinRing.Evidence.LabelWhy", name, NapkinRingArgumentText(why)) : name;
    }

    private void SetNapkinRingSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        _nkrSavedOutlines = outlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // The digest is sorted by ordinal key, so the same outlines give the same digest whatever
        // order they were inserted in. No outlines give "-".
        _nkrSavedDigest = _nkrSavedOutlines.Count == 0 ? "-"
            : string.Join(",", _nkrSavedOutlines.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + CadTemplateInstance.Hash(p.Value)));
        // Clearing under the same gate as the readers, so no cached text built from the old
        // outlines is returned after the outlines change.
        lock (_nkrTextGate) { _nkrTextCache.Clear(); }
    }

    /// <summary>
    /// The key covers everything the text depends on: the name font and text (or "-" when the name
    /// is off), font availability, and the saved-outline digest. Changing any of these misses the
    /// cache.
    /// </summary>
    private string NapkinRingTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => (NapkinRingParameterResolver.NameOn(values)
            ? NapkinRingParameterResolver.NameFont(values) + ":" + NapkinRingParameterResolver.NameText(values) : "-")
           + "|" + (NapkinRingFontsUnavailable ? "u" : "a") + "|" + _nkrSavedDigest;

    private NapkinRingTextBundle? NapkinRingTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // When text is off there is nothing to cache, so the result is always null.
        if (!NapkinRingParameterResolver.TextOn(values)) { return null; }
        var key = NapkinRingTextKey(values);
        lock (_nkrTextGate)
        {
            return _nkrTextCache.TryGetValue(key, out var text) ? text : null;
        }
    }

    private async Task<NapkinRingTextBundle?> NapkinRingTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (!NapkinRingParameterResolver.TextOn(values)) { return null; }
        var key = NapkinRingTextKey(values);
        lock (_nkrTextGate)
        {
            if (_nkrTextCache.TryGetValue(key, out var cached)) return cached;
        }
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var name = await EmbossToolLineGlyphsAsync(1, NapkinRingParameterResolver.NameText(values),
            NapkinRingParameterResolver.NameFont(values), outlines, token);
        var bundle = new NapkinRingTextBundle(name, outlines);
        lock (_nkrTextGate)
        {
            if (_nkrTextCache.Count > SplitCollarFrozenScopeLimit) _nkrTextCache.Clear();
            _nkrTextCache[key] = bundle;
        }
        return bundle;
    }
}
