/*
 * Supports the CAD editor's split-collar suites: it turns a stored export record into a localized
 * manifest, packs output history and that manifest into a size-capped project extension, and warns
 * when the output device or condition sources changed after outputs were prepared. It also builds
 * the structure tree's suite and member labels and integrity tags, and finds which items count as
 * split-collar outputs. Deleting any suite member deletes the whole suite after a confirmation
 * dialog, then refreshes the tree, preview and item card. It also builds a key for output fit
 * checks and measures mesh group sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Read by the confirmation step: when this holds any entries, source confirmation blocks
        /// are still built even if none of the given ids is a split-collar subject.
        /// </summary>
        private IReadOnlyDictionary<Guid, string>? _cadOutputPreparedSplitCollarSources;

        /// <summary>
        /// Used as the JSON key under which both the stored and the expanded manifest carry their
        /// frozen array; a stored record without it yields an empty array.
        /// </summary>
        private const string FrozenRecommendedPoseId = "frozen";
        /// <summary>
        /// Extension key for the outputs payload; its size in the project is subtracted from the
        /// payload budget.
        /// </summary>
        internal const string SplitCollarOutputsKey = "e03.outputs";
        /// <summary>
        /// The device recorded when outputs were prepared; compared with the current output device
        /// to warn that frozen files came from another environment.
        /// </summary>
        private SplitCollarDevice? _cadOutputPreparedSplitCollarDevice;

        /// <summary>
        /// Every field is cloned, so the returned object shares no nodes with the stored one. A
        /// missing "instances" or "notExported" array is read as empty, and entries that are not
        /// objects are skipped.
        /// </summary>
        internal static JsonObject SplitCollarExpandManifest(JsonObject stored)
        {
            // Gives "" for a missing key, a JSON null or a non-string value, so every switch below
            // falls to its default case.
            string Text(string key) => stored[key] is JsonValue value && value.TryGetValue<string>(out var text)
                ? text ?? ""
                : "";
            ArgumentNullException.ThrowIfNull(stored);
            var bom = new JsonArray();
            var files = new JsonArray();
            var instances = stored["instances"] as JsonArray ?? new JsonArray();
            foreach (var node in instances)
            {
                if (node is not JsonObject instance) continue;
                if (instance["bom"] is JsonObject product)
                {
                    // Each bill-of-materials row is the instance's product object, tagged with
                    // that instance's id and name.
                    var row = (JsonObject)product.DeepClone();
                    row["instance"] = instance["instance"]?.DeepClone();
                    row["name"] = instance["name"]?.DeepClone();
                    bom.Add(row);
                }
                var instanceFiles = instance["files"] as JsonArray ?? new JsonArray();
                foreach (var fileNode in instanceFiles)
                {
                    if (fileNode is not JsonObject stored_file) continue;
                    var file = (JsonObject)stored_file.DeepClone();
                    file["instance"] = instance["instance"]?.DeepClone();
                    // These keys are always written; a key absent on the instance is written as
                    // JSON null rather than left out.
                    foreach (var key in new[] { "template", "product", "sizePolicy", "asmFp" })
                        file[key] = instance[key]?.DeepClone();
                    // The stored short names "cond" and "projectCond" are renamed to their
                    // expanded forms here.
                    file["outputCondition"] = instance["cond"]?.DeepClone();
                    file["projectCondition"] = instance["projectCond"]?.DeepClone();
                    file["conditionSources"] = SclT("Design.SplitCollar.Manifest.Sources");
                    files.Add(file);
                }
            }
            var fmt = Text("fmt");
            var skipped = new JsonArray();
            var dropped = stored["notExported"] as JsonArray ?? new JsonArray();
            foreach (var node in dropped)
            {
                // Only entries whose name is a string appear in the manifest; any others are
                // dropped without a line.
                if (node is JsonObject skippedPart
                    && skippedPart["name"] is JsonValue skippedName
                    && skippedName.TryGetValue<string>(out var skippedNameText))
                    skipped.Add(SclF("Design.SplitCollar.Manifest.NotExported", skippedNameText));
            }

            return new JsonObject
            {
                ["t"] = Text("t"),
                ["note"] = SclT("Design.SplitCollar.Manifest.Note"),
                ["action"] = fmt switch
                {
                    "slice" => SclF("Design.SplitCollar.Manifest.Action.Slice", Text("device")),
                    "3mf" => SclT("Design.SplitCollar.Manifest.Action.3mf"),
                    _ => SclT("Design.SplitCollar.Manifest.Action.Stl")
                },
                ["pose"] = Text("pose") == "rec" ? SclT("Design.SplitCollar.Manifest.Pose.Recommended") : SclT("Design.SplitCollar.Manifest.Pose.Edit"),
                ["layout"] = Text("layout") switch
                {
                    "3mf" => SclT("Design.SplitCollar.Manifest.Layout.3mf"),
                    "separate" => SclT("Design.SplitCollar.Manifest.Layout.Separate"),
                    _ => SclT("Design.SplitCollar.Manifest.Layout.Merged")
                },
                ["excluded"] = SclT("Design.SplitCollar.Manifest.Excluded"),
                ["bom"] = bom,
                [FrozenRecommendedPoseId] = stored[FrozenRecommendedPoseId]?.DeepClone() ?? new JsonArray(),
                ["notExported"] = skipped,
                ["files"] = files
            };
        }

        /// <summary>
        /// Mutates the caller's dictionary while trimming and returns null only once every record
        /// and the manifest are gone. The budget is 65536 bytes minus what the session reports for
        /// this key minus an 8192-byte reserve; a report of 10000 leaves 47344.
        /// </summary>
        private JsonElement? SplitCollarOutputsPayload(Dictionary<Guid, List<SplitCollarOutputEntry>> records, JsonObject? manifest)
        {
            var limit = 65536L - _session.ProjectExtensionBytes(SplitCollarOutputsKey) - 8192;
            while (records.Count > 0 || manifest is not null)
            {
                var items = new JsonObject();
                // Guids are written in "N" form: 32 hex digits, no hyphens.
                foreach (var (id, entries) in records)
                    items[id.ToString("N")] = new JsonArray(entries.Select(e => (JsonNode)e.ToJson()).ToArray());
                var root = new JsonObject { ["v"] = 1, ["items"] = items };
                if (manifest is not null) root["manifest"] = manifest.DeepClone();
                var candidate = JsonSerializer.SerializeToElement(root);
                if (DesktopProjectArchive.ExtensionCountedBytes(SplitCollarOutputsKey, candidate) <= limit) return candidate;
                // The first thing to drop is an entry with a later entry for the same Item in its
                // list, ordered by At with ordinal comparison (missing At as "", so it sorts
                // first), then by list position.
                var oldest = records.SelectMany(p => p.Value.Select((entry, index) => (Item: p.Key, Entry: entry, Index: index)))
                    .Where(x => records[x.Item].Skip(x.Index + 1).Any(later => later.Item == x.Entry.Item))
                    .OrderBy(x => x.Entry.At ?? "", StringComparer.Ordinal)
                    .ThenBy(x => x.Index)
                    .FirstOrDefault();
                if (oldest.Entry is not null) records[oldest.Item].RemoveAt(oldest.Index);
                else if (manifest is not null) manifest = null;
                else records.Remove(records.OrderBy(p => p.Value.Select(r => r.At ?? "").DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
            }
            return null;
        }

        /// <summary>
        /// An empty or blank process id is shown as the localized "unconfirmed" text, not left
        /// blank.
        /// </summary>
        private static string SplitCollarProcessIdText(SplitCollarDevice device)
        {
            return string.IsNullOrWhiteSpace(device.ProcessId)
                ? SclT("Design.SplitCollar.Output.ProcessUnconfirmed")
                : device.ProcessId;
        }

        /// <summary>
        /// FS-06 O-1/O-2: if the environment the frozen files were made under is no longer the one
        /// in force, say so — otherwise the log line that names the wrong answer is all this can
        /// show. The projection already withholds the answer; this makes that fact visible.
        /// </summary>
        private IReadOnlyList<TemplateOutputBlock> SplitCollarConditionConfirmBlocks(
            IReadOnlyList<Guid> ids, CadDocument current)
        {
            // Returns an empty list when no id is a split-collar subject and no prepared sources
            // are held.
            var blocks = new List<TemplateOutputBlock>();
            var suites = ids.Where(id => IsSplitCollarOutputSubject(current, id)).ToArray();
            if (suites.Length == 0 && (_cadOutputPreparedSplitCollarSources is not { Count: > 0 }))
                return blocks;
            // The device check runs only when some id is a subject and a device was recorded at
            // preparation.
            if (suites.Length > 0 && _cadOutputPreparedSplitCollarDevice is { } staleDevice)
            {
                var currentDevice = SplitCollarOutputDevice();
                if (currentDevice != staleDevice)
                {
                    // If name, size and id all match but the devices still differ, the change is
                    // reported as a process change listing both process ids; otherwise as a device
                    // change by name.
                    var same = currentDevice.Name == staleDevice.Name
                        && currentDevice.X == staleDevice.X
                        && currentDevice.Y == staleDevice.Y
                        && currentDevice.Z == staleDevice.Z
                        && currentDevice.Id == staleDevice.Id;
                    var text = same
                        ? SclF("Design.SplitCollar.Output.ProcessChanged",
                            SplitCollarProcessIdText(staleDevice), SplitCollarProcessIdText(currentDevice))
                        : SclF("Design.SplitCollar.Output.DeviceChanged", staleDevice.Name, currentDevice.Name);
                    // One block at most, attached to the first subject id, with the same text in
                    // both text arguments.
                    blocks.Add(new TemplateOutputBlock(suites[0], text, text));
                }
            }
            // Source confirmation blocks are appended whether or not a device block was added.
            blocks.AddRange(SplitCollarSourceConfirmBlocks(ids, current));
            return blocks;
        }

        // --- Structure tree: which suite a child belongs to -------

        internal static CadPartSetTemplateInstance? SplitCollarSuiteOf(CadDocument document, Guid itemId)
            => CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.split-collar"
                    && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;

        /// <summary>
        /// Suite label: suite name, localized structure name, result version and output count.
        /// </summary>
        internal static string? SplitCollarTreeSuiteText(CadPartSetTemplateInstance instance)
            => SclF("Design.SplitCollar.Tree.Suite", instance.SuiteName,
                SplitCollarStructureName(SplitCollarParameterResolver.StructureKey(instance.Parameters)),
                instance.ResultVersion, instance.Outputs.Count);

        internal static string? SplitCollarTreeMemberText(
            CadPartSetTemplateInstance instance, Guid itemId, string itemTitle)
        {
            // Returns null when the item is not one of this instance's outputs.
            var part = instance.Outputs.FirstOrDefault(o => o.ItemId == itemId);
            if (part is null) return null;
            // A single-output suite shows the item's own title and the result version; larger
            // suites show the member's role and its revision, with a missing revision shown as 1.
            return instance.Outputs.Count <= 1
                ? SclF("Design.SplitCollar.Tree.MemberSingle", itemTitle, instance.ResultVersion)
                : SclF("Design.SplitCollar.Tree.Member",
                    SplitCollarRoleName(part.Role), part.Revision ?? 1);
        }

        /// <summary>
        /// A SCL suite now says what its integrity grade is — before this the tree left a conflict,
        /// a member mismatch and an unverifiable history wearing the same silence as a healthy suite.
        /// </summary>
        internal static string? SplitCollarTreeTagKey(CadDocument document, CadPartSetTemplateInstance? instance, Guid itemId)
        {
            // An item with no suite gets a tag only when its historic geometry is invalid.
            if (instance is null)
                return SplitCollarHistoricGeometryInvalid(document, itemId)
                    ? "Design.SplitCollar.Tree.Tag.HistoricInvalid"
                    : null;
            if (instance.TemplateId != "engineering-parts.split-collar") return null;
            // Checks run in precedence order, so an item shows one tag only: incomplete members,
            // then identity conflict, then unreadable member table, then geometry state.
            if (CadDesignSession.SplitCollarMemberProblem(document, instance) is not null)
                return "Design.SplitCollar.Tree.Tag.MembersIncomplete";
            var report = CadDesignSession.SplitCollarIdentityOf(document, instance);
            if (report.Conflicted) return "Design.SplitCollar.Tree.Tag.Conflict";
            if (!report.MemberTableReadable) return "Design.SplitCollar.Tree.Tag.MemberTable";
            var geometry = report.Geometry;
            if (geometry.Ready) return null;
            if (geometry.MismatchRole is not null) return "Design.SplitCollar.Tree.Tag.SigMismatch";
            // Any geometry state other than "pending" or "invalid" is tagged as unknown.
            return geometry.State switch
            {
                "pending" => "Design.SplitCollar.Tree.Tag.Pending",
                "invalid" => "Design.SplitCollar.Tree.Tag.Invalid",
                _ => "Design.SplitCollar.Tree.Tag.Unknown"
            };
        }

        /// <summary>
        /// The delete dialog's two detail lines: the list of members that leave, and what the
        /// delete keeps.
        /// </summary>
        private IReadOnlyList<DeskPlateLine> SplitCollarDeleteDetails(CadPartSetTemplateInstance instance)
        {
            var members = Brinelor.Desktop.Cad.SplitCollarMemberSet.Of(instance);
            return
            [
                new(SclT("Design.SplitCollar.Card.DeleteMembers"),
                    SplitCollarMemberListText(members), "Design.SplitCollar.Card.DeleteMembers") { WrapLabel = true },
                new(SclT("Design.SplitCollar.Card.DeleteKeeps"),
                    SclT("Design.SplitCollar.Card.DeleteKeepsValue"), "Design.SplitCollar.Card.DeleteKeeps") { WrapLabel = true }
            ];
        }

        /// <summary>
        /// Returns true only when the user picks the "suite" choice; closing or cancelling the
        /// dialog returns false and nothing is deleted.
        /// </summary>
        private async Task<bool> ConfirmSplitCollarSuiteDeleteAsync(CadPartSetTemplateInstance suite)
        {
            // The same measured dialog the card's own delete button uses: members are named, and first.
            var choice = await DeskPlateDialog.AskAsync(
                SclT("Design.SplitCollar.Card.DeleteTitle"),
                SclF("Design.SplitCollar.Card.DeleteBody", suite.SuiteName),
                "suite", SclT("Design.SplitCollar.Card.Delete"),
                [], SplitCollarDeleteDetails(suite), null);
            if (choice != "suite") return false;
            // The open editor is closed first when it is editing this very suite, before its
            // record is deleted.
            if (_sclEdit?.InstanceId == suite.InstanceId) CloseSplitCollar();
            await _session.DeletePartSetAsync(suite.InstanceId);
            ClearDesignItemSelection();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                SclF("Design.SplitCollar.Card.Deleted", suite.SuiteName)));
            return true;
        }

        /// <summary>
        /// Deleting a suite's <em>member</em> is deleting the suite — every member and the suite
        /// record leave together, never one member on its own. Returns <c>true</c> once the
        /// suite(s) have been handled, because the caller must not delete the member itself.
        /// </summary>
        internal async Task<bool> InterceptSplitCollarMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
        {
            // Maps each item to its owning split-collar suite, once per suite, so selecting
            // several members of one collar asks only once.
            var suites = itemIds
                .Select(id => _session.FindPartSetByItem(id)?.Instance)
                .OfType<CadPartSetTemplateInstance>()
                .Where(i => i.TemplateId == "engineering-parts.split-collar")
                .DistinctBy(i => i.InstanceId)
                .ToArray();
            // False hands the delete back to the caller, because none of the items belongs to a
            // split collar.
            if (suites.Length == 0) return false;
            foreach (var suite in suites)
            {
                // A collar stranded by an interrupted apply must not be deleted under a name whose
                // other members are gone.
                if (!await EnsureSplitCollarReadyAsync(suite.InstanceId, SclT("Design.SplitCollar.Card.Action.Delete")))
                    return true;
                try
                {
                    // The session's current record for the suite is preferred over the one
                    // collected above. The dialog's answer is ignored, so cancelling still returns
                    // true and the member stays.
                    await ConfirmSplitCollarSuiteDeleteAsync(
                        _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == suite.InstanceId)?.Instance ?? suite);
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                {
                    // A frozen undo/redo effect fails inside its own checkpoint; say what happened
                    // rather than letting it escape as a crash.
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
                }
            }
            // The tree, preview and item card are refreshed once, after every suite has been
            // handled.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            return true;
        }

        /// <summary>A frozen split collar's own part, addressed through its record (SCL-CONTRACT §z.1).</summary>
        internal static CadDesignItem? SplitCollarFrozenItemOf(CadDocument document, Guid itemId)
            => document.Items?.FirstOrDefault(i
                => i.Id == itemId && i.FrozenTemplate?.TemplateId == "engineering-parts.split-collar");

        /// <summary>
        /// F-01 §A.2/END-7: a split-collar member — SCL-managed or an ordinary design item frozen
        /// from one — belongs to the collar's <em>suite</em>, the subject whose environment
        /// resolution and consent verdict the plate and the log must answer to.
        /// </summary>
        internal static bool IsSplitCollarOutputSubject(CadDocument document, Guid itemId)
            => SplitCollarSuiteOf(document, itemId) is not null
               || SplitCollarFrozenItemOf(document, itemId) is not null;

        /// <summary>Ids of every item the resolver treats as a split-collar output.</summary>
        private static HashSet<Guid> SplitCollarOutputSubjects(CadDocument document)
        {
            // The output items of split-collar suites plus any item frozen from a split-collar
            // template; a missing item list adds nothing.
            var subjects = CadDesignSession.LocatePartSets(document)
                .Where(x => x.Instance.TemplateId == "engineering-parts.split-collar")
                .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
                .ToHashSet();
            foreach (var item in document.Items ?? [])
                if (item.FrozenTemplate?.TemplateId == "engineering-parts.split-collar") subjects.Add(item.Id);
            return subjects;
        }

        /// <summary>
        /// Any change in project, revision, pose choices or build volume yields a different key.
        /// Sizes use round-trip "R" formatting with the invariant culture, so the key does not
        /// depend on locale and keeps the exact double value; a null pose source becomes an empty
        /// segment.
        /// </summary>
        private string SplitCollarOutputFitKey(CadDocument document)
        {
            var volume = CadOutputBuildVolume;
            return string.Join('|',
                document.ProjectId.ToString("N"),
                document.Revision.ToString(CultureInfo.InvariantCulture),
                UseRecommendedPrintPose,
                ItemOutputUse,
                SelectedCadItemPoseSource?.Source,
                volume.Width.ToString("R", CultureInfo.InvariantCulture),
                volume.Depth.ToString("R", CultureInfo.InvariantCulture),
                volume.Height.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the size of the box that encloses all meshes in the group; an empty group gives
        /// three zeros.
        /// </summary>
        private static IReadOnlyList<double> SplitCollarMeshSize(
            IEnumerable<DesktopDesignItemMesh> group)
        {
            HandStampBox3? envelope = null;
            foreach (var mesh in group)
                envelope = SplitCollarEnvelope.Union(envelope, SplitCollarEnvelope.Box(mesh.Mesh));
            return envelope?.Size ?? new double[3];
        }
    }
}
