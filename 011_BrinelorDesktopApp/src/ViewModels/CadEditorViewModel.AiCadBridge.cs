/*
 * Previews advanced geometry commands, connects the CAD editor to an AI CAD bridge and workspace,
 * and runs the assembly editor tab, all against the shared `_session`. Advanced preview builds a
 * string-keyed value map, binds it to assets and topology, checks group membership and each
 * target's rules, and then passes one AdvancedGeometry operation to PreviewOperationAsync. The AI
 * CAD methods compare the bridge's account scope with the scope stored in the project link or
 * captured before an await, and they skip or reject work when the scopes differ. After each change
 * to the session's AI link, NotifyAiCadState refreshes the properties that depend on it. Assembly
 * commands check CanEditAssembly and report failures through AssemblyError, while
 * SynchronizeAssemblySession uses the last observed project and revision to decide when inspection
 * state must be reset.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using CadAiDirtyReason = TorviNia.HostContracts.CadAiDirtyReason;
using TorviNia.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Exclusive editor-mode tabs that share one document and one camera.</summary>
public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Set by AttachAiCad; members that need it either throw AI_CAD_UNAVAILABLE or return early
    /// while it is null.
    /// </summary>
    private ICadEditorAiCadBridge? _aiCad;
    /// <summary>
    /// Together with the revision below, this is the document SynchronizeAssemblySession last saw;
    /// both stay null until the first sync, so the first call always resets inspection but never
    /// counts as a project change.
    /// </summary>
    private Guid? _assemblyObservedProject;
    private long? _assemblyObservedRevision;
    /// <summary>
    /// Document and part captured by UnregisterAssembly when the removal confirmation opens, so the
    /// confirmation refers to what was selected at that moment.
    /// </summary>
    private CadDocument? _assemblyRemovalBaseline;
    private Guid _assemblyRemovalPartId;
    /// <summary>
    /// Cleared together with _assemblySourcePreview when SynchronizeAssemblySession sees a
    /// different project.
    /// </summary>
    private CadDocument? _assemblySourcePreviewDocument;
    /// <summary>
    /// SynchronizeAssemblySession cancels the pose reset once this plan's Baseline is no longer the
    /// current document.
    /// </summary>
    private CadAssemblyResetPlan? _assemblyResetPlan;
    /// <summary>
    /// The source being edited and its project; both are cleared when the project changes.
    /// </summary>
    private Guid? _assemblySourceEditingId;
    private Guid? _assemblySourceEditingProject;

    private async System.Threading.Tasks.Task PreviewAdvancedCommandAsync(CancellationToken cancellationToken)
    {
        // Preview does nothing without an open advanced command or while another operation is
        // busy.
        if (!IsAdvancedCommandOpen || SelectedAdvancedCommand == null || IsBusy) return;
        // Commands that work on topology need at least one selected topology item before any input
        // is parsed.
        if (_usesTopologySelection && !TopologySelections.Any(static item => item.IsSelected))
        {
            InvalidateManualCommandInput();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Advanced.Topology.Required"));
            return;
        }
        try
        {
            var values = AdvancedValues();
            // Fields that the binding step supplies are reset to their declared defaults, so user
            // text in them never reaches Parse.
            foreach (var field in CadAdvancedCommandInputs.Describe(SelectedAdvancedCommand.Value))
                if (IsBoundGeometryField(field.Id)) values[field.Id] = field.DefaultValue;
            if (SelectedAdvancedCommand.Value == CadAdvancedGeometryKind.Extrude)
            {
                // Single throws InvalidOperationException unless Extrude has exactly one asset
                // slot, and the catch below reports that as an operation failure.
                var section = AdvancedAssetSlots.Single().Asset?.Section;
                if (section != null)
                    values["section1.contours"] = string.Join('|', section.Contours.Select(ring => string.Join(';', ring.Select(p =>
                        FormattableString.Invariant($"{p.X:R},{p.Y:R}")))));
                // Without a section asset, the existing value for this key is used, and a blank
                // value stops the preview with a status message.
                if (string.IsNullOrWhiteSpace(values["section1.contours"]))
                {
                    InvalidateManualCommandInput();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Advanced.Extrude.MissingContour"));
                    return;
                }
                // Snapshot the current Workplane into the input asset without
                // fabricating a second Body or changing the drawing datum.
                var workplane = values["workplane"] == "Current" ? _session.Workplane : CadWorkplane.BuildPlate;
                // Origin and axes are written as "x,y,z" with round-trip invariant formatting, so
                // the parsed plane matches the session's values exactly.
                values["section1.origin"] = FormattableString.Invariant($"{workplane.Origin.X:R},{workplane.Origin.Y:R},{workplane.Origin.Z:R}");
                values["section1.xAxis"] = FormattableString.Invariant($"{workplane.AxisX.X:R},{workplane.AxisX.Y:R},{workplane.AxisX.Z:R}");
                values["section1.yAxis"] = FormattableString.Invariant($"{workplane.AxisY.X:R},{workplane.AxisY.Y:R},{workplane.AxisY.Z:R}");
            }
            // The values are first parsed into a typed definition, then bound to references and
            // available assets, and finally to the selected topology.
            var definition = CadAdvancedAssetBinding.Bind(CadAdvancedCommandInputs.Parse(SelectedAdvancedCommand.Value, values),
                AdvancedReferences(),
                _advancedAvailableAssets);
            definition = BindTopologySelection(definition);
            // The descriptor key is "Advanced." followed by the bound definition's Kind, and its
            // MaximumTargets decides both the target list and ResultRef.
            var descriptor = CadCommandRegistry.Get($"Advanced.{definition.Kind}");
            // Active CommandDraft owns the normal Apply; Preview always runs
            // through the live document and must not require that draft snapshot.
            var selectedTopologyTarget = _session.CommandDraft == null
                ? descriptor.MaximumTargets == 0 ? [] : GetOrderedSelectedObjectIds().ToArray()
                : null;
            var selectedTargets = selectedTopologyTarget ?? _session.CommandDraft!.GetSnapshot().FrozenTargetIds;
            // The targets are copied to an array once so the group check and the loop see the same
            // list.
            var safeTargets = selectedTargets.ToArray();
            // Geometry references may point outside a selected group; prime the
            // same centralized atomic-group guard before Preview can mutate.
            if (FindGroupMemberOutsideTargets(_session.Document, safeTargets) is { } modified)
            {
                InvalidateManualCommandInput();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Error.GROUP_MEMBER_MODIFIER", modified.Name));
                return;
            }
            foreach (var id in safeTargets)
            {
                // Each target is validated on the thread pool in order, and the first failure ends
                // the preview with its geometry message.
                var failure = await Task.Run(() => CadOperationRules.ValidateGeometryCommandTarget(_session.Document, id), cancellationToken);
                if (failure != null)
                {
                    InvalidateManualCommandInput();
                    SetCadDisplayStatus(GetGeometryFailureMessage(failure.Code));
                    return;
                }
            }

            // Zero-target commands name their result "generated"; the assets passed along are the
            // filled slots, deduplicated by Id and limited to procedural asset nodes in the
            // session.
            await PreviewOperationAsync(new CadOperation
            {
                Id = "advanced",
                Kind = CadOperationKind.AdvancedGeometry,
                AdvancedGeometry = definition,
                ResultRef = descriptor.MaximumTargets == 0 ? "generated" : null,
                Name = SelectedAdvancedCommand.Label
            }, selectedTopologyTarget, cancellationToken,
                AdvancedAssetSlots.Where(static slot => slot.Asset != null).Select(static slot => slot.Asset!).DistinctBy(static asset => asset.Id)
                    .Where(_session.IsProceduralAssetNode).ToArray());
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            InvalidateManualCommandInput();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception)));
        }
    }

    // ── AI CAD attachment and transport state transitions ──

    public void AttachAiCad(ICadEditorAiCadBridge bridge)
    {
        // The null check throws before assigning, so a previously attached bridge stays in place.
        _aiCad = bridge ?? throw new ArgumentNullException(nameof(bridge));
        NotifyAiCadState();
    }

    public AiCadWorkspaceViewModel? AiCad { get; private set; }

    public void AttachAiCadWorkspace(AiCadWorkspaceViewModel workspace)
    {
        AiCad = workspace ?? throw new ArgumentNullException(nameof(workspace));
        // A workspace attached while the dock is closed is told at once that it is hidden.
        if (!IsAiCadDockOpen)
            workspace.OnDockHidden();
        // Both creating a design and requesting the active design dismiss the design start screen.
        workspace.Compose.DesignCreated += (_, _) => OnAiCadDesignStarted();
        workspace.Compose.ActiveDesignRequested += (_, _) => OnAiCadDesignStarted();
        // A design opened from the library, history or compose asks for the dock, whether or not the editor is open.
        workspace.DockRequested += (_, _) => IsAiCadDockOpen = true;
        OnPropertyChanged(nameof(AiCad));
        OnPropertyChanged(nameof(HasAiCadDock));
    }

    public void NotifyAiCadAccountChanged()
    {
        // Passes the current dock state on to the workspace, and does nothing before a workspace
        // is attached.
        AiCad?.OnAccountStateChangedAsync(IsAiCadDockOpen);
    }

    /// <summary>
    /// The toolkit generates the command from this method, dropping the Async suffix from its name.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task OpenAiCadFromStartAsync()
    {
        var workspace = AiCad;
        // Without an attached workspace, or when it cannot be used, this completes without opening
        // the dock.
        if (workspace == null || !workspace.CanUse) return Task.CompletedTask;
        IsAiCadDockOpen = true;
        return workspace.OpenComposeCommand.ExecuteAsync(null);
    }

    private void OnAiCadDesignStarted()
    {
        // SkipDesignStart is called only while the start screen is visible, so later design events
        // have no effect.
        if (IsDesignStartVisible)
            SkipDesignStart();
    }

    public bool IsShowingAiCandidate => _session.AiCandidatePreview != null;
    public bool CanUndoAiApply => _session.CanUndoAiApply;
    public event EventHandler? AiCadViewAngleRequested;

    public void ShowAiCandidate(CadDocument? candidate)
    {
        // Passing the candidate that is already shown does nothing, including no camera fit;
        // passing null clears the overlay.
        if (ReferenceEquals(_session.AiCandidatePreview, candidate)) return;
        _session.ShowAiCandidatePreview(candidate);
        OnPropertyChanged(nameof(IsShowingAiCandidate));
        OnPropertyChanged(nameof(IsAnyPreviewActive));
        OnPropertyChanged(nameof(CanModifyFormalDocument));
        OnPropertyChanged(nameof(CanAddOrdinaryShape));
        // Focus only the newly received whole candidate without changing the
        // direction the user currently inspects. The AiCad panel may be closed;
        // fitting the mounted center viewport is the command invariant.
        if (candidate != null)
            PreviewCameraFitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Views subscribed to AiCadViewAngleRequested handle the request; nothing happens when there
    /// are none.
    /// </summary>
    public void RequestAiCadViewAngle() => AiCadViewAngleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Opens one exact local-first session already written by AiProject.</summary>
    public void OpenAiLocalSnapshot(
        CadProjectSnapshot snapshot, string localProjectId, string designId, int? version, string displayName)
    {
        // Throws InvalidOperationException with code AI_CAD_UNAVAILABLE when no bridge is
        // attached.
        var bridge = _aiCad ?? throw new InvalidOperationException("AI_CAD_UNAVAILABLE");
        // Adoption is a session switch, not part of the candidate. Remove the
        // overlay before Apply can invalidate the preview callback's old link.
        ShowAiCandidate(null);
        // A freshly opened snapshot starts clean (CadAiDirtyReason.None) and is owned by the
        // bridge's current account scope.
        var link = new CadAiProjectLink(designId, version, CadAiDirtyReason.None, null, null)
        { LocalProjectId = localProjectId, OwnerScope = bridge.AccountScope };
        // Always opened as a new project, because the snapshot is already written on the local
        // side.
        _session.OpenAiCandidate(snapshot, asNewProject: true, link, displayName);
        NotifyAiCadState();
    }

    public bool BindAiLocalProject(string localProjectId, Guid documentId, string designId, int? version)
    {
        // Returns false without changes when no bridge is attached or the session refuses the
        // link; state is refreshed only on success.
        var bridge = _aiCad;
        if (bridge == null) return false;
        var link = new CadAiProjectLink(designId, version, CadAiDirtyReason.None, null, null)
        {
            LocalProjectId = localProjectId,
            OwnerScope = bridge.AccountScope,
            DocumentId = documentId
        };
        if (!_session.BindAiProjectToOpenFile(link)) return false;
        NotifyAiCadState();
        return true;
    }

    /// <summary>Associates the current CAD session with one local AI project.</summary>
    public CadAiProjectLink? AiProjectLink => _session.GetAiProjectLink(_session.Document.ProjectId);

    /// <summary>
    /// Applies an ordered local candidate. New-project Apply is explicit; otherwise
    /// an unrelated project completes as a new session before any original is mixed.
    /// </summary>
    public async Task ApplyAiCandidateAsync(
        string designId, int version, bool toNewProject, CancellationToken cancellationToken = default)
    {
        var bridge = _aiCad ?? throw new InvalidOperationException("AI_CAD_UNAVAILABLE");
        // The account scope is captured before the await so a switch during the bridge call can be
        // detected afterwards.
        var owner = bridge.AccountScope;
        ShowAiCandidate(null);
        // The document reference is kept so a same-project apply can tell whether the session
        // changed during the await.
        var originalDocument = _session.Document;
        var application = await bridge.ApplyCandidateAsync(designId, version, toNewProject, cancellationToken);
        // A cancellation that arrives after the bridge returns still aborts before the session is
        // touched.
        cancellationToken.ThrowIfCancellationRequested();
        if (owner != bridge.AccountScope)
            throw new OperationCanceledException("账号已切换，原工程保持不变。", cancellationToken);
        // For example, with toNewProject false and a candidate from a different ProjectId, the
        // candidate still opens as a new session instead of being mixed into the open document.
        var openedNew = toNewProject || application.Candidate.Document.ProjectId != originalDocument.ProjectId;
        // A same-project apply requires the session to still hold the exact document captured
        // before the await; otherwise it throws CONTEXT_STALE.
        if (!openedNew && !ReferenceEquals(originalDocument, _session.Document))
            throw new InvalidOperationException("CONTEXT_STALE");
        // Design id and version from the bridge take priority, and the requested values fill in
        // when the bridge returns null.
        var link = new CadAiProjectLink(application.DesignId ?? designId,
            application.Version ?? version, CadAiDirtyReason.None, null, null)
        { LocalProjectId = application.LocalProjectId, OwnerScope = owner };
        _session.OpenAiCandidate(application.Candidate, openedNew, link, application.DisplayName);
        NotifyAiCadState();
    }

    /// <summary>
    /// Undoes the most recent candidate on the current CAD Document. Same-plan
    /// Apply uses CadSession's command history; new-project open has a local
    /// tombstone. Normal saved-file operations are unaffected.
    /// </summary>
    public async Task<bool> UndoAiApplyAsync(CancellationToken cancellationToken = default)
    {
        // The link is read before undo because undoing may change or remove the session's link.
        var linkBeforeUndo = AiProjectLink;
        var undone = _session.UndoAiApply();
        // When the session has nothing to undo, neither the UI nor the bridge is told anything.
        if (!undone) return false;
        NotifyAiCadState();
        var bridge = _aiCad;
        // Only a link owned by the current account is reported; the local undo stays committed
        // whatever happens in the bridge.
        if (bridge != null && linkBeforeUndo != null && linkBeforeUndo.OwnerScope == bridge.AccountScope)
        {
            // The CAD document rollback has already committed. AI History may
            // merely consume a stale precondition and should attach a row.
            try
            {
                await bridge.UndoApplyAsync(linkBeforeUndo.LocalProjectId, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or
                InvalidDataException or InvalidOperationException)
            {
                // Only the exception type name is logged, and the method still returns true.
                Trace.TraceWarning("AI CAD undo record pending: {0}", exception.GetType().Name);
            }
        }
        return true;
    }

    private async Task NotifyAiProjectSavedAsync(
        CadProjectSnapshot? previousSaved, string? previousPath, CancellationToken cancellationToken)
    {
        var saved = _session.LastSavedSnapshot;
        // Returns early when no snapshot has been saved, when the snapshot is the same reference
        // as before this save, or when the session has no path.
        if (saved == null || ReferenceEquals(saved, previousSaved) || _session.ProjectPath is not { } path) return;
        var link = _session.GetAiProjectLink(saved.Document.ProjectId);
        if (link == null) return;
        var displayName = Path.GetFileName(path);
        // Relocated means the full previous path differs ordinally from the new path; a relative
        // previous path that resolves to the same file counts as not relocated.
        var relocated = previousPath != null && !string.Equals(
            Path.GetFullPath(previousPath), path, StringComparison.Ordinal);
        // The session decides whether this save matters for the AI link; when it returns false,
        // neither the UI nor the bridge is notified.
        if (!_session.NotifyAiProjectSaved(saved, displayName, path, relocated)) return;
        NotifyAiCadState();
        var bridge = _aiCad;
        if (bridge == null || bridge.AccountScope != link.OwnerScope) return;
        try
        {
            var replacement = await bridge.ProjectSavedAsync(
                link.LocalProjectId, saved, displayName, path, relocated, link.OwnerScope, cancellationToken);
            // A returned link replaces the session's binding, for example after a relocation.
            if (replacement != null) _session.RebindAiProject(replacement);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested &&
            exception is IOException or InvalidDataException or InvalidOperationException or HttpRequestException or OperationCanceledException)
        {
            Trace.TraceWarning("AI CAD saved receipt pending: {0}", exception.GetType().Name);
        }
    }

    private void NotifyAiProjectSaveFailed()
    {
        // The link is read before the session is notified, so the bridge receives the link that
        // belonged to the failed save.
        var link = AiProjectLink;
        _session.NotifyAiProjectSaveFailed();
        if (link != null && _aiCad is { } bridge && bridge.AccountScope == link.OwnerScope)
            bridge.ProjectSaveFailed(link.LocalProjectId, link.OwnerScope);
        NotifyAiCadState();
    }

    private async Task<bool> ConfirmOperationsDetachAsync(
        CadOperationKind? kind,
        IReadOnlyList<Guid> targets)
    {
        // The caller already knows this exact operation and its current targets.
        // Detect with that evidence to avoid a second whole-document routing pass.
        if (!_session.RequiresOperationsSourceDetach(kind, targets))
            return true;
        var result = await DeskPlateDialog.AskAsync(
            CadTexts["Design.AiCad.Detach.Title"], CadTexts["Design.AiCad.Detach.Body"],
            "detach", CadTexts["Design.AiCad.Detach.Confirm"], []);
        // Any answer other than "detach", including closing the dialog, cancels the operation.
        if (result != "detach") return false;
        // Re-check in case save/close happened while the dialog was open.
        if (_session.RequiresOperationsSourceDetach(kind, targets))
            _session.DetachOperationsSource();
        NotifyAiCadState();
        return true;
    }

    /// <summary>Single refresh owner for compact label, panel, and command guards.</summary>
    private void NotifyAiCadState()
    {
        OnPropertyChanged(nameof(AiProjectLink));
        OnPropertyChanged(nameof(CanUndoAiApply));
        // The workspace design view is refreshed only when a workspace is attached.
        if (AiCad is { } ai)
            ai.Design.NotifyEditorChanged();
        NotifyOperationsParametersChanged();
    }

    private void SynchronizeAssemblySession()
    {
        var document = _session.Document;
        // A pending pose reset is dropped as soon as the document is no longer its baseline, even
        // if the project is unchanged.
        if (_assemblyResetPlan != null && !ReferenceEquals(_assemblyResetPlan.Baseline, document))
            CancelAssemblyPoseReset();
        // Computed before the observed fields are updated; a null observation never counts as a
        // project change.
        var projectChanged = _assemblyObservedProject is { } observedProject && observedProject != document.ProjectId;
        // The same project and revision mean nothing changed, so playback and inspection are kept.
        if (_assemblyObservedProject == document.ProjectId && _assemblyObservedRevision == document.Revision)
            return;
        // Any revision change pauses playback and invalidates inspection; only a project change
        // also clears selection, drafts and view settings.
        PauseAssembly();
        InvalidateAssemblyInspection();
        if (projectChanged)
        {
            CancelAssemblyStepDraft();
            _assemblySourceEditingId = null;
            _assemblySourceEditingProject = null;
            OnPropertyChanged(nameof(IsEditingAssemblySource));
            AssemblyExplosionTime = 0;
            AssemblySectionEnabled = false;
            // The assembly view is reset to active only when the assembly editor is the current
            // mode.
            AssemblyViewActive = IsAssemblyEditor;
            SelectedAssemblyPart = null;
            AssemblyParent = null;
            SelectedAssemblyBatch = null;
            AssemblyStep = null;
            AssemblyInspectionRows = [];
            SetAssemblyInspectionSummary("Design.Assembly.Ui.Status.InspectionSummaryInitial");
            _assemblySourcePreview = null;
            _assemblySourcePreviewDocument = null;
        }
        // The observation is recorded last, so the next call with this document returns early.
        _assemblyObservedProject = document.ProjectId;
        _assemblyObservedRevision = document.Revision;
    }

    /// <summary>
    /// Editing needs a writable, idle session in the assembly editor, with no preview, advanced
    /// command or simple read-only mode active.
    /// </summary>
    public bool CanEditAssembly => !_session.IsReadOnly && IsAssemblyEditor && !IsBusy &&
        !IsAnyPreviewActive && !IsAdvancedCommandOpen && !IsSimpleReadOnly;
    public string AssemblyPurposeHint => CadTexts["Design.Assembly.Ui.PurposeHint1"];
    public bool HasAssembly => _session.Document.Assembly is not null;

    public string AssemblyCopyText => CadTexts["Design.Assembly.Ui.CopyText1"];

    // Explicit duplicate-and-edit command. It never follows a shared source.
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task CopyAssemblyPartAsync(System.Threading.CancellationToken token)
    {
        // Any previous error is cleared before the checks, so each attempt shows only its own
        // result.
        AssemblyError = "";
        if (!CanEditAssembly || SelectedAssemblyPart is not { } part)
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.SelectEditablePart"];
            return;
        }
        try
        {
            // IsBusy also makes CanEditAssembly false, which blocks other assembly edits until the
            // finally block resets it.
            IsBusy = true;
            var newId = await _session.CopyAssemblyPartAsync(part.Id, token);
            RefreshAssembly();
            // Single throws InvalidOperationException if the refreshed list lacks the new id, and
            // the catch reports that as an assembly error.
            SelectedAssemblyPart = AssemblyParts.Single(x => x.Id == newId);
            SetAssemblyHint("Design.Assembly.Ui.Hint.Copy");
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        { AssemblyError = AssemblyFailureText(ex); }
        finally { IsBusy = false; }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenAssembly()
    {
        try
        {
            // Read-only sessions skip the repair; otherwise the returned count of registered items
            // is shown when it is positive.
            var repaired = _session.IsReadOnly ? 0 : _session.EnsureAssemblyItems();
            if (repaired > 0)
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Assembly.Ui.Status.AutoRegistered", repaired));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // A repair failure leaves the editor mode unchanged.
            AssemblyError = AssemblyFailureText(ex);
            return;
        }
        // Assembly is now a top-level editor tab.
        SelectedEditorMode = EditorModeOptions[2];
        // Sync runs after the mode switch, so a project change sets AssemblyViewActive from the
        // new mode.
        SynchronizeAssemblySession();
        AssemblyError = "";
        RefreshAssembly();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseAssembly() => IsAssemblyOpen = false;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void RegisterAssembly()
    {
        // Occurrence ids before registration; the set is empty when the document has no assembly.
        var before = _session.Document.Assembly?.Occurrences.Select(x => x.Id).ToHashSet() ?? [];
        RunAssemblyEdit(() => _session.RegisterAssemblyPart(AssemblyName, AssemblyPurpose));
        if (string.IsNullOrEmpty(AssemblyError))
            SelectedAssemblyPart = AssemblyParts.FirstOrDefault(x => !before.Contains(x.Id));
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void UpdateAssemblyPart() => RunAssemblyEdit(() =>
    {
        _session.EditAssemblyPart(SelectedAssemblyPart!.Id, AssemblyName, AssemblyPurpose);
        SetAssemblyHint("Design.Assembly.Ui.Hint.UpdatePart");
    });

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void UnregisterAssembly()
    {
        // The removal confirmation opens only for an editable, selected part.
        if (!CanEditAssembly || SelectedAssemblyPart is null)
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.SelectEditablePartFirst"];
            return;
        }
        // The document is kept as the baseline so the confirmation can refer to the state the user
        // saw.
        _assemblyRemovalBaseline = _session.Document;
        _assemblyRemovalPartId = SelectedAssemblyPart.Id;
        OnPropertyChanged(nameof(AssemblyRemovalMessage));
        IsAssemblyRemovalOpen = true;
    }

    private void RunAssemblyEdit(Action edit, bool allowInlineDraft = false)
    {
        AssemblyError = "";
        try
        {
            // Failures in the guards are raised as exceptions, so they reach AssemblyError through
            // the same catch as failures of the edit itself.
            if (!CanEditAssembly)
                throw AssemblyFailure("Design.Assembly.Ui.Error.EditInWritableAssembly");
            if (HasAssemblyInlineDraft && !allowInlineDraft)
                throw AssemblyFailure("Design.Assembly.Ui.Error.FinishInlineStep");
            edit();
            // The list is not refreshed while a step or anchor draft is open after the edit.
            if (!HasAssemblyStepDraft && !HasAssemblyAnchorDraft) RefreshAssembly();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            AssemblyError = AssemblyFailureText(ex);
        }
    }

    /// <summary>
    /// The failure carries only a resource key, which AssemblyFailureText formats with CadTexts.
    /// </summary>
    private static TemplateHostFailureException AssemblyFailure(string resourceKey)
        => new(null, resourceKey);

    internal string AssemblyFailureText(Exception error)
    {
        // Failures carrying a resource key are formatted in the current language.
        if (error is TemplateHostFailureException failure)
            return failure.Presentation.Format(CadTexts);
        // This exact session message is shown as the InvalidConnection text instead.
        if (error.Message == "连接引用无效、子件重复绑定或固定基准不能作为子件。")
            return CadTexts["Design.Assembly.Ui.InvalidConnection"];
        // With zh-CN the raw message is shown as it is; other languages get the generic error
        // presentation.
        return CadTexts.LanguageCode == "zh-CN"
            ? error.Message
            : DesktopErrorPresentation.CreateMessage(error).Format(CadTexts);
    }
}
