/*
 * Handles batch OBJ and GLB imports, the saved custom-shape library, and in-model Gizmo move,
 * rotate and scale gestures for the CAD editor. Each batch import checks file counts and byte
 * sizes and hands a single file to the one-file import path. Otherwise it builds one centered
 * fragment per file and checks that the project revision is unchanged before previewing the whole
 * batch. Custom-shape commands call the store and then rebuild the list, keeping the selection by
 * Id. BeginGizmoTransform must run before UpdateGizmoTransform: it picks the gesture kind and
 * resets the last-sample fields, which later updates turn into per-step deltas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Editing;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Importing.Services;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private readonly CustomShapeStore _customShapeStore;
    /// <summary>
    /// Preview snapshot captured when a gesture starts, before any step is applied.
    /// </summary>
    private ModelWorkspaceSnapshot? _gizmoStartSnapshot;
    /// <summary>
    /// Preview document captured together with the start snapshot at gesture start.
    /// </summary>
    private CadDocument? _gizmoStartDocument;
    /// <summary>
    /// Makes sure the unaligned-scale status is shown at most once per gesture; BeginGizmoTransform
    /// resets it.
    /// </summary>
    private bool _scaleAxisUnalignedNotified;
    /// <summary>
    /// Last cumulative primary value seen by UpdateGizmoTransform; each step applies only the
    /// difference from it.
    /// </summary>
    private double _lastGesturePrimary;
    private double _lastGestureSecondary;
    /// <summary>
    /// True when the gesture covers a group or a multi-object selection; scale steps then use
    /// _templateGestureScaleSize instead of a single object's size.
    /// </summary>
    private bool _isTemplateSelectionGesture;
    /// <summary>
    /// Aspect lock read once at gesture start, so changing IsSizeAspectLocked mid-drag does not
    /// change how the running gesture scales.
    /// </summary>
    private bool _gizmoSizeAspectLocked;
    /// <summary>
    /// When non-null, UpdateGizmoTransform sends every step to the item gesture path instead.
    /// </summary>
    private CadDocument? _itemGestureSource;

    public async Task ImportObjBatchAsync(
        IReadOnlyList<string> objFileNames,
        IReadOnlyDictionary<string, byte[]> resources,
        ImportedModelLengthUnit sourceUnit,
        CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(objFileNames);
        ArgumentNullException.ThrowIfNull(resources);
        // Accepts 1 to 64 main OBJ files; zero files or 65 files are rejected before any resource
        // is read.
        if (objFileNames.Count is < 1 or > 64) throw new InvalidDataException("OBJ 主文件数量无效。");
        long total = 0;
        foreach (var resource in resources)
        {
            // Each resource needs a non-blank name and at most 50 MiB (52,428,800 bytes).
            if (string.IsNullOrWhiteSpace(resource.Key) || resource.Value is null || resource.Value.Length > 50L * 1024 * 1024)
                throw new InvalidDataException("OBJ 资源名称或大小无效。");
            total += resource.Value.Length;
            // The running total is checked after each resource, so two 35 MiB resources fail on
            // the second one (70 > 60 MiB).
            if (total > 60L * 1024 * 1024) throw new InvalidDataException("OBJ 资源包超过 60 MB 安全上限。");
        }
        // Every main name must end in .obj in any case and must be a key in resources; names that
        // differ only by case, such as a.obj and A.OBJ, count as duplicates.
        if (objFileNames.Any(name => string.IsNullOrWhiteSpace(name) || !string.Equals(Path.GetExtension(name), ".obj", StringComparison.OrdinalIgnoreCase) || !resources.ContainsKey(name))
            || objFileNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != objFileNames.Count)
            throw new InvalidDataException("OBJ 主文件与资源包不匹配。");
        if (objFileNames.Count == 1)
        {
            // A single file goes through ImportObjAsync, skipping the batch preview below.
            await ImportObjAsync(objFileNames[0], resources, sourceUnit, cancellationToken);
            return;
        }
        // Project id and revision are captured before the awaits so the check after the loop can
        // detect edits made while files were parsing.
        var projectId = _session.Document.ProjectId;
        var revision = _session.Document.Revision;
        IsBusy = true;
        try
        {
            var fragments = new List<CadDocument>(objFileNames.Count);
            foreach (var name in objFileNames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Parsing runs on the thread pool so the awaiting caller is not blocked while a
                // large OBJ is read.
                var import = await Task.Run(() => ObjModelImportService.Import(name, resources, cancellationToken), cancellationToken);
                var normalized = ImportedModelUnitNormalizer.ApplyExplicitUnit(import.Objects, sourceUnit);
                var fragment = CadDocument.Empty.AddRange(CenterImportedObjects(normalized.Objects));
                // Each fragment records its file name and source bytes as import provenance.
                fragments.Add(CadImportProvenance.Attach(fragment, name, resources[name]));
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Any change of project or revision during the loop discards every parsed fragment
            // rather than previewing against a different document.
            if (_session.Document.ProjectId != projectId || _session.Document.Revision != revision)
                throw new InvalidOperationException("导入期间工程已改变，请重新选择文件。");
            if (_session.CommandDraft is not null) throw new InvalidOperationException("请先完成当前命令。");
            await PreviewImportedBatchAsync(fragments, objFileNames, cancellationToken);
        }
        finally
        {
            // Runs on success, exception and cancellation alike, so IsBusy never stays set after a
            // failed batch.
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public async Task ImportGlbBatchAsync(IReadOnlyList<(string FileName, byte[] Data)> files, CancellationToken cancellationToken = default)
    {
        EnsureImportAllowed();
        ArgumentNullException.ThrowIfNull(files);
        // Same 1 to 64 count rule as OBJ, but here each file is 50 MiB at most and all files
        // together 200 MiB at most.
        if (files.Count is < 1 or > 64) throw new InvalidDataException("GLB 批量导入数量无效。");
        long total = 0;
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file.FileName) || file.Data is null || file.Data.Length > 50L * 1024 * 1024)
                throw new InvalidDataException("GLB 文件名或文件大小无效。");
            total += file.Data.Length;
            if (total > 200L * 1024 * 1024) throw new InvalidDataException("GLB 批量导入总量超过 200 MiB。");
        }
        if (files.Count == 1)
        {
            // A single GLB uses ImportGlbAsync instead of the batch preview.
            await ImportGlbAsync(files[0].FileName, files[0].Data, cancellationToken);
            return;
        }
        var projectId = _session.Document.ProjectId;
        var revision = _session.Document.Revision;
        IsBusy = true;
        try
        {
            var fragments = new List<CadDocument>(files.Count);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A read-only stream over the file's bytes, disposed at the end of each loop
                // iteration.
                await using var stream = new MemoryStream(file.Data, writable: false);
                // The file name without its extension is passed to the importer, so "part.glb"
                // arrives as "part".
                var import = await TorviNia.Rendering.Importing.GlbCadImportService.ImportAsync(stream, Path.GetFileNameWithoutExtension(file.FileName), cancellationToken);
                fragments.Add(import.Document.ReplaceObjects(CenterImportedObjects(import.Document.Objects)));
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (_session.Document.ProjectId != projectId || _session.Document.Revision != revision)
                throw new InvalidOperationException("导入期间工程已改变，请重新选择文件。");
            if (_session.CommandDraft is not null) throw new InvalidOperationException("请先完成当前命令。");
            // The original file names, extensions included, go to the batch preview in input
            // order.
            await PreviewImportedBatchAsync(fragments, files.Select(file => file.FileName).ToArray(), cancellationToken);
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    [RelayCommand]
    private async Task RefreshCustomShapesAsync(CancellationToken cancellationToken)
    {
        // The store listing is awaited before the list is cleared, so a failed listing leaves the
        // current list untouched.
        var summaries = await _customShapeStore.ListAsync(cancellationToken);
        var selectedId = SelectedCustomShape?.Id;
        CustomShapes.Clear();
        foreach (var summary in summaries) CustomShapes.Add(summary);
        // Keeps the previous selection if its Id is still listed; otherwise selects the first
        // entry, or null when the list is empty.
        SelectedCustomShape = CustomShapes.FirstOrDefault(item => item.Id == selectedId) ?? CustomShapes.FirstOrDefault();
        OnPropertyChanged(nameof(HasSelectedCustomShape));
    }

    [RelayCommand]
    private async Task SaveCadSelectionAsCustomShapeAsync(CancellationToken cancellationToken)
    {
        if (!CanSaveCustomShape)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"));
            return;
        }
        // 组装选择与对象选择同等保存；先确认。
        if (!ConfirmAssemblyShapeCopy()) return;
        var models = GetAssemblyShapeCopySelection(_session.EditableDocument);
        // A selection containing a manufacturing-restricted owner is reported and not saved.
        if (_session.ManufacturingRestrictedOwner(models) is { } restricted)
        {
            ReportManufacturingRestrictedCopy(restricted.Name, restricted.Restrictions.Count == 0);
            return;
        }
        var snapshot = CustomShapeStore.CreateNormalizedSnapshot(_session.EditableDocument, models);
        // Uses the single selected object's name, or a formatted name with the selection count
        // when no single object is selected.
        var name = SelectedObject?.Name ?? CadTexts.Format("Cad.Display.SelectionObjectName", SelectionCount);
        var thumbnail = CreateCustomShapeThumbnail(name);
        var summary = await _customShapeStore.SaveAsync(
            $"{name} {DateTime.Now:MMdd-HHmm}", snapshot, thumbnail, cancellationToken);
        await RefreshCustomShapesAsync(cancellationToken);
        // Re-selects the new shape after the refresh; First throws if the refreshed listing does
        // not contain the saved Id.
        SelectedCustomShape = CustomShapes.First(item => item.Id == summary.Id);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.CustomShapeSaved", DesktopDisplayMessage.Raw(summary.Name)));
    }

    [RelayCommand]
    private Task InsertSelectedCustomShapeAsync(CancellationToken cancellationToken)
    {
        return InsertSelectedCustomShapeCoreAsync(createNewItem: false, cancellationToken);
    }

    [RelayCommand]
    private Task InsertSelectedCustomShapeAsNewItemAsync(CancellationToken cancellationToken)
    {
        return InsertSelectedCustomShapeCoreAsync(createNewItem: true, cancellationToken);
    }

    private async Task InsertSelectedCustomShapeCoreAsync(bool createNewItem, CancellationToken cancellationToken)
    {
        // Checks run in this order: ordinary geometry, a selected shape, a modifiable formal
        // document, then absolute placement.
        if (RejectOrdinaryGeometry()) return;
        if (SelectedCustomShape is not { } summary)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectCustomShape"));
            return;
        }
        if (!CanModifyFormalDocument)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ResolvePreviewFirst"));
            return;
        }
        if (!TryEnsureAbsolutePlacementAllowed()) return;
        // The document reference is captured before the load and compared afterwards by reference,
        // so any replacement of the document during the await aborts the insert.
        var expectedDocument = _session.Document;
        var shape = await _customShapeStore.LoadAsync(summary.Id, cancellationToken);
        if (!ReferenceEquals(expectedDocument, _session.Document))
            throw new InvalidOperationException("读取我的形状期间工程或目标已变化，请重新插入。");
        var fragment = CustomShapeStore.RehydrateWithNewIds(shape);
        // Objects are centered in the same way as imported files before they are previewed.
        fragment = fragment.ReplaceObjects(CenterImportedObjects(fragment.Objects));
        await PreviewImportedFragmentAsync(fragment, cancellationToken, createNewItem: createNewItem);
        // While the add-item target choice is open, the tree refresh, camera fit and status are
        // skipped.
        if (IsAddItemTargetOpen) return;
        RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken, requestCameraFit: true, cancelScheduledRefresh: true);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.CustomShapeInserted", DesktopDisplayMessage.Raw(summary.Name)));
    }

    public async Task RenameCustomShapeAsync(
        Guid id,
        string name,
        CancellationToken cancellationToken = default)
    {
        // The store's returned summary supplies the Id and the final name shown in the status.
        var summary = await _customShapeStore.RenameAsync(id, name, cancellationToken);
        await RefreshCustomShapesAsync(cancellationToken);
        SelectedCustomShape = CustomShapes.First(item => item.Id == summary.Id);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.CustomShapeRenamed", DesktopDisplayMessage.Raw(summary.Name)));
    }

    [RelayCommand]
    private async Task DeleteSelectedCustomShapeAsync(CancellationToken cancellationToken)
    {
        // With no selected shape, nothing happens and no status is set.
        if (SelectedCustomShape is not { } summary) return;
        await _customShapeStore.DeleteAsync(summary.Id, cancellationToken);
        // After the refresh the deleted Id is gone, so the selection falls back to the first
        // remaining shape.
        await RefreshCustomShapesAsync(cancellationToken);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.CustomShapeDeleted", DesktopDisplayMessage.Raw(summary.Name)));
    }

    /// <summary>Begins an in-model Gizmo editing session before the first step is sampled.</summary>
    public bool BeginGizmoTransform(Guid objectId)
    {
        // Captured before any early return, so assembly and item gestures also see the lock state
        // of this press.
        _gizmoSizeAspectLocked = IsSizeAspectLocked;
        // 组装模式走 assembly 命令路径；不复用物品对象 Gizmo。
        if (IsAssemblyEditor) return BeginAssemblyGesture(objectId);
        if (IsItemSelectionContext) return BeginItemGesture(objectId);
        if (!CanEditActiveDocument || IsTemplateObservation)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.EditBusy"));
            return false;
        }
        // Pressing a handle on an unselected object replaces the selection with that object before
        // the gesture starts.
        if (!_session.EditableDocument.SelectedObjectIds.Contains(objectId))
            SelectObject(objectId, WorkspaceSelectionMode.Replace);
        var ids = GetOrderedSelectedObjectIds();
        // One locked object in the selection blocks the whole gesture.
        if (ids.Length == 0 || SelectedObjects.Any(item => item.IsLocked))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"));
            return false;
        }
        _lastGesturePrimary = 0;
        _lastGestureSecondary = 0;
        // Scale starts at 1 because UpdateGizmoTransform treats the scale primary as a cumulative
        // factor and divides by the last one.
        _lastGestureScale = 1;
        _scaleAxisUnalignedNotified = false;
        _isTemplateSelectionGesture = false;
        _templateGestureScaleSize = CadVector3.Zero;
        bool accepted;
        var activeGroup = ActiveGroup;
        // Outside template preview, a command gesture is used; it counts as a selection gesture
        // only when it covers more than one object.
        if (!IsTemplatePreviewActive)
        {
            accepted = _session.BeginCommandTransformGesture(ids);
            _isTemplateSelectionGesture = accepted && ids.Length > 1;
            if (_isTemplateSelectionGesture)
                _templateGestureScaleSize = CalculateSelectionSize(SelectedObjects.ToArray());
        }
        else if (activeGroup is not null && activeGroup.MemberObjectIds.ToHashSet().SetEquals(ids))
        {
            _isTemplateSelectionGesture = _session.BeginGroupTransformGesture(activeGroup.Id);
            if (_isTemplateSelectionGesture)
            {
                var selectedObjects = SelectedObjects.ToArray();
                _templateGestureScaleSize = CalculateSelectionSize(selectedObjects);
            }
            accepted = _isTemplateSelectionGesture;
        }
        else if (ids.Length > 1)
        {
            _isTemplateSelectionGesture = _session.BeginSelectionTransformGesture(ids);
            if (_isTemplateSelectionGesture)
            {
                var selectedObjects = SelectedObjects.ToArray();
                _templateGestureScaleSize = CalculateSelectionSize(selectedObjects);
            }
            accepted = _isTemplateSelectionGesture;
        }
        else
        {
            accepted = _session.BeginTransformGesture(ids[0]);
        }
        // A refused gesture leaves the start snapshot, ids and active flag unchanged.
        if (!accepted) return false;
        // Pending and running preview refreshes are cancelled so they cannot overwrite the gizmo
        // preview with stale state.
        _previewRefreshScheduler.CancelPending();
        _previewCancellation?.Cancel();
        _gizmoStartSnapshot = PreviewSnapshot;
        _gizmoStartDocument = _session.PreviewDocument;
        _gizmoObjectIds = ids;
        _isGizmoTransformActive = true;
        NotifyStateProperties();
        return true;
    }

    /// <summary>
    /// Whether the Gizmo scale applies to all axes at once: size lock, a
    /// multi-object selection or an unaligned rotation force uniform scaling.
    /// </summary>
    public bool GizmoUsesUniformScale => _gizmoSizeAspectLocked || SelectionCount > 1 || !CanScaleSelectionAlongWorldAxes;

    /// <summary>
    /// Resolves one world-axis scale factor per Gizmo movement, before the
    /// session mutates its preview.  At the minimum body size the coordinate
    /// can still rise above 100%, but opposite shrink movement remains nil.
    /// </summary>
    public Func<double, double>? CreateGizmoScaleFactorResolver(WorkspaceTransformAxis axis)
    {
        // No resolver for assembly, item or multi-object gestures; callers then use the raw
        // factor.
        if (!_isGizmoTransformActive || IsAssemblyEditor || _itemGestureSource is not null
            || _gizmoObjectIds.Length != 1)
        {
            return null;
        }
        var uniform = axis == WorkspaceTransformAxis.Uniform || GizmoUsesUniformScale;
        var localAxis = uniform
            ? WorkspaceTransformAxis.Uniform
            : MapScaleHandleToLocalAxis(_gizmoObjectIds[0], axis);
        var size = _session.PreviewDocument.GetRequiredObject(_gizmoObjectIds[0]).Transform.Size;
        var origin = GetAxisSize(size, ToCadScaleAxis(localAxis));
        // Picks the smallest factor that keeps every scaled size at 0.1 or more: for size (2, 0.5,
        // 4) under uniform scaling it is max(0.05, 0.2, 0.025) = 0.2, taking Y to 0.1.
        var minimumFactor = uniform
            ? Math.Max(0.1 / size.X, Math.Max(0.1 / size.Y, 0.1 / size.Z))
            : 0.1 / origin;
        // The snap increment is read once when the resolver is created and reused for every
        // movement.
        var increment = _session.SnapIncrement;
        return requested =>
        {
            // The factor is clamped before snapping and the snapped size is kept at 0.1 or more,
            // so with origin 2 a requested 0.01 becomes 0.05, a size of 0.1.
            requested = Math.Max(minimumFactor, requested);
            return Math.Max(minimumFactor, Math.Max(0.1, SnapService.Snap(origin * requested, increment)) / origin);
        };
    }

    /// <summary>
    /// Applies one cumulative Gizmo movement (move, rotate or scale) to the
    /// active gesture and refreshes the preview snapshot.
    /// </summary>
    public void UpdateGizmoTransform(WorkspaceGizmoMode mode, WorkspaceTransformAxis axis, double primary, double secondary)
    {
        // Assembly and item gestures handle their own state and refresh their own preview.
        if (IsAssemblyEditor)
        {
            UpdateAssemblyGesture(mode, axis, primary, secondary);
            return;
        }
        if (_itemGestureSource is not null)
        {
            UpdateItemGesture(mode, axis, primary, secondary);
            return;
        }
        if (!_isGizmoTransformActive) return;
        switch (mode)
        {
            case WorkspaceGizmoMode.Move:
                // Move samples are cumulative, so primary 3 followed by 5 translates by 2 along
                // the axis.
                _session.TranslateTransformGesture(CreateMoveDelta(axis, primary - _lastGesturePrimary, secondary - _lastGestureSecondary));
                _lastGesturePrimary = primary;
                _lastGestureSecondary = secondary;
                break;
            case WorkspaceGizmoMode.Rotate:
                // Rotation uses only the primary value; the secondary is ignored.
                _session.RotateTransformGesture(ToCadRotationAxis(axis), primary - _lastGesturePrimary);
                _lastGesturePrimary = primary;
                break;
            case WorkspaceGizmoMode.Scale:
                // Guards the division below; _lastGestureScale starts at 1 for each gesture.
                if (_lastGestureScale > 0)
                {
                    // Factor relative to the last sample: going from 1.2 to 1.5 gives 1.25.
                    var factor = primary / _lastGestureScale;
                    // Selection and group gestures use the handle axis as given; a single object
                    // maps it to its own local axis.
                    var localAxis = !_isTemplateSelectionGesture && _gizmoObjectIds.Length == 1
                        ? MapScaleHandleToLocalAxis(_gizmoObjectIds[0], axis)
                        : axis;
                    var cadAxis = ToCadScaleAxis(localAxis);
                    var axisSize = GetAxisSize(_isTemplateSelectionGesture
                            ? _templateGestureScaleSize
                            : _gizmoObjectIds.Length != 0
                                ? _session.PreviewDocument.GetRequiredObject(_gizmoObjectIds[0]).Transform.Size
                                : CadVector3.Zero,
                        cadAxis);
                    // A zero or negative size skips both the scale and the preview snapshot
                    // update.
                    if (axisSize <= 0) return;
                    var allAxes = localAxis == WorkspaceTransformAxis.Uniform || _gizmoSizeAspectLocked;
                    // The session receives a size change, not a factor: size 4 with factor 1.25
                    // adds 1.
                    _session.ScaleTransformGesture(cadAxis, axisSize * (factor - 1), allAxes);
                    if (_isTemplateSelectionGesture)
                    {
                        // The tracked selection size grows with each step so the next delta is
                        // based on the current size.
                        _templateGestureScaleSize = new CadVector3(
                            _templateGestureScaleSize.X * factor,
                            _templateGestureScaleSize.Y * factor,
                            _templateGestureScaleSize.Z * factor);
                    }
                    _lastGestureScale = primary;
                }
                break;
        }
        // The preview snapshot is refreshed after every move, rotate or scale step that got this
        // far.
        UpdateGizmoPreviewSnapshot();
    }

    /// <summary>
    /// Any axis other than X or Y, including the planar and uniform ones, rotates about Z.
    /// </summary>
    private static TransformAxis ToCadRotationAxis(WorkspaceTransformAxis axis) => axis switch
    {
        WorkspaceTransformAxis.X => TransformAxis.X,
        WorkspaceTransformAxis.Y => TransformAxis.Y,
        _ => TransformAxis.Z
    };

    /// <summary>
    /// Any axis other than Y or Z scales along X, so Uniform is passed as X; callers mark all-axis
    /// scaling separately.
    /// </summary>
    private static TransformAxis ToCadScaleAxis(WorkspaceTransformAxis axis) => axis switch
    {
        WorkspaceTransformAxis.Y => TransformAxis.Y,
        WorkspaceTransformAxis.Z => TransformAxis.Z,
        _ => TransformAxis.X
    };

    /// <summary>
    /// Reports whether each world-aligned X/Y/Z size handle can preserve its
    /// own object axes. Objects rotated off the axes fall back to uniform scaling.
    /// </summary>
    public bool CanScaleSelectionAlongWorldAxes
        => IsAssemblyEditor || IsItemSelectionContext
           || GetOrderedSelectedObjectIds() is not { Length: 1 } ids
           || !TryGetViewportRotation(ids[0], out var rotation)
           || WorkspaceScaleAxisMapper.IsAxisAligned(rotation, 0.999);

    private WorkspaceTransformAxis MapScaleHandleToLocalAxis(Guid objectId, WorkspaceTransformAxis worldAxis)
    {
        // Planar and uniform handles become Uniform.
        if (worldAxis is not (WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z))
            return WorkspaceTransformAxis.Uniform;
        // An object missing from the document keeps the world axis as given.
        if (!TryGetViewportRotation(objectId, out var rotation))
            return worldAxis;
        // Tolerance 0.999 lets nearly axis-aligned rotations still map to one local axis.
        if (WorkspaceScaleAxisMapper.TryMapWorldAxisToLocal(rotation, worldAxis, out var localAxis, 0.999))
            return localAxis;
        // When the mapping fails, scaling falls back to uniform and the status explains why, once
        // per gesture.
        if (!_scaleAxisUnalignedNotified)
        {
            _scaleAxisUnalignedNotified = true;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ScaleAxisUnaligned"));
        }
        return WorkspaceTransformAxis.Uniform;
    }

    /// <summary>
    /// Returns the model-to-viewport rotation used by the scene matrix:
    /// object instance rotation followed by the related template item transform.
    /// </summary>
    private bool TryGetViewportRotation(Guid objectId, out System.Numerics.Matrix4x4 rotation)
    {
        // During a command gesture the preview document holds the rotation changed by earlier
        // steps.
        var fromPreview = _session.IsCommandTransformGesture;
        var document = fromPreview ? _session.PreviewDocument : _session.EditableDocument;
        var sourceObject = document.Objects.FirstOrDefault(candidate => candidate.Id == objectId);
        if (sourceObject is null)
        {
            rotation = System.Numerics.Matrix4x4.Identity;
            return false;
        }
        var objectRotation = sourceObject.Transform.RotationDegrees;
        rotation = WorkspaceScaleAxisMapper.CreateRotation(objectRotation.X, objectRotation.Y, objectRotation.Z);
        // The template item pose is added only when reading the editable document.
        if (!fromPreview && sourceObject.ItemId is { } itemId
            && document.Items?.FirstOrDefault(candidate => candidate.Id == itemId) is { } templateItem)
        {
            // The item's edit pose relative to its source frame; an identity delta leaves the
            // object rotation as it is.
            var templateDelta = templateItem.EditPose.Compose(templateItem.SourceFrame.Inverse());
            if (templateDelta != CadRigidPose.Identity)
                rotation *= Brinelor.Desktop.Cad.DesktopAssemblyProjection.ToRowMatrix(templateDelta);
        }
        return true;
    }

    /// <summary>
    /// Maps the two drag deltas onto world axes; XZ and YZ use both values, and any other axis
    /// moves in the XY plane.
    /// </summary>
    private static CadVector3 CreateMoveDelta(WorkspaceTransformAxis axis, double primaryDelta, double secondaryDelta)
        => axis switch
        {
            WorkspaceTransformAxis.X => new CadVector3(primaryDelta, 0, 0),
            WorkspaceTransformAxis.Y => new CadVector3(0, primaryDelta, 0),
            WorkspaceTransformAxis.Z => new CadVector3(0, 0, primaryDelta),
            WorkspaceTransformAxis.XZ => new CadVector3(primaryDelta, 0, secondaryDelta),
            WorkspaceTransformAxis.YZ => new CadVector3(0, primaryDelta, secondaryDelta),
            _ => new CadVector3(primaryDelta, secondaryDelta, 0)
        };
}
