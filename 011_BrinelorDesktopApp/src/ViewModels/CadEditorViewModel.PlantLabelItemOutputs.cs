/*
 * Runs the card actions (copy, detach, delete) on plant-label part-set suites, takes over item
 * deletes that hit suite members, builds the output note shown for a member, collects output
 * blocks for selected members whose suite identity is not ready, and reads the per-object output
 * ledger from a project extension. Every action first awaits EnsurePlantLabelReadyAsync, then asks
 * a dialog, and closes an open edit session on the same instance before detaching or deleting it.
 * After a change the object tree, preview, item card and viewport dimensions are refreshed. The
 * ledger is parsed from JSON again on every read, and malformed entries are skipped rather than
 * failing the read.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Importing;
using SkiaSharp;
using PriraFen.Modeling;
using Brinelor.Desktop.Devices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO.Compression;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // The PLT's per-object ledger is a UI/session concern, so it is stored
    // here under its own extension key. It records, per object, what was
    // last done with it so the card can state that -- nothing stronger.
    internal const string PlantLabelOutputsKey = "f21.outputs";

    // Run a card action on the suite object itself. The object panel
    // targets items, never whole PLTs, so a PLT is always acted on as
    // the whole object, by its instance id.
    private async Task RunPlantLabelActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        // Only PartSetBlockedException and the three filtered exception types are reported as
        // status text; any other exception leaves the method.
        try
        {
            var id = instance.InstanceId;
            var p = CadTexts;
            // The readiness prompt gets the delete label, the detach label, or the copy label for
            // any other action string. When the suite is not ready the method returns before any
            // refresh.
            if (!await EnsurePlantLabelReadyAsync(id,
                    action == "delete" ? p["PlantLabel.Card.Action.Delete"]
                    : action == "detach" ? p["Template.Card.DetachConfirm"]
                    : p["DeskPlate.Card.Action.Copy"]))
            {
                return;
            }
            // Looks the instance up again by id after the await, so the switch works on the
            // session's current copy; it falls back to the passed object when no part set matches.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            // An action string that matches no case changes nothing but still reaches the refresh
            // calls below.
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.PlantLabel"]));
                    // Selects the copy's first output item, so the new suite is what the card
                    // shows next.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Card.Copied", copy.SuiteName), false);
                    break;
                case "detach":
                {
                    // A non-null freeze text means detaching is refused; that text is shown as-is
                    // and the method returns without refreshing.
                    var frozenBlock = PlantLabelFreezeBlock(instance);
                    if (frozenBlock is not null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(frozenBlock), false);
                        return;
                    }
                    // The dialog returns the key of the button chosen; only "detach" goes on, and
                    // any other answer, including dismissal, returns.
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("PlantLabel.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"],
                            []) != "detach")
                    {
                        return;
                    }
                    // Detaching the PLT being edited must close its edit
                    // session first.
                    if (_pltEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePlantLabel();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                }
                case "delete":
                {
                    // Only the "suite" answer deletes; anything else returns with nothing changed.
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["PlantLabel.Card.DeleteTitle"],
                            CadTexts.Format("PlantLabel.Card.DeleteBody", instance.SuiteName),
                            "suite", CadTexts["PlantLabel.Card.Delete"],
                            []) != "suite")
                    {
                        return;
                    }
                    // As with detach, an open edit session on this instance is closed before the
                    // part set is removed beneath it.
                    if (_pltEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePlantLabel();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // The deleted items cannot stay selected, so the selection is cleared.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Card.Deleted"), false);
                    break;
                }
            }

            // Reached only after a case completes or no case matches; the early returns above skip
            // these refreshes.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException blocked)
        {
            // The blocked exception's message and code are turned into the status text.
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(PartSetBlockText(blocked.Message, blocked.Code)), false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }

    // A remove/delete request resolved to PLT member items (the selection
    // card only deletes items, never a PLT, so the interception is here).
    // False when the items are not a PLT member (caller keeps the stock
    // messages).
    private async Task<bool> InterceptPlantLabelMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Maps each item to its owning part set, keeps plant-label suites only, and keeps one
        // entry per instance. For example, two selected items in suite A plus one item outside any
        // suite give one suite.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance).OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "garden.plant-label")
            .DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0)
        {
            return false; // plainly not part of a PLT
        }
        foreach (var suite in suites)
        {
            // Whole-suite choice (every member selected) vs remove-member
            // choice (some members left behind in the suite).
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // A suite that is not ready ends the whole method with true: later suites are not
            // processed and no refresh runs, yet the caller still treats the request as handled.
            if (!await EnsurePlantLabelReadyAsync(suite.InstanceId, CadTexts["PlantLabel.Card.Action.Delete"]))
            {
                return true;
            }
            // Names the role of the first selected member in the suite's style; only the member
            // dialog text uses it.
            var memberRole = PlantLabelRoleName(
                suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role,
                PlantLabelStyleOf(suite));
            // The member dialog defaults to "keep". Keeping or dismissing matches no case below,
            // so the selected member is left in place; no choice removes a single member.
            var choice = whole
                ? await DeskPlateDialog.AskAsync(
                    CadTexts["PlantLabel.Card.DeleteTitle"],
                    CadTexts.Format("PlantLabel.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["PlantLabel.Card.Delete"], [])
                : await DeskPlateDialog.AskAsync(
                    CadTexts["PlantLabel.Card.DeleteMemberTitle"],
                    CadTexts.Format("PlantLabel.Card.DeleteMemberBody", suite.SuiteName, memberRole),
                    "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["PlantLabel.Card.Delete"], "danger"),
                     ("detach", CadTexts["PlantLabel.Card.DetachEllipsis"], "soft")]);
            try
            {
                switch (choice)
                {
                    case "suite":
                        if (_pltEdit?.InstanceId == suite.InstanceId)
                        {
                            ClosePlantLabel();
                        }
                        await _session.DeletePartSetAsync(suite.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Card.Deleted"), false);
                        break;
                    case "detach":
                        // Detach goes through RunPlantLabelActionAsync, which checks readiness
                        // again, applies the freeze check, asks its own confirmation and
                        // refreshes. It is given the first selected item that belongs to this
                        // suite.
                        await RunPlantLabelActionAsync("detach", suite,
                            itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                        break;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // A failure on one suite is reported and the loop moves on to the next suite;
                // ArgumentException is not caught here.
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
            }
        }

        // Runs once after all suites, even when every answer was "keep".
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    // Output note for a suite member, or null when it is not one. Always
    // states the generation evidence, then, if this object has been
    // output before, its last output action.
    internal string? PlantLabelOutputNote(CadDocument document, Guid itemId)
    {
        // Historic invalid geometry takes precedence: the historic text is returned before any
        // suite lookup.
        if (PlantLabelHistoricGeometryInvalid(document, itemId))
        {
            return PlantLabelHistoricText();
        }
        // Searches the given document's part sets, not the session's.
        var suite = CadDesignSession.LocatePartSets(document).FirstOrDefault(x =>
            x.Instance.TemplateId == "garden.plant-label" &&
            x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (suite is null)
        {
            return null;
        }
        // First cannot miss here, since the suite was matched on containing this item.
        var member = suite.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it uses the mesh fingerprint, cut to at most 8: a 4-character geometry value
        // falls back, and a mesh value "9f3" gives "9f3".
        var hash = member.GeometryFingerprint is { Length: >= 8 }
            ? member.GeometryFingerprint[..8]
            : member.MeshFingerprint[..Math.Min(8, member.MeshFingerprint.Length)];

        var saved = PlantLabelSavedModel(suite);
        if (saved == null)
        {
            // With no saved model the suite is warmed, and on this call both the seat and the
            // evidence show the pending text.
            WarmPlantLabel(suite);
        }
        var targetStyle = PlantLabelStyleOf(suite);
        var pending = CadTexts["PlantLabel.Output.EvidencePending"];
        var seat = saved == null ? pending : PlantLabelSeatLine(saved);
        // Joins the print, assembly and use records with the clause separator, leaving out null
        // records and those in state "na". A present print record, an "na" assembly record and no
        // use record give the print text alone.
        var evidence = saved == null
            ? pending
            : string.Join(CadTexts["PlantLabel.Arg.ClauseSeparator"], new[] { saved.PrintRecord, saved.AssemblyRecord, saved.UseRecord }
                .Where(r => r != null && r.State != "na")
                .Select(r => PlantLabelEvidenceText(r!, full: true)));
        // When the recommended print pose is off or the output use is not manufacturing, the note
        // says the pose is not the recommended one. It names the current pose source (assembly or
        // edit) and the recommended pose for this member's role; otherwise it gives the full pose
        // text.
        var pose = !UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing
            ? CadTexts.Format("PlantLabel.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                CadTexts[PlantLabelOutputPoseKey(suite, member.Role)])
            : PlantLabelPoseText(suite, member);
        // A member with no revision is shown as revision 1.
        var line = CadTexts.Format("PlantLabel.Output.Member",
            PlantLabelRoleName(member.Role, targetStyle), member.Revision ?? 1, hash,
            PlantLabelRuleName(suite.GeneratorVersion),
            pose, seat, evidence);
        // The last output clause is appended only when the ledger holds a record for this item
        // under this instance.
        if (PlantLabelLastOutput(suite.InstanceId, itemId) is { } last)
        {
            line += CadTexts["PlantLabel.Arg.ClauseSeparator"] + last;
        }
        return line;
    }

    // One output block per selected member of a PLT suite whose identity
    // is not ready; the block states why the suite is blocked.
    private IReadOnlyList<TemplateOutputBlock> PlantLabelIdentityOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        // Only plant-label suites in the current session are considered.
        foreach (var suiteLocation in _session.PartSets.Where(x =>
                     x.Instance.TemplateId == "garden.plant-label"))
        {
            var suite = suiteLocation.Instance;
            var members = suite.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            // Suites with no selected member are skipped before their identity is computed.
            if (members.Length == 0)
            {
                continue;
            }
            var state = PlantLabelIdentityOf(suite);
            if (state.Ready)
            {
                continue;
            }
            // The same reason text fills both message arguments of each block.
            var reason = CadTexts.Format("PlantLabel.Output.IdentityBlocked", PlantLabelIdentityText(state));
            foreach (var member in members)
            {
                blocks.Add(TemplateOutputBlockFor(
                    member.ItemId,
                    member.Name,
                    "PlantLabel",
                    suite.ResultVersion,
                    reason,
                    reason,
                    false));
            }
        }
        return blocks;
    }

    // The per-object ledger, keyed by PLT instance id.
    internal Dictionary<Guid, List<PlantLabelOutputRecord>> ReadPlantLabelOutputs()
    {
        var result = new Dictionary<Guid, List<PlantLabelOutputRecord>>();
        // An empty dictionary comes back when the extension is missing or not shaped as an object
        // holding an "items" object.
        if (_session.GetProjectExtension(PlantLabelOutputsKey) is not { } element ||
            element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Object)
        {
            return result;
        }
        foreach (var item in items.EnumerateObject())
        {
            // Instance keys must be 32 hex digits with no hyphens ("N" format); other keys are
            // skipped.
            if (!Guid.TryParseExact(item.Name, "N", out var instanceId))
            {
                continue;
            }
            if (item.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            var records = new List<PlantLabelOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                // Gives "" for a missing or non-string property, so optional text fields never
                // fail a record.
                string Text(string name) =>
                    entry.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                        ? e.GetString() ?? ""
                        : "";
                // Gives null when the property is missing, not a number, outside Int32, or below
                // min. For example "iv": 0 with min 1 gives null, and the record is dropped.
                int? Count(string name, int min)
                {
                    return entry.TryGetProperty(name, out var e) &&
                           e.ValueKind == JsonValueKind.Number &&
                           e.TryGetInt32(out var n) &&
                           n >= min
                        ? n
                        : null;
                }
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // A missing "s" gives an empty array, and a non-array "s" gives null. An array
                // must hold 0 or 3 finite numbers, and any other value becomes NaN and fails the
                // check. So [1, 2, "x"] becomes [1, 2, NaN] and is rejected, and [1, 2] is
                // rejected for its length.
                var slice = entry.TryGetProperty("s", out var sl)
                    ? sl.ValueKind == JsonValueKind.Array
                        ? sl.EnumerateArray()
                            .Select(x => x.ValueKind == JsonValueKind.Number &&
                                         x.TryGetDouble(out var d) &&
                                         double.IsFinite(d)
                                ? d
                                : double.NaN)
                            .ToArray() is var parsedSlice &&
                          parsedSlice.Length is 0 or 3 &&
                          parsedSlice.All(double.IsFinite)
                            ? parsedSlice
                            : null
                        : null
                    // A record without a slice section (an older build)
                    // loses nothing the display uses: empty means absent.
                    : Array.Empty<double>();
                if (slice is null)
                {
                    continue;
                }
                // A record needs an "N"-format item id, "iv" of at least 1, and "v" and "g" of at
                // least 0; any one failing drops only that record.
                if (!Guid.TryParseExact(Text("i"), "N", out var itemId) ||
                    Count("iv", 1) is not { } version ||
                    Count("v", 0) is not { } revision ||
                    Count("g", 0) is not { } generation)
                {
                    continue;
                }
                records.Add(new PlantLabelOutputRecord(
                    itemId, Text("r"), version, revision, Text("m"), generation,
                    Text("p"), slice, Text("t"), Text("a")));
            }
            // An instance whose entries were all rejected still gets an empty list. Records keep
            // their array order, which "last" below depends on.
            result[instanceId] = records;
        }
        return result;
    }

    // The object's own last output action for this PLT, already localized.
    internal string? PlantLabelLastOutput(Guid instanceId, Guid itemId)
    {
        // Parses the whole ledger again on each call and takes this item's last record in array
        // order. Any action other than "slice" or "3mf", including an empty one, is shown as
        // "stl".
        return ReadPlantLabelOutputs().TryGetValue(instanceId, out var records) &&
               records.LastOrDefault(r => r.ItemId == itemId) is { } last
            ? CadTexts.Format("PlantLabel.Output.LastValue",
                last.InstanceVersion,
                last.Revision,
                PlantLabelRuleName(last.Rule),
                CadTexts["PlantLabel.Output.Action." + (last.Action is "slice" ? "slice" : last.Action is "3mf" ? "3mf" : "stl")])
            : null;
    }
}
