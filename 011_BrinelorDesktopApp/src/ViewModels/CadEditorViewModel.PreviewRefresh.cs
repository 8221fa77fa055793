/*
 * Keeps the CAD editor's inspector fields and 3D preview in step with the editing session. Preview
 * refreshes go through a scheduler, run on the UI thread and are serialized by a gate. Each new
 * refresh cancels the one before it and reuses the cached source snapshot while its inputs are
 * unchanged. It then layers projection, isolation, visibility, observation and selection over that
 * snapshot before publishing PreviewSnapshot. During a gizmo drag, a transformed copy of the
 * drag's start snapshot is shown, and finishing the gesture clears all gesture state. The edit
 * helpers run an edit, rebuild the object tree, await a refresh and report a status message.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.HostContracts;
using TorviNia.Core.Models;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using System.Numerics;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Token source of the refresh that currently holds the gate; a newer refresh cancels it before
    /// waiting, and the finally block clears it only if it is still the same instance.
    /// </summary>
    private System.Threading.CancellationTokenSource? _previewCancellation;
    private TorviNia.Core.Models.CadVector3 _templateGestureScaleSize;
    /// <summary>
    /// Id of the object whose primitive parameter rows are shown; SyncInspector compares it to
    /// decide between updating rows in place and rebuilding them.
    /// </summary>
    private System.Guid? _primitiveInspectorObjectId;

    /// <summary>
    /// Copies the object's name, transform, role, appearance and text into the bound inspector
    /// properties; a null item only clears the parameter rows and forgets the inspected id.
    /// </summary>
    private void SyncInspector(TorviNia.Core.Models.CadObject? item)
    {
        RefreshActualDimensions();
        if (item is null)
        {
            PrimitiveParameterItems.Clear();
            _primitiveInspectorObjectId = null;
            OnPropertyChanged(nameof(HasPrimitiveParameters));
            return;
        }
        ObjectName = item.Name;
        PositionX = item.Transform.Position.X;
        PositionY = item.Transform.Position.Y;
        PositionZ = item.Transform.Position.Z;
        RotationX = item.Transform.RotationDegrees.X;
        RotationY = item.Transform.RotationDegrees.Y;
        RotationZ = item.Transform.RotationDegrees.Z;
        // A measured object (Wedge, the kind IsActualSizeReady measures) shows sizes only when current
        // dimensions exist, and then uses their local size instead of the transform size. If none
        // exist, the previous size values are left untouched.
        if (item.ShapeKind != CadShapeKind.Wedge || CurrentDimensions(item) is not null)
        {
            var size = item.ShapeKind == CadShapeKind.Wedge
                ? CurrentDimensions(item)!.LocalSize
                : item.Transform.Size;
            SizeX = size.X;
            SizeY = size.Y;
            SizeZ = size.Z;
        }
        IsHoleRole = item.Role == CadObjectRole.Hole;
        ColorHex = item.Appearance.BaseColorHex;
        OpacityPercent = Brinelor.Desktop.App.Services.NumericParameterPresentation.ToPercent(
            item.Appearance.Opacity);
        TextContent = item.Text;
        SelectedFont = item.TextFontFamily;
        var nextParameters = CreatePrimitiveParameterItems(item).ToArray();
        // Rows are reused only for the same object with the same keys, minimums and maximums in
        // the same order. Resizing the same cube updates values in place and keeps the existing
        // row instances, while selecting a different object rebuilds the list.
        if (_primitiveInspectorObjectId == item.Id
            && nextParameters.Length == PrimitiveParameterItems.Count
            && nextParameters.Zip(PrimitiveParameterItems)
                .All(pair =>
                    pair.First.Key == pair.Second.Key
                    && pair.First.Minimum == pair.Second.Minimum
                    && pair.First.Maximum == pair.Second.Maximum))
        {
            for (var i = 0; i < nextParameters.Length; i++)
            {
                PrimitiveParameterItems[i].Value = nextParameters[i].Value;
            }
        }
        else
        {
            // A rebuild subscribes each new row to OnPrimitiveParameterItemPropertyChanged before
            // adding it to the bound collection.
            PrimitiveParameterItems.Clear();
            foreach (var parameter in nextParameters)
            {
                parameter.PropertyChanged += OnPrimitiveParameterItemPropertyChanged;
                PrimitiveParameterItems.Add(parameter);
            }
        }
        // Recorded after both paths so the next call can tell whether the rows belong to this
        // object.
        _primitiveInspectorObjectId = item.Id;
        OnPropertyChanged(nameof(HasPrimitiveParameters));
    }

    /// <summary>
    /// Requests made before initialization are dropped rather than queued; forceImmediate is passed
    /// through to the scheduler.
    /// </summary>
    private void SchedulePreviewRefresh(bool forceImmediate = false)
    {
        if (!_initialized)
        {
            return;
        }

        _previewRefreshScheduler.ScheduleAsync(
            RefreshPreviewOnUiThreadAsync,
            forceImmediate);
    }

    /// <summary>
    /// The scheduler may call back off the UI thread. GetTask().Unwrap() turns the dispatched
    /// Task&lt;Task&gt; into the refresh's own task, so the scheduler awaits the whole refresh and
    /// not just its dispatch.
    /// </summary>
    private Task RefreshPreviewOnUiThreadAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            return RefreshPreviewSafelyAsync(cancellationToken);
        }

        return Dispatcher.UIThread
            .InvokeAsync(
                () => RefreshPreviewSafelyAsync(cancellationToken),
                DispatcherPriority.Normal,
                cancellationToken)
            .GetTask()
            .Unwrap();
    }

    /// <summary>
    /// Passes cancelScheduledRefresh false because the scheduler itself is the caller. Cancellation
    /// ends quietly, and any other failure becomes a PreviewFailed status instead of propagating.
    /// </summary>
    private async Task RefreshPreviewSafelyAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            await RefreshPreviewAsync(cancellationToken, cancelScheduledRefresh: false);
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception exception)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.PreviewFailed",
                    GetCadFailureDetail(exception)));
        }
    }

    /// <summary>
    /// Returns the published snapshot, or null when a newer refresh superseded this one or the
    /// assembly view's document moved on. With requiredStageDocument, that document is rendered
    /// instead of PreviewDocument, and staleness or supersession throws instead.
    /// </summary>
    private async Task<ModelWorkspaceSnapshot?> RefreshPreviewAsync(
        System.Threading.CancellationToken cancellationToken = default,
        bool requestCameraFit = false,
        bool cancelScheduledRefresh = true,
        CadDocument? requiredStageDocument = null)
    {
        if (cancelScheduledRefresh)
        {
            _previewRefreshScheduler.CancelPending();
        }

        // Combined with OR so a fit request survives a cancelled refresh and is honoured by the
        // next one that reaches publication.
        _fitCameraAfterPreviewRefresh |= requestCameraFit;
        // Cancelling before waiting on the gate lets the running refresh stop early and release
        // the gate sooner.
        _previewCancellation?.Cancel();
        await _previewRefreshGate.WaitAsync(cancellationToken);
        // Linked so that either the caller's token or a later refresh can cancel this run.
        var previewCancellation = System.Threading.CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        _previewCancellation = previewCancellation;
        var token = previewCancellation.Token;
        try
        {
            var sourceDocument = requiredStageDocument ?? _session.PreviewDocument;
            var accentColor = PreviewAccentColor;
            // Reuse requires the same project, the same Objects and Groups collection instances
            // (compared by reference), equal selection, build volume and origin mode, and a
            // case-insensitive accent match; anything else recompiles the mesh snapshot.
            var sourceSnapshot = _assemblySourcePreview is not null
                && _assemblySourcePreviewDocument?.ProjectId == sourceDocument.ProjectId
                && ReferenceEquals(_assemblySourcePreviewDocument.Objects, sourceDocument.Objects)
                && ReferenceEquals(_assemblySourcePreviewDocument.Groups, sourceDocument.Groups)
                && _assemblySourcePreviewDocument.SelectedObjectIds.SetEquals(
                    sourceDocument.SelectedObjectIds)
                && _assemblySourcePreview.BuildVolume == _previewBuildVolume
                && _assemblySourcePreview.CoordinateOriginMode == GetPreviewCoordinateOriginMode()
                && string.Equals(
                    _assemblySourcePreviewAccent,
                    accentColor,
                    System.StringComparison.OrdinalIgnoreCase)
                    ? _assemblySourcePreview
                    : await _meshCompiler.CreatePreviewSnapshotAsync(
                        sourceDocument,
                        _previewBuildVolume,
                        token,
                        GetPreviewCoordinateOriginMode(),
                        ShowHoleGuides,
                        true,
                        accentColor);
            // Checked after the await so a superseded run does not overwrite the cache with its
            // result.
            token.ThrowIfCancellationRequested();
            _assemblySourcePreviewDocument = sourceDocument;
            _assemblySourcePreview = sourceSnapshot;
            _assemblySourcePreviewAccent = accentColor;
            HasTemplateAccents = DocumentHasTemplateAccents(sourceDocument);
            cancellationToken.ThrowIfCancellationRequested();
            // In assembly view, a source document whose project or revision differs from the
            // session's document is stale. A staged request throws; a normal refresh returns null
            // without publishing.
            if (AssemblyViewActive
                && (_session.Document.ProjectId != sourceDocument.ProjectId
                    || _session.Document.Revision != sourceDocument.Revision))
            {
                if (requiredStageDocument is not null)
                {
                    throw new InvalidOperationException("LOCAL_NATIVE_STAGE_STALE");
                }

                return null;
            }

            var renderDocument = AssemblyDraftDisplayDocument(sourceDocument);
            // The mate result replaces the render document only when it was computed for this
            // project and revision and under the current mate signature.
            if (HasAssemblyMatePreview
                && _assemblyMateSource?.ProjectId == sourceDocument.ProjectId
                && _assemblyMateSource.Revision == sourceDocument.Revision
                && _assemblyMateSignature == MateSignature())
            {
                renderDocument = _assemblyMateResult!;
            }

            // With a step draft, the time is the sum of all step durations, so steps of 1.5 s and
            // 2 s give 3.5 s, the end of the sequence; otherwise the user's explosion time is
            // used.
            var appliedExplosionTime =
                HasAssemblyStepDraft
                    ? renderDocument.Assembly.ExplosionSteps.Sum(x =>
                        (double)x.DurationSeconds)
                    : AssemblyExplosionTime;
            var projectedSnapshot = AssemblyViewActive
                ? DesktopAssemblyProjection.Apply(
                    renderDocument,
                    sourceSnapshot,
                    appliedExplosionTime)
                : DesktopItemProjection.Apply(renderDocument, sourceSnapshot);
            var structuredDocument = renderDocument;
            var structuredSourceDocument = renderDocument;
            var designDocument = renderDocument;
            // Innermost runs first: sectioning in assembly view or source isolation otherwise,
            // then template viewport isolation, item visibility, desk plate observation and
            // finally selection. All three document arguments are the same render document.
            var displayed = ApplyDesignItemSelection(
                structuredSourceDocument,
                ApplyDeskPlateObservation(
                    designDocument,
                    ApplyDesignItemVisibility(
                        structuredDocument,
                        IsolateTemplateViewport(
                            AssemblyViewActive
                                ? await ApplyAssemblySectionAsync(projectedSnapshot, token)
                                : ApplyAssemblySourceIsolation(projectedSnapshot)))));
            // A staged render gets a fresh PresentationId, so its snapshot differs from any
            // earlier one even when the content is equal.
            if (requiredStageDocument is not null)
            {
                displayed = displayed with
                {
                    PresentationId = System.Guid.NewGuid()
                };
            }
            PreviewSnapshot = displayed;
            // The flag is cleared only once a snapshot is published, so the fit event fires once
            // per honoured request.
            if (_fitCameraAfterPreviewRefresh)
            {
                _fitCameraAfterPreviewRefresh = false;
                PreviewCameraFitRequested?.Invoke(this, System.EventArgs.Empty);
            }
            FocusPendingPreviewInstance();
            // The result is returned only after the pending actual-dimension work finishes, or
            // once this run is cancelled.
            await _actualDimensionTask.WaitAsync(token);
            return displayed;
        }
        catch (System.OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested && requiredStageDocument is null)
        {
            // Swallowed only when cancellation came from a newer refresh and not from the caller,
            // and only for non-staged runs; every other cancellation propagates.
            return null;
        }
        finally
        {
            // A newer refresh may already have stored its own source here, so only this run's
            // source is cleared. Disposal and gate release happen on every path.
            if (ReferenceEquals(_previewCancellation, previewCancellation))
            {
                _previewCancellation = null;
            }

            previewCancellation.Dispose();
            _previewRefreshGate.Release();
        }
    }

    /// <summary>
    /// Ends the active gizmo gesture. A command gesture returns the finished operation and its
    /// object ids; a plain gesture is ended in the session, and null is returned.
    /// </summary>
    private (TorviNia.Core.Operations.CadOperation Operation, System.Collections.Generic.IReadOnlyList<System.Guid> ObjectIds)? CompleteGizmoTransform(bool cancel)
    {
        (TorviNia.Core.Operations.CadOperation Operation, System.Collections.Generic.IReadOnlyList<System.Guid> ObjectIds)? transform = null;
        var snapshot = _gizmoStartSnapshot;
        // Set while the session finishes the gesture so those changes do not trigger their own
        // preview refresh; reset in finally.
        _suppressSessionPreviewRefresh = true;
        try
        {
            if (_session.IsCommandTransformGesture)
            {
                transform = _session.FinishCommandTransformGesture(cancel);
            }
            else
            {
                _session.EndTransformGesture(cancel);
            }
        }
        catch (System.InvalidOperationException exception)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(exception)));
        }
        finally
        {
            // All gesture state is cleared even when finishing throws, so a failed gesture cannot
            // leave the gizmo marked active.
            _suppressSessionPreviewRefresh = false;
            _isGizmoTransformActive = false;
            _gizmoStartSnapshot = null;
            _gizmoStartDocument = null;
            _gizmoObjectIds = [];
            _isTemplateSelectionGesture = false;
            _templateGestureScaleSize = TorviNia.Core.Models.CadVector3.Zero;
        }

        // On cancel, the start snapshot is shown again immediately, with its interaction flag
        // cleared, before any refresh.
        if (cancel && snapshot is not null)
        {
            PreviewSnapshot = snapshot with { IsInteractionPreview = false };
        }

        RefreshObjectTree();
        // An immediate refresh is scheduled only when no command transform was produced; otherwise
        // the result is returned to the caller without one.
        if (transform is null)
        {
            SchedulePreviewRefresh(forceImmediate: true);
        }

        return transform;
    }

    /// <summary>
    /// Builds one matrix per dragged object as inverse(start) times current, which maps start-world
    /// placement onto current placement. The matrices are applied to the start snapshot so the drag
    /// needs no mesh recompile. Objects missing from either document, or with a start matrix that
    /// cannot be inverted, are left untransformed.
    /// </summary>
    private void UpdateGizmoPreviewSnapshot()
    {
        if (!_isGizmoTransformActive || _gizmoStartSnapshot is null || _gizmoStartDocument is null)
        {
            return;
        }

        var currentDocument = _session.PreviewDocument;
        var transforms = new System.Collections.Generic.Dictionary<System.Guid, System.Numerics.Matrix4x4>(_gizmoObjectIds.Length);
        foreach (var objectId in _gizmoObjectIds)
        {
            var start = _gizmoStartDocument.Objects
                .FirstOrDefault(item => item.Id == objectId);
            var current = currentDocument.Objects
                .FirstOrDefault(item => item.Id == objectId);
            if (start is not null
                && current is not null
                && System.Numerics.Matrix4x4.Invert(
                    start.Transform.CreateMatrix(),
                    out var inverseStart))
            {
                transforms[objectId] = inverseStart * current.Transform.CreateMatrix();
            }
        }

        PreviewSnapshot = WorkspaceInteractionSnapshotTransformer.Apply(
            _gizmoStartSnapshot,
            transforms);
    }

    /// <summary>
    /// Arrangement works from the editable document's selection, while SelectedObjects reads the
    /// preview document.
    /// </summary>
    private System.Collections.Generic.IReadOnlyCollection<System.Guid> GetArrangementObjectIds()
    {
        return _session.EditableDocument.SelectedObjectIds;
    }
    private System.Collections.Generic.IEnumerable<TorviNia.Core.Models.CadObject> SelectedObjects
    {
        get
        {
            return _session.PreviewDocument.Objects.Where(item => _session.PreviewDocument.SelectedObjectIds.Contains(item.Id));
        }
    }

    /// <summary>
    /// Follows document object order, moving the primary selection to the front when it is
    /// selected; with A, B and C selected and C primary, the result is C, A, B.
    /// </summary>
    private System.Guid[] GetOrderedSelectedObjectIds()
    {
        var selectedIds = _session.EditableDocument.Objects
            .Where(item => _session.EditableDocument.SelectedObjectIds.Contains(item.Id))
            .Select(item => item.Id)
            .ToArray();
        if (_primarySelectedObjectId is not { } primaryId
            || !selectedIds.Contains(primaryId))
        {
            return selectedIds;
        }

        var ordered = new System.Collections.Generic.List<System.Guid> { primaryId };
        ordered.AddRange(selectedIds.Where(id => id != primaryId));
        return ordered.ToArray();
    }
    /// <summary>
    /// Refuses with EditBusy when the active document cannot be edited. Otherwise it runs the edit,
    /// rebuilds the tree, awaits a refresh and reports success. Cancellation propagates to the
    /// caller, and any other exception becomes an OperationFailed status.
    /// </summary>
    private async Task RunCadEditAsync(System.Action edit, Brinelor.Desktop.App.Services.DesktopDisplayMessage successMessage, System.Threading.CancellationToken cancellationToken, bool requestCameraFit = false)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (!CanEditActiveDocument)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.EditBusy"));
            return;
        }

        try
        {
            edit();
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit);
            SetCadDisplayStatus(successMessage);
        }
        catch (System.Exception exception) when (exception is not System.OperationCanceledException)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(exception)));
        }
    }

    /// <summary>
    /// Same flow as RunCadEditAsync, but an edit that returns false reports the no-change message
    /// and skips the tree rebuild and refresh.
    /// </summary>
    private async Task RunCadConditionalEditAsync(System.Func<bool> edit, Brinelor.Desktop.App.Services.DesktopDisplayMessage successMessage, Brinelor.Desktop.App.Services.DesktopDisplayMessage noChangeMessage, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (!CanEditActiveDocument)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.EditBusy"));
            return;
        }

        try
        {
            if (!edit())
            {
                SetCadDisplayStatus(noChangeMessage);
                return;
            }

            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken);
            SetCadDisplayStatus(successMessage);
        }
        catch (System.Exception exception) when (exception is not System.OperationCanceledException)
        {
            SetCadDisplayStatus(
                Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(exception)));
        }
    }

    /// <summary>
    /// Finds the nameplate template node whose derived object id equals the item's id. The title is
    /// the localized name, followed by " · text" when the outline text is not empty; it returns
    /// null when there is no procedural program or no node matches.
    /// </summary>
    private string? NameplateObjectTitle(CadDocument document, CadObject item)
    {
        var procedural = document.Procedural;
        if (procedural is null)
        {
            return null;
        }

        foreach (var node in procedural.Program.Nodes)
        {
            var template = node.Template;
            if (template is null
                || template.TemplateId != NameplateTemplateDefinition.Definition.Id)
            {
                continue;
            }

            // The id is derived from the program id, the node id and the key "template_{node.Id}",
            // so it matches only when those inputs match the ones the procedural graph used for
            // the object.
            var objectId = CadProceduralGraph.ObjectId(
                procedural.Program.Id,
                node.Id,
                $"template_{node.Id}");
            if (item.Id != objectId)
            {
                continue;
            }

            return template.TextOutline.Text.Length == 0
                ? CadTexts["Design.Item.NameplateName"]
                : $"{CadTexts["Design.Item.NameplateName"]} · {template.TextOutline.Text}";
        }

        return null;
    }

    /// <summary>
    /// Builds the tree row for an object. The hidden flag is the inverse of IsVisible, and the
    /// automation id is "CadObject_" plus the id as 32 hex digits without hyphens. Features default
    /// to an empty list, and both sub-trees are expanded unless their id appears in a collapsed
    /// set.
    /// </summary>
    private CadObjectTreeItem CreateObjectTreeItem(TorviNia.Core.Models.CadObject item, System.Guid? groupId, string titlePrefix)
    {
        return new CadObjectTreeItem(
            item.Id,
            groupId,
            titlePrefix + item.Name,
            item.ShapeDefinitionId,
            item.Role.ToString(),
            item.IsLocked,
            !item.IsVisible,
            $"CadObject_{item.Id:N}",
            true,
            "",
            "",
            _primarySelectedObjectId == item.Id)
        {
            Features = _featureTree.ByObject.GetValueOrDefault(
                item.Id,
                Array.Empty<CadFeatureTreeEntry>()),
            AreFeaturesExpanded = !_collapsedFeatureObjects.Contains(item.Id),
            BrepNodes = BuildBrepTreeNodes(item.Id),
            AreBrepNodesExpanded = !_collapsedBrepObjects.Contains(item.Id),
            HasBrepWarning = HasBrepTreeWarning(item.Id),
            ItemId = item.ItemId
        };
    }
    /// <summary>
    /// Expects exactly one colon, as in "Axis:Position", with whitespace around each part trimmed;
    /// "a:b:c" fails. Both parts are parsed case-insensitively, and Enum.TryParse also accepts
    /// numeric strings.
    /// </summary>
    private static bool TryParseAlignment(string specification, out TorviNia.Core.Models.TransformAxis axis, out TorviNia.Core.Editing.AlignmentPosition position)
    {
        axis = default;
        position = default;
        var parts = specification.Split(':', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && Enum.TryParse(parts[0], true, out axis)
            && Enum.TryParse(parts[1], true, out position);
    }

    /// <summary>
    /// Yields nothing for shapes without descriptors, and uses the object's stored parameters or
    /// the shape's defaults. It is evaluated lazily; SyncInspector materializes it with ToArray
    /// before comparing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CadPrimitiveParameterItem> CreatePrimitiveParameterItems(TorviNia.Core.Models.CadObject item)
    {
        var descriptors = GetPrimitiveDescriptors(item);
        if (descriptors.Count == 0)
        {
            yield break;
        }

        var parameters = item.PrimitiveParameters
            ?? TorviNia.Core.Models.CadPrimitiveParameters.ForShape(item.ShapeKind);
        foreach (var (key, label, minimum, maximum, decimals, unit) in descriptors)
        {
            yield return new CadPrimitiveParameterItem(
                key,
                label,
                GetPrimitiveParameterValue(parameters, key),
                minimum,
                maximum,
                decimals,
                unit);
        }
    }
}
