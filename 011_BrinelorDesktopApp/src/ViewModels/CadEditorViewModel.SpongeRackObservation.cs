/*
 * Partial view-model logic for observing a sponge rack while its parameters are edited: it keeps
 * session-only view state (observe mode, progress step, reference level, translucency, focused
 * region), fills the panel's "regions" and "observe" blocks, and turns viewport presses into
 * region focus. SpongeRackObservedInstance picks the instance everything else reads, and
 * SpongeRackDisplayedModel prefers the diagnostic model over the cached resolver result.
 * SelectSpongeRackRegionAt maps a world hit into the body's own frame before picking, and
 * SpongeRackObservationTransforms applies a mode-specific body motion in that same frame before
 * mapping back to world. NormalizeSpongeRackView clamps this state after model changes and
 * ResetSpongeRackView restores defaults when a session starts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Localization;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // === Sponge-rack parameter editing & observation ===============
    private const string SpongeRackDefaultViewMode = "use";
    /// <summary>
    /// Step percentage shared by the path and install modes; it selects both the highlighted step
    /// chip and the pose passed to SpongeRackBodyMatrix.
    /// </summary>
    private int _srkProgress;
    /// <summary>
    /// Focused region key, or null when no region is focused; it is only set after the key has been
    /// checked against the current style's regions.
    /// </summary>
    private string? _srkRegion;
    /// <summary>
    /// Id of the item that hosts the rack; presses on objects of any other item are ignored.
    /// </summary>
    private Guid _srkItemId = Guid.Empty;
    /// <summary>
    /// Latest instance result; it is the fallback when the document has no part set with the edited
    /// instance id, and it is preferred over the committed instance on the panel.
    /// </summary>
    private CadPartSetTemplateInstance? _srkResult;

    /// <summary>Cached section figure, keyed by a fingerprint that
    /// starts with the committed body mesh fingerprint.</summary>
    private (string Fingerprint, CadMeshData Mesh)? _srkSectionCache;

    /// <summary>
    /// The instance the current edit is observed on: located in the document by its id, else the last result.
    /// </summary>
    private CadPartSetTemplateInstance? SpongeRackObservedInstance(CadDocument document)
    {
        // With no active edit there is nothing to observe, so callers get null and stop.
        if (_srkEdit is null)
        {
            return null;
        }
        // The document copy comes first so the observation follows what is actually placed;
        // _srkResult covers an instance not yet present in the document.
        return CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == _srkEdit.InstanceId)?.Instance
            ?? _srkResult;
    }

    /// <summary>Enters region focus — from a panel chip or a 3-D pick
    /// (<see cref="SelectSpongeRackRegionAt"/>). Focus reveals the
    /// owning tab + group on the panel (expanding collapsed groups)
    /// and reports the picked region in the status line. Never edits
    /// the model.</summary>
    public void SelectSpongeRackRegion(string region)
    {
        // Both an active edit and a built panel are needed, because focus only changes panel
        // state.
        if (_srkEdit is null || _srkPanel is not { } vm)
        {
            return;
        }

        // A region is accepted only if it has a tab/group place and belongs to the style currently
        // held in the parameter values; otherwise the call does nothing.
        var place = SpongeRackRegionGroup(region);
        if (place is null || !SpongeRackRegions(
                SpongeRackParameterResolver.E(SpongeRackValues(), "style")).Contains(region))
        {
            return;
        }

        // The field is set and announced before the panel refresh below, so the rebuilt region
        // chips mark the new region as active.
        _srkRegion = region;
        OnPropertyChanged(nameof(SpongeRackRegion));

        // Visible tabs are searched when any exist, with the full tab list as the fallback for an
        // empty visible list.
        var tab = (vm.VisibleTabs.Count > 0 ? vm.VisibleTabs : vm.Tabs)
            .FirstOrDefault(t => t.Id == place.Value.Tab);
        if (tab is not null && vm.SelectedTab != tab)
        {
            vm.SelectedTab = tab;
        }
        // The group is looked up on whichever tab ends up selected, so a missing tab leaves the
        // search on the current tab.
        var group = vm.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Value.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } block)
            {
                vm.RevealBlock(block);
            }
        }
        // Rebuilds the panel so the region chip's active state matches _srkRegion.
        RefreshSpongeRackPanel();

        // The status is passed as a lambda, so the text can be formatted again with the current
        // language.
        vm.SetLocalizedStatus(() => CadTexts.Format("SpongeRack.Host.RegionPicked",
            CadTexts["SpongeRack.Region." + region]));
    }

    /// <summary>Main-shell entry for a host press: only the sponge-rack
    /// editing session acts, only in Use/Section, only on the sponge
    /// rack's own meshes, and no document/camera/model mutation
    /// happens. The hit point is inverse-placed into body-local space
    /// and picked per region in that space, so the answer does not
    /// depend on how the workspace displays the rack.</summary>
    private void SelectSpongeRackRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Picking is limited to the Use and Section modes; in the other modes the body is shown
        // moved by SpongeRackObservationTransforms, so the body-frame lookup below would not match
        // what was pressed.
        if (_srkEdit is null || _srkPanel is null || _srkViewMode is not ("use" or "section"))
        {
            return;
        }

        var document = _session.PreviewDocument;
        var hostedAtPress = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // The pressed object must belong to the rack's own item, and that item must still be in
        // the preview document.
        if (hostedAtPress != _srkItemId
            || document.Items?.FirstOrDefault(i => i.Id == _srkItemId) is not { } item)
        {
            return;
        }
        var instance = SpongeRackObservedInstance(document);
        // The diagnostic model, when present, wins over the cached resolver result, as in
        // SpongeRackDisplayedModel.
        var model = _srkDiagnostic?.Model
            ?? (instance is null ? null : SpongeRackParameterResolver.TryCached(instance.Parameters));
        if (instance is null || model is null || !model.HasGeometry)
        {
            return;
        }

        // Body-private placement (EditPose ∘ SourceFrame⁻¹) maps world →
        // the body's own frame; the region lookup resolves there.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse))
        {
            return;
        }
        // Under the row-vector convention of System.Numerics, the inverted placement takes the
        // world hit into the body frame; subtracting the instance origin then gives coordinates
        // relative to the instance.
        var local = Vector3.Transform(new Vector3(
            (float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        var point = new CadVector3(
            local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z);

        // Nearest-piece search: a piece counts only within 0.6 of the point and with a region tag;
        // because the comparison is strict, the first piece found keeps a tie.
        string? best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var part in model.Parts)
        {
            foreach (var solid in part.Pieces)
            {
                var distance = SpongeRackPieceDistance(solid, point);
                if (distance <= 0.6 && distance < bestDistance
                    && SpongeRackRegionOf(part.Tag) is { } region)
                {
                    best = region;
                    bestDistance = distance;
                }
            }
        }
        // When no piece qualifies, the press is dropped and the current focus stays.
        if (best is not null)
        {
            SelectSpongeRackRegion(best);
        }
    }

    /// <summary>
    /// Treats the solid as the intersection of its half-spaces Normal·p ≤ D and returns the largest
    /// excess over any plane, clamped at zero so points inside give 0; for the planes x ≤ 1 and −x
    /// ≤ 0, the point x = 1.4 gives max(0.4, −1.4) = 0.4.
    /// </summary>
    private static double SpongeRackPieceDistance(SpongeRackSolid solid, CadVector3 p)
    {
        var worst = double.NegativeInfinity;
        foreach (var plane in solid.Planes)
        {
            worst = Math.Max(worst,
                plane.Normal.X * p.X + plane.Normal.Y * p.Y + plane.Normal.Z * p.Z - plane.D);
        }
        return Math.Max(0, worst);
    }

    /// <summary>Clamps session-only observation state after a model
    /// change (a style switch changes the available modes/regions)
    /// and schedules a preview refresh. Never auto-picks a region;
    /// never writes the model.</summary>
    private void NormalizeSpongeRackView(CadPartSetTemplateInstance? shown)
    {
        // Mode and region are clamped only when a displayed style is known; with no style both
        // stay unchanged.
        var style = SpongeRackDisplayedStyle(shown);
        if (style is not null)
        {
            // An unavailable mode falls back to the default through the setter, so its own side
            // effects run as well.
            if (!SpongeRackViewModes(style).Contains(_srkViewMode))
            {
                SetSpongeRackViewMode(SpongeRackDefaultViewMode);
            }
            if (_srkRegion is { } region && !SpongeRackRegions(style).Contains(region))
            {
                _srkRegion = null;
                OnPropertyChanged(nameof(SpongeRackRegion));
            }
        }
        // The section figure is kept only while its fingerprint starts with the current body mesh
        // fingerprint; a changed body mesh drops it so it is rebuilt.
        if (_srkSectionCache is { } cached
            && shown?.Output("body") is { } body
            && !cached.Fingerprint.StartsWith(body.MeshFingerprint, StringComparison.Ordinal))
        {
            _srkSectionCache = null;
        }
        // Called after every normalization, whether or not any state changed.
        SchedulePreviewRefresh(true);
    }

    /// <summary>Host bind (session start): the session-only
    /// observation state returns to Use/0/35 and no region is focused
    /// — never a cross-session memory.</summary>
    private void ResetSpongeRackView()
    {
        // Reference 35 is the standard level; the observation chip shows 70 as strong and 0 as
        // hidden.
        _srkViewMode = SpongeRackDefaultViewMode;
        _srkProgress = 0;
        _srkReference = 35;
        _srkTranslucent = false;
        _srkRegion = null;
        _srkSectionCache = null;
        // Each affected property is announced, including the derived reference-shown flag, so
        // bindings update in one pass.
        OnPropertyChanged(nameof(SpongeRackViewMode));
        OnPropertyChanged(nameof(SpongeRackProgress));
        OnPropertyChanged(nameof(SpongeRackReferenceLevel));
        OnPropertyChanged(nameof(IsSpongeRackReferenceShown));
        OnPropertyChanged(nameof(IsSpongeRackTranslucent));
        OnPropertyChanged(nameof(SpongeRackRegion));
    }

    // --- panel blocks (the panel is built on PpControlDeck) -----------

    private void RefreshSpongeRackRegions(TemplateSettingsViewModel vm, string style)
    {
        // Chip keys are the region ids; each chip focuses its region and is active only when it
        // matches _srkRegion.
        var block = SrkBlock("regions");
        block.Chips = [.. SpongeRackRegions(style).Select(region => new DeskPlateChip(
                CadTexts["SpongeRack.Region." + region], "", "Design.SpongeRack.Region." + region,
                new RelayCommand(() => SelectSpongeRackRegion(region)), region == _srkRegion))];
        // The block's lines, actions, figure and captions are all cleared, so it shows only chips
        // and the rule notice.
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["SpongeRack.Region.Rule"], "Design.SpongeRack.Region.Rule")];
        vm.SetBlock("regions", block);
    }

    /// <summary>
    /// Rebuilds the "observe" block from the current mode, step, reference level and translucency,
    /// plus the displayed model when one is available.
    /// </summary>
    private void RefreshSpongeRackObservation()
    {
        if (_srkPanel is not { } vm || _srkEdit is not { } edit)
        {
            return;
        }
        // The latest result is shown when present, otherwise the committed instance; the style for
        // modes falls back to the parameter value when that instance yields none.
        var displayed = _srkResult ?? edit.Committed;
        var availableModes = SpongeRackViewModes(
            SpongeRackDisplayedStyle(displayed)
            ?? SpongeRackParameterResolver.E(SpongeRackValues(), "style"));

        var block = SrkBlock("observe");
        // Automation ids map each mode to a fixed viewport name, with any unlisted mode mapped to
        // Use.
        var chips = availableModes.Select(mode => new DeskPlateChip(
            CadTexts["SpongeRack.View." + mode],
            "",
            "Viewport.ObserveMode." + mode switch
            {
                "section" => "Section",
                "path" => "Path",
                "install" => "Install",
                "print" => "Print",
                _ => "Use",
            },
            new RelayCommand(() => SetSpongeRackViewMode(mode)),
            mode == _srkViewMode)).ToList();
        // Path and install modes add step chips, a progress bar and a process-dimensions notice.
        var isPath = _srkViewMode == "path";
        var showsSteps = isPath || _srkViewMode == "install";
        if (showsSteps)
        {
            chips.AddRange((_srkViewMode == "path"
                    ? SpongeRackPathSteps
                    : SpongeRackInstallSteps).Select(step => new DeskPlateChip(
                        step + "%",
                        "",
                        "Design.SpongeRack.View.Step." + step,
                        new RelayCommand(() => SetSpongeRackProgress(step)),
                        _srkProgress == step)));
        }
        // One chip cycles the reference level: its label is strong at 70, standard for any other
        // positive level and hidden at 0, and it is active whenever the level is above zero.
        chips.Add(new DeskPlateChip(
            _srkReference > 0
                ? CadTexts[_srkReference == 70 ? "SpongeRack.View.ReferenceStrong" : "SpongeRack.View.ReferenceStandard"]
                : CadTexts["SpongeRack.View.ReferenceHidden"],
            "", "Viewport.ReferenceOpacity", new RelayCommand(CycleSpongeRackReference), _srkReference > 0));
        chips.Add(new DeskPlateChip(
            CadTexts["SpongeRack.View.Translucent"], "", "Design.SpongeRack.View.Translucent",
            new RelayCommand(() => SetSpongeRackTranslucent(!_srkTranslucent)), _srkTranslucent));
        block.Chips = chips;

        // The current-value line starts as the mode name and is replaced by a step description
        // only when the model has geometry; install uses the hang label for style S02 and the
        // screw label for every other style.
        var observed = SpongeRackDisplayedModel(displayed);
        var currentValue = CadTexts["SpongeRack.View." + _srkViewMode];
        if (observed is { HasGeometry: true })
        {
            if (_srkViewMode == "path")
            {
                currentValue = CadTexts.Format("SpongeRack.View.CurrentPath",
                    _srkProgress, SpongeRackPathLabel(observed, _srkProgress));
            }
            else if (_srkViewMode == "install" && observed.Style == "S02")
            {
                currentValue = CadTexts.Format("SpongeRack.View.CurrentHang",
                    _srkProgress, SpongeRackHangLabel(observed, _srkProgress));
            }
            else if (_srkViewMode == "install")
            {
                currentValue = CadTexts.Format("SpongeRack.View.CurrentScrew",
                    _srkProgress, SpongeRackScrewLabel(_srkProgress));
            }
        }
        if (showsSteps)
        {
            // The progress control is created once and reused while steps are shown, and removed
            // in the other modes.
            block.Progress ??= new DeskPlateProgress(
                "Design.SpongeRack.View.Progress", SetSpongeRackProgress);
            block.Progress.Show(_srkProgress, CadTexts[_srkViewMode == "path"
                ? "SpongeRack.View.ProgressPath"
                : "SpongeRack.View.ProgressInstall"]);
        }
        else
        {
            block.Progress = null;
        }
        block.Lines = [new DeskPlateLine(
            CadTexts["SpongeRack.View.Current"], currentValue, "Design.SpongeRack.View.Current")];
        // The rule notice always comes first; the notices after it depend on the mode, the
        // reference level, the dimensions toggle and the presence of a diagnostic.
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["SpongeRack.View.Rule"], "Design.SpongeRack.View.Rule"),
        };
        if (_srkViewMode == "path" && observed?.PathCheck is { } pathCheck)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts.Format("SpongeRack.View.PathSamples", pathCheck.Samples),
                "Design.SpongeRack.View.Samples"));
        }
        if (_srkViewMode == "path" && observed is not null && !observed.SpongeOn)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.PathNoSponge"], "Design.SpongeRack.View.PathNoSponge"));
        }
        if (_srkViewMode == "install" && observed?.HangCheck is { } hangCheck)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts.Format("SpongeRack.View.HangSamples", hangCheck.Samples),
                "Design.SpongeRack.View.Samples"));
        }
        if (showsSteps)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.ProcessDimensions"], "Design.SpongeRack.View.ProcessDimensions"));
        }
        if (_srkViewMode == "section")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.SectionNote." + (observed?.Style ?? "S01")],
                "Design.SpongeRack.View.SectionNote"));
        }
        if (_srkReference == 0)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.ReferenceHiddenNote"], "Design.SpongeRack.View.ReferenceHidden"));
        }
        if (!ShowViewportDimensions)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.ReferenceNeedsDimensions"],
                "Design.SpongeRack.View.ReferenceDimensions"));
        }
        if (_srkViewMode == "print")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["SpongeRack.View.PrintNote"], "Design.SpongeRack.View.PrintNote"));
        }
        // A diagnostic produces the only warning-level notice in this block.
        if (_srkDiagnostic is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["SpongeRack.View.DiagnosticNote"], "Design.SpongeRack.View.Diagnostic"));
        }
        block.Notices = notices;
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        vm.SetBlock("observe", block);
    }

    /// <summary>
    /// Returns the body-frame motion for a mode, or null for none: install on style S02 translates
    /// by the hang pose at the given step, and print uses the device print matrix.
    /// </summary>
    internal static Matrix4x4? SpongeRackBodyMatrix(
        CadPartSetTemplateInstance instance,
        SpongeRackModel model,
        string mode,
        int progress,
        CadMeshData? displayed = null)
    {
        if (mode == "install" && model.Style == "S02")
        {
            var pose = model.HangPose(progress);
            return Matrix4x4.CreateTranslation(
                (float)pose.Move.X,
                (float)pose.Move.Y,
                (float)pose.Move.Z);
        }
        if (mode == "print" && instance.Output("body") is { } committed)
        {
            // For print, a non-empty displayed mesh replaces the committed mesh so the print
            // placement is worked out from the geometry on screen.
            var source = displayed is { Vertices.Length: > 0 }
                ? committed with { Mesh = displayed }
                : committed;
            // A body with no vertices yields no print matrix, so null is returned.
            if (source.Mesh.Vertices.Length != 0)
            {
                return DeviceStandPrintMatrix(source, 0);
            }
        }
        return null;
    }

    /// <summary>
    /// Diagnostic model first; otherwise the resolver cache for the instance parameters, which
    /// gives null for a missing instance.
    /// </summary>
    private SpongeRackModel? SpongeRackDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _srkDiagnostic?.Model
        ?? (instance is null ? null : SpongeRackParameterResolver.TryCached(instance.Parameters));

    /// <summary>
    /// Builds per-object world transforms for the body in install and print modes; every other case
    /// yields an empty map, which leaves the objects where they are.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> SpongeRackObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        if (_srkEdit is null
            || _srkViewMode is not ("install" or "print")
            || document.Items is null)
        {
            return result;
        }

        var instance = SpongeRackObservedInstance(document);
        // Only the sponge-rack template is moved here; other part sets give an empty map.
        if (instance is null || instance.TemplateId != "kitchen-bath.sponge-rack")
        {
            return result;
        }
        var observedModel = SpongeRackDisplayedModel(instance);
        // With no cached model yet, the resolver is warmed and nothing moves on this pass.
        if (observedModel is null)
        {
            WarmSpongeRack(instance.Parameters);
            return result;
        }
        if (!observedModel.HasGeometry
            || SpongeRackBodyMatrix(
                instance,
                observedModel,
                _srkViewMode,
                _srkProgress,
                _srkDiagnostic?.Mesh) is not { } observedTransform)
        {
            return result;
        }

        var output = instance.Output("body");
        var item = document.Items.FirstOrDefault(i => i.Id == output?.ItemId);
        if (output is null || item is null)
        {
            return result;
        }
        // Same body-private placement as in picking; if it cannot be inverted, no transform is
        // produced.
        var committedToWorld = PoseMatrix(
            item.EditPose.Compose(item.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(committedToWorld, out var worldToCommitted))
        {
            return result;
        }

        var origin = instance.Origin;
        // Read left to right as row vectors: world to body frame, shift the instance origin to
        // zero, apply the mode motion, shift back, then body frame to world, so the motion happens
        // about the instance origin.
        var transform = worldToCommitted
            * Matrix4x4.CreateTranslation(
                (float)-origin.X,
                (float)-origin.Y,
                (float)-origin.Z)
            * observedTransform
            * Matrix4x4.CreateTranslation(
                (float)origin.X,
                (float)origin.Y,
                (float)origin.Z)
            * committedToWorld;
        // Every document object of the body's item gets the same transform.
        foreach (var source in document.Objects.Where(
                     x => x.ItemId == output.ItemId))
        {
            result[source.Id] = transform;
        }
        return result;
    }
}
