/*
 * Manages the editor's stencil session: SVG sources and trace images held in memory by content id,
 * the saved text outlines with the digest behind the text cache, and the state of an SVG import in
 * progress. A saved instance fills the resource dictionaries, and StencilStorage later writes back
 * only the resources whose parameters are marked keep. An import runs from ImportStencilSvgAsync
 * through the 2D gate, the file picker and a size check before RunStencilSvgImportAsync. Other
 * actions must pass PassStencilLifecycleGateAsync, which can ask the user to wait for or cancel
 * the import. The import serial is bumped whenever a request is dropped, so code resuming after an
 * await can detect that its request is stale.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Clipper2Lib;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;
using SkiaSharp;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// With keepSession true the current session entries stay and saved entries are merged over
    /// them. An SVG source is loaded only when its id recomputes from its text, so mismatched pairs
    /// are skipped. Trace images need a well-formed content id and at least one byte. Saved
    /// outlines are replaced in both cases, and a null instance leaves them empty.
    /// </summary>
    private void LoadStencilResources(CadPartSetTemplateInstance existing, bool keepSession = false)
    {
        if (!keepSession) { _stcSvgSources.Clear(); _stcTraceImages.Clear(); }
        if (existing?.PatternSources is { } patterns)
            foreach (var (id, source) in patterns)
                if (StencilParameterResolver.IsSvgContentId(id) && source is { Length: > 0 } &&
                    StencilParameterResolver.SvgContentId(source) == id) _stcSvgSources[id] = source;
        if (existing?.ImageSources is { } images)
            foreach (var (id, bytes) in images)
                if (CookieCutterTraceReference.IsContentId(id) && bytes is { Length: > 0 }) _stcTraceImages[id] = bytes;
        SetStencilSavedOutlines(existing?.TextOutlines);
    }
    // The saved outlines, their digest (part of the text cache key) and a cleared text cache
    // (SetNapkinRingSavedOutlines form).
    private void SetStencilSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Copying into a fresh ordinal dictionary means later changes to the caller's dictionary
        // cannot alter the saved outlines or the digest.
        _stcSavedOutlines = outlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // Ordinal key sorting keeps the digest independent of enumeration order: keys "b" and "a"
        // give "a:<hash>,b:<hash>". "-" marks the empty case.
        _stcSavedDigest = _stcSavedOutlines.Count == 0 ? "-"
            : string.Join(",", _stcSavedOutlines.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + CadTemplateInstance.Hash(p.Value)));
        // The text cache is shared under _stcTextGate, and its entries were keyed by the old
        // digest, so they are dropped here.
        lock (_stcTextGate) { _stcTextCache.Clear(); }
    }

    private void ClearStencilResources()
    {
        // This also clears the import and wait notes and the 2D trace, unlike
        // LoadStencilResources.
        _stcSvgSources.Clear(); _stcTraceImages.Clear(); SetStencilSavedOutlines(null);
        ClearStencilImportState();
    }

    private StencilDevice StencilCurrentDevice()
    {
        var volume = _previewBuildVolume;
        // A null printer name becomes an empty string, and the dimensions come from the current
        // preview build volume.
        return new StencilDevice(PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }
    private StencilInputs? StencilInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // With text off, no rendered text is needed. With text on, a null result means the cached
        // text bundle is not available yet, so callers can tell "pending" apart from "no text".
        if (!StencilParameterResolver.TextOn(values)) return new StencilInputs(values);
        var text = StencilTextCached(values);
        return text is null ? null : new StencilInputs(values, null, new StencilTextInputs(text.Line1, text.Line2));
    }
    private StencilInputs StencilInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        StencilInputsCached(values) ?? new StencilInputs(values);
    private static StencilInputs StencilInputsFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilTextBundle? text) =>
        new(values, null, text is null ? null : new StencilTextInputs(text.Line1, text.Line2));
    private static StencilInputs StencilSavedInputs(CadPartSetTemplateInstance instance) =>
        StencilInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);

    private (IReadOnlyDictionary<string, string>? Patterns, IReadOnlyDictionary<string, byte[]>? Images) StencilStorage(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only resources referenced by the current parameters and flagged keep are returned. If
        // the outline and the art refer to the same id, a single entry results.
        var patterns = new Dictionary<string, string>(StringComparer.Ordinal);
        if (StencilParameterResolver.SvgOutline(values) is { Keep: true } outline &&
            _stcSvgSources.TryGetValue(outline.Resource, out var source)) patterns[outline.Resource] = source;
        if (StencilParameterResolver.SvgReference(values) is { Keep: true } reference &&
            _stcSvgSources.TryGetValue(reference.Resource, out var source2)) patterns[reference.Resource] = source2;
        Dictionary<string, byte[]>? images = null;
        // The trace image is kept only when "tr.keep" is set; it defaults to false. Empty results
        // are returned as null.
        if (StencilParameterResolver.Flag(values, "tr.keep", false) &&
            StencilParameterResolver.Trace(values) is { } trace && _stcTraceImages.TryGetValue(trace.Resource, out var bytes))
            images = new(StringComparer.Ordinal) { [trace.Resource] = bytes };
        return (patterns.Count > 0 ? patterns : null, images);
    }

    private bool StencilOutputPending => IsStencilImportPending || Stencil2DHasContent;
    private bool StencilLifecyclePending => StencilOutputPending;
    private async Task<bool> PassStencilLifecycleGateAsync(string target) =>
        await PassStencil2DGateAsync(target) && await PassStencilImportGateAsync(target);
    internal bool IsStencilSaved => !IsDirty && !StencilHasUnsavedSession;
    private bool StencilHasUnsavedSession
    {
        get
        {
            var edit = _stcEdit;
            if (edit is null || _stcPanel is null) return false;
            // A session counts as unsaved while it is unapplied, uncommitted or has output
            // pending.
            if (!edit.IsApplied || edit.Committed is not { } committed || StencilOutputPending) return true;
            // Draft errors, deferred drafts, a build in progress or an outstanding await also
            // count as unsaved.
            if (edit.DraftErrors.Count > 0 || _stcDeferredDrafts.Count > 0 || edit.State == TemplateEditState.Building ||
                _stcAwait is not null) return true;
            var values = StencilValues();
            // Otherwise the session is unsaved only when the canonical current values, including
            // raw inputs, differ from the committed parameters.
            return StencilParameterResolver.Canonical(values, StencilRawInputs()) !=
                StencilParameterResolver.Canonical(committed.Parameters);
        }
    }
    private void RefreshStencilSavedState()
    {
        // These three properties depend on the saved state, so bindings are notified together.
        OnPropertyChanged(nameof(IsStencilSaved));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(CanSaveProject));
    }

    internal bool WriteStencilContent(IReadOnlyDictionary<string, TemplateParameterValue> changes, string kind = "content")
    {
        // Any kind other than "content" or "import" is refused.
        if (_stcEdit is null || _stcPanel is null || kind is not ("content" or "import")) return false;
        var values = StencilValues();
        // The changes are compared in canonical form, so writing values equal to the current ones
        // returns false and triggers no refresh.
        if (StencilParameterResolver.Canonical(StencilParameterResolver.Apply(values, changes)) ==
            StencilParameterResolver.Canonical(values)) return false;
        SetStencilValues(changes);
        _stcPanel.RefreshResolution();
        // Receives the values captured before SetStencilValues, i.e. the state before the change.
        StencilStepChanged(kind, values);
        return true;
    }
    internal IReadOnlyDictionary<string, TemplateParameterValue>? StencilDraftValues =>
        _stcPanel is null ? null : StencilValues();

    internal string? AddStencilSvgSource(string source)
    {
        // The limit counts UTF-8 bytes, not characters: 1,000,001 "é" characters encode to
        // 2,000,002 bytes and are rejected.
        if (string.IsNullOrEmpty(source) || Encoding.UTF8.GetByteCount(source) > 2_000_000) return null;
        // The id derives from the content, so adding identical text again yields the same id and
        // overwrites it with equal text.
        var id = StencilParameterResolver.SvgContentId(source);
        _stcSvgSources[id] = source;
        return id;
    }
    internal void AddStencilTraceImage(string id, byte[] bytes)
    {
        // Invalid ids, empty arrays and images over 8,000,000 bytes are silently ignored.
        if (CookieCutterTraceReference.IsContentId(id) && bytes is { Length: > 0 } && bytes.Length <= 8_000_000)
            _stcTraceImages[id] = bytes;
    }

    /// <summary>
    /// The picker returns the length, the name and a deferred reader, so the size can be rejected
    /// before any bytes are read. A null result means nothing was picked.
    /// </summary>
    public Func<Task<(long, string, Func<Task<byte[]>>)?>>? PickStencilSvgFileAsync { get; set; }
    internal Func<string, Task>? StencilImportGateForTests { get; set; }

    internal string? StencilImportStage => _stcImport?.Stage;
    /// <summary>
    /// Notes hold a text factory that is evaluated on each read.
    /// </summary>
    internal string StencilImportNoteText => _stcImportNote?.Text() ?? "";
    internal string StencilWaitNoteText => _stcWaitNote?.Text() ?? "";

    private void RefreshStencilImportState()
    {
        // A recorded wait becomes a note once the import is no longer pending. It is an Info
        // "done" note if the waited-for serial was the one committed, otherwise a Warning
        // "cancelled" note.
        if (_stcImportWait is { } wait && !IsStencilImportPending)
        {
            _stcImportWait = null;
            _stcWaitNote = wait.Serial == _stcImportCommittedSerial
                ? (PpNoticeKind.Info, () => CadTexts.Format("Design.Stencil.Import.WaitDone", wait.Target), wait.Group)
                : (PpNoticeKind.Warning, () => CadTexts.Format("Design.Stencil.Import.WaitCancelled", wait.Target), wait.Group);
        }
        if (_stcPanel is null) return;
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshStencilSavedState();
    }

    private async Task<bool> PassStencilImportGateAsync(string target)
    {
        // With no import pending, the gate always lets the target action through.
        if (!IsStencilImportPending) return true;
        var edit = _stcEdit;
        if (edit is null || _stcPanel is not { } panel) return false;
        // A second dialog cannot be stacked, so the action is blocked with a status message.
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.Stencil.Import.BlockedByDialog"]);
            return false;
        }
        // The serial is captured before the await so that any drop or replacement of the import
        // during the dialog can be detected.
        var serial = _stcImportSerial;
        var subject = _stcImport?.Name ?? _stcAdopt?.Name ?? "";
        var role = _stcImport?.Mode ?? "art";
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["Design.Stencil.Import.GateTitle"],
            CadTexts.Format("Design.Stencil.Import.GateBody", subject, target),
            "continue",
            CadTexts["Design.Stencil.Import.GateContinue"],
            [("wait", CadTexts.Format("Design.Stencil.Import.GateWait", target), "soft"),
                ("cancel-import", CadTexts.Format("Design.Stencil.Import.GateCancel", target), "danger")]);
        // If the edit was replaced, the request was dropped or the import finished while the
        // dialog was open, the answer is discarded.
        if (!ReferenceEquals(edit, _stcEdit) || serial != _stcImportSerial || !IsStencilImportPending) return false;
        if (choice == "wait")
        {
            // Records which serial and target the user is waiting on. RefreshStencilImportState
            // later turns this into the done or cancelled note.
            _stcImportWait = (serial, target, role);
            _stcWaitNote = null;
            RefreshStencilImportState();
            return false;
        }
        // Any other answer, including the default "continue", returns false, so the target action
        // does not run.
        if (choice != "cancel-import") return false;
        CancelStencilImport();
        return true;
    }

    internal void InvalidateStencilImport()
    {
        // The draft generation advances on every call, even when no import is pending.
        _stcDraftGeneration++;
        if (!IsStencilImportPending) return;
        DropStencilImportRequest();
        RefreshStencilImportState();
    }

    internal void CancelStencilImport()
    {
        if (!IsStencilImportPending) return;
        // The name and role are read before DropStencilImportRequest nulls _stcImport and
        // _stcAdopt.
        var name = _stcImport?.Name ?? _stcAdopt?.Name ?? "";
        var role = _stcImport?.Mode ?? "art";
        DropStencilImportRequest();
        _stcImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.Stencil.Import.Cancelled", name), role);
        RefreshStencilImportState();
    }

    private void DropStencilImportRequest()
    {
        var confirming = _stcAdopt?.Serial;
        _stcImport = null;
        _stcAdopt = null;
        // Bumping the serial invalidates every async step still holding the old value, such as the
        // check after the gate dialog.
        _stcImportSerial++;
        // Only the confirmation dialog for this adopt request is cancelled, and only when it is
        // still open.
        if (confirming is { } serial && serial == _stcConfirmSerial && DeskPlateDialog.IsOpen)
            DeskPlateDialog.Cancel();
    }

    private void ClearStencilImportState()
    {
        // The running request and its serial are left unchanged; only notes, the wait record and
        // the 2D trace are reset.
        _stcImportNote = null;
        _stcWaitNote = null;
        _stcImportWait = null;
        _stc2dTrace = null;
    }

    private IEnumerable<DeskPlateNotice> StencilImportNotices(string group)
    {
        var notices = new List<DeskPlateNotice>();
        // The notice ids include the group, so the outer, art and trace panels each get their own
        // busy, note and wait entries.
        if (_stcImport is { } job && job.Mode == group)
        {
            var stage = CadTexts["Design.Stencil.Import.Stage." + job.Stage];
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("Design.Stencil.Import.Busy", job.Name, stage), "Design.Stencil.Import.Busy." + group));
        }
        if (_stcImportNote is { } note && note.Group == group)
            notices.Add(new DeskPlateNotice(note.Kind, note.Text(), "Design.Stencil.Import.Note." + group));
        if (_stcWaitNote is { } wait && wait.Group == group)
            notices.Add(new DeskPlateNotice(wait.Kind, wait.Text(), "Design.Stencil.Import.Wait." + group));
        return notices;
    }

    private IEnumerable<DeskPlateAction> StencilImportActions(string group, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        if (_stcImport is { } job && job.Mode == group)
            actions.Add(new DeskPlateAction(CadTexts["Design.Stencil.Import.Cancel"],
                new RelayCommand(CancelStencilImport), "Design.Stencil.Import.Cancel." + group, "ghost"));
        // The trace group only gets the cancel action; there is no keep toggle for it.
        if (group == "trace") return actions;
        var resource = group == "outer"
            ? StencilParameterResolver.SvgOutline(values)?.Resource
            : StencilParameterResolver.SvgReference(values)?.Resource;
        var keep = group == "outer"
            ? StencilParameterResolver.SvgOutline(values)?.Keep == true
            : StencilParameterResolver.SvgReference(values)?.Keep == true;
        if (resource is { Length: > 0 })
        {
            // The toggle is enabled only when the source is in the session, the draft has no
            // errors and no import is running. A null edit also disables it.
            var enabled = _stcSvgSources.ContainsKey(resource) && _stcEdit?.DraftErrors is { Count: 0 } && !IsStencilImportPending;
            // The label names the opposite of the current keep state. The hint explains a missing
            // source or the need to fix the draft first.
            actions.Add(new DeskPlateAction(CadTexts[keep ? "Design.Stencil.Import.KeepOff" : "Design.Stencil.Import.KeepOn"],
                enabled ? new RelayCommand(() => ToggleStencilSvgKeep(group)) : null,
                "Design.Stencil.Import.Keep." + (group == "outer" ? "Outer" : "Art"), "ghost",
                CadTexts[_stcSvgSources.ContainsKey(resource) ? "Design.Stencil.Panel.DraftFirst" : "Design.Stencil.Import.KeepMissing"]));
        }
        return actions;
    }

    internal void ToggleStencilSvgKeep(string role)
    {
        if (_stcEdit is null || _stcPanel is null) return;
        var values = StencilValues(); var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        if (role == "outer" && StencilParameterResolver.SvgOutline(values) is { } outstanding &&
            _stcSvgSources.ContainsKey(outstanding.Resource))
            updates["o.svg"] = new TemplateTextValue(outstanding.With("keep", CookieCutterJson.Bool(!outstanding.Keep)).Json);
        if (role == "art" && StencilParameterResolver.SvgReference(values) is { } reference && _stcSvgSources.ContainsKey(reference.Resource))
            updates["i.svg"] = new TemplateTextValue(reference.With("keep", CookieCutterJson.Bool(!reference.Keep)).Json);
        // Goes through WriteStencilContent, so an unchanged canonical result is a no-op.
        if (updates.Count > 0) WriteStencilContent(updates);
    }

    /// <summary>
    /// Starts the import and discards the returned task.
    /// </summary>
    internal void ImportStencilSvg(string role) => _ = ImportStencilSvgAsync(role);

    public async Task ImportStencilSvgAsync(string role)
    {
        var edit = _stcEdit;
        if (edit is null || _stcPanel is not { } vm) return;
        // Any role other than "outer" is treated as "art".
        role = role == "outer" ? "outer" : "art";
        var busy = StencilPendingInput(edit);
        if (busy is not null)
        {
            // An unfinished input elsewhere takes priority: it is located and the import is not
            // started.
            StencilLocate(busy);
            return;
        }
        // The edit is checked again after the await, since the gate dialog may have run across a
        // session change.
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.ImportSvg"], true) || !ReferenceEquals(edit, _stcEdit)) return;
        if (PickStencilSvgFileAsync is null)
        {
            _stcImportNote = (PpNoticeKind.Warning,
                () => CadTexts["Design.Stencil.Import.NoPicker"], role);
            RefreshStencilPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]>> Read)? file;
        try { file = await PickStencilSvgFileAsync(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        { vm.SetFailureStatus(e, false); return; }
        if (file is null || !ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel)) return;
        // Uses the length reported by the picker with a 2,000,000 byte budget, so oversized files
        // are rejected before being read.
        if (StencilEarlyReject(file.Value.Length, 2_000_000, "svgBudget") is { } earlyReason)
        {
            _stcImportNote = (PpNoticeKind.Danger,
                () => CadTexts.Format("Design.Stencil.Import.Rejected", file.Value.Name, earlyReason()), role);
            RefreshStencilPanel();
            return;
        }
        await RunStencilSvgImportAsync(edit, vm, file.Value.Name, role, file.Value.Read);
    }

    private Func<string>? StencilEarlyReject(long length, long budget, string code)
    {
        // A length of zero or below is always reported as empty, before the budget is checked.
        if (length <= 0) return () => CadTexts["Design.Stencil.Import.Reject.empty"];
        if (length > budget)
            return () => CadTexts.Format("Design.Stencil.Import.Reject." + code,
                length.ToString("N0", CultureInfo.InvariantCulture), budget.ToString("N0", CultureInfo.InvariantCulture));
        return null;
    }

    // Whether the bytes are SVG text rather than a bitmap: the start of the file (after a UTF-8 byte
    // order mark and white space, up to 1 KiB) holds an "<svg" tag or an XML prolog.
    private static bool StencilLooksLikeSvg(byte[] bytes)
    {
        // GetString keeps a BOM as U+FEFF, so it is trimmed explicitly. A character cut at the
        // 1,024-byte boundary only affects the end of the head. "<?xml" must start the head, while
        // "<svg" may appear anywhere within it.
        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart('\uFEFF').TrimStart();
        return head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
            || head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
    }
}
