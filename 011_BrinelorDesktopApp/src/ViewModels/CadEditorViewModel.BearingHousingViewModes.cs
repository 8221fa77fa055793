/*
 * Translates bearing-housing messages and statuses, which are written with Han characters, into
 * the current UI language, and keeps the editor's bearing-housing observation state: view mode,
 * path progress, section and solo selection. Translation matches whole phrases from the
 * localization catalogues first. Failing that, it splits text on separators, tries pattern texts
 * and bracket suffixes, keeps the candidate that leaves the fewest Han characters, and memoizes
 * the outcome per language. Every observation setter goes through
 * BearingHousingObservationChanged, which raises notifications and refreshes the view bar, live
 * blocks, item card, preview and dimensions. Static helpers give each body's offset for the
 * exploded, path and print views.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.HandStamp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The BearingHousing observation state of <see cref="CadEditorViewModel"/>.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last evaluation of the draft being edited; BearingHousingDisplayedModel shows it only while
    /// editing and only if it is drawable.
    /// </summary>
    private BearingHousingEvaluation? _brhLastEvaluation;
    /// <summary>
    /// Progress control for the path mode, created on first use and reused so the bar keeps one
    /// instance bound to SetBearingHousingProgress.
    /// </summary>
    private DeskPlateProgress? _brhBarProgress;
    /// <summary>
    /// Built once on first use: maps each catalogue text of every supported language, and its
    /// English text, back to its key. Keys that are templates with "{0}" are left out because their
    /// text cannot match literally. When two keys share a text, the key visited last wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> BearingHousingPhraseIndex = new(delegate
    {
        Dictionary<string, string> dictionary = new(StringComparer.Ordinal);
        foreach (global::Brinelor.Desktop.Localization.BrinelorLanguage language in Brinelor.Desktop.Localization.DesktopLocalization.Supported)
        {
            Brinelor.Desktop.Localization.DesktopLocalization load = Brinelor.Desktop.Localization.DesktopLocalization.Load(language.Code);
            foreach (KeyValuePair<string, string> pair in load.Entries)
            {
                // Only keys that the English catalogue also holds are indexed, so an English text
                // always exists for the reverse mapping.
                if (!pair.Key.Contains("{0}", StringComparison.Ordinal) && Brinelor.Desktop.Localization.DesktopLocalization.Containing(global::Brinelor.Desktop.Localization.BrinelorLanguage.English.Code, pair.Key).Entries.ContainsKey(pair.Key))
                {
                    string english = Brinelor.Desktop.Localization.DesktopLocalization.Containing(global::Brinelor.Desktop.Localization.BrinelorLanguage.English.Code, pair.Key).Text(pair.Key);
                    if (english.Contains("{0}", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    dictionary[pair.Value] = pair.Key;
                    // The English text maps to the key as well, so a message that already arrives
                    // in English is recognised.
                    dictionary[english] = pair.Key;
                }
            }
        }
        return dictionary;
    });
    /// <summary>
    /// Bracketed phrases: texts whose key starts with "Design.BearingHousing.Arg.", at least two
    /// characters long, starting and ending with the first characters of the open and close bracket
    /// texts. They are sorted longest first so a longer suffix is tried before a shorter one it
    /// ends with.
    /// </summary>
    private static readonly Lazy<(string Suffix, string Key)[]> BearingHousingBracketSuffixes = new(delegate
    {
        return
        [
            .. BearingHousingPhraseIndex.Value
                .Where(pair => pair.Value.StartsWith("Design.BearingHousing.Arg.", StringComparison.Ordinal)
                    && pair.Key.Length >= 2 && pair.Key[0] == BrhT("Design.BearingHousing.Arg.OpenBracket")[0]
                    && pair.Key[^1] == BrhT("Design.BearingHousing.Arg.CloseBracket")[0])
                .OrderByDescending(pair => pair.Key.Length)
                .Select(pair => (pair.Key, pair.Value)),
        ];
    });

    /// <summary>
    /// Returns a translation and the count of Han characters it still leaves, or null with the
    /// piece's Han count. An exact phrase match costs zero. A Chinese UI needs no translation, so
    /// anything beyond an exact match is returned unchanged. Other pieces try separator splits,
    /// pattern texts and bracket suffixes, and keep the candidate with the fewest leftovers.
    /// </summary>
    private static (string? Translation, int Han) BearingHousingConvert(string piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return (null, 0);
        }
        if (BearingHousingPhraseIndex.Value.TryGetValue(piece, out string? key))
        {
            return (BearingHousingResolve(key, piece), 0);
        }
        int han = BearingHousingHanCount(piece);
        // In a Chinese UI the source text is already readable, so only the Han count is reported.
        if (UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return (null, han);
        }
        (string Mode, string Text) memoKey = (UiTexts.LanguageCode, piece);
        if (BearingHousingArgumentMemo.TryGetValue(memoKey, out (string?, int) memo))
        {
            return memo;
        }
        // Seeds the memo with failure before recursing, so a nested call on this same piece gets
        // (null, han) instead of looping.
        BearingHousingArgumentMemo[memoKey] = (null, han);

        string? best = null;
        int left = int.MaxValue;
        // Keeps a candidate only if it leaves strictly fewer Han characters, so on a tie the
        // earlier stage wins: separators first, then patterns, then suffixes.
        void Offer(string text, int rest)
        {
            if (rest < left)
            {
                best = text;
                left = rest;
            }
        }

        // A sentence is spliced from its pieces, joined by the connector of this language.
        foreach ((string separator, string joinKey) in new[]
                 {
                    ("；", "Design.BearingHousing.Arg.ClauseSeparator"),
                    (" · ", "Design.BearingHousing.Arg.ReadingSeparator"),
                    ("、", "Design.BearingHousing.Arg.ListSeparator"),
                    ("＋", "Design.BearingHousing.Arg.PlusSeparator"),
                 })
        {
            // Example: a piece made of two known phrases joined by "；" splits into two pieces that
            // each translate at zero cost. They are joined with the ClauseSeparator text and
            // offered at 0, which skips the later stages.
            if (piece.Contains(separator, StringComparison.Ordinal))
            {
                (string? Text, int Han)[] pieces = piece.Split(separator, StringSplitOptions.None)
                    .Select(BearingHousingPieceOrPlain)
                    .ToArray();
                // A split is offered only if every part translated or is plain text; one
                // untranslatable part rejects that separator.
                if (pieces.All(p => p.Text != null))
                {
                    Offer(string.Join(BrhT(joinKey), pieces.Select(p => p.Text)), pieces.Sum(p => p.Han));
                }
            }
        }

        // Pattern texts are consulted only when no split gave a fully translated result; the loop
        // stops at the first zero-leftover candidate.
        if (left > 0)
        {
            foreach ((string pattern, int patternHan) in BearingHousingPatternTexts(piece))
            {
                Offer(pattern, patternHan);
                if (left == 0)
                {
                    break;
                }
            }
        }

        if (left > 0)
        {
            foreach ((string suffix, string suffixKey) in BearingHousingBracketSuffixes.Value)
            {
                // The piece must be strictly longer than the suffix so something remains to
                // translate in front of it.
                if (piece.Length > suffix.Length && piece.EndsWith(suffix, StringComparison.Ordinal))
                {
                    (string? Text, int Han) inner = BearingHousingPieceOrPlain(
                        piece[..^suffix.Length]);
                    if (inner.Text != null)
                    {
                        string rendered = BearingHousingResolve(suffixKey, suffix);
                        // An ASCII parenthesis gets a space before it when the inner text ends in
                        // a non-space character, so it does not touch the preceding word.
                        if (rendered.StartsWith('('))
                        {
                            if (inner.Text.Length > 0 && !char.IsWhiteSpace(inner.Text[^1]))
                            {
                                rendered = " " + rendered;
                            }
                        }
                        Offer(inner.Text + rendered, inner.Han);
                        if (left == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        (string? Translation, int Han) result = best == null ? (null, han) : (best, left);
        // Bounds the memo by clearing it entirely once it holds 8192 entries, then stores the
        // current result.
        if (BearingHousingArgumentMemo.Count >= 8192)
        {
            BearingHousingArgumentMemo.Clear();
        }
        BearingHousingArgumentMemo[memoKey] = result;
        return result;
    }

    /// <summary>
    /// Translates one split part. A lone full-width colon or semicolon becomes the language's
    /// separator text. An untranslated part that still contains Han characters fails with null.
    /// Anything else, such as digits, units or Latin text, passes through verbatim with zero cost.
    /// An empty part therefore yields an empty string.
    /// </summary>
    private static (string? Text, int Han) BearingHousingPieceOrPlain(string piece)
    {
        switch (piece)
        {
            case "：":
                return (BrhT("Design.BearingHousing.Arg.ColonSeparator"), 0);
            case "；":
                return (BrhT("Design.BearingHousing.Arg.ClauseSeparator"), 0);
        }
        (string? Translation, int Han) converted = BearingHousingConvert(piece);
        if (converted.Translation != null)
        {
            return converted;
        }
        // A bare number or unit within a line is normal, not a sign of leftover prose.
        return BearingHousingHanCount(piece) > 0 ? (null, 0) : (piece, 0);
    }

    /// <summary>
    /// Counts characters in U+4E00 to U+9FFF, the basic CJK Unified Ideographs block; ideographs
    /// outside that block and surrogate pairs are not counted.
    /// </summary>
    private static int BearingHousingHanCount(string text)
    {
        int count = 0;
        foreach (char ch in text)
        {
            if (ch is >= '\u4E00' and <= '\u9FFF')
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A message's argument rendered as a whole sentence.
    /// </summary>
    internal static string BearingHousingArgumentText(string? piece) =>
        BearingHousingArgument(piece) ?? piece!;

    /// <summary>A validation message rendered in the language the panel speaks.</summary>
    internal static string BearingHousingIssueText(BearingHousingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return BearingHousingArgumentText(issue.Message);
    }

    /// <summary>
    /// The code is not used; only the message text is rendered.
    /// </summary>
    private static string BearingHousingIssueTextOf(string? code, string message) =>
        BearingHousingArgumentText(message);

    /// <summary>
    /// Geometry issues are localized by the panel; if there is no panel, or the panel returns null,
    /// the raw message is shown.
    /// </summary>
    private string BearingHousingFieldIssueText(string? code, string message) =>
        code?.StartsWith("geometry:", StringComparison.Ordinal) == true
            ? _brhPanel?.LocalizeIssue(code, message) ?? message
            : BearingHousingIssueTextOf(code, message);

    /// <summary>A status rendered in the language the panel speaks.</summary>
    internal static string BearingHousingStatusText(BearingHousingStatus status, string layer)
    {
        ArgumentNullException.ThrowIfNull(status);
        // In a Chinese UI the whole panel text is passed through once. Otherwise PanelText
        // receives the phrase formatter and argument translator so each argument is rendered
        // separately.
        return UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? BearingHousingArgumentText(status.PanelText(layer))
            : status.PanelText(layer, BearingHousingPhraseFormat, BearingHousingArgumentText);
    }

    /// <summary>A two-line status card rendered in the language the panel speaks.</summary>
    internal static string BearingHousingStatusLine(BearingHousingStatus status,
        IReadOnlyList<string>? layers = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Same split as BearingHousingStatusText: a Chinese UI renders the finished line, other
        // languages format it piecewise.
        return UiTexts.LanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? BearingHousingArgumentText(status.Line(layers))
            : status.Line(layers, BearingHousingPhraseFormat, BearingHousingArgumentText);
    }

    /// <summary>The display modes usable with the current options - every mode works on the first output.</summary>
    public static IReadOnlyList<string> BearingHousingViewModes { get; } =
    [
        "assembled", "parts", "print", "path", "axial", "radial",
    ];

    internal string BearingHousingSectionId => _brhSection;

    private static bool IsBearingHousing2DView(string mode) =>
        mode == "axial" || mode == "radial";

    /// <summary>The bearing housing being edited, or the one that holds the whole selection.</summary>
    private CadPartSetTemplateInstance? BearingHousingObservedInstance(CadDocument document)
    {
        // While editing, the edited instance is looked up in the document by id, falling back to
        // _brhResult when the document does not hold it.
        if (_brhEdit is { } edit)
        {
            CadPartSetLocation? located = CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
            return located?.Instance ?? _brhResult;
        }
        if (_selectedDesignItemIds.Length == 0)
        {
            return null;
        }
        Guid[] selected = _selectedDesignItemIds;
        // Finds the first bearing-housing instance that owns the first selected item, then accepts
        // it only if it owns all of them. For example, a selection spanning two housings yields
        // null.
        CadPartSetLocation? part = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.bearing-housing"
                && x.Instance.Outputs.Any(o => o.ItemId == selected[0]));
        if (part?.Instance is not { } instance)
        {
            return null;
        }
        return selected.All(id => instance.Outputs.Any(o => o.ItemId == id)) ? instance : null;
    }

    /// <summary>
    /// Priority: a diagnostic model, then a drawable preview while editing, then the instance's
    /// saved model.
    /// </summary>
    private BearingHousingEvaluation? BearingHousingDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        // A diagnostic pass belongs to the draft it computed, not to whatever the intent holds by now.
        var diagnostic = _brhDiagnostic?.Model;
        if (diagnostic == null)
        {
            if (_brhEdit != null && _brhLastEvaluation is { Drawable: true } preview)
            {
                return preview;
            }
            return instance == null ? null : BearingHousingSavedModel(instance);
        }
        return diagnostic;
    }

    /// <summary>
    /// True while editing, or when the current selection lies entirely in one bearing housing.
    /// </summary>
    private bool BearingHousingObservable =>
        _brhEdit != null || BearingHousingObservedInstance(_session.Document) != null;

    /// <summary>Shows the active part's representation; with a body selected, that body alone.</summary>
    public void SetBearingHousingViewMode(string mode)
    {
        if (mode == "solo")
        {
            ToggleBearingHousingSolo();
            return;
        }
        // Ignored when nothing is observed, the mode is unchanged or unknown, which avoids a
        // redundant refresh.
        if (!BearingHousingObservable || _brhViewMode == mode
            || !BearingHousingViewModes.Contains(mode))
        {
            return;
        }
        _brhViewMode = mode;
        BearingHousingObservationChanged();
    }

    /// <summary>Moves the assembly along its path (0-100); switches to the path mode.</summary>
    public void SetBearingHousingProgress(int progress)
    {
        if (!BearingHousingObservable)
        {
            return;
        }
        // Example: 140 clamps to 100 and -5 to 0. Setting the same value while already in path
        // mode does nothing; any other value also switches to path mode.
        int clamped = Math.Clamp(progress, 0, 100);
        if (_brhViewMode == "path" && _brhProgress == clamped)
        {
            return;
        }
        _brhProgress = clamped;
        _brhViewMode = "path";
        BearingHousingObservationChanged();
    }

    public void SetBearingHousingSection(string section)
    {
        // The section is accepted only if BearingHousingSectionKind gives it a view mode; that
        // mode becomes the current one.
        if (!BearingHousingObservable
            || BearingHousingSectionKind(section) is not { } mode)
        {
            return;
        }
        if (_brhSection == section && _brhViewMode == mode)
        {
            return;
        }
        _brhSection = section;
        _brhViewMode = mode;
        BearingHousingObservationChanged();
    }

    /// <summary>Toggles the solo selection and refreshes the observation.</summary>
    private void ToggleBearingHousingSolo()
    {
        // The selection toggles first so the refresh sees the new solo state; the item card is
        // refreshed only outside editing.
        ToggleSoloSelection();
        RefreshBearingHousingObservation();
        if (_brhEdit == null)
        {
            RefreshDeskPlateItemCard();
        }
    }

    /// <summary>
    /// Raises the three bound properties, then rebuilds every view that depends on mode, progress
    /// or section, including the preview and viewport dimensions.
    /// </summary>
    private void BearingHousingObservationChanged()
    {
        OnPropertyChanged(nameof(BearingHousingViewMode));
        OnPropertyChanged(nameof(BearingHousingCurrentProgress));
        OnPropertyChanged(nameof(BearingHousingSectionId));
        RefreshBearingHousingObservation();
        RefreshBearingHousingLiveBlocks();
        if (_brhEdit == null)
        {
            RefreshDeskPlateItemCard();
        }
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Label key "Design.BearingHousing.Mode." plus the mode; any unknown mode uses "whole".
    /// </summary>
    private static string BearingHousingViewName(string mode) =>
        BrhT("Design.BearingHousing.Mode." + (mode == "solo" || BearingHousingViewModes.Contains(mode) ? mode : "whole"));

    /// <summary>
    /// One chip per view mode plus a solo chip. When disabled, chips have no command and none is
    /// marked active. The solo chip is clickable only if solo is active or possible.
    /// </summary>
    private List<DeskPlateChip> BearingHousingModeChips(string prefix, bool enabled = true)
    {
        List<DeskPlateChip> chips = BearingHousingViewModes.Select(mode => new DeskPlateChip(
            BearingHousingViewName(mode),
            "",
            prefix + mode,
            enabled ? new RelayCommand(() => SetBearingHousingViewMode(mode)) : null,
            enabled && mode == _brhViewMode)).ToList();
        chips.Add(new DeskPlateChip(
            BearingHousingViewName("solo"),
            "",
            prefix + "solo",
            enabled && (IsSoloSelection || CanSoloSelection)
                ? new RelayCommand(() => SetBearingHousingViewMode("solo"))
                : null,
            enabled && IsSoloSelection));
        return chips;
    }

    private void RefreshBearingHousingViewBar(CadPartSetTemplateInstance? instance, BearingHousingEvaluation? model)
    {
        BearingHousingViewViewModel card = BearingHousingView;
        // With no observed instance and no edit session the bar is cleared and nothing else is
        // set.
        if (instance == null && _brhEdit == null)
        {
            card.ClearBar();
            return;
        }
        card.Modes = BearingHousingModeChips("Design.BearingHousing.View.");
        card.IsBar = true;
        bool path = _brhViewMode == "path";
        if (path)
        {
            DeskPlateProgress progress = _brhBarProgress ??= new DeskPlateProgress(
                "Design.BearingHousing.Bar.ProgressValue", SetBearingHousingProgress);
            progress.Show(_brhProgress, BrhF("Design.BearingHousing.Path.ProgressLabel", _brhProgress));
            card.Progress = progress;
        }
        card.HasProgress = path;
        // In path mode the readout describes the model at the current progress. Without a model it
        // shows the progress with a not-generated head. Outside path mode the readouts are
        // blanked.
        if (path && model != null)
        {
            BearingHousingBriefText b = BearingHousingBrief(model, _brhProgress);
            card.ReadoutHead = b.Head;
            card.ReadoutBody = b.Body;
            card.ReadoutFull = b.Full;
            card.IsReadoutDanger = b.Danger;
        }
        else if (path)
        {
            card.ReadoutHead = BrhF("Design.BearingHousing.Path.ProgressHead", _brhProgress,
                BrhT("Design.BearingHousing.Path.NotGenerated"));
            card.ReadoutBody = "";
            card.ReadoutFull = card.ReadoutHead;
            card.IsReadoutDanger = false;
        }
        else
        {
            card.ReadoutHead = "";
            card.ReadoutBody = "";
            card.ReadoutFull = "";
            card.IsReadoutDanger = false;
        }
        card.ModeNote = BearingHousingModeNote(model);
    }

    /// <summary>
    /// Explains where the shown model comes from, only while editing. A diagnostic draft says
    /// whether it is awaited. A usable or building result needs no note, and neither does a clean
    /// valid draft. Otherwise it says there is no result or names the last valid result version.
    /// </summary>
    private string? BearingHousingDisplaySourceNote()
    {
        if (_brhEdit is not { } edit)
        {
            return null;
        }
        if (_brhDiagnostic != null)
        {
            return BrhT(_brhAwait != null
                ? "Design.BearingHousing.View.Source.Await"
                : "Design.BearingHousing.View.Source.Draft");
        }
        if (edit.CanUseCurrentResult || edit.State == TemplateEditState.Building)
        {
            return null;
        }
        if (edit.DraftErrors.Count == 0 && edit.State != TemplateEditState.Invalid)
        {
            return null;
        }
        return edit.Committed == null
            ? BrhT("Design.BearingHousing.View.Source.NoResult")
            : BrhF("Design.BearingHousing.View.Source.LastValid", edit.Committed.ResultVersion);
    }

    /// <summary>
    /// In print mode with a drawable model, each laid-out body is listed by role, pose and size.
    /// Path mode names the progress. Other modes use a per-mode note, with unknown modes falling
    /// back to "whole". Any source note is prefixed with a clause separator.
    /// </summary>
    private string BearingHousingModeNote(BearingHousingEvaluation? model)
    {
        string text = _brhViewMode == "print" && model is { Drawable: true }
            ? BrhF("Design.BearingHousing.View.Note.print",
                string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), BearingHousingPrintLayout(model)
                    .Select(slot => BrhF("Design.BearingHousing.View.PrintMember",
                        BearingHousingRoleName(slot.Role, model.Spec.Structure),
                        BearingHousingPoseName(slot.Role, slot.PoseId, model.Spec.Structure),
                        BrhT3(slot.Size)))))
            : _brhViewMode == "path"
                ? BrhF("Design.BearingHousing.View.Note.path", _brhProgress)
                : BrhT("Design.BearingHousing.View.Note." + (BearingHousingViewModes.Contains(_brhViewMode) ? _brhViewMode : "whole"));
        return BearingHousingDisplaySourceNote() is { } source
            ? source + BrhT("Design.BearingHousing.Arg.ClauseSeparator") + text
            : text;
    }

    /// <summary>How far a body flies in the exploded mode, by its role.</summary>
    internal static Vector3 BearingHousingExplodeOffset(BearingHousingEvaluation model, string key)
    {
        // Offsets are multiples of 14: "ret" goes up Y by 14 and "cap" along Z by 14. The bearing
        // moves 33.6 along Y, or 30.8 along Z for structure S03.
        const float step = 14f;
        if (key == "ret")
        {
            return new Vector3(0f, step, 0f);
        }
        if (key == "cap")
        {
            return new Vector3(0f, 0f, step);
        }
        if (key == "brg")
        {
            // The bearing withdraws along the shaft so the housing and rings stay visible.
            return model.Chain.Structure != BearingHousingStructure.S03
                ? new Vector3(0f, step * 2.4f, 0f)
                : new Vector3(0f, 0f, step * 2.2f);
        }
        BearingHousingHardwareItem? item = model.Hardware.FirstOrDefault(h => h.Key == key);
        if (item == null)
        {
            return Vector3.Zero;
        }
        // Screws move 22.4 along their axis and other hardware -14. Example: a screw on the Y axis
        // in group "cap" ends at (0, 22.4, 14). An unknown key stays at zero.
        float d = item.IsScrew ? step * 1.6f : -step;
        Vector3 offset = item.Axis == BearingHousingCellAxis.Y
            ? new Vector3(0f, d, 0f)
            : new Vector3(0f, 0f, d);
        if (item.Group is "cap" or "capn")
        {
            offset.Z += step;
        }
        if (item.Group == "ret")
        {
            offset.Y += step;
        }
        return offset;
    }

    /// <summary>
    /// Where a hardware body is in the shown mode: visibility, and an offset over the full assembly.
    /// </summary>
    internal static (bool Visible, Vector3 Offset) BearingHousingKeyPose(
        BearingHousingEvaluation model, string key, string mode, int progress)
    {
        // "apart" uses the exploded offset. Other non-path modes, the body itself, or a model with
        // no path leave every body in place.
        if (mode == "apart")
        {
            return (true, BearingHousingExplodeOffset(model, key));
        }
        if (mode != "path" || key == "body" || model.Path.Count == 0)
        {
            return (true, Vector3.Zero);
        }
        BearingHousingTimelinePosition position = BearingHousingTimeline.At(model.Path, progress);
        int step = -1;
        // Uses the first path row whose key matches; a key absent from the path is always shown in
        // place.
        for (int s = 0; s < model.Path.Count; s++)
        {
            if (model.Path[s].Key == key)
            {
                step = s;
                break;
            }
        }
        if (step < 0)
        {
            return (true, Vector3.Zero);
        }
        // A step beyond the current one is hidden as not yet assembled. Earlier steps are shown in
        // place, and only the current step moves by the timeline offset at its step progress.
        if (step > position.StepIndex)
        {
            return (false, Vector3.Zero);
        }
        BearingHousingPathRow? row = step >= position.StepIndex ? position.Row : null;
        if (row == null)
        {
            return (true, Vector3.Zero);
        }
        (double dx, double dy, double dz) = BearingHousingTimeline.Offset(row, position.StepProgress);
        return (true, new Vector3((float)dx, (float)dy, (float)dz));
    }

    /// <summary>
    /// Places every body of the model side by side on a flat bed, each in the pose of
    /// <see cref="BearingHousingOutput.RecommendedPose"/>. Computed once per evaluation.
    /// </summary>
    internal static IReadOnlyList<BearingHousingPrintSlot> BearingHousingPrintLayout(BearingHousingEvaluation model)
    {
        // Undrawable models give an empty layout. Otherwise the result is cached per evaluation
        // object in BearingHousingPrintCache, so repeated calls return the same slots.
        if (!model.Drawable)
        {
            return Array.Empty<BearingHousingPrintSlot>();
        }
        return BearingHousingPrintCache.GetValue(model, static m => BearingHousingPrintLayoutCore(m));
    }

    private static IReadOnlyList<BearingHousingPrintSlot> BearingHousingPrintLayoutCore(BearingHousingEvaluation m)
    {
        var parts = new List<(string Key, string PoseId, Matrix4x4 Matrix, HandStampBox3 Box)>();
        foreach (string key in m.Members)
        {
            CadMeshData? mesh = m.Mesh(key);
            // Members with no mesh or no vertices get no slot.
            if (mesh == null || mesh.Vertices is not { Length: > 0 })
            {
                continue;
            }
            string pose = BearingHousingOutput.RecommendedPose(m.Spec, key).Id;
            BearingHousingOutputTransform transform = BearingHousingOutput.Transform(m.Spec, key, pose);
            // The nine-element rotation is copied transposed: the first row takes elements 0, 3
            // and 6. There is no translation; the bed placement is carried separately in the
            // slot's offset.
            Matrix4x4 matrix = new(
                (float)transform.Matrix[0], (float)transform.Matrix[3], (float)transform.Matrix[6], 0f,
                (float)transform.Matrix[1], (float)transform.Matrix[4], (float)transform.Matrix[7], 0f,
                (float)transform.Matrix[2], (float)transform.Matrix[5], (float)transform.Matrix[8], 0f,
                0f, 0f, 0f, 1f);
            parts.Add((key, pose, matrix, BearingHousingOutput.Place(mesh, transform).Box));
        }
        // Slots are laid left to right by box width with an 8-unit gap. Widths 20 and 30 give
        // centres 10 and 43 and a total of 58 once the trailing gap is dropped. Shifting by -29
        // gives slot centres -19 and 14, spanning -29 to 29.
        double cursor = 0;
        var centers = new List<double>();
        foreach (var part in parts)
        {
            double width = part.Box.X1 - part.Box.X0;
            centers.Add(cursor + width / 2);
            cursor += width + 8;
        }
        double total = parts.Count == 0 ? 0 : cursor - 8;
        return parts.Select((part, index) =>
        {
            double x0 = centers[index] - total / 2;
            // The body is centred on its slot and rests on the bed.
            var offset = new Vector3(
                (float)(x0 - (part.Box.X0 + part.Box.X1) / 2),
                (float)(-(part.Box.Y0 + part.Box.Y1) / 2),
                (float)(-part.Box.Z0));
            return new BearingHousingPrintSlot(part.Key, part.PoseId, part.Matrix, offset,
                BearingHousingEnvelope.SizeOf(part.Box), x0);
        }).ToArray();
    }

    private static Vector3 BearingHousingPlacementOf(BearingHousingEvaluation model)
    {
        // Converts the generator's placement origin for the model to a float vector.
        CadVector3 origin = BearingHousingGenerator.Placement(model).Origin;
        return new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
    }
}
