/*
 * Builds the napkin-ring side of the CAD editor's settings panel: its header and member chips, the
 * preset chips, the region selection and the summary and status lines of a committed result.
 * RefreshNapkinRingPanel is the hub. It reads the current values and picks the shown result and
 * the evaluation to read, derives one state label, fills the header, then rebuilds every block in
 * a fixed order. A region is chosen either from a header chip or from a 3D click. The click is
 * hit-tested by NapkinRingRegionAt, and both paths end in SelectNapkinRingRegion, which stores
 * _nkrRegion and refreshes the panel and viewport. Most entry points do nothing while _nkrEdit or
 * _nkrPanel is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, this result is shown in preference to the edit's committed result.
    /// </summary>
    private CadPartSetTemplateInstance? _nkrResult;
    /// <summary>
    /// Any non-null value makes the panel state read as blocked, ahead of every other state.
    /// </summary>
    private string? _nkrBlocked;

    // === Napkin-ring workbench ==============================================
    //
    // The napkin-ring settings panel, its region selection, the 3D click
    // mapping and the summary lines of a committed result.

    private IEnumerable<DeskPlateLine> NapkinRingStatusLines(
        NapkinRingEvaluation? model, string prefix)
    {
        // A missing model or status yields an empty sequence rather than failing.
        var status = model?.Status;
        if (status == null) yield break;
        // Layers come out in the resolver's order, skipping those the status does not carry.
        foreach (var layer in NapkinRingParameterResolver.Layers)
        {
            if (!status.Has(layer)) continue;
            var detail = NapkinRingStatusDetail(status, layer);
            if (layer == "real")
            {
                // The real layer names the evidence it rests on.
                var reasons = new[] { "pr", "fit", "us" }
                    .Select(key => model!.Evidence.GetValueOrDefault(key))
                    .Where(r => r != null)
                    .Select(r => NapkinRingEvidenceText(r!, true));
                // Evidence is read for the keys pr, fit and us in that order, and absent keys are
                // dropped before joining with the localized separator.
                detail = NkrF("Design.NapkinRing.Status.RealValue",
                    NapkinRingLayerValue(status, layer),
                    string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), reasons));
            }
            // Each line's id is the prefix plus the layer, e.g. "Design.NapkinRing.Status" and
            // "real" give "Design.NapkinRing.Status.real".
            yield return new DeskPlateLine(
                NapkinRingLayerName(layer), detail, prefix + "." + layer);
        }
    }

    /// <summary>
    /// Lines come in a fixed order: printed envelope, one per output, extra lines, style, an
    /// optional batch line, identity, then the status layers.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> NapkinRingSummaryLines(
        CadPartSetTemplateInstance shown)
    {
        var model = NapkinRingSavedModel(shown);
        var measurements = shown.Measurements;
        // Missing env.x, env.y or env.z measurements pass the dictionary default to NkrT3 instead
        // of throwing.
        var lines = new List<DeskPlateLine>
        {
            new(NkrT("Design.NapkinRing.Summary.Printed"),
                NkrF("Design.NapkinRing.Summary.PrintedValue",
                    NkrT3([
                        measurements.GetValueOrDefault("env.x"),
                        measurements.GetValueOrDefault("env.y"),
                        measurements.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count,
                    shown.ResultVersion),
                "Design.NapkinRing.Summary.Printed"),
        };
        // An output without a revision is shown as revision 1.
        foreach (var output in shown.Outputs)
            lines.Add(new DeskPlateLine(
                NapkinRingRoleName(output.Role),
                NkrF("Design.NapkinRing.Summary.MemberValue",
                    output.Revision ?? 1, NapkinRingPoseText(shown)),
                "Design.NapkinRing.Summary.Member." + output.Role));
        lines.AddRange(NapkinRingSummaryExtraLines(shown, model));
        lines.Add(new DeskPlateLine(
            NkrT("Design.NapkinRing.Summary.Style"),
            NapkinRingDetail(shown),
            "Design.NapkinRing.Summary.Style"));
        // The batch line appears only when the parameters carry a batch origin.
        if (NapkinRingBatchOrigin.Of(shown.Parameters) is { } batchOrigin)
            lines.Add(new DeskPlateLine(
                NkrT("Design.NapkinRing.Summary.Batch"),
                NkrF("Design.NapkinRing.Summary.BatchValue",
                    batchOrigin.Bid.Length >= 8 ? batchOrigin.Bid[..8] : batchOrigin.Bid,
                    batchOrigin.Line?.ToString(CultureInfo.InvariantCulture)
                        ?? NkrT("Design.NapkinRing.Summary.BatchAdded")),
                "Design.NapkinRing.Summary.Batch"));
        // A current problem, when there is one, replaces the identity text on this line.
        lines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Identity.Label"),
            NapkinRingCurrentProblemText(shown)
                ?? NapkinRingIdentityText(NapkinRingIdentityOf(shown)),
            "Design.NapkinRing.Summary.Identity"));
        lines.AddRange(NapkinRingStatusLines(model, "Design.NapkinRing.Status"));
        return lines;
    }

    private string NapkinRingPresetOf(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Any input that no longer matches its preset is labelled custom.
        var preset = NapkinRingMatchingPreset(values);
        if (preset == null) return NkrT("Design.NapkinRing.Panel.Custom");
        return NapkinRingPresetName(preset);
    }

    /// <summary>
    /// The `preset` token, only while the current input still is the one that
    /// preset generates.
    /// </summary>
    private static string? NapkinRingMatchingPreset(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The stored preset token is only a claim; it is trusted only if regenerating that preset
        // gives the same body input.
        var preset = NapkinRingParameterResolver.T(values, "preset");
        // Unknown preset ids count as no match.
        if (!NapkinRingTemplateDefinition.PresetIds.Contains(preset!)) return null;
        Dictionary<string, TemplateParameterValue> expected;
        // A preset that fails to build with ArgumentException also counts as no match.
        try { expected = NapkinRingTemplateDefinition.CreatePreset(preset!); }
        catch (ArgumentException) { return null; }
        // The comparison uses BodyInputKey, so a preset still matches when the values differ only
        // in inputs that key leaves out.
        return NapkinRingParameterResolver.BodyInputKey(values, null)
            == NapkinRingParameterResolver.BodyInputKey(expected, null)
                ? preset
                : null;
    }

    private void RefreshNapkinRingPresetBlock(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var block = NkrBlock("preset");
        // The block is emptied without keeping progress before it is rebuilt on every refresh.
        NkrClear(block, keepProgress: false);
        var current = NapkinRingMatchingPreset(values);
        // True only with an edit present and zero draft errors; otherwise the chips are shown
        // without a command and cannot switch presets.
        var ready = _nkrEdit?.DraftErrors is { Count: 0 };
        // The chip whose id equals the matching preset is marked as selected, so at most one is
        // marked.
        block.Chips = [.. NapkinRingTemplateDefinition.PresetIds.Select(id =>
                new DeskPlateChip(NapkinRingPresetName(id), id,
                    "Design.NapkinRing.Preset." + id,
                    ready ? new RelayCommand(() => ChangeNapkinRingPresetAsync(id)) : null,
                    id == current))];
        block.Caption = NkrT("Design.NapkinRing.Preset.Caption");
        // A standing rule rather than a current condition;
        // `NapkinRingMatchingPreset` decides the marking.
        block.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Preset.Rule"),
                "Design.NapkinRing.Preset.Rule"),
        ];
        vm.SetBlock("preset", block);
    }

    /// <summary>
    /// The regions the header offers; a plain part has only the ring and the
    /// reference.
    /// </summary>
    internal static IReadOnlyList<string> NapkinRingRegions(bool plain) =>
        plain ? ["ring", "ref"]
            : ["ring", "plaque", "text", "art", "root", "ref"];

    /// <summary>Which setting group a region's clicks are edited in.</summary>
    private static (string Tab, string Group)? NapkinRingRegionGroup(string region) =>
        region switch
        {
            "ring" => ("shape", "bore"),
            "plaque" => ("shape", "plaque"),
            "text" => ("art", "name"),
            "art" => ("art", "pat"),
            "root" => ("mold", "root"),
            "ref" => ("mold", "ref"),
            _ => null,
        };

    /// <summary>
    /// The region to edit, whether picked in 3D or chosen in the header.
    /// </summary>
    public void SelectNapkinRingRegion(string region)
    {
        // Unknown regions map to no group and are ignored, as are calls made while no edit or
        // panel is open.
        if (_nkrEdit == null || _nkrPanel == null
            || NapkinRingRegionGroup(region) is not { } group) return;
        // The region is stored and announced before the refresh so the header marks the new chip
        // as selected.
        _nkrRegion = region;
        OnPropertyChanged(nameof(NapkinRingRegion));
        RevealNapkinRingGroup(group.Tab, group.Group);
        // The header and the viewport follow the choice.
        RefreshNapkinRingPanel();
        // The viewport dimensions are refreshed too, since they follow the selected region.
        RefreshViewportDimensions();
        // The status is given as a function producing the localized text rather than as a fixed
        // string.
        _nkrPanel.SetLocalizedStatus(() =>
            NkrF("Design.NapkinRing.Host.RegionPicked",
                NkrT("Design.NapkinRing.Region." + region)));
    }

    /// <summary>
    /// Opens the tab, the group and then its block, so the click's effect is
    /// visible immediately.
    /// </summary>
    private void RevealNapkinRingGroup(string tabId, string groupId)
    {
        var panel = _nkrPanel;
        if (panel == null) return;
        // Visible tabs are preferred; the full tab list is searched only when none are visible.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == tabId);
        // The tab is assigned only when it differs, to avoid a redundant selection change.
        if (tab != null && panel.SelectedTab != tab) panel.SelectedTab = tab;
        // The group is looked up in whatever tab is selected, so an unknown tab id leaves the
        // search in the previously selected tab.
        var group = panel.SelectedTab?.Groups
            .FirstOrDefault(g => g.Id == groupId);
        if (group == null) return;
        group.IsExpanded = true;
        // A group with its own block is revealed through that block and stops here.
        if (group.BlockId is { } block)
        {
            panel.RevealBlock(block);
            return;
        }
        // A group without a block of its own: focus its first visible field
        // instead, which brings it into view.
        if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
        {
            // Clearing first makes the host act even when this field already
            // had the focus.
            panel.FocusedFieldId = null;
            panel.FocusedFieldId = field.Parameter.Id;
        }
    }

    /// <summary>
    /// Maps a 3D click on a napkin-ring member to the region it lands in;
    /// outside the whole view, and wherever nothing else is hit, it is the ring.
    /// </summary>
    private void LocateNapkinRingRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_nkrEdit == null || _nkrPanel == null) return;
        var document = _session.PreviewDocument;
        // The clicked object must resolve to an item id that belongs to this napkin ring's items;
        // other clicks are ignored.
        var itemId = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        if (itemId is not { } id || !_nkrItemIds.ContainsValue(id))
            return;
        // Ring is the fallback whenever the view is not whole or the model or pose cannot be used.
        var region = "ring";
        var item = document.Items?.FirstOrDefault(i => i.Id == id);
        var instance = CadDesignSessionLocate(document, id);
        if (NapkinRingViewMode == "whole" && instance is not null
            && item is not null)
        {
            var evaluation = NapkinRingSavedModel(instance);
            // The hit test needs a drawable saved model and an invertible pose matrix; a singular
            // matrix keeps the ring fallback.
            if (evaluation is { Drawable: true, Model: { } model }
                && Matrix4x4.Invert(
                    PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())),
                    out var inverse))
            {
                // Undoing the item's edit pose (composed with its inverse source frame) returns
                // the hit to the part's original coordinates.
                var originalHit = Vector3.Transform(
                    new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
                var frameOrigin = NapkinRingGenerator.TemplateFrame(model).Origin;
                // Subtracting the instance origin and the template frame origin makes the point
                // ring-relative, and Z is dropped. With an identity pose, hit (12, 5, 3), instance
                // origin (10, 0) and frame origin (1, 1) give (1, 4).
                region = NapkinRingRegionAt(model, new CookieCutterPoint(
                    originalHit.X - instance.Origin.X - frameOrigin.X,
                    originalHit.Y - instance.Origin.Y - frameOrigin.Y));
            }
        }
        SelectNapkinRingRegion(region);
    }

    /// <summary>
    /// Finds the first napkin-ring part set with an output on this item, or null.
    /// </summary>
    private static CadPartSetTemplateInstance? CadDesignSessionLocate(
        CadDocument document, Guid itemId) =>
        CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;

    /// <summary>
    /// Hit-tests a template-local, ring-relative <paramref name="point"/>
    /// against the model's regions.
    /// </summary>
    internal static string NapkinRingRegionAt(
        NapkinRingModel model, CookieCutterPoint point)
    {
        var plaque = model.Plaque;
        // Without a plaque every point is the ring.
        if (plaque == null) return "ring";
        // Regions are tested in priority order: text, art, root, then plaque core. An empty
        // outline is skipped before testing containment.
        if (model.Content.Text.Count > 0
            && CookieCutterPlanar.Contains(model.Content.Text, point))
            return "text";
        if (model.Content.Art.Count > 0
            && CookieCutterPlanar.Contains(model.Content.Art, point))
            return "art";
        // A point inside the root that also lies inside the disk does not count as root and falls
        // through to the core and ring checks.
        if (plaque.Root.Count > 0
            && CookieCutterPlanar.Contains(plaque.Root, point)
            && !CookieCutterPlanar.Contains(model.Disk, point))
            return "root";
        if (plaque.Core.Count > 0
            && CookieCutterPlanar.Contains(plaque.Core, point))
            return "plaque";
        return "ring";
    }

    private void RefreshNapkinRingPanel()
    {
        var vm = _nkrPanel;
        // Nothing is rebuilt unless this panel is the one currently shown as the template
        // settings.
        if (vm == null || vm != TemplateSettings || _nkrEdit == null)
            return;
        var values = NapkinRingValues();
        var (lastValid, pending) = NapkinRingResultFor(values);
        var edit = _nkrEdit;
        var shown = _nkrResult ?? edit.Committed;
        var source = shown == null ? null : NapkinRingSavedModel(shown);
        // The fresh evaluation is read only when there are no draft errors, it is drawable and no
        // run is pending; otherwise the saved model of the shown result is read, which may be
        // null.
        var current = edit.DraftErrors.Count == 0 && lastValid is { Drawable: true } && !pending
            ? lastValid : source;
        // Start reading a committed result whose model is not loaded yet.
        if (shown != null && source == null) WarmNapkinRing(shown);
        // States are checked in priority order: blocked, importing, 2D edit, evaluating, awaiting
        // migration, then the edit state. A draft with errors reads as uncommitted, and a clean
        // draft or a stale edit as pending. Otherwise it reads valid when the current result is
        // usable and failed when not.
        var state = _nkrBlocked != null ? CadTexts["DeskPlate.State.Blocked"]
            : IsNapkinRingImportPending
                ? NkrT("Design.NapkinRing.State.Importing")
                : NapkinRing2DHasContent ? NkrT("Design.NapkinRing.State.Edit2D")
                    : pending ? NkrT("Design.NapkinRing.State.Evaluating")
                    : _nkrAwait != null ? NkrT("Design.NapkinRing.State.AwaitMigration")
                    : CadTexts[edit.State == TemplateEditState.Building ? "DeskPlate.State.Building"
                        : edit.State == TemplateEditState.Invalid ? "Template.Host.State.Invalid"
                        : edit.State == TemplateEditState.Draft
                            ? (edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending")
                        : edit.State == TemplateEditState.Stale ? "DeskPlate.State.Pending"
                        : edit.CanUseCurrentResult ? "DeskPlate.State.Valid"
                        : "DeskPlate.State.Failed"];
        // The phase depends only on whether the edit has been applied.
        _nkrHeader.Phase = CadTexts[edit.IsApplied
            ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _nkrHeader.SuiteLine = NkrF("Design.NapkinRing.Panel.SuiteLine",
            _nkrName, NapkinRingPresetOf(values),
            NapkinRingStyleName(NapkinRingParameterResolver.Style(values)));
        // Without any result the summary shows only the state.
        if (shown == null)
            _nkrHeader.SummaryLine = CadTexts.Format(
                "DeskPlate.Header.NoResult", state);
        else
        {
            var measurements = shown.Measurements;
            _nkrHeader.SummaryLine = NkrF("Design.NapkinRing.Panel.Header",
                NkrT3([
                    measurements.GetValueOrDefault("env.x"),
                    measurements.GetValueOrDefault("env.y"),
                    measurements.GetValueOrDefault("env.z")]),
                shown.ResultVersion, state);
        }
        // The header's member chips: the body, then one per region.
        _nkrHeader.Members.Clear();
        // The body chip is selected when no region is chosen. It shows "v" plus the revision, e.g.
        // revision 3 gives "v3", or the new-member text before any body output exists.
        _nkrHeader.Members.Add(new DeskPlateChip(NapkinRingRoleName("body"),
            shown?.Output("body") is { } body
                ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                : NkrT("Design.NapkinRing.Panel.MemberNew"),
            "Design.NapkinRing.Member.body", null, _nkrRegion == null));
        // A plain part offers only the ring and reference chips.
        foreach (var region in NapkinRingRegions(
            NapkinRingParameterResolver.IsPlain(values)))
        {
            var target = region;
            _nkrHeader.Members.Add(new DeskPlateChip(
                NkrT("Design.NapkinRing.Region." + region), "",
                "Design.NapkinRing.Region." + region,
                new RelayCommand(() => SelectNapkinRingRegion(target)),
                _nkrRegion == region));
        }
        // Members are cleared and refilled in place, so the header is told once after the refill.
        _nkrHeader.NotifyMembers();
        vm.HeaderContent = _nkrHeader;
        // The blocks are rebuilt in this order, with the observation and the 2D view last, after
        // every block has the same values, results and pending flag.
        RefreshNapkinRingIdentityBlock(vm);
        RefreshNapkinRingPresetBlock(vm, values);
        RefreshNapkinRingIssues(vm, values, lastValid, pending, edit);
        RefreshNapkinRingShapeBlocks(vm, values, lastValid, pending, current, shown);
        RefreshNapkinRingArtBlocks(vm, values, lastValid, pending, current, shown);
        RefreshNapkinRingMoldBlocks(vm, values, lastValid, pending, current, shown);
        RefreshNapkinRingBatchBlock(vm);
        RefreshNapkinRingViewBlocks(vm, values, lastValid, pending, current, shown);
        RefreshNapkinRingSummary(vm, values, lastValid, pending, shown);
        RefreshNapkinRingGroupHints(vm, values, current, shown);
        RefreshNapkinRingObservation();
        RefreshNapkinRing2D();
    }

    /// <summary>
    /// Says which result a block reads: nothing while a run is pending, a
    /// conflict when the current draft is unusable, and the last valid version
    /// when an older result stands in for an invalid draft.
    /// </summary>
    private DeskPlateNotice? NapkinRingSourceNotice(NapkinRingEvaluation? current, bool pending,
        NapkinRingEvaluation? source, CadPartSetTemplateInstance? shown, string id)
    {
        // No notice while a run is pending or when there is nothing to read.
        if (pending || source == null) return null;
        // When the block reads the current evaluation itself, a conflict warning appears only if
        // it is invalid or a migration is awaited.
        if (ReferenceEquals(source, current))
            return current is { IsValid: true } && _nkrAwait == null
                ? null
                : new DeskPlateNotice(PpNoticeKind.Warning,
                    NkrT("Design.NapkinRing.Panel.ReadCurrentConflict"),
                    "Design.NapkinRing.Read." + id);
        // When an older result stands in, it is named by version only if the current evaluation is
        // invalid or the draft has errors.
        if (!ReferenceEquals(source, current) && shown != null
            && (current is { IsValid: false } || _nkrEdit?.DraftErrors is { Count: > 0 }))
            return new DeskPlateNotice(PpNoticeKind.Warning,
                NkrF("Design.NapkinRing.Panel.ReadLastValid", shown.ResultVersion),
                "Design.NapkinRing.Read." + id);
        return null;
    }

    /// <summary>
    /// A dispatchable action carrying the fix's write, ordinal-sorted, each
    /// parameter in its canonical text form, in the host's <c>set:a=v;b=v</c>
    /// format; text values are URL-escaped so they cannot break the separators.
    /// </summary>
    internal static string NapkinRingFixAction(NapkinRingFix fix) =>
        "set:" + string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + (p.Value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => Uri.EscapeDataString(t.Value),
                _ => "",
            })));
}
