/*
 * Switches the CAD editor between Simple, Professional and Assembly modes, and bakes a procedural
 * document into plain meshes so it can be edited in Simple mode. Every mode change goes through
 * SetEditorModeCore, which cancels transient assembly interactions, sets the session's read-only
 * flag, raises property notifications and fires EditorModeChanged only when the mode really
 * differs. The downgrade dialog records the project id and revision when it opens. Continuing
 * read-only or converting is allowed only while the document still matches that baseline. The Can*
 * properties gate these actions on busy, preview and uncommitted-input state, and two helpers
 * build grouped display messages for output findings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Clipper2Lib;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Geometry;
using TorviNia.Importing;
using CadAssembly = TorviNia.Core.Models.CadAssembly;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    #region Complex helper methods
    /// <summary>
    /// Fills the status, scribble, reference-mismatch, boolean-stage and output-preview surfaces
    /// with fixed resource keys and raw arguments, then opens the output preview in the Compiled
    /// state with a warning, so every dynamically localized text is on screen at once;
    /// ResetDynamicLocalizationFixture undoes it.
    /// </summary>
    internal void PresentDynamicLocalizationFixture() {
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource(
                "Cad.Status.TemplatePreviewReplace",
                DesktopDisplayMessage.Raw("Parametric Name Tag")));
        SetScribbleError(
            DesktopDisplayMessage.Resource("Cad.Scribble.DrawFirst"));
        HasReferenceMismatch = true;
        SetReferenceMismatchMessage(
            DesktopDisplayMessage.Resource(
                "Cad.Reference.Mismatch",
                DesktopDisplayMessage.Raw("TINA2C"),
                DesktopDisplayMessage.Raw("100 × 120 × 100 mm"),
                DesktopDisplayMessage.Raw("TINA3Pro"),
                DesktopDisplayMessage.Raw("150 × 150 × 150 mm")));
        SetReferenceMismatchSummary(
            DesktopDisplayMessage.Resource(
                "Cad.Reference.MismatchSummary",
                DesktopDisplayMessage.Raw("TINA2C"),
                DesktopDisplayMessage.Raw("TINA3Pro")));
        SetCadBooleanStage(
            DesktopDisplayMessage.Resource("Cad.Boolean.Stage.Preflight"));
        SetCadBooleanElapsedSeconds(128);
        ConfigureCadOutputLabels(
            CadOutputIntent.SendToSlice);
        SetCadOutputPreviewConfirmText(
            GetWarningConfirmText(CadOutputIntent.SendToSlice));
        SetCadOutputPreviewMessage(
            DesktopDisplayMessage.Resource(
                "Cad.Output.Preview.ValidWithWarnings",
                123_456));
        SetCadOutputWarningSummary(
            GetWarningSummary(
                CadOutputIntent.SendToSlice,
                2));
        SetCadOutputPreviewErrorText(
            DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputBoundsStatus(
            DesktopDisplayMessage.Resource("Cad.Output.Check.Warning"));
        SetCadOutputBoundsDetail(
            DesktopDisplayMessage.Resource("Cad.Output.Check.BoundsPass"));
        SetCadOutputFloatingStatus(
            DesktopDisplayMessage.Resource("Cad.Output.Check.Pass"));
        SetCadOutputFloatingDetail(
            DesktopDisplayMessage.Resource("Cad.Output.Check.FloatingPass"));
        SetCadOutputHoleStatus(
            DesktopDisplayMessage.Resource("Cad.Output.Check.Pass"));
        SetCadOutputHoleDetail(
            DesktopDisplayMessage.Resource("Cad.Output.Check.HolePass"));
        SetCadOutputMeshStatus(
            DesktopDisplayMessage.Resource("Cad.Output.Check.Pass"));
        SetCadOutputMeshDetail(
            DesktopDisplayMessage.Resource(
                "Cad.Output.Check.MeshSuccess",
                123_456));
        // Only the bounds check is Warning, which matches the Warning bounds status text and
        // HasCadOutputPreviewWarning; the other three checks report Success.
        CadOutputBoundsTone = PpSemanticTone.Warning;
        CadOutputFloatingTone = CadOutputHoleTone = CadOutputMeshTone =
            PpSemanticTone.Success;
        HasCadOutputPreviewError = false;
        HasCadOutputPreviewWarning = true;
        // The preview stays open with confirmation disabled, so this state cannot lead to an
        // actual output.
        CanConfirmCadOutputPreview = false;
        IsCadOutputPreviewLoading = false;
        CadOutputPreviewState = CadOutputPreviewState.Compiled;
        IsCadOutputPreviewOpen = true;
    }

    /// <summary>
    /// Closes the preview, clears the scribble error, puts the boolean stage back to Preparing at
    /// zero seconds and the status to Ready. The reference display is then recomputed from the
    /// session rather than left with the forced mismatch.
    /// </summary>
    internal void ResetDynamicLocalizationFixture() {
        CloseCadOutputPreview();
        ClearScribbleError();
        SetCadBooleanStage(
            DesktopDisplayMessage.Resource("Cad.Boolean.Stage.Preparing"));
        SetCadBooleanElapsedSeconds(0);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Display.Ready"));
        UpdateReferencePresentation();
    }

    /// <summary>
    /// Raised by SetEditorModeCore as its last step, only when the requested mode's name differs
    /// from the previously selected tab's value.
    /// </summary>
    public event Action<DesktopCadEditorModePreference>? EditorModeChanged;

    public void ApplyEditorModePreference(
        DesktopCadEditorModePreference mode) {
        // Any preference other than Professional, Assembly included, is applied as Simple and
        // always writable, so a stored Assembly preference comes back as Simple.
        SetEditorModeCore(
            mode is DesktopCadEditorModePreference.Professional
                ? mode
                : DesktopCadEditorModePreference.Simple,
            readOnly: false);
    }

    public bool IsSimpleReadOnly => _session.IsReadOnly;

    /// <summary>
    /// A non-null FormatReadOnlyReason means the file format forces read-only, which selects the
    /// format-specific title and message. Otherwise the generic read-only texts are used.
    /// </summary>
    public string ReadOnlyProjectTitle =>
        CadTexts[_session.FormatReadOnlyReason is null
            ? "Design.Mode.ReadOnlyAction"
            : "Design.Value.ReadOnly"];

    public string ReadOnlyProjectMessage =>
        CadTexts[_session.FormatReadOnlyReason is null
            ? "Design.Mode.ReadOnlyMessage"
            : "Design.Mode.FormatReadOnlyMessage"];

    /// <summary>
    /// The property pattern fails when Procedural is null, so documents without a procedural
    /// program can never be offered conversion.
    /// </summary>
    public bool CanRequestSimpleConversion =>
        CanSwitchEditorMode &&
        _session.FormatReadOnlyReason is null &&
        _session.Document.Procedural is { ReadOnlyReason: null };

    /// <summary>
    /// Changing the active document is blocked by any busy state, running boolean, gizmo drag, open
    /// command or downgrade dialog, or unsettled feature input. It is also blocked by a native
    /// draft that does not allow independent formal edits.
    /// </summary>
    public bool CanSelectActiveDocument =>
        !IsBusy && !IsBooleanRunning && !_isGizmoTransformActive &&
        (_session.NativeDraft is null ||
            _session.NativeDraft.AllowsIndependentFormalEdits) &&
        !IsManualCommandActive && !IsAdvancedCommandOpen && !IsModeDowngradeOpen &&
        !HasUnsettledFeatureInput;

    /// <summary>
    /// Mode switching adds three more checks to the document-selection rules: any active preview,
    /// an inline assembly draft, or an assembly value with uncommitted input blocks it.
    /// </summary>
    public bool CanSwitchEditorMode =>
        CanSelectActiveDocument && !IsAnyPreviewActive &&
        !HasAssemblyInlineDraft &&
        !AssemblyValues.Any(v => v.HasUncommittedInput);

    /// <summary>
    /// There are two ways to save. The first uses the formal snapshot while the active template
    /// edit does not refuse output; no active edit counts as allowed. The second applies while
    /// template settings are open and idle: this needs an active edit with zero draft errors, and
    /// every open template editor's panel must be able to finish. A null ActiveTemplateEdit fails
    /// this branch, and so does an editor whose panel is null.
    /// </summary>
    public bool CanSaveProject =>
        !IsSimpleReadOnly &&
        (ActiveTemplateEdit?.CanOutput != false && CanUseFormalDocumentSnapshot
         || IsTemplateSettingsOpen && !IsBusy
         && ActiveTemplateEdit?.DraftErrors.Count == 0
         && (_deskEdit is null || _deskPanel?.CanFinish == true)
         && (_doorEdit is null || _doorPanel?.CanFinish == true)
         && (_labelEdit is null || _labelPanel?.CanFinish == true)
         && (_boxEdit is null || _boxPanel?.CanFinish == true)
         && (_trayEdit is null || _trayPanel?.CanFinish == true)
         && (_penEdit is null || _penPanel?.CanFinish == true)
         && (_lidEdit is null || _lidPanel?.CanFinish == true)
         && (_standEdit is null || _standPanel?.CanFinish == true)
         && (_clipEdit is null || _clipPanel?.CanFinish == true)
         && (_windEdit is null || _windPanel?.CanFinish == true)
         && (_hphEdit is null || _hphPanel?.CanFinish == true)
         && (_sdhEdit is null || _sdhPanel?.CanFinish == true)
         && (_srkEdit is null || _srkPanel?.CanFinish == true)
         && (_tbrEdit is null || _tbrPanel?.CanFinish == true)
         && (_bgcEdit is null || _bgcPanel?.CanFinish == true)
         && (_lhkEdit is null || _lhkPanel?.CanFinish == true)
         && (_kplEdit is null || _kplPanel?.CanFinish == true)
         && (_tcapEdit is null || _tcapPanel?.CanFinish == true)
         && (_shwEdit is null || _shwPanel?.CanFinish == true)
         && (_pltEdit is null || _pltPanel?.CanFinish == true)
         && (_plnEdit is null || _plnPanel?.CanFinish == true)
         && (_pclEdit is null || _pclPanel?.CanFinish == true)
         && (_ffgEdit is null || _ffgPanel?.CanFinish == true)
         && (_pfrEdit is null || _pfrPanel?.CanFinish == true)
         && (_hpdEdit is null || _hpdPanel?.CanFinish == true)
         && (_pcoEdit is null || _pcoPanel?.CanFinish == true)
         && (_plqEdit is null || _plqPanel?.CanFinish == true)
         && (_ccsEdit is null || _ccsPanel?.CanFinish == true)
         && (_hstEdit is null || _hstPanel?.CanFinish == true)
         && (_stcEdit is null || _stcPanel?.CanFinish == true)
         && (_emtEdit is null || _emtPanel?.CanFinish == true)
         && (_nkrEdit is null || _nkrPanel?.CanFinish == true)
         && (_bmkEdit is null || _bmkPanel?.CanFinish == true)
         && (_brhEdit is null || _brhPanel?.CanFinish == true)
         && (_bshEdit is null || _bshPanel?.CanFinish == true)
         && (_sclEdit is null || _sclPanel?.CanFinish == true)
         && (_nameplateEdit is null || _nameplatePanel?.CanFinish == true));

    /// <summary>
    /// Unlike CanRequestSimpleConversion, this does not check CanSwitchEditorMode; it needs the
    /// dialog open and the recorded baseline still matching the document.
    /// </summary>
    public bool CanConvertSimpleMode =>
        !IsBusy && IsModeDowngradeOpen && IsModeChoiceCurrent &&
        _session.FormatReadOnlyReason is null &&
        _session.Document.Procedural is { ReadOnlyReason: null };

    [RelayCommand]
    private void RequestSimpleConversion() {
        if (!CanRequestSimpleConversion) {
            return;
        }
        // The project id and revision are recorded here so that any later edit, or switching
        // projects, makes IsModeChoiceCurrent false and disables the dialog's actions.
        _modeChoiceBaseline = (_session.Document.ProjectId, _session.Document.Revision);
        ModeChoiceError = string.Empty;
        IsModeDowngradeOpen = true;
        // ModeProfessionalFeatures is computed on read, so it is notified explicitly for the
        // dialog's feature list to refresh.
        OnPropertyChanged(nameof(ModeProfessionalFeatures));
        NotifyStateProperties();
    }

    public IReadOnlyList<string> ModeProfessionalFeatures =>
        GetProfessionalFeatures(_session.Document);

    /// <summary>
    /// Returns the names of the nodes that CadSimpleModeCapabilities reports as needing
    /// Professional mode, in the order it yields them, copied into a list.
    /// </summary>
    private static IReadOnlyList<string> GetProfessionalFeatures(
        CadDocument document) {
        return [
            .. CadSimpleModeCapabilities.GetProfessionalFeatures(document)
                .Select(node => node.Name)
        ];
    }

    private void RequestEditorMode(PpTabItem? mode) {
        // Reselecting the current tab instance does nothing.
        if (!CanSwitchEditorMode || ReferenceEquals(_selectedEditorMode, mode)) {
            return;
        }
        // The tab's Value must be an enum name string; a null or unparsable value falls back to
        // Simple.
        var value = Enum.TryParse<DesktopCadEditorModePreference>(
            mode?.Value as string,
            out var parsed)
                ? parsed
                : DesktopCadEditorModePreference.Simple;
        try {
            SetEditorModeCore(value, readOnly: false);
        } catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException or
                ArgumentException) {
            ModeChoiceError = exception.Message;
            AssemblyError = exception.Message;
        }
    }

    /// <summary>
    /// True maps to Simple and false to Professional, so this overload never selects Assembly.
    /// </summary>
    private void SetEditorModeCore(bool simple, bool readOnly) {
        SetEditorModeCore(
            simple
                ? DesktopCadEditorModePreference.Simple
                : DesktopCadEditorModePreference.Professional,
            readOnly);
    }

    private void SetEditorModeCore(
        DesktopCadEditorModePreference mode,
        bool readOnly) {
        // Compares the enum name with the tab's string Value; when no tab is selected yet, the
        // call counts as a change.
        var changed = _selectedEditorMode?.Value as string != mode.ToString();
        // Entering Assembly writable clears read-only first so EnsureAssemblyItems can register
        // items; if the session stays read-only, registration is skipped. If registration throws,
        // the previous flag is restored and the exception rethrown before any mode state is
        // touched.
        if (mode == DesktopCadEditorModePreference.Assembly && !readOnly) {
            var wasReadOnly = _session.IsReadOnly;
            _session.SetReadOnly(false);
            if (!_session.IsReadOnly) {
                int registered;
                try {
                    registered = _session.EnsureAssemblyItems();
                } catch {
                    _session.SetReadOnly(wasReadOnly);
                    throw;
                }
                // The status shows the count only when items were actually registered; for
                // example, 3 new items gives the AutoRegistered message with 3.
                if (registered > 0) {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Design.Assembly.Ui.Status.AutoRegistered", registered));
                }
            }
        }
        // The template edit is ended only on a real mode change, so re-applying the same mode
        // keeps it open.
        if (changed) {
            ActiveTemplateEdit?.EndEdit();
        }
        // Transient assembly playback, gestures, mates, face picks and drafts are cancelled on
        // every call, even when the mode is unchanged.
        PauseAssembly();
        CancelAssemblyGesture();
        CancelAssemblyMate();
        ClearAssemblyFaces();
        if (HasAssemblyAnchorDraft) {
            CancelAssemblyAnchorDraft();
        }
        CancelAssemblyStepDraft();
        // The final flag is always the readOnly argument; for writable Assembly this repeats the
        // earlier SetReadOnly(false).
        _session.SetReadOnly(readOnly);
        // The list is indexed by the enum's numeric value, so EditorModeOptions must be ordered
        // like the enum.
        _selectedEditorMode = EditorModeOptions[(int)mode];
        AssemblyExplosionTime = 0;
        AssemblySectionEnabled = false;
        AssemblyViewActive = mode == DesktopCadEditorModePreference.Assembly;
        IsAssemblyOpen = false;
        GizmoMode = WorkspaceGizmoMode.Move;
        // Scribble interaction modes are dropped on any switch; other interaction modes are kept.
        if (InteractionMode is CadViewportInteractionMode.Scribble or
            CadViewportInteractionMode.ScribbleSelect) {
            InteractionMode = CadViewportInteractionMode.Default;
        }
        if (IsAssemblyEditor) {
            // The first section is the default when none is chosen; the selection is widened to
            // whole definitions before the assembly is refreshed.
            AssemblySection ??= AssemblySections[0];
            NormalizeAssemblySelection();
            RefreshAssembly();
        }
        OnPropertyChanged(nameof(SelectedEditorMode));
        OnPropertyChanged(nameof(IsSimpleEditor));
        OnPropertyChanged(nameof(IsProfessionalEditor));
        OnPropertyChanged(nameof(IsAssemblyEditor));
        OnPropertyChanged(nameof(IsEditingAssemblySource));
        OnPropertyChanged(nameof(VisibleShapeOptions));
        OnPropertyChanged(nameof(VisibleLibraryTabs));
        OnPropertyChanged(nameof(ObjectPanelTitle));
        OnSelectedEditorModeChanged(_selectedEditorMode);
        NotifyStateProperties();
        // The event fires last, after state and notifications are complete, so handlers see the
        // new mode.
        if (changed) {
            EditorModeChanged?.Invoke(mode);
        }
    }

    /// <summary>
    /// Widens the selection to a whole assembly definition. It takes the first definition whose
    /// outputs include any selected id and replaces the selection with all of its outputs. For
    /// example, with {B} selected and outputs {A,B}, the selection becomes {A,B} and A becomes
    /// primary. Nothing happens when no definition matches or the selection already equals the
    /// outputs.
    /// </summary>
    private void NormalizeAssemblySelection() {
        var assembly = _session.Document.Assembly;
        if (assembly is null || _session.Document.SelectedObjectIds.Count == 0) {
            return;
        }
        var selected = _session.Document.SelectedObjectIds;
        var definition = assembly.Definitions.FirstOrDefault(
            d => d.OutputIds.Any(selected.Contains));
        if (definition is null || selected.SetEquals(definition.OutputIds)) {
            return;
        }
        // This flag marks the session selection as coming from assembly normalization, and finally
        // clears it even if Select throws.
        _selectingAssembly = true;
        try {
            _session.Select(definition.OutputIds);
            _primarySelectedObjectId = definition.OutputIds.FirstOrDefault();
        } finally {
            _selectingAssembly = false;
        }
    }

    [RelayCommand]
    private void CancelModeDowngrade() {
        // Ignored while busy so a running conversion's dialog cannot be dismissed.
        if (IsBusy) {
            return;
        }
        IsModeDowngradeOpen = false;
        _modeChoiceBaseline = null;
        NotifyStateProperties();
    }

    /// <summary>
    /// The pattern requires a recorded baseline with a non-null project id; both id and revision
    /// must equal the current document's.
    /// </summary>
    private bool IsModeChoiceCurrent => _modeChoiceBaseline is ({ } projectId, var revision)
        && projectId == _session.Document.ProjectId && revision == _session.Document.Revision;

    /// <summary>
    /// Enters Simple mode read-only without changing the document, and only while the dialog's
    /// baseline is still current.
    /// </summary>
    [RelayCommand]
    private void ContinueSimpleReadOnly() {
        if (IsBusy || !IsModeDowngradeOpen || !IsModeChoiceCurrent) {
            return;
        }
        IsModeDowngradeOpen = false;
        _modeChoiceBaseline = null;
        SetEditorModeCore(simple: true, readOnly: true);
    }

    /// <summary>
    /// Bakes the procedural program into meshes through a command draft: it previews the bake,
    /// applies the draft's preview revision, then switches to writable Simple mode and refreshes
    /// the tree and preview.
    /// </summary>
    [RelayCommand]
    public async Task ConvertToSimpleMeshesAsync(
        CancellationToken cancellationToken = default) {
        if (!CanConvertSimpleMode) {
            return;
        }
        IsBusy = true;
        ModeChoiceError = string.Empty;
        // Session-driven preview refreshes are suppressed while the bake draft exists; finally
        // always lifts this.
        _suppressSessionPreviewRefresh = true;
        var wasReadOnly = _session.IsReadOnly;
        var applied = false;
        try {
            cancellationToken.ThrowIfCancellationRequested();
            _session.SetReadOnly(false);
            // Procedural is non-null here because CanConvertSimpleMode checked it. The program id
            // is kept so RestoreModeAfterConversionUndo can spot the same program returning.
            var programId = _session.Document.Procedural!.Program.Id;
            var receipt = await _session.PreviewProceduralBakeAsync(
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A failed bake, a session that cannot apply, or a document changed since the dialog
            // opened all end here as the receipt's exception.
            if (!receipt.Succeeded || !_session.CanApplyCommand
                || !IsModeChoiceCurrent) {
                throw receipt.ToException();
            }
            _session.ApplyCommand(_session.CommandDraft!.GetSnapshot().PreviewRevision);
            applied = true;
            _convertedProgramId = programId;
            IsModeDowngradeOpen = false;
            _modeChoiceBaseline = null;
            SetEditorModeCore(simple: true, readOnly: false);
            RefreshObjectTree();
            // Cancellation no longer applies here, because the conversion has already been
            // committed.
            await RefreshPreviewAsync(System.Threading.CancellationToken.None);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Mode.Converted"));
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception exception) when (exception
            is InvalidOperationException or InvalidDataException or IOException
                or ArgumentException or TimeoutException) {
            // After apply the conversion is kept, so a failure here only affects the refresh and
            // is reported as a status rather than a dialog error.
            if (applied) {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Mode.ConvertedRefreshFailed"));
                return;
            }
            ModeChoiceError = CadTexts.Format("Cad.Status.OperationFailed",
                GetCadFailureDetail(exception));
            return;
        } finally {
            // Any draft still present is discarded, whether the bake failed, was cancelled or was
            // applied.
            if (_session.CommandDraft is not null) {
                await _session.DiscardCommandAsync();
            }
            // The earlier read-only flag is restored only when nothing was applied; after success,
            // SetEditorModeCore has already made the session writable.
            if (!applied) {
                _session.SetReadOnly(wasReadOnly);
            }
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>
    /// Runs after a document change such as undo. A baseline for another project closes the
    /// downgrade dialog. If the document again holds the converted procedural program, the editor
    /// returns to writable Professional mode, and the record is cleared so this happens once.
    /// </summary>
    private void RestoreModeAfterConversionUndo() {
        if (_modeChoiceBaseline is ({ } projectId, _)
            && projectId != _session.Document.ProjectId) {
            IsModeDowngradeOpen = false;
            _modeChoiceBaseline = null;
            ModeChoiceError = string.Empty;
        }
        if (_convertedProgramId is { } programId
            && _session.Document.Procedural?.Program.Id == programId) {
            _convertedProgramId = null;
            SetEditorModeCore(simple: false, readOnly: false);
        }
    }
    /// <summary>
    /// Builds one message per interference status. Each finding adds both its item names,
    /// deduplicated by id and name together. At most six names are joined; for example, eight names
    /// show six followed by the MoreItems text with 8. The group count is the number of findings,
    /// not names, and unrecognized statuses use the Unknown resource.
    /// </summary>
    private IEnumerable<DesktopDisplayMessage> GroupedLayoutFindingMessages(
        IReadOnlyList<CadOutputLayoutFinding> findings) {
        return findings
            .GroupBy(f => f.Status)
            .Select(group => {
                var names = group.SelectMany(static f => new[] {
                    (Id: f.FirstItemId, Name: f.FirstName),
                    (Id: f.SecondItemId, Name: f.SecondName)
                }).Distinct().Select(static x => x.Name).ToArray();
                var sample = string.Join(
                    CadTexts["Cad.Output.Item.NameSeparator"],
                    names.Take(6)) + (names.Length > 6
                    ? CadTexts.Format("Cad.Output.Item.MoreItems",
                        names.Length)
                    : "");
                var resource = group.Key switch {
                    CadInterferenceStatus.Interference =>
                        "Cad.Output.Item.LayoutGroup.Interference",
                    CadInterferenceStatus.ContactOrNear =>
                        "Cad.Output.Item.LayoutGroup.Contact",
                    _ => "Cad.Output.Item.LayoutGroup.Unknown"
                };
                return DesktopDisplayMessage.Resource(resource, group.Count(), sample);
            });
    }

    /// <summary>
    /// Builds one line per issue kind. Floating and out-of-volume findings use fixed resources,
    /// while other kinds show the first finding's raw message. An empty list yields a single
    /// generic Blocked line.
    /// </summary>
    private static DesktopDisplayMessage BlockingFindingMessage(
        IReadOnlyList<CadOutputFinding> blocking) {
        return DesktopDisplayMessage.Lines(blocking
            .GroupBy(f => f.Kind)
            .Select(group => group.Key switch {
                PrintIssueKind.FloatingObject =>
                    DesktopDisplayMessage.Resource(
                        "Cad.Output.Item.BlockedFloating"),
                PrintIssueKind.OutOfBuildVolume =>
                    DesktopDisplayMessage.Resource(
                        "Cad.Output.Item.BlockedOutOfVolume"),
                _ => DesktopDisplayMessage.Raw(group.First().Message)
            })
            .DefaultIfEmpty(DesktopDisplayMessage.Resource(
                "Cad.Output.Item.Blocked"))
        );
    }
    #endregion Complex helper methods
}
