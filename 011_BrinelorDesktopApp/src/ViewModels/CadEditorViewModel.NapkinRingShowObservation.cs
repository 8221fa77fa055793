/*
 * Adds three groups of behaviour to the CAD editor view model: observing a napkin-ring part-set
 * instance outside its editor, previewing numeric transforms and inspector edits, and exposing an
 * operations-parameters panel. Show-flag writes are queued through _nkrShowWrite. Each write
 * commits only when the document, the project owner and the edit state still match what was read
 * before its asynchronous prepare step. View mode and progress live in _nkrViewMode and
 * _nkrProgress, and each setter raises change notifications before refreshing the observation bar
 * and overlay, the preview and the viewport dimensions. Numeric previews keep a captured document,
 * a baseline snapshot and the last snapshot they produced, so a restore reverts only a preview it
 * made itself.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Saves the open napkin-ring edit, then closes the editor and selects targetItems. Leaving is
    /// skipped when the save reports failure or when another session has replaced edit in _nkrEdit
    /// during the await.
    /// </summary>
    private async System.Threading.Tasks.Task PersistThenLeaveNapkinRingAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, System.Guid[] targetItems)
    {
        // Persist the draft first: leaving the editor discards the tab, so an aborted
        // write would otherwise lose it, and an edit arriving mid-write must not be
        // dropped either — stay while the session is unsaved, leave once it is clean.
        if (!await PersistNapkinRingShowAsync(edit) || !ReferenceEquals(edit, _nkrEdit))
        {
            return;
        }
        CloseNapkinRing();
        SelectAfterNapkinRingLeave(targetItems);
    }

    // Show writes run one after another: each waits for the previous write to
    // settle before it starts its own.
    internal System.Threading.Tasks.Task SetNapkinRingShowAsync(
        System.Guid instanceId, bool show)
    {
        // The current tail is captured before it is replaced, so the new task waits on the write
        // queued just before it and never on itself.
        System.Threading.Tasks.Task previous = _nkrShowWrite;
        // Example: calls A then B. B's task awaits A's task, so B reads the instance only after A
        // has committed, given up or failed.
        return _nkrShowWrite = ChainSupersede();

        async System.Threading.Tasks.Task ChainSupersede()
        {
            try
            {
                // A failed earlier write must not block later ones, so its exception is swallowed
                // here. Cancellation and out-of-memory still propagate, and in that case this
                // write is skipped.
                await previous;
            }
            catch (System.Exception ex) when (
                ex is not System.OperationCanceledException
                    and not System.OutOfMemoryException)
            {
            }
            await WriteNapkinRingShowAsync(instanceId, show);
        }
    }

    /// <summary>
    /// Each attempt reads the instance again, prepares the changed part set and commits only if
    /// nothing moved meanwhile. A different project owner or an open edit ends the write. A
    /// replaced document starts the next attempt.
    /// </summary>
    private async System.Threading.Tasks.Task WriteNapkinRingShowAsync(
        System.Guid instanceId, bool show)
    {
        // Act on the CURRENT instance: re-read it on every attempt and try again
        // while the document moves under the write.
        const int MaxAttempts = 4;
        // After four attempts in which the document kept changing, the loop ends with nothing
        // committed and no status shown.
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Checked on every attempt, because editability can change across the await below.
            if (!CanModifyFormalDocument)
            {
                return;
            }
            // The lookup is by InstanceId in the current session's part sets, so a retry sees the
            // record in the newest document and not the one from an earlier attempt.
            CadPartSetTemplateInstance? instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instanceId)?.Instance;
            if (instance is null)
            {
                // The instance is gone from the document, so there is nothing left to toggle.
                return;
            }
            // Desired recorded state: already honest -> nothing to write.
            if (NapkinRingParameterResolver.RefShown(instance.Parameters, "nk") == show)
            {
                return;
            }

            // Only nk.show is overridden; the next instance is built from the current one plus
            // this single entry.
            CadPartSetTemplateInstance next = NapkinRingWithShow(
                instance, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                {
                    ["nk.show"] = new TemplateBooleanValue(show)
                });

            (System.Guid ProjectId, long Content) owner = CadProjectOwner;
            // The document reference is captured before awaiting, so a replacement during
            // preparation can be detected by reference comparison.
            CadDocument source = _session.Document;
            try
            {
                CadDocument prepared = await _session.PreparePartSetAsync(
                    next, System.Threading.CancellationToken.None);
                // The project or its content changed while preparing; the prepared document
                // belongs to the previous owner, so it is dropped without retrying.
                if (owner != CadProjectOwner)
                {
                    return;
                }
                // The prepared document was built from a stale source; retry against the document
                // now in the session.
                if (!ReferenceEquals(source, _session.Document))
                {
                    continue;
                }
                // The panel may open the instance while the write is in flight;
                // committing then would snap the open panel back.
                if (_nkrEdit is not null)
                {
                    // Leaves the loop and the method without committing and without a status
                    // message.
                    break;
                }
                System.Guid commandId = System.Guid.NewGuid();
                // Commits under a fresh command id, then refreshes every view that shows the
                // instance, its card or its dimensions.
                _session.CommitPartSet(next, prepared, commandId, () => true);
                RefreshObjectTree();
                RefreshDeskPlateItemCard();
                RefreshNapkinRingObservation();
                RefreshViewportDimensions();
                return;
            }
            catch (PartSetBlockedException ex)
            {
                // A blocked part set is reported with its message and code and is not retried.
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)),
                    false);
                return;
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or InvalidDataException or System.ArgumentException)
            {
                // A failure raised while the document moved is treated like a stale result and
                // retried; only a failure against an unchanged document is reported.
                if (!ReferenceEquals(source, _session.Document))
                {
                    continue;
                }
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource(
                        "Cad.Status.OperationFailed",
                        DesktopErrorPresentation.CreateMessage(ex)),
                    false);
                return;
            }
        }
    }

    // The observed view mode and thread progress of the selected member.
    internal string NapkinRingViewMode => _nkrViewMode;
    internal int NapkinRingCurrentProgress => _nkrProgress;

    // The edited instance as it stands in the document, else the last result; with no edit open,
    // the napkin ring among the selected items.
    private CadPartSetTemplateInstance? NapkinRingObservedInstance(CadDocument document)
    {
        // The field is copied once, so the lookup compares against a single session even if
        // _nkrEdit changes.
        var edit = _nkrEdit;
        if (edit is not null)
        {
            // With an edit open, the instance is matched by id; when the document no longer holds
            // it, the last result in _nkrResult is returned instead.
            return CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _nkrResult;
        }
        // Without an edit, the first napkin-ring part set with any output among the selected items
        // wins, in the order LocatePartSets yields them.
        return CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring"
                && x.Instance.Outputs.Any(o => _selectedDesignItemIds.Contains(o.ItemId)))?.Instance;
    }

    public void SetNapkinRingViewMode(string mode)
    {
        // An unknown mode, or the mode already shown, is ignored, so no notifications or refreshes
        // fire for it.
        if (_nkrViewMode == mode || !NapkinRingViewModes.Contains(mode))
        {
            return;
        }
        // Entering the thread view always restarts at progress 0.
        if (mode == "thread")
        {
            _nkrProgress = 0;
        }
        _nkrViewMode = mode;
        // Both properties are raised because entering the thread view may also have reset the
        // progress.
        OnPropertyChanged(nameof(NapkinRingViewMode));
        OnPropertyChanged(nameof(NapkinRingCurrentProgress));
        RefreshNapkinRingObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetNapkinRingProgress(int progress)
    {
        // Progress is a percentage kept in 0..100; any progress change also switches to the
        // thread view.
        int clamped = Math.Clamp(progress, 0, 100);
        // Example: a value of 140 clamps to 100; if the thread view already shows 100, nothing
        // happens, but from the whole view the same call still switches to thread.
        if (_nkrViewMode == "thread" && _nkrProgress == clamped)
        {
            return;
        }
        _nkrProgress = clamped;
        _nkrViewMode = "thread";
        OnPropertyChanged(nameof(NapkinRingCurrentProgress));
        OnPropertyChanged(nameof(NapkinRingViewMode));
        RefreshNapkinRingObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Puts every napkin-ring view field back to its default and clears the overlay and the bar. In
    /// SyncNapkinRingObservation the preview and dimension refreshes follow this call.
    /// </summary>
    private void ResetNapkinRingView()
    {
        _nkrViewMode = "whole";
        _nkrProgress = 0;
        _nkrReference = 2;
        _nkrTranslucent = false;
        _nkrSection = "";
        _nkrLayoutView = "lay";
        _nkrLastFieldGroup = "tool";
        _nkrBlockSource = null;
        _nkrBlockNotice = null;
        _nkrArtBlockKey = default;
        NapkinRingView.ClearOverlay();
        NapkinRingView.ClearBar();
    }

    private void NormalizeNapkinRingView()
    {
        RefreshNapkinRingObservation();
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// Resolves the observed instance and the model displayed for it, then redraws the bar and the
    /// overlay from that same pair.
    /// </summary>
    private void RefreshNapkinRingObservation()
    {
        CadPartSetTemplateInstance? instance = NapkinRingObservedInstance(_session.Document);
        NapkinRingEvaluation? current = NapkinRingDisplayedModel(instance);
        // First look at a member: nothing drawn yet, so start this part's design
        // build now — the ring and its dimensions appear when the evaluation lands.
        if (_nkrEdit is null && instance is not null && current is null)
        {
            WarmNapkinRing(instance);
        }
        RefreshNapkinRingViewBar(instance, current);
        RefreshNapkinRingViewOverlay(instance, current);
    }

    /// <summary>
    /// Reconciles the observation with the current selection. An observed instance is redrawn; with
    /// none, the view is reset unless it is already in its default state.
    /// </summary>
    private void SyncNapkinRingObservation()
    {
        if (_nkrEdit is not null)
        {
            return; // the panel drives the bar while the instance is open for editing
        }
        if (NapkinRingObservedInstance(_session.Document) is not null)
        {
            RefreshNapkinRingObservation();
            return;
        }
        // The default view with no overlay or bar showing needs no reset and no refresh.
        if (_nkrViewMode == "whole" && !NapkinRingView.IsOverlay && !NapkinRingView.IsBar)
        {
            return;
        }
        ResetNapkinRingView();
        SchedulePreviewRefresh();        RefreshViewportDimensions();
    }

    // Toggling Show carries the panel's current show values into its prior input,
    // then redraws the observation, dimensions, preview and panel.
    private void NapkinRingShowChanged()
    {
        // Only the ShowKeys entries are copied into the prior input, so its other values keep
        // their earlier state, and keys missing from the panel values are left as they were.
        Dictionary<string, TemplateParameterValue>? prior = _nkrPriorInput;
        if (prior is not null && _nkrPanel is not null)
        {
            Dictionary<string, TemplateParameterValue> now = NapkinRingValues();
            foreach (string key in NapkinRingTemplateDefinition.ShowKeys)
            {
                if (now.TryGetValue(key, out TemplateParameterValue? value))
                {
                    prior[key] = value;
                }
            }
        }
        RefreshNapkinRingObservation();
        RefreshViewportDimensions();
        SchedulePreviewRefresh();
        RefreshNapkinRingPanel();
    }

    private void RefreshNapkinRingViewBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingEvaluation? current,
        bool pending,
        NapkinRingEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // The source evaluation and its notice are stored before the live blocks are rebuilt from
        // that source.
        _nkrBlockSource = source;
        _nkrBlockNotice = NapkinRingSourceNotice(
            current, pending, source, shown, "view");
        RefreshNapkinRingLiveBlocksOf(vm, source);
    }

    // The viewport card: the view modes, the path stops while threading, and
    // the Show chip when the member has a reference.
    private IReadOnlyList<DeskPlateChip> NapkinRingObservationChips(
        CadPartSetTemplateInstance instance)
    {
        // Observing means no edit is open; only then do the path stops and a clickable Show chip
        // appear.
        bool observing = _nkrEdit is null;
        List<DeskPlateChip> chips = NapkinRingModeChips("Design.NapkinRing.Card.View.", observing);
        if (observing && _nkrViewMode == "thread")
        {
            // Path stops come from the saved model's relations; without relations, only the mode
            // chips are listed.
            NapkinRingRelationResult? relations = NapkinRingSavedModel(instance)?.Relations;
            if (relations is not null)
            {
                // Each stop becomes a chip whose command jumps progress to that stop's percent.
                // The chip is marked active only when progress equals that percent exactly.
                chips.AddRange(NapkinRingPathStops(relations).Select(a =>
                    new DeskPlateChip(
                        NapkinRingPhaseName(a.Phase),
                        $"{a.Percent}%",
                        "Design.NapkinRing.Card.Step." + a.Phase,
                        new RelayCommand(() => SetNapkinRingProgress(a.Percent)),
                        _nkrProgress == a.Percent)));
            }
        }
        // The Show chip exists only while the reference is on. Its command writes the opposite of
        // the current shown value, and it has no command while editing or when the document cannot
        // be modified.
        if (NapkinRingParameterResolver.RefOn(instance.Parameters, "nk"))
        {
            bool shown = NapkinRingParameterResolver.RefShown(instance.Parameters, "nk");
            chips.Add(new DeskPlateChip(
                NkrT(shown ? "Design.NapkinRing.View.ShowOn" : "Design.NapkinRing.View.ShowOff"),
                "",
                "Design.NapkinRing.Card.Show",
                observing && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => SetNapkinRingShowAsync(instance.InstanceId, !shown))
                    : null,
                shown));
        }
        return chips;
    }

    private IEnumerable<DeskPlateLine> NapkinRingItemObservationLines(
        CadPartSetTemplateInstance instance)
    {
        // No observation lines are listed while an edit is open.
        if (_nkrEdit is not null)
        {
            yield break;
        }
        yield return new DeskPlateLine(
            NkrT("Design.NapkinRing.View.Current"),
            NapkinRingViewName(_nkrViewMode),
            "Design.NapkinRing.Card.View.Current");
        NapkinRingEvaluation? model = NapkinRingSavedModel(instance);
        // Progress rows need a drawable model with relations.
        if (model is null || !model.Drawable || model.Relations is null)
        {
            yield break;
        }
        // Progress is kept as a percentage, so it is divided by 100 for PathAtText; 25 becomes
        // 0.25.
        yield return new DeskPlateLine(
            NkrF("Design.NapkinRing.Card.Now", _nkrProgress),
            NapkinRingArgumentText(model.PathAtText(_nkrProgress / 100d, brief: false)),
            "Design.NapkinRing.Card.Now");
        yield return new DeskPlateLine(
            NkrT("Design.NapkinRing.Proc.Summary"),
            NapkinRingArgumentText(model.ProcText()),
            "Design.NapkinRing.Card.Proc");
    }

    private ModelWorkspaceSnapshot ApplyNapkinRingObservation(
        CadDocument document,
        ModelWorkspaceSnapshot snapshot)
    {
        return ProjectNapkinRingObservation(document, snapshot);
    }

    // --- dimensions panel --------------------------------------------------

    private static ViewportDimensionGroupOption[] NapkinRingDimensionGroups =>
        NapkinRingGroupsOfLanguage;

    private Guid? NapkinRingDimensionTarget() => NapkinRingDimensionTargetOf();

    private string? NapkinRingDimensionBanner() => NapkinRingDimensionBannerOf();

    // The dimensions projection over the panel's live geometry, at the current
    // view mode, progress and reference item.
    private ViewportDimensionSet BuildNapkinRingDimensionSet(
        CadDocument document,
        Guid target,
        string group,
        bool assembly)
    {
        return BuildNapkinRingDimensions(
            document, target, group, assembly,
            _nkrViewMode, _nkrProgress, _nkrReference,
            NapkinRingCurrentDevice(), NapkinRingDraftModel,
            WarmNapkinRing, NapkinRingShownValues);
    }

    /// <summary>
    /// Takes the same inputs as the dimension set, but is fixed to the tool group with measures
    /// turned off.
    /// </summary>
    private ViewportDimensionSet BuildNapkinRingReferenceSet(
        CadDocument document,
        Guid target,
        bool assembly)
    {
        return BuildNapkinRingDimensions(
            document, target, "tool", assembly,
            _nkrViewMode, _nkrProgress, _nkrReference,
            NapkinRingCurrentDevice(), NapkinRingDraftModel,
            WarmNapkinRing, NapkinRingShownValues, measures: false);
    }

    /// <summary>
    /// A restore point is offered only when transforms can be edited directly, nothing is busy and
    /// something is selected. It records the active group's members, or else the selection in
    /// sorted order.
    /// </summary>
    public INumericRestorePoint? CaptureNumericRestorePoint()
    {
        if (!_session.CanApplyDirectEdit(CadOperationKind.SetTransform) || IsBusy || SelectedObjectIds.Count == 0)
            return null;
        Guid[] cleanupObjectIds = ActiveGroup?.MemberObjectIds.ToArray()
            ?? [.. SelectedObjectIds.Order()];
        return new NumericTransformRestorePoint(this, cleanupObjectIds);
    }

    /// <summary>
    /// The ids are sorted, so the same set of objects gives the same key whatever order they were
    /// selected in.
    /// </summary>
    public string NumericSelectionKey
        => string.Join(",", SelectedObjectIds.Order());

    /// <summary>
    /// Builds a temporary preview of one numeric field without changing the document. Target
    /// transforms are computed on the document captured at the first preview, turned into
    /// per-object delta matrices and applied to the baseline snapshot.
    /// </summary>
    public void PreviewNumericTransform(
        string kind, TransformAxis axis, double value, bool group)
    {
        // Non-finite values are ignored, as is any state that allows neither inspector edits nor
        // selection edits.
        if (!double.IsFinite(value) || (!CanEditInspector && !CanEditSelection))
            return;
        CancelActualNumericPreview();
        // The document changed since the preview began, so the baseline is stale; the preview is
        // reverted and stops rather than mixing two states.
        if (_numericPreviewDocument is not null && !ReferenceEquals(_numericPreviewDocument, _session.Document))
        {
            RestoreNumericTransformPreview();
            return;
        }
        // The document and baseline are captured once per preview sequence, so repeated edits of a
        // field replace each other instead of stacking.
        _numericPreviewDocument ??= _session.Document;
        _numericPreviewBaseline ??= PreviewSnapshot;
        if (_numericPreviewBaseline is null) return;

        CadDocument preview = _numericPreviewDocument;
        Dictionary<Guid, CadTransform> transforms = [];
        if (group && ActiveGroup is { } activeGroup)
        {
            IReadOnlyList<Guid> ids = activeGroup.MemberObjectIds;
            CadDocument transformed;
            if (kind == "position")
            {
                CadVector3 center = CadSelectionTransformService.CalculateCenter(preview, ids);
                // Position targets the group's centre. The shift is the entered value minus the
                // centre on that axis; for example, centre X 10 and value 25 move every member by
                // 15.
                double delta = value - GetAxisSize(center, axis);
                transformed = CadSelectionTransformService.Translate(preview, ids, AxisVector(axis, delta));
            }
            else if (kind == "rotation")
            {
                // Rotation is measured against the first member. The applied rotation is
                // inverse(first) times desired, which brings that member to the entered angles and
                // turns the other members with it.
                CadVector3 firstRotation = preview.GetRequiredObject(ids[0]).Transform.RotationDegrees;
                CadVector3 desired = ReplaceAxis(firstRotation, axis, value);
                Matrix4x4.Invert(CadGroupService.CreateRotationMatrix(firstRotation), out Matrix4x4 inverse);
                transformed = CadSelectionTransformService.Rotate(
                    preview, ids,
                    CadGroupService.ExtractEulerDegrees(inverse * CadGroupService.CreateRotationMatrix(desired)));
            }
            else if (kind == "size")
            {
                // Size scales the group uniformly by value divided by the current extent; for
                // example, an extent of 20 set to 30 scales by 1.5. A non-positive target or
                // extent ends the preview.
                double oldSize = GetAxisSize(
                    CadSelectionTransformService.CalculateSize(preview, ids), axis);
                if (value <= 0 || oldSize <= 0) return;
                transformed = CadSelectionTransformService.ScaleUniform(
                    preview, ids, value / oldSize);
            }
            else return;
            // The preview keeps each member's resulting transform, not the transformed document.
            foreach (Guid id in ids) transforms[id] = transformed.GetRequiredObject(id).Transform;
        }
        else if (SelectedObject is CadObject selected)
        {
            if (selected.ShapeKind == CadShapeKind.Text)
            {
                // Text is re-measured rather than scaled.
                _actualNumericPreviewTask = PreviewActualNumericTransformAsync(
                    preview, preview.GetRequiredObject(selected.Id), kind, axis, value);
                return;
            }
            CadTransform transform = preview.GetRequiredObject(selected.Id).Transform;
            // Position and rotation replace one axis. Size applies only to a positive value, with
            // the aspect lock deriving the other axes. Any other kind, or a non-positive size,
            // leaves the transform unchanged.
            transform = kind switch
            {
                "position" => transform with
                {
                    Position = ReplaceAxis(transform.Position, axis, value)
                },
                "rotation" => transform with
                {
                    RotationDegrees = ReplaceAxis(transform.RotationDegrees, axis, value)
                },
                "size" when value > 0 => transform with
                {
                    Size = IsSizeAspectLocked
                        ? ResolveAspectLockedSize(
                            transform.Size,
                            ReplaceAxis(transform.Size, axis, value))
                        : ReplaceAxis(transform.Size, axis, value)
                },
                _ => transform
            };
            // With auto-drop in the simple editor, a rotation or size change lowers Z by MinimumZ
            // so the lowest point rests at zero; for example, MinimumZ 3 moves the object down by
            // 3.
            if (IsSimpleEditor && IsSimpleAutoDropEnabled &&
                kind is "rotation" or "size")
            {
                CadVector3 modelPosition = transform.Position;
                transform = transform with
                {
                    Position = modelPosition with
                    {
                        Z = modelPosition.Z - transform.MinimumZ
                    }
                };
            }
            transforms[selected.Id] = transform;
        }

        // Each delta maps the object's current matrix to its target, inverse(current) times
        // desired. Objects whose matrix cannot be inverted are left out of the preview.
        Dictionary<Guid, Matrix4x4> basis = [];
        foreach ((Guid id, CadTransform desired) in transforms)
        {
            if (Matrix4x4.Invert(preview.GetRequiredObject(id).Transform.CreateMatrix(), out Matrix4x4 inverse))
                basis[id] = inverse * desired.CreateMatrix();
        }
        // The result is also kept in _numericPreviewLast, so a restore can tell whether the
        // snapshot on screen is still this preview.
        PreviewSnapshot = _numericPreviewLast = WorkspaceInteractionSnapshotTransformer.Apply(
            _numericPreviewBaseline, basis);
    }

    /// <summary>
    /// Reverts to the baseline only if the snapshot shown is still the last numeric preview and the
    /// document is unchanged. The captured state is cleared either way, so the next preview starts
    /// fresh.
    /// </summary>
    public void RestoreNumericTransformPreview()
    {
        CancelActualNumericPreview();
        if (_numericPreviewBaseline is not null &&
            ReferenceEquals(PreviewSnapshot, _numericPreviewLast) &&
            ReferenceEquals(_numericPreviewDocument, _session.Document))
            PreviewSnapshot = _numericPreviewBaseline;
        _numericPreviewDocument = null;
        _numericPreviewBaseline = null;
        _numericPreviewLast = null;
    }

    /// <summary>
    /// Any axis other than X or Y sets Z.
    /// </summary>
    private static CadVector3 ReplaceAxis(CadVector3 vector, TransformAxis axis, double value)
        => axis switch
        {
            TransformAxis.X => vector with { X = value },
            TransformAxis.Y => vector with { Y = value },
            _ => vector with { Z = value }
        };
    private static CadVector3 AxisVector(TransformAxis axis, double value)
        => ReplaceAxis(CadVector3.Zero, axis, value);

    public bool IsInspectorCommand => _inspectorCommandSource is not null;
    /// <summary>
    /// Inspector editing needs actual sizes to be ready, plus either an editable selection or an
    /// open inspector command that can preview.
    /// </summary>
    public bool CanEditInspector => IsActualSizeReady &&
        (CanEditSelected || (IsInspectorCommand && CanPreviewManualCommand));
    public bool UsesSimpleDirectEditing => IsSimpleEditor && _session.CanApplySimpleOperation(CadOperationKind.SetPrimitiveParameters);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the preview key is used when an inspector command
    /// is open, or when neither simple direct editing nor direct primitive-parameter edits are
    /// possible.
    /// </summary>
    public string InspectorActionKey => IsInspectorCommand || !UsesSimpleDirectEditing &&
        !_session.CanApplyDirectEdit(CadOperationKind.SetPrimitiveParameters)
        ? "Slice.Preview" : "Design.Inspector.Apply";
    public string InspectorActionLabel => CadTexts[InspectorActionKey];
    /// <summary>
    /// Serializes every inspector field into one string. Equal strings mean equal input, and this
    /// string is stored in _manualInputSignature once a preview succeeds.
    /// </summary>
    private string InspectorInputSignature() => JsonSerializer.Serialize(new
    {
        ObjectName,
        PositionX,
        PositionY,
        PositionZ,
        RotationX,
        RotationY,
        RotationZ,
        SizeX,
        SizeY,
        SizeZ,
        IsSizeAspectLocked,
        IsHoleRole,
        ColorHex,
        OpacityPercent,
        TextContent,
        SelectedFont,
        IsSimpleAutoDropEnabled,
        Parameters = PrimitiveParameterItems.Select(item => new { item.Key, item.Value }).ToArray()
    });

    /// <summary>
    /// Applies inspector input either as a direct edit or as a command preview. A direct edit is
    /// used when no command is open and either simple editing or every operation allows it;
    /// otherwise a command is begun or continued and its object edit is previewed.
    /// </summary>
    private async Task PreviewInspectorAsync(CancellationToken cancellationToken)
    {
        if (!CanEditInspector || SelectedObject is null) return;
        // Session-triggered preview refreshes are held off while this runs and are re-enabled in
        // finally.
        _suppressSessionPreviewRefresh = true;
        try
        {
            CadObject source = _inspectorCommandSource ?? SelectedObject;
            IReadOnlyList<CadOperation> operations =
                await BuildInspectorEditOperationsAsync(source, cancellationToken);
            string signature = InspectorInputSignature();
            if (!IsInspectorCommand && (UsesSimpleDirectEditing ||
                operations.All(operation => _session.CanApplyDirectEdit(operation.Kind))))
            {
                await ApplyDirectEditAndRefreshAsync(
                    operations, [source.Id], UsesSimpleDirectEditing, cancellationToken);
                return;
            }
            CadCommandDraft command = _session.CommandDraft ??
                _session.BeginCommand("EditObject", [source.Id]);
            command.ContinueEditing();
            // Remembering the source makes IsInspectorCommand true, so later calls go through the
            // command path for the same object.
            _inspectorCommandSource = source;
            // Clear the applied signature before awaiting the preview, so a failed
            // preview leaves no stale baseline behind.
            _manualInputSignature = null;
            IsBusy = true;
            NotifyManualCommandState();
            CadNativeCallReceipt receipt = await command.PreviewObjectEditAsync(
                operations, cancellationToken);
            // A failed receipt is thrown; when its type is among those filtered below, it is shown
            // as an invalid-properties status.
            if (!receipt.Succeeded) throw receipt.ToException();
            RefreshObjectTree();
            await RefreshPreviewAsync(
                cancellationToken);
            _manualInputSignature = signature;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Modeling.Status.PreviewReady"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller, while finally still clears the busy state.
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or
            System.ArgumentException or TimeoutException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.InvalidProperties",
                GetCadFailureDetail(ex)));
        }
        finally
        {
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    /// <summary>
    /// Matches the remaining-quota message, capturing the remaining count as digits in group 1.
    /// </summary>
    [GeneratedRegex("^本模型参数修改剩余：(\\d+) 次$")]
    private static partial Regex OperationsQuotaRemainingPattern();

    public bool HasOperationsParameters => ParametersSource(_session.Document) is not null;

    // Parameters come from the operations source, or from a native CAD-Query
    // source that does not run on a local execution provider.
    private static object? ParametersSource(CadDocument document)
        => document.OperationsSource ?? (object?)(document.CadQuery is { IsNative: true } query
            && query.LocalExecutionProvider is null ? query : null);

    /// <summary>
    /// The panel is cached per project, source and language. The same key returns the existing
    /// panel, a new key disposes the old panel and builds another, and no source disposes the panel
    /// and clears the cache.
    /// </summary>
    public OperationsParametersPanelViewModel? OperationsParameters
    {
        get
        {
            CadDocument document = _session.Document;
            object? source = ParametersSource(document);
            if (source is null)
            {
                _operationsPanel?.Dispose();
                _operationsPanel = null;
                _operationsPanelKey = null;
                return null;
            }
            var key = (document.ProjectId, source,
                CadTexts.LanguageCode);
            if (_operationsPanel is not null && _operationsPanelKey == key)
            {
                return _operationsPanel;
            }
            _operationsPanel?.Dispose();
            _operationsPanel = CreateOperationsParametersPanel(source);
            _operationsPanelKey = key;
            // The quota refresh is started without being awaited, so the getter returns at once.
            _operationsPanel.RefreshQuotaAsync();
            return _operationsPanel;
        }
    }

    private bool CanApplyOperationsParameters =>
        _aiCad is { CanRebuildOperations: true }
        && _session.CanRebuildOperationsParameters
        && CanEditActiveDocument;

    /// <summary>
    /// Maps known panel texts to localized strings. OperationsParameterTextKeys is checked first,
    /// then the unlimited-quota text, then the remaining-count pattern, whose number goes into the
    /// format; any other text is returned unchanged.
    /// </summary>
    private string LocalizeOperationsParameterText(string text)
    {
        if (OperationsParameterTextKeys.TryGetValue(
                text,
                out string? key))
        {
            return CadTexts[key];
        }
        if (text == "本模型参数修改剩余：不限次数")
        {
            return CadTexts["Design.AiCad.Parameters.Quota.Unlimited"];
        }
        Match match = OperationsQuotaRemainingPattern().Match(text);
        return match.Success
            ? CadTexts.Format(
                "Design.AiCad.Parameters.Quota.Remaining",
                match.Groups[1].Value)
            : text;
    }

    /// <summary>
    /// Operations sources become their parameter rows and CAD-Query sources their parameter list;
    /// any other object throws InvalidDataException.
    /// </summary>
    private OperationsParametersPanelViewModel CreateOperationsParametersPanel(
        object source) => source switch
        {
            CadOperationsSource operations => CreateOperationsParametersPanel(
                OperationsParameterRows(operations)),
            CadQuerySource query => CreateOperationsParametersPanel(
                [.. query.Parameters]),
            _ => throw new InvalidDataException("OPERATIONS_SOURCE_INVALID")
        };
}
