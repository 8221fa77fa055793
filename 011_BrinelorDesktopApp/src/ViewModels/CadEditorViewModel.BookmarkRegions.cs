using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Numerics;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Avalonia.Threading;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public partial class CadEditorViewModel
{
    private string? _bmkBlocked;

    /// <summary>One View-page read line per progress layer that the model has reached: its name, its value text and
    /// a focus key, so the View page names exactly what the 3D is showing.</summary>
    private IEnumerable<DeskPlateLine> BookmarkStatusLines(BookmarkEvaluation? model, string prefix)
    {
        var status = model?.Status;
        if (status is null) yield break;
        foreach (var layer in BookmarkParameterResolver.Layers)
        {
            if (!status.Has(layer)) continue;
            var value = BookmarkStatusDetail(status, layer);
            // The real layer also lists the pr, fit and us evidence the model holds, as estimates,
            // skipping any that are absent.
            if (layer == "real")
            {
                var proof = new[] { "pr", "fit", "us" }.Select(model.Evidence.GetValueOrDefault)
                    .Where(r => r is not null).Select(r => BookmarkEvidenceText(r!, true));
                value = BmkF("Design.Bookmark.Status.RealValue", BookmarkLayerValue(status, layer),
                    string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), proof));
            }
            yield return new DeskPlateLine(BookmarkLayerName(layer), value, prefix + "." + layer) { WrapLabel = true };
        }
    }

    /// <summary>The suite's summary-page lines. A finished model reads its summary from the model as well as the run's
    /// measurements; an incomplete one reads only those measurements. Both write the same summary keys.</summary>
    internal IReadOnlyList<DeskPlateLine> BookmarkSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = BookmarkSavedModel(shown);
        var measured = shown.Measurements;
        var lines = new List<DeskPlateLine>
        {
            new(BmkT("Design.Bookmark.Summary.Printed"),
                BmkF("Design.Bookmark.Summary.PrintedValue",
                    BmkT3([measured.GetValueOrDefault("env.x"), measured.GetValueOrDefault("env.y"), measured.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count, shown.ResultVersion),
                "Design.Bookmark.Summary.Printed"),
        };
        foreach (var output in shown.Outputs)
            lines.Add(new DeskPlateLine(BookmarkRoleName(output.Role),
                BmkF("Design.Bookmark.Summary.MemberValue", output.Revision ?? 1, BookmarkPoseText(shown)),
                "Design.Bookmark.Summary.Member." + output.Role));
        lines.AddRange(BookmarkSummaryExtraLines(shown, model));
        lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Summary.Style"), BookmarkDetail(shown), "Design.Bookmark.Summary.Style"));
        // A repeated member is one of the run's batch of identical ones: show which one and which order it ordered in.
        // The origin travels with the instance and is read back, not re-derived.
        var batch = BookmarkBatchOrigin.Of(shown.Parameters);
        if (batch is not null)
        {
            // The batch id is cut to its first eight characters for display; a shorter id is shown
            // whole.
            var bid = batch.Bid.Length >= 8 ? batch.Bid[..8] : batch.Bid;
            lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Summary.Batch"),
                batch.Line is int line
                    ? BmkF("Design.Bookmark.Summary.BatchValue", bid, line.ToString(CultureInfo.InvariantCulture))
                    : BmkF("Design.Bookmark.Summary.BatchValueAdded", bid, BmkT("Design.Bookmark.Summary.BatchAdded")),
                "Design.Bookmark.Summary.Batch"));
        }
        lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Identity.Label"),
            BookmarkCurrentProblemText(shown) ?? BookmarkIdentityText(BookmarkIdentityOf(shown)), "Design.Bookmark.Summary.Identity"));
        lines.AddRange(BookmarkStatusLines(model, "Design.Bookmark.Status"));
        return lines;
    }

    /// <summary>The preset a settings read has, by the inputs it holds. A read that matches no preset reads as
    /// custom.</summary>
    private string BookmarkPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var id = BookmarkMatchingPreset(values);
        return id is null ? BmkT("Design.Bookmark.Panel.Custom") : BookmarkPresetName(id);
    }

    /// The preset whose body this read matches, read back through the body's inputs.
    private static string? BookmarkMatchingPreset(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var raw = BookmarkParameterResolver.T(values, "preset");
        // A preset id that is unknown, or whose canonical values cannot be built, reads as no
        // preset, so the panel shows custom.
        if (!BookmarkTemplateDefinition.PresetIds.Contains(raw)) return null;
        IReadOnlyDictionary<string, TemplateParameterValue> canonical;
        try { canonical = BookmarkTemplateDefinition.CreatePreset(raw); }
        catch (ArgumentException) { return null; }
        // The match is by body inputs alone, so a read keeps its preset name while only non-body
        // settings differ from it.
        return BookmarkParameterResolver.BodyInputKey(values) ==
            BookmarkParameterResolver.BodyInputKey(canonical) ? raw : null;
    }

    /// <summary>The settings-bound preset choice: one chip per preset, the one the working values match pressed.</summary>
    private void RefreshBookmarkPresetBlock(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var block = BmkBlock("preset");
        BmkClear(block, false);
        // The preset the working edit reads as, shown as a chip pressed in it.
        var current = BookmarkMatchingPreset(values);
        // A change takes a working edit without draft errors; otherwise the chips carry no command.
        var ready = _bmkEdit?.DraftErrors is { Count: 0 };
        block.Chips = BookmarkTemplateDefinition.PresetIds.Select(id => new DeskPlateChip(
            BookmarkPresetName(id), id, "Design.Bookmark.Preset." + id,
            ready ? new RelayCommand(() => _ = ChangeBookmarkPresetAsync(id)) : null, id == current)).ToList();
        block.Caption = BmkT("Design.Bookmark.Preset.Caption");
        block.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, BmkT("Design.Bookmark.Preset.Rule"), "Design.Bookmark.Preset.Rule") };
        vm.SetBlock("preset", block);
    }

    /// <summary>The fragments the 2D panel offers for one style, in reading order.</summary>
    internal static IReadOnlyList<string> BookmarkRegions(string style) => style switch
    {
        "S01" => ["len", "slip", "thin", "text", "art", "ref"],
        "S03" => ["len", "plaque", "rod", "thin", "slot", "text", "art", "ref"],
        _ => ["len", "plaque", "rod", "thin", "text", "art", "ref"],
    };

    /// <summary>Which block a fragment's setting lives on, so picking the fragment can reveal it.</summary>
    internal static (string Tab, string Group)? BookmarkRegionGroup(string region) => region switch
    {
        "len" => ("shape", "len"),
        "slip" => ("shape", "slip"),
        "plaque" => ("shape", "plaque"),
        "rod" => ("shape", "rod"),
        "thin" or "ramp" => ("mold", "thin"),
        "tail" or "slot" or "tongue" or "strip" => ("mold", "slot"),
        "text" => ("art", "name"),
        "art" => ("art", "pat"),
        "ref" => ("mold", "ref"),
        _ => null,
    };

    /// <summary>A fragment asked for: switch to that fragment, show the tab that holds its block and open its
    /// group, then name the pick in the panel's status.</summary>
    public void SelectBookmarkRegion(string region)
    {
        if (_bmkEdit is null || _bmkPanel is not { } vm || BookmarkRegionGroup(region) is not { } place) return;
        _bmkRegion = region;
        OnPropertyChanged(nameof(BookmarkRegion));
        var tab = vm.SelectedTab;
        // A switched tab may not have laid out its groups yet; the tab captured before this call
        // lets the post below tell whether a second reveal is needed.
        RevealBookmarkGroup(place.Tab, place.Group);
        RefreshBookmarkPanel();
        RefreshViewportDimensions();
        // A switched tab lays out its groups later, so the group is revealed again once that has happened.
        if (!ReferenceEquals(tab, vm.SelectedTab))
            Dispatcher.UIThread.Post(() =>
            {
                // The post runs later, so it only re-reveals when the same panel is still open and
                // no other fragment was picked in between; a closed or replaced panel or a newer
                // pick makes it a no-op.
                if (ReferenceEquals(vm, _bmkPanel) && _bmkRegion == region) RevealBookmarkGroup(place.Tab, place.Group);
            }, DispatcherPriority.ContextIdle);
        vm.SetLocalizedStatus(() => BmkF("Design.Bookmark.Host.RegionPicked", BmkT("Design.Bookmark.Region." + region)));
    }

    /// <summary>Selects the tab, expands the group and reveals its block, or focuses its first visible field.</summary>
    private void RevealBookmarkGroup(string tabId, string groupId)
    {
        var vm = _bmkPanel;
        if (vm is null) return;
        // Visible tabs are preferred; the full tab list is used only while none are visible.
        IEnumerable<TemplateSettingsTabViewModel> tabs = vm.VisibleTabs.Count > 0 ? vm.VisibleTabs : vm.Tabs;
        var tab = tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && !ReferenceEquals(vm.SelectedTab, tab)) vm.SelectedTab = tab;
        var group = vm.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return;
        group.IsExpanded = true;
        if (group.BlockId is { } blockId)
        {
            vm.RevealBlock(blockId);
            return;
        }
        var field = group.Fields.FirstOrDefault(f => f.IsVisible);
        if (field is not null)
        {
            // Cleared first so focusing the same field again still raises a change.
            vm.FocusedFieldId = null;
            vm.FocusedFieldId = field.Parameter.Id;
        }
    }

    /// <summary>A 3D pick of the whole suite, answered on the panel: find the member under the cursor, map the picked
    /// point onto that member, and read the fragment there from the member's saved model.</summary>
    private void LocateBookmarkRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_bmkEdit is null || _bmkPanel is null) return;
        var document = _session.PreviewDocument;
        var owner = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // Only objects belonging to an item built by this bookmark edit are picked; any other
        // object is ignored.
        if (owner is null || !_bmkItemIds.ContainsValue(owner.Value)) return;
        // The default fragment when the view or the saved model cannot map the point.
        var region = "len";
        var item = document.Items?.FirstOrDefault(i => i.Id == owner);
        var suite = BookmarkInstanceOf(document, owner.Value);
        var mode = BookmarkViewMode;
        // Whole, front, path and print read the member's own model; every view but whole first undoes the placement
        // it is shown under. Any other view keeps the default fragment.
        if ((mode is "whole" or "front" or "path" or "print") && suite is not null && item is not null &&
            BookmarkSavedModel(suite) is { Drawable: true } saved && saved.Model is { } model)
        {
            var point = new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z);
            var mapped = true;
            // Only views other than whole are shown under an extra placement; when that placement
            // cannot be inverted the point is left unmapped and the default fragment stays.
            if (mode != "whole" && BookmarkObservationTransforms(document).TryGetValue(objectId, out var fitOnBed))
            {
                if (Matrix4x4.Invert(fitOnBed, out var fitInverse)) point = Vector3.Transform(point, fitInverse);
                else mapped = false;
            }
            // The item's edit pose composed with the inverse of its source frame takes the
            // member's own coordinates to the scene; inverting it brings the picked point back
            // into member space.
            var source = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (mapped && Matrix4x4.Invert(source, out var sourceInverse))
            {
                var member = Vector3.Transform(point, sourceInverse);
                var frame = BookmarkGenerator.TemplateFrame(model).Origin;
                // The member point is shifted by the suite origin and the model's template frame
                // origin so it lands in the model's own planar coordinates, for example member X
                // 12 with origin X 2 and frame X 3 gives 7.
                region = BookmarkRegionAt(model, new CookieCutterPoint(
                    member.X - suite.Origin.X - frame.X, member.Y - suite.Origin.Y - frame.Y));
            }
        }
        SelectBookmarkRegion(region);
    }

    /// <summary>The Bookmark suite's instance that built the item, if any.</summary>
    private static CadPartSetTemplateInstance? BookmarkInstanceOf(CadDocument document, Guid itemId)
        => CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "decor.bookmark" &&
                x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;

    /// <summary>Which of a suite's fragments a point of the model lies in: a text or pattern recess, the slip, the
    /// plaque, the ramp below it, the tail, tongue or strip of a slotted style, else the rod.</summary>
    internal static string BookmarkRegionAt(BookmarkModel model, CookieCutterPoint point)
    {
        var chain = model.Chain;
        // Text and art recesses are tested first, so a point inside a recess reads as that recess
        // even where it also lies on the plaque or rod.
        if (model.Content.Text.Count > 0 && CookieCutterPlanar.Contains(model.Content.Text, point)) return "text";
        if (model.Content.Art.Count > 0 && CookieCutterPlanar.Contains(model.Content.Art, point)) return "art";
        // An S01 style has no plaque, ramp or slot, so any point outside the recesses is the slip.
        if (chain.IsS01) return "slip";
        // Checked from the top down: at or above Yj is plaque, between Y0 and Yj is the ramp, and
        // only points at or below Y0 go on to the slot test.
        if (point.Y >= chain.Yj) return "plaque";
        if (point.Y > chain.Y0) return "ramp";
        // The slot split is used only when both slot bounds are finite; otherwise an S03 point
        // below Y0 falls through to rod.
        if (chain.IsS03 && double.IsFinite(chain.Yl) && double.IsFinite(chain.Yu))
        {
            if (point.Y < chain.Yl) return "tail";
            // Within the slot band, points within half of T plus G from the centre line are the
            // tongue and the rest the strip; with T 4 and G 1 the tongue reaches 2.5 either side.
            if (point.Y <= chain.Yu) return Math.Abs(point.X) <= (chain.T + chain.G) / 2 ? "tongue" : "strip";
        }
        return "rod";
    }

    private void RefreshBookmarkPanel()
    {
        // Only the panel currently shown as the template settings is refreshed; a stale panel
        // reference leaves everything untouched.
        if (_bmkPanel is null || !ReferenceEquals(_bmkPanel, TemplateSettings) || _bmkEdit is null) return;
        var values = BookmarkValues();
        var (current, pending) = BookmarkResultFor(values);
        var shown = _bmkResult ?? _bmkEdit.Committed;
        var source = shown is null ? null : BookmarkSavedModel(shown);
        // What the view pages read: the display model while every value is right, else the build that produced the
        // shown result.
        var observed = _bmkEdit.DraftErrors.Count == 0 && current is { Drawable: true } && !pending ? current : source;
        // A shown result whose saved model is not yet available is warmed so a later refresh can
        // read it.
        if (shown is not null && source is null) WarmBookmark(shown);
        var panel = _bmkPanel;
        var applied = _bmkEdit.IsApplied;
        // The first state that holds wins: blocked, then import, 2D edit, pending evaluation and
        // awaiting migration all mask the edit session's own state.
        var text = _bmkBlocked is not null ? CadTexts["DeskPlate.State.Blocked"]
            : IsBookmarkImportPending ? BmkT("Design.Bookmark.State.Importing")
            : Bookmark2DHasContent ? BmkT("Design.Bookmark.State.Edit2D")
            : pending ? BmkT("Design.Bookmark.State.Evaluating")
            : _bmkAwait is not null ? BmkT("Design.Bookmark.State.AwaitMigration")
            : CadTexts[_bmkEdit.State switch
            {
                TemplateEditState.Building => "DeskPlate.State.Building",
                TemplateEditState.Invalid => "Template.Host.State.Invalid",
                TemplateEditState.Draft when _bmkEdit.DraftErrors.Count > 0 => "DeskPlate.State.Uncommitted",
                TemplateEditState.Draft or TemplateEditState.Stale => "DeskPlate.State.Pending",
                _ when _bmkEdit.CanUseCurrentResult => "DeskPlate.State.Valid",
                _ => "DeskPlate.State.Failed",
            }];
        _bmkHeader.Phase = CadTexts[applied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
        _bmkHeader.SuiteLine = BmkF("Design.Bookmark.Panel.SuiteLine", _bmkName,
            BookmarkPresetOf(values), BookmarkStyleName(BookmarkParameterResolver.Style(values)));
        if (shown is null)
            _bmkHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", text);
        else
        {
            var m = shown.Measurements;
            // The run's own overall envelope in, result revision and status alongside it.
            _bmkHeader.SummaryLine = BmkF("Design.Bookmark.Panel.Header",
                BmkT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]),
                shown.ResultVersion, text);
        }
        // The body chip, pressed while no fragment is picked, then one chip per fragment of the style.
        var members = new List<DeskPlateChip>
        {
            new(BookmarkRoleName("body"),
                shown?.Output("body") is { } body
                    ? "v" + (body.Revision ?? 1).ToString(CultureInfo.InvariantCulture)
                    : BmkT("Design.Bookmark.Panel.MemberNew"),
                "Design.Bookmark.Member.body", null, _bmkRegion is null),
        };
        // A fragment chip is pressed when it maps to the same tab and group as the picked
        // fragment, so fragments sharing a group, such as thin and ramp, light up together.
        var regionGroup = _bmkRegion is null ? null : BookmarkRegionGroup(_bmkRegion);
        foreach (var region in BookmarkRegions(BookmarkParameterResolver.Style(values)))
            members.Add(new DeskPlateChip(BmkT("Design.Bookmark.Region." + region), "", "Design.Bookmark.Region." + region,
                new RelayCommand(() => SelectBookmarkRegion(region)),
                regionGroup is not null && BookmarkRegionGroup(region) == regionGroup));
        // Existing chips are kept when they still match; otherwise the whole list is rebuilt in
        // order.
        if (!DeskPlateChip.TryKeep(_bmkHeader.Members, members))
        {
            _bmkHeader.Members.Clear();
            foreach (var chip in members) _bmkHeader.Members.Add(chip);
        }
        _bmkHeader.NotifyMembers();
        panel.HeaderContent = _bmkHeader;
        RefreshBookmarkIdentityBlock(panel);
        RefreshBookmarkPresetBlock(panel, values);
        RefreshBookmarkIssues(panel, values, current, pending, _bmkEdit);
        // Every block gets the current, observed and shown results; nothing waits on a build.
        RefreshBookmarkShapeBlocks(panel, values, current, pending, observed, shown);
        RefreshBookmarkArtBlocks(panel, values, current, pending, observed, shown);
        RefreshBookmarkMoldBlocks(panel, values, current, pending, observed, shown);
        RefreshBookmarkBatchBlock(panel);
        RefreshBookmarkViewBlocks(panel, values, current, pending, observed, shown);
        RefreshBookmarkSummary(panel, values, current, pending, shown);
        RefreshBookmarkGroupHints(panel, values, observed, shown);
        RefreshBookmarkObservation();
        RefreshBookmark2D();
    }

    /// <summary>Names which result a page reads when it cannot simply trust the current one: a conflict when the
    /// current evaluation is read but invalid or awaiting migration, else the last valid result's version while the
    /// current evaluation is invalid or the edit has errors.</summary>
    private DeskPlateNotice? BookmarkSourceNotice(BookmarkEvaluation? current, bool pending,
        BookmarkEvaluation? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        // When the page reads the current evaluation itself, a warning is raised only if that
        // evaluation is invalid or awaits migration.
        if (ReferenceEquals(source, current))
            return current.IsValid && _bmkAwait is null
                ? null
                : new DeskPlateNotice(PpNoticeKind.Warning, BmkT("Design.Bookmark.Panel.ReadCurrentConflict"),
                    "Design.Bookmark.Read." + id);
        // When the page reads an older result, the last valid version is named only while the
        // current evaluation is invalid or the draft has errors.
        return !ReferenceEquals(source, current) && shown is not null && (current is { IsValid: false } || _bmkEdit?.DraftErrors.Count > 0)
            ? new DeskPlateNotice(PpNoticeKind.Warning, BmkF("Design.Bookmark.Panel.ReadLastValid", shown.ResultVersion), "Design.Bookmark.Read." + id)
            : null;
    }
}
