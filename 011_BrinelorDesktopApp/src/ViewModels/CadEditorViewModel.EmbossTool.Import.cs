/*
 * Imports and keeps SVG sources and trace images for the emboss tool, and turns the current
 * parameter values into tool inputs, saved resources, panel notices and panel actions. Each import
 * is staged in _emtImport and _emtAdopt under _emtImportSerial, and DropEmbossToolImportRequest
 * bumps that serial. Any continuation resumed after an await compares its captured serial, edit
 * session or panel with the current ones and quietly stops on a mismatch. While an import is
 * pending, PassEmbossToolImportGateAsync blocks other actions and offers to continue, wait or
 * cancel. A WAIT is recorded and settled later by RefreshEmbossToolImportState, and notices and
 * actions are grouped by role, with "unroll" and "inner" folded into "art".
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using System.Globalization;
using System.IO;
using System.Text;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Limit for an SVG source in UTF-8 bytes, checked against the picked file's reported length
    /// before reading and against the encoded text in AddEmbossToolSvgSource; for example,
    /// 2,000,000 passes and 2,000,001 is rejected.
    /// </summary>
    private const long EmbossToolSvgBudget = 2_000_000;
    /// <summary>
    /// Limit in bytes for a trace image that AddEmbossToolTraceImage will hold.
    /// </summary>
    private const long EmbossToolTraceBudget = 8_000_000;

    /// <summary>The open emboss settings panel; null while no settings are offered.</summary>
    private TemplateSettingsViewModel? _emtPanel;

    /// <summary>The serial of the confirmation an adoption may still show.</summary>
    private long _emtConfirmSerial;

    /// <summary>Raised whenever the 2D draft's basis changes, so stale completions can be recognised.</summary>
    private long _emtDraftGeneration;

    /// <summary>The staged import: its serial, file name, role and current stage.</summary>
    private (long Serial, string Name, string Role, string Stage)? _emtImport;

    /// <summary>A pending adoption: its serial, name and the confirmation serial it shows.</summary>
    private (long Serial, string Name, long Generation)? _emtAdopt;

    /// <summary>
    /// Compared with a WAIT's captured serial once the import stops pending: a match reports the
    /// wait as done, anything else as cancelled.
    /// </summary>
    private long _emtImportCommittedSerial;

    /// <summary>
    /// Note shown in the panel group named by Group; the text is a function, so it is produced
    /// again each time notices are built.
    /// </summary>
    private (PpNoticeKind Kind, Func<string> Text, string Group)? _emtImportNote;

    /// <summary>The action that chose to WAIT for the pending import: import serial, target and role.</summary>
    private (long Serial, string Target, string Group)? _emtImportWait;

    /// <summary>
    /// Outcome note of a settled WAIT, shown only in its own group.
    /// </summary>
    private (PpNoticeKind Kind, Func<string> Text, string Group)? _emtWaitNote;

    /// <summary>
    /// With text off, the inputs carry the values alone; with text on but no cached text bundle,
    /// null is returned so callers can tell that text is not ready yet.
    /// </summary>
    private EmbossToolInputs? EmbossToolInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!EmbossToolParameterResolver.TextOn(values))
        {
            return new EmbossToolInputs(values, null, null);
        }
        EmbossToolTextBundle? text = EmbossToolTextCached(values);
        if (text is null)
        {
            return null;
        }
        return new EmbossToolInputs(values, null, new EmbossToolTextInputs(text.Line1, text.Line2));
    }

    /// <summary>
    /// Never null: when the text is not ready, inputs without text are produced, so the result can
    /// lack text the values ask for.
    /// </summary>
    private EmbossToolInputs EmbossToolInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => EmbossToolInputsCached(values) ?? new EmbossToolInputs(values, null, null);

    private static EmbossToolInputs EmbossToolInputsFor(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolTextBundle? text)
        => new EmbossToolInputs(values, null, text is null ? null : new EmbossToolTextInputs(text.Line1, text.Line2));

    /// <summary>
    /// Rebuilds inputs from the saved instance's parameters and stored text outlines rather than
    /// from the text cache.
    /// </summary>
    private static EmbossToolInputs EmbossToolSavedInputs(CadPartSetTemplateInstance instance)
        => EmbossToolInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);

    /// <summary>The SVG sources and trace images the values ask to keep with the saved part.</summary>
    private (IReadOnlyDictionary<string, string>? Svg, IReadOnlyDictionary<string, byte[]>? Trace) EmbossToolStorage(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // An SVG is included only when its reference is marked Keep and its source is held; a kept
        // reference with no held source is skipped, and outline and art naming one resource share
        // one entry.
        Dictionary<string, string> svg = new(StringComparer.Ordinal);
        CookieCutterSvgOutline? outline = EmbossToolParameterResolver.SvgOutline(values);
        if (outline is not null && outline.Keep && _emtSvgSources.TryGetValue(outline.Resource, out string? outlineSource))
        {
            svg[outline.Resource] = outlineSource;
        }
        CookieCutterSvgReference? art = EmbossToolParameterResolver.SvgReference(values);
        if (art is not null && art.Keep && _emtSvgSources.TryGetValue(art.Resource, out string? artSource))
        {
            svg[art.Resource] = artSource;
        }
        // The trace image is kept only when "tr.keep" is set (off by default), a trace reference
        // resolves and its image is held.
        Dictionary<string, byte[]>? trace = null;
        if (EmbossToolParameterResolver.Flag(values, "tr.keep", false)
            && EmbossToolParameterResolver.Trace(values) is { } reference
            && _emtTraceImages.TryGetValue(reference.Resource, out byte[]? image))
        {
            trace = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [reference.Resource] = image };
        }
        // Empty results come back as null, so callers see nothing to store.
        return (svg.Count > 0 ? svg : null, trace);
    }

    private bool EmbossToolOutputPending => IsEmbossToolImportPending || EmbossTool2DHasContent;

    private bool EmbossToolLifecyclePending => EmbossToolOutputPending;

    /// <summary>
    /// The import gate is asked only after the 2D gate passes, so a blocked 2D step never shows the
    /// import dialog; true means both passed.
    /// </summary>
    private async Task<bool> PassEmbossToolLifecycleGateAsync(string target)
    {
        bool passed = await PassEmbossTool2DGateAsync(target);
        if (passed)
        {
            passed = await PassEmbossToolImportGateAsync(target);
        }
        return passed;
    }

    internal bool IsEmbossToolSaved => !IsDirty && !EmbossToolHasUnsavedSession;

    /// <summary>
    /// With no edit or no panel nothing counts as unsaved. Otherwise an unapplied or uncommitted
    /// edit, pending output, draft errors, deferred drafts, a build in progress or an await all
    /// count. Failing those, the canonical current values with raw inputs are compared to the
    /// committed parameters.
    /// </summary>
    private bool EmbossToolHasUnsavedSession
    {
        get
        {
            TemplateEditSession<CadPartSetTemplateInstance>? edit = _emtEdit;
            if (edit is null || _emtPanel is null)
            {
                return false;
            }
            if (!edit.IsApplied || edit.Committed is not { } committed || EmbossToolOutputPending)
            {
                return true;
            }
            if (edit.DraftErrors.Count > 0 || _emtDeferredDrafts.Count > 0 || edit.State == TemplateEditState.Building || _emtAwait.HasValue)
            {
                return true;
            }
            return EmbossToolParameterResolver.Canonical(EmbossToolValues(), EmbossToolRawInputs())
                != EmbossToolParameterResolver.Canonical(committed.Parameters, null);
        }
    }

    /// <summary>
    /// Notifies the three properties that depend on the saved state.
    /// </summary>
    private void RefreshEmbossToolSavedState()
    {
        OnPropertyChanged(nameof(IsEmbossToolSaved));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(CanSaveProject));
    }

    /// <summary>Writes content changes into the draft; returns false when nothing changed or no panel is open.</summary>
    internal bool WriteEmbossToolContent(IReadOnlyDictionary<string, TemplateParameterValue> changes, string kind = "content")
    {
        // Only the kinds "content" and "import" may write; any other kind returns false without
        // touching the draft.
        TemplateSettingsViewModel? panel = _emtPanel;
        if (_emtEdit is null || panel is null || kind is not ("content" or "import"))
        {
            return false;
        }
        Dictionary<string, TemplateParameterValue> before = EmbossToolValues();
        // Comparing canonical forms after applying the changes means changes that restate current
        // values write nothing, refresh nothing and record no step.
        if (EmbossToolParameterResolver.Canonical(EmbossToolParameterResolver.Apply(before, changes), null)
            == EmbossToolParameterResolver.Canonical(before, null))
        {
            return false;
        }
        // Values are written first, then the panel re-resolves, then the step is recorded against
        // the values from before the change.
        SetEmbossToolValues(changes);
        panel.RefreshResolution();
        EmbossToolStepChanged(kind, before);
        return true;
    }

    internal IReadOnlyDictionary<string, TemplateParameterValue>? EmbossToolDraftValues
        => _emtPanel is not null ? EmbossToolValues() : null;

    internal string? AddEmbossToolSvgSource(string? source)
    {
        // Null, empty or over-budget sources return null and store nothing.
        if (string.IsNullOrEmpty(source) || Encoding.UTF8.GetByteCount(source) > EmbossToolSvgBudget)
        {
            return null;
        }
        // The source is stored under the id SvgContentId computes from it, replacing any entry
        // already under that id.
        string id = EmbossToolParameterResolver.SvgContentId(source);
        _emtSvgSources[id] = source;
        return id;
    }

    internal void AddEmbossToolTraceImage(string id, byte[]? bytes)
    {
        // Ids that are not content ids, missing or empty bytes and over-budget images are ignored
        // silently; a valid image replaces any entry with the same id.
        if (!CookieCutterTraceReference.IsContentId(id) || bytes is null || bytes.Length <= 0 || bytes.Length > EmbossToolTraceBudget)
        {
            return;
        }
        _emtTraceImages[id] = bytes;
    }

    /// <summary>Lets the view pick an SVG file: its length, name and a reader for its bytes; null when cancelled.</summary>
    public Func<Task<(long Length, string Name, Func<Task<byte[]>> Read)?>>? PickEmbossToolSvgFileAsync { get; set; }

    internal Func<string, Task>? EmbossToolImportGateForTests { get; set; }

    internal string? EmbossToolImportStage => _emtImport?.Stage;

    /// <summary>
    /// Empty when there is no note.
    /// </summary>
    internal string EmbossToolImportNoteText => _emtImportNote?.Text() ?? "";

    internal string EmbossToolWaitNoteText => _emtWaitNote?.Text() ?? "";

    /// <summary>Settles a WAIT once the import is no longer pending and refreshes the panel.</summary>
    private void RefreshEmbossToolImportState()
    {
        // A WAIT settles only once the import is no longer pending. The wait tuple is captured in
        // the note's closure, so the note keeps its target after _emtImportWait is cleared.
        if (_emtImportWait is { } wait && !IsEmbossToolImportPending)
        {
            _emtImportWait = null;
            if (wait.Serial == _emtImportCommittedSerial)
            {
                _emtWaitNote = (PpNoticeKind.Info, () => EmtF("Design.EmbossTool.Import.WaitDone", wait.Target), wait.Group);
            }
            else
            {
                _emtWaitNote = (PpNoticeKind.Warning, () => EmtF("Design.EmbossTool.Import.WaitCancelled", wait.Target), wait.Group);
            }
        }
        // Without a panel only the notes change; the eligibility, panel and saved-state refresh
        // need an open panel.
        if (_emtPanel is null)
        {
            return;
        }
        UpdateEmbossToolEligibility();
        RefreshEmbossToolPanel();
        RefreshEmbossToolSavedState();
    }

    /// <summary>While an import is pending, the requested action is blocked and the user may continue, wait
    /// for the import, or cancel it. Returns true only once the import was cancelled.</summary>
    private async Task<bool> PassEmbossToolImportGateAsync(string target)
    {
        // No pending import lets the action through; a missing edit or panel blocks it.
        if (!IsEmbossToolImportPending)
        {
            return true;
        }
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _emtEdit;
        TemplateSettingsViewModel? panel = _emtPanel;
        if (edit is null || panel is null)
        {
            return false;
        }
        // A second dialog cannot be shown while one is open, so the action is blocked with a
        // status message instead.
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Import.BlockedByDialog"));
            return false;
        }
        // Serial, name and role are captured before the await so a stale answer can be recognised
        // and reported with the right names.
        long serial = _emtImportSerial;
        string name = _emtImport?.Name ?? (_emtAdopt?.Name ?? "");
        string role = _emtImport?.Role ?? "art";
        // "continue" is the default answer; it and any answer other than wait or cancel-import
        // leave the import running and block the action.
        var answer = await DeskPlateDialog.AskAsync(
            EmtT("Design.EmbossTool.Import.GateTitle"),
            EmtF("Design.EmbossTool.Import.GateBody", [name, target]),
            "continue",
            EmtT("Design.EmbossTool.Import.GateContinue"),
            [
                ("wait", EmtF("Design.EmbossTool.Import.GateWait", target), "soft"),
                ("cancel-import", EmtF("Design.EmbossTool.Import.GateCancel", target), "danger"),
            ]);
        // If the session was replaced, the import was dropped or replaced, or it finished while
        // the dialog showed, the answer no longer applies.
        if (edit != _emtEdit || serial != _emtImportSerial || !IsEmbossToolImportPending)
        {
            return false;
        }
        // Waiting blocks the action now; RefreshEmbossToolImportState posts the done or cancelled
        // note once the import stops pending.
        if (answer == "wait")
        {
            _emtImportWait = (serial, target, role);
            _emtWaitNote = null;
            RefreshEmbossToolImportState();
            return false;
        }
        if (answer != "cancel-import")
        {
            return false;
        }
        // Only cancelling the import lets the requested action proceed.
        CancelEmbossToolImport();
        return true;
    }

    /// <summary>Raises the draft generation and drops a pending import whose basis no longer applies.</summary>
    internal void InvalidateEmbossToolImport()
    {
        // The generation rises even with no import pending, so any completion holding the old
        // generation is stale.
        _emtDraftGeneration++;
        if (!IsEmbossToolImportPending)
        {
            return;
        }
        DropEmbossToolImportRequest();
        RefreshEmbossToolImportState();
    }

    /// <summary>Cancels a still-staged import without staging anything and posts a cancellation note.</summary>
    internal void CancelEmbossToolImport()
    {
        if (!IsEmbossToolImportPending)
        {
            return;
        }
        // Name and role are read before the drop, because it clears both _emtImport and _emtAdopt;
        // the role defaults to "art".
        string name = _emtImport?.Name ?? (_emtAdopt?.Name ?? "");
        string role = _emtImport?.Role ?? "art";
        DropEmbossToolImportRequest();
        _emtImportNote = (PpNoticeKind.Info, () => EmtF("Design.EmbossTool.Import.Cancelled", name), role);
        RefreshEmbossToolImportState();
    }

    /// <summary>Forgets the staged import and adoption, and closes the adoption's confirmation if it still shows.</summary>
    private void DropEmbossToolImportRequest()
    {
        // The adoption's confirmation serial is read before clearing. Bumping _emtImportSerial
        // makes every awaited continuation holding the old serial stale. The dialog is closed only
        // if it is still open and is that adoption's confirmation.
        long? adoption = _emtAdopt?.Generation;
        _emtImport = null;
        _emtAdopt = null;
        _emtImportSerial++;
        if (adoption is { } adoptionId && adoptionId == _emtConfirmSerial && DeskPlateDialog.IsOpen)
        {
            DeskPlateDialog.Cancel();
        }
    }

    /// <summary>Drops the import and wait notes, the wait flow and the 2D trace.</summary>
    private void ClearEmbossToolImportState()
    {
        // The staged import and its serial are left as they are, so a pending import stays
        // pending.
        _emtImportNote = null;
        _emtWaitNote = null;
        _emtImportWait = null;
        _emt2dTrace = null;
    }

    private IEnumerable<DeskPlateNotice> EmbossToolImportNotices(string group)
    {
        // At most three notices come back: the busy stage for the group being imported, the import
        // note and the wait note, each under a key suffixed with the group.
        group = EmbossToolImportGroup(group);
        List<DeskPlateNotice> notices = new();
        if (_emtImport is { } import && import.Role == group)
        {
            // The stage value is part of a localization key, for example
            // "Design.EmbossTool.Import.Stage." followed by the stage.
            string stage = EmtT("Design.EmbossTool.Import.Stage." + import.Stage);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, EmtF("Design.EmbossTool.Import.Busy", import.Name, stage), "Design.EmbossTool.Import.Busy." + group));
        }
        if (_emtImportNote is { } note && note.Group == group)
        {
            notices.Add(new DeskPlateNotice(note.Kind, note.Text(), "Design.EmbossTool.Import.Note." + group));
        }
        if (_emtWaitNote is { } waitNote && waitNote.Group == group)
        {
            notices.Add(new DeskPlateNotice(waitNote.Kind, waitNote.Text(), "Design.EmbossTool.Import.Wait." + group));
        }
        return notices;
    }

    private IEnumerable<DeskPlateAction> EmbossToolImportActions(string group, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        group = EmbossToolImportGroup(group);
        List<DeskPlateAction> actions = new();
        // A cancel action appears only in the group whose role is being imported.
        if (_emtImport is { } import && import.Role == group)
        {
            actions.Add(new DeskPlateAction(EmtT("Design.EmbossTool.Import.Cancel"), new RelayCommand(CancelEmbossToolImport), "Design.EmbossTool.Import.Cancel." + group, "ghost", ""));
        }
        // The trace group has no keep toggle, so it gets at most the cancel action.
        if (group == "trace")
        {
            return actions;
        }
        bool outer = group == "outer";
        // Any group other than "outer" reads the art reference.
        string? resource = outer
            ? EmbossToolParameterResolver.SvgOutline(values)?.Resource
            : EmbossToolParameterResolver.SvgReference(values)?.Resource;
        bool keep = outer
            ? (EmbossToolParameterResolver.SvgOutline(values)?.Keep ?? false)
            : (EmbossToolParameterResolver.SvgReference(values)?.Keep ?? false);
        if (!string.IsNullOrEmpty(resource))
        {
            // The toggle is disabled (null command) unless the source is held, the edit exists
            // with no draft errors and no import is pending. Its hint names the draft when the
            // source is held and otherwise the missing source.
            bool available = _emtSvgSources.ContainsKey(resource)
                && _emtEdit?.DraftErrors is { Count: 0 }
                && !IsEmbossToolImportPending;
            actions.Add(new DeskPlateAction(
                EmtT(keep ? "Design.EmbossTool.Import.KeepOff" : "Design.EmbossTool.Import.KeepOn"),
                available ? new RelayCommand(() => ToggleEmbossToolSvgKeep(group)) : null,
                "Design.EmbossTool.Import.Keep." + (outer ? "Outer" : "Art"),
                "ghost",
                EmtT(_emtSvgSources.ContainsKey(resource) ? "Design.EmbossTool.Panel.DraftFirst" : "Design.EmbossTool.Import.KeepMissing")));
        }
        return actions;
    }

    /// <summary>
    /// Flips Keep in the role's JSON reference, written to "o.svg" for outer and "i.svg" for art,
    /// through WriteEmbossToolContent as a content step. A reference whose source is not held is
    /// left unchanged.
    /// </summary>
    internal void ToggleEmbossToolSvgKeep(string role)
    {
        if (_emtEdit is null || _emtPanel is null)
        {
            return;
        }
        role = EmbossToolImportGroup(role);
        Dictionary<string, TemplateParameterValue> values = EmbossToolValues();
        Dictionary<string, TemplateParameterValue> changes = new(StringComparer.Ordinal);
        if (role == "outer" && EmbossToolParameterResolver.SvgOutline(values) is { } outline && _emtSvgSources.ContainsKey(outline.Resource))
        {
            changes["o.svg"] = new TemplateTextValue(((CookieCutterJsonObject)outline.With("keep", CookieCutterJson.Bool(!outline.Keep))).Json);
        }
        else if (role == "art" && EmbossToolParameterResolver.SvgReference(values) is { } art && _emtSvgSources.ContainsKey(art.Resource))
        {
            changes["i.svg"] = new TemplateTextValue(((CookieCutterJsonObject)art.With("keep", CookieCutterJson.Bool(!art.Keep))).Json);
        }
        if (changes.Count > 0)
        {
            WriteEmbossToolContent(changes);
        }
    }

    internal void ImportEmbossToolSvg(string target)
    {
        // The task is discarded, so the caller does not wait for the import.
        _ = ImportEmbossToolSvgAsync(target);
    }

    /// <summary>
    /// Order: capture the session, locate a pending input instead of importing, pass the 2D gate,
    /// pick a file, re-check the session, reject by reported length, then read and import. Every
    /// await is followed by a check that the session and panel are still the same.
    /// </summary>
    public async Task ImportEmbossToolSvgAsync(string target)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _emtEdit;
        TemplateSettingsViewModel? vm = _emtPanel;
        if (edit is null || vm is null)
        {
            return;
        }
        string role = EmbossToolSvgRole(target);
        // With another input pending, the user is taken to it and no import starts.
        string? pending = EmbossToolPendingInput(edit);
        if (pending is not null)
        {
            EmbossToolLocate(pending);
            return;
        }
        if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.ImportSvg"), true) || edit != _emtEdit)
        {
            return;
        }
        if (PickEmbossToolSvgFileAsync is null)
        {
            _emtImportNote = (PpNoticeKind.Warning, () => EmtT("Design.EmbossTool.Import.NoPicker"), role);
            RefreshEmbossToolPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]>> Read)? picked;
        try
        {
            picked = await PickEmbossToolSvgFileAsync();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        // A cancelled picker or a replaced session or panel ends quietly with no note.
        if (picked is not { } file || edit != _emtEdit || vm != _emtPanel)
        {
            return;
        }
        // The reported length is checked before any bytes are read, so an oversized file is never
        // loaded.
        Func<string>? early = EmbossToolEarlyReject(file.Length, EmbossToolSvgBudget, "svgBudget");
        if (early is not null)
        {
            _emtImportNote = (PpNoticeKind.Danger, () => EmtF("Design.EmbossTool.Import.Rejected", file.Name, early()), role);
            RefreshEmbossToolPanel();
            return;
        }
        await ImportEmbossToolSvgAsync(edit, vm, file.Name, role, file.Read);
    }

    /// <summary>Rejects an empty file or one over the budget before it is read; null when it may be read.</summary>
    private Func<string>? EmbossToolEarlyReject(long length, long budget, string code)
    {
        // Zero or a negative length counts as empty. The reason is a function, so its text is
        // localized when shown; for 2,500,000 bytes against 2,000,000, both numbers appear with
        // invariant group separators.
        if (length <= 0)
        {
            return () => EmtT("Design.EmbossTool.Import.Reject.empty");
        }
        if (length > budget)
        {
            return () => EmtF(
                "Design.EmbossTool.Import.Reject." + code,
                length.ToString("N0", CultureInfo.InvariantCulture),
                budget.ToString("N0", CultureInfo.InvariantCulture));
        }
        return null;
    }

    /// <summary>Decodes strict UTF-8 without a leading byte order mark; null when the bytes are not valid UTF-8.</summary>
    private static string? DecodeEmbossToolSvg(byte[] data)
    {
        try
        {
            // Invalid bytes throw DecoderFallbackException rather than being replaced. GetString
            // keeps a leading byte order mark, so one U+FEFF is removed by hand; an empty array
            // gives an empty string.
            string text = new UTF8Encoding(false, true).GetString(data);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// For example "inner" and "unroll" become "art", while "outer" and "trace" stay as they are.
    /// </summary>
    private static string EmbossToolImportGroup(string group)
        => group is "unroll" or "inner" ? "art" : group;

    /// <summary>
    /// The outer role is used only for target "outer" on a non-roller; a roller's outer import,
    /// like every other target, goes to "art".
    /// </summary>
    private string EmbossToolSvgRole(string target)
        => target == "outer" && !EmbossToolParameterResolver.IsRoller(EmbossToolValues()) ? "outer" : "art";
}
