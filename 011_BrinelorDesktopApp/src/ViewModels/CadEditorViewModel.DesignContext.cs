/*
 * Adds tube end cap observation to the CAD editor view model and derives most design-panel labels,
 * hints, tones and visibility flags from the editor's state flags. ApplyTubeCapObservation
 * rewrites a workspace snapshot in a fixed order: mesh swap, then pose transforms, then
 * translucency. It calls TubeCapSectionMesh for the "section" view and
 * TubeCapObservationTransforms for the "path" and "print" views. Those steps share the fields
 * _tcapEdit, _tcapViewMode, _tcapDiagnostic and the one-entry _tcapSectionCache. The remaining
 * members are computed properties and relay commands for array mode choice, the boolean panel,
 * assembly steps, placement and the library.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 编辑器 ViewModel
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns an empty map unless an edit session exists, the view mode is "path" or "print", the
    /// observed instance uses the tube end cap template, and its displayed model has geometry and a
    /// body matrix; otherwise every object of the body output's item gets one shared transform.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> TubeCapObservationTransforms(CadDocument document)
    {
        var transforms = new Dictionary<Guid, Matrix4x4>();
        if (_tcapEdit is null || _tcapViewMode is not ("path" or "print") || document.Items is null)
        {
            return transforms;
        }
        CadPartSetTemplateInstance? instance = TubeCapObservedInstance(document);
        if (instance is null || instance.TemplateId != "home-hardware.tube-end-cap")
        {
            return transforms;
        }
        TubeCapModel? model = TubeCapDisplayedModel(instance);
        if (model is null)
        {
            // With no displayed model yet, the parameters go to WarmTubeCap and no transforms are
            // produced for this call.
            WarmTubeCap(instance.Parameters);
            return transforms;
        }
        // The body matrix takes the view mode, progress and, only when a diagnostic draft exists,
        // its mesh and pose; a null result ends here with no transforms.
        if (!model.HasGeometry
            || TubeCapBodyMatrix(instance, model, _tcapViewMode, _tcapProgress, _tcapDiagnostic?.Item2, _tcapDiagnostic?.Item3) is not { } bodyMatrix)
        {
            return transforms;
        }
        CadPartSetTemplateOutput? output = instance.Output("body");
        // If output is null, the comparison against a null id never matches, so item is null too
        // and the check below covers both cases.
        CadDesignItem? item = document.Items.FirstOrDefault(value => value.Id == output?.ItemId);
        if (output is null || item is null)
        {
            return transforms;
        }
        // Maps source-frame coordinates into the item's edit pose, because the pose is composed
        // with the inverse of the source frame; a singular matrix yields no transforms.
        Matrix4x4 editMatrix = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(editMatrix, out Matrix4x4 inverse))
        {
            return transforms;
        }
        CadVector3 origin = instance.Origin;
        // System.Numerics uses row vectors, so the factors apply left to right: undo the edit
        // pose, move the instance origin to zero, apply the body matrix, move back, and redo the
        // edit pose. The body motion therefore pivots about the instance origin in source space;
        // an identity body matrix collapses the whole product to identity.
        Matrix4x4 transform = inverse
            * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
            * bodyMatrix
            * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z)
            * editMatrix;
        // Keys are object ids, so each object of the output item receives the same matrix.
        foreach (CadObject cadObject in document.Objects.Where(value => value.ItemId == output.ItemId))
        {
            transforms[cadObject.Id] = transform;
        }
        return transforms;
    }

    private ModelWorkspaceSnapshot ApplyTubeCapObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // The session is read into a local once, so later checks in this call see a single session
        // value.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _tcapEdit;
        if (edit is null) { return snapshot; }
        CadPartSetTemplateInstance? instance = TubeCapObservedInstance(document);
        if (instance is null || instance.TemplateId != "home-hardware.tube-end-cap") { return snapshot; }
        CadPartSetTemplateOutput? output = instance.Output("body");
        if (output is null) { return snapshot; }

        // Ids of every object belonging to the body output's item; these scope all later mesh,
        // transform and colour changes.
        HashSet<Guid> objects = document.Objects
            .Where(value => value.ItemId == output.ItemId)
            .Select(value => value.Id)
            .ToHashSet();
        if (objects.Count == 0) { return snapshot; }

        var diagnostic = _tcapDiagnostic;
        // The "section" view builds a cut mesh; any other view uses the diagnostic draft mesh,
        // which is null when there is no draft.
        CadMeshData? observedMesh = _tcapViewMode == "section"
            ? TubeCapSectionMesh(instance, output, diagnostic)
            : diagnostic?.Item2;
        if (observedMesh is not null)
        {
            // The output's current mesh is swapped for the observed one on the collected objects,
            // with the instance origin passed along.
            snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, observedMesh, instance.Origin);
        }

        // Only "path" and "print" produce transforms, so in "section" mode this step leaves the
        // snapshot unchanged.
        Dictionary<Guid, Matrix4x4> transforms = TubeCapObservationTransforms(document);
        if (transforms.Count > 0)
        {
            // The transformed snapshot is forced to IsInteractionPreview = false.
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        }

        // Failure counts only when there is no diagnostic draft, the session cannot use its
        // current result, and there are draft errors or the state is Invalid; any diagnostic makes
        // failed false.
        bool failed = !diagnostic.HasValue
            && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_tcapTranslucent && !failed) { return snapshot; }

        // Preview triangles point at objects by their position in snapshot.Objects, so the id set
        // is turned into a set of indices.
        HashSet<int> indices = snapshot.Objects
            .Select((value, index) => (Id: value.Id, Index: index))
            .Where(pair => objects.Contains(pair.Id))
            .Select(pair => pair.Index)
            .ToHashSet();
        // Matching meshes and triangles get opacity 0.4; an existing colour is kept and the grey
        // fallback fills only a missing one.
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(renderMesh => objects.Contains(renderMesh.ObjectId)
                ? renderMesh with { Opacity = 0.4, BaseColorHex = renderMesh.BaseColorHex ?? "#9AA6B4" }
                : renderMesh)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(triangle => indices.Contains(triangle.ObjectIndex)
                ? triangle with { Opacity = 0.4, BaseColorHex = triangle.BaseColorHex ?? "#9AA6B4" }
                : triangle)],
        };
    }

    /// <summary>
    /// The model and mesh come from the diagnostic draft first, then from the resolver's cached
    /// model with the output mesh; if neither exists it warms the parameters and returns null.
    /// </summary>
    private CadMeshData? TubeCapSectionMesh(
        CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output,
        (TubeCapModel, CadMeshData, CadRigidPose)? diagnostic)
    {
        TubeCapModel model;
        CadMeshData mesh;
        string key;
        if (diagnostic is { } draft)
        {
            model = draft.Item1;
            mesh = draft.Item2;
            // The "draft:" prefix plus the draft mesh hash keeps draft keys apart from committed
            // output fingerprints.
            key = "draft:" + CadTemplateInstance.Hash(draft.Item2);
        }
        else if (TubeCapParameterResolver.TryCached(instance.Parameters) is { } cached)
        {
            model = cached;
            mesh = output.Mesh;
            key = output.MeshFingerprint;
        }
        else
        {
            WarmTubeCap(instance.Parameters);
            return null;
        }
        if (!model.HasGeometry) { return null; }

        TubeCapSectionPlane plane = TubeCapCurrentPlane(model);
        // The plane id, normal and D are appended with round-trip formatting in the invariant
        // culture, so any change to the plane alters the key; a plane with normal (0,0,1) and D 5
        // adds "|id|0,0,1|5".
        key += string.Create(
            CultureInfo.InvariantCulture,
            $"|{plane.Id}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        // Holds only the most recent key and section, so alternating between two planes rebuilds
        // each time.
        if (_tcapSectionCache is { } cache && cache.Item1 == key)
        {
            return cache.Item2;
        }
        try
        {
            CadMeshData section = _tcapGenerator.BuildSection(model, plane, mesh, default, CancellationToken.None);
            _tcapSectionCache = (key, section);
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _tcapSectionCache = null;
            return null;
        }
    }

    public IReadOnlyList<PpTabItem> DesignArrayTypes
    {
        // The linear entry's label is refreshed from CadTexts on every read; options at indices 3
        // and 4 follow it as further array types.
        get
        {
            _designLinearArrayType.UpdateDisplayLabel(CadTexts["Design.Ui.ArrayLinear"]);
            return [_designLinearArrayType, _arrayModeOptions[3], _arrayModeOptions[4]];
        }
    }

    /// <summary>
    /// The first three mode options act as the linear axes.
    /// </summary>
    public IReadOnlyList<PpTabItem> DesignArrayAxes =>
        _arrayModeOptions.Take(3).ToArray();

    public bool IsDesignArrayLinear =>
        IsArrayModeX || IsArrayModeY || IsArrayModeZ;

    public PpTabItem SelectedDesignArrayType
    {
        get { return IsDesignArrayLinear ? _designLinearArrayType : SelectedArrayModeOption; }
        // Choosing the linear type switches to the first axis only when not already linear, so a
        // chosen axis survives reselection. Null values and options outside index 3 onward are
        // ignored.
        set
        {
            if (ReferenceEquals(value, _designLinearArrayType))
            {
                if (!IsDesignArrayLinear) { SelectedArrayModeOption = _arrayModeOptions[0]; }
            }
            else if (value != null && _arrayModeOptions.Skip(3).Contains(value))
            {
                SelectedArrayModeOption = value;
            }
        }
    }

    public PpTabItem SelectedDesignArrayAxis
    {
        // Outside linear mode it reports the first axis, and the setter ignores any change.
        get { return IsDesignArrayLinear ? SelectedArrayModeOption : _arrayModeOptions[0]; }
        set
        {
            if (IsDesignArrayLinear && value != null && _arrayModeOptions.Take(3).Contains(value))
            {
                SelectedArrayModeOption = value;
            }
        }
    }

    [RelayCommand]
    private void OpenBooleanPanel()
    {
        // Opening is refused while a native command card or feature editor is open, or outside the
        // professional editor.
        if (IsNativeCommandCardOpen || IsFeatureEditorOpen || !IsProfessionalEditor) { return; }
        IsBooleanPanelOpen = true;
    }

    [RelayCommand]
    private void CloseBooleanPanel()
    {
        IsBooleanPanelOpen = false;
    }

    private void ObserveDesignAssemblyValues()
    {
        // Old handlers are detached before the collection is replaced, otherwise stale fields
        // would keep raising the availability change.
        foreach (AssemblyNumberField field in _designObservedAssemblyValues)
        {
            field.PropertyChanged -= DesignAssemblyFieldChanged;
        }
        _designObservedAssemblyValues = AssemblyValues;
        foreach (AssemblyNumberField field in _designObservedAssemblyValues)
        {
            field.PropertyChanged += DesignAssemblyFieldChanged;
        }
        OnPropertyChanged(nameof(CanBeginDesignAssemblyStep));
    }

    private void DesignAssemblyFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only HasUncommittedInput feeds CanBeginDesignAssemblyStep, so other field changes are
        // ignored.
        if (e.PropertyName == nameof(AssemblyNumberField.HasUncommittedInput))
        {
            OnPropertyChanged(nameof(CanBeginDesignAssemblyStep));
        }
    }

    private void SetDesignOutputRequestSummary(string value)
    {
        _designOutputRequestSummary = value;
        OnPropertyChanged(nameof(DesignOutputRequestSummary));
    }

    public bool HasDesignAssemblySteps
    {
        get { return AssemblySteps.Count > 0; }
    }

    public bool CanBeginDesignAssemblyStep
    {
        get
        {
            // Requires the display section, edit rights, no inline or step draft, and no field
            // with uncommitted input.
            return AssemblyDisplaySection
                && CanEditAssembly
                && !HasAssemblyInlineDraft
                && !HasAssemblyStepDraft
                && !AssemblyValues.Any(value => value.HasUncommittedInput);
        }
    }

    [RelayCommand]
    private void BeginDesignAssemblyStep(string kind)
    {
        // The guard is re-checked here, and a kind not among the available actions does nothing.
        if (!CanBeginDesignAssemblyStep) { return; }
        AssemblyActionChoice? choice = AssemblyAvailableActions.FirstOrDefault(value => value.Id == kind);
        if (choice is null) { return; }
        ChooseAssemblyTool(choice.Id);
        AssemblyStepParametersOpen = true;
    }

    /// <summary>
    /// The first true condition wins, so the order sets priority: a pending batch import outranks
    /// drawing, which outranks the empty state, and so on.
    /// </summary>
    public string DesignContextKind =>
        IsBatchImportPending ? ManualCommandName
            : IsScribbleInteractionMode ? CadTexts["Design.Drawing"]
            : IsDesignEmpty ? CadTexts["Design.Ui.EmptyStart"]
            : IsEditingAssemblySource ? CadTexts["Design.Item.ReturnAssembly"]
            : IsTemplateSettingsOpen || IsTemplatePreviewActive ? CadTexts["Template.Settings.Edit"]
            : IsFeatureEditorOpen ? CadTexts["Feature.Title"]
            : IsAssemblyEditor
                ? (AssemblyDisplaySection ? CadTexts["Design.Assembly.Ui.Display"] : CadTexts["Design.Item.Pose.Assembly"])
            : IsDesignItemSelected ? CadTexts["Design.Item.Select"]
            : HasActiveDesignItemContext ? CadTexts["Design.Ui.InternalObject"]
            : IsSelectionEmpty ? CadTexts["Design.Ui.NoSelection"]
            : CadTexts["Design.Ui.Inspecting"];

    /// <summary>
    /// Any item context, feature editor, template settings, candidate preview or source editing
    /// gives the brand tone.
    /// </summary>
    public PpSemanticTone DesignContextTone =>
        HasActiveDesignItemContext || IsFeatureEditorOpen || IsTemplateSettingsOpen || HasDesignCandidatePreview
            || IsEditingAssemblySource
            ? PpSemanticTone.Brand : PpSemanticTone.Neutral;

    public bool HasDesignScopeHint =>
        !string.IsNullOrWhiteSpace(DesignScopeHint)
        && !IsScribbleInteractionMode
        && !IsDesignEmpty;

    /// <summary>
    /// Inside an item context it shows the source-coordinates text, except in the assembly editor,
    /// during a candidate preview or while editing source.
    /// </summary>
    public string DesignScopeHelp =>
        HasActiveDesignItemContext && !IsAssemblyEditor && !HasDesignCandidatePreview && !IsEditingAssemblySource
            ? CadTexts["Design.Item.SourceCoordinates"]
            : DesignScopeHint;

    public string DesignScopeHint =>
        IsEditingAssemblySource ? CadTexts["Design.Item.SourceEditingHint"]
            : IsTemplatePreviewActive ? TemplateLockBannerTitle
            : IsTemplateSettingsOpen ? TemplateSettings?.Title ?? string.Empty
            : IsAssemblyEditor ? AssemblyCoordinateHint
            : IsDesignItemSelected ? CadTexts["Design.Item.Pose"] + " · " + DesignItemPurposeSummary
            : HasActiveDesignItemContext ? CadTexts.Format("Design.Ui.SourceScope", DesignActiveItemName)
            : string.Empty;

    /// <summary>
    /// Counts the document objects whose ItemId equals the selected item id.
    /// </summary>
    public string DesignItemContentSummary =>
        string.Format(
            CadTexts["Design.Ui.ItemContent"],
            _session.Document.Objects.Count(item => Equals(item.ItemId, SelectedDesignItemId)),
            DesignItemPurposeSummary);

    /// <summary>
    /// The preview form falls back to the session item count when the preview document has no item
    /// list.
    /// </summary>
    public string DesignTreeSummary =>
        HasDesignCandidatePreview
            ? string.Format(CadTexts["Design.Ui.PreviewTreeSummary"], _session.Items.Count, _session.Document.Objects.Count, _session.PreviewDocument.Items?.Count ?? _session.Items.Count, _session.PreviewDocument.Objects.Count)
            : string.Format(CadTexts["Design.Ui.TreeSummary"], _session.Items.Count, _session.Document.Objects.Count);

    public bool HasDesignCandidatePreview =>
        IsTemplatePreviewActive || IsBatchImportPending;

    public string DesignActiveItemName =>
        _session.Items.FirstOrDefault(item => item.Id == _session.Document.ActiveItemId)?.Name ?? string.Empty;

    public bool IsDesignItemSelected => _selectedDesignItemIds.Length > 0;

    /// <summary>An item is being edited (entered), not merely selected.</summary>
    public bool HasActiveDesignItemContext =>
        !IsItemSelectionContext && _session.Items.Any(item => item.Id == _session.Document.ActiveItemId);

    /// <summary>
    /// Empty means the preview document has no objects and no template, drawing or assembly mode is
    /// active.
    /// </summary>
    public bool IsDesignEmpty =>
        _session.PreviewDocument.Objects.Count == 0
        && !IsTemplateSettingsOpen
        && !IsTemplatePreviewActive
        && !IsScribbleInteractionMode
        && !IsAssemblyEditor;

    // The project whose design start screen was skipped.
    private Guid? _designStartSkippedProject;

    /// <summary>
    /// Stays visible until SkipDesignStart records the current project; a document with a different
    /// ProjectId shows it again.
    /// </summary>
    public bool IsDesignStartVisible =>
        IsDesignEmpty && _designStartSkippedProject != _session.Document.ProjectId;

    [RelayCommand]
    private void SkipDesignStart()
    {
        _designStartSkippedProject = _session.Document.ProjectId;
        OnPropertyChanged(nameof(IsDesignStartVisible));
    }

    public string DesignSelectionHint =>
        IsDesignEmpty ? CadTexts["Design.Ui.EmptyHint"] : CadTexts["Design.SelectObjectHint"];

    public string DesignDrawingHint =>
        CadTexts[IsScribbleInteractionMode ? "Design.Ui.DrawingActive" : "Design.SketchCanvasHint"];

    /// <summary>
    /// Shown only for a multi-item STL export to platform output in "separate" mode.
    /// </summary>
    public bool ShowSeparateStlDirectoryHint =>
        IsMultiItemStlExport
        && CurrentCadOutputIntent == CadOutputIntent.PlatformOutput
        && SelectedCadItemStlMode?.Key == "separate";

    public bool IsDesignQuickBarVisible =>
        !IsAssemblyEditor && !IsDesignEmpty && !IsTemplateSettingsOpen && !IsTemplatePreviewActive
        && !IsScribbleInteractionMode && !HasNativeViewportCommand;

    public bool IsDesignViewportBarVisible =>
        IsDesignQuickBarVisible || IsNativeDraftActive;

    /// <summary>
    /// Item selection checks item transform rights; otherwise it checks whether the object
    /// selection can be arranged.
    /// </summary>
    public bool CanPlaceDesignContext =>
        IsItemSelectionContext ? CanTransformDesignItemSelection : CanArrangeSelection;

    [RelayCommand]
    private async Task PlaceDesignContextAsync(string placement)
    {
        if (!CanPlaceDesignContext) { return; }
        // In item context the placement string is passed on unchanged; for objects, anything other
        // than "center" drops the selection to the platform.
        if (IsItemSelectionContext) {
            await PlaceDesignItemsCommand.ExecuteAsync(placement);
        } else if (placement == "center") {
            await CenterCadSelectionOnPlatformCommand.ExecuteAsync(null);
        } else {
            await DropCadSelectionToPlatformCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Empty when a boolean can be applied; otherwise fewer than two selected gives the count
    /// reason, an editable selection gives the solids reason, and anything else is read-only.
    /// </summary>
    public string BooleanUnavailableReason =>
        CanApplyBoolean
            ? string.Empty
            : SelectionCount < 2
                ? CadTexts["Design.Ui.BooleanNeedTwo"]
                : CanEditSelection
                    ? CadTexts["Design.Ui.BooleanSolids"]
                    : CadTexts["Design.Ui.BooleanReadOnly"];

    [RelayCommand]
    private void OpenDesignLibrary(string key)
    {
        // Tabs match on the string form of their Value; an unknown key still expands the library
        // and the object tree.
        var tab = VisibleLibraryTabs.FirstOrDefault(item => item.Value?.ToString() == key);
        if (tab is not null) { SelectedLeftTabOption = tab; }
        IsNativeLibraryExpanded = true; IsObjectTreeCollapsed = false;
    }

    /// <summary>
    /// Priority runs from batch import down to the summary; a single object inside an active item
    /// is shown as "item › object".
    /// </summary>
    public string DesignContextTitle =>
        IsBatchImportPending ? ManualCommandName
            : IsTemplateSettingsOpen ? TemplateSettings?.Title ?? ActiveDesignItemSummary
            : IsTemplatePreviewActive ? TemplateContextName
            : IsAssemblyEditor ? SelectedAssemblyPart?.Name ?? AssemblySelectionHint
            : IsSingleDesignItemSelected ? DesignItemName
            : IsDesignItemSelected ? ActiveDesignItemSummary
            : IsSingleSelection ? (HasActiveDesignItemContext ? DesignActiveItemName + " › " : "") + ObjectName
            : HasActiveDesignItemContext ? DesignActiveItemName
            : ActiveDesignItemSummary;
}
