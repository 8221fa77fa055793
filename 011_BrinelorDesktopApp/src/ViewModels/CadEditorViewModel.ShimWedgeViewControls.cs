/*
 * Holds the view state used while a shim wedge is being edited: view mode, path progress,
 * reference level, translucency, section plane and picked region. Each setter returns early when
 * no edit is active (`_shwEdit` is null). Otherwise it updates its field, raises change
 * notifications, rebuilds the "observe" panel block and asks for a preview and dimension refresh.
 * A viewport hit is mapped back into mount coordinates to pick a region. For path and print modes,
 * per-object matrices are built that move the wedge body in the preview.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Path progress as a percentage. `SetShimWedgeProgress` clamps it to 0..100, and it drops back
    /// to 0 when path mode is entered or the view is reset.
    /// </summary>
    private int _shwProgress;
    /// <summary>
    /// Picked region name. It is only set to a name that `RegionPlace` can place, and normalization
    /// clears it when the displayed model no longer lists it.
    /// </summary>
    private string? _shwRegion;

    /// <summary>
    /// True outside an edit, or when the reference level is 1 or 2.
    /// </summary>
    public bool IsShimWedgeReferenceShown => _shwEdit is null || _shwReference > 0;

    public bool IsShimWedgeTranslucent => _shwEdit is not null && _shwTranslucent;

    public string ShimWedgeSection => _shwSection;

    public string? ShimWedgeRegion => _shwEdit is null ? null : _shwRegion;

    /// <summary>
    /// Looks in the given document for the part set whose instance id matches the edited one. If
    /// none is found it falls back to `_shwResult`.
    /// </summary>
    private CadPartSetTemplateInstance? ShimWedgeObservedInstance(CadDocument document)
    {
        if (_shwEdit is not { } edit) return null;
        return CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
            ?? _shwResult;
    }

    /// <summary>
    /// A diagnostic shim takes precedence. Otherwise the cached model for the parameters is used,
    /// which can be null while not yet resolved.
    /// </summary>
    private ShimWedgeModel? ShimWedgeDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _shwDiagnostic?.Shim
        ?? (instance is null ? null : ShimWedgeParameterResolver.TryCached(instance.Parameters));

    public string ShimWedgeViewMode => _shwEdit is null ? "use" : _shwViewMode;
    public int ShimWedgeProgress => _shwProgress;
    /// <summary>
    /// Outside an edit it reports 2, the same level `ResetShimWedgeView` restores.
    /// </summary>
    public int ShimWedgeReferenceLevel => _shwEdit is null ? 2 : _shwReference;

    public void SetShimWedgeViewMode(string mode)
    {
        // Unknown modes and re-selecting the current mode are ignored.
        if (_shwEdit is null || _shwViewMode == mode || !ShimWedgeViewModes.Contains(mode)) return;
        // Entering path mode restarts the walk at 0%.
        if (mode == "path") _shwProgress = 0;
        _shwViewMode = mode;
        OnPropertyChanged(nameof(ShimWedgeViewMode));
        OnPropertyChanged(nameof(ShimWedgeProgress));
        RefreshShimWedgeObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetShimWedgeProgress(int progress)
    {
        if (_shwEdit is null) return;
        // Clamps the input, so 150 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        // The early return only applies when path mode is already active. The same value sent from
        // another mode still switches to path.
        if (_shwViewMode == "path" && _shwProgress == value) return;
        _shwProgress = value;
        _shwViewMode = "path";
        OnPropertyChanged(nameof(ShimWedgeProgress));
        OnPropertyChanged(nameof(ShimWedgeViewMode));
        RefreshShimWedgeObservation();
        RefreshShimWedgePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetShimWedgeSection(string section)
    {
        // Only the three known plane ids are accepted.
        if (_shwEdit is null || section is not ("long" or "cross" or "groove")) return;
        // If a model is available, a plane it does not offer (for example "groove" on a model
        // without that plane) is rejected. With no model yet, the choice is kept as is.
        if (ShimWedgeDisplayedModel(ShimWedgeObservedInstance(_session.PreviewDocument)) is { } model
            && !ShimWedgeParameterResolver.SectionPlanes(model).Any(p => p.Id == section)) return;
        // `changed` is computed before the fields are overwritten, so notifications and refreshes
        // run only on a real change.
        var changed = _shwSection != section || _shwViewMode != "section";
        _shwSection = section;
        _shwViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(ShimWedgeSection));
        OnPropertyChanged(nameof(ShimWedgeViewMode));
        RefreshShimWedgeObservation();
        RefreshShimWedgePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleShimWedgeReference()
    {
        if (_shwEdit is null) return;
        // Cycles 2 → 1 → 0 → 2. Any value other than 1 or 2 goes to 2.
        _shwReference = _shwReference == 1 ? 0 : (_shwReference == 2 ? 1 : 2);
        OnPropertyChanged(nameof(ShimWedgeReferenceLevel));
        OnPropertyChanged(nameof(IsShimWedgeReferenceShown));
        RefreshShimWedgeObservation();
        RefreshViewportDimensions();
    }

    public void SetShimWedgeTranslucent(bool on)
    {
        if (_shwEdit is null || _shwTranslucent == on) return;
        _shwTranslucent = on;
        OnPropertyChanged(nameof(IsShimWedgeTranslucent));
        RefreshShimWedgeObservation();
        SchedulePreviewRefresh(true);
    }

    private static (string Tab, string Group)? ShimWedgeRegionGroup(string region) =>
        ShimWedgeParameterResolver.RegionPlace(region);

    public void SelectShimWedgeRegion(string region)
    {
        // Needs an open panel and a region that `RegionPlace` maps to a tab and group. Otherwise
        // nothing changes.
        if (_shwEdit is null || _shwPanel is not { } panel
            || ShimWedgeRegionGroup(region) is not { } place) return;
        _shwRegion = region;
        OnPropertyChanged(nameof(ShimWedgeRegion));
        // Searches the visible tabs, or all tabs when none are visible.
        IEnumerable<TemplateSettingsTabViewModel> tabs = panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs;
        if (tabs.FirstOrDefault(t => t.Id == place.Tab) is { } tab
            && panel.SelectedTab != tab) panel.SelectedTab = tab;
        if (panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group) is { } grp)
        {
            grp.IsExpanded = true;
            if (grp.BlockId is { } blockId) panel.RevealBlock(blockId);
        }

        RefreshShimWedgePanel();
        RefreshViewportDimensions();
        // The status text is passed as a callback, so it is built on demand from the current
        // texts.
        panel.SetLocalizedStatus(() =>
            CadTexts.Format("ShimWedge.Host.RegionPicked", CadTexts["ShimWedge.Region." + region]));
    }

    private void LocateShimWedgeRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_shwEdit is null || _shwPanel is null) return;
        // Path and print modes move the body through `ShimWedgeObservationTransforms`, so picks
        // are only taken in the modes that show it unmoved.
        if (_shwViewMode is not ("use" or "section" or "bare")) return;
        var document = _session.PreviewDocument;
        // The hit object must belong to the edited item, and that item must exist in the preview
        // document.
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } itemId
            || itemId != _shwItemId
            || document.Items?.FirstOrDefault(i => i.Id == _shwItemId) is not { } item) return;
        var shown = ShimWedgeObservedInstance(document);
        var model = ShimWedgeDisplayedModel(shown);
        if (shown is null || model is not { HasGeometry: true }) return;
        // World-to-part matrix: the inverse of the edit pose composed with the inverted source
        // frame. If the matrix cannot be inverted, the pick is dropped.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var worldToPart)) return;
        var p = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), worldToPart);
        // Subtracts the instance origin and then undoes the model placement, which gives the point
        // in mount coordinates that `RegionAt` expects.
        var toMount = model.Placement.Inverse().Point(new CadVector3(p.X - shown.Origin.X, p.Y - shown.Origin.Y, p.Z - shown.Origin.Z));
        SelectShimWedgeRegion(ShimWedgeParameterResolver.RegionAt(model, toMount));
    }

    private void NormalizeShimWedgeView(CadPartSetTemplateInstance? shown)
    {
        if (ShimWedgeDisplayedModel(shown) is { HasGeometry: true } model)
        {
            // A model without a groove cannot show the groove plane, so the section falls back to
            // "long".
            if (!model.Grooved && _shwSection == "groove")
            {
                _shwSection = "long";
                OnPropertyChanged(nameof(ShimWedgeSection));
            }

            if (_shwRegion is { } r && !ShimWedgeParameterResolver.RegionsOf(model).Contains(r))
            {
                _shwRegion = null;
                OnPropertyChanged(nameof(ShimWedgeRegion));
            }
        }

        // The section cache is dropped when its key does not start with the current body mesh
        // fingerprint.
        if (_shwSectionCache is { } cached
            && shown?.Output("body") is { } body
            && !cached.Key.StartsWith(body.MeshFingerprint, StringComparison.Ordinal))
            _shwSectionCache = null;
        RefreshShimWedgeObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Restores every view default, clears the section cache and notifies all seven bound
    /// properties.
    /// </summary>
    private void ResetShimWedgeView()
    {
        _shwViewMode = "use";
        _shwProgress = 0;
        _shwReference = 2;
        _shwTranslucent = false;
        _shwSection = "long";
        _shwRegion = null;
        _shwSectionCache = null;
        OnPropertyChanged(nameof(ShimWedgeViewMode));
        OnPropertyChanged(nameof(ShimWedgeProgress));
        OnPropertyChanged(nameof(ShimWedgeReferenceLevel));
        OnPropertyChanged(nameof(IsShimWedgeReferenceShown));
        OnPropertyChanged(nameof(IsShimWedgeTranslucent));
        OnPropertyChanged(nameof(ShimWedgeSection));
        OnPropertyChanged(nameof(ShimWedgeRegion));
    }

    private static string ShimWedgeViewName(string mode) =>
        UiTexts["ShimWedge.View." + (mode is "section" or "path" or "bare" or "print" ? mode : "use")];

    /// <summary>The section plate currently shown; single-plane parts have one.</summary>
    private ShimWedgeSectionPlane ShimWedgeCurrentPlane(ShimWedgeModel model)
    {
        var planes = ShimWedgeParameterResolver.SectionPlanes(model);
        // Falls back to the first plane when `_shwSection` is not offered. At least one plane is
        // needed, since `planes[0]` throws on an empty list.
        return planes.FirstOrDefault(p => p.Id == _shwSection) ?? planes[0];
    }

    private void RefreshShimWedgeObservation()
    {
        if (_shwPanel is not { } panel || _shwEdit is not { } edit) return;
        // Uses the latest result, or the committed instance when there is no result yet.
        var instance = _shwResult ?? edit.Committed;
        var model = ShimWedgeDisplayedModel(instance);
        var block = ShwBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per view mode, each selecting its mode and marked active when it matches
        // `_shwViewMode`.
        chips.AddRange(ShimWedgeViewModes.Select(mode =>
        {
            var name = ShimWedgeViewName(mode);
            string code = mode switch
            {
                "section" => "Section",
                "path" => "Path",
                "bare" => "Bare",
                "print" => "Print",
                _ => "Use"
            };
            return new DeskPlateChip(name, "", "Viewport.ObserveMode." + code,
                new RelayCommand(() => SetShimWedgeViewMode(mode)), mode == _shwViewMode);
        }));
        bool path = _shwViewMode == "path";
        // In path mode, each path action gets a chip at its rounded progress. For example, 37.6
        // becomes 38, and the chip is active when `_shwProgress` equals 38.
        if (path && model is { HasGeometry: true })
            chips.AddRange(ShimWedgeParameterResolver.PathActions.Select(a =>
                (Action: a, Progress: (int)Math.Round(ShimWedgeParameterResolver.ActionProgress(model, a))))
                .Select(a => new DeskPlateChip(ShimWedgeActionName(a.Action), a.Progress + "%",
                    "Design.ShimWedge.View.Step." + a.Action,
                    new RelayCommand(() => SetShimWedgeProgress(a.Progress)),
                    _shwProgress == a.Progress)));
        // Reference chip label: level 0 is hidden, 1 is faint, anything else is all. The chip
        // shows as active at levels above 0.
        chips.Add(new DeskPlateChip(
            CadTexts[_shwReference switch { 0 => "ShimWedge.View.ReferenceHidden",
                1 => "ShimWedge.View.ReferenceFaint", _ => "ShimWedge.View.ReferenceAll" }], "",
            "Viewport.ReferenceOpacity", new RelayCommand(CycleShimWedgeReference), _shwReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["ShimWedge.View.Translucent"], "",
            "Design.ShimWedge.View.Translucent", new RelayCommand(() => SetShimWedgeTranslucent(!_shwTranslucent)), _shwTranslucent));
        block.Chips = chips;
        var current = ShimWedgeViewName(_shwViewMode);
        List<DeskPlateNotice> notices =
        [
            new(PpNoticeKind.Info, CadTexts["ShimWedge.View.Rule"], "Design.ShimWedge.View.Rule")
        ];
        if (model is { HasGeometry: true })
        {
            if (path)
            {
                current = CadTexts.Format("ShimWedge.View.CurrentPath",
                    [_shwProgress, ShimWedgePathLabel(model, _shwProgress)]);
                if (model.Path is { } ppath)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                        CadTexts.Format("ShimWedge.View.PathSamples", ppath.SampleCount, ppath.Breaks.Count),
                        "Design.ShimWedge.View.Samples"));
                if (!model.Foot.Use)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.View.FootOff"],
                        "Design.ShimWedge.View.FootOff"));
            }
            else if (_shwViewMode == "use")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.View.UseNote"],
                    "Design.ShimWedge.View.UseNote"));
            if (_shwViewMode == "section")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("ShimWedge.View.SectionNote", ShimWedgeSectionName(ShimWedgeCurrentPlane(model))),
                    "Design.ShimWedge.View.SectionNote"));
        }

        // The progress control is created once and reused. Its slider calls
        // `SetShimWedgeProgress`, and it is removed outside path mode.
        if (path)
        {
            (block.Progress ?? (block.Progress = new DeskPlateProgress("Design.ShimWedge.View.Progress",
                SetShimWedgeProgress))).Show(_shwProgress, CadTexts["ShimWedge.View.ProgressPath"]);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["ShimWedge.View.ProcessDimensions"], "Design.ShimWedge.View.ProcessDimensions"));
        }
        else block.Progress = null;
        block.Lines = [new(CadTexts["ShimWedge.View.Current"], current, "Design.ShimWedge.View.Current")];
        if (_shwReference == 0)
            notices.Add(new(PpNoticeKind.Info, CadTexts["ShimWedge.View.ReferenceHiddenNote"],
                "Design.ShimWedge.View.ReferenceHidden"));
        if (_shwViewMode == "bare")
            notices.Add(new(PpNoticeKind.Info, CadTexts["ShimWedge.View.BareNote"],
                "Design.ShimWedge.View.BareNote"));
        if (!ShowViewportDimensions)
            notices.Add(new(PpNoticeKind.Info, CadTexts["ShimWedge.View.ReferenceNeedsDimensions"],
                "Design.ShimWedge.View.ReferenceDimensions"));
        if (_shwViewMode == "print")
            notices.Add(new(PpNoticeKind.Info, CadTexts["ShimWedge.View.PrintNote"],
                "Design.ShimWedge.View.PrintNote"));
        if (_shwDiagnostic is not null)
            notices.Add(new(PpNoticeKind.Warning, CadTexts["ShimWedge.View.DiagnosticNote"],
                "Design.ShimWedge.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure are cleared, so this block never shows a figure.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        // Replaces the "observe" block in the panel.
        panel.SetBlock("observe", block);
    }

    internal static Matrix4x4? ShimWedgeBodyMatrix(
        CadPartSetTemplateInstance instance, ShimWedgeModel model, string mode, int progress,
        CadMeshData? displayed = null, CadRigidPose? frame = null)
    {
        // Path mode slides the body by `pose.S` along the placement's local x direction. S of 0
        // means no transform is returned.
        if (mode == "path")
        {
            var pose = ShimWedgeParameterResolver.PathPose(model, progress);
            if (pose.S == 0) return null;
            var offset = model.Placement.Direction(new CadVector3(pose.S, 0, 0));
            return Matrix4x4.CreateTranslation((float)offset.X, (float)offset.Y, (float)offset.Z);
        }
        // Print mode prefers a supplied mesh with vertices, with its frame or the output's own,
        // over the stored body output.
        if (mode == "print" && instance.Output("body") is { } output)
        {
            var body = (displayed is { Vertices.Length: > 0 } ? output with { Mesh = displayed, PrintFrame = frame ?? output.PrintFrame } : output);
            // An empty mesh gets no print matrix, so the method returns null.
            if (body.Mesh.Vertices.Length > 0)
                return DeviceStandPrintMatrix(body, 0);
        }
        return null;
    }

    internal Dictionary<Guid, Matrix4x4> ShimWedgeObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        // Returns an empty map unless an edit is active, the mode is path or print, and the
        // document has items.
        if (_shwEdit is null || _shwViewMode is not ("path" or "print") || document.Items is null)
            return result;
        var instance = ShimWedgeObservedInstance(document);
        // Only the "home-hardware.shim-wedge" template is handled.
        if (instance is null || instance.TemplateId != "home-hardware.shim-wedge") return result;
        var model = ShimWedgeDisplayedModel(instance);
        if (model is null)
        {
            // The model is not resolved yet: resolution is started and nothing is moved now, so a
            // later call can find a cached model.
            WarmShimWedge(instance.Parameters);
            return result;
        }

        if (!model.HasGeometry) return result;
        if (ShimWedgeBodyMatrix(instance, model, _shwViewMode, _shwProgress, _shwDiagnostic?.Render, _shwDiagnostic?.Pose) is not
            { } bodyDelta) return result;
        var output = instance.Output("body");
        if (output is not { } bodyOutput) return result;
        if (document.Items.FirstOrDefault(i => i.Id == output.ItemId) is not { } item) return result;
        var editWorld = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(editWorld, out var toPlating)) return result;
        var origo = instance.Origin;
        // With row-vector matrices this runs left to right: world to part, shift the instance
        // origin to zero, apply the body delta, shift back, then part to world. The delta
        // therefore acts about the instance origin in part space.
        var full = toPlating * Matrix4x4.CreateTranslation((float)-origo.X, (float)-origo.Y, (float)-origo.Z)
            * bodyDelta * Matrix4x4.CreateTranslation((float)origo.X, (float)origo.Y, (float)origo.Z) * editWorld;
        // Every object of the body output's item gets the same matrix.
        foreach (var obj in document.Objects.Where(x => x.ItemId == bodyOutput.ItemId))
            result[obj.Id] = full;
        return result;
    }
}
