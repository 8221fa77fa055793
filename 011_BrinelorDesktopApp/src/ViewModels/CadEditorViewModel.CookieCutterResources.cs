/*
 * Manages the cookie-cutter editor's side resources and import lifecycle: it picks a library entry
 * through a paged dialog, starts free drawing, holds SVG sources and trace images keyed by content
 * id, chooses which of them are stored with an instance, decides whether the session has unsaved
 * state and gates actions behind a pending import. After each await, methods compare a saved
 * `_ccsEdit` snapshot by reference and quit if the edit was replaced. Serial counters
 * (`_ccsConfirmSerial`, `_ccsImportSerial`) let stale dialog answers and import requests be
 * recognised and dropped. Per-role notices and actions built here feed the panel for the "outer"
 * and "inner" sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Loops on one picker dialog: a "page:" answer switches between set and outer entries and
    /// reopens it, a key leaves the loop and is applied, and null or a replaced edit ends without
    /// change.
    /// </summary>
    private async Task PickCookieCutterLibraryAsync(string page, string structure)
    {
        var edit = _ccsEdit;
        if (edit == null || _ccsPanel == null)
            return;
        // The gate awaits user input, so the edit is re-checked afterwards; if it was swapped
        // meanwhile, the pick is abandoned.
        if (!await PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.Library"]) ||
            !ReferenceEquals(edit, _ccsEdit))
            return;

        string? picked;
        while (true)
        {
            // Fixtures are never listed; page "set" shows set entries and any other page value
            // shows the non-set ones.
            var entries = CookieCutterTemplateDefinition.Library
                .Where(e => !e.IsFixture && (page == "set" ? e.IsSet : !e.IsSet))
                .ToList();
            string currentKey = CookieCutterParameterResolver.LibraryKey(CookieCutterValues());
            // The entry matching the current values' library key gets the "current" label in its
            // detail; test ids swap ':' for '.', so key "a:b" becomes "...Row.a.b".
            var rows = entries
                .Select(e => new DeskPlatePickRow(
                    e.Key,
                    CookieCutterLibraryName(e.Key),
                    CadTexts.Format("Design.CookieCutter.Library.RowDetail",
                        CookieCutterLibraryGroupName(e.Group),
                        e.Key == currentKey ? CadTexts["Design.CookieCutter.Library.Current"] : ""),
                    "Design.CookieCutter.Library.Row." + e.Key.Replace(':', '.'))
                {
                    CoverId = "craft.cookie-cutter-stamp.lib." + e.Key,
                    CoverTone = "orange",
                })
                .ToList();
            // The opposite page is offered as an extra button whose result is "page:outer" or
            // "page:set".
            string otherPage = page == "set" ? "outer" : "set";
            // Each dialog opening takes a new serial so that DropCookieCutterImportRequest can
            // tell whether the open dialog is the one tied to an adoption; any pending delay is
            // cancelled while confirming.
            long serial = ++_ccsConfirmSerial;
            _ccsConfirming = true;
            _ccsDelay?.Cancel();
            var ask = DeskPlateDialog.AskPickAsync(
                CadTexts["Design.CookieCutter.Library.Title"],
                CadTexts[page == "set" ? "Design.CookieCutter.Library.BodySets" : "Design.CookieCutter.Library.BodyOuter"],
                rows,
                CadTexts["Design.CookieCutter.Library.PickFirst"],
                row => CadTexts.Format("Design.CookieCutter.Library.Use", row.Title),
                [("page:" + otherPage,
                    CadTexts[otherPage == "set" ? "Design.CookieCutter.Library.PageSets" : "Design.CookieCutter.Library.PageOuter"],
                    "ghost")],
                [new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Library.Gap"],
                    CadTexts["Design.CookieCutter.Library.GapValue"],
                    "Design.CookieCutter.Library.Gap")],
                null);
            _ccsConfirmTask = ask;
            try
            {
                picked = await ask;
            }
            finally
            {
                // Runs in finally so the confirming state is ended with this dialog's serial even
                // when the dialog throws.
                EndCookieCutterConfirm(serial);
            }
            if (!ReferenceEquals(edit, _ccsEdit) || picked == null)
                return;
            if (!picked.StartsWith("page:", StringComparison.Ordinal))
                break;
            // Strips the five-character "page:" prefix, e.g. "page:set" becomes "set", and the
            // loop reopens on that page.
            page = picked.Substring(5);
        }
        await ChangeCookieCutterLibraryAsync(picked, structure);
    }

    /// <summary>
    /// Free drawing needs structure S02; otherwise it only switches the structure choice and
    /// returns without opening the editor.
    /// </summary>
    private async Task StartCookieCutterFreeDrawAsync()
    {
        var edit = _ccsEdit;
        if (edit == null || _ccsPanel is not { } panel)
            return;
        if (!CookieCutterParameterResolver.IsS02(CookieCutterValues()))
        {
            SetCookieCutterStructureChoice("S02");
            return;
        }
        // Forces the inner source to "draw" when the "i.src" field exists, then yields once so the
        // change settles before the inner 2D editor opens for the same edit.
        if (CookieCutterParameterResolver.InnerSource(CookieCutterValues()) != "draw" &&
            panel.Fields.TryGetValue("i.src", out var field))
            field.Parameter.SelectedOption = "draw";
        await Task.Yield();
        if (ReferenceEquals(edit, _ccsEdit))
            OpenCookieCutter2D("inner");
    }

    /// <summary>
    /// Bumped on every InvalidateCookieCutterImport call, whether or not an import was pending.
    /// </summary>
    internal long CookieCutterDraftGeneration => _ccsDraftGeneration;

    /// <summary>
    /// With keepSession false the session stores are emptied first; with true, saved resources
    /// merge over them by id.
    /// </summary>
    private void LoadCookieCutterResources(CadPartSetTemplateInstance? existing, bool keepSession = false)
    {
        if (!keepSession)
        {
            _ccsSvgSources.Clear();
            _ccsTraceImages.Clear();
        }
        if (existing?.PatternSources is { } patterns)
        {
            foreach (var (id, svg) in patterns)
            {
                // An SVG is accepted only when its id has the content-id form and equals the id
                // recomputed from its text, so mismatched pairs are skipped.
                if (CookieCutterParameterResolver.IsSvgContentId(id) && !string.IsNullOrEmpty(svg) &&
                    CookieCutterParameterResolver.SvgContentId(svg) == id)
                    _ccsSvgSources[id] = svg;
            }
        }
        if (existing?.ImageSources is { } images)
        {
            foreach (var (id, bytes) in images)
            {
                if (CookieCutterTraceReference.IsContentId(id) && bytes is { Length: > 0 })
                    _ccsTraceImages[id] = bytes;
            }
        }
        // Called even when there is no instance, which resets saved outlines to null.
        SetCookieCutterSavedOutlines(existing?.TextOutlines);
    }

    /// <summary>
    /// Also drops import and wait notes, any wait request and the 2D trace, not only the stored
    /// sources.
    /// </summary>
    private void ClearCookieCutterResources()
    {
        _ccsSvgSources.Clear();
        _ccsTraceImages.Clear();
        SetCookieCutterSavedOutlines(null);
        _ccsImportNote = null;
        _ccsWaitNote = null;
        _ccsImportWait = null;
        _cc2dTrace = null;
    }

    private CookieCutterDevice CookieCutterCurrentDevice()
    {
        BuildVolume volume = _previewBuildVolume;
        // Dimensions come from the preview build volume; a missing printer name becomes an empty
        // string.
        return new CookieCutterDevice(PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }

    /// <summary>
    /// Returns null only when text is on and no cached text bundle exists; with text off the inputs
    /// carry no text.
    /// </summary>
    private CookieCutterInputs? CookieCutterInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!CookieCutterParameterResolver.TextOn(values))
            return new CookieCutterInputs(values, null, null);
        var text = CookieCutterTextCached(values);
        if (text == null)
            return null;
        return new CookieCutterInputs(values, null, text.Input);
    }

    /// <summary>
    /// Falls back to inputs without text when the cached text is not ready.
    /// </summary>
    private CookieCutterInputs CookieCutterInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterInputsCached(values) ?? new CookieCutterInputs(values, null, null);

    private static CookieCutterInputs CookieCutterInputsFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CookieCutterTextBundle? text) =>
        new CookieCutterInputs(values, null, text?.Input);

    /// <summary>
    /// Built purely from the saved instance's parameters and outlines, ignoring session stores.
    /// </summary>
    private static CookieCutterInputs CookieCutterSavedInputs(CadPartSetTemplateInstance instance) =>
        new CookieCutterInputs(instance.Parameters, null, CookieCutterTextInput.FromOutlines(instance.TextOutlines));

    /// <summary>
    /// Only sources whose Keep flag is set and which are present in the session are stored; outline
    /// and reference with the same resource collapse to one entry.
    /// </summary>
    private (IReadOnlyDictionary<string, string>?, IReadOnlyDictionary<string, byte[]>?) CookieCutterStorage(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var svgs = new Dictionary<string, string>(StringComparer.Ordinal);
        if (CookieCutterParameterResolver.SvgOutline(values) is { Keep: true } outline &&
            _ccsSvgSources.TryGetValue(outline.Resource, out var outlineSvg))
            svgs[outline.Resource] = outlineSvg;
        if (CookieCutterParameterResolver.SvgReference(values) is { Keep: true } reference &&
            _ccsSvgSources.TryGetValue(reference.Resource, out var referenceSvg))
            svgs[reference.Resource] = referenceSvg;

        Dictionary<string, byte[]>? images = null;
        // Trace images are stored only when "tr.keep" is true (default false); empty results come
        // back as null.
        if (CookieCutterParameterResolver.Flag(values, "tr.keep", false) &&
            CookieCutterParameterResolver.Trace(values) is { } trace &&
            _ccsTraceImages.TryGetValue(trace.Resource, out var bytes))
            images = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [trace.Resource] = bytes };

        return (svgs.Count > 0 ? svgs : null, images);
    }

    /// <summary>
    /// Stroke or Unadopted drawing counts as pending output, like an import still running.
    /// </summary>
    private bool CookieCutter2DHasContent =>
        CookieCutter2DState is Cookie2DState.Stroke or Cookie2DState.Unadopted;

    private bool CookieCutterOutputPending => IsCookieCutterImportPending || CookieCutter2DHasContent;

    private bool CookieCutterLifecyclePending => CookieCutterOutputPending;

    /// <summary>
    /// The import gate runs only after the 2D gate passes, through short-circuit &amp;&amp;.
    /// </summary>
    private async Task<bool> PassCookieCutterLifecycleGateAsync(string target) =>
        await PassCookieCutter2DGateAsync(target) && await PassCookieCutterImportGateAsync(target);

    internal bool IsCookieCutterSaved => !IsDirty && !CookieCutterHasUnsavedSession;

    /// <summary>
    /// False with no open edit; true while anything is unapplied, uncommitted, pending, erroring,
    /// deferred, building or awaited; otherwise the canonical current values, raw inputs included,
    /// are compared with the committed parameters.
    /// </summary>
    private bool CookieCutterHasUnsavedSession
    {
        get
        {
            var edit = _ccsEdit;
            if (edit == null || _ccsPanel == null)
                return false;
            if (!edit.IsApplied || edit.Committed is not { } committed || CookieCutterOutputPending)
                return true;
            if (edit.DraftErrors.Count > 0 || _ccsDeferredDrafts.Count > 0 ||
                edit.State == TemplateEditState.Building || _ccsAwait.HasValue)
                return true;
            return CookieCutterParameterResolver.Canonical(CookieCutterValues(), CookieCutterRawInputs()) !=
                   CookieCutterParameterResolver.Canonical(committed.Parameters, null);
        }
    }

    /// <summary>
    /// Raised by name so bindings re-read the saved state, pending changes and save availability.
    /// </summary>
    private void RefreshCookieCutterSavedState()
    {
        OnPropertyChanged("IsCookieCutterSaved");
        OnPropertyChanged("HasPendingTemplateChanges");
        OnPropertyChanged("CanSaveProject");
    }

    /// <summary>
    /// Accepts only kind "content" or "import"; returns false without recording a step when the
    /// changes leave the canonical values unchanged.
    /// </summary>
    internal bool WriteCookieCutterContent(IReadOnlyDictionary<string, TemplateParameterValue> changes, string kind = "content")
    {
        if (_ccsEdit == null || _ccsPanel is not { } panel || kind is not ("content" or "import"))
            return false;
        var before = CookieCutterValues();
        if (CookieCutterParameterResolver.Canonical(CookieCutterParameterResolver.Apply(before, changes), null) ==
            CookieCutterParameterResolver.Canonical(before, null))
            return false;
        // Values are set, resolution refreshed, then the step is recorded against the earlier
        // snapshot.
        SetCookieCutterValues(changes);
        panel.RefreshResolution();
        CookieCutterStepChanged(kind, before);
        return true;
    }

    internal string? AddCookieCutterSvgSource(string? source)
    {
        // Sources over 2,000,000 UTF-8 bytes are rejected; the id comes from the content, so
        // adding the same text again overwrites the same entry.
        if (string.IsNullOrEmpty(source) || Encoding.UTF8.GetByteCount(source) > 2_000_000)
            return null;
        string id = CookieCutterParameterResolver.SvgContentId(source);
        _ccsSvgSources[id] = source;
        return id;
    }

    internal void AddCookieCutterTraceImage(string id, byte[]? bytes)
    {
        // Invalid ids, empty data or images over 8,000,000 bytes are ignored silently.
        if (!CookieCutterTraceReference.IsContentId(id) || bytes == null || bytes.Length <= 0 || bytes.Length > 8_000_000)
            return;
        _ccsTraceImages[id] = bytes;
    }

    public Func<Task<(long, string, Func<Task<byte[]>>)?>>? PickCookieCutterSvgFileAsync { get; set; }

    internal Func<string, Task>? CookieCutterImportGateForTests { get; set; }

    /// <summary>
    /// Item4 is the import stage, also used as a text-key suffix in the busy notice.
    /// </summary>
    internal string? CookieCutterImportStage => _ccsImport?.Item4;

    internal string CookieCutterImportNoteText => _ccsImportNote?.Item2() ?? "";

    internal string CookieCutterWaitNoteText => _ccsWaitNote?.Item2() ?? "";

    /// <summary>
    /// Once a waited-on import is no longer pending, the wait becomes a note for the same role:
    /// Info when its serial equals the committed serial, Warning otherwise.
    /// </summary>
    private void RefreshCookieCutterImportState()
    {
        if (_ccsImportWait is { } wait && !IsCookieCutterImportPending)
        {
            _ccsImportWait = null;
            _ccsWaitNote = wait.Item1 == _ccsImportCommittedSerial
                ? (PpNoticeKind.Info, () => CadTexts.Format("Design.CookieCutter.Import.WaitDone", wait.Item2), wait.Item3)
                : (PpNoticeKind.Warning, () => CadTexts.Format("Design.CookieCutter.Import.WaitCancelled", wait.Item2), wait.Item3);
        }
        if (_ccsPanel == null)
            return;
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
    }

    /// <summary>
    /// Returns true only when no import is pending or the user cancels the import; waiting,
    /// dismissing, an already open dialog or state changing during the dialog all return false.
    /// </summary>
    private async Task<bool> PassCookieCutterImportGateAsync(string target)
    {
        if (!IsCookieCutterImportPending)
            return true;
        var edit = _ccsEdit;
        if (edit == null || _ccsPanel is not { } panel)
            return false;
        if (DeskPlateDialog.IsOpen)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Import.BlockedByDialog"]);
            return false;
        }
        long serial = _ccsImportSerial;
        // The name falls back to the adoption's name and the role defaults to "inner".
        string name = _ccsImport?.Item2 ?? _ccsAdopt?.Item2 ?? "";
        string role = _ccsImport?.Item3 ?? "inner";
        string? choice = await DeskPlateDialog.AskAsync(
            CadTexts["Design.CookieCutter.Import.GateTitle"],
            CadTexts.Format("Design.CookieCutter.Import.GateBody", name, target),
            "continue",
            CadTexts["Design.CookieCutter.Import.GateContinue"],
            [
                ("wait", CadTexts.Format("Design.CookieCutter.Import.GateWait", target), "soft"),
                ("cancel-import", CadTexts.Format("Design.CookieCutter.Import.GateCancel", target), "danger"),
            ],
            null, null, true, null);
        // A bumped import serial means the request this dialog asked about was already dropped or
        // replaced.
        if (!ReferenceEquals(edit, _ccsEdit) || serial != _ccsImportSerial || !IsCookieCutterImportPending)
            return false;
        if (choice == "wait")
        {
            _ccsImportWait = (serial, target, role);
            _ccsWaitNote = null;
            RefreshCookieCutterImportState();
            return false;
        }
        if (choice != "cancel-import")
            return false;
        CancelCookieCutterImport();
        return true;
    }

    /// <summary>
    /// The generation is bumped before the pending check, so it advances even with no import
    /// running.
    /// </summary>
    private void InvalidateCookieCutterImport()
    {
        _ccsDraftGeneration++;
        if (!IsCookieCutterImportPending)
            return;
        DropCookieCutterImportRequest();
        RefreshCookieCutterImportState();
    }

    internal void CancelCookieCutterImport()
    {
        if (!IsCookieCutterImportPending)
            return;
        string name = _ccsImport?.Item2 ?? _ccsAdopt?.Item2 ?? "";
        string role = _ccsImport?.Item3 ?? "inner";
        DropCookieCutterImportRequest();
        _ccsImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.CookieCutter.Import.Cancelled", name), role);
        RefreshCookieCutterImportState();
    }

    /// <summary>
    /// The confirm serial is read before `_ccsAdopt` is cleared; if that adoption's dialog is the
    /// one open, it is cancelled, and the bumped serial voids outstanding gate answers.
    /// </summary>
    private void DropCookieCutterImportRequest()
    {
        long? confirmSerial = _ccsAdopt?.Item3;
        _ccsImport = null;
        _ccsAdopt = null;
        _ccsImportSerial++;
        if (confirmSerial == _ccsConfirmSerial && DeskPlateDialog.IsOpen)
            DeskPlateDialog.Cancel();
    }

    /// <summary>
    /// Per role, in order: busy stage, import note, then wait note.
    /// </summary>
    private IReadOnlyList<DeskPlateNotice> CookieCutterImportNotices(string role)
    {
        var notices = new List<DeskPlateNotice>();
        if (_ccsImport is { } import && import.Item3 == role)
        {
            string stage = CadTexts["Design.CookieCutter.Import.Stage." + import.Item4];
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts.Format("Design.CookieCutter.Import.Busy", import.Item2, stage),
                "Design.CookieCutter.Import.Busy." + role));
        }
        if (_ccsImportNote is { } note && note.Item3 == role)
            notices.Add(new DeskPlateNotice(note.Item1, note.Item2(), "Design.CookieCutter.Import.Note." + role));
        if (_ccsWaitNote is { } waitNote && waitNote.Item3 == role)
            notices.Add(new DeskPlateNotice(waitNote.Item1, waitNote.Item2(), "Design.CookieCutter.Import.Wait." + role));
        return notices;
    }

    private IReadOnlyList<DeskPlateAction> CookieCutterImportActions(string role,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        if (_ccsImport is { } import && import.Item3 == role)
            actions.Add(new DeskPlateAction(CadTexts["Design.CookieCutter.Import.Cancel"],
                new RelayCommand(CancelCookieCutterImport),
                "Design.CookieCutter.Import.Cancel." + role, "ghost", ""));

        // "outer" maps to the SVG outline, "inner" to the SVG reference, and any other role gets
        // no keep toggle.
        string? resource = role == "outer" ? CookieCutterParameterResolver.SvgOutline(values)?.Resource
            : role == "inner" ? CookieCutterParameterResolver.SvgReference(values)?.Resource
            : null;
        bool keep = role == "outer"
            ? CookieCutterParameterResolver.SvgOutline(values)?.Keep ?? false
            : CookieCutterParameterResolver.SvgReference(values)?.Keep ?? false;

        if (!string.IsNullOrEmpty(resource))
        {
            // The toggle is disabled unless the source is loaded, drafts have no errors and no
            // import is pending; its hint differs by whether the source is loaded.
            bool canToggle = _ccsSvgSources.ContainsKey(resource) &&
                             _ccsEdit?.DraftErrors is { Count: 0 } &&
                             !IsCookieCutterImportPending;
            actions.Add(new DeskPlateAction(
                CadTexts[keep ? "Design.CookieCutter.Import.KeepOff" : "Design.CookieCutter.Import.KeepOn"],
                canToggle ? new RelayCommand(() => ToggleCookieCutterSvgKeep(role)) : null,
                "Design.CookieCutter.Import.Keep." + (role == "outer" ? "Outer" : "Inner"),
                "ghost",
                CadTexts[_ccsSvgSources.ContainsKey(resource)
                    ? "Design.CookieCutter.Panel.DraftFirst"
                    : "Design.CookieCutter.Import.KeepMissing"]));
        }
        return actions;
    }
}
