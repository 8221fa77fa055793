/*
 * Runs the review view of a flower frog edit: view mode, build progress, section plane, reference
 * level, translucency and selected region, all held in _ffg fields that the setters change only
 * while _ffgEdit is set. Each setter checks its input, updates the fields, raises property
 * notifications and then refreshes the observation, preview and viewport dimensions. A viewport
 * hit is carried back through the item pose, the instance origin and the model placement into
 * plate coordinates to pick a region. SelectFlowerFrogRegion then opens that region's tab and
 * group in the parameter panel. Static helpers turn status and evidence records into localized
 * text, decoding saved tokens by key.
 */
using System.Numerics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using global::TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Importing;
using TorviNia.Geometry;
using TorviNia.Core;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// SetFlowerFrogViewMode and FlowerFrogViewName both check modes against this shared list.
    /// </summary>
    public static IReadOnlyList<string> FlowerFrogViewModes { get; } =
        global::TorviNia.Core.Templates.FlowerFrogReviewWorkspace.ViewModes;

    /// <summary>
    /// While _ffgEdit is null these getters give fixed values: mode "use", reference level 2,
    /// reference shown, not translucent and no region. Progress and section are returned as stored.
    /// </summary>
    public string FlowerFrogViewMode =>
        _ffgEdit is null ? "use" : _ffgViewMode;

    public int FlowerFrogProgress => _ffgProgress;
    public int FlowerFrogReferenceLevel => _ffgEdit is not null ? _ffgReference : 2;
    public bool IsFlowerFrogReferenceShown => _ffgEdit is null || _ffgReference > 0;
    public bool IsFlowerFrogTranslucent => _ffgEdit is not null && _ffgTranslucent;
    public string? FlowerFrogSection => _ffgSection;
    public string? FlowerFrogRegion => _ffgEdit is not null ? _ffgRegion : null;

    /// <summary>
    /// Finds the part set whose InstanceId matches the edit and falls back to _ffgResult when the
    /// document has none. The result is null when no edit is open or both are missing.
    /// </summary>
    private CadPartSetTemplateInstance? FlowerFrogObservedInstance(CadDocument document)
    {
        var edit = _ffgEdit;
        return edit is null
            ? null
            : CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
              ?? _ffgResult;
    }

    /// <summary>
    /// A diagnostic model, when present, takes priority over the model saved on the instance.
    /// </summary>
    private FlowerFrogModel? FlowerFrogDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _ffgDiagnostic?.Model ?? (instance is null ? null : FlowerFrogSavedModel(instance));

    public void SetFlowerFrogViewMode(string mode)
    {
        if (_ffgEdit is null || _ffgViewMode == mode ||
            !FlowerFrogViewModes.Contains(mode)) return;
        // Entering path mode always restarts progress at 0.
        if (mode == "path") _ffgProgress = 0;
        _ffgViewMode = mode;
        OnPropertyChanged(nameof(FlowerFrogViewMode));
        OnPropertyChanged(nameof(FlowerFrogProgress));
        RefreshFlowerFrogObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetFlowerFrogProgress(int progress)
    {
        if (_ffgEdit is null) return;
        // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
        int value = Math.Clamp(progress, 0, 100);
        // The early return needs both path mode and the same value, so a call from another mode
        // switches to path even when the value is unchanged.
        if (_ffgViewMode == "path" && _ffgProgress == value) return;
        _ffgProgress = value;
        _ffgViewMode = "path";
        OnPropertyChanged(nameof(FlowerFrogProgress)); OnPropertyChanged(nameof(FlowerFrogViewMode));
        RefreshFlowerFrogObservation();
        RefreshFlowerFrogPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetFlowerFrogSection(string section)
    {
        if (_ffgEdit is null ||
            section is not ("mid" or "hole" or "top")) return;
        bool changed = _ffgSection != section || _ffgViewMode != "section";
        _ffgSection = section;
        _ffgViewMode = "section";
        // The fields are written before this check, so a call that changes nothing skips only the
        // notifications and refreshes.
        if (!changed) return;
        OnPropertyChanged(nameof(FlowerFrogSection)); OnPropertyChanged(nameof(FlowerFrogViewMode));
        RefreshFlowerFrogObservation();
        RefreshFlowerFrogPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleFlowerFrogReference()
    {
        if (_ffgEdit is null) return;
        // Steps 2 → 1 → 0 → 2, and any other stored value restarts at 2. Only level 0 hides the
        // reference, as IsFlowerFrogReferenceShown shows.
        _ffgReference = _ffgReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(FlowerFrogReferenceLevel));
        OnPropertyChanged(nameof(IsFlowerFrogReferenceShown));
        RefreshFlowerFrogObservation();
        RefreshViewportDimensions();
    }

    public void SetFlowerFrogTranslucent(bool on)
    {
        if (_ffgEdit is null || _ffgTranslucent == on) return;
        _ffgTranslucent = on;
        OnPropertyChanged(nameof(IsFlowerFrogTranslucent));
        RefreshFlowerFrogObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Maps a region to the panel tab and group that edit it. Unknown names give null, which makes
    /// SelectFlowerFrogRegion return without doing anything.
    /// </summary>
    private static (string Tab, string Group)? FlowerFrogRegionGroup(string region) => region switch
    {
        "plate" => ("shape", "main"),
        "holes" => ("shape", "holes"),
        "zones" => ("shape", "zones"),
        "chamfer" => ("shape", "chamfer"),
        "ring" => ("shape", "ring"),
        "vase" => ("mount", "vase"),
        "stem" => ("mount", "stem"),
        "obst" => ("mount", "obst"),
        _ => null
    };

    /// <summary>
    /// The second entry follows the layout: a "zone" layout lists "zones" and any other layout
    /// lists "holes", so only one of the two is offered.
    /// </summary>
    private static IReadOnlyList<string> FlowerFrogRegions(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ["plate",
            FlowerFrogTemplateDefinition.LayoutOf(FlowerFrogParameterResolver.Style(values)) ==
                "zone" ? "zones" : "holes",
            "ring", "vase",
            "stem", "obst"];

    public void SelectFlowerFrogRegion(string region)
    {
        if (_ffgEdit is null || _ffgPanel is not { } panel || FlowerFrogRegionGroup(region) is not { } place) return;
        _ffgRegion = region;
        OnPropertyChanged(nameof(FlowerFrogRegion));
        // Uses visible tabs and falls back to all tabs only when none are visible.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == place.Tab);
        if (tab is not null && panel.SelectedTab != tab) panel.SelectedTab = tab;
        // The group is looked up in whichever tab is selected now, which is still the previous tab
        // when no tab matched.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            // A group with a block reveals that block. Otherwise focus moves to its first visible
            // field, and FocusedFieldId is cleared first so the assignment is a change even if
            // that field was already focused.
            if (group.BlockId is { } block) panel.RevealBlock(block);
            else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } first)
            { panel.FocusedFieldId = null; panel.FocusedFieldId = first.Parameter.Id; }
        }
        RefreshFlowerFrogPanel();
        RefreshViewportDimensions();
        // The status is passed as a function, so its text is built from CadTexts when the panel
        // evaluates it.
        panel.SetLocalizedStatus(() => CadTexts.Format(
            "FlowerFrog.Host.RegionPicked", CadTexts["FlowerFrog.Region." + region]));
    }

    private void LocateFlowerFrogRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Picking by hit works only in these views, so clicks in path mode are ignored.
        if (_ffgEdit is null || _ffgPanel is null || _ffgViewMode
            is not ("use" or "section" or "bare")) return;
        var document = _session.PreviewDocument;
        // The hit object must belong to an item listed in this edit's _ffgItemIds.
        if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId
            is not { } itemId || !_ffgItemIds.ContainsValue(itemId)) return;
        if (document.Items?.FirstOrDefault(i => i.Id == itemId) is not { } item) return;
        var instance = FlowerFrogObservedInstance(document);
        var model = FlowerFrogDisplayedModel(instance);
        if (instance is null || model?.Plate is not { } p) return;
        // Inverts the item's world transform (EditPose after removing SourceFrame) to bring the
        // hit into item space. A singular matrix abandons the pick.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())),
                out var inverse)) return;
        var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
        // Removing the instance origin and undoing the model placement gives plate coordinates,
        // where the checks below treat Z from 0 to p.T as the plate's thickness.
        var point = model.Placement.Inverse().Point(new CadVector3(
            local.X - instance.Origin.X, local.Y - instance.Origin.Y, local.Z - instance.Origin.Z));
        string region;
        // Any hit below the plate's underside counts as the ring.
        if (point.Z < -0.001) region = "ring";
        else
        {
            // Holes are ranked by distance to their rim (centre distance minus R), not to their
            // centre. With no holes the default tuple has a null Hole, so the hit falls to
            // "plate".
            var nearest = p.Holes.Select(h => (Hole: h, Gap: Math.Sqrt(
                (point.X - h.X) * (point.X - h.X) + (point.Y - h.Y) * (point.Y - h.Y))))
                .OrderBy(x => x.Gap - x.Hole.R).FirstOrDefault();
            // A hit within Rt + 0.3 of the nearest hole's centre and strictly inside the thickness
            // is on a hole. It is "chamfer" when chamfering is on, the hit lies within Ch + 0.3 of
            // the top and it is outside radius R. For example, with R = 3 a hit 2.5 from the
            // centre is inside the bore, so it reports holes or zones by layout.
            region = nearest.Hole is not null && nearest.Gap <= p.Rt(nearest.Hole) + 0.3 &&
                point.Z > 0.001 && point.Z < p.T - 0.001
                ? p.ChamferOn && point.Z >= p.T - p.Ch - 0.3 && nearest.Gap > nearest.Hole.R + 0.001
                    ? "chamfer"
                    : FlowerFrogTemplateDefinition.LayoutOf(model.Style) == "zone"
                        ? "zones" : "holes"
                : "plate";
        }
        SelectFlowerFrogRegion(region);
    }

    private void NormalizeFlowerFrogView(CadPartSetTemplateInstance shown)
    {
        var model = FlowerFrogDisplayedModel(shown);
        // A drawable model whose layout no longer matches the selected hole or zone region clears
        // it, for example "holes" after switching to a zone layout.
        if (model?.Drawable == true && _ffgRegion is "holes" or "zones" &&
            _ffgRegion != (FlowerFrogTemplateDefinition.LayoutOf(model.Style) == "zone"
                ? "zones" : "holes"))
        { _ffgRegion = null; OnPropertyChanged(nameof(FlowerFrogRegion)); }
        // Cached sections come from the previous model, so they are dropped before the observation
        // is rebuilt.
        _ffgSectionCache.Clear();
        RefreshFlowerFrogObservation();
        SchedulePreviewRefresh(true);
    }

    private void ResetFlowerFrogView()
    {
        // These defaults match the values the getters report when no edit is open.
        _ffgViewMode = "use"; _ffgProgress = 0; _ffgReference = 2;
        _ffgTranslucent = false; _ffgSection = "mid";
        _ffgRegion = null; _ffgSectionCache.Clear();
        OnPropertyChanged(nameof(FlowerFrogViewMode)); OnPropertyChanged(nameof(FlowerFrogProgress));
        OnPropertyChanged(nameof(FlowerFrogReferenceLevel));
        OnPropertyChanged(nameof(IsFlowerFrogReferenceShown));
        OnPropertyChanged(nameof(IsFlowerFrogTranslucent));
        OnPropertyChanged(nameof(FlowerFrogSection));
        OnPropertyChanged(nameof(FlowerFrogRegion));
    }

    /// <summary>
    /// An unknown mode gets the "use" label.
    /// </summary>
    private static string FlowerFrogViewName(string mode) =>
        UiTexts["FlowerFrog.View." + (FlowerFrogViewModes.Contains(mode) ? mode : "use")];

    private static FlowerFrogSectionPlane FlowerFrogCurrentPlane(FlowerFrogModel model, string section)
    {
        var planes = FlowerFrogGenerator.SectionPlanes(model);
        // An unknown section id falls back to the first plane the generator returns.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes[0];
    }

    internal static string FlowerFrogStatusDetail(FlowerFrogStatus status, string key)
    {
        var layer = status[key];
        var why = layer.Why.Length > 0 ? FlowerFrogArgumentText(layer.Why) : "";
        string word = FlowerFrogStatusWord(status, key);
        // Strips a leading copy of the status word followed by a full-width or ASCII colon. With
        // word "Blocked" and reason "Blocked: too thin", only "too thin" is kept, and only the
        // first matching separator is removed.
        foreach (var sep in new[] { "：", ":" })
            if (why.StartsWith(word + sep, StringComparison.Ordinal))
            { why = why[(word.Length + sep.Length)..].TrimStart(); break; }
        // When no reason is left, only the status text is returned.
        return why.Length > 0
            ? UiTexts.Format("FlowerFrog.Status.Why", FlowerFrogStatusText(status, key), why)
            : FlowerFrogStatusText(status, key);
    }

    internal static string FlowerFrogEvidenceText(FlowerFrogEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var label = UiTexts[$"FlowerFrog.Record.{evidence.Kind}.{evidence.State}"];
        var why = FlowerFrogEvidenceWhy(evidence);
        // The reason is added only in full mode and only when FlowerFrogEvidenceWhy returns text.
        return full && why.Length > 0 ? UiTexts.Format("FlowerFrog.Evidence.LabelWhy", label, why) : label;
    }

    internal static string FlowerFrogEvidenceWhy(FlowerFrogEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var sep = UiTexts["StorageLabel.Rules.NameSeparator"];
        var changed = new List<string>();
        // Changes are grouped by condition group. Each group becomes one clause listing its
        // changed keys with old and new values, joined by the name separator.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
            changed.Add(UiTexts.Format("FlowerFrog.Evidence.GroupChange",
                    UiTexts[FlowerFrogConditionGroupKey(group.Key)],
                    string.Join(sep, group.Select(c => UiTexts.Format(
                        "FlowerFrog.Evidence.Change", UiTexts[FlowerFrogConditionKey(c.Key)],
                        FlowerFrogEvidenceShow(c.Key, c.From), FlowerFrogEvidenceShow(c.Key, c.To))))));
        var parts = new List<string>();
        if (changed.Count > 0)
            parts.Add(UiTexts.Format("FlowerFrog.Evidence.Changes",
                string.Join(UiTexts["FlowerFrog.Arg.ClauseSeparator"], changed)));
        if (evidence.Missing.Count > 0)
            parts.Add(UiTexts.Format("FlowerFrog.Evidence.Missing", string.Join(sep,
                evidence.Missing.Select(m => UiTexts[FlowerFrogConditionKey(m.Name)]))));
        if (evidence.Broken.Length > 0) parts.Add(FlowerFrogArgumentText(evidence.Broken));
        // For "ck" evidence that is record, stale or incomplete, a check rule other than 1 adds a
        // note: the stored rule shown against 1, or a notice that no rule was saved.
        if (evidence.Kind == "ck" &&
            evidence.State is "record" or "stale" or "incomplete" &&
            evidence.CheckRule is not 1)
            parts.Add(evidence.CheckRule is { } rule
                ? UiTexts.Format("FlowerFrog.Evidence.CheckRule", rule, 1)
                : UiTexts.Format("FlowerFrog.Evidence.CheckRuleMissing", 1));
        // Returns an empty string when no part applies, and FlowerFrogEvidenceText then shows the
        // label alone.
        return string.Join(UiTexts["FlowerFrog.Arg.ClauseSeparator"], parts);
    }

    private static string FlowerFrogEvidenceShow(string key, string? token)
    {
        // The checks run in order, so a null, "#na" or "#unk" token is handled before any
        // formatting by key.
        if (token is null) return UiTexts["FlowerFrog.Arg.ev.notSaved"];
        if (token == "#na") return UiTexts["FlowerFrog.Arg.ev.na"];
        // "#unk" reads as missing geometry on geo.* and x.* keys and as an empty value on v.Lk.
        if (token == "#unk")
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) ||
                key.StartsWith("x.", StringComparison.Ordinal) ? "FlowerFrog.Arg.ev.noGeo" :
                key == "v.Lk" ? "FlowerFrog.Arg.ev.lkEmpty" : "FlowerFrog.Arg.ev.unk"];
        if (key == "s.hole")
            return token.StartsWith("hole:", StringComparison.Ordinal)
                ? FlowerFrogArgumentText(FlowerFrogHoles.KeyDescription(token["hole:".Length..]))
                : token;
        // Raw payloads are returned before the truncation below, so they appear in full.
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
            return UiTexts.Format("FlowerFrog.Arg.ev.raw",
                token["#raw:".Length..]);
        // Applies to geo.* keys and to x.* keys other than x.zone. Such tokens show at most their
        // first 8 characters, so a 12-character token shows 8.
        if (key.StartsWith("geo.", StringComparison.Ordinal) ||
            key.StartsWith("x.", StringComparison.Ordinal) && key != "x.zone") return token.Length <= 8 ? token : token[..8];
        if (token == "true") return UiTexts["FlowerFrog.Arg.ev.yes"];
        if (token == "false") return UiTexts["FlowerFrog.Arg.ev.no"];
        // Numeric keys and x.zone are formatted by the parameter resolver.
        if (FlowerFrogTemplateDefinition.IsNumber(key) || key == "x.zone")
            return FlowerFrogParameterResolver.RecordShow(key, token);
        switch (key)
        {
            // Choice keys show their token's display name, and any other key shows the token
            // unchanged.
            case "sh": case "lay": case "v.sh": case "s.nn": case "v.src": case "s.src":
            case "o.pose": case "pr.mat": case "as.mat": case "ev.mat": return FlowerFrogChoiceName(key, token);
            default: return token;
        }
    }
}
