/*
 * Builds the print-preparation readiness list, shows process motion limits, checks that
 * profile-account requests still belong to the signed-in account, and pages the profile model
 * gallery. A refresh runs one at a time behind a gate. It reuses a finished validation when its
 * identity matches the workspace; otherwise it shows checking rows, streams partial geometry
 * through a progress callback, and keeps the final result only if the workspace identity has not
 * changed meanwhile. ApplyPrintPreparationChecks rebuilds every row on each call and then raises
 * change notifications. Gallery paging records the account, generation and tab before awaiting and
 * drops pages that arrive after any of them changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Returns true when checks are switched off and the run is not forced. Otherwise it returns
    /// true only when a complete validation for the current workspace identity leaves a current
    /// snapshot with no blocking issues. An empty workspace, a stale result and a resource-budget
    /// failure all return false.
    /// </summary>
    private async Task<bool> RefreshPrintPreparationChecksAsync(
        bool force,
        CancellationToken cancellationToken
    )
    {
        // With automatic checks off, a non-forced call wipes all readiness state and reports
        // success so callers are not held back.
        if (!AutomaticPrintPreparationChecksEnabled && !force)
        {
            ClearPrintPreparationState();
            return true;
        }

        if (force)
        {
            // A forced run cancels the work tied to the shared cancellation source before it
            // queues on the gate.
            _printPreparationCheckCancellation?.Cancel();
        }

        // The wait sits outside the try, so the finally only releases the gate after it was
        // actually acquired. A cancelled wait throws without releasing.
        await _printPreparationCheckGate.WaitAsync(cancellationToken);
        try
        {
            // Each run starts without the previous budget failure; only the budget catch below
            // sets it again.
            _printPreparationResourceFailure = null;
            var snapshot = GetCurrentDisplaySnapshot();
            // With no objects, the build-volume row fails and, because no analysis is given and
            // nothing is pending, the three geometry rows show check-failed placeholders.
            if (snapshot.Objects.Count == 0)
            {
                _printPreparationGeometry = null;
                ApplyPrintPreparationChecks(
                    snapshot,
                    null,
                    geometryPending: false
                );
                return false;
            }

            // The revision is read before validation starts and stored with the resulting geometry
            // further down.
            var revision = _workspaceService.Revision;
            IsPrintPreparationChecking = true;
            var identity = _workspaceService.GetValidationIdentity();
            var lastValidation = _lastWorkspaceValidation;
            // A complete cached validation with the same identity is applied directly, so no new
            // validation runs when nothing relevant changed.
            if (
                lastValidation is not null
                && lastValidation.IsComplete
                && lastValidation.Identity.Equals(identity)
            )
            {
                ApplyPrintPreparationChecks(
                    snapshot,
                    lastValidation.Geometry,
                    geometryPending: false
                );
                return snapshot.HasCurrentValidation
                    && !HasPrintPreparationBlockingIssues;
            }

            // Checking status is set before the rows are built so that CreateCheckingItem shows
            // checking text. Earlier geometry, when present, stays visible while the new check
            // runs.
            _workspaceCheckStatus = WorkspaceCheckStatus.Checking;
            ApplyPrintPreparationChecks(
                snapshot,
                _printPreparationGeometry,
                geometryPending: true
            );

            // Progress<T> posts back to the context captured here. The callback ignores partials
            // after cancellation, after the finally has cleared the checking flag, or when the
            // workspace identity has moved on.
            var partialProgress = new Progress<WorkspaceValidationResult>(
                partial =>
                {
                    if (
                        cancellationToken.IsCancellationRequested
                        || !IsPrintPreparationChecking
                        || !partial.Identity.Equals(_workspaceService.GetValidationIdentity())
                    )
                    {
                        return;
                    }

                    _printPreparationGeometry = partial.Geometry;
                    ApplyPrintPreparationChecks(
                        partial.Snapshot,
                        partial.Geometry,
                        geometryPending: false
                    );
                }
            );
            WorkspaceValidationResult validation;
            try
            {
                // Non-forced runs pass a one-second TimeSpan; forced runs pass null in its place.
                validation = await _workspaceService.ValidateForPreviewAsync(
                    cancellationToken,
                    force ? null : TimeSpan.FromSeconds(1),
                    partialProgress
                );
            }
            catch (ResourceBudgetException budgetException)
            {
                // Cancellation wins over the budget failure. A stale identity returns false
                // without recording anything. Otherwise the failure and ResourceInsufficient
                // status go into a copy of the snapshot, and the previous geometry is kept.
                cancellationToken.ThrowIfCancellationRequested();
                if (!identity.Equals(_workspaceService.GetValidationIdentity()))
                {
                    return false;
                }

                _printPreparationResourceFailure = budgetException;
                _workspaceCheckStatus = WorkspaceCheckStatus.ResourceInsufficient;
                WorkspaceSnapshot = snapshot with
                {
                    CheckStatus = _workspaceCheckStatus,
                };
                ApplyPrintPreparationChecks(
                    WorkspaceSnapshot,
                    _printPreparationGeometry,
                    geometryPending: false
                );
                return false;
            }

            // A result that arrives after cancellation is thrown away by the exception. A result
            // for an outdated identity is dropped and reported as not ready.
            cancellationToken.ThrowIfCancellationRequested();
            if (!validation.Identity.Equals(_workspaceService.GetValidationIdentity()))
            {
                return false;
            }

            // Commit order matters: the status and geometry fields are set before the display
            // snapshot is read again and the rows are rebuilt.
            _lastWorkspaceValidation = validation;
            _workspaceCheckStatus = validation.Snapshot.CheckStatus;
            _printPreparationGeometry = validation.Geometry;
            _printPreparationGeometryRevision = revision;
            // The display snapshot is read again here, after the new validation is stored, rather
            // than reusing the one taken at the start.
            WorkspaceSnapshot = GetCurrentDisplaySnapshot();
            ApplyPrintPreparationChecks(
                WorkspaceSnapshot,
                validation.Geometry,
                geometryPending: false
            );
            return validation.IsComplete
                && WorkspaceSnapshot.HasCurrentValidation
                && !HasPrintPreparationBlockingIssues;
        }
        finally
        {
            // Runs on success, early return, cancellation and failure. Clearing the flag here also
            // makes late progress callbacks return early.
            IsPrintPreparationChecking = false;
            _printPreparationCheckGate.Release();
        }
    }

    /// <summary>
    /// Always produces five rows in this order: build volume (0), bed contact (1), overhang (2),
    /// mesh (3), configuration (4). The indexed replacements below depend on positions 1 to 3.
    /// </summary>
    private void ApplyPrintPreparationChecks(
        ModelWorkspaceSnapshot snapshot,
        QuickPrintGeometryAnalysis? analysis,
        bool geometryPending
    )
    {
        PrintPreparationChecks.Clear();
        // Each object's bounds must lie inside the build volume within 0.001 on every side. For
        // example, with a width of 220, a MaxX of 220.0005 fits and 220.002 does not. An empty
        // workspace or a Failed check never fits.
        var fits = snapshot.Objects.Count > 0
            && snapshot.Objects.All(
                item =>
                    item.Bounds.MinX >= -0.001
                    && item.Bounds.MinY >= -0.001
                    && item.Bounds.MinZ >= -0.001
                    && item.Bounds.MaxX <= snapshot.BuildVolume.Width + 0.001
                    && item.Bounds.MaxY <= snapshot.BuildVolume.Depth + 0.001
                    && item.Bounds.MaxZ <= snapshot.BuildVolume.Height + 0.001
            )
            && snapshot.CheckStatus != WorkspaceCheckStatus.Failed;
        // A failed check with overlaps lists at most three pairs plus a remainder. For example, 5
        // overlaps name three pairs and format the remaining count as 2. A failed check without
        // overlaps shows the invalid-validation text; any other miss reads as outside the volume.
        PrintPreparationChecks.Add(
            new SlicingReadinessItem(
                SlicingReadinessKind.BuildVolume,
                Texts["Slice.Readiness.Title.BuildVolume"],
                Texts[fits ? "Slice.Readiness.Status.Pass" : "Slice.Readiness.Status.Action"],
                fits
                    ? Texts.Format(
                        "Slice.Readiness.BuildVolume.Fits",
                        snapshot.BuildVolume.Width,
                        snapshot.BuildVolume.Depth,
                        snapshot.BuildVolume.Height
                    )
                    : snapshot.CheckStatus == WorkspaceCheckStatus.Failed
                        ? snapshot.ObjectOverlaps.Count > 0
                            ? Texts.Format(
                                "Slice.Workspace.Overlap",
                                snapshot.ObjectOverlaps.Count,
                                string.Join(
                                    ", ",
                                    snapshot.ObjectOverlaps
                                        .Take(3)
                                        .Select(
                                            overlap => Texts.Format(
                                                "Slice.Workspace.OverlapPair",
                                                overlap.FirstObjectName,
                                                overlap.SecondObjectName
                                            )
                                        )
                                ),
                                snapshot.ObjectOverlaps.Count > 3
                                    ? Texts.Format(
                                        "Slice.Workspace.OverlapRemaining",
                                        snapshot.ObjectOverlaps.Count - 3
                                    )
                                    : string.Empty
                            )
                            : Texts["Slice.Workspace.Validation.Invalid"]
                        : Texts["Slice.Readiness.BuildVolume.Outside"],
                fits ? PpSemanticTone.Success : PpSemanticTone.Danger,
                fits
            )
        );

        // Not pending and no analysis means the geometry check produced nothing, so all three
        // geometry rows show a failed check with Danger tone.
        if (!geometryPending && analysis is null)
        {
            foreach (var placeholder in new[]
            {
                (SlicingReadinessKind.BedContact, "Slice.Readiness.Title.BedContact"),
                (SlicingReadinessKind.Overhang, "Slice.Readiness.Title.Overhang"),
                (SlicingReadinessKind.MeshIntegrity, "Slice.Readiness.Title.Mesh"),
            })
            {
                PrintPreparationChecks.Add(new SlicingReadinessItem(
                    placeholder.Item1,
                    Texts[placeholder.Item2],
                    Texts["Slice.Readiness.Status.Action"],
                    Texts["Slice.Readiness.CheckFailed"],
                    PpSemanticTone.Danger,
                    false
                ));
            }
        }
        else if (geometryPending && analysis is null)
        {
            // Pending with no earlier geometry shows checking rows, whose wording follows the
            // current workspace check status.
            PrintPreparationChecks.Add(CreateCheckingItem(
                SlicingReadinessKind.BedContact,
                "Slice.Readiness.Title.BedContact",
                "Slice.Readiness.BedContact.Checking"
            ));
            PrintPreparationChecks.Add(CreateCheckingItem(
                SlicingReadinessKind.Overhang,
                "Slice.Readiness.Title.Overhang",
                "Slice.Readiness.Overhang.Checking"
            ));
            PrintPreparationChecks.Add(CreateCheckingItem(
                SlicingReadinessKind.MeshIntegrity,
                "Slice.Readiness.Title.Mesh",
                "Slice.Readiness.Mesh.Checking"
            ));
        }
        else if (analysis is not null)
        {
            // Floating and weak are exclusive: weak bed contact only counts when nothing floats.
            // With no floating objects, supportRecommended is true, so no support action is
            // offered.
            var floating = analysis.FloatingObjectCount > 0;
            var weak = !floating && analysis.InsufficientBedContactObjectCount > 0;
            var supportRecommended = !floating || HasRecommendedFloatingObjectSupport();
            // For example, 2 floating objects with support off and the recommended floating
            // support not in place give Advice status, the FloatingEnable message with 2, Warning
            // tone, and the EnableTreeSupport action bound to EnableRecommendedSupportCommand.
            PrintPreparationChecks.Add(
                new SlicingReadinessItem(
                    SlicingReadinessKind.BedContact,
                    Texts["Slice.Readiness.Title.BedContact"],
                    Texts[floating ? "Slice.Readiness.Status.Advice" : weak ? "Slice.Readiness.Status.Check" : "Slice.Readiness.Status.Pass"],
                    floating
                        ? supportRecommended
                            ? Texts.Format(
                                "Slice.Readiness.BedContact.FloatingReady",
                                analysis.FloatingObjectCount
                            )
                            : SupportEnabled
                                ? Texts.Format(
                                    "Slice.Readiness.BedContact.FloatingSwitch",
                                    analysis.FloatingObjectCount
                                )
                                : Texts.Format(
                                    "Slice.Readiness.BedContact.FloatingEnable",
                                    analysis.FloatingObjectCount
                                )
                        : weak
                            ? Texts.Format(
                                "Slice.Readiness.BedContact.Weak",
                                analysis.InsufficientBedContactObjectCount
                            )
                            : Texts.Format(
                                "Slice.Readiness.BedContact.Good",
                                analysis.BedContactArea
                            ),
                    floating || weak ? PpSemanticTone.Warning : PpSemanticTone.Success,
                    true,
                    floating || weak,
                    floating && !supportRecommended
                        ? Texts[
                            SupportEnabled
                                ? "Slice.Readiness.Action.UseTreeSupport"
                                : "Slice.Readiness.Action.EnableTreeSupport"
                        ]
                        : string.Empty,
                    floating && !supportRecommended ? EnableRecommendedSupportCommand : null
                )
            );

            // Overhangs only turn into advice while support is off. With support on, the row
            // passes and still reports the region count.
            var overhang = analysis.OverhangRegionCount > 0;
            var recommendSupport = overhang && !SupportEnabled;
            PrintPreparationChecks.Add(
                new SlicingReadinessItem(
                    SlicingReadinessKind.Overhang,
                    Texts["Slice.Readiness.Title.Overhang"],
                    Texts[
                        recommendSupport
                            ? "Slice.Readiness.Status.Advice"
                            : "Slice.Readiness.Status.Pass"
                    ],
                    overhang
                        ? SupportEnabled
                            ? Texts.Format(
                                "Slice.Readiness.Overhang.SupportOn",
                                analysis.OverhangRegionCount
                            )
                            : Texts.Format(
                                "Slice.Readiness.Overhang.SupportNeeded",
                                analysis.OverhangRegionCount
                            )
                        : Texts["Slice.Readiness.Overhang.None"],
                    recommendSupport ? PpSemanticTone.Warning : PpSemanticTone.Success,
                    true,
                    recommendSupport,
                    recommendSupport
                        ? Texts["Slice.Readiness.Action.EnableSupport"]
                        : string.Empty,
                    recommendSupport ? EnableRecommendedSupportCommand : null
                )
            );

            // Zero triangles is treated as an error (Action, Danger). A mesh with triangles that
            // is not complete is only a warning, reporting boundary and non-manifold edge counts.
            var hasTriangles = analysis.Topology.TriangleCount > 0;
            var complete = analysis.IsMeshComplete;
            PrintPreparationChecks.Add(
                new SlicingReadinessItem(
                    SlicingReadinessKind.MeshIntegrity,
                    Texts["Slice.Readiness.Title.Mesh"],
                    Texts[
                        !hasTriangles
                            ? "Slice.Readiness.Status.Action"
                            : complete
                                ? "Slice.Readiness.Status.Pass"
                                : "Slice.Readiness.Status.Diagnose"
                    ],
                    !hasTriangles
                        ? Texts["Slice.Readiness.Mesh.Empty"]
                        : complete
                            ? Texts.Format(
                                "Slice.Readiness.Mesh.Complete",
                                analysis.Topology.TriangleCount
                            )
                            : Texts.Format(
                                "Slice.Readiness.Mesh.Diagnose",
                                analysis.Topology.BoundaryEdgeCount,
                                analysis.Topology.NonManifoldEdgeCount
                            ),
                    !hasTriangles
                        ? PpSemanticTone.Danger
                        : complete
                            ? PpSemanticTone.Success
                            : PpSemanticTone.Warning,
                    hasTriangles,
                    hasTriangles && !complete
                )
            );
        }

        // A partial analysis may have finished only some stages. Unfinished stages overwrite their
        // fixed positions with checking rows while build volume and finished stages keep their
        // results.
        if (analysis is not null)
        {
            if (!analysis.SurfacesChecked)
            {
                PrintPreparationChecks[1] = CreateCheckingItem(
                    SlicingReadinessKind.BedContact,
                    "Slice.Readiness.Title.BedContact",
                    "Slice.Readiness.BedContact.Checking"
                );
                PrintPreparationChecks[2] = CreateCheckingItem(
                    SlicingReadinessKind.Overhang,
                    "Slice.Readiness.Title.Overhang",
                    "Slice.Readiness.Overhang.Checking"
                );
            }
            if (!analysis.TopologyChecked)
            {
                PrintPreparationChecks[3] = CreateCheckingItem(
                    SlicingReadinessKind.MeshIntegrity,
                    "Slice.Readiness.Title.Mesh",
                    "Slice.Readiness.Mesh.Checking"
                );
            }
        }
        // The configuration row uses a separate readiness evaluation, limited to build volume, bed
        // contact and object capabilities. The first item there that has not passed provides the
        // message shown.
        var firstBlockingCheck = EvaluateCurrentSliceReadiness()
            .Items
            .Where(
                item => item.Kind is SlicingReadinessKind.BuildVolume
                    or SlicingReadinessKind.BedContact
                    or SlicingReadinessKind.ObjectCapabilities
            )
            .ToArray()
            .FirstOrDefault(item => !item.IsPassed);
        var configurationReady = firstBlockingCheck is null;
        PrintPreparationChecks.Add(
            new SlicingReadinessItem(
                SlicingReadinessKind.SlicingConfiguration,
                Texts["Slice.Readiness.Title.Configuration"],
                Texts[
                    configurationReady
                        ? "Slice.Readiness.Status.Pass"
                        : "Slice.Readiness.Status.Action"
                ],
                configurationReady
                    ? Texts["Slice.Readiness.Configuration.Ready"]
                    : firstBlockingCheck!.Message,
                configurationReady
                    ? PpSemanticTone.Success
                    : PpSemanticTone.Danger,
                configurationReady
            )
        );

        // The derived card properties are computed from the collection and fields, so they need
        // explicit notification once the rows are rebuilt.
        NotifyPrintPreparationPresentation();
    }

    /// <summary>
    /// Status text is looked up as "Workspace.Check." plus the status name. The caller's message
    /// key is used only while Checking. Tone is Neutral for Pending, Info for Checking and Warning
    /// for any other status, such as ResourceInsufficient. The last two flags are true for Checking
    /// and Pending respectively.
    /// </summary>
    private SlicingReadinessItem CreateCheckingItem(
        SlicingReadinessKind kind,
        string titleKey,
        string messageKey
    ) =>
        new(
            kind,
            Texts[titleKey],
            Texts[$"Workspace.Check.{_workspaceCheckStatus}"],
            Texts[
                _workspaceCheckStatus == WorkspaceCheckStatus.Checking
                    ? messageKey
                    : $"Workspace.Check.{_workspaceCheckStatus}"
            ],
            _workspaceCheckStatus == WorkspaceCheckStatus.Pending
                ? PpSemanticTone.Neutral
                : _workspaceCheckStatus == WorkspaceCheckStatus.Checking
                    ? PpSemanticTone.Info
                    : PpSemanticTone.Warning,
            false,
            false,
            string.Empty,
            null,
            _workspaceCheckStatus == WorkspaceCheckStatus.Checking,
            _workspaceCheckStatus == WorkspaceCheckStatus.Pending
        );

    /// <summary>
    /// Rebuilds the row texts without running a new check. The debug presentation takes priority.
    /// Existing rows are rebuilt from stored geometry and count as pending while a check or
    /// adjustment is in progress. With no rows, only notifications are raised.
    /// </summary>
    private void RefreshPrintPreparationTextPresentation()
    {
        if (_isDebugPrintPreparationPresentationActive)
        {
            RebuildDebugPrintPreparationChecks();
            NotifyPrintPreparationPresentation();
            return;
        }
        if (WorkspaceSnapshot is { } snapshot && PrintPreparationChecks.Count > 0)
        {
            ApplyPrintPreparationChecks(
                snapshot,
                _printPreparationGeometry,
                IsPrintPreparationChecking || IsPrintPreparationAdjusting
            );
            return;
        }

        NotifyPrintPreparationPresentation();
    }

    /// <summary>
    /// Resets to the never-checked state: no geometry, revision -1, no cached or scheduled
    /// validation, Pending status and an empty list.
    /// </summary>
    private void ClearPrintPreparationState()
    {
        _printPreparationGeometry = null;
        _printPreparationGeometryRevision = -1;
        _lastWorkspaceValidation = null;
        _scheduledValidationIdentity = null;
        _workspaceCheckStatus = WorkspaceCheckStatus.Pending;
        PrintPreparationChecks.Clear();
        IsPrintPreparationAdjusting = false;
        IsPrintPreparationChecking = false;
        NotifyPrintPreparationPresentation();
    }

    private void NotifyPrintPreparationPresentation()
    {
        OnPropertyChanged(nameof(IsPrintPreparationCardVisible));
        OnPropertyChanged(nameof(PrintPreparationStatus));
        OnPropertyChanged(nameof(PrintPreparationTone));
        OnPropertyChanged(nameof(HasPrintPreparationBlockingIssues));
        OnPropertyChanged(nameof(HasPrintPreparationAdvisories));
        OnPropertyChanged(nameof(PrintPreparationAutomationText));
        OnPropertyChanged(nameof(CanContinuePrintPreparation));
        // A finished check decides whether quick print may slice.
        OnPropertyChanged(nameof(CanQuickPrintSlice));
        OnPropertyChanged(nameof(QuickPrintBlockingReason));
    }

    /// <summary>
    /// Per-object slicing overrides from the current snapshot, or an empty sequence when there is
    /// no snapshot.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> ObjectMotionOverrides =>
        WorkspaceSnapshot?.Objects.Select(item => item.SlicingOverrides)
        ?? Array.Empty<IReadOnlyDictionary<string, string>>();

    /// <summary>
    /// Narrows the quality's job constraints by material, global overrides and per-object
    /// overrides. It then overwrites each resolved setting whose native key has a default for the
    /// chosen speed class and leaves the others unchanged. It does nothing when the quality has no
    /// constraints.
    /// </summary>
    private void RefreshMotionDefaults()
    {
        var constraints = SelectedQuality?.JobConstraints;
        if (constraints is null)
        {
            return;
        }

        constraints = constraints.ForSelection(
            SelectedMaterial?.EffectiveProfileId,
            _settingOverrides,
            ObjectMotionOverrides
        );
        var defaults = constraints.IsHighSpeed
            ? _highMotionDefaults
            : _normalMotionDefaults;
        _resolvedSettings = _resolvedSettings
            .Select(
                setting => defaults.TryGetValue(setting.NativeKey, out var value)
                    ? setting with { Value = value }
                    : setting
            )
            .ToArray();
    }

    public bool HasProcessJobLimits => SelectedQuality?.JobConstraints is not null;

    /// <summary>
    /// The first line names the motion class. The limits use the same narrowed constraints, and
    /// each key passes the printer override from GetValueOrDefault to ResolveValue.
    /// </summary>
    public string CurrentProcessJobLimitsText
    {
        get
        {
            var constraints = SelectedQuality?.JobConstraints;
            if (constraints is null)
            {
                return string.Empty;
            }

            constraints = constraints.ForSelection(
                SelectedMaterial?.EffectiveProfileId,
                _settingOverrides,
                ObjectMotionOverrides
            );
            var motion = Texts[
                constraints.IsHighSpeed
                    ? "Slice.ProcessMotion.HighSpeed"
                    : "Slice.ProcessMotion.Normal"
            ];
            double Value(string key) =>
                constraints.ResolveValue(
                    key,
                    _orcaPrinterOverrides.GetValueOrDefault(key)
                );

            return $"{motion}\n"
                + Texts.Format(
                    "Slice.ProcessJobLimits",
                    Value("machine_max_speed_x"),
                    Value("machine_max_speed_y"),
                    Value("machine_max_acceleration_x"),
                    Value("machine_max_acceleration_y")
                );
        }
    }

    private void NotifyProcessJobLimitsChanged()
    {
        OnPropertyChanged(nameof(HasProcessJobLimits));
        OnPropertyChanged(nameof(CurrentProcessJobLimitsText));
    }

    /// <summary>
    /// Records the account generation, region and user ID so later responses can be checked against
    /// them. Sign-out throws OperationCanceledException, so callers handle it like cancellation.
    /// </summary>
    private ProfileAccountContext CaptureProfileAccount()
    {
        var authenticated = TryGetAuthenticatedCacheIdentity(
            out var region,
            out var userId
        );
        if (!authenticated)
        {
            throw new OperationCanceledException("个人中心账号已退出。");
        }

        return new ProfileAccountContext(_profileAccountGeneration, region, userId);
    }

    /// <summary>
    /// The account is current only if the generation is unchanged and the same account is still
    /// signed in.
    /// </summary>
    private bool IsProfileAccountCurrent(ProfileAccountContext context) =>
        context.Generation == _profileAccountGeneration
        && IsCurrentAccount(context.Region, context.UserId);

    /// <summary>
    /// Token cancellation is checked first, then the account. Both raise
    /// OperationCanceledException, so stale responses leave through the cancellation path.
    /// </summary>
    private void EnsureProfileAccountCurrent(
        ProfileAccountContext context,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsProfileAccountCurrent(context))
        {
            throw new OperationCanceledException(
                "个人中心账号已变化，丢弃旧响应。",
                cancellationToken
            );
        }
    }

    /// <summary>
    /// Loading more needs a non-empty last page and fewer fetched items than the server total. For
    /// example, total 45 and fetched 40 allows it, while an empty page stops paging even if the
    /// total is higher.
    /// </summary>
    public bool CanLoadMoreProfileModels =>
        !IsProfileBusy
        && IsDesktopAccountAuthenticated
        && _profileModelLastPageHadItems
        && _profileModelFetchedCount < _profileModelServerTotal;
    /// <summary>
    /// True only for the first load into an empty list, not while appending more pages.
    /// </summary>
    public bool IsProfileModelsLoading => IsProfileBusy && ProfileModels.Count == 0;
    public bool IsProfileModelDetailMode => SelectedProfileModel is not null;

    /// <summary>
    /// Only cards in the current list can be opened. The previous detail is released before the new
    /// one is selected.
    /// </summary>
    public void OpenProfileModelDetail(DesktopGalleryCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (!ProfileModels.Contains(card))
        {
            return;
        }

        ReleaseProfileModelDetail();
        SelectedProfileModel = card;
    }

    [RelayCommand]
    private void CloseProfileModelDetail() => ReleaseProfileModelDetail();

    /// <summary>
    /// The detail card is disposed only once it has left ProfileModels. Cards still listed stay
    /// alive because the list still shows them.
    /// </summary>
    private void ReleaseProfileModelDetail()
    {
        if (SelectedProfileModel is not { } detail)
        {
            return;
        }

        SelectedProfileModel = null;
        if (!ProfileModels.Contains(detail))
        {
            detail.Dispose();
        }
    }

    /// <summary>
    /// Runs through RunProfileOperationAsync with the command's cancellation token.
    /// </summary>
    [RelayCommand]
    private Task LoadMoreProfileModelsAsync(CancellationToken cancellationToken) =>
        RunProfileOperationAsync(LoadMoreProfileModelsCoreAsync, cancellationToken);

    /// <summary>
    /// Records tab, account, generation and the next page index before any await, so the stale
    /// check after loading compares against the values at the start. From here on, the
    /// content-language session's token replaces the caller's token.
    /// </summary>
    private async Task LoadMoreProfileModelsCoreAsync(CancellationToken cancellationToken)
    {
        if (!CanLoadMoreProfileModels)
        {
            return;
        }

        var tab = SelectedProfileModelTab;
        var account = CaptureProfileAccount();
        var generation = _profileModelGeneration;
        var nextPageIndex = _profileModelPageIndex + 1;
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken
        );
        var contentLanguage = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        IsProfileBusy = true;
        try
        {
            var page = tab == DesktopProfileModelTab.Collection
                ? await _galleryService.BrowseCollectionAsync(
                    nextPageIndex,
                    GalleryPageSize,
                    cancellationToken,
                    contentLanguage
                )
                : await _galleryService.BrowseOwnerAsync(
                    nextPageIndex,
                    GalleryPageSize,
                    cancellationToken,
                    contentLanguage
                );
            // The Shared tab shows only public items from the owner pages. For example, a page of
            // 20 items with 12 public adds 12 cards.
            var items = tab == DesktopProfileModelTab.Shared
                ? page.Items.Where(item => item.IsPublic)
                : page.Items;
            var cards = items
                .Select(item => new DesktopGalleryCardViewModel(item))
                .ToArray();

            // On a thumbnail failure or cancellation, the new cards are disposed before the
            // exception continues, because nothing else refers to them yet.
            try
            {
                await LoadGalleryThumbnailsAsync(cards, true, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch
            {
                DisposeProfileCards(cards);
                throw;
            }

            // If the account, paging generation or tab changed during the await, the page is
            // discarded and its cards disposed.
            if (!IsProfileAccountCurrent(account)
                || generation != _profileModelGeneration
                || tab != SelectedProfileModelTab)
            {
                DisposeProfileCards(cards);
                return;
            }

            foreach (var card in cards)
            {
                ProfileModels.Add(card);
            }
            _profileModelPageIndex = nextPageIndex;
            // The fetched count uses the unfiltered page size, so it tracks server paging even
            // when the Shared filter hides items. The server total never drops below the fetched
            // count.
            _profileModelFetchedCount += page.Items.Count;
            _profileModelServerTotal = Math.Max(
                page.TotalCount,
                _profileModelFetchedCount
            );
            _profileModelLastPageHadItems = page.Items.Count > 0;
            // The Shared total is the visible card count, because the server total includes
            // private items.
            _profileModelTotalCount = tab == DesktopProfileModelTab.Shared
                ? ProfileModels.Count
                : Math.Max(page.TotalCount, ProfileModels.Count);
            SetProfileModelCountStatus(tab);
        }
        catch (OperationCanceledException)
        {
            // Status messages are only shown while the account that started the load is still
            // signed in.
            if (IsProfileAccountCurrent(account))
            {
                SetProfileStatus("Profile.Status.ModelLoadCancelled");
            }
        }
        catch (Exception)
        {
            if (IsProfileAccountCurrent(account))
            {
                SetProfileStatus("Profile.Status.ModelsUnavailable");
            }
        }
        finally
        {
            // Always clears busy and re-notifies paging, so CanLoadMoreProfileModels is
            // recalculated after every outcome.
            IsProfileBusy = false;
            NotifyProfileModelPaging();
        }
    }

    private void InitializeProfileOverview()
    {
        ProfileModels.CollectionChanged += OnProfileModelsChanged;
    }

    /// <summary>
    /// The Shared tab shows only the loaded count. Other tabs show loaded count and total.
    /// </summary>
    private void SetProfileModelCountStatus(DesktopProfileModelTab tab)
    {
        if (tab == DesktopProfileModelTab.Shared)
        {
            SetProfileStatus(
                "Profile.Status.Loaded",
                ProfileScopeText(tab),
                ProfileModels.Count
            );
            return;
        }

        SetProfileStatus(
            "Profile.Status.Count",
            ProfileScopeText(tab),
            ProfileModels.Count,
            _profileModelTotalCount
        );
    }

    private void OnProfileModelsChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args
    )
    {
        OnPropertyChanged(nameof(HasProfileModels));
        OnPropertyChanged(nameof(IsProfileModelListEmpty));
        NotifyProfileModelPaging();
    }

    /// <summary>
    /// Sets the paging counters from page 0. The server total is at least the item count received.
    /// </summary>
    private void RecordFirstProfileModelPage(DesktopGalleryPage page)
    {
        _profileModelPageIndex = 0;
        _profileModelFetchedCount = page.Items.Count;
        _profileModelServerTotal = Math.Max(page.TotalCount, page.Items.Count);
        _profileModelLastPageHadItems = page.Items.Count > 0;
        NotifyProfileModelPaging();
    }

    /// <summary>
    /// Increasing the generation makes any load that started earlier fail its stale check and
    /// discard its page.
    /// </summary>
    private void ResetProfileModelPaging()
    {
        _profileModelGeneration++;
        _profileModelPageIndex = 0;
        _profileModelFetchedCount = 0;
        _profileModelServerTotal = 0;
        _profileModelLastPageHadItems = false;
        NotifyProfileModelPaging();
    }

    private void NotifyProfileModelPaging()
    {
        OnPropertyChanged(nameof(CanLoadMoreProfileModels));
        OnPropertyChanged(nameof(IsProfileModelsLoading));
    }

    /// <summary>
    /// Any tab not listed falls back to the generic models scope key.
    /// </summary>
    private string ProfileScopeText(DesktopProfileModelTab tab) =>
        Texts[
            tab switch
            {
                DesktopProfileModelTab.Personal => "Profile.Scope.Personal",
                DesktopProfileModelTab.Shared => "Profile.Scope.Shared",
                DesktopProfileModelTab.Collection => "Profile.Scope.Collection",
                _ => "Profile.Scope.Models",
            }
        ];

    private static void DisposeProfileCards(
        IEnumerable<DesktopGalleryCardViewModel> cards
    )
    {
        foreach (var card in cards)
        {
            card.Dispose();
        }
    }

    /// <summary>
    /// The bundled sample counts as selected only during the pick-printer step.
    /// </summary>
    public bool IsQuickPrintSampleSelected =>
        _quickPrintUseBundledSample && IsQuickPrintPickPrinterStep;

    /// <summary>
    /// Joins every quick-print row's title and message with " · " for automation text.
    /// </summary>
    public string QuickPrintChecksAutomationText =>
        string.Join(
            " · ",
            QuickPrintChecks.Select(item => Texts.Format(
                "Slice.Readiness.AutomationItem",
                item.Title,
                item.Message
            ))
        );

    /// <summary>
    /// The wizard counts as active only when it is running and not suspended.
    /// </summary>
    public bool IsQuickPrintActive => _quickPrintWizard.IsActive
        && !_quickPrintSuspended;
}
