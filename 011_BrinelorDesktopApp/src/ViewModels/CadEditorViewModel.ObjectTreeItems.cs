/*
 * Builds the flat, depth-tagged rows of the CAD editor's object tree from a document and its
 * procedural state, and writes the text shown on feature rows. BuildObjectTreeItems appends rows
 * in a fixed order. Root groups come first, recursing into child groups. Next come design-item
 * objects whose parent and feature-output source are both missing from the document. Then, for
 * each design item, it adds a producer row or member rows, followed by any part-set suite rows.
 * Remaining loose objects come last. A set of grouped object ids, grown while groups are added,
 * keeps those objects from showing again as loose rows, so group rows must be built before the
 * loose-object pass. FeatureTreeText and featureInputText label feature rows, and TreeMemberIds
 * maps a tree row back to the object ids it stands for.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Clipper2Lib;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Views;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns the object ids that a tree row covers. A group row gives its group's member list,
    /// and a plain object row gives a one-element list. A row with neither gives an empty sequence,
    /// so callers can iterate the result without a null check.
    /// </summary>
    private IEnumerable<Guid> TreeMemberIds(
        CadObjectTreeItem item)
    {
        // The lookup is rebuilt on every call. ToDictionary throws if two groups share an Id.
        Dictionary<Guid, CadGroup> groups =
            Document.Groups.ToDictionary(group => group.Id);
        // A row marked as a group whose GroupId is missing or unknown does not stop here. It falls
        // through to the ObjectId check below, so a stale group row still yields its own ObjectId
        // if it has one.
        if (item.IsGroup &&
            item.GroupId is Guid groupId &&
            groups.TryGetValue(groupId, out CadGroup? group))
        {
            // Returns the group's own member list rather than a copy. It may also list objects
            // that are archived or hidden from the tree.
            return group.MemberObjectIds;
        }

        // For example, an object row with ObjectId X returns [X], while a suite row with no
        // ObjectId and no matching group reaches the empty result.
        if (item.ObjectId is Guid objectId)
        {
            var direct = new[] { objectId };
            IReadOnlyList<Guid> singleMemberId = direct;
            return singleMemberId;
        }

        return Array.Empty<Guid>();
    }

    /// <summary>
    /// Builds the description line for a feature row. The line is made of the display name, an
    /// enabled or disabled word, an optional list of inputs, and a placeholder suffix, all laid out
    /// by the localized "Design.Tree.Object.Feature" template.
    /// </summary>
    private string FeatureTreeText(CadDocument document, CadFeatureNode feature)
    {
        // A blank or whitespace-only feature name falls back to the operation's icon name. A real
        // name is trimmed before use, so "  Cut " becomes "Cut".
        string? name = string.IsNullOrWhiteSpace(feature.Name)
            ? feature.Operation.IconName()
            : feature.Name.Trim();
        // Names of the form "Advanced.<kind>" are swapped for the localized command text. Any
        // other name, including one whose kind does not parse, is shown as it stands.
        if (name.StartsWith("Advanced.", StringComparison.Ordinal))
        {
            string command = name["Advanced.".Length..];
            // Enum.TryParse also accepts numeric text, so "Advanced.99" would parse to an
            // undefined value. Enum.IsDefined rejects such values, which keeps the CadTexts lookup
            // to keys built from real enum members.
            if (Enum.TryParse(command, out CadAdvancedGeometryKind kind) && Enum.IsDefined(kind))
            {
                name = CadTexts[$"Advanced.Command.{kind}"];
            }
        }
        // With no inputs the segment is empty. Otherwise it is " · ", the input label, and at most
        // three input names joined by commas. Each name comes from the first match in this order:
        // the last design item with that id made by this same feature, then the last design item
        // with that id, then the last object with that id. If none match, the raw Guid is shown in
        // "N" format (32 hex digits, no hyphens). Because Select is lazy, only the first three ids
        // are resolved. With five inputs, for example, three names are shown and the "MoreInputs"
        // suffix is added.
        string inputs = feature.InputItemIds.Count == 0
            ? string.Empty
            : $" · {featureInputText(feature.Operation == CadModelOperation.ExtractSurface, name)} {string.Join(", ", feature.InputItemIds.Select(id => document.Items?.LastOrDefault(item => item.Id == id && item.FeatureId == feature.Id)?.Name ?? document.Items?.LastOrDefault(item => item.Id == id)?.Name ?? document.Objects.LastOrDefault(item => item.Id == id)?.Name ?? id.ToString("N")).Take(3))}" +
              (feature.InputItemIds.Count > 3 ? Str("Design.Tree.Feature.MoreInputs") : string.Empty);
        // The name, the state word and the input segment fill the template's three slots in that
        // order, using the current UI culture. A feature whose ChangeStatus is Placeholder then
        // gets a localized suffix after the formatted text.
        return string.Format(
            CultureInfo.CurrentCulture,
            CadTexts["Design.Tree.Object.Feature"],
            name,
            feature.Enabled
                ? CadTexts["Feature.Tree.Enabled"]
                : CadTexts["Feature.Tree.Disabled"],
            inputs) +
               (feature.ChangeStatus == CadFeatureChangeStatus.Placeholder
                   ? Str("Design.Tree.Feature.Placeholder")
                   : string.Empty);
    }

    /// <summary>
    /// Picks the label key for a feature's inputs. Surface extraction, and features named "cut" or
    /// "difference" in any letter case, get "Design.Feature.InputB"; all others get
    /// "Design.Feature.InputA". The name compared is the one FeatureTreeText has already resolved,
    /// so a localized advanced-command name is checked after translation.
    /// </summary>
    private string featureInputText(bool extract, string name) => CadTexts[extract || string.Equals(name, "cut", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "difference", StringComparison.OrdinalIgnoreCase) ? "Design.Feature.InputB" : "Design.Feature.InputA"];

    /// <summary>
    /// Appends rows to ObjectTreeItems and never removes any, so rows already in the collection
    /// stay ahead of the new ones. Depth 0 is a root row, 1 sits under a design item or group, and
    /// 2 sits under a suite or a fallback member. SelectedItemTreeItems is replaced at the end to
    /// match the new rows.
    /// </summary>
    private void BuildObjectTreeItems(
        CadDocument document,
        CadProceduralState procedural)
    {
        // Every object that belongs to a design item starts out counted as grouped. Because
        // visible() below rejects grouped ids, such objects are never listed by any pass that
        // filters through visible().
        var groupedObjectIds = new HashSet<Guid>(document.Objects.Where(item => item.ItemId != null).Select(item => item.Id));
        // A group adds its members here only when it has an ItemId, at least two members, and
        // every member already in the set. The predicate reads the set while UnionWith is adding
        // to it.
        groupedObjectIds.UnionWith(document.Groups.Where(item => item.ItemId != null && item.MemberObjectIds.Count >= 2 && item.MemberObjectIds.All(groupedObjectIds.Contains)).SelectMany(item => item.MemberObjectIds));
        var archivedIds = HistoryArchivedObjectIds();
        var previousArchivedId = preview.HasArchived
            ? preview.PreviousArchived?.Id
            : null;
        // Keeps only selected ids that still name an object in this document. This lets the final
        // selection list and the choice of a design item's displayed member ignore ids left over
        // from deleted objects.
        var selectedIds = new HashSet<Guid>(
            _selectedObjectIds.Where(oid =>
                document.Objects.Any(item => item.Id == oid)));
        // Collects the ids of objects that serve as parents to objects in the grouped set. Both
        // addGroup and visible() skip these parents, so a parent is not listed beside the objects
        // derived from it.
        var nestedSourceIds = document.Objects
            .Where(item => groupedObjectIds.Contains(item.ParentId ?? Guid.Empty))
            .Select(item => item.ParentId!.Value)
            .ToHashSet();

        // Adds one group row and, if the group is expanded, its child groups and direct members
        // beneath it. The owner restricts members to objects with the same ItemId; the root call
        // passes null, so only objects without a design item qualify there. Children are indented
        // one level deeper than their parent.
        void addGroup(CadGroup group, int depth, Guid? owner)
        {
            // Members are objects that have the same owner, are listed in the group, are not
            // archived, and are not a parent of other objects.
            CadObject[] members = document.Objects.Where(item => item.ItemId == owner && group.MemberObjectIds.Contains(item.Id) && !archivedIds.Contains(item.Id) && !nestedSourceIds.Contains(item.Id)).ToArray();
            // A group with no qualifying members gets no row, and its child groups are not visited
            // either.
            if (members.Length == 0) return;
            // Members are marked as grouped even when the group is collapsed. This keeps them out
            // of the final loose-object pass, so collapsing a group hides its members instead of
            // moving them to the root.
            groupedObjectIds.UnionWith(members.Select(item => item.Id));
            // A group counts as expanded unless its id is in _collapsedGroupIds, so new groups
            // open by default.
            bool expanded = !_collapsedGroupIds.Contains(group.Id);
            // The row carries the group id and no object id. Its hidden flag is true only when
            // every member is invisible, and its automation ids are built from the group Guid in
            // "N" format.
            ObjectTreeItems.Add(new CadObjectTreeItem(null, group.Id, group.Name, $"{members.Length} members · Click to select the group", "Group", group.IsLocked, members.All(item => !item.IsVisible), $"CadGroup_{group.Id:N}", expanded, expanded ? "Collapse" : "Expand", $"CadGroupToggle_{group.Id:N}") { GroupMemberCount = members.Length, Depth = depth, ItemId = owner });
            // A collapsed group shows only its own row, without child groups or members.
            if (!expanded) return;
            // Child groups are found by ParentGroupId and recursed into with the same owner. Their
            // rows come before the parent's direct members.
            CadGroup[] childGroups = document.Groups.Where(child => child.ParentGroupId == group.Id).ToArray();
            // Ids listed in any child group are left out of the parent's direct member rows. For
            // example, if group A holds {1,2,3} and child B holds {2,3}, the order is A, then B,
            // then 2 and 3 under B, and then 1 directly under A.
            HashSet<Guid> nested = childGroups.SelectMany(child => child.MemberObjectIds).ToHashSet();
            foreach (CadGroup child in childGroups)
                addGroup(child, depth + 1, owner);
            foreach (CadObject member in members.Where(member => !nested.Contains(member.Id)))
                ObjectTreeItems.Add(CreateObjectTreeItem(member, group.Id, string.Empty) with { Depth = depth + 1 });
        }

        // Lists the design-item ids produced by a procedural feature. Multi-output templates are
        // checked first, then part-set templates. A single template maps to the one object whose
        // id is derived from the program id, the node id and "template_" plus the node id.
        IEnumerable<Guid?> OutputIds(CadFeatureNode node)
        {
            // When a node has both kinds of template, the multi-output template decides, and
            // part-set outputs are not consulted.
            if (node.MultiTemplate is { } multiBox)
                return multiBox.Outputs.Select(output => (Guid?)output.ItemId);
            if (node.PartSetTemplate is { } lidded)
                return lidded.Outputs.Select(output => (Guid?)output.ItemId);
            // Features with no template of any kind produce no outputs, so they can never be the
            // producer of a design item.
            if (node.Template is null) return Array.Empty<Guid?>();
            // The derived object's ItemId may be null. The nullable element type lets a null pass
            // through, and it never equals a design item id.
            return document.Objects
                .Where(value =>
                    value.Id == CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id, "template_" + node.Id))
                .Select(value => value.ItemId);
        }

        // An object is listed as a loose row only if the document has no design items or the
        // object has none. It must also not be grouped, archived, or a parent of grouped objects.
        // Since every object with an ItemId was seeded into groupedObjectIds, this test rejects
        // all such objects.
        bool visible(CadObject item) => (document.Items == null || !item.ItemId.HasValue) && !groupedObjectIds.Contains(item.Id) && !archivedIds.Contains(item.Id) && !nestedSourceIds.Contains(item.Id);
        // Only root groups qualify here. They need at least two members, all present in the
        // document, and nested groups are reached through addGroup's
        // recursion.
        foreach (CadGroup group in document.Groups.Where(group => !group.ParentGroupId.HasValue && group.MemberObjectIds.Count >= 2 && group.MemberObjectIds.All(id => document.Objects.Any(item => item.Id == id))))
        {
            // Root groups start at depth 0 with no owner, so only objects without a design item
            // can be members at this level.
            addGroup(group, 0, null);
        }
        // Adds design-item objects that are orphans, meaning their ParentId and
        // FeatureOutputObjectId are each null or point to no object in the document. They are
        // added newest first, at the default depth. Archive and group filters are not applied to
        // this pass.
        foreach (CadObject item in document.Objects.Where(item => item.ItemId.HasValue && (item.ParentId == null || document.Objects.All(source => source.Id != item.ParentId)) && (item.FeatureOutputObjectId == null || document.Objects.All(source => source.Id != item.FeatureOutputObjectId))).OrderByDescending(item => item.UpdatedAt))
            ObjectTreeItems.Add(CreateObjectTreeItem(item));

        // Holds the suite ids whose child object rows are shown under the suite row. It starts
        // empty on every build.
        var expanded = new HashSet<Guid>();
        foreach (CadDesignItem designItem in document.Items ?? Array.Empty<CadDesignItem>())
        {
            // The producer is the first procedural feature whose outputs include this design item.
            // Features are checked in their order in procedural.Features.
            CadFeatureNode? producer = procedural.Features.FirstOrDefault(node => OutputIds(node).Contains(designItem.Id));
            // These are all objects assigned to this design item. Archived ones are included, and
            // they are filtered out only where visible() is applied.
            CadObject[] fallbackMembers = document.Objects.Where(item =>
                    item.ItemId == designItem.Id)
                .ToArray();
            // A design item counts as archived only if it has at least one member and every member
            // is archived. An item with no members is never marked archived, because All on an
            // empty array would be true.
            bool archived = fallbackMembers.Length > 0
                && fallbackMembers.All(item => archivedIds.Contains(item.Id));
            // The member that the row links to is a selected member when there is one, otherwise
            // the first member, otherwise null.
            Guid? displayedMemberId = fallbackMembers.FirstOrDefault(item => selectedIds.Contains(item.Id))?.Id
                ?? fallbackMembers.FirstOrDefault()?.Id;
            // A produced item gets a single row described by its feature. The sixth argument (the
            // slot group rows use for lock state) is true when any member is frozen or the feature
            // holds manufactured geometry. The seventh is true when the feature is disabled. Items
            // without a producer list their members instead.
            if (producer != null)
                ObjectTreeItems.Add(new CadObjectTreeItem(designItem.Id, null,
                    designItem.Name, FeatureTreeText(document, producer),
                    producer.Operation.IconName(),
                    fallbackMembers.Any(member => member.IsFrozen)
                    || CadModelOperationGate.HoldsManufacturedGeometry(
                        document.Objects,
                        producer),
                    !producer.Enabled, archived: archived,
                    MemberObjectId: displayedMemberId)
                { Depth = 1 });
            else
                foreach (CadObject item in fallbackMembers.Where(visible))
                    ObjectTreeItems.Add(CreateObjectTreeItem(item, null, string.Empty) with { Depth = 1 });
            // Objects whose parent is one of this item's members are listed one level deeper,
            // newest first. They appear whether or not a producer row was added.
            foreach (CadObject item in document.Objects.Where(item => fallbackMembers.Any(member => member.Id == item.ParentId)).OrderByDescending(item => item.UpdatedAt).Where(visible))
                ObjectTreeItems.Add(CreateObjectTreeItem(item, null, string.Empty) with { Depth = 2 });

            // Unlike the suite lookups below, this one matches on SuiteId alone with no PartName
            // check. It therefore takes the first part-set template of any kind that belongs to
            // this design item. Its lock flag also counts hidden outputs or a hidden result
            // object.
            CadPartSetTemplateInstance? lidded = procedural.Features.Select(node => node.PartSetTemplate).FirstOrDefault(value => value?.SuiteId == designItem.Id);
            if (lidded != null)
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.LiddedBox", lidded.SuiteName, TorviNia.Core.Templates.LiddedBoxParameterResolver.E(lidded.Parameters, "lid"), LiddedBoxChoiceName("lid", TorviNia.Core.Templates.LiddedBoxParameterResolver.E(lidded.Parameters, "lid")), lidded.ResultVersion, lidded.Outputs.Count),
                    string.Empty, "Group", lidded.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && (item.IsLocked || item.IsHidden))) || document.Objects.Any(item => item.Id == lidded.ResultObjectId && (item.IsLocked || item.IsHidden)), document.Objects.FirstOrDefault(item => item.Id == lidded.ResultObjectId)?.IsSaved ?? false,
                    $"LiddedBox_{lidded.SuiteId:N}", true, Str("Design.Tree.Toggle"), $"LiddedBoxToggle_{lidded.SuiteId:N}") { SuiteId = lidded.SuiteId, Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == lidded.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });

            // This and each following suite block take the first part-set template of one PartName
            // whose SuiteId equals the design item id. Each adds a depth-1 suite root row carrying
            // the result object's ItemId. The lock flag is set if any output design item or the
            // result object is locked. The next flag copies the result object's IsSaved, which is
            // false when that object is missing.
            CadPartSetTemplateInstance? stand = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "DeviceStand");
            if (stand != null)
            {
                // When the suite id is in expanded, the row shows the collapse label and the
                // result object with its direct children appears at depth 2. Otherwise the row
                // shows the expand label.
                bool active = expanded.Contains(stand.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.DeviceStand", stand.SuiteName, TorviNia.Core.Templates.DeviceStandParameterResolver.E(stand.Parameters, "struct"), stand.ResultVersion, stand.Outputs.Count),
                    string.Empty, "Group", stand.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == stand.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == stand.ResultObjectId)?.IsSaved ?? false,
                    $"DeviceStand_{stand.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"DeviceStandToggle_{stand.SuiteId:N}") { SuiteId = stand.SuiteId, Depth = 1, SuiteKind = "DeviceStand",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == stand.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                // Child rows are tagged with the suite's id and kind so that commands on them can
                // find the owning suite. They still pass through visible(), so grouped or archived
                // objects are skipped.
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == stand.ResultObjectId || item.ParentId == stand.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = stand.SuiteId, SuiteKind = "DeviceStand" });
            }
            // The headphone stand label shows the localized name of its "style" choice as read by
            // its parameter resolver.
            CadPartSetTemplateInstance? headphone = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "HeadphoneStand");
            if (headphone != null)
            {
                bool active = expanded.Contains(headphone.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.HeadphoneStand", headphone.SuiteName, HeadphoneStandChoiceName("style", TorviNia.Core.Templates.HeadphoneStandParameterResolver.E(headphone.Parameters, "style")), headphone.ResultVersion, headphone.Outputs.Count),
                    string.Empty, "Group", headphone.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == headphone.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == headphone.ResultObjectId)?.IsSaved ?? false,
                    $"HeadphoneStand_{headphone.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"HeadphoneStandToggle_{headphone.SuiteId:N}") { SuiteId = headphone.SuiteId, Depth = 1, SuiteKind = "HeadphoneStand",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == headphone.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == headphone.ResultObjectId || item.ParentId == headphone.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = headphone.SuiteId, SuiteKind = "HeadphoneStand" });
            }
            // The soap dish block follows the same pattern, with its label built from the "style"
            // parameter.
            CadPartSetTemplateInstance? soapDish = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "SoapDish");
            if (soapDish != null)
            {
                bool active = expanded.Contains(soapDish.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.SoapDish", soapDish.SuiteName, SoapDishChoiceName("style", TorviNia.Core.Templates.SoapDishParameterResolver.E(soapDish.Parameters, "style")), soapDish.ResultVersion, soapDish.Outputs.Count),
                    string.Empty, "Group", soapDish.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == soapDish.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == soapDish.ResultObjectId)?.IsSaved ?? false,
                    $"SoapDish_{soapDish.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"SoapDishToggle_{soapDish.SuiteId:N}") { SuiteId = soapDish.SuiteId, Depth = 1, SuiteKind = "SoapDish",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == soapDish.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == soapDish.ResultObjectId || item.ParentId == soapDish.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = soapDish.SuiteId, SuiteKind = "SoapDish" });
            }
            // The toothbrush rack label also reads "style", through the rack's own resolver and
            // choice names.
            CadPartSetTemplateInstance? toothbrush = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "ToothbrushRack");
            if (toothbrush != null)
            {
                bool active = expanded.Contains(toothbrush.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.ToothbrushRack", toothbrush.SuiteName, ToothbrushRackChoiceName("style", TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(toothbrush.Parameters, "style")), toothbrush.ResultVersion, toothbrush.Outputs.Count),
                    string.Empty, "Group", toothbrush.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == toothbrush.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == toothbrush.ResultObjectId)?.IsSaved ?? false,
                    $"ToothbrushRack_{toothbrush.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"ToothbrushRackToggle_{toothbrush.SuiteId:N}") { SuiteId = toothbrush.SuiteId, Depth = 1, SuiteKind = "ToothbrushRack",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == toothbrush.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == toothbrush.ResultObjectId || item.ParentId == toothbrush.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = toothbrush.SuiteId, SuiteKind = "ToothbrushRack" });
            }
            // For bag clips, the "style" value is passed to BagClipChoiceName to build the label.
            CadPartSetTemplateInstance? bagClip = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "BagClip");
            if (bagClip != null)
            {
                bool active = expanded.Contains(bagClip.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.BagClip", bagClip.SuiteName, BagClipChoiceName("style", TorviNia.Core.Templates.BagClipParameterResolver.E(bagClip.Parameters, "style")), bagClip.ResultVersion, bagClip.Outputs.Count),
                    string.Empty, "Group", bagClip.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == bagClip.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == bagClip.ResultObjectId)?.IsSaved ?? false,
                    $"BagClip_{bagClip.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"BagClipToggle_{bagClip.SuiteId:N}") { SuiteId = bagClip.SuiteId, Depth = 1, SuiteKind = "BagClip",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == bagClip.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == bagClip.ResultObjectId || item.ParentId == bagClip.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = bagClip.SuiteId, SuiteKind = "BagClip" });
            }
            // The plant label style comes from PlantLabelStyleOf, which is given the whole
            // template rather than reading a parameter here.
            CadPartSetTemplateInstance? plantLabel = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "PlantLabel");
            if (plantLabel != null)
            {
                bool active = expanded.Contains(plantLabel.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.PlantLabel", plantLabel.SuiteName, PlantLabelChoiceName("style", PlantLabelStyleOf(plantLabel)), plantLabel.ResultVersion, plantLabel.Outputs.Count),
                    string.Empty, "Group", plantLabel.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == plantLabel.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == plantLabel.ResultObjectId)?.IsSaved ?? false,
                    $"PlantLabel_{plantLabel.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"PlantLabelToggle_{plantLabel.SuiteId:N}") { SuiteId = plantLabel.SuiteId, Depth = 1, SuiteKind = "PlantLabel",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == plantLabel.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == plantLabel.ResultObjectId || item.ParentId == plantLabel.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = plantLabel.SuiteId, SuiteKind = "PlantLabel" });
            }
            // Planter rows get their style from PlanterStyleOf in the same way.
            CadPartSetTemplateInstance? planter = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "Planter");
            if (planter != null)
            {
                bool active = expanded.Contains(planter.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.Planter", planter.SuiteName, PlanterChoiceName("style", PlanterStyleOf(planter)), planter.ResultVersion, planter.Outputs.Count),
                    string.Empty, "Group", planter.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == planter.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == planter.ResultObjectId)?.IsSaved ?? false,
                    $"Planter_{planter.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"PlanterToggle_{planter.SuiteId:N}") { SuiteId = planter.SuiteId, Depth = 1, SuiteKind = "Planter",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == planter.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == planter.ResultObjectId || item.ParentId == planter.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = planter.SuiteId, SuiteKind = "Planter" });
            }

            // The photo plaque label shows two localized choices: its mode and its mount, each
            // read by its own resolver method.
            CadPartSetTemplateInstance? photoPlaque = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "PhotoPlaque");
            if (photoPlaque != null)
            {
                bool active = expanded.Contains(photoPlaque.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.PhotoPlaque", photoPlaque.SuiteName, PhotoPlaqueChoiceName("mode", TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Mode(photoPlaque.Parameters)), PhotoPlaqueChoiceName("mt", TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Mount(photoPlaque.Parameters)), photoPlaque.ResultVersion, photoPlaque.Outputs.Count),
                    string.Empty, "Group", photoPlaque.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == photoPlaque.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == photoPlaque.ResultObjectId)?.IsSaved ?? false,
                    $"PhotoPlaque_{photoPlaque.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"PhotoPlaqueToggle_{photoPlaque.SuiteId:N}") { SuiteId = photoPlaque.SuiteId, Depth = 1, SuiteKind = "PhotoPlaque",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == photoPlaque.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == photoPlaque.ResultObjectId || item.ParentId == photoPlaque.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = photoPlaque.SuiteId, SuiteKind = "PhotoPlaque" });
            }
            // The cookie cutter row uses the "Design.CookieCutter.Tree.Suite" key. It shows the
            // Structure value under the "mt" choice names.
            CadPartSetTemplateInstance? cookieCutter = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "CookieCutter");
            if (cookieCutter != null)
            {
                bool active = expanded.Contains(cookieCutter.SuiteId);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.CookieCutter.Tree.Suite", cookieCutter.SuiteName, CookieCutterChoiceName("mt", TorviNia.Core.Templates.CookieCutterParameterResolver.Structure(cookieCutter.Parameters)), cookieCutter.ResultVersion, cookieCutter.Outputs.Count),
                    string.Empty, "Group", cookieCutter.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == cookieCutter.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == cookieCutter.ResultObjectId)?.IsSaved ?? false,
                    $"CookieCutter_{cookieCutter.SuiteId:N}", !active, active ? CadTexts["Design.Tree.Toggle"] : CadTexts["Design.Tree.Expand"], $"CookieCutterToggle_{cookieCutter.SuiteId:N}") { SuiteId = cookieCutter.SuiteId, Depth = 1, SuiteKind = "CookieCutter",
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == cookieCutter.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
                if (active)
                    foreach (CadObject model in document.Objects.Where(item => item.Id == cookieCutter.ResultObjectId || item.ParentId == cookieCutter.ResultObjectId).OrderByDescending(item => item.UpdatedAt).Where(visible))
                        ObjectTreeItems.Add(CreateObjectTreeItem(model, null, string.Empty) with { Depth = 2, SuiteId = cookieCutter.SuiteId, SuiteKind = "CookieCutter" });
            }

            // From here on, suite rows are always shown as expanded, with no toggle label and no
            // child object rows. The emboss tool label is built through EmtF instead of
            // CadTexts.Format.
            CadPartSetTemplateInstance? embossTool = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "EmbossTool");
            if (embossTool != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    EmtF("Design.EmbossTool.Tree.Suite", embossTool.SuiteName, EmbossToolStyleName(TorviNia.Core.Templates.EmbossToolParameterResolver.Style(embossTool.Parameters)), embossTool.ResultVersion, embossTool.Outputs.Count),
                    string.Empty, "Group", embossTool.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == embossTool.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == embossTool.ResultObjectId)?.IsSaved ?? false,
                    $"EmbossTool_{embossTool.SuiteId:N}", true, null, $"EmbossToolSuite_{embossTool.SuiteId:N}") { SuiteId = embossTool.SuiteId, SuiteKind = "EmbossTool", Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == embossTool.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
            // The bearing housing and split collar blocks match on the PartName constant exposed
            // by their resolvers. They use that same constant as SuiteKind, and their label text
            // comes from a helper method.
            CadPartSetTemplateInstance? bearingHousing = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == TorviNia.Core.Templates.BearingHousingParameterResolver.PartName);
            if (bearingHousing != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    BearingHousingTreeSuiteText(bearingHousing),
                    string.Empty, "Group", bearingHousing.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == bearingHousing.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == bearingHousing.ResultObjectId)?.IsSaved ?? false,
                    $"BearingHousing_{bearingHousing.SuiteId:N}", true, null, $"BearingHousingSuite_{bearingHousing.SuiteId:N}") { SuiteId = bearingHousing.SuiteId, SuiteKind = TorviNia.Core.Templates.BearingHousingParameterResolver.PartName, Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == bearingHousing.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
            CadPartSetTemplateInstance? splitCollar = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == TorviNia.Core.Templates.SplitCollarParameterResolver.PartName);
            if (splitCollar != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    SplitCollarTreeSuiteText(splitCollar),
                    string.Empty, "Group", splitCollar.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == splitCollar.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == splitCollar.ResultObjectId)?.IsSaved ?? false,
                    $"SplitCollar_{splitCollar.SuiteId:N}", true, null, $"SplitCollarSuite_{splitCollar.SuiteId:N}") { SuiteId = splitCollar.SuiteId, SuiteKind = TorviNia.Core.Templates.SplitCollarParameterResolver.PartName, Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == splitCollar.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }

            // The picture frame label shows the style name taken from the template.
            CadPartSetTemplateInstance? pictureFrame = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "PictureFrame");
            if (pictureFrame != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.PictureFrame", pictureFrame.SuiteName, PictureFrameStyleName(PictureFrameStyleOf(pictureFrame)), pictureFrame.ResultVersion, pictureFrame.Outputs.Count),
                    string.Empty, "Group", pictureFrame.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == pictureFrame.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == pictureFrame.ResultObjectId)?.IsSaved ?? false,
                    $"PictureFrame_{pictureFrame.SuiteId:N}", true, null, $"PictureFrame_{pictureFrame.SuiteId:N}") { SuiteId = pictureFrame.SuiteId, SuiteKind = "PictureFrame", Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == pictureFrame.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
            // The plant clip label shows the localized "style" choice from PlantClipStyleOf.
            CadPartSetTemplateInstance? plantClip = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "PlantClip");
            if (plantClip != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.PlantClip", plantClip.SuiteName, PlantClipChoiceName("style", PlantClipStyleOf(plantClip)), plantClip.ResultVersion, plantClip.Outputs.Count),
                    string.Empty, "Group", plantClip.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == plantClip.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == plantClip.ResultObjectId)?.IsSaved ?? false,
                    $"PlantClip_{plantClip.SuiteId:N}", true, null, $"PlantClip_{plantClip.SuiteId:N}") { SuiteId = plantClip.SuiteId, SuiteKind = "PlantClip", Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == plantClip.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
            // The storage label text holds only the suite name and a detail string, without the
            // version and output count shown by most other suites.
            CadPartSetTemplateInstance? label = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "StorageLabel");
            if (label != null)
            {
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    CadTexts.Format("Design.Tree.Suite.StorageLabel", label.SuiteName, StorageLabelDetail(label)),
                    string.Empty, "Group", label.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == label.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == label.ResultObjectId)?.IsSaved ?? false,
                    $"StorageLabel_{label.SuiteId:N}", true, null, $"StorageLabel_{label.SuiteId:N}") { SuiteId = label.SuiteId, SuiteKind = "StorageLabel", Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == label.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
            // Desk plates have two label forms: a split form, and a single form that names the
            // structure choice.
            CadPartSetTemplateInstance? desk = procedural.Features.Select(node => node.PartSetTemplate).Where(value => value != null).Select(value => value!).FirstOrDefault(value => value.SuiteId == designItem.Id && value.PartName == "DeskPlate");
            if (desk != null)
            {
                // Only "S01" selects the S01 label. Any other structure, for example "S02" or an
                // empty value, shows the S03 label.
                string structure = TorviNia.Core.Templates.DeskPlateParameterResolver.Structure(desk.Parameters);
                // The plate counts as split only when the Flip parameter equals "1", ignoring
                // case. A split label shows the name and version with no structure text.
                bool split = string.Equals(TorviNia.Core.Templates.DeskPlateParameterResolver.Flip(desk.Parameters), "1", StringComparison.OrdinalIgnoreCase);
                ObjectTreeItems.Add(new CadObjectTreeItem(null, null,
                    split
                        ? CadTexts.Format("Design.Tree.Suite.DeskPlate.Split", desk.SuiteName, desk.ResultVersion)
                        : CadTexts.Format(
                            "Design.Tree.Suite.DeskPlate.Single",
                            desk.SuiteName,
                            CadTexts[structure == "S01"
                                ? "TemplateUi.Design.DeskPlate.Choice.structure.S01"
                                : "TemplateUi.Design.DeskPlate.Choice.structure.S03"],
                            desk.ResultVersion),
                    string.Empty, "Group", desk.Outputs.Any(output => document.Items.Any(item => item.Id == output.ItemId && item.IsLocked)) || document.Objects.Any(item => item.Id == desk.ResultObjectId && item.IsLocked), document.Objects.FirstOrDefault(item => item.Id == desk.ResultObjectId)?.IsSaved ?? false,
                    $"DeskPlate_{desk.SuiteId:N}", true, null, $"DeskPlateSuite_{desk.SuiteId:N}") { SuiteId = desk.SuiteId, SuiteKind = "DeskPlate", Depth = 1,
                    ItemId = document.Objects.FirstOrDefault(item => item.Id == desk.ResultObjectId)?.ItemId,
                    IsSuiteRoot = true });
            }
        }

        // Last come the loose objects that no earlier pass claimed, newest first, at the default
        // depth. Members added by addGroup are already in groupedObjectIds, so they do not appear
        // here.
        foreach (CadObject item in document.Objects.Where(visible).OrderByDescending(item => item.UpdatedAt))
            ObjectTreeItems.Add(CreateObjectTreeItem(item, null, string.Empty));

        // Builds the selection list from the rows just created, in tree order. A row is included
        // when its ObjectId is among the selected ids still present in the document. An object
        // listed in several rows therefore appears once for each of those rows.
        SelectedItemTreeItems = new ObservableCollection<CadObjectTreeItem>(ObjectTreeItems.Where(item => item.ObjectId is Guid objectId && selectedIds.Contains(objectId)));
    }
}
