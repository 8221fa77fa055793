/*
 * Adjusts the workspace snapshot for display while a holiday pendant template instance is being
 * edited, and drives the editor's viewport interaction modes. For the pendant,
 * ApplyHolidayPendantObservation swaps in a draft or section mesh, asks
 * HolidayPendantObservationTransforms for hang or print poses, and can make the affected meshes
 * translucent, all without touching the document. HolidayPendantSectionMesh builds section meshes
 * through a small cache keyed by mesh fingerprint and plane. The rest keeps per-project scribble
 * drafts and their states, starts array commands, handles inspector discard prompts, and routes
 * Escape through a fixed priority order, with SetInteractionMode updating the gizmo and the status
 * text.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.AiCad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
#pragma warning disable CA5350
    /// <summary>
    /// Display transforms for the objects of the observed holiday pendant
    /// instance while the hung or printed view is shown.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> HolidayPendantObservationTransforms(CadDocument document)
    {
        // Every early exit returns this empty dictionary, which means no display transform is
        // applied.
        var result = new Dictionary<Guid, Matrix4x4>();
        // Transforms exist only while an edit is active and the view mode is "hang" or "print";
        // any other mode, such as "section", gets none.
        if (_hpdEdit is null ||
            _hpdViewMode is not ("hang" or "print") ||
            document.Items is null)
        {
            return result;
        }

        var instance = HolidayPendantObservedInstance(document);
        // A null instance also fails this test, because null?.TemplateId is null and so differs
        // from the id.
        if (instance?.TemplateId != "decor.holiday-pendant")
        {
            return result;
        }

        var model = HolidayPendantDisplayedModel(instance);
        // With no displayed model yet, WarmHolidayPendant is called and this pass returns no
        // transforms.
        if (model is null)
        {
            WarmHolidayPendant(instance);
            return result;
        }

        if (!model.Drawable)
        {
            return result;
        }

        var centre = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            var diagnostic = _hpdDiagnostic;
            // When the draft diagnostic holds a mesh for this output's role, a copy of the output
            // carries that mesh and its placement as PrintFrame, so the matrix follows the draft
            // geometry. The Placements indexer expects every role found in Meshes to be present
            // there too.
            var displayed = diagnostic is { } current &&
                            current.Meshes.TryGetValue(output.Role, out var mesh)
                ? output with
                {
                    Mesh = mesh,
                    PrintFrame = current.Placements[output.Role]
                }
                : output;
            var matrix = HolidayPendantMemberMatrix(
                displayed, model, _hpdViewMode, _hpdProgress);
            // An output with no member matrix for the current mode and progress is left
            // untransformed.
            if (matrix is not { } member)
            {
                continue;
            }
            var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            // Outputs whose item is no longer in the document are skipped.
            if (item is null)
            {
                continue;
            }
            // Pose of the rendered mesh, which the member matrix is expressed in.
            var pose = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A singular pose cannot be mapped back to mesh-local space, so that output is
            // skipped.
            if (!Matrix4x4.Invert(pose, out var invertedPose))
            {
                continue;
            }
            // Design → mesh-local, move the centred model about the HP
            // origin, and back: a display translation relative to the
            // document object's own observed preview matrix.
            var complete = invertedPose *
                           Matrix4x4.CreateTranslation(
                               (float)-centre.X, (float)-centre.Y, (float)-centre.Z) *
                           member *
                           Matrix4x4.CreateTranslation(
                               (float)centre.X, (float)centre.Y, (float)centre.Z) *
                           pose;
            // System.Numerics uses row vectors, so the product above applies left to right. For
            // example, with an identity pose and centre (10,0,0), a point at (12,0,0) becomes
            // (2,0,0), then takes the member matrix, then is moved back by 10. Every object of the
            // item gets the same matrix.
            foreach (var cadObject in document.Objects.Where(
                         x => x.ItemId == output.ItemId))
            {
                // The indexer overwrites, so if two outputs share an ItemId, the later output's
                // matrix wins.
                result[cadObject.Id] = complete;
            }
        }

        return result;
    }

    /// <summary>
    /// Applies, in order, mesh replacement, hang or print transforms and translucency, and returns
    /// the snapshot unchanged when no edit is active or the observed instance is not a holiday
    /// pendant.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyHolidayPendantObservation(
        CadDocument document,
        ModelWorkspaceSnapshot snapshot)
    {
        var edit = _hpdEdit;
        if (edit is null)
        {
            return snapshot;
        }
        var instance = HolidayPendantObservedInstance(document);
        if (instance?.TemplateId != "decor.holiday-pendant")
        {
            return snapshot;
        }
        var diagnostic = _hpdDiagnostic;

        // Collects the ids of every document object that backs any output, for the transform and
        // translucency steps below.
        var observed = new HashSet<Guid>();
        // Each output's rendered mesh is replaced for display only: by its
        // section in section view, otherwise by the live draft mesh when the
        // diagnostic holds one for its role. The document is untouched.
        foreach (var output in instance.Outputs)
        {
            var objects = document.Objects
                .Where(x => x.ItemId == output.ItemId)
                .Select(x => x.Id).ToHashSet();
            if (objects.Count == 0)
            {
                continue;
            }
            observed.UnionWith(objects);
            // In section view the section mesh is used, and a null result keeps the full mesh. In
            // other views the draft mesh for the role is used when the diagnostic has one.
            var probe = _hpdViewMode == "section"
                ? HolidayPendantSectionMesh(instance, output, diagnostic)
                : diagnostic is { } current &&
                  current.Meshes.TryGetValue(output.Role, out var mesh)
                    ? mesh
                    : null;
            if (probe is { } full)
            {
                // The recorded output mesh and the instance origin are passed along so the
                // replacement can be related to the mesh currently rendered for those objects.
                snapshot = ReplaceCableOrganizerMesh(
                    snapshot, objects, output.Mesh, full, instance.Origin);
            }
        }
        // Without any observed objects there is nothing to reposition or tint.
        if (observed.Count == 0)
        {
            return snapshot;
        }

        // Hung/printed observation: only the workspace snapshot is
        // repositioned; the document is unchanged.
        var transforms = HolidayPendantObservationTransforms(document);
        // The dictionary is empty outside hang and print views, so the snapshot is only
        // transformed there, with IsInteractionPreview cleared on the result.
        if (transforms.Count > 0)
        {
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(
                    snapshot, transforms) with
            { IsInteractionPreview = false };
        }

        // Invalid holds only when there is no draft diagnostic, the current result cannot be used,
        // and the draft has errors or the edit state is Invalid. Whenever a diagnostic exists,
        // this is false.
        var invalid = !diagnostic.HasValue &&
                      !edit.CanUseCurrentResult &&
                      (edit.DraftErrors.Count > 0 ||
                       edit.State == TemplateEditState.Invalid);
        // Without the translucent toggle and without an invalid draft, the snapshot is returned as
        // it is.
        if (!_hpdTranslucent && !invalid)
        {
            return snapshot;
        }

        // Preview triangles name their object by position in snapshot.Objects rather than by id,
        // so the observed ids are turned into those indices first.
        var indices = snapshot.Objects
            .Select((x, i) => (x.Id, i))
            .Where(p => observed.Contains(p.Id))
            .Select(p => p.i)
            .ToHashSet();
        // Observed meshes and triangles get opacity 0.4. An existing base colour is kept, and the
        // fallback colour applies only where none is set.
        snapshot = snapshot with
        {
            RenderMeshes =
            [
                .. snapshot.RenderMeshes.Select(m =>
                    !observed.Contains(m.ObjectId)
                        ? m
                        : m with
                        {
                            Opacity = 0.4,
                            BaseColorHex = m.BaseColorHex ?? "#9AA6B4"
                        })
            ],
            PreviewTriangles =
            [
                .. snapshot.PreviewTriangles.Select(t =>
                    !indices.Contains(t.ObjectIndex)
                        ? t
                        : t with
                        {
                            Opacity = 0.4,
                            BaseColorHex = t.BaseColorHex ?? "#9AA6B4"
                        })
            ]
        };
        return snapshot;
    }

    /// <summary>
    /// The rendered section for one HP member, built from the draft
    /// diagnostic when it holds a mesh for this role, otherwise from the
    /// saved model and the recorded output mesh. Results are cached by mesh
    /// fingerprint and section plane. Null shows the full mesh.
    /// </summary>
    private CadMeshData? HolidayPendantSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (
            HolidayPendantModel Model,
            IReadOnlyDictionary<string, CadMeshData> Meshes,
            IReadOnlyDictionary<string, CadRigidPose> Frames)? diagnostic)
    {
        HolidayPendantModel? model;
        CadMeshData? mesh;
        string fingerprint;
        // The draft mesh is preferred. Its fingerprint is hashed from the mesh and prefixed with
        // "draft:", keeping draft keys apart from recorded fingerprints in the cache.
        if (diagnostic is { } current &&
            current.Meshes.TryGetValue(output.Role, out var draft))
        {
            model = current.Model;
            mesh = draft;
            fingerprint = "draft:" + CadTemplateInstance.Hash(draft);
        }
        else if (HolidayPendantSavedModel(instance) is { } recorded)
        {
            model = recorded;
            mesh = output.Mesh;
            fingerprint = output.MeshFingerprint;
        }
        else
        {
            // With neither a draft nor a saved model, warming is started and null is returned, so
            // the full mesh stays visible.
            WarmHolidayPendant(instance);
            return null;
        }
        // A model that is not drawable produces no section.
        if (!model.Drawable)
        {
            return null;
        }
        var plane = HolidayPendantCurrentPlane(model, _hpdSection);
        // The key joins the fingerprint, plane id, normal and offset. Each value is written with
        // the round-trip "R" format in the invariant culture, so keys do not change with locale
        // and distinct floats stay distinct, e.g. "draft:<hash>|<id>|0,0,1|-2.5".
        var cacheKey = fingerprint + "|" + plane.Id +
            "|" + plane.Normal.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
            plane.Normal.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
            plane.Normal.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
            plane.D.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Hits skip the rebuild entirely, so a moved plane or a changed mesh is the only thing
        // that triggers new work.
        if (_hpdSectionCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        try
        {
            // The generator field is dereferenced with the null-forgiving operator, so it must be
            // set before section view is used.
            var built = _hpdGenerator!.BuildSection(
                model, plane, mesh, CancellationToken.None);
            // The cache is bounded by clearing it completely, not by eviction. It is cleared when
            // it already holds nine entries, so it never exceeds nine after the insert.
            if (_hpdSectionCache.Count > 8)
            {
                _hpdSectionCache.Clear();
            }
            _hpdSectionCache[cacheKey] = built;
            // Failed builds below are not cached, so a failing plane is attempted again on each
            // call.
            return built;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException)
        {
            // The committed render simply shows its full mesh.
            return null;
        }
    }

#pragma warning restore CA5350
    public IReadOnlyList<PpTabItem> LeftTabOptions => _leftTabOptions;

    public IReadOnlyList<PpTabItem> InspectorTabOptions => _inspectorTabOptions;

    public IReadOnlyList<PpTabItem> ArrayModeOptions => _arrayModeOptions;

    /// <summary>
    /// These selection flags are recomputed from the resolved tab or mode on every read rather than
    /// stored.
    /// </summary>
    public bool IsShapesTabSelected => ResolveLeftTab() == CadEditorLeftTab.Shapes;

    public bool IsQuickTabSelected => ResolveLeftTab() == CadEditorLeftTab.Quick;

    public bool IsScribbleTabSelected => ResolveLeftTab() == CadEditorLeftTab.Scribble;

    public bool IsResourcesTabSelected => ResolveLeftTab() == CadEditorLeftTab.Resources;

    public bool IsEditInspectorTabSelected => ResolveInspectorTab() == CadInspectorTab.Edit;

    public bool IsPropertiesInspectorTabSelected => ResolveInspectorTab() == CadInspectorTab.Properties;

    public bool IsDefaultInteractionMode => InteractionMode == CadViewportInteractionMode.Default;

    public bool IsAlignInteractionMode => InteractionMode == CadViewportInteractionMode.Align;

    public bool IsMirrorInteractionMode => InteractionMode == CadViewportInteractionMode.Mirror;

    public bool IsArrayInteractionMode => InteractionMode == CadViewportInteractionMode.Array;

    public bool IsScribbleInteractionMode => InteractionMode == CadViewportInteractionMode.Scribble;

    /// <summary>
    /// Scribble drafts and their states are kept per project id, and a project without an entry
    /// reads as Inactive.
    /// </summary>
    public ScribbleDraftState CurrentScribbleDraftState =>
        _scribbleDraftStates.GetValueOrDefault(_session.Document.ProjectId, ScribbleDraftState.Inactive);

    public CadScribbleDocument? CurrentScribbleDocument =>
        _scribbleDrafts.GetValueOrDefault(_session.Document.ProjectId);

    /// <summary>
    /// A missing document makes the lifted comparison false, so null and empty drafts both count as
    /// no draft.
    /// </summary>
    public bool HasScribbleDraft =>
        CurrentScribbleDocument?.Elements.Length > 0;

    public bool HasScribbleError => !string.IsNullOrWhiteSpace(ScribbleErrorText);

    public bool IsArrayModeX => ResolveArrayMode() == CadArrayMode.X;

    public bool IsArrayModeY => ResolveArrayMode() == CadArrayMode.Y;

    public bool IsArrayModeZ => ResolveArrayMode() == CadArrayMode.Z;

    public bool IsArrayModeGrid => ResolveArrayMode() == CadArrayMode.Grid;

    public bool IsArrayModeCircular => ResolveArrayMode() == CadArrayMode.Circular;

    /// <summary>
    /// Grid needs both X and Y spacing non-zero, circular needs no spacing, and the linear modes
    /// need ArraySpacing non-zero. Negative spacing is accepted.
    /// </summary>
    public bool CanCreateCurrentArray =>
        (CanEditSelection || CanPreviewManualCommand) &&
        ResolveArrayMode() switch
        {
            CadArrayMode.Grid => ArraySpacingX != 0 && ArraySpacingY != 0,
            CadArrayMode.Circular => true,
            _ => ArraySpacing != 0
        };

    [RelayCommand]
    private void ToggleAlignInteraction() =>
        SetInteractionMode(IsAlignInteractionMode ? CadViewportInteractionMode.Default : CadViewportInteractionMode.Align);

    [RelayCommand]
    private void ToggleMirrorInteraction() =>
        SetInteractionMode(IsMirrorInteractionMode ? CadViewportInteractionMode.Default : CadViewportInteractionMode.Mirror);

    [RelayCommand]
    private void OpenArrayInteraction()
    {
        // Without an editable selection the command is ignored without a status message.
        if (!CanEditSelection)
        {
            return;
        }

        try
        {
            var commandName = ResolveArrayMode() switch
            {
                CadArrayMode.Grid => "CreateGridArray",
                CadArrayMode.Circular => "CreateCircularArray",
                _ => "CreateLinearArray"
            };
            // The session command is started before the mode changes, so a failure here leaves the
            // interaction mode as it was and reports the failure in the status bar.
            _session.BeginCommand(commandName);
            SetInteractionMode(CadViewportInteractionMode.Array);
            NotifyManualCommandState();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception)),
                false);
        }
    }

    [RelayCommand]
    private async Task CreateCurrentArrayAsync(CancellationToken cancellationToken)
    {
        // Any failed precondition, including a missing selection, is reported with the
        // spacing-zero message.
        if (!CanCreateCurrentArray)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ArraySpacingZero"), false);
            return;
        }

        var mode = ResolveArrayMode();
        switch (mode)
        {
            case CadArrayMode.X:
            case CadArrayMode.Y:
            case CadArrayMode.Z:
                // For the X, Y and Z modes the enum name, for example "X", is passed as the axis
                // string.
                await CreateCadLinearArrayAsync(ResolveArrayMode().ToString(), cancellationToken);
                break;
            case CadArrayMode.Grid:
                await CreateCadGridArrayAsync(cancellationToken);
                break;
            case CadArrayMode.Circular:
                await CreateCadCircularArrayAsync(cancellationToken);
                break;
        }
    }

    [RelayCommand]
    private async Task CloseViewportInteractionAsync()
    {
        // An active manual command is discarded instead. The mode is not reset here by this
        // method.
        if (IsManualCommandActive)
        {
            await DiscardManualCommandAsync();
            return;
        }

        SetInteractionMode(CadViewportInteractionMode.Default);
    }

    [RelayCommand]
    private void EnterScribbleDrawMode()
    {
        // Selects the third left tab option before entering scribble mode.
        SelectedLeftTabOption = _leftTabOptions[2];
        var projectId = _session.Document.ProjectId;
        // An existing draft for the project is kept, so re-entering scribble mode resumes it
        // rather than starting over.
        if (!_scribbleDrafts.ContainsKey(projectId))
        {
            _scribbleDrafts[projectId] = CreateEmptyScribbleDocument();
            _scribbleDraftStates[projectId] = ScribbleDraftState.DraftReady;
        }
        ClearScribbleError();
        NotifyScribbleStateChanged();
        SetInteractionMode(CadViewportInteractionMode.Scribble);
    }

    [RelayCommand]
    private void RequestExitScribble()
    {
        // A non-empty draft opens the discard confirmation instead of leaving, and the mode stays
        // Scribble until the user confirms.
        if (HasScribbleDraft)
        {
            IsScribbleDiscardDialogOpen = true;
            return;
        }

        SetInteractionMode(CadViewportInteractionMode.Default);
    }

    [RelayCommand]
    private void ConfirmDiscardScribble()
    {
        var projectId = _session.Document.ProjectId;
        // The draft and its state are both dropped, so the project reads as Inactive afterwards.
        _scribbleDrafts.Remove(projectId);
        _scribbleDraftStates.Remove(projectId);
        IsScribbleDiscardDialogOpen = false;
        ClearScribbleError();
        NotifyScribbleStateChanged();
        SetInteractionMode(CadViewportInteractionMode.Default);
    }

    [RelayCommand]
    private void CancelDiscardScribble()
    {
        IsScribbleDiscardDialogOpen = false;
    }

    public void UpdateScribbleDraft(CadScribbleDocument document, bool isDrawing = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        var projectId = _session.Document.ProjectId;
        // A clone is stored, so later changes to the caller's document do not alter the saved
        // draft. The isDrawing flag chooses between the Drawing and DraftReady states.
        _scribbleDrafts[projectId] = CloneScribbleDocument(document);
        _scribbleDraftStates[projectId] = isDrawing ? ScribbleDraftState.Drawing : ScribbleDraftState.DraftReady;
        ClearScribbleError();
        NotifyScribbleStateChanged();
    }

    public async Task GenerateCurrentScribbleAsync(CancellationToken cancellationToken = default)
    {
        var document = CurrentScribbleDocument;
        // An empty or missing draft is marked Error with a prompt to draw first, and nothing is
        // generated.
        if (document is null || document.Elements.Length == 0)
        {
            SetScribbleError(DesktopDisplayMessage.Resource("Cad.Scribble.DrawFirst"));
            _scribbleDraftStates[_session.Document.ProjectId] = ScribbleDraftState.Error;
            NotifyScribbleStateChanged();
            return;
        }

        // The project id is captured before the await, so all state updates below apply to the
        // project that started generation.
        var projectId = _session.Document.ProjectId;
        _scribbleDraftStates[projectId] = ScribbleDraftState.Generating;
        ClearScribbleError();
        NotifyScribbleStateChanged();

        try
        {
            await CreateScribbleAsync(
                CloneScribbleDocument(document),
                ScribbleOutputWidth,
                ScribbleOutputHeight,
                ScribbleOutputThickness,
                cancellationToken);
            // If the session holds a command draft after creation, a clone of the scribble is kept
            // with its project id in _pendingGeneratedScribble. Otherwise that field is cleared.
            _pendingGeneratedScribble = _session.CommandDraft is not null
                ? (projectId, CloneScribbleDocument(document))
                : null;
            _scribbleDrafts.Remove(projectId);
            _scribbleDraftStates.Remove(projectId);
            NotifyScribbleStateChanged();
            SetInteractionMode(CadViewportInteractionMode.Default);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns the draft to DraftReady and is rethrown to the caller.
            _scribbleDraftStates[projectId] = ScribbleDraftState.DraftReady;
            NotifyScribbleStateChanged();
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is kept as a draft error and not rethrown, leaving the draft in
            // place for another attempt.
            _scribbleDraftStates[projectId] = ScribbleDraftState.Error;
            SetScribbleError(GetCadFailureDetail(exception));
            NotifyScribbleStateChanged();
        }
    }

    public void MarkInspectorApplied()
    {
        IsInspectorDirty = false;
    }

    // Alternative to Save before switching: discard the unapplied field
    // edits and restore the committed object's values.
    [RelayCommand]
    private void DiscardInspectorChanges()
    {
        // The synchronization bracket is closed in finally, so it ends even if SyncInspector
        // throws.
        BeginInspectorSynchronization();
        try
        {
            SyncInspector(SelectedObject);
        }
        finally
        {
            EndInspectorSynchronization();
        }
        IsInspectorDirty = false;
        IsInspectorDiscardDialogOpen = false;
    }

    [RelayCommand]
    private void CancelInspectorDiscard() => IsInspectorDiscardDialogOpen = false;

    /// <summary>
    /// Returns true when Escape was consumed. Checks run in a fixed priority order, and only the
    /// first matching handler acts, e.g. an open scribble discard dialog closes before scribble
    /// mode is exited.
    /// </summary>
    public bool HandleInteractionEscape()
    {
        if (IsPhotoPlaqueCropping)
        {
            CancelPhotoPlaqueCrop();
            return true;
        }
        if (HandleCookieCutterEscape())
        {
            return true;
        }
        if (HandleHandStampEscape())
        {
            return true;
        }
        if (HandleStencilEscape())
        {
            return true;
        }
        if (HandleEmbossToolEscape())
        {
            return true;
        }
        if (HandleNapkinRingEscape())
        {
            return true;
        }
        if (HandleBookmarkEscape())
        {
            return true;
        }
        if (IsScribbleDiscardDialogOpen)
        {
            CancelDiscardScribble();
            return true;
        }

        if (IsScribbleInteractionMode)
        {
            RequestExitScribble();
            return true;
        }

        if (IsManualCommandActive)
        {
            DiscardManualCommandCommand.Execute(null);
            return true;
        }

        if (InteractionMode != CadViewportInteractionMode.Default)
        {
            SetInteractionMode(CadViewportInteractionMode.Default);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the selection may change now. An active manual command blocks it, and
    /// dirty inspector fields open the discard dialog and return false.
    /// </summary>
    public bool RequestInspectorSelectionChange()
    {
        if (IsManualCommandActive)
        {
            return false;
        }

        if (!IsInspectorDirty)
        {
            return true;
        }

        IsInspectorDiscardDialogOpen = true;
        return false;
    }

    private void SetInteractionMode(CadViewportInteractionMode mode)
    {
        InteractionMode = mode;
        // Align and Mirror force the Move gizmo, while other modes leave the gizmo as it was.
        if (mode is CadViewportInteractionMode.Align or CadViewportInteractionMode.Mirror)
        {
            GizmoMode = WorkspaceGizmoMode.Move;
        }

        // The status text is chosen from the mode, and any mode not listed falls back to the
        // default message.
        SetCadDisplayStatus(
            DesktopDisplayMessage.Resource(mode switch
            {
                CadViewportInteractionMode.Align => "Cad.Status.Mode.Align",
                CadViewportInteractionMode.Mirror => "Cad.Status.Mode.Mirror",
                CadViewportInteractionMode.Array => "Cad.Status.Mode.Array",
                CadViewportInteractionMode.Scribble => "Cad.Status.Mode.Scribble",
                _ => "Cad.Status.Mode.Default"
            }),
            false);
    }
}
