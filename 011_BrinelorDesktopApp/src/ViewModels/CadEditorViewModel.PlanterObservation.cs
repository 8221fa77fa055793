/*
 * Keeps and changes how a planter under edit is shown: view mode, path progress, reference level,
 * section plane, translucency and picked region. While no edit is in progress (_plnEdit is null),
 * every public setter does nothing and the read-only properties report defaults. Setters that
 * change state raise property changes and rebuild the panel's "observe" block through
 * RefreshPlanterObservation; most also schedule a preview refresh and recompute viewport
 * dimensions. The displayed model is the diagnostic source if there is one, otherwise the observed
 * instance's saved model, and NormalizePlanterView brings stored state back in line with it.
 * PlanterEvidenceWhy separately turns a PlanterEvidence into one localized explanation.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Zobrazovací stav pozorování květináče: režim pohledu, průběh cesty, reference,
/// výsek, průhlednost a vybraná oblast.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Last result instance; used when the preview document holds no part set with the edit's
    /// instance id, and preferred over the committed instance in RefreshPlanterObservation.
    /// </summary>
    private CadPartSetTemplateInstance? _plnResult;
    /// <summary>
    /// Stored flag; IsPlanterTranslucent reports it only while an edit exists.
    /// </summary>
    private bool _plnTranslucent;

    /// <summary>
    /// Builds up to four clauses (grouped changes, missing conditions, broken arguments, a
    /// check-rule note) and joins them with the clause separator; evidence with none of these
    /// yields an empty string.
    /// </summary>
    internal static string PlanterEvidenceWhy(PlanterEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = UiTexts["StorageLabel.Rules.NameSeparator"];
        var lines = new List<string>();
        // One line per change group: the group name followed by its changes, each formatted from
        // its condition name and shown From and To values, joined by the name separator.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
            lines.Add(UiTexts.Format("Planter.Evidence.GroupChange",
                UiTexts[PlanterConditionGroupKey(group.Key)],
                string.Join(parts, group.Select(c => UiTexts.Format("Planter.Evidence.Change",
                    UiTexts[PlanterConditionKey(c.Key)],
                    PlanterEvidenceShow(c.Key, c.From), PlanterEvidenceShow(c.Key, c.To))))));
        var body = new List<string>();
        if (lines.Count > 0)
            body.Add(UiTexts.Format("Planter.Evidence.Changes", string.Join(UiTexts["Planter.Arg.ClauseSeparator"], lines)));
        if (evidence.Missing.Count > 0)
            body.Add(UiTexts.Format("Planter.Evidence.Missing", string.Join(parts,
                evidence.Missing.Select(m => UiTexts[PlanterConditionKey(m.Item1)]))));
        if (evidence.Broken.Length > 0)
            body.Add(PlanterArgumentText(evidence.Broken));
        // The `or` patterns bind only to State, so this reads: kind "ck", state
        // record/stale/incomplete, and CheckRule not 1; a null CheckRule also passes and gets the
        // "missing" wording, both naming 1 as the expected rule.
        if (evidence.Kind == "ck" && evidence.State is "record" or "stale" or "incomplete"
            && evidence.CheckRule != 1)
            body.Add(evidence.CheckRule is { } rule
                ? UiTexts.Format("Planter.Evidence.CheckRule", rule, 1)
                : UiTexts.Format("Planter.Evidence.CheckRuleMissing", 1));
        return string.Join(UiTexts["Planter.Arg.ClauseSeparator"], body);
    }

    /// <summary>
    /// Sentinel tokens are checked first, so they never reach truncation or number formatting; for
    /// example "#raw:abc" shows "abc" inside the raw format.
    /// </summary>
    private static string PlanterEvidenceShow(string key, string? token)
    {
        if (token is null) return UiTexts["Planter.Arg.ev.notSaved"];
        if (token == "#na") return UiTexts["Planter.Arg.ev.na"];
        // "#unk" wording depends on the key: geo.* keys read as no geometry, "r.hz" as
        // unspecified, any other as unknown.
        if (token == "#unk")
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) ? "Planter.Arg.ev.noGeo"
                : key == "r.hz" ? "Planter.Arg.ev.unspecified" : "Planter.Arg.ev.unk"];
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
            return UiTexts.Format("Planter.Arg.ev.raw", token[5..]);
        // Geometry keys and "x.fit" show at most their first 8 characters, so a 12-character token
        // is cut to 8.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key == "x.fit")
            return token.Length > 8 ? token[..8] : token;
        if (token == "true") return UiTexts["Planter.Arg.ev.yes"];
        if (token == "false") return UiTexts["Planter.Arg.ev.no"];
        // Numeric keys go through the resolver, the listed choice keys map to their choice names,
        // and anything else is shown as stored.
        if (PlanterTemplateDefinition.NumberKeys.Contains(key))
            return PlanterParameterResolver.RecordShow(key, token);
        return key switch
        {
            "style" or "r.src" or "d.pr" or "d.ps" or "t.sh" or "r.sh" or "o.pp" or "o.pt"
                or "pr.mat" or "as.mat" or "ev.mat" => PlanterChoiceName(key, token),
            _ => token,
        };
    }

    /// <summary>
    /// Chip order in the panel follows this list, and SetPlanterViewMode rejects any mode not in
    /// it.
    /// </summary>
    public static IReadOnlyList<string> PlanterViewModes { get; } =
        ["assembly", "bare", "print", "explode", "path", "section"];

    /// <summary>
    /// Without an edit these report the defaults (assembly, level 2, reference shown, not
    /// translucent, no region) whatever the fields hold.
    /// </summary>
    public string PlanterViewMode => _plnEdit is null ? "assembly" : _plnViewMode;
    public int PlanterProgress => _plnProgress;
    /// <summary>
    /// Levels as labelled in RefreshPlanterObservation: 2 faint, 1 strong, 0 hidden.
    /// </summary>
    public int PlanterReferenceLevel => _plnEdit is null ? 2 : _plnReference;
    public bool IsPlanterReferenceShown => _plnEdit is null || _plnReference > 0;
    public bool IsPlanterTranslucent => _plnEdit is not null && _plnTranslucent;
    public string PlanterSection => _plnSection;
    public string? PlanterRegion => _plnEdit is null ? null : _plnRegion;

    /// <summary>
    /// Pozorovaná instance: v dokumentu ta s id rozpracované úpravy,
    /// jinak poslední výsledek (<see cref="_plnResult"/>).
    /// </summary>
    private CadPartSetTemplateInstance? PlanterObservedInstance(CadDocument document)
    {
        // Without an edit this returns null even when _plnResult is set; the field is read once
        // into a local for the lambda.
        var edit = _plnEdit;
        if (edit is null) return null;
        return CadDesignSession.LocatePartSets(document)
                   .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
               ?? _plnResult;
    }

    /// <summary>
    /// Zobrazený model: nejdřív model diagnostiky, jinak uložený model instance
    /// (<see cref="PlanterSavedModel"/>).
    /// </summary>
    private PlanterModel? PlanterDisplayedModel(CadPartSetTemplateInstance? instance)
        => _plnDiagnostic?.Source ?? (instance is null ? null : PlanterSavedModel(instance));

    public void SetPlanterViewMode(string mode)
    {
        // Unknown modes and re-selecting the current mode are ignored.
        if (_plnEdit is null || _plnViewMode == mode
            || !PlanterViewModes.Contains(mode)) return;
        // Entering path mode restarts progress at 0, which is why PlanterProgress is raised as
        // well.
        if (mode == "path") _plnProgress = 0;
        _plnViewMode = mode;
        OnPropertyChanged(nameof(PlanterViewMode));
        OnPropertyChanged(nameof(PlanterProgress));
        RefreshPlanterObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPlanterProgress(int progress)
    {
        if (_plnEdit is null) return;
        // Clamps to 0..100, e.g. 140 becomes 100 and -5 becomes 0.
        int value = Math.Clamp(progress, 0, 100);
        // Returns early only when already in path mode at that value; from another mode an equal
        // value still switches to path.
        if (_plnViewMode == "path" && _plnProgress == value) return;
        _plnProgress = value;
        _plnViewMode = "path";
        OnPropertyChanged(nameof(PlanterProgress));
        OnPropertyChanged(nameof(PlanterViewMode));
        RefreshPlanterObservation();
        // The panel is refreshed too, since the active step chip depends on progress.
        RefreshPlanterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPlanterSection(string section)
    {
        // Only "mid", "floor" and "foot" are accepted.
        if (_plnEdit is null
            || section is not ("mid" or "floor" or "foot")) return;
        // Dostupnost výseku jde z výsečních rovin právě zobrazeného modelu;
        // bez modelu projde každý výsek.
        var viewed = PlanterDisplayedModel(PlanterObservedInstance(_session.PreviewDocument));
        // True when a model is shown and none of its planes carries this id; the request is then
        // dropped.
        bool taken = viewed is not null
                     && PlanterGenerator.SectionPlanes(viewed).All(p => p.Id != section);
        if (taken) return;
        // Computed before assigning, so re-selecting the current section in section mode raises
        // nothing.
        bool changed = _plnSection != section || _plnViewMode != "section";
        _plnSection = section;
        _plnViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(PlanterSection));
        OnPropertyChanged(nameof(PlanterViewMode));
        RefreshPlanterObservation();
        RefreshPlanterPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CyclePlanterReference()
    {
        if (_plnEdit is null) return;
        // Cycles 2 → 1 → 0 → 2; any other value goes to 2.
        _plnReference = _plnReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(PlanterReferenceLevel));
        OnPropertyChanged(nameof(IsPlanterReferenceShown));
        RefreshPlanterObservation(); RefreshViewportDimensions();
    }

    public void SetPlanterTranslucent(bool on)
    {
        if (_plnEdit is null || _plnTranslucent == on) return;
        _plnTranslucent = on;
        OnPropertyChanged(nameof(IsPlanterTranslucent));
        RefreshPlanterObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Maps a region to the panel tab id and group id holding its settings; unknown regions give
    /// null, which SelectPlanterRegion ignores.
    /// </summary>
    private static (string id, string block)? PlanterRegionGroup(string region)
        => region switch
        {
            "cavity" => ("shape", "main"),
            "foot" => ("shape", "foot"),
            "hole" => ("drain", "hole"),
            "tray" => ("drain", "tray"),
            "water" => ("drain", "water"),
            "ref" => ("drain", "ref"),
            _ => null
        };

    /// <summary>
    /// Tray style offers tray, ref and water; any other style offers five regions without "ref".
    /// </summary>
    private static IReadOnlyList<string> PlanterRegions(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => PlanterParameterResolver.IsTray(values)
            ? ["tray", "ref", "water"] : ["cavity", "foot", "hole", "tray", "water"];

    public void SelectPlanterRegion(string region)
    {
        // Needs an edit, a panel and a region known to PlanterRegionGroup.
        if (_plnEdit is not { } edit || _plnPanel is not { } panel
            || PlanterRegionGroup(region) is not { } place) return;
        _plnRegion = region;
        OnPropertyChanged(nameof(PlanterRegion));
        // Přepne záložku a rozbalí skupinu, které vybraná oblast patří.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == place.id);
        if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab)) panel.SelectedTab = tab;
        // The group is looked up in the selected tab, which is the one just chosen when a matching
        // tab was found.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.block);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } block) panel.RevealBlock(block);
        }
        RefreshPlanterPanel();
        RefreshViewportDimensions();
        // Status is passed as a delegate producing the localized text rather than a fixed string.
        panel.SetLocalizedStatus(() => CadTexts.Format("Planter.Host.RegionPicked", CadTexts["Planter.Region." + region]));
    }

    /// <summary>
    /// Z bodu zásahu v pohledu určí oblast květináče (noha, otvor, dutina, miska) a vybere ji.
    /// </summary>
    private void LocatePlanterRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_plnEdit is null || _plnPanel is null) return;
        // Picking works only in assembly, section and bare modes.
        if (_plnViewMode is not ("assembly" or "section" or "bare")) return;
        var document = _session.PreviewDocument;
        // Chain hit object → item id → instance id (reverse lookup in _plnItemIds) → document
        // item; any missing link aborts.
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } itemId
            || _plnItemIds.FirstOrDefault(u => u.Value == itemId).Key is not { } instanceId
            || document.Items?.FirstOrDefault(i => i.Id == itemId) is not { } item) return;
        var shown = PlanterObservedInstance(document);
        var model = PlanterDisplayedModel(shown);
        // Needs an observed instance and a displayed model with a tray; otherwise nothing is
        // picked.
        if (shown is null || model is null || model.Tray is null) return;
        // A hit on the part registered as "tray" selects the tray without any geometry test.
        if (instanceId == "tray") { SelectPlanterRegion("tray"); return; }
        if (model.Pot is not { } pot) return;                                  // tělo bez skutečné nádoby: nejsou v ní vnitřní oblasti
        // Item-to-model pose is the edit pose composed with the inverse source frame; its inverted
        // matrix maps the viewport hit back to model space, and a singular matrix aborts.
        var item2model = item.EditPose.Compose(item.SourceFrame.Inverse());
        if (!Matrix4x4.Invert(PoseMatrix(item2model), out var model2item)) return;
        var m = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), model2item);
        // Removes the instance origin and then undoes the model placement, giving planter-local
        // coordinates.
        var local = model.Placement.Inverse().Point(new CadVector3(
            m.X - shown.Origin.X, m.Y - shown.Origin.Y, m.Z - shown.Origin.Z));
        // zN is height above the pot's seating level. Below it (1e-6 tolerance) is foot; at or
        // under pot.Bottom and within radius + 0.5 of a hole centre horizontally is hole; else
        // cavity. Example: hole radius 3 at (0,0), hit at (3.2,0) with zN 1 and Bottom 2 gives
        // distance 3.2 ≤ 3.5, so hole.
        double seating = model.PotShift - model.SeatOffset;
        double zN = local.Z - seating;
        string region = zN < -1e-6 ? "foot"
            : zN <= pot.Bottom + 1e-6
              && pot.Holes.Any(h => Math.Sqrt((local.X - h.Center.X) * (local.X - h.Center.X)
                                              + (local.Y - h.Center.Y) * (local.Y - h.Center.Y)) <= h.Radius + 0.5)
                ? "hole" : "cavity";
        SelectPlanterRegion(region);
    }

    /// <summary>
    /// Srovná zobrazovací stav se zobrazeným modelem: bez nádoby vrátí rozložený pohled
    /// na sestavu, nedostupný výsek na střed a neplatnou oblast zruší.
    /// </summary>
    private void NormalizePlanterView(CadPartSetTemplateInstance? shown)
    {
        // Only a displayed model with a tray corrects state; otherwise only the cache and
        // refreshes below run.
        if (PlanterDisplayedModel(shown) is { Tray: not null } model)
        {
            if (model.Pot is null && _plnViewMode == "explode")
            { _plnViewMode = "assembly"; OnPropertyChanged(nameof(PlanterViewMode)); }
            if (PlanterGenerator.SectionPlanes(model).All(p => p.Id != _plnSection))
            { _plnSection = "mid"; OnPropertyChanged(nameof(PlanterSection)); }
            // A one-entry style dictionary lets PlanterRegions decide tray or not from the model's
            // style, clearing a region that style does not offer.
            if (_plnRegion is { } pickedRegion
                && !PlanterRegions(new Dictionary<string, TemplateParameterValue>
                    { ["style"] = new TemplateEnumValue(model.Style) })
                    .Contains(pickedRegion))
            { _plnRegion = null; OnPropertyChanged(nameof(PlanterRegion)); }
        }
        // Cleared on every call, whether or not any state changed above.
        _plnSectionCache.Clear();
        RefreshPlanterObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Restores the same defaults the properties report without an edit and raises all of them, but
    /// rebuilds neither the panel nor the preview.
    /// </summary>
    private void ResetPlanterView()
    {
        _plnViewMode = "assembly"; _plnProgress = 0; _plnReference = 2;
        _plnTranslucent = false; _plnSection = "mid"; _plnRegion = null;
        _plnSectionCache.Clear();
        OnPropertyChanged(nameof(PlanterViewMode));
        OnPropertyChanged(nameof(PlanterProgress));
        OnPropertyChanged(nameof(PlanterReferenceLevel));
        OnPropertyChanged(nameof(IsPlanterReferenceShown));
        OnPropertyChanged(nameof(IsPlanterTranslucent));
        OnPropertyChanged(nameof(PlanterSection));
        OnPropertyChanged(nameof(PlanterRegion));
    }

    /// <summary>
    /// Unknown modes get the assembly label.
    /// </summary>
    private static string PlanterViewName(string mode)
        => UiTexts["Planter.View." + (PlanterViewModes.Contains(mode) ? mode : "assembly")];

    private static PlanterSectionPlane PlanterCurrentPlane(PlanterModel model, string section)
    {
        var planes = PlanterGenerator.SectionPlanes(model);
        // Falls back to the first plane; planes[0] throws if the model yields none.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes[0];
    }

    /// <summary>
    /// Obnoví blok pozorování v panelu: přepínače pohledu, kroky cesty, reference
    /// a průhlednost, aktuální pohled a upozornění.
    /// </summary>
    private void RefreshPlanterObservation()
    {
        if (_plnPanel is null || _plnEdit is null) return;
        // Uses _plnResult, else the committed instance, not the preview-document lookup of
        // PlanterObservedInstance.
        var instance = _plnResult ?? _plnEdit.Committed;
        var model = PlanterDisplayedModel(instance);
        var block = PlnBlock("observe");
        var chips = new List<DeskPlateChip>();
        // Explode and path chips are hidden only when a model exists without a pot; with no model
        // they appear.
        foreach (var mode in PlanterViewModes.Where(mode =>
            mode is not ("explode" or "path") || model is null || model.Pot is not null))
            chips.Add(new DeskPlateChip(PlanterViewName(mode), "", "Design.Planter.View." + mode,
                new RelayCommand(() => SetPlanterViewMode(mode)), mode == _plnViewMode));
        // In path mode with pot and path, four step chips show each action's progress rounded
        // (37.6 becomes 38); clicking jumps there, and a chip is active when progress equals it
        // exactly.
        if (_plnViewMode == "path" && model is { Pot: not null, Path: not null })
            chips.AddRange(new[] { "exit", "mid", "seat", "out" }
                .Select(a => (id: a, progress: (int)Math.Round(model.ActionProgress(a))))
                .Select(a => new DeskPlateChip(CadTexts["Planter.Arg.action." + a.id],
                    $"{a.progress}%", "Design.Planter.View.Step." + a.id,
                    new RelayCommand(() => SetPlanterProgress(a.progress)),
                    _plnProgress == a.progress)));
        // Label names the current level; the chip is active unless the reference is hidden.
        chips.Add(new DeskPlateChip(CadTexts[_plnReference switch
        {
            0 => "Planter.View.ReferenceHidden",
            1 => "Planter.View.ReferenceStrong",
            _ => "Planter.View.ReferenceFaint",
        }], "", "Viewport.ReferenceOpacity",
            new RelayCommand(CyclePlanterReference), _plnReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["Planter.View.Translucent"], "",
            "Design.Planter.View.Translucent",
            new RelayCommand(() => SetPlanterTranslucent(!_plnTranslucent)), _plnTranslucent));

        block.Chips = chips;
        string viewValue = PlanterViewName(_plnViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Planter.View.Rule"], "Design.Planter.View.Rule"),
        };
        if (model is { Tray: not null })
        {
            if (_plnViewMode == "path")
                viewValue = CadTexts.Format("Planter.View.CurrentPath", _plnProgress,
                    PlanterPathLabel(model, _plnProgress));
            if (_plnViewMode == "section")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("Planter.View.SectionNote",
                        CadTexts["Planter.Section." + PlanterCurrentPlane(model, _plnSection).Id]),
                    "Design.Planter.View.SectionNote"));
            // The blocked-path warning appears only outside path mode, with progress rounded to 2
            // places and the path top.
            if (model.Path is { Blocked: true } path && _plnViewMode != "path")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts.Format("Planter.View.Blocked", PlanterParameterResolver.R(path.Progress!.Value, 2),
                    PnMm3(path.Top)), "Design.Planter.View.Blocked"));
        }
        // The progress control is created once and reused through ??=, and removed outside path
        // mode.
        if (_plnViewMode == "path") (block.Progress ??= new DeskPlateProgress(
                "Design.Planter.View.Progress", SetPlanterProgress)).Show(
                    _plnProgress, CadTexts["Planter.View.ProgressPath"]);
        else block.Progress = null;
        block.Lines = [new DeskPlateLine(CadTexts["Planter.View.Current"], viewValue,
            "Design.Planter.View.Current")];
        if (_plnReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Planter.View.ReferenceHiddenNote"], "Design.Planter.View.ReferenceHidden"));
        if (_plnViewMode == "explode")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Planter.View.ExplodeNote"], "Design.Planter.View.ExplodeNote"));
        if (_plnViewMode == "bare")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Planter.View.BareNote"], "Design.Planter.View.BareNote"));
        // Reminds that the reference needs viewport dimensions when they are hidden.
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Planter.View.ReferenceNeedsDimensions"], "Design.Planter.View.ReferenceDimensions"));
        if (_plnViewMode == "print") notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Planter.View.PrintNote"], "Design.Planter.View.PrintNote"));
        if (_plnDiagnostic is not null) notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
            CadTexts["Planter.View.DiagnosticNote"], "Design.Planter.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure are cleared on every rebuild, so no leftover figure survives.
        block.Caption = "";
        block.Figure = null; block.FigureAccent = null; block.FigureCaption = "";
        // Hands the rebuilt block to the panel under the "observe" id.
        _plnPanel.SetBlock("observe", block);
    }
}
