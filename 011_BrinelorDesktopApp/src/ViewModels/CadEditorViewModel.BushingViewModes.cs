/*
 * Translates bushing messages that arrive as source-language phrases into the current UI language,
 * and drives the bushing view modes of the CAD editor. Text conversion runs BushingConvert
 * recursively. It tries an exact phrase lookup, then separator splits, format patterns, bracket
 * suffixes, tag suffixes and space prefixes, keeps the candidate that leaves the fewest Han
 * characters untranslated, and memoizes per language and piece. The view setters check that a
 * bushing is observable, update the shared _bshViewMode, _bshProgress and _bshSection fields, then
 * call BushingObservationChanged so every dependent panel and the preview refresh. Pose and print
 * helpers compute per-part visibility and offsets, and a cached recommended print orientation.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The profile-reference field shows its value as-is, or an unlink label when the value is
    /// empty. Literal "true"/"false" become an on/off phrase naming the field, and any other value
    /// goes through the choice-name lookup.
    /// </summary>
    private string BushingSwitchName(string field, string value)
    {
        if (field == "fit.j01ProfileRef")
            return value.Length == 0 ? BshT("Design.Bushing.J01.Unlink") : value;
        return value is "true" or "false"
            ? BshF(value == "true" ? "Design.Bushing.Switch.On" : "Design.Bushing.Switch.Off", new object[] { BushingFieldLabel(field) })
            : BushingChoiceName(field, value);
    }

    /// <summary>
    /// Prefers the label of the open panel's field. Without a panel or a matching field, it
    /// resolves a UI text key built from the automation prefix and id, using the resolver's label
    /// as the default.
    /// </summary>
    private string BushingFieldLabel(string id)
    {
        if (_bshPanel?.Fields.TryGetValue(id, out var field) == true)
            return field.Label;
        return BushingResolve(
            TemplateUiText.FieldKey(BushingSettingsPresentation.Definition.AutomationPrefix, id),
            BushingParameterResolver.Label(id));
    }

    private static string BshMm(double value) => BushingParameterResolver.R(value, 2);

    private static string BshMm3(double value) => BushingParameterResolver.R(value, 3);

    /// <summary>
    /// Needs at least three entries and ignores any beyond the third. A null or shorter list yields
    /// a dash.
    /// </summary>
    private static string BshT3(IReadOnlyList<double>? size)
        => size is { Count: >= 3 } ? $"{BshMm(size[0])} × {BshMm(size[1])} × {BshMm(size[2])} mm" : "—";

    /// <summary>
    /// Enumerates the ways to cut piece into slot values between the pattern's literals. A piece
    /// that does not start with the first literal, end with the last, or reach their combined
    /// length gives no splits. Matching starts right after the first literal, and the limit caps
    /// how many splits are taken from the backtracking search.
    /// </summary>
    private static IEnumerable<string[]> BushingSplits(string piece, string[] literals, int[] slots, int count, int limit = 48)
    {
        if (!piece.StartsWith(literals[0], StringComparison.Ordinal) ||
            !piece.EndsWith(literals[^1], StringComparison.Ordinal))
            yield break;
        if (piece.Length < literals.Sum(l => l.Length))
            yield break;
        var args = new string[count];
        var given = 0;
        foreach (var split in BushingSplitFrom(piece, literals, slots, args, 0, literals[0].Length))
        {
            yield return split;
            if (++given >= limit)
                break;
        }
    }

    /// <summary>
    /// Tries only patterns whose anchor occurs in piece; an empty anchor means the pattern is
    /// always tried. Each slot value is converted recursively. Unconverted slots are kept verbatim
    /// and add their Han count to the remaining total. A resolved format that string.Format rejects
    /// drops that candidate instead of throwing.
    /// </summary>
    private static IEnumerable<(string Text, int Remaining)> BushingPatternTexts(string piece)
    {
        foreach (var (literals, slots, key, count, anchor) in BushingPatternIndex.Value)
        {
            if (anchor.Length > 0 && !piece.Contains(anchor, StringComparison.Ordinal))
                continue;
            foreach (var split in BushingSplits(piece, literals, slots, count, 48))
            {
                var args = new object[count];
                var rest = 0;
                for (var i = 0; i < count; i++)
                {
                    var (converted, han) = BushingConvert(split[i]);
                    args[i] = converted ?? split[i];
                    rest += converted is null ? BushingHanCount(split[i]) : han;
                }
                var format = BushingResolve(key, BushingPhraseTable.Value[key]);
                string text;
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                    continue;
                }
                yield return (text, rest);
            }
        }
    }

    /// <summary>
    /// Returns null when nothing can be translated, so callers can keep the original text. In a
    /// Chinese UI only exact phrase matches are replaced, because the source text is already
    /// readable there.
    /// </summary>
    internal static string? BushingArgument(string? piece)
    {
        if (string.IsNullOrEmpty(piece))
            return null;
        if (BushingPhraseIndex.Value.TryGetValue(piece, out var key))
            return BushingResolve(key, piece);
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return null;
        return BushingConvert(piece).Item1;
    }

    /// <summary>
    /// Returns the best translation, or null, paired with the number of Han characters it still
    /// leaves. Every strategy offers candidates, and a strategy that leaves no Han at all stops the
    /// search early.
    /// </summary>
    private static (string?, int) BushingConvert(string? piece)
    {
        if (string.IsNullOrEmpty(piece))
            return (null, 0);
        if (BushingPhraseIndex.Value.TryGetValue(piece, out var phrase))
            return (BushingResolve(phrase, piece), 0);
        var han = BushingHanCount(piece);
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return (null, han);
        // The memo key includes the language code, so switching UI language never returns text
        // cached for another language.
        var memoKey = (UiTexts.LanguageCode, piece);
        if (BushingArgumentMemo.TryGetValue(memoKey, out var memo))
            return memo;
        // 先占位，递归展开同一片段时直接取这一项
        BushingArgumentMemo[memoKey] = (null, han);

        string? best = null;
        var left = int.MaxValue;
        // Replaces the best candidate only on a strictly lower remaining count. On ties the
        // earliest offer wins, so the order of the strategies and separators below decides between
        // equal results.
        void Offer(string text, int rest)
        {
            if (rest < left)
            {
                best = text;
                left = rest;
            }
        }

        // Separators are tried in this order. The slash entry has an empty key, so the slash
        // itself is kept in the output instead of a localized separator.
        var separators = new (string Separator, string Key)[]
        {
            ("；", "Design.Bushing.Arg.ClauseSeparator"),
            (" · ", "Design.Bushing.Arg.ReadingSeparator"),
            ("、", "Design.Bushing.Arg.ListSeparator"),
            ("＋", "Design.Bushing.Arg.PlusSeparator"),
            (" / ", ""),
            ("，", "Design.Bushing.Arg.ListSeparator"),
        };
        foreach (var (separator, key) in separators)
        {
            if (!piece.Contains(separator, StringComparison.Ordinal))
                continue;
            // StringSplitOptions.None keeps empty parts. An empty part has no Han, so
            // BushingPieceOrPlain returns it unchanged and it does not block the join.
            var parts = piece.Split(separator, StringSplitOptions.None).Select(BushingPieceOrPlain).ToArray();
            // A separator split is offered only if every part produced text. Its remaining count
            // is the sum over the parts.
            if (parts.All(s => s.Item1 is not null))
                Offer(string.Join(key.Length == 0 ? separator : BshT(key), parts.Select(s => s.Item1)), parts.Sum(s => s.Item2));
        }

        // Pattern matching runs only while the best candidate still leaves untranslated Han.
        if (left > 0)
        {
            foreach (var (text, rest) in BushingPatternTexts(piece))
            {
                Offer(text, rest);
                if (left == 0)
                    break;
            }
        }

        if (left > 0)
        {
            foreach (var (suffix, key) in BushingBracketSuffixes.Value)
            {
                // The suffix must be strictly shorter than piece, so the head is never empty.
                if (piece.Length <= suffix.Length || !piece.EndsWith(suffix, StringComparison.Ordinal))
                    continue;
                var head = BushingPieceOrPlain(piece[..^suffix.Length]);
                if (head.Item1 is null)
                    continue;
                var tail = BushingResolve(key, suffix);
                // Inserts a space before a parenthesised tail when the head ends in a non-space
                // character, so "Shaft" plus "(x)" reads "Shaft (x)".
                if (tail.StartsWith('(') && head.Item1.Length > 0 && !char.IsWhiteSpace(head.Item1[^1]))
                    tail = " " + tail;
                Offer(head.Item1 + tail, head.Item2);
                if (left == 0)
                    break;
            }
        }

        if (left > 0)
        {
            foreach (var (tag, key) in BushingTagSuffixes.Value)
            {
                // The tag must be preceded by a single space. The character at index Length −
                // tag.Length − 1 is checked, and the space is removed from the head.
                if (piece.Length <= tag.Length + 1 || !piece.EndsWith(tag, StringComparison.Ordinal) ||
                    piece[piece.Length - (tag.Length + 1)] != ' ')
                    continue;
                var head = BushingPieceOrPlain(piece[..^(tag.Length + 1)]);
                if (head.Item1 is null)
                    continue;
                Offer(BushingPhraseFormat("bss.P.warn.item", new object[] { head.Item1, BushingResolve(key, tag) }), head.Item2);
                if (left == 0)
                    break;
            }
        }

        if (left > 0)
        {
            foreach (var (prefix, label) in BushingSpacePrefixes.Value)
            {
                // The prefix must be followed by a space, and the body after that space must be
                // non-empty.
                if (piece.Length <= prefix.Length + 1 || !piece.StartsWith(prefix, StringComparison.Ordinal) ||
                    piece[prefix.Length] != ' ')
                    continue;
                var body = BushingPieceOrPlain(piece[(prefix.Length + 1)..]);
                if (body.Item1 is null)
                    continue;
                // The label is a delegate, so its text is resolved only when this candidate is
                // built.
                Offer(BushingPhraseFormat("bss.line.item", new object[] { label(), body.Item1 }), body.Item2);
                if (left == 0)
                    break;
            }
        }

        (string?, int) result = best is null ? (null, han) : (best, left);
        // Clears the whole memo once it holds 8192 entries, placeholders included, so the cache
        // cannot grow without bound across many distinct messages.
        if (BushingArgumentMemo.Count >= 8192)
            BushingArgumentMemo.Clear();
        BushingArgumentMemo[memoKey] = result;
        return result;
    }

    /// <summary>
    /// A lone full-width colon or semicolon maps to its localized separator. Text with no Han, such
    /// as numbers or Latin words, is kept verbatim with zero remaining. Han text that cannot be
    /// converted returns null, which makes the enclosing split or suffix candidate fail.
    /// </summary>
    private static (string?, int) BushingPieceOrPlain(string piece)
    {
        switch (piece)
        {
            case "：":
                return (BshT("Design.Bushing.Arg.ColonSeparator"), 0);
            case "；":
                return (BshT("Design.Bushing.Arg.ClauseSeparator"), 0);
        }
        var converted = BushingConvert(piece);
        if (converted.Item1 is not null)
            return converted;
        return BushingHanCount(piece) != 0 ? (null, 0) : (piece, 0);
    }

    // 统计 CJK 统一表意文字的个数
    private static int BushingHanCount(string text)
    {
        var count = 0;
        foreach (var c in text)
        {
            if (c is >= '\u4e00' and <= '\u9fff')
                count++;
        }
        return count;
    }

    /// <summary>
    /// Falls back to the untouched input whenever no translation is found.
    /// </summary>
    internal static string BushingArgumentText(string piece) => BushingArgument(piece) ?? piece;

    internal static string BushingIssueText(BushingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return BushingArgumentText(issue.Message);
    }

    private static string BushingIssueTextOf(string? code, string message) => BushingArgumentText(message);

    /// <summary>
    /// Issues with a "geometry:" code are localized by the open panel; with no panel the raw
    /// message is shown. All other codes go through phrase conversion of the message.
    /// </summary>
    private string BushingFieldIssueText(string? code, string message)
    {
        if (code?.StartsWith("geometry:", StringComparison.Ordinal) == true)
            return _bshPanel?.LocalizeIssue(code, message) ?? message;
        return BushingIssueTextOf(code, message);
    }

    /// <summary>
    /// Outside Chinese, the status builds its text with the phrase formatter and argument
    /// translator. In Chinese it builds plain text without callbacks, and that text is passed
    /// through BushingArgumentText, which replaces exact phrase matches only.
    /// </summary>
    internal static string BushingStatusText(BushingStatus status, string layer)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (!UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return status.PanelText(layer, BushingPhraseFormat, BushingArgumentText);
        return BushingArgumentText(status.PanelText(layer, null, null));
    }

    internal static string BushingStatusLine(BushingStatus status, IReadOnlyList<string>? layers = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (!UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return status.Line(layers, BushingPhraseFormat, BushingArgumentText);
        return BushingArgumentText(status.Line(layers, null, null));
    }

    private static bool IsBushing2DView(string mode) => mode == "section";

    internal string BushingSectionId => _bshSection;

    /// <summary>
    /// While editing, the edited instance is looked up by id in the document, falling back to
    /// _bshResult when it is not found there. Otherwise the first selected id picks a bushing
    /// instance, and every selected id must be one of its outputs, so a mixed or partial selection
    /// yields null.
    /// </summary>
    private CadPartSetTemplateInstance? BushingObservedInstance(CadDocument document)
    {
        var edit = _bshEdit;
        if (edit is not null)
        {
            return CadDesignSession.LocatePartSets(document)
                       .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
                   ?? _bshResult;
        }
        if (_selectedDesignItemIds.Length == 0)
            return null;
        var selected = _selectedDesignItemIds;
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.bushing" &&
                                 x.Instance.Outputs.Any(o => o.ItemId == selected[0]))?.Instance;
        if (instance is null || !selected.All(id => instance.Outputs.Any(o => o.ItemId == id)))
            return null;
        return instance;
    }

    /// <summary>
    /// Priority is the diagnostic model first, then the last drawable evaluation while editing,
    /// then the saved model of the instance.
    /// </summary>
    private BushingEvaluation? BushingDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        var diagnostic = _bshDiagnostic?.Item1;
        if (diagnostic is not null)
            return diagnostic;
        if (_bshEdit is not null && _bshLastEvaluation is { Drawable: true } last)
            return last;
        return instance is not null ? BushingSavedModel(instance) : null;
    }

    private bool BushingObservable
        => _bshEdit is not null || BushingObservedInstance(_session.Document) is not null;

    /// <summary>
    /// "solo" toggles solo selection and is never stored as a mode. Other modes are ignored when
    /// nothing is observable, when they are already active, or when they are unknown.
    /// </summary>
    public void SetBushingViewMode(string mode)
    {
        if (mode == "solo")
        {
            ToggleBushingSolo();
            return;
        }
        if (!BushingObservable || _bshViewMode == mode || !BushingViewModes.Contains(mode))
            return;
        _bshViewMode = mode;
        BushingObservationChanged();
    }

    /// <summary>
    /// Clamps to 0–100, so 150 becomes 100. Setting progress also switches to path mode, and the
    /// call does nothing only when path mode is already showing the same value.
    /// </summary>
    public void SetBushingProgress(int progress)
    {
        if (!BushingObservable)
            return;
        var clamped = Math.Clamp(progress, 0, 100);
        if (_bshViewMode == "path" && _bshProgress == clamped)
            return;
        _bshProgress = clamped;
        _bshViewMode = "path";
        BushingObservationChanged();
    }

    /// <summary>
    /// Choosing a section also forces section mode. An unknown section id, or nothing observable,
    /// leaves the state unchanged.
    /// </summary>
    public void SetBushingSection(string section)
    {
        if (!BushingObservable || !BushingSectionIds.Contains(section))
            return;
        if (_bshSection == section && _bshViewMode == "section")
            return;
        _bshSection = section;
        _bshViewMode = "section";
        BushingObservationChanged();
    }

    private void ToggleBushingSolo()
    {
        ToggleSoloSelection();
        RefreshBushingObservation();
        if (_bshEdit is null)
            RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Raises the three property notifications before the refreshes, so the refreshed panels read
    /// the new mode, progress and section. The desk-plate card is refreshed only outside an edit
    /// session.
    /// </summary>
    private void BushingObservationChanged()
    {
        OnPropertyChanged("BushingViewMode");
        OnPropertyChanged("BushingCurrentProgress");
        OnPropertyChanged("BushingSectionId");
        RefreshBushingObservation();
        RefreshBushingLiveBlocks();
        if (_bshEdit is null)
            RefreshDeskPlateItemCard();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Unknown mode names fall back to the "whole" label.
    /// </summary>
    private static string BushingViewName(string mode)
        => BshT("Design.Bushing.Mode." + (mode == "solo" || BushingViewModes.Contains(mode) ? mode : "whole"));

    /// <summary>
    /// Builds one chip per view mode plus a trailing solo chip. The solo chip gets a command only
    /// when solo is active or possible, and it is marked active only while solo is on.
    /// </summary>
    private List<DeskPlateChip> BushingModeChips(string prefix, bool enabled = true)
    {
        var chips = BushingViewModes
            .Select(mode => new DeskPlateChip(
                BushingViewName(mode),
                "",
                prefix + mode,
                enabled ? new RelayCommand(() => SetBushingViewMode(mode)) : null,
                enabled && mode == _bshViewMode))
            .ToList();
        chips.Add(new DeskPlateChip(
            BushingViewName("solo"),
            "",
            prefix + "solo",
            enabled && (IsSoloSelection || CanSoloSelection) ? new RelayCommand(() => SetBushingViewMode("solo")) : null,
            enabled && IsSoloSelection));
        return chips;
    }

    /// <summary>
    /// With no instance and no edit session the bar is cleared. The progress control is created
    /// once and reused. The readout shows the timeline brief at the current progress, or a
    /// not-generated header when no model exists, and is blank outside path mode.
    /// </summary>
    private void RefreshBushingViewBar(CadPartSetTemplateInstance? instance, BushingEvaluation? model)
    {
        var view = BushingView;
        if (instance is null && _bshEdit is null)
        {
            view.ClearBar();
            return;
        }
        view.Modes = BushingModeChips("Design.Bushing.View.", true);
        view.IsBar = true;
        var onPath = _bshViewMode == "path";
        if (onPath)
        {
            var progress = _bshBarProgress ??= new DeskPlateProgress("Design.Bushing.Bar.ProgressValue", SetBushingProgress);
            progress.Show(_bshProgress, BshF("Design.Bushing.Path.ProgressLabel", new object[] { _bshProgress }));
            view.Progress = progress;
        }
        view.HasProgress = onPath;
        if (onPath && model is not null)
        {
            var brief = BushingBrief(model, _bshProgress);
            view.ReadoutHead = brief.Head;
            view.ReadoutBody = brief.Body;
            view.ReadoutFull = brief.Full;
            view.IsReadoutDanger = brief.Danger;
        }
        else if (onPath)
        {
            view.ReadoutHead = BshF("Design.Bushing.Path.ProgressHead", new object[] { _bshProgress, BshT("Design.Bushing.Path.NotGenerated") });
            view.ReadoutBody = "";
            view.ReadoutFull = view.ReadoutHead;
            view.IsReadoutDanger = false;
        }
        else
        {
            view.ReadoutHead = "";
            view.ReadoutBody = "";
            view.ReadoutFull = "";
            view.IsReadoutDanger = false;
        }
        view.ModeNote = BushingModeNote(model);
    }

    /// <summary>
    /// A source note appears only during an edit. A diagnostic model reports awaiting or draft. A
    /// usable or building result, or a draft that has no errors and is not invalid, gives no note.
    /// Otherwise the note names the last committed result version, or reports that no result
    /// exists.
    /// </summary>
    private string? BushingDisplaySourceNote()
    {
        var edit = _bshEdit;
        if (edit is null)
            return null;
        if (_bshDiagnostic.HasValue)
            return BshT(_bshAwait.HasValue ? "Design.Bushing.View.Source.Await" : "Design.Bushing.View.Source.Draft");
        if (edit.CanUseCurrentResult || edit.State == TemplateEditState.Building)
            return null;
        if (edit.DraftErrors.Count == 0 && edit.State != TemplateEditState.Invalid)
            return null;
        var committed = edit.Committed;
        if (committed is null)
            return BshT("Design.Bushing.View.Source.NoResult");
        return BshF("Design.Bushing.View.Source.LastValid", new object[] { committed.ResultVersion });
    }

    /// <summary>
    /// The print note needs a drawable model with a print layout; otherwise print mode falls
    /// through to the generic note. A source note, when present, is prefixed using the localized
    /// clause separator.
    /// </summary>
    private string BushingModeNote(BushingEvaluation? model)
    {
        string note;
        if (_bshViewMode == "print" && model is { Drawable: true } && BushingPrintLayout(model) is { } slot)
        {
            note = BshF("Design.Bushing.View.Note.print",
                new object[] { BushingRoleName(model.Spec.Structure), BushingPoseName(slot.PoseId), BshT3(slot.Size) });
        }
        else if (_bshViewMode == "path")
        {
            note = BshF("Design.Bushing.View.Note.path", new object[] { _bshProgress });
        }
        else
        {
            note = BshT("Design.Bushing.View.Note." + (BushingViewModes.Contains(_bshViewMode) ? _bshViewMode : "whole"));
        }
        var source = BushingDisplaySourceNote();
        return source is null ? note : source + BshT("Design.Bushing.Arg.ClauseSeparator") + note;
    }

    /// <summary>
    /// Returns whether the part with this key is shown and its Z offset. The bushing is always
    /// shown and moves only in path mode while the current step is "mount". In whole mode, path.*
    /// keys are hidden. In apart mode only shaft and mount are shown, at their explode offsets. In
    /// path mode contact is hidden, and the shaft stays hidden until the timeline reaches its first
    /// shaft step; with steps [mount, shaft] and the current step at index 0, the shaft is not
    /// shown.
    /// </summary>
    internal static (bool Found, double Dz) BushingKeyPose(BushingEvaluation model, string key, string mode, int progress)
    {
        var isPathKey = key.StartsWith("path.", StringComparison.Ordinal);
        if (key == "bushing")
        {
            var position = mode == "path" ? BushingCurrentRow(model, progress) : null;
            return (true, position?.Row is { Key: "mount" } ? position.Row.MoverOffsetZ(position.StepProgress) : 0d);
        }
        switch (mode)
        {
            case "whole":
                return (!isPathKey, 0d);
            case "apart":
                return key is "shaft" or "mount"
                    ? (true, BushingReferences.ExplodeOffset(model.Chain, key))
                    : (false, 0d);
            case "path":
                if (key == "contact")
                    return (false, 0d);
                if (key != "shaft")
                    return (true, 0d);
                var shaftStep = -1;
                for (var i = 0; i < model.Path.Count; i++)
                {
                    if (model.Path[i].Key == "shaft")
                    {
                        shaftStep = i;
                        break;
                    }
                }
                var current = BushingCurrentRow(model, progress);
                if (shaftStep >= 0 && current is not null && current.StepIndex < shaftStep)
                    return (false, 0d);
                return (true, current?.Row is { Key: "shaft" } ? current.Row.MoverOffsetZ(current.StepProgress) : 0d);
            default:
                return (false, 0d);
        }
    }

    /// <summary>
    /// An empty path has no current row, so callers treat every part as unmoved.
    /// </summary>
    private static BushingTimelinePosition? BushingCurrentRow(BushingEvaluation model, int progress)
        => model.Path.Count != 0 ? BushingTimeline.At(model.Path, progress) : null;

    /// <summary>
    /// Needs a drawable model with at least one mesh vertex, and the result is cached per model.
    /// The first row of the Matrix4x4 takes m[0], m[3] and m[6], so the 3×3 rotation is transposed
    /// into the Matrix4x4 layout. Translation is left zero there and stored separately in the slot.
    /// </summary>
    internal static BushingPrintSlot? BushingPrintLayout(BushingEvaluation model)
    {
        if (!model.Drawable || model.Mesh?.Vertices is not { Length: > 0 })
            return null;
        if (BushingPrintCache.TryGetValue(model, out var cached))
            return cached;
        var transform = BushingOutput.Of(BushingOutput.RecommendedPose(model.Spec));
        var m = transform.Matrix;
        if (m is null)
            return null;
        var placement = BushingOutput.Place(model.Mesh, transform);
        var rotation = new Matrix4x4(
            (float)m[0], (float)m[3], (float)m[6], 0f,
            (float)m[1], (float)m[4], (float)m[7], 0f,
            (float)m[2], (float)m[5], (float)m[8], 0f,
            0f, 0f, 0f, 1f);
        var slot = new BushingPrintSlot(
            transform.PoseId,
            rotation,
            new Vector3((float)placement.Translation.X, (float)placement.Translation.Y, (float)placement.Translation.Z),
            placement.Envelope);
        return BushingPrintCache.GetValue(model, _ => slot);
    }

    /// <summary>
    /// Converts the generator's placement origin from double to float components.
    /// </summary>
    private static Vector3 BushingPlacementOf(BushingEvaluation model)
    {
        var origin = BushingGenerator.Placement(model).Origin;
        return new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
    }
}
