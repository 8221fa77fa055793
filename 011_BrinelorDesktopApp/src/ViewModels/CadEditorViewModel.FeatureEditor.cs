/*
 * Drives a CAD editor's procedural feature editor and its two export paths. Feature edits go
 * through ChangeFeatureOperation, which swaps in a `with` copy of the selected feature's
 * operation. BuildFeatureInput assembles the working program from the editor's parameters, feature
 * enable flags and changed inputs. ReplaceFeatureInputs rebuilds those collections when the editor
 * opens and after a move or deletion. Mobile export runs in three calls, prepare, confirm and
 * save, and IsMobileProjectPreviewCurrent rejects any preview whose project id, revision or
 * selection no longer matches the live document.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Adds or removes one operand of the selected Boolean feature and reports whether anything
    /// changed; it returns false when the editor is closed, the item is not listed, or the
    /// operation is not a Boolean.
    /// </summary>
    private bool ChangeFeatureBooleanInput(CadFeatureBooleanInputItem item, bool included)
    {
        if (!IsFeatureEditorOpen || !FeatureBooleanInputs.Contains(item) ||
            FeatureOperation is not { Kind: CadOperationKind.Boolean } operation) return false;
        // A Boolean keeps at least two operands, so removing is refused at two targets: three
        // targets can drop to two, but two cannot drop to one.
        if (!included && operation.TargetRefs.Count <= 2) return false;
        // Including appends and then de-duplicates ordinally, so including an existing reference
        // leaves the list as it was; excluding drops every occurrence of the reference.
        var targets = included
            ? operation.TargetRefs.Append(item.Option.Reference).Distinct(StringComparer.Ordinal).ToArray()
            : operation.TargetRefs.Where(reference => reference != item.Option.Reference).ToArray();
        ChangeFeatureOperation(current => current with { TargetRefs = targets });
        // Toggle availability depends on the new target count, so it has to be recomputed after
        // each change.
        RefreshBooleanInputAvailability();
        OnPropertyChanged(nameof(FeatureBooleanInputSummary));
        return true;
    }

    private void RefreshBooleanInputAvailability()
    {
        var targets = FeatureOperation?.TargetRefs ?? [];
        // An item can be toggled when it is not yet a target or when more than two targets exist;
        // with exactly two, both included items are locked, matching the guard in
        // ChangeFeatureBooleanInput.
        foreach (var item in FeatureBooleanInputs)
            item.CanToggle = !targets.Contains(item.Option.Reference, StringComparer.Ordinal) || targets.Count > 2;
    }

    private void ChangeFeatureOperation(Func<CadOperation, CadOperation> change)
    {
        // Does nothing while fields are being refreshed or when no feature or operation is
        // selected, so repopulating the editors does not write back into the operation.
        if (_refreshingFeatureFields || SelectedFeature is not { } selected ||
            FeatureOperation is not { } operation) return;
        selected.ReplaceOperation(change(operation));
        OnPropertyChanged(nameof(HasFeatureText));
    }

    private void RefreshFeaturePlacementParameters()
    {
        // Reset first so that any feature not matching the pattern below ends up with no placement
        // fields.
        _featurePlacementParameters = [];
        // Placement fields exist only for a node with exactly one code-operation block that has no
        // bindings and has a transform, and whose template kind is AddShape or SetTransform.
        if (SelectedFeature?.Node is not
            { Blocks: [CadCodeOperationBlock { Bindings: null, Template: { Transform: { } transform } template }] } node ||
            template.Kind is not (CadOperationKind.AddShape or CadOperationKind.SetTransform)) return;
        // The nine fields are position X/Y/Z, rotation X/Y/Z and size X/Y/Z, in that order;
        // ChangeFeaturePlacement reads them back by index, so the order must stay in step. The
        // 0.001 minimum keeps sizes positive.
        var fields = new[]
        {
            ("positionX", transform.Position.X, CadParameterUnit.Length, -10_000.0, 10_000.0),
            ("positionY", transform.Position.Y, CadParameterUnit.Length, -10_000.0, 10_000.0),
            ("positionZ", transform.Position.Z, CadParameterUnit.Length, -10_000.0, 10_000.0),
            ("rotationX", transform.RotationDegrees.X, CadParameterUnit.Angle, -36_000.0, 36_000.0),
            ("rotationY", transform.RotationDegrees.Y, CadParameterUnit.Angle, -36_000.0, 36_000.0),
            ("rotationZ", transform.RotationDegrees.Z, CadParameterUnit.Angle, -36_000.0, 36_000.0),
            ("sizeX", transform.Size.X, CadParameterUnit.Length, 0.001, 10_000.0),
            ("sizeY", transform.Size.Y, CadParameterUnit.Length, 0.001, 10_000.0),
            ("sizeZ", transform.Size.Z, CadParameterUnit.Length, 0.001, 10_000.0)
        };
        // Each parameter id is the node id, an underscore and the field name, so node "n3" yields
        // "n3_positionX"; editing any field calls ChangeFeaturePlacement.
        _featurePlacementParameters = fields.Select(field => new CadFeatureParameterItem(
            new(node.Id + "_" + field.Item1, field.Item1, field.Item3, field.Item2,
                field.Item4, field.Item5), field.Item2, ChangeFeaturePlacement, "Design.Feature.Parameter.")).ToArray();
    }

    private void ChangeFeaturePlacement()
    {
        // Runs only when the full set of nine fields exists, which the indexing below relies on.
        if (_featurePlacementParameters.Count != 9) return;
        // Reads all nine current values, so editing one field rewrites the whole transform while
        // keeping the other eight as shown.
        var values = _featurePlacementParameters.Select(field => field.CoreValue).ToArray();
        ChangeFeatureOperation(operation => operation with
        {
            Transform = operation.Transform with
            {
                Position = new(values[0], values[1], values[2]),
                RotationDegrees = new(values[3], values[4], values[5]),
                Size = new(values[6], values[7], values[8])
            }
        });
    }

    /// <summary>
    /// A preview stays current only while project id, revision and selection equal the snapshot it
    /// was built from and export is still allowed; a source-preserving preview also needs source
    /// export to remain allowed. Any edit that changes the revision makes it stale.
    /// </summary>
    private bool IsMobileProjectPreviewCurrent => _mobileProjectPreview is { } preview &&
        _mobileProjectSource is { } source && source.ProjectId == _session.Document.ProjectId &&
        source.Revision == _session.Document.Revision &&
        source.SelectedObjectIds.SequenceEqual(_session.Document.SelectedObjectIds) &&
        CanExportMobileProject && (!_mobileProjectPreservesSource || CanExportMobileSourceProject);

    public bool TryConfirmMobileProjectPreview()
    {
        // Stale/disconnected modal contexts may fire late Yes callbacks; only the current
        // dialog for an unchanged source snapshot may authorize the destructive save step.
        if (!IsCompatibilityCopyDialogOpen || !IsMobileProjectPreviewCurrent || _mobileProjectConfirmed) return false;
        // The confirmation is single-use: a second Yes returns false here, and
        // SaveMobileProjectAsync clears the flag before saving.
        _mobileProjectConfirmed = true;
        IsCompatibilityCopyDialogOpen = false;
        return true;
    }

    public void CloseMobileProjectPreview()
    {
        // Drops the preview, its source snapshot and any confirmation together, so neither confirm
        // nor save can act on a discarded preview.
        IsCompatibilityCopyDialogOpen = false;
        _mobileProjectPreview = null;
        _mobileProjectSource = null;
        _mobileProjectConfirmed = false;
        OnPropertyChanged(nameof(MobileProjectPreviewText));
    }

    /// <summary>
    /// Format arguments are the editable object count, 1 or 0 for baking, the flattened group
    /// count, and the size in MiB (3,145,728 bytes shows as 3). Losses, if any, follow after a
    /// blank line, one per line.
    /// </summary>
    public string MobileProjectPreviewText => _mobileProjectPreview is { } preview
        ? string.Format(CultureInfo.CurrentCulture, CadTexts["Project.Mobile.Preview"],
                preview.Report.EditableObjects, preview.Report.BakeProcedural ? 1 : 0,
                preview.Report.FlattenedGroups, preview.Report.JsonBytes / 1_048_576.0) +
            (preview.Report.Losses.Count == 0 ? "" : "\n\n" + string.Join("\n",
                preview.Report.Losses.Select(loss => "− " + loss)))
        : string.Empty;

    /// <summary>
    /// Source-preserving export also requires the document to have neither an Assembly nor Items.
    /// </summary>
    public bool CanExportMobileSourceProject => CanExportMobileProject &&
        _session.Document.Assembly == null && _session.Document.Items == null;

    /// <summary>
    /// When source export is unavailable, a note is appended to the menu text rather than hiding
    /// the entry.
    /// </summary>
    public string MobileSourceCopyMenuText => CadTexts["Project.Mobile.SourceExport"] +
        (CanExportMobileSourceProject ? "" : CadTexts["Project.Mobile.DesktopSourceRequired"]);

    public async Task PrepareMobileProjectAsync(CancellationToken cancellationToken = default,
        bool preserveSource = false)
    {
        // Both batch gates must pass first; declining either one surfaces as cancellation rather
        // than as an error.
        if (!await PassNapkinRingBatchGateAsync(NkrT("Design.NapkinRing.Target.MobileCopy"), true))
            throw new OperationCanceledException(cancellationToken);
        if (!await PassBookmarkBatchGateAsync(BmkT("Design.Bookmark.Target.MobileCopy"), true))
            throw new OperationCanceledException(cancellationToken);
        if (!CanExportMobileProject) throw new InvalidOperationException("当前工程不能导出移动副本。");
        // Discards any earlier preview and confirmation before the new one is built.
        CloseMobileProjectPreview();
        // The snapshot is taken before the awaited conversion so that edits made during it can be
        // detected afterwards.
        var source = _session.CreateProjectSnapshot();
        IsBusy = true;
        try
        {
            var preview = preserveSource
                ? await DesktopMobileProjectConverter.PrepareSourceAsync(source, cancellationToken)
                : await DesktopMobileProjectConverter.PrepareAsync(source, cancellationToken);
            // The document may change while conversion is awaited; on any mismatch in project,
            // revision or selection the result is thrown away and no preview state is stored.
            if (source.Document.ProjectId != _session.Document.ProjectId ||
                source.Document.Revision != _session.Document.Revision ||
                !source.Document.SelectedObjectIds.SequenceEqual(_session.Document.SelectedObjectIds))
                throw new InvalidOperationException("工程已改变，请重新预检移动副本。");
            // Stored only after the check passes; these fields are what
            // IsMobileProjectPreviewCurrent compares against the live document.
            _mobileProjectSource = source.Document;
            _mobileProjectPreservesSource = preserveSource;
            _mobileProjectPreview = preview;
            OnPropertyChanged(nameof(MobileProjectPreviewText));
        }
        finally { IsBusy = false; }
    }

    public async Task SaveMobileProjectAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!_mobileProjectConfirmed || !IsMobileProjectPreviewCurrent)
            throw new InvalidOperationException("预检已关闭或工程已改变，请重新预检并确认移动副本。");
        var preview = _mobileProjectPreview!;
        // The confirmation is consumed before the path check and the await, so a rejected path or
        // a failed save still requires a fresh confirmation.
        _mobileProjectConfirmed = false;
        // The target's full path is compared with the source project path, ignoring case on
        // Windows, so a copy cannot replace its own source.
        if (_session.ProjectPath is { } sourcePath && string.Equals(Path.GetFullPath(path), sourcePath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("移动副本不能覆盖源工程。");
        IsBusy = true;
        try { await DesktopMobileProjectConverter.SaveAsync(preview, path, cancellationToken); }
        finally
        {
            IsBusy = false;
            // The preview is closed whether the save succeeds, fails or is canceled, so every save
            // needs a new prepare and confirm.
            CloseMobileProjectPreview();
        }
    }

    /// <summary>
    /// Copies each feature's error onto its tree entries while the editor is open. Then, if the
    /// recorded build failure belongs to the current program, it marks the failing node, or every
    /// entry when the node id is null.
    /// </summary>
    private void ApplyFeatureBuildFailureState()
    {
        foreach (var entry in _featureTree.ByObject.Values.SelectMany(items => items)
            .Concat(_featureTree.Unbound))
        {
            var feature = Features.FirstOrDefault(item => item.Node.Id == entry.Id);
            if (feature is { HasError: true } && IsFeatureEditorOpen)
                entry.SetRuntimeError(feature.ErrorText);
        }
        // A recorded failure for a different program id is ignored, for example after the
        // procedural program has been replaced.
        if (_featureBuildFailure is not ({ } programId, var nodeId) ||
            _session.Document.Procedural?.Program.Id != programId) return;
        foreach (var entry in _featureTree.ByObject.Values.SelectMany(items => items)
            .Concat(_featureTree.Unbound).Where(entry => nodeId is null || entry.Id == nodeId))
            entry.SetRuntimeError(CadTexts.Format("Cad.Status.OperationFailed", CadTexts["Cad.Error.TryAgain"]));
    }

    /// <summary>
    /// A document without a procedural program, or with one that carries a read-only reason, cannot
    /// save a compatibility copy.
    /// </summary>
    public bool CanSaveCompatibilityCopy => !_session.IsReadOnly &&
        CanUseDocumentOutput && _session.Document.Procedural is { ReadOnlyReason: null };

    public async Task SaveCompatibilityCopyAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!CanSaveCompatibilityCopy) throw new InvalidOperationException("当前工程不能另存兼容副本。");
        IsBusy = true;
        // State is announced both on entering and on leaving busy mode so that busy-dependent
        // commands update each time.
        NotifyStateProperties();
        try
        {
            await _session.SaveCompatibilityCopyAsync(path, cancellationToken);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ProjectSaved",
                DesktopDisplayMessage.Raw(Path.GetFileName(path))), false);
        }
        finally { IsBusy = false; NotifyStateProperties(); }
    }

    public bool HasFeatureChangeSummary => !string.IsNullOrEmpty(FeatureChangeSummary);

    /// <summary>
    /// Lists the names of features affected by deleting the selected one; Single throws if an
    /// impacted id does not match exactly one feature.
    /// </summary>
    public string FeatureDeletionImpact => SelectedFeature is not { } selected || _featureProgram is null ? "" :
        string.Join("、", CadProceduralGraphEditor.DeletionImpact(_featureProgram, selected.Node.Id)
            .Select(id => Features.Single(item => item.Node.Id == id).Node.Name));

    public bool CanMoveFeatureUp => CanMoveFeature(true);

    public bool CanMoveFeatureDown => CanMoveFeature(false);

    public bool CanDeleteFeature => IsFeatureEditorOpen && CanPreviewManualCommand && SelectedFeature is not null;

    /// <summary>
    /// Baking a prefix uses the same preconditions as deleting.
    /// </summary>
    public bool CanBakeFeaturePrefix => CanDeleteFeature;
    public bool HasFeatureBakePreview => _featureBakeTarget is not null;

    public bool HasProceduralProgram => _session.Document.Procedural is not null;

    /// <summary>
    /// The null-forgiving access follows the HasProceduralProgram check, which short-circuits when
    /// there is no program.
    /// </summary>
    public bool CanOpenFeatureEditor => HasProceduralProgram && CanEditActiveDocument &&
        _session.Document.Procedural!.ReadOnlyReason is null;

    public bool HasFeatureInputs => SelectedFeatureInputs.Count != 0;

    /// <summary>
    /// Only inputs whose asset id is referenced by the selected node are shown.
    /// </summary>
    public IReadOnlyList<CadFeatureInputItem> SelectedFeatureInputs =>
        SelectedFeature is not { } selected ? [] :
        FeatureInputs.Where(item => CadProceduralInputs.ReferencedAssetIds(selected.Node).Contains(item.Asset.Id)).ToArray();

    [RelayCommand]
    private void OpenFeatureEditor()
    {
        if (!CanOpenFeatureEditor) return;
        try
        {
            // Opening resets every editor field to the committed program and the current revision,
            // so state left over from an earlier session does not carry over.
            _featureProgram = _session.Document.Procedural!.Program;
            _featureUsesManualPreview = false;
            _featureRebuildPending = false;
            _featureRebuildError = "";
            _featureHasUncommittedText = false;
            _featureBuildFailure = null;
            _featureBaselineRevision = _session.Document.Revision;
            _featureBakeTarget = null;
            ReplaceFeatureInputs(_featureProgram);
            FeatureChangeSummary = "";
            IsFeatureEditorOpen = true;
            _manualInputSignature = null;
            NotifyStateProperties();
            // The committed signature is taken after the inputs are rebuilt, so it describes the
            // unedited program; later signature comparisons reveal edits.
            _featureCommittedSignature = FeatureInputSignature(BuildFeatureInput());
            NotifyFeatureRebuildState();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(ex)), false);
        }
    }

    private CadProceduralProgram BuildFeatureInput()
    {
        // Starts from the baseline program and replaces parameter values and node enabled flags
        // with the editor's current values.
        var updated = (_featureProgram ?? throw new InvalidOperationException("没有生成编辑基线。")) with
        {
            Values = FeatureParameters.ToDictionary(item => item.Definition.Id, item => item.CoreValue),
            Nodes = Features.Select(item => item.Node with { Enabled = item.Enabled }).ToArray()
        };
        // Only inputs with changes are replaced, each checked against its asset revision.
        foreach (var input in FeatureInputs.Where(input => input.HasChanges))
            updated = CadProceduralInputEditor.Replace(updated, input.BuildReplacement(), input.Asset.Revision);
        // Advanced fields are applied before topology bindings.
        return ApplyFeatureTopologyBindings(ApplyAdvancedFeatureFields(updated));
    }

    /// <summary>
    /// Uses the first open context in this priority order, falling back to the array signature when
    /// none of the others applies.
    /// </summary>
    private string CurrentManualInputSignature() => IsAdvancedCommandOpen
        ? AdvancedInputSignature()
        : IsFeatureEditorOpen ? FeatureInputSignature(BuildFeatureInput())
        : IsInspectorCommand ? InspectorInputSignature()
        : IsManualRetainInputs ? "retain-inputs"
        : _manualImportBatchFragments is not null ? "import-batch"
        : _manualImportFragment is not null ? "import-inputs"
        : _manualOperation is not null ? OperationInputSignature()
        : ArrayInputSignature();

    /// <summary>
    /// The selected node id enters the signature only when the bake target is set and is not "*",
    /// so changing the selection alters the signature only for a single-feature bake.
    /// </summary>
    private string FeatureInputSignature(CadProceduralProgram program) =>
        JsonSerializer.Serialize(new { program, bake = _featureBakeTarget, re = _featureBakeTarget is null or "*" ? null : SelectedFeature?.Node.Id });

    private void ReplaceFeatureInputs(CadProceduralProgram program)
    {
        // The selection id is kept so the same feature can be reselected after the rebuild,
        // falling back to the first feature.
        var selectedId = SelectedFeature?.Node.Id;
        SelectedFeature = null;
        _featureProgram = program;
        FeatureParameters.Clear();
        Features.Clear();
        FeatureInputs.Clear();
        SelectedFeatureInput = null;
        InitializeFeatureAdvancedFields(program);
        var resolved = CadProceduralGraph.ResolveParameters(program);
        foreach (var parameter in program.Parameters)
            FeatureParameters.Add(new(parameter, resolved[parameter.Id], OnFeatureGeometryInputChanged, "Design.Feature.Parameter."));
        // Features are listed in graph order, not storage order.
        foreach (var node in CadProceduralGraph.Order(program))
            Features.Add(new(node, OnFeatureGeometryInputChanged));
        foreach (var input in program.Inputs)
            FeatureInputs.Add(new(input, CadTexts, OnFeatureGeometryInputChanged));
        SelectedFeatureInput = FeatureInputs.FirstOrDefault();
        OnPropertyChanged(nameof(HasFeatureInputs));
        SelectedFeature = Features.FirstOrDefault(item => item.Node.Id == selectedId) ?? Features.FirstOrDefault();
        InvalidateManualCommandInput();
    }

    private bool CanMoveFeature(bool earlier)
    {
        if (!IsFeatureEditorOpen || !CanPreviewManualCommand || SelectedFeature is not { } selected) return false;
        // Feasibility is tested by attempting the move on a freshly built program, where an
        // InvalidDataException means the move is not allowed; each query builds the whole program.
        try { CadProceduralGraphEditor.MoveModifier(BuildFeatureInput(), selected.Node.Id, earlier); return true; }
        catch (InvalidDataException) { return false; }
    }

    [RelayCommand]
    private void MoveFeatureUp() => MoveFeature(earlier: true);

    [RelayCommand]
    private void MoveFeatureDown() => MoveFeature(earlier: false);

    private void MoveFeature(bool earlier)
    {
        if (!CanMoveFeature(earlier)) return;
        // Any in-flight rebuild is canceled before the inputs are replaced, and
        // ScheduleFeatureRebuild then rebuilds the moved program.
        _featureRebuildCancellation?.Cancel();
        ReplaceFeatureInputs(CadProceduralGraphEditor.MoveModifier(BuildFeatureInput(), SelectedFeature!.Node.Id, earlier));
        FeatureChangeSummary = "";
        ScheduleFeatureRebuild();
    }

    [RelayCommand]
    private async Task PreviewFeatureDeletionAsync(CancellationToken cancellationToken)
    {
        // Rebuilding is paused before the availability check and before the draft changes.
        await PauseFeatureRebuildAsync(false);
        if (!CanDeleteFeature) return;
        try
        {
            // The impact is computed before removal because it reads the selected node from the
            // current program.
            FeatureChangeSummary = FeatureDeletionImpact;
            ReplaceFeatureInputs(CadProceduralGraphEditor.Remove(BuildFeatureInput(), SelectedFeature!.Node.Id, true));
            // Previewed as the editor's draft, so Apply keeps the deletion and Discard leaves the
            // design as it was.
            await PreviewFeaturesAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(ex)), false);
        }
    }

    /// <summary>
    /// Combines the parameters referenced by the selected node with its placement fields, which are
    /// empty unless the node qualifies.
    /// </summary>
    public IReadOnlyList<CadFeatureParameterItem> SelectedFeatureParameters =>
        SelectedFeature is not { } selected ? [] :
        [
            .. FeatureParameters.Where(item => CadProceduralGraph.ReferencedParameters(selected.Node).Contains(item.Definition.Id)),
            .. _featurePlacementParameters
        ];

    /// <summary>
    /// True only for a single code-operation block whose advanced geometry is an appearance mesh.
    /// </summary>
    public bool IsAppearanceMeshFeature => SelectedFeature?.Node.Blocks is
        [CadCodeOperationBlock { Template.AdvancedGeometry.Kind: CadAdvancedGeometryKind.AppearanceMesh }];
}
