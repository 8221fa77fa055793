/*
 * Rebuilds the CAD editor's object tree, and the selection, archive and feature-tree state around
 * it, from the session's preview document. RefreshObjectTree first refreshes derived projections:
 * the boolean-input projection is cached by its Procedural reference, and the feature tree is
 * rebuilt. It then prunes the collapse and brep node caches against the new feature tree. While
 * _refreshingSelection is set, it refills Objects and ObjectTreeItems: top-level groups when the
 * document has no design items, otherwise one row per design item with its suite header, status
 * tag and composed label, then that item's groups and loose objects, and finally objects owned by
 * no item. Selection and inspector state are resolved after the rows exist, and SelectionChanged
 * is raised after the property notifications.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Call after the preview document changes; the whole tree is rebuilt rather than patched. Most
    /// reads go to _session.PreviewDocument, but the committed design rows come from
    /// _session.Document, and that difference is what marks preview-only items. Steps that read
    /// _featureTree or archivedIds must stay after the points where those are rebuilt.
    /// </summary>
    private void RefreshObjectTree()
    {
        RefreshDesignItemPoseDraft();
        RefreshDesignItemDimensionsAsync();
        // Re-resolves the selected transfer target by ItemId against the current
        // DesignTransferTargets, so the selection refers to an entry of the current list; when no
        // target matches the previous ItemId, the selection becomes null. The list's change
        // notification follows this assignment.
        SelectedTransferTarget = DesignTransferTargets.FirstOrDefault(target => target.ItemId == SelectedTransferTarget?.ItemId);
        OnPropertyChanged(nameof(DesignTransferTargets));
        SynchronizeFeatureEditor();
        NormalizeTemplatePresentationContext();
        var document = _session.PreviewDocument;
        // The boolean-input projection is rebuilt only when document.Procedural is a different
        // reference from the one it was last built from. The test is by reference, not by content,
        // so the same Procedural instance reuses the cached _booleanInputs.
        if (!ReferenceEquals(_booleanInputState, document.Procedural))
        {
            _booleanInputs = CadBooleanInputProjection.Build(document);
            _booleanInputState = document.Procedural;
        }
        // Builds the feature tree with three text callbacks: the active flag picks the Active or
        // Historic text, a failed id is inserted into the Failed format with the invariant
        // culture, and the revert flag picks the Revert or Reset repair text. _featureTree must be
        // assigned before the pruning and nested-source steps below, which read its ByObject map.
        _featureTree = CadFeatureTreeProjection.Build(document,
            active => active ? CadTexts["EditorUi.Feature.Parameters.Active"] : CadTexts["EditorUi.Feature.Parameters.Historic"],
            id => string.Format(CultureInfo.InvariantCulture, CadTexts["EditorUi.Feature.Parameters.Failed"], id),
            revert => revert ? CadTexts["Design.TubeCap.Repairs.Revert"] : CadTexts["Design.TubeCap.Repairs.Reset"]);
        // Runs against the feature tree just built, before the selected-feature properties are
        // notified.
        ApplyFeatureBuildFailureState();
        OnPropertyChanged(nameof(SelectedTreeFeatures));
        OnPropertyChanged(nameof(HasSelectedTreeFeatures));
        RefreshFeatureTreeEditingState();
        // The two collapse sets are pruned in opposite directions. A collapsed feature-object id
        // is dropped once the object has entries in ByObject, while a collapsed brep id is kept
        // only while the object still has entries. Example: an id present in ByObject is removed
        // from _collapsedFeatureObjects and retained in _collapsedBrepObjects.
        _collapsedFeatureObjects.RemoveWhere(id => _featureTree.ByObject.ContainsKey(id));
        _collapsedBrepObjects.RemoveWhere(id => !_featureTree.ByObject.ContainsKey(id));
        // ToArray takes the stale keys first, because removing from _brepTreeNodes while
        // enumerating its Keys would throw. Each stale id is removed from both _brepTreeNodes and
        // _brepTreeNodeKeys in the same step.
        foreach (var objectId in _brepTreeNodes.Keys.Where(id => !_featureTree.ByObject.ContainsKey(id)).ToArray())
        {
            _brepTreeNodes.Remove(objectId);
            _brepTreeNodeKeys.Remove(objectId);
        }
        OnPropertyChanged(nameof(UnboundTreeFeatures));
        OnPropertyChanged(nameof(HasUnboundTreeFeatures));
        // An object counts as archived when its presentation entry is hidden or locked. With no
        // Procedural data or no Presentation, the set is empty and nothing is archived. Archived
        // objects are listed in ArchivedInputs and left out of group member rows.
        var archivedIds = (document.Procedural?.Presentation?.Objects ?? Array.Empty<CadObjectPresentation>())
            .Where(presentation => !presentation.IsVisible || presentation.IsLocked)
            .Select(presentation => presentation.ObjectId)
            .ToHashSet();
        // Only the professional editor collects the ids of objects used as inputs by any feature
        // entry; those objects are then left out of group member rows. In other editors the set is
        // empty, so group members are not filtered on this.
        var nestedSourceIds = IsProfessionalEditor
            ? _featureTree.ByObject.Values
                .SelectMany(entries => entries)
                .SelectMany(entry => entry.Inputs)
                .Select(input => input.ObjectId)
                .ToHashSet()
            : [];
        // The archived selection is kept by id across the rebuild. If an archived input with the
        // previous id still exists, it is reselected; otherwise the first archived input is
        // chosen, and with an empty list the selection becomes null. ArchivedInputs follows
        // document.Objects order.
        var previousArchivedId = SelectedArchivedInput?.Id;
        ArchivedInputs.Clear();
        foreach (var item in document.Objects.Where(item => archivedIds.Contains(item.Id)))
            ArchivedInputs.Add(item);
        SelectedArchivedInput = ArchivedInputs.FirstOrDefault(item => item.Id == previousArchivedId)
            ?? ArchivedInputs.FirstOrDefault();
        OnPropertyChanged(nameof(HasArchivedInputs));
        OnPropertyChanged(nameof(CanRestoreArchivedInput));
        var selectedIds = document.SelectedObjectIds.ToHashSet();
        // When there is no primary object or it has left the selection, the first selected object
        // in document order takes its place. If nothing is selected, it becomes null.
        if (!_primarySelectedObjectId.HasValue || !selectedIds.Contains(_primarySelectedObjectId.Value))
            _primarySelectedObjectId = document.Objects.Where(item => selectedIds.Contains(item.Id)).Select(item => (Guid?)item.Id).FirstOrDefault();
        // The flag stays set for the whole rebuild of Objects and ObjectTreeItems and is cleared
        // in the outer finally, so it is false again even when the rebuild throws.
        _refreshingSelection = true;
        try
        {
            // Objects mirrors document.Objects in document order; SelectedObject is later resolved
            // from this list.
            Objects.Clear();
            foreach (var item in document.Objects) Objects.Add(item);
            ObjectTreeItems.Clear();
            // Collects every object listed under some group row, across all design items. The
            // loose-object passes below skip these ids, so an object already listed under a group
            // gets no second loose row.
            var groupedObjectIds = new HashSet<Guid>();
            // Adds one group row and, when expanded, its child groups and then its remaining
            // direct members. Only members with the given owner ItemId count; with owner null that
            // means objects not tied to any design item. A group with no qualifying members adds no
            // row, and neither do its children. Listed members are marked in groupedObjectIds, so
            // they are not listed again as loose objects.
            void AddObjectTreeGroup(CadGroup group, int depth, Guid? owner)
            {
                // Archived objects and, in the professional editor, feature input sources are also
                // excluded here; the member count shown in the row is taken after this filtering.
                var members = document.Objects.Where(item => item.ItemId == owner && group.MemberObjectIds.Contains(item.Id) && !archivedIds.Contains(item.Id) && !nestedSourceIds.Contains(item.Id)).ToArray();
                if (members.Length == 0) return;
                groupedObjectIds.UnionWith(members.Select(item => item.Id));
                // A group is expanded unless its id is in _collapsedGroupIds; the toggle text
                // follows that state.
                var expanded = !_collapsedGroupIds.Contains(group.Id);
                // The row's hidden flag is set only when all counted members are invisible, and
                // the automation ids use the N format, 32 hex digits without hyphens. Example:
                // three qualifying members give the subtitle "3 members · Click to select the
                // group" and GroupMemberCount 3.
                ObjectTreeItems.Add(new CadObjectTreeItem(null, group.Id, group.Name, $"{members.Length} members · Click to select the group", "Group", group.IsLocked, members.All(item => !item.IsVisible), $"CadGroup_{group.Id:N}", expanded, expanded ? "Collapse" : "Expand", $"CadGroupToggle_{group.Id:N}") { GroupMemberCount = members.Length, Depth = depth, ItemId = owner });
                // A collapsed group still marks its members as placed above.
                if (!expanded) return;
                // Child groups are emitted one level deeper and with the same owner, before the
                // group's own remaining members, so every level keeps filtering by the same design
                // item.
                var childGroups = document.Groups.Where(child => child.ParentGroupId == group.Id).ToArray();
                // Members that also appear in a child group are listed under that child only.
                var nested = childGroups.SelectMany(child => child.MemberObjectIds).ToHashSet();
                foreach (var child in childGroups)
                    AddObjectTreeGroup(child, depth + 1, owner);
                // Remaining direct members are copied with Depth one below the group row, and the
                // group's id is passed to CreateObjectTreeItem.
                foreach (var member in members.Where(member => !nested.Contains(member.Id)))
                    ObjectTreeItems.Add(CreateObjectTreeItem(member, group.Id, string.Empty) with { Depth = depth + 1 });
            }
            // Collapse state for groups that no longer exist in the document is dropped before any
            // group row is built.
            _collapsedGroupIds.RemoveWhere(id => !document.Groups.Any(group => group.Id == id));
            // Without design items, top-level groups are listed at depth 0 with owner null, which
            // counts only objects whose ItemId is null. With design items, groups are listed under
            // each expanded item instead; objects without an ItemId are then never placed under
            // groups and fall through to the loose rows at the end.
            if (document.Items is null)
                foreach (var group in document.Groups.Where(group => group.ParentGroupId is null))
                    AddObjectTreeGroup(group, 0, null);
            var procedural = document.Procedural;
            // Collects the design item ids produced by procedural nodes: outputs of
            // multi-templates and part-set templates, plus, for a template node, the ItemId of the
            // object whose id CadProceduralGraph.ObjectId derives from the program id, the node id
            // and "template_" followed by the node id. OfType drops objects with no ItemId. With
            // no Procedural data the set is empty. It feeds IsTemplateItem on each item row.
            var tagged = procedural is null
                ? new HashSet<Guid>()
                : procedural.Program.Nodes.SelectMany(node =>
                        (node.MultiTemplate?.Outputs.Select(output => output.ItemId) ?? Enumerable.Empty<Guid>())
                        .Concat(node.PartSetTemplate?.Outputs.Select(output => output.ItemId) ?? Enumerable.Empty<Guid>())
                        .Concat(node.Template is null ? Enumerable.Empty<Guid>() : document.Objects
                            .Where(value => value.Id == CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id, "template_" + node.Id))
                            .Select(value => value.ItemId).OfType<Guid>()))
                    .ToHashSet();
            // Part-set instances located in the preview document; each design item below looks for
            // the instance whose outputs contain its id.
            var fleetTemplates = CadDesignSession.LocatePartSets(document);
            // Design rows come from the committed _session.Document, not the preview. An item that
            // is a part-set output in the preview but absent here gets the Preview tag below. A
            // null Items list yields no rows.
            var designRows = _session.Document.Items ?? Array.Empty<CadDesignItem>();
            var designRowIds = designRows.Select(row => row.Id).ToHashSet();
            // Instance ids already handled, so header decisions happen once per part-set instance:
            // only the first design item of an instance, in document.Items order, can receive a
            // suite header. Each branch calls Add before its output-count test, so a single-output
            // instance is still marked as handled even though it gets no header.
            var templateItems = new HashSet<Guid>();
            // Headers are stored as functions and rebuilt from scratch on each refresh. Each is
            // evaluated once below for its row's SuiteHeader, and the dictionary keeps them after
            // the refresh.
            _suiteHeaderTexts.Clear();
            // Instances whose header was shown on some row; every later item of the same instance
            // then has the suite-name prefix stripped from its label as well.
            var displayedSuiteItems = new HashSet<Guid>();
            foreach (var designItem in document.Items ?? Array.Empty<CadDesignItem>())
            {
                // Pairs every output of every located instance with its instance and picks the
                // first output whose ItemId is this design item. fleetGroup is null when the item
                // is not a part-set output, and every template-specific step below is then
                // skipped.
                var fleetGroup = fleetTemplates.SelectMany(item => item.Instance.Outputs.Select(output => new { item.Instance, Output = output }))
                    .FirstOrDefault(item => item.Output.ItemId == designItem.Id);
                // These template ids never get a suite header: they are only marked as handled in
                // templateItems, and the branch chain that follows is skipped for them.
                var preview = fleetGroup?.Instance.TemplateId is "text-signage.door-sign" or "containers.storage-box" or "containers.desk-tray" or "containers.pen-holder" or "stands-holders.cable-organizer" or "stands-holders.cable-winder";
                // For a later item of an already handled instance, the matching branch's Add
                // returns false and the chain falls through. The remaining branches test other
                // template ids or call Add again and fail, so the item ends with no header.
                if (preview) templateItems.Add(fleetGroup!.Instance.InstanceId);
                else if (fleetGroup?.Instance.TemplateId == "containers.lidded-box" && templateItems.Add(fleetGroup.Instance.InstanceId))
                    _suiteHeaderTexts[designItem.Id] = () => LiddedBoxRoleName(fleetGroup.Output.Role);
                else if (fleetGroup?.Instance.TemplateId == "stands-holders.device-stand" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.DeviceStand"];
                else if (fleetGroup?.Instance.TemplateId == "stands-holders.headphone-stand" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.HeadphoneStand"];
                else if (fleetGroup?.Instance.TemplateId == "kitchen-bath.soap-dish" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.SoapDish"];
                else if (fleetGroup?.Instance.TemplateId is "kitchen-bath.sponge-rack" or "home-hardware.light-hook" or "home-hardware.furniture-knob-pull" or "home-hardware.tube-end-cap" or "home-hardware.shim-wedge" or "garden.flower-frog" or "decor.holiday-pendant" or "decor.pattern-coaster" or "craft.hand-stamp" or "craft.stencil" or "kitchen-bath.napkin-ring" or "decor.bookmark" or "engineering-parts.bushing")
                {
                    // These templates list their members without a suite header.
                }
                else if (fleetGroup?.Instance.TemplateId == "kitchen-bath.toothbrush-rack" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.ToothbrushRack"];
                else if (fleetGroup?.Instance.TemplateId == "kitchen-bath.bag-clip" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.BagClip"];
                else if (fleetGroup?.Instance.TemplateId == "garden.plant-label" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.PlantLabel"];
                else if (fleetGroup?.Instance.TemplateId == "garden.planter" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.Planter"];
                else if (fleetGroup?.Instance.TemplateId == "decor.photo-plaque" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.PhotoPlaque"];
                else if (fleetGroup?.Instance.TemplateId == "craft.cookie-cutter-stamp" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.CookieCutter"];
                else if (fleetGroup?.Instance.TemplateId == "craft.emboss-tool" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.EmbossTool.Tree.Tag"];
                else if (fleetGroup?.Instance.TemplateId == "engineering-parts.bearing-housing" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => BearingHousingRoleName(fleetGroup.Output.Role, BearingHousingParameterResolver.Structure(fleetGroup.Instance.Parameters));
                else if (fleetGroup?.Instance.TemplateId == "engineering-parts.split-collar" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => SplitCollarRoleName(fleetGroup.Output.Role);
                else if (fleetGroup?.Instance.TemplateId == "decor.picture-frame" && templateItems.Add(fleetGroup.Instance.InstanceId))
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.Tree.Tag.PictureFrame"];
                else if (fleetGroup?.Instance.TemplateId == "garden.plant-clip" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.TreeTag.PlantClip"];
                else if (fleetGroup?.Instance.TemplateId == "text-signage.storage-label" && templateItems.Add(fleetGroup.Instance.InstanceId) && fleetGroup.Instance.Outputs.Count > 1)
                    _suiteHeaderTexts[designItem.Id] = () => CadTexts["Design.StorageLabel.Tree.Tag"];
                else if (fleetGroup is not null && templateItems.Add(fleetGroup.Instance.InstanceId))
                {
                    // Fallback for any other template. A multi-output instance gets the Desk suite
                    // header; a single-output one gets a key built from the resolved "structure"
                    // value, so value s gives "Design.Tag.Desk." followed by s. The structure
                    // value is read now, while its text is looked up only when the function runs.
                    var structure = DeskPlateParameterResolver.E(fleetGroup.Instance.Parameters, "structure");
                    _suiteHeaderTexts[designItem.Id] = fleetGroup.Instance.Outputs.Count > 1 ? () => CadTexts["Design.Tree.Tag.Desk"] : () => CadTexts["Design.Tag.Desk." + structure];
                }
                // The header text is produced here, once per row, and is null when no header was
                // stored for this item.
                var header = _suiteHeaderTexts.TryGetValue(designItem.Id, out var headerText) ? headerText() : null;
                // The first matching condition picks the status tag key: auxiliary items, then
                // preview-only items, then a pending cable-organizer count for the edited
                // instance, then per-template checks. Member problems are tested before readiness,
                // and SignatureMismatch before State, so they win. A not-ready State of "pending"
                // or "invalid" maps to its own key and anything else to Unknown; tube caps and
                // shim wedges have no Invalid key. Historic-geometry checks run only when
                // fleetGroup is null. Otherwise the bearing-housing, bushing and split-collar
                // helpers are tried in order, and tagKey may end null.
                string? tagKey = designItem.Auxiliary is not null ? "Design.Items.Picker.TagAuxiliary"
                    : fleetGroup is not null && !designRowIds.Contains(designItem.Id) ? "Design.Tree.Tag.Preview"
                    : fleetGroup is not null && _clipEdit?.InstanceId == fleetGroup.Instance.InstanceId && CableOrganizerCountPending ? "CableOrganizer.Tree.Tag.CountPending"
                    : fleetGroup?.Instance.TemplateId == "home-hardware.tube-end-cap" && TubeCapIdentityOf(fleetGroup.Instance) is { Ready: false } cap ? (cap.State == "pending" ? "TubeCap.Tree.Tag.Pending" : "TubeCap.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "home-hardware.shim-wedge" && ShimWedgeIdentityOf(fleetGroup.Instance) is { Ready: false } shim ? (shim.State == "pending" ? "ShimWedge.Tree.Tag.Pending" : "ShimWedge.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "garden.plant-label" && PlantLabelIdentityOf(fleetGroup.Instance) is { Ready: false } plantLabel ? (plantLabel.State == "pending" ? "PlantLabel.Tree.Tag.Pending" : plantLabel.State == "invalid" ? "PlantLabel.Tree.Tag.Invalid" : "PlantLabel.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "garden.planter" && PlanterIdentityOf(fleetGroup.Instance) is { Ready: false } planter ? (planter.State == "pending" ? "Planter.Tree.Tag.Pending" : planter.State == "invalid" ? "Planter.Tree.Tag.Invalid" : "Planter.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "garden.plant-clip" && PlantClipIdentityOf(fleetGroup.Instance) is { Ready: false } clip ? (clip.State == "pending" ? "PlantClip.Tree.Tag.Pending" : clip.State == "invalid" ? "PlantClip.Tree.Tag.Invalid" : "PlantClip.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "garden.flower-frog" && FlowerFrogIdentityOf(fleetGroup.Instance) is { Ready: false } frog ? (frog.State == "pending" ? "FlowerFrog.Tree.Tag.Pending" : frog.State == "invalid" ? "FlowerFrog.Tree.Tag.Invalid" : "FlowerFrog.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "decor.picture-frame" && CadDesignSession.PictureFrameMembers(document, fleetGroup.Instance) is not null ? "PictureFrame.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "decor.picture-frame" && PictureFrameIdentityOf(fleetGroup.Instance) is { Ready: false } frame ? (frame.State == "pending" ? "PictureFrame.Tree.Tag.Pending" : frame.State == "invalid" ? "PictureFrame.Tree.Tag.Invalid" : "PictureFrame.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "decor.holiday-pendant" && CadDesignSession.HolidayPendantResourceProblem(fleetGroup.Instance) is not null ? "HolidayPendant.Tree.Tag.ResourceMissing"
                    : fleetGroup?.Instance.TemplateId == "decor.holiday-pendant" && HolidayPendantIdentityOf(fleetGroup.Instance) is { Ready: false } pendant ? (pendant.State == "pending" ? "HolidayPendant.Tree.Tag.Pending" : pendant.State == "invalid" ? "HolidayPendant.Tree.Tag.Invalid" : "HolidayPendant.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "decor.pattern-coaster" && CadDesignSession.PatternCoasterResourceProblem(fleetGroup.Instance) is not null ? "PatternCoaster.Tree.Tag.ResourceMissing"
                    : fleetGroup?.Instance.TemplateId == "decor.pattern-coaster" && PatternCoasterIdentityOf(fleetGroup.Instance) is { Ready: false } pattern ? (pattern.State == "pending" ? "PatternCoaster.Tree.Tag.Pending" : pattern.State == "invalid" ? "PatternCoaster.Tree.Tag.Invalid" : "PatternCoaster.Tree.Tag.Unknown")
                    : fleetGroup?.Instance.TemplateId == "decor.photo-plaque" && CadDesignSession.PhotoPlaqueMemberProblem(document, fleetGroup.Instance) is not null ? "PhotoPlaque.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "decor.photo-plaque" && PhotoPlaqueIdentityOf(fleetGroup.Instance) is { Ready: false } plaque ? (plaque.State == "pending" ? "PhotoPlaque.Tree.Tag.Pending" : plaque.State == "invalid" ? "PhotoPlaque.Tree.Tag.Invalid" : "PhotoPlaque.Tree.Tag.Unknown")
                    : fleetGroup is null && PlantLabelHistoricGeometryInvalid(document, designItem.Id) ? "PlantLabel.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && PlanterHistoricGeometryInvalid(document, designItem.Id) ? "Planter.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && PlantClipHistoricGeometryInvalid(document, designItem.Id) ? "PlantClip.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && FlowerFrogHistoricGeometryInvalid(document, designItem.Id) ? "FlowerFrog.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && PictureFrameHistoricGeometryInvalid(document, designItem.Id) ? "PictureFrame.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && HolidayPendantHistoricGeometryInvalid(document, designItem.Id) ? "HolidayPendant.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && PatternCoasterHistoricGeometryInvalid(document, designItem.Id) ? "PatternCoaster.Tree.Tag.HistoricInvalid"
                    : fleetGroup is null && PhotoPlaqueHistoricGeometryInvalid(document, designItem.Id) ? "PhotoPlaque.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "craft.cookie-cutter-stamp" && CadDesignSession.CookieCutterMemberProblem(document, fleetGroup.Instance) is not null ? "Design.CookieCutter.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "craft.cookie-cutter-stamp" && CookieCutterIdentityOf(fleetGroup.Instance) is { Ready: false } cutter ? (cutter.SignatureMismatch ? "Design.CookieCutter.Tree.Tag.SigMismatch" : cutter.State == "pending" ? "Design.CookieCutter.Tree.Tag.Pending" : cutter.State == "invalid" ? "Design.CookieCutter.Tree.Tag.Invalid" : "Design.CookieCutter.Tree.Tag.Unknown")
                    : fleetGroup is null && CookieCutterHistoricGeometryInvalid(document, designItem.Id) ? "Design.CookieCutter.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "craft.hand-stamp" && CadDesignSession.HandStampMemberProblem(document, fleetGroup.Instance) is not null ? "Design.HandStamp.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "craft.hand-stamp" && HandStampIdentityOf(fleetGroup.Instance) is { Ready: false } stamp ? (stamp.SignatureMismatch ? "Design.HandStamp.Tree.Tag.SigMismatch" : stamp.State == "pending" ? "Design.HandStamp.Tree.Tag.Pending" : stamp.State == "invalid" ? "Design.HandStamp.Tree.Tag.Invalid" : "Design.HandStamp.Tree.Tag.Unknown")
                    : fleetGroup is null && HandStampHistoricGeometryInvalid(document, designItem.Id) ? "Design.HandStamp.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "craft.stencil" && CadDesignSession.StencilMemberProblem(document, fleetGroup.Instance) is not null ? "Design.Stencil.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "craft.stencil" && StencilIdentityOf(fleetGroup.Instance) is { Ready: false } sten ? (sten.SignatureMismatch ? "Design.Stencil.Tree.Tag.SigMismatch" : sten.State == "pending" ? "Design.Stencil.Tree.Tag.Pending" : sten.State == "invalid" ? "Design.Stencil.Tree.Tag.Invalid" : "Design.Stencil.Tree.Tag.Unknown")
                    : fleetGroup is null && StencilHistoricGeometryInvalid(document, designItem.Id) ? "Design.Stencil.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "craft.emboss-tool" && CadDesignSession.EmbossToolMemberProblem(document, fleetGroup.Instance) is not null ? "Design.EmbossTool.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "craft.emboss-tool" && EmbossToolIdentityOf(fleetGroup.Instance) is { Ready: false } emb ? (emb.SignatureMismatch ? "Design.EmbossTool.Tree.Tag.SigMismatch" : emb.State == "pending" ? "Design.EmbossTool.Tree.Tag.Pending" : emb.State == "invalid" ? "Design.EmbossTool.Tree.Tag.Invalid" : "Design.EmbossTool.Tree.Tag.Unknown")
                    : fleetGroup is null && EmbossToolHistoricGeometryInvalid(document, designItem.Id) ? "Design.EmbossTool.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "kitchen-bath.napkin-ring" && CadDesignSession.NapkinRingMemberProblem(document, fleetGroup.Instance) is not null ? "Design.NapkinRing.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "kitchen-bath.napkin-ring" && NapkinRingIdentityOf(fleetGroup.Instance) is { Ready: false } ring ? (ring.SignatureMismatch ? "Design.NapkinRing.Tree.Tag.SigMismatch" : ring.State == "pending" ? "Design.NapkinRing.Tree.Tag.Pending" : ring.State == "invalid" ? "Design.NapkinRing.Tree.Tag.Invalid" : "Design.NapkinRing.Tree.Tag.Unknown")
                    : fleetGroup is null && NapkinRingHistoricGeometryInvalid(document, designItem.Id) ? "Design.NapkinRing.Tree.Tag.HistoricInvalid"
                    : fleetGroup?.Instance.TemplateId == "decor.bookmark" && CadDesignSession.BookmarkMemberProblem(document, fleetGroup.Instance) is not null ? "Design.Bookmark.Tree.Tag.MembersIncomplete"
                    : fleetGroup?.Instance.TemplateId == "decor.bookmark" && BookmarkIdentityOf(fleetGroup.Instance) is { Ready: false } bm ? (bm.SignatureMismatch ? "Design.Bookmark.Tree.Tag.SigMismatch" : bm.State == "pending" ? "Design.Bookmark.Tree.Tag.Pending" : bm.State == "invalid" ? "Design.Bookmark.Tree.Tag.Invalid" : "Design.Bookmark.Tree.Tag.Unknown")
                    : fleetGroup is null && BookmarkHistoricGeometryInvalid(document, designItem.Id) ? "Design.Bookmark.Tree.Tag.HistoricInvalid"
                    : BearingHousingTreeTagKey(document, fleetGroup?.Instance, designItem.Id) ?? BushingTreeTagKey(document, fleetGroup?.Instance, designItem.Id) ?? SplitCollarTreeTagKey(document, fleetGroup?.Instance, designItem.Id);
                // The key's prefix chooses its lookup, by ordinal comparison. EmbossTool,
                // NapkinRing, Bookmark, BearingHousing, Bushing and SplitCollar keys go through
                // EmtT, NkrT, BmkT, BrhT, BshT and SclT in turn, and every other key through the
                // CadTexts indexer. A null key leaves the tag null; both the text and the key are
                // stored on the row.
                string? tag = tagKey is null ? null : tagKey.StartsWith("Design.EmbossTool.", StringComparison.Ordinal) ? EmtT(tagKey) : tagKey.StartsWith("Design.NapkinRing.", StringComparison.Ordinal) ? NkrT(tagKey) : tagKey.StartsWith("Design.Bookmark.", StringComparison.Ordinal) ? BmkT(tagKey) : tagKey.StartsWith("Design.BearingHousing.", StringComparison.Ordinal) ? BrhT(tagKey) : tagKey.StartsWith("Design.Bushing.", StringComparison.Ordinal) ? BshT(tagKey) : tagKey.StartsWith("Design.SplitCollar.", StringComparison.Ordinal) ? SclT(tagKey) : CadTexts[tagKey];
                // The base label is rewritten step by step below. At most one template block
                // applies, since each tests a different TemplateId.
                var label = OutputItemName(document, designItem);
                // A header is only stored in branches where fleetGroup is not null, so the
                // null-forgiving access here holds.
                if (header is not null)
                    displayedSuiteItems.Add(fleetGroup!.Instance.InstanceId);
                // suiteSource is also true for later items of an instance whose header appeared on
                // an earlier row.
                var suiteSource = fleetGroup is not null && displayedSuiteItems.Contains(fleetGroup.Instance.InstanceId);
                if (suiteSource)
                {
                    var prefix = fleetGroup!.Instance.SuiteName + " · ";
                    // The prefix is removed only when something remains after it. Example:
                    // SuiteName "Office" and label "Office · Lid" give "Lid", while a label of
                    // exactly "Office · " stays unchanged.
                    if (label.StartsWith(prefix, StringComparison.Ordinal) && label.Length > prefix.Length)
                        label = label[prefix.Length..];
                }
                // Lidded-box members get the LiddedBox member format with the output revision,
                // which defaults to 1 when null; when no output matches, the label is left as it
                // is.
                if (fleetGroup?.Instance.TemplateId == "containers.lidded-box")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    var revision = output?.Revision ?? 1;
                    if (output is not null) label = CadTexts.Format("Design.Tree.Member.LiddedBox", label, revision);
                }
                // With several outputs, the label carries the member's revision (1 when null); a
                // single output shows the role name and the instance ResultVersion instead.
                if (fleetGroup?.Instance.TemplateId == "stands-holders.device-stand")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.DeviceStand", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.DeviceStandSingle", [label, DeviceStandRoleName(output.Role), fleetGroup.Instance.ResultVersion]);
                        // While this instance is the one in _standEdit and _standPanel exists, a
                        // member whose role is not among the members defined for the edited
                        // "struct" value is wrapped in the Retire format.
                        if (_standEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _standPanel is not null
                            && !DeviceStandTemplateDefinition.Members(DeviceStandParameterResolver.E(DeviceStandValues(), "struct")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.DeviceStandRetire", [label]);
                    }
                }
                // Cable organizer and cable winder members carry the instance ResultVersion, with
                // no revision or retire handling.
                if (fleetGroup?.Instance.TemplateId == "stands-holders.cable-organizer")
                    label = CadTexts.Format("Design.Tree.Member.CableOrganizer", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "stands-holders.cable-winder")
                    label = CadTexts.Format("Design.Tree.Member.CableWinder", [label, fleetGroup.Instance.ResultVersion]);
                // Same shape as the device stand: the revision for multi-output instances,
                // ResultVersion for a single output, and a retire check through _hphEdit,
                // _hphPanel and the edited "style" value.
                if (fleetGroup?.Instance.TemplateId == "stands-holders.headphone-stand")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.HeadphoneStand", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.HeadphoneStandSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_hphEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _hphPanel is not null
                            && !HeadphoneStandTemplateDefinition.Members(HeadphoneStandParameterResolver.E(HeadphoneStandValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.HeadphoneStandRetire", [label]);
                    }
                }
                // Soap dish follows the same pattern, with the retire check through _sdhEdit and
                // _sdhPanel.
                if (fleetGroup?.Instance.TemplateId == "kitchen-bath.soap-dish")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.SoapDish", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.SoapDishSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_sdhEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _sdhPanel is not null
                            && !SoapDishTemplateDefinition.Members(SoapDishParameterResolver.E(SoapDishValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.SoapDishRetire", [label]);
                    }
                }
                // Sponge rack labels get the ResultVersion format only when this item is among the
                // instance outputs.
                if (fleetGroup?.Instance.TemplateId == "kitchen-bath.sponge-rack"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.SpongeRack", [label, fleetGroup.Instance.ResultVersion]);
                // Toothbrush rack follows the stand pattern, with the retire check through
                // _tbrEdit and _tbrPanel.
                if (fleetGroup?.Instance.TemplateId == "kitchen-bath.toothbrush-rack")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.ToothbrushRack", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.ToothbrushRackSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_tbrEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _tbrPanel is not null
                            && !ToothbrushRackTemplateDefinition.Members(ToothbrushRackParameterResolver.E(ToothbrushRackValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.ToothbrushRackRetire", [label]);
                    }
                }
                // Bag clip follows the stand pattern, with the retire check through _bgcEdit and
                // _bgcPanel.
                if (fleetGroup?.Instance.TemplateId == "kitchen-bath.bag-clip")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.BagClip", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.BagClipSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_bgcEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _bgcPanel is not null
                            && !BagClipTemplateDefinition.Members(BagClipParameterResolver.E(BagClipValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.BagClipRetire", [label]);
                    }
                }
                // The light hook, knob pull, tube cap and shim wedge blocks share one shape: the
                // ResultVersion format applies when the item is one of the instance outputs.
                if (fleetGroup?.Instance.TemplateId == "home-hardware.light-hook"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.LightHook", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "home-hardware.furniture-knob-pull"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.KnobPull", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "home-hardware.tube-end-cap"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.TubeCap", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "home-hardware.shim-wedge"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.ShimWedge", [label, fleetGroup.Instance.ResultVersion]);
                // Plant label follows the stand pattern, with the retire check through _pltEdit
                // and _pltPanel.
                if (fleetGroup?.Instance.TemplateId == "garden.plant-label")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.PlantLabel", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.PlantLabelSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_pltEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _pltPanel is not null
                            && !PlantLabelTemplateDefinition.Members(PlantLabelParameterResolver.E(PlantLabelValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.PlantLabelRetire", [label]);
                    }
                }
                // Planter follows the stand pattern, with the retire check through _plnEdit and
                // _plnPanel.
                if (fleetGroup?.Instance.TemplateId == "garden.planter")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.Planter", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.PlanterSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_plnEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _plnPanel is not null
                            && !PlanterTemplateDefinition.Members(PlanterParameterResolver.E(PlanterValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.PlanterRetire", [label]);
                    }
                }
                // Flower frog, holiday pendant and pattern coaster use the same ResultVersion-only
                // shape.
                if (fleetGroup?.Instance.TemplateId == "garden.flower-frog"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.FlowerFrog", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "decor.holiday-pendant"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.HolidayPendant", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "decor.pattern-coaster"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Tree.Member.PatternCoaster", [label, fleetGroup.Instance.ResultVersion]);
                // Photo plaque chooses between the revision and ResultVersion formats like the
                // stands, but has no retire check.
                if (fleetGroup?.Instance.TemplateId == "decor.photo-plaque")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.PhotoPlaque", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.PhotoPlaqueSingle", [label, fleetGroup.Instance.ResultVersion]);
                }
                // For multi-output cookie cutters, the member text is built from the role name and
                // revision, and the label computed so far is dropped; single-output instances keep
                // the label with ResultVersion.
                if (fleetGroup?.Instance.TemplateId == "craft.cookie-cutter-stamp")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.CookieCutter.Tree.Member", [CookieCutterRoleName(output.Role), output.Revision ?? 1])
                            : CadTexts.Format("Design.CookieCutter.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                }
                // Hand stamp mirrors the cookie cutter, except that the role name is resolved from
                // the instance as well as the role.
                if (fleetGroup?.Instance.TemplateId == "craft.hand-stamp")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.HandStamp.Tree.Member", [HandStampRoleName(fleetGroup.Instance, output.Role), output.Revision ?? 1])
                            : CadTexts.Format("Design.HandStamp.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                }
                // Stencil members use the single-member format whatever the output count.
                if (fleetGroup?.Instance.TemplateId == "craft.stencil"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = CadTexts.Format("Design.Stencil.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                // Emboss tool labels are formatted through EmtF rather than CadTexts.Format, using
                // the role name and revision for multi-output instances.
                if (fleetGroup?.Instance.TemplateId == "craft.emboss-tool")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? EmtF("Design.EmbossTool.Tree.Member", [EmbossToolRoleName(output.Role), output.Revision ?? 1])
                            : EmtF("Design.EmbossTool.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                }
                // Napkin ring and bookmark labels use NkrF and BmkF with the single-member format
                // and ResultVersion.
                if (fleetGroup?.Instance.TemplateId == "kitchen-bath.napkin-ring"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = NkrF("Design.NapkinRing.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                if (fleetGroup?.Instance.TemplateId == "decor.bookmark"
                    && fleetGroup.Instance.Outputs.Any(member => member.ItemId == designItem.Id))
                    label = BmkF("Design.Bookmark.Tree.MemberSingle", [label, fleetGroup.Instance.ResultVersion]);
                // Bearing housing, bushing and split collar delegate the text to helpers; a null
                // result keeps the label built so far.
                if (fleetGroup?.Instance.TemplateId == "engineering-parts.bearing-housing")
                {
                    var member = BearingHousingTreeMemberText(fleetGroup.Instance, designItem.Id, label);
                    if (member is not null) label = member;
                }
                if (fleetGroup?.Instance.TemplateId == "engineering-parts.bushing")
                {
                    var member = BushingTreeMemberText(fleetGroup.Instance, designItem.Id, label);
                    if (member is not null) label = member;
                }
                if (fleetGroup?.Instance.TemplateId == "engineering-parts.split-collar")
                {
                    var member = SplitCollarTreeMemberText(fleetGroup.Instance, designItem.Id, label);
                    if (member is not null) label = member;
                }
                // Picture frame members get the revision format whatever the output count; the
                // retire check uses the resolved Style of the edited values.
                if (fleetGroup?.Instance.TemplateId == "decor.picture-frame")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = CadTexts.Format("Design.Tree.Member.PictureFrame", [label, output.Revision ?? 1]);
                        if (_pfrEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _pfrPanel is not null
                            && !PictureFrameTemplateDefinition.Members(PictureFrameParameterResolver.Style(PictureFrameValues())).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.PictureFrameRetire", [label]);
                    }
                }
                // Plant clip follows the stand pattern, with the retire check through _pclEdit and
                // _pclPanel.
                if (fleetGroup?.Instance.TemplateId == "garden.plant-clip")
                {
                    var output = fleetGroup.Instance.Outputs.FirstOrDefault(item => item.ItemId == designItem.Id);
                    if (output is not null)
                    {
                        label = fleetGroup.Instance.Outputs.Count > 1
                            ? CadTexts.Format("Design.Tree.Member.PlantClip", [label, output.Revision ?? 1])
                            : CadTexts.Format("Design.Tree.Member.PlantClipSingle", [label, fleetGroup.Instance.ResultVersion]);
                        if (_pclEdit?.InstanceId == fleetGroup.Instance.InstanceId
                            && _pclPanel is not null
                            && !PlantClipTemplateDefinition.Members(PlantClipParameterResolver.E(PlantClipValues(), "style")).Contains(output.Role))
                            label = CadTexts.Format("Design.Tree.Member.PlantClipRetire", [label]);
                    }
                }
                // The design item row. Its subtitle is the Select text in item-selection context
                // or for any item other than the active one, and the Editing text only for the
                // active item outside that context. TitleNamesTemplate is set when the composed
                // label differs from the item's Name or suiteSource is true. HasBrepWarning is set
                // when any object of the item has a brep tree warning.
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null, label, IsItemSelectionContext || designItem.Id != document.ActiveItemId ? CadTexts["Design.Item.Select"] : CadTexts["Design.Item.Editing"], CadTexts["Design.Item.Role"], designItem.IsLocked, !designItem.IsVisible, $"Design.Item.{designItem.Id:N}", !_collapsedDesignItems.Contains(designItem.Id), string.Empty, $"Design.Item.Expand.{designItem.Id:N}", false)
                {
                    ItemId = designItem.Id,
                    IsEditingItem = !IsItemSelectionContext && designItem.Id == document.ActiveItemId,
                    IsEmptyItem = !document.Objects.Any(item => item.ItemId == designItem.Id),
                    ItemPurpose = designItem.Purpose,
                    IsTemplateItem = tagged.Contains(designItem.Id),
                    TitleNamesTemplate = label != designItem.Name || suiteSource,
                    SuiteHeader = header,
                    ItemTag = tag,
                    ItemTagResourceKey = tagKey,
                    HasBrepWarning = document.Objects.Any(item => item.ItemId == designItem.Id && HasBrepTreeWarning(item.Id))
                });
                // Child rows are added only for expanded items: top-level groups at depth 1,
                // filtered to this item's objects, then the item's objects not placed under any
                // group, titled by NameplateObjectTitle when it returns a value. A collapsed item
                // adds no child rows. Its objects do not reappear as loose rows either, because
                // the final pass takes only objects without an ItemId.
                if (!_collapsedDesignItems.Contains(designItem.Id))
                {
                    foreach (var group in document.Groups.Where(group => group.ParentGroupId is null))
                        AddObjectTreeGroup(group, 1, designItem.Id);
                    foreach (var item in document.Objects.Where(item => item.ItemId == designItem.Id && !groupedObjectIds.Contains(item.Id)))
                        ObjectTreeItems.Add(CreateObjectTreeItem(item, null, string.Empty) with { Depth = 1, Title = NameplateObjectTitle(document, item) ?? item.Name });
                }
            }
            // The desk-plate candidate note takes precedence; the storage-label note is used only
            // when there is none. The note goes onto the last item row whose ItemId is among the
            // note's ids, because the loop keeps overwriting match. Example: matching rows at 2, 5
            // and 9 put the note on row 9. With no matching row, nothing changes.
            var suiteNote = DeskPlateCandidateTreeNote() ?? StorageLabelCandidateTreeNote();
            if (suiteNote is not null)
            {
                var match = -1;
                for (var index = 0; index < ObjectTreeItems.Count; index++)
                    if (ObjectTreeItems[index]?.IsItem == true && ObjectTreeItems[index].ItemId is { } itemId && suiteNote.Value.Ids.Contains(itemId))
                        match = index;
                if (match >= 0)
                    ObjectTreeItems[match] = ObjectTreeItems[match] with { SuiteCandidateNote = suiteNote.Value.StatusText };
            }
            // Objects owned by no design item and not already under a group come last, at the
            // default depth.
            foreach (var item in document.Objects.Where(item => item.ItemId is null && !groupedObjectIds.Contains(item.Id)))
                ObjectTreeItems.Add(CreateObjectTreeItem(item, null, string.Empty));
            // The selected object is resolved from the rebuilt Objects list by the primary id; it
            // is null when there is no primary id or no object with that id.
            var primaryId = _primarySelectedObjectId;
            SelectedObject = primaryId is null ? null : Objects.FirstOrDefault(item => item.Id == primaryId.Value);
            // Inspector synchronization is bracketed by Begin and End, with End in finally so the
            // bracket closes even if SyncInspector throws. The sync itself is skipped when
            // IsInspectorCommand is true.
            BeginInspectorSynchronization();
            try
            {
                if (!IsInspectorCommand) SyncInspector(SelectedObject);
            }
            finally
            {
                EndInspectorSynchronization();
            }
        }
        finally
        {
            _refreshingSelection = false;
        }
        // Runs after _refreshingSelection has been cleared.
        RefreshInteractionSelectionState();
        // Selected design items are kept only while they still exist in the preview document, and
        // a null Items list clears them all. The single selected id becomes the first remaining
        // one, or null.
        _selectedDesignItemIds = _selectedDesignItemIds.Where(id => document.Items?.Any(item => item.Id == id) == true).ToArray();
        _selectedDesignItemId = _selectedDesignItemIds.Select(id => (Guid?)id).FirstOrDefault();
        NotifySelectedDesignItemProperties();
        OnPropertyChanged(nameof(ActiveDesignItemSummary));
        RefreshDeskPlateViewState();
        SynchronizeGroupName();
        NotifyStateProperties();
        OnPropertyChanged(nameof(IsSelectedBooleanInputB));
        OnPropertyChanged(nameof(CanOpenTreeFeatureEditor));
        // The advanced preflight is rescheduled only while the advanced command is open.
        if (IsAdvancedCommandOpen)
            ScheduleAdvancedPreflight();
        // Raised last, after the tree, the selection and the notified properties are updated. The
        // null-conditional call does nothing when no handler is attached.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
