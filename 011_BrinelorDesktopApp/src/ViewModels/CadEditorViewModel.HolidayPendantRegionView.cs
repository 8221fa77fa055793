using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using System.Numerics;
using System.Xml.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    // The last modeling failure of the provider (RFC-0007 §13.10): session state, null while modeling
    // draws the instance.
    private (HolidayPendantModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose>? Placements)? _hpdDiagnostic;

    // Display mode (RFC-0007 §13.10): none of this is a parameter of the instance - the session neither
    // derives a new value from it, nor checkpoints it, nor lets undo revert it (RFC-0003 §14.3).
    private int _hpdProgress;

    // Region anchor (human view §13.12): naming a vocabulary region is not an instruction to output
    // or hide anything; it is only a pointing word the agent can reference with "the <kind> region".
    // viewport hit -> LocateHolidayPendantRegionAt -> panel parameter focus -> vocabulary lookup.
    private string? _hpdRegion;

    public void SetHolidayPendantSection(string section)
    {
        // Section ids outside hole/mid/plane are ignored rather than stored, so _hpdSection always
        // names a known plane id.
        if (_hpdEdit is null || section is not ("hole" or "mid" or "plane"))
            return;
        // Compute the change before assigning so that re-picking the current section in section
        // mode returns early. Otherwise it would force another camera refresh and repaint the
        // panel.
        var changed = _hpdSection != section || _hpdViewMode != "section";
        _hpdSection = section;
        _hpdViewMode = "section";
        if (!changed)
            return;
        OnPropertyChanged(nameof(HolidayPendantSection));
        OnPropertyChanged(nameof(HolidayPendantViewMode));
        RefreshHolidayPendantObservation();
        RefreshHolidayPendantPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleHolidayPendantReference()
    {
        if (_hpdEdit is null)
            return;
        // Cycles 2 -> 1 -> 0 -> 2. Per the chip texts, 0 is hidden, 1 is strong and 2 is faint.
        // Any out-of-range value lands on 2 (faint).
        _hpdReference = _hpdReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(HolidayPendantReferenceLevel));
        OnPropertyChanged(nameof(IsHolidayPendantReferenceShown));
        RefreshHolidayPendantObservation();
        RefreshViewportDimensions();
    }

    public void SetHolidayPendantTranslucent(bool on)
    {
        // Setting the current value is a no-op, so the chip toggle never triggers a needless
        // camera refresh.
        if (_hpdEdit is null || _hpdTranslucent == on)
            return;
        _hpdTranslucent = on;
        OnPropertyChanged(nameof(IsHolidayPendantTranslucent));
        RefreshHolidayPendantObservation();
        SchedulePreviewRefresh(true);
    }

    // Region anchor (human view §13.12): vocabulary region -> parameter dialog group; unknown regions return null.
    private static (string Tab, string Group)? HolidayPendantRegionGroup(string region) => region switch
    {
        "body" => ("shape", "body"),
        "pattern" => ("shape", "pattern"),
        "text" => ("shape", "text"),
        "bridge" => ("shape", "bridge"),
        "engrave" or "emboss" => ("shape", "depth"),
        "hole" => ("hang", "hole"),
        "rope" => ("hang", "rope"),
        _ => null,
    };

    // Region anchor (human view §13.12): the vocabulary regions the current parameters produce.
    private static IReadOnlyList<string> HolidayPendantRegions(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Body and rope are always listed. The other regions appear only while their parameters
        // produce them.
        var r = new List<string> { "body" };
        if (HolidayPendantParameterResolver.PatternSource(values) != "none") r.Add("pattern");
        if (HolidayPendantParameterResolver.TextOn(values)) r.Add("text");
        if (HolidayPendantParameterResolver.Bridges(values).Count > 0) r.Add("bridge");
        if (HolidayPendantParameterResolver.HoleOn(values)) r.Add("hole");
        r.Add("rope");
        return r;
    }

    public void SelectHolidayPendantRegion(string region)
    {
        // Regions without a dialog group are ignored entirely. The anchor, the panel and the
        // status stay unchanged.
        if (_hpdEdit is not null && _hpdPanel is { } panel && HolidayPendantRegionGroup(region) is { } place)
        {
            _hpdRegion = region;
            OnPropertyChanged(nameof(HolidayPendantRegion));
            // If no tab is currently visible, search all tabs so the region still finds its group.
            IEnumerable<TemplateSettingsTabViewModel> tab = panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs;
            var target = tab.FirstOrDefault(t => t.Id == place.Tab);
            if (target != null && panel.SelectedTab != target)
                panel.SelectedTab = target; // observable: the editor gets the selection and syncs its active tab
            // The group is looked up on the selected tab. If the target tab was not found, this
            // searches whatever tab is open and may find nothing.
            var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
            if (group != null)
            {
                group.IsExpanded = true;
                if (group.BlockId is { } block)
                    panel.RevealBlock(block); // §12.5: the domain/section that owns the block is revealed as one
                else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
                {
                    // The group may be waiting for its domain's first active change; set off-then-on (same value is ignored).
                    panel.FocusedFieldId = null;
                    panel.FocusedFieldId = field.Parameter.Id;
                }
            }
            RefreshHolidayPendantPanel(); // the dialog's selection appearance reads this anchor
            RefreshViewportDimensions();
            // The status text is built lazily so it follows a later language switch.
            panel.SetLocalizedStatus(() => CadTexts.Format("HolidayPendant.Host.RegionPicked", CadTexts[$"HolidayPendant.Region.{region}"]));
        }
    }

    // Region anchor (human view §13.12): a viewport hit on a pendant member, taken back into the model's own
    // frame, names the region under the pointer (hole, emboss, engrave, bridge, text/pattern, else body).
    private void LocateHolidayPendantRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Only flat and section views are accepted. Hang and print repose members through
        // HolidayPendantMemberMatrix, so the inverse below would not bring a hit back into the
        // model frame.
        if (_hpdEdit is null || _hpdPanel is null || _hpdViewMode is not ("flat" or "section"))
            return;
        var document = _session.PreviewDocument;
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } itemId
            || !_hpdItemIds.ContainsValue(itemId)
            || document.Items?.FirstOrDefault(i => i.Id == itemId) is not { } item)
            return;
        var instance = HolidayPendantObservedInstance(document);
        var model = HolidayPendantDisplayedModel(instance);
        if (instance is null || model is not { Drawable: true, Body: { } body })
            return;
        // Undo the item's edit pose relative to its source frame. A singular pose cannot be
        // inverted, and the click is dropped rather than mapped to a wrong region.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse))
            return;
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        // Remove the instance origin first, then undo the model placement. The order matters
        // because the placement is applied around the instance origin.
        var p = model.Placement.Inverse().Point(new CadVector3(local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z));
        var q = (p.X, p.Y);
        // Ranks holes by distance to the rim rather than to the centre, so a hit inside a small
        // hole is not beaten by a larger hole whose centre is nearer.
        var nearest = model.Holes
            .Select(h => (Hole: h, Distance: Math.Sqrt((p.X - h.C.Item1) * (p.X - h.C.Item1) + (p.Y - h.C.Item2) * (p.Y - h.C.Item2))))
            .OrderBy(x => x.Distance - x.Hole.R)
            .FirstOrDefault();
        string region;
        // The checks run in priority order, and the first match wins. Holes get 0.3 of slack
        // outside the rim. For example, with R = 2 a hit at distance 2.25 still counts as the
        // hole.
        if (nearest.Hole is not null && nearest.Distance <= nearest.Hole.R + 0.3)
            region = "hole";
        else if (p.Z > body.T + 0.001)
            region = "emboss";
        else if (p.Z < body.T - 0.001 && p.Z > body.T - model.Dp - 0.3 && model.EngravePrims.Any(x => HolidayPendantDomain.PrimIn(x, q)))
            region = "engrave";
        else if (model.Bridges.Any(b => HolidayPendantDomain.PrimIn(b.Prim, q)))
            region = "bridge";
        else if (model.Content.FirstOrDefault(c => HolidayPendantDomain.PrimIn(c.Prim, q)) is { } content)
            region = content.Source == "text" ? "text" : "pattern";
        else
            region = "body";
        SelectHolidayPendantRegion(region);
    }

    // Region anchor (human view §13.12): restore of the mode and display parameters (checkpoint restore,
    // O-016) — must not run the command semantics of the cycle/switch entries.
    private void NormalizeHolidayPendantView(CadPartSetTemplateInstance shown)
    {
        // A region that the current parameters no longer produce is dropped, so the anchor never
        // names a region that is absent from the model.
        if (_hpdRegion is not null && _hpdPanel is not null
            && !HolidayPendantRegions(HolidayPendantValues()).Contains(_hpdRegion))
        {
            _hpdRegion = null;
            OnPropertyChanged(nameof(HolidayPendantRegion));
        }
        // The section cache belongs to the previous geometry and is cleared before the observation
        // and preview are rebuilt.
        _hpdSectionCache.Clear();
        RefreshHolidayPendantObservation();
        SchedulePreviewRefresh(true);
    }

    private void ResetHolidayPendantView()
    {
        // These are the defaults: flat view, progress 0, faint reference, opaque, hole section, no
        // region. Every display property is raised afterwards so bindings match.
        _hpdViewMode = "flat";
        _hpdProgress = 0;
        _hpdReference = 2;
        _hpdTranslucent = false;
        _hpdSection = "hole";
        _hpdRegion = null;
        _hpdSectionCache.Clear();
        OnPropertyChanged(nameof(HolidayPendantViewMode));
        OnPropertyChanged(nameof(HolidayPendantProgress));
        OnPropertyChanged(nameof(HolidayPendantReferenceLevel));
        OnPropertyChanged(nameof(IsHolidayPendantReferenceShown));
        OnPropertyChanged(nameof(IsHolidayPendantTranslucent));
        OnPropertyChanged(nameof(HolidayPendantSection));
        OnPropertyChanged(nameof(HolidayPendantRegion));
    }

    private static string HolidayPendantViewName(string mode) =>
        UiTexts[$"HolidayPendant.View.{(HolidayPendantViewModes.Contains(mode) ? mode : "flat")}"];

    // The current section plane; falls back to the first plane when the id is unknown.
    private static HolidayPendantSectionPlane HolidayPendantCurrentPlane(HolidayPendantModel model, string section)
    {
        var planes = HolidayPendantGenerator.SectionPlanes(model);
        // Requires SectionPlanes to return at least one plane. An unknown id silently shows the
        // first plane.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes[0];
    }

    private void RefreshHolidayPendantObservation()
    {
        if (_hpdPanel is not { } panel || _hpdEdit is not { } edit)
            return;
        // An uncommitted result is shown in preference to the committed instance, so the block
        // describes what the viewport draws.
        var shown = _hpdResult ?? edit.Committed;
        var model = HolidayPendantDisplayedModel(shown);
        // Observation evidence belongs to the dedicated observation block (§13.10 #8) rather than the main notice line.
        var block = HpdBlock("observe");
        // The full displayable mode vocabulary is seen at a glance (CHG-0075); each chip sends its command,
        // and in path mode the step chips jump the progress.
        var chips = new List<DeskPlateChip>();
        chips.AddRange(HolidayPendantViewModes.Select(mode => new DeskPlateChip(HolidayPendantViewName(mode), "", $"Design.HolidayPendant.View.{mode}",
            new RelayCommand(() => SetHolidayPendantViewMode(mode)), mode == _hpdViewMode)));
        if (_hpdViewMode == "path" && model?.Path is not null)
            chips.AddRange(HolidayPendantPaths.Actions
                .Select(a => ((a.Item1, (int)Math.Round(a.Item2))))
                .Select(a => new DeskPlateChip(UiTexts[HolidayPendantArgKey($"seq.{a.Item1}")], a.Item2 + "%",
                    $"Design.HolidayPendant.View.Step.{a.Item1}", new RelayCommand(() => SetHolidayPendantProgress(a.Item2)), _hpdProgress == a.Item2)));
        // Display parameters: reference image and translucency sit with the mode group.
        chips.Add(new DeskPlateChip(CadTexts[_hpdReference == 0 ? "HolidayPendant.View.ReferenceHidden" : _hpdReference == 1 ? "HolidayPendant.View.ReferenceStrong" : "HolidayPendant.View.ReferenceFaint"], "", "Viewport.ReferenceOpacity",
            new RelayCommand(CycleHolidayPendantReference), _hpdReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["HolidayPendant.View.Translucent"], "", "Design.HolidayPendant.View.Translucent",
            new RelayCommand(() => SetHolidayPendantTranslucent(!_hpdTranslucent)), _hpdTranslucent));
        block.Chips = chips;
        var mode = HolidayPendantViewName(_hpdViewMode);
        // States are notices in their own right: facts are neutral, action/state are color (CHG-0075).
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.Rule"], "Design.HolidayPendant.View.Rule") };
        // Notes about paths and sections need a drawable model. A failed model shows only the
        // general rule and the diagnostic warning.
        if (model is { Drawable: true })
        {
            if (_hpdViewMode == "path")
                mode = CadTexts.Format("HolidayPendant.View.CurrentPath", _hpdProgress, HolidayPendantArgumentText(HolidayPendantPaths.At(model.Path!, _hpdProgress).Label));
            if (_hpdViewMode == "section") // section note (CHG-0074): the current section plane and its height
                notices.Add(new(PpNoticeKind.Info,
                    CadTexts.Format($"HolidayPendant.Section.Note.{HolidayPendantCurrentPlane(model, _hpdSection).Id}", HpMm(HolidayPendantCurrentPlane(model, _hpdSection).At)), "Design.HolidayPendant.View.SectionNote"));
            // In path mode, "hit" is an error while "unk" and "touch" are warnings. Outside path
            // mode, only a blocked overall path is reported.
            if (_hpdViewMode == "path" && HolidayPendantPaths.At(model.Path!, _hpdProgress) is { State: "hit" or "unk" or "touch" } state)
                notices.Add(new(state.State == "hit" ? PpNoticeKind.Danger : PpNoticeKind.Warning, CadTexts[$"HolidayPendant.View.PathState.{state.State}"], "Design.HolidayPendant.View.PathState"));
            else if (_hpdViewMode != "path" && HolidayPendantPaths.View(model.Path!, model.Rope).Item1 == "hit")
                notices.Add(new(PpNoticeKind.Warning, HolidayPendantArgumentText(HolidayPendantPaths.GroupSummary(model.Path!)), "Design.HolidayPendant.View.Blocked"));
        }
        // The progress slider is path-only work and lives inside this block.
        if (_hpdViewMode == "path")
        {
            // Reuses the existing progress control across refreshes, so the slider keeps its
            // binding instead of being recreated.
            var progress = block.Progress ??= new DeskPlateProgress("Design.HolidayPendant.View.Progress", SetHolidayPendantProgress);
            progress.Show(_hpdProgress, CadTexts["HolidayPendant.View.ProgressPath"]);
        }
        else
            block.Progress = null;
        block.Lines = [new DeskPlateLine(CadTexts["HolidayPendant.View.Current"], mode, "Design.HolidayPendant.View.Current")];
        if (_hpdReference == 0)
            notices.Add(new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.ReferenceHiddenNote"], "Design.HolidayPendant.View.ReferenceHidden"));
        if (_hpdViewMode == "path")
            notices.Add(new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.PathNote"], "Design.HolidayPendant.View.PathNote"));
        if (_hpdViewMode == "hang")
            notices.Add(new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.HangNote"], "Design.HolidayPendant.View.HangNote"));
        // without viewport dimensions the reference image has no dimensions to honor
        if (!ShowViewportDimensions)
            notices.Add(new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.ReferenceNeedsDimensions"], "Design.HolidayPendant.View.ReferenceDimensions"));
        // Print view hint: one line makes clear that the whole assembly prints flat bottom-down.
        if (_hpdViewMode == "print")
            notices.Add(new(PpNoticeKind.Info, CadTexts["HolidayPendant.View.PrintNote"], "Design.HolidayPendant.View.PrintNote"));
        if (_hpdDiagnostic != null)  // modeling failure (RFC-0007 §13.10): shown as a warning, parameters stay editable
            notices.Add(new(PpNoticeKind.Warning, CadTexts["HolidayPendant.View.DiagnosticNote"], "Design.HolidayPendant.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        // Every figure field is cleared because this block never shows a figure. Leftovers from an
        // earlier SetBlock would otherwise linger.
        block.Figure = null; block.FigureAccent = null; block.FigureDanger = null; block.FigureWarning = null; block.FigureNotice = null; block.FigureMuted = null; block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    // Member placement per view mode: hang turns the member upright and lifts it by half the envelope height,
    // print uses the print-bed placement of the member's mesh; null leaves the member unposed.
    internal static Matrix4x4? HolidayPendantMemberMatrix(CadPartSetTemplateOutput output, HolidayPendantModel model, string mode, int progress) =>
        mode switch
        {
            "hang" when model.EnvelopeSize.Count == 3 =>
                Matrix4x4.CreateRotationX((float)(Math.PI / 2))
                * Matrix4x4.CreateTranslation(0f, 0f, (float)(model.EnvelopeSize[1] / 2)),
            "print" when output.Mesh.Vertices.Length > 0 =>
                DeviceStandPrintMatrix(output, 0),
            _ => null,
        };
}
