/*
 * Manages three parts of the CAD editor: the dialog that adds or edits design requirements,
 * assumptions and measurements; delayed recovery snapshots of unsaved projects; and the reference
 * workspace, which sets the preview build volume and coordinate frame. Settings arrive through
 * ApplyReferencePreference and wait in _pendingReferencePreference until they can be applied. A
 * printer-profile preference is applied when ConfigureReferenceProfiles supplies the matching
 * profile. NotifySlicingTargetChanged keeps _currentSlicingTarget current. Every reference change
 * goes through ApplyReferenceWorkspace into _session, and then UpdateReferencePresentation
 * recomputes the preview volume, the mismatch state and the dependent bindings. A project that has
 * a path or unsaved edits keeps its own reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// While true, a slicing-target change does not mark an open CAD output preview stale (see
    /// NotifySlicingTargetChanged).
    /// </summary>
    private bool _cadOutputConfirming;

    /// <summary>
    /// Recomputed on every read from the document's design semantics. Records with a null or empty
    /// Id are dropped.
    /// </summary>
    public IReadOnlyList<CadRecordChoice> RecordChoices
    {
        get
        {
            var semantics = _session.Document.DesignData?.DesignSemantics;
            // The "assumption" kind lists assumptions, and every other kind, including a null
            // RecordKind, lists requirements.
            IEnumerable<CadRecordChoice> records = RecordKind?.Value == "assumption"
                ? (semantics?.Assumptions ?? []).Where(item => !string.IsNullOrEmpty(item.Id)).Select(item => new CadRecordChoice(item.Id, item.Text, ""))
                : (semantics?.Requirements ?? []).Where(item => !string.IsNullOrEmpty(item.Id)).Select(item => new CadRecordChoice(item.Id, item.Text, ""));
            // A measurement must attach to an existing record, so no null-Id entry is offered.
            // Other kinds get a leading "new" entry whose null Id makes EditDesignRecord create a
            // record. For example, two requirements give three choices.
            return IsRecordMeasurement
                ? records.ToArray()
                : new[] { new CadRecordChoice(null, CadTexts["Design.Record.New"], "") }.Concat(records).ToArray();
        }
    }
    /// <summary>
    /// One target per object per transform path, with references such as
    /// "object:{Id:D}/transform.rotation.z". Rotation paths are measured in "deg" and all other
    /// paths in "mm". A new array is built on each read.
    /// </summary>
    public IReadOnlyList<CadMeasurementTarget> MeasurementTargets =>
        _session.Document.Objects.SelectMany(item => CadTransformProperty.Paths.Select(path =>
            new CadMeasurementTarget($"object:{item.Id:D}/{path}", path.StartsWith("transform.rotation.", StringComparison.Ordinal) ? "deg" : "mm", $"{item.Name} / {path}"))).ToArray();
    public bool IsRecordMeasurement => RecordKind?.Value == "measure";
    /// <summary>
    /// True for every kind except "context", including when RecordKind is null.
    /// </summary>
    public bool HasRecordSelection => RecordKind?.Value != "context";
    /// <summary>
    /// Document state captured when the record editor opens and passed to the session edits. Null
    /// means the editor was never opened, and ApplyRecordEditAsync then does nothing.
    /// </summary>
    private CadCommitBaseline? _recordBaseline;
    private readonly DesktopProjectRecoveryStore? _recoveryStore;
    private CancellationTokenSource? _recoveryCancellation;
    /// <summary>
    /// Project id and revision of the snapshot already scheduled, so repeated calls for the same
    /// revision do not restart the delay.
    /// </summary>
    private (Guid ProjectId, long Revision)? _recoveryRevision;
    /// <summary>
    /// Settings not yet applied, kept until profiles arrive or the project is fresh enough to
    /// accept them.
    /// </summary>
    private DesktopApplicationSettings? _pendingReferencePreference;
    /// <summary>
    /// True once an explicit Generic, Custom or PrinterProfile choice exists. This stops a slicing
    /// target from replacing the reference of a fresh project.
    /// </summary>
    private bool _hasPinnedReferencePreference;

    [RelayCommand]
    private void OpenRecordEditor()
    {
        if (!CanEditActiveDocument) return;
        IsDesignArchiveOpen = false;
        // The baseline is taken before any field is reset, so the later commit compares against
        // the document as it was when the dialog opened.
        _recordBaseline = CadCommitBaseline.Capture(_session.Document);
        RecordKind = RecordKinds[0];
        // With no objects this stores null despite the operator. ApplyRecordEditAsync then rejects
        // a measurement because the target is null.
        MeasurementTarget = MeasurementTargets.FirstOrDefault()!;
        // MeasurementTargets is computed, so the view is told to re-read it for the current
        // objects.
        OnPropertyChanged(nameof(MeasurementTargets));
        IsRecordEditorOpen = true;
    }

    [RelayCommand]
    private async Task ApplyRecordEditAsync()
    {
        if (_recordBaseline is null || !CanEditActiveDocument) return;
        try
        {
            if (IsRecordMeasurement)
            {
                var requirementId = RecordSelection?.Id;
                var target = MeasurementTarget;
                // Both numbers are parsed with the invariant culture, so "0.5" is accepted and
                // "0,5" is not. A missing record or target raises the same range message as a bad
                // number.
                if (requirementId is null || target is null
                    || !double.TryParse(MeasurementExpected, NumberStyles.Float, CultureInfo.InvariantCulture, out var expected)
                    || !double.TryParse(MeasurementTolerance, NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance))
                    throw new InvalidDataException(CadTexts["Design.Value.Range"]);
                _session.MeasureDesignRequirement(requirementId, target.Reference, target.Unit, expected, tolerance,
                    _recordBaseline, CancellationToken.None);
            }
            else
            {
                // A null RecordSelection Id (the "new" choice) asks the session for a new record,
                // and a null kind is passed as an empty string.
                _session.EditDesignRecord(RecordKind?.Value ?? "", RecordText, RecordSelection?.Id, _recordBaseline);
            }
            // The editor closes and the archive reopens only after the edit succeeds. A thrown
            // error skips both and leaves the dialog open.
            IsRecordEditorOpen = false;
            await OpenDesignArchiveAsync();
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
            or ArgumentException)
        {
            // Only these three exception types are shown to the user. Any other exception
            // propagates from the command.
            RecordError = exception.Message;
        }
    }

    [RelayCommand]
    private void CloseRecordEditor() => IsRecordEditorOpen = false;

    public string? RecoveryErrorType { get; private set; }
    /// <summary>
    /// Debounces recovery saves: each new dirty revision cancels the pending save and starts a new
    /// ten-second wait.
    /// </summary>
    private void ScheduleProjectRecovery()
    {
        // With no store, a clean document or a read-only session, any pending save is cancelled.
        // The remembered revision is cleared so the next dirty state schedules again.
        if (_recoveryStore is null || !_session.IsDirty || _session.IsReadOnly)
        {
            _recoveryCancellation?.Cancel();
            _recoveryRevision = null;
            return;
        }
        var revision = (_session.Document.ProjectId, _session.Document.Revision);
        if (_recoveryRevision == revision) return;
        _recoveryRevision = revision;
        // Cancelling the previous source ensures only the newest revision is written.
        _recoveryCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _recoveryCancellation = cancellation;
        // The snapshot is taken now, so the delayed save writes the state as of scheduling, not as
        // of the save time.
        var snapshot = _session.CreateProjectSnapshot();
        _ = SaveRecoveryAfterDelayAsync(snapshot, cancellation);
    }
    private async Task SaveRecoveryAfterDelayAsync(CadProjectSnapshot snapshot, CancellationTokenSource cancellation)
    {
        try
        {
            // Cancellation during the delay or the save throws OperationCanceledException, which
            // the first catch ignores when this source was cancelled.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellation.Token);
            await _recoveryStore!.SaveAsync(snapshot, cancellation.Token);
            RecoveryErrorType = null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException)
        {
            // Only the type name is kept for display. Clearing the revision lets the same revision
            // be scheduled again on the next call.
            RecoveryErrorType = exception.GetType().Name;
            _recoveryRevision = null;
        }
        finally
        {
            // A newer schedule may already have replaced the field, so it is cleared only if it
            // still holds this source. This source is disposed in every case.
            if (ReferenceEquals(_recoveryCancellation, cancellation)) _recoveryCancellation = null;
            cancellation.Dispose();
        }
    }
    /// <summary>
    /// When following the slicing target but the stored reference differs from the current target,
    /// the saved-target text is shown instead of the mode name.
    /// </summary>
    public string ReferenceModeText => HasReferenceMismatch && _session.AuthoringContext.ReferenceWorkspace.Mode
        == CadReferenceWorkspaceMode.FollowSlicingTarget ? CadTexts["Cad.Reference.SavedTarget"] : Brinelor.Desktop.App.Services.CadDisplayText.ReferenceMode(_session.AuthoringContext.ReferenceWorkspace.Mode, CadTexts);
    public string DesignReferenceSummary =>
        CadTexts.Format("Cad.Reference.DesignSummary", GetReferenceSnapshotNameMessage(_session.AuthoringContext.ReferenceWorkspace)
            .Format(CadTexts), ReferenceDimensionText);
    public string ReferenceToolbarText =>
        GetReferenceSnapshotNameMessage(_session.AuthoringContext.ReferenceWorkspace)
            .Format(CadTexts) + " · " + ReferenceDimensionText;
    /// <summary>
    /// Dimensions are appended unless the option has no width and is not Generic. The unsized
    /// "Follow slice target" placeholder shows only its name, and Generic always gets a dimension
    /// text.
    /// </summary>
    public string ReferenceOptionLabel(CadReferenceWorkspaceOption option)
    {
        var name = Brinelor.Desktop.App.Services.CadDisplayText.ReferenceName(option, CadTexts);
        return option.Width is null && option.Mode != CadReferenceWorkspaceMode.Generic
            ? name
            : name + " · " + Brinelor.Desktop.App.Services.CadDisplayText.ReferenceDimensions(option, CadTexts);
    }
    /// <summary>
    /// Prefers the target's source display name over its option name.
    /// </summary>
    public string SlicingTargetSummary => _currentSlicingTarget is null ? CadTexts["Cad.Reference.TargetUnavailable"]
        : CadTexts.Format("Cad.Reference.TargetSummary", _currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name,
            _currentSlicingTarget.DimensionText);
    /// <summary>
    /// Generic only when the reference mode is Generic and the output is not being sent to a slicer
    /// with a known target.
    /// </summary>
    private bool CadOutputPlatformIsGeneric => _session.AuthoringContext.ReferenceWorkspace.Mode
        == CadReferenceWorkspaceMode.Generic
        && (CurrentCadOutputIntent != CadOutputIntent.SendToSlice || _currentSlicingTarget is null);

    public string CoordinateFrameText => Brinelor.Desktop.App.Services.CadDisplayText.CoordinateFrame(_session.AuthoringContext.CoordinateFrame, CadTexts);
    public string ReferenceDimensionText
    {
        get
        {
            var reference = _session.AuthoringContext.ReferenceWorkspace;
            if (!reference.IsBounded)
                return CadTexts["Cad.Reference.Unbounded"];

            // The "0.#" format keeps at most one decimal, so 220, 220 and 250.5 give "220 × 220 ×
            // 250.5 mm".
            return $"{reference.Width:0.#} × {reference.Depth:0.#} × {reference.Height:0.#} mm";
        }
    }
    public event EventHandler<CadReferencePreferenceChangedEventArgs>? ReferencePreferenceChanged;

    public bool RequiresLegacyCoordinateInterpretation
        => _session.RequiresLegacyCoordinateInterpretation;

    /// <summary>
    /// Migration is offered only for an editable document still in the legacy positive frame with a
    /// bounded reference.
    /// </summary>
    public bool CanMigrateLegacyCoordinates
        => CanModifyFormalDocument
            && _session.AuthoringContext.CoordinateFrame == CadCoordinateFrame.LegacyPositiveXYV1
            && _session.AuthoringContext.ReferenceWorkspace.IsBounded;
    public bool CanEditCustomReference
    {
        get
        {
            if (!CanModifyFormalDocument) return false;
            var reference = _session.AuthoringContext.ReferenceWorkspace;
            return reference is not null && reference.Mode == CadReferenceWorkspaceMode.Custom && reference.IsBounded;
        }
    }

    private void InitializeReferenceWorkspace()
    {
        // Starts with no printer profiles, so the list holds only the slicing-target entry, the
        // standard sizes, custom and generic.
        RebuildReferenceWorkspaceOptions([]);
        UpdateReferencePresentation();
    }

    public void ConfigureReferenceProfiles(IEnumerable<CadReferenceWorkspaceOption> printerProfiles)
    {
        ArgumentNullException.ThrowIfNull(printerProfiles);
        // Non-profile options in the input are ignored, because the built-in entries are added by
        // the rebuild itself.
        RebuildReferenceWorkspaceOptions(printerProfiles
            .Where(option => option.Mode == CadReferenceWorkspaceMode.PrinterProfile));

        var preference = _pendingReferencePreference;
        // A pending printer-profile preference is applied only if its source id matches a listed
        // profile and the project has no path and no edits. Otherwise it stays pending for a later
        // call.
        if (preference?.LastCadReferenceMode == DesktopCadReferenceModePreference.PrinterProfile)
        {
            var profile = ReferenceWorkspaceOptions.FirstOrDefault(option =>
                option.Mode == CadReferenceWorkspaceMode.PrinterProfile &&
                string.Equals(option.SourceId, preference.LastCadReferenceSourceId, StringComparison.Ordinal));
            if (profile is not null && _session.ProjectPath is null && !_session.IsDirty)
            {
                ApplyReferenceWorkspace(profile, markDirty: false);
                _pendingReferencePreference = null;
            }
        }
        UpdateReferencePresentation();
    }

    public void ApplyReferencePreference(Brinelor.Desktop.Content.DesktopApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Stored even when not applied, so ConfigureReferenceProfiles can apply a printer profile
        // later.
        _pendingReferencePreference = settings;
        // Any other mode, such as following the slicing target, leaves the reference unpinned.
        _hasPinnedReferencePreference = settings.LastCadReferenceMode
            is DesktopCadReferenceModePreference.PrinterProfile
            or DesktopCadReferenceModePreference.Custom
            or DesktopCadReferenceModePreference.Generic;
        // An opened or edited project keeps the reference stored with it.
        if (_session.ProjectPath is not null || _session.IsDirty)
            return;

        // PrinterProfile has no case here because profiles may not be known yet;
        // ConfigureReferenceProfiles handles it.
        switch (settings.LastCadReferenceMode)
        {
            case DesktopCadReferenceModePreference.Generic:
                ApplyReferenceWorkspace(new CadReferenceWorkspaceOption("generic",
                    CadReferenceWorkspaceMode.Generic, "Generic workspace",
                    null, null, null, null, null, true), markDirty: false);
                _pendingReferencePreference = null;
                break;
            case DesktopCadReferenceModePreference.Custom:
                // All three stored dimensions are required. If any is missing, nothing is applied
                // and the preference stays pending.
                if (settings.LastCadReferenceWidth is { } customWidth
                    && settings.LastCadReferenceDepth is { } customDepth
                    && settings.LastCadReferenceHeight is { } customHeight)
                {
                    ApplyReferenceWorkspace(new CadReferenceWorkspaceOption("custom",
                        CadReferenceWorkspaceMode.Custom,
                        $"Custom {settings.LastCadReferenceWidth:0.#} × {settings.LastCadReferenceDepth:0.#} × {settings.LastCadReferenceHeight:0.#} mm",
                        settings.LastCadReferenceWidth, settings.LastCadReferenceDepth,
                        settings.LastCadReferenceHeight, null, null, true), markDirty: false);
                    _pendingReferencePreference = null;
                }
                break;
        }
    }

    public void NotifySlicingTargetChanged(string sourceId, string displayName, BuildVolume buildVolume,
        bool applyToFreshProject = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // The fingerprint covers the source id and the volume and is compared with the previous
        // one to detect a real change.
        var fingerprint = CreateReferenceFingerprint(sourceId, buildVolume);
        var previous = _currentSlicingTarget?.SourceFingerprint;
        _currentSlicingTarget = new CadReferenceWorkspaceOption("follow-slicing-target",
            CadReferenceWorkspaceMode.FollowSlicingTarget,
            displayName.Trim(), buildVolume.Width, buildVolume.Depth, buildVolume.Height,
            sourceId.Trim(), fingerprint, true) { SourceDisplayName = displayName.Trim() };

        // Adopted automatically only when the caller asks and the project is fresh, unpinned and
        // still Generic. Otherwise only the mismatch display is refreshed.
        if (applyToFreshProject && _session.ProjectPath is null && !_session.IsDirty
            && !_hasPinnedReferencePreference
            && _session.AuthoringContext.ReferenceWorkspace.Mode == CadReferenceWorkspaceMode.Generic)
        {
            ApplyReferenceWorkspace(_currentSlicingTarget, markDirty: false);
        }
        else
        {
            UpdateReferencePresentation();
        }
        // The first notification always differs from the null previous fingerprint. An open
        // preview is marked stale then too, unless a confirmation is in progress.
        if (IsCadOutputPreviewOpen && !_cadOutputConfirming && previous != fingerprint)
            MarkCadOutputStale();
    }

    public void ConfirmCustomReference()
    {
        if (!CanConfirmCustomReference) return;
        var option = new CadReferenceWorkspaceOption("custom", CadReferenceWorkspaceMode.Custom,
            $"Custom {CustomReferenceWidth:0.#} × {CustomReferenceDepth:0.#} × {CustomReferenceHeight:0.#} mm",
            CustomReferenceWidth, CustomReferenceDepth, CustomReferenceHeight, null, null, true);
        IsCustomReferenceDialogOpen = false;
        // markDirty pins the Custom choice and raises ReferencePreferenceChanged.
        ApplyReferenceWorkspace(option, markDirty: true);
    }

    public void CloseCustomReferenceDialog()
    {
        IsCustomReferenceDialogOpen = false;
        // Cancelling changes no reference. The selector is resynced to the session's current
        // reference.
        RestoreSelectedReferenceOption();
    }

    [RelayCommand(CanExecute = nameof(CanEditCustomReference))]
    private void EditCustomReference()
    {
        OpenCustomReferenceEditor();
    }

    [RelayCommand(CanExecute = nameof(CanModifyFormalDocument))]
    private void SyncReferenceToSlicingTarget()
    {
        // Rechecked because the command can run while no slicing target is known.
        if (!CanModifyFormalDocument || _currentSlicingTarget is null) return;
        ApplyReferenceWorkspace(_currentSlicingTarget, markDirty: true);
    }

    [RelayCommand]
    private void UseLegacyPositiveCoordinates()
    {
        if (!CanModifyFormalDocument) return;
        _session.SetLegacyCoordinateInterpretation(CadCoordinateFrame.LegacyPositiveXYV1);
        // Unlike UseCenteredCoordinates, no preview refresh is scheduled here.
        UpdateReferencePresentation();
        SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.Status.LegacyPositiveSelected"), false);
    }

    [RelayCommand]
    private void UseCenteredCoordinates()
    {
        if (!CanModifyFormalDocument) return;
        _session.SetLegacyCoordinateInterpretation(CadCoordinateFrame.CenteredBuildPlateV1);
        UpdateReferencePresentation();
        SchedulePreviewRefresh(true);
        SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.Status.CenteredSelected"), false);
    }

    [RelayCommand]
    private void OpenCoordinateMigration()
    {
        if (CanMigrateLegacyCoordinates) IsCoordinateMigrationDialogOpen = true;
    }

    public void ConfirmCoordinateMigration()
    {
        // Rechecked here because the dialog can still be confirmed after the conditions change.
        if (!CanMigrateLegacyCoordinates) return;
        _session.MigrateLegacyPositiveToCentered();
        IsCoordinateMigrationDialogOpen = false;
        UpdateReferencePresentation();
        SchedulePreviewRefresh(true);
        SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.Status.Migrated"), false);
    }

    public void CloseCoordinateMigrationDialog() => IsCoordinateMigrationDialogOpen = false;

    private void ApplyReferenceWorkspace(CadReferenceWorkspaceOption option, bool markDirty)
    {
        // While a native or command draft is active the call is ignored entirely: no session
        // change, no event and no refresh.
        if (_session.NativeDraft is not null || _session.CommandDraft is not null) return;
        var snapshot = option.ToSnapshot();
        // Only user-driven changes update the pin, so choosing FollowSlicingTarget unpins and
        // later targets may apply to fresh projects again.
        if (markDirty)
            _hasPinnedReferencePreference = snapshot.Mode is CadReferenceWorkspaceMode.PrinterProfile
                or CadReferenceWorkspaceMode.Custom or CadReferenceWorkspaceMode.Generic;
        _session.ConfigureReferenceWorkspace(snapshot, markDirty);
        // An unbounded reference previews with BuildVolume.Default.
        _previewBuildVolume = snapshot.IsBounded
            ? new BuildVolume(snapshot.Width!.Value, snapshot.Depth!.Value, snapshot.Height!.Value)
            : BuildVolume.Default;
        PreviewPrinterDisplayName = GetReferenceSnapshotNameMessage(snapshot).Format(CadTexts);
        _fitCameraAfterPreviewRefresh = true;
        UpdateReferencePresentation();
        // Listeners hear only about changes made with markDirty, not about preferences restored on
        // startup.
        if (markDirty) ReferencePreferenceChanged?.Invoke(this, new CadReferencePreferenceChangedEventArgs(snapshot));
        SchedulePreviewRefresh(true);
    }

    private void UpdateReferencePresentation()
    {
        var reference = _session.AuthoringContext.ReferenceWorkspace;
        RefreshReferenceDisplayText();
        // Recomputed from the session rather than the option, so it also covers references loaded
        // from a project.
        _previewBuildVolume = !reference.IsBounded ? BuildVolume.Default
            : new BuildVolume(reference.Width!.Value, reference.Depth!.Value, reference.Height!.Value);
        PreviewPrinterDisplayName = GetReferenceSnapshotNameMessage(reference).Format(CadTexts);
        // A mismatch requires a known target. Dimensions always count, while source id and
        // fingerprint count only when the reference has them. A 220 × 220 × 250 reference with no
        // source id matches a 220 × 220 × 250 target, but a 256-wide target does not.
        HasReferenceMismatch = _currentSlicingTarget is not null
            && (reference.Width != _currentSlicingTarget.Width || reference.Depth != _currentSlicingTarget.Depth
                || reference.Height != _currentSlicingTarget.Height
                || (reference.SourceId is not null && !string.Equals(reference.SourceId, _currentSlicingTarget.SourceId, StringComparison.Ordinal))
                || (reference.SourceFingerprint is not null && !string.Equals(reference.SourceFingerprint, _currentSlicingTarget.SourceFingerprint, StringComparison.Ordinal)));
        // The target dereference runs only in the mismatch branch, which implies a target exists.
        SetReferenceMismatchMessage(HasReferenceMismatch
            ? Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.Mismatch",
                GetReferenceSnapshotNameMessage(reference),
                reference.IsBounded
                    ? Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(ReferenceDimensionText)
                    : Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.Unbounded"),
                GetReferenceOptionNameMessage(_currentSlicingTarget),
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(_currentSlicingTarget!.DimensionText))
            : Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(string.Empty));
        SetReferenceMismatchSummary(HasReferenceMismatch
            ? Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Reference.MismatchSummary",
                GetReferenceSnapshotNameMessage(reference), GetReferenceOptionNameMessage(_currentSlicingTarget))
            : Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(string.Empty));
        RestoreSelectedReferenceOption();
        // These properties are computed from session state, so bindings are told to re-read them
        // after each reference change.
        OnPropertyChanged(nameof(RequiresLegacyCoordinateInterpretation));
        OnPropertyChanged(nameof(CanMigrateLegacyCoordinates));
        OnPropertyChanged(nameof(CanEditCustomReference));
        OnPropertyChanged(nameof(ReferenceModeText));
        OnPropertyChanged(nameof(DesignReferenceSummary));
        OnPropertyChanged(nameof(ReferenceToolbarText));
        OnPropertyChanged(nameof(SlicingTargetSummary));
        EditCustomReferenceCommand.NotifyCanExecuteChanged();
    }

    private void RebuildReferenceWorkspaceOptions(IEnumerable<CadReferenceWorkspaceOption> profiles)
    {
        // Duplicate StableKeys keep their first occurrence, and profiles are sorted by name in the
        // current culture.
        var unique = profiles.GroupBy(option => option.StableKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(option => option.Name, StringComparer.CurrentCulture)
            .ToArray();
        ReferenceWorkspaceOptions.Clear();
        // The slicing-target entry always comes first, using the known target or an unsized
        // placeholder. Profiles, standard sizes, custom and generic follow in that order.
        ReferenceWorkspaceOptions.Add(_currentSlicingTarget ?? new CadReferenceWorkspaceOption(
            "follow-slicing-target", CadReferenceWorkspaceMode.FollowSlicingTarget, "Follow slice target",
            null, null, null, null, null, false));
        foreach (var option in unique) ReferenceWorkspaceOptions.Add(option);
        foreach (var width in Brinelor.Desktop.App.Services.CadReferenceStandardSizes.Sizes)
            ReferenceWorkspaceOptions.Add(Brinelor.Desktop.App.Services.CadReferenceStandardSizes.CreateOption(width));
        ReferenceWorkspaceOptions.Add(new("custom", CadReferenceWorkspaceMode.Custom, "Custom size…", null, null, null, null, null, true));
        ReferenceWorkspaceOptions.Add(new("generic", CadReferenceWorkspaceMode.Generic, "Generic workspace", null, null, null, null, null, true));
    }
}
