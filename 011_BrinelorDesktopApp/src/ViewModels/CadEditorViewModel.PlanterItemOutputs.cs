/*
 * Runs copy, detach and delete on planter part-set suites and builds the text and checks the
 * output panel shows for their generated items. Each action first awaits EnsurePlanterReadyAsync,
 * then asks for confirmation where needed, then changes the suite through _session and refreshes
 * the tree, preview, card and dimensions. Before a detach or delete, the planter editor is closed
 * if _plnEdit points at the same suite. The member note combines the cached evaluator model, which
 * is warmed on a miss, with the newest export record. ReadPlanterOutputs parses the export records
 * from a project extension again on every call.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Known actions are "copy", "detach" and "delete". Any other string is labelled as a copy for
    /// the readiness check, matches no case, and only refreshes the views.
    /// </summary>
    private async Task RunPlanterActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            var suiteId = instance.InstanceId;
            // The localized action name serves as the label passed to the readiness check.
            var actionName = CadTexts[action switch
            {
                "delete" => "Planter.Card.Action.Delete",
                "detach" => "Template.Card.DetachConfirm",
                _ => "DeskPlate.Card.Action.Copy",
            }];
            // A suite that is not ready ends the action before any refresh.
            if (!await EnsurePlanterReadyAsync(suiteId, actionName))
            {
                return;
            }

            // The instance is looked up again by id after the await, so later steps use the
            // session's current copy. If the suite is no longer listed, the passed instance is
            // kept.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy is named from the default planter name via NextPartSetName.
                    // Selecting Outputs[0] requires the copy to have at least one output.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.Planter"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Planter.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // A non-null freeze message blocks the detach; it is shown as raw text and
                    // nothing changes.
                    if (PlanterFreezeBlock(instance) is { } frozen)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(frozen));
                        return;
                    }

                    // Only the "detach" key counts as consent; cancelling or any other answer
                    // returns without refresh.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("Planter.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }

                    // The planter editor is closed first when it is editing this suite.
                    if (_plnEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePlanter();
                    }

                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    // The whole suite goes, with every output it generated.
                    var choice = await DeskPlateDialog.AskAsync(CadTexts["Planter.Card.DeleteTitle"],
                        CadTexts.Format("Planter.Card.DeleteBody", instance.SuiteName),
                        "suite", CadTexts["Planter.Card.Delete"], []);
                    if (choice != "suite")
                    {
                        return;
                    }

                    if (_plnEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePlanter();
                    }

                    // Deleting removes every output of the suite, so the design selection is
                    // cleared afterwards.
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Planter.Card.Deleted"));
                    break;
            }

            // These refreshes run only after a case completes; every early return above skips
            // them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException exception)
        {
            // A blocked part set reports its message and code as raw text instead of the generic
            // failure line.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(
                exception.Message, exception.Code)));
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or ArgumentException)
        {
            // Only these three exception kinds become a status line; any other exception
            // propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    /// <summary>The suite-level delete gesture: when the deleted items belong to a planter
    /// suite, one question per suite decides. <c>false</c> when no item belongs to a
    /// planter suite, so the ordinary delete goes on.</summary>
    private async Task<bool> InterceptPlanterMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Collects each distinct planter suite that owns at least one of the ids. Items outside
        // any part set, or in another template, drop out.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "garden.planter")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            // Whole is true only when every output of the suite is being deleted. For example,
            // outputs {A, B} with ids {A} gives false, so the member dialog is used.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // A readiness failure returns true at once. No later suite is asked, nothing is
            // refreshed, and the ordinary delete is still reported as handled.
            if (!await EnsurePlanterReadyAsync(suite.InstanceId,
                    CadTexts["Planter.Card.Action.Delete"]))
            {
                return true;
            }

            // The member named in the dialog is the suite's first output, in output order, that is
            // among the ids.
            var member = PlanterRoleName(suite.Outputs
                .First(o => itemIds.Contains(o.ItemId)).Role, PlanterStyleOf(suite));
            // A whole-suite deletion only offers deleting the suite. A partial one defaults to
            // "keep" and also offers deleting the suite or detaching it.
            var choice = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["Planter.Card.DeleteTitle"],
                    CadTexts.Format("Planter.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["Planter.Card.Delete"], [])
                : await DeskPlateDialog.AskAsync(
                    CadTexts["Planter.Card.DeleteMemberTitle"],
                    CadTexts.Format("Planter.Card.DeleteMemberBody", suite.SuiteName, member),
                    "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["Planter.Card.Delete"], "danger"),
                        ("detach", CadTexts["Planter.Card.DetachEllipsis"], "soft")]);
            try
            {
                // "keep", or any unmatched answer, leaves the suite and its items untouched.
                switch (choice)
                {
                    case "suite":
                        if (_plnEdit?.InstanceId == suite.InstanceId)
                        {
                            ClosePlanter();
                        }

                        await _session.DeletePartSetAsync(suite.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                            "Planter.Card.Deleted"));
                        break;
                    case "detach":
                        // Detach goes through RunPlanterActionAsync, which repeats the readiness
                        // check, asks its own confirmation and does its own refresh.
                        await RunPlanterActionAsync("detach", suite,
                            itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                        break;
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or InvalidDataException)
            {
                // A refusal on one suite says why, and the remaining suites still get asked.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(exception)));
            }
        }

        // True is returned even when every suite was kept, so the caller treats the gesture as
        // handled.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>The member line in the panel's output list: the role that produced this
    /// item, its recorded revision, its fingerprint, the generator rule and the pose,
    /// plus the model's seat, status, capacity and evidence lines, and the last export
    /// when there is one. Null for an item produced by anything but a planter.</summary>
    internal string? PlanterOutputNote(CadDocument document, Guid itemId)
    {
        // Items whose historic geometry is invalid get the historic text instead of a member line.
        if (PlanterHistoricGeometryInvalid(document, itemId))
        {
            return PlanterHistoricText();
        }

        // The suite is found in the given document rather than in the session.
        var instance = CadDesignSession.LocatePartSets(document).FirstOrDefault(
            x => x.Instance.TemplateId == "garden.planter"
                 && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null)
        {
            return null;
        }

        // First cannot fail here, because the instance was chosen for containing this item.
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise up to 8 of the mesh fingerprint: a 3-character geometry fingerprint with a
        // 10-character mesh one yields the mesh's first 8.
        var fingerprint = output.GeometryFingerprint is { } gf && gf.Length >= 8
            ? gf[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = PlanterOutputDevice();
        // TryCached returns null on a cache miss. WarmPlanter is then started, and this call
        // reports every evidence line as pending.
        var model = TorviNia.Geometry.Templates.Planter.PlanterEvaluator.TryCached(
            instance.Parameters, device);
        if (model is null)
        {
            WarmPlanter(instance, device);
        }
        var style = PlanterStyleOf(instance);
        var pending = CadTexts["Planter.Output.EvidencePending"];
        // Evidence comes from the cached model; until it is warm every line reads pending.
        var seat = model is null ? pending : PlanterSeatLine(model);
        // The status line needs both a model and a non-null Status on it.
        var status = model?.Status is { } status0
            ? PlanterStatusLine(status0, TorviNia.Geometry.Templates.Planter.PlanterStatus.SummaryKeys)
            : pending;
        var capacity = model is null ? pending : PlanterCapacityText(model, true);
        // Every evidence kind that applies to the model joins the note.
        var evidenceLine = model is null
            ? pending
            : string.Join(CadTexts["Planter.Arg.ClauseSeparator"], PlanterTemplateDefinition.EvidenceKinds
                .Select(k => model.Records.GetValueOrDefault(k))
                .Where(record => record is not null && record.State != "na")
                .Select(record => PlanterEvidenceText(record!, true)));
        // The recommended pose is shown only when that option is on and the output use is
        // manufacturing. Otherwise the text names the current pose source (assembly or edit) next
        // to the planter's own pose for this role.
        var poseText = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? PlanterPoseText(instance, output)
            : CadTexts.Format("Planter.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                CadTexts[PlanterOutputPoseKey(instance, output.Role)]);
        // A revision that was never recorded shows as 1.
        var outputNote = CadTexts.Format("Planter.Output.Member",
            PlanterRoleName(output.Role, style), output.Revision ?? 1,
            fingerprint, PlanterRuleName(instance.GeneratorVersion),
            poseText,
            seat, status, capacity, evidenceLine);
        // The newest export joins the member note.
        var last = PlanterLastOutput(instance.InstanceId, itemId);
        return last is null
            ? outputNote
            : outputNote + CadTexts["Planter.Arg.ClauseSeparator"] + last;
    }

    /// <summary>
    /// Each planter suite with selected outputs and an identity that is not ready adds one block
    /// per selected output. Ready suites and unselected suites add nothing.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PlanterIdentityOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var located in _session.PartSets
                     .Where(x => x.Instance.TemplateId == "garden.planter"))
        {
            var instance = located.Instance;
            var hit = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (hit.Length == 0)
            {
                continue;
            }

            var identity = PlanterIdentityOf(instance);
            if (identity.Ready)
            {
                continue;
            }

            // The panel stops at the blocked line and says why.
            var note = CadTexts.Format("Planter.Output.IdentityBlocked",
                PlanterIdentityText(identity));
            foreach (var output in hit)
            {
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "Planter",
                    instance.ResultVersion, note, note, false));
            }
        }

        return blocks;
    }

    /// <summary>Output records keyed by suite instance; a malformed record
    /// reads as no record.</summary>
    internal Dictionary<Guid, List<PlanterOutputRecord>> ReadPlanterOutputs()
    {
        // An absent extension, a non-object value, or a missing or non-object "items" all yield an
        // empty dictionary.
        var records = new Dictionary<Guid, List<PlanterOutputRecord>>();
        if (_session.GetProjectExtension(PlanterOutputsKey) is not
            { ValueKind: System.Text.Json.JsonValueKind.Object } dto
            || !dto.TryGetProperty("items", out var items)
            || items.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return records;
        }

        foreach (var property in items.EnumerateObject())
        {
            // Keys must parse as 32-digit "N" form GUIDs with an array value. A valid key whose
            // entries all fail still maps to an empty list.
            if (!Guid.TryParseExact(property.Name, "N", out var instanceId)
                || property.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                continue;
            }

            var entries = new List<PlanterOutputRecord>();
            foreach (var entry in property.Value.EnumerateArray())
            {
                // A malformed entry reads as no entry: an entry that loses its id
                // or integer counts is dropped.
                string Text(string name)
                    => entry.TryGetProperty(name, out var e)
                        && e.ValueKind == System.Text.Json.JsonValueKind.String
                            ? e.GetString() ?? ""
                            : "";
                // A count must be a JSON number that fits Int32 and is at least min. For example,
                // "iv": 0 fails min 1 and 2.5 fails TryGetInt32; either way the entry is dropped.
                int? Count(string name, int min)
                    => entry.TryGetProperty(name, out var c)
                        && c.ValueKind == System.Text.Json.JsonValueKind.Number
                        && c.TryGetInt32(out var n) && n >= min ? n : null;
                if (entry.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // The pose is absent (empty) or three finite numbers; anything
                    // else drops the entry.
                    var pose = !entry.TryGetProperty("s", out var s)
                        ? Array.Empty<double>()
                        : s.ValueKind == System.Text.Json.JsonValueKind.Array
                            ? s.EnumerateArray().Select(x =>
                                x.ValueKind == System.Text.Json.JsonValueKind.Number
                                && x.TryGetDouble(out var d) && double.IsFinite(d)
                                    ? d : double.NaN)
                                .ToArray() switch
                                {
                                    { Length: 0 or 3 } p when p.All(double.IsFinite) => p,
                                    _ => null,
                                }
                            : null;
                    // The required fields are the pose, the "i" GUID, "iv" of at least 1, and "v"
                    // and "g" of at least 0. Text fields default to "". Entries that are not
                    // objects are skipped.
                    if (pose is not null
                        && Guid.TryParseExact(Text("i"), "N", out var itemId)
                        && Count("iv", 1) is { } instanceVersion
                        && Count("v", 0) is { } revision
                        && Count("g", 0) is { } generatorVersion)
                    {
                        entries.Add(new PlanterOutputRecord(
                            itemId, Text("r"), instanceVersion, revision,
                            Text("m"), generatorVersion, Text("p"), pose,
                            Text("d"), Text("t"), Text("a")));
                    }
                }
            }

            // Each key's list replaces any earlier list stored under the same instance id.
            records[instanceId] = entries;
        }

        return records;
    }

    private TorviNia.Geometry.Templates.Planter.PlanterDevice PlanterOutputDevice()
    {
        // The slicing target's volume applies only when the output goes to the slicer.
        var source = CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            ? _currentSlicingTarget
            : null;
        // The slicing target is used only when width, depth and height are all present; otherwise
        // the current device applies. Its label prefers the display name.
        if (source is { Width: { } w, Depth: { } d, Height: { } h })
        {
            return new(source.SourceDisplayName ?? source.Name, w, d, h);
        }

        return PlanterCurrentDevice();
    }

    /// <summary>Neither the STL nor the slice default may seat a planter part whose
    /// bounds the device cannot hold. The footprint is judged as it lies, in either
    /// of its two flat orientations; a part that does not fit gets a checklist line,
    /// never a silent default.</summary>
    private IReadOnlyList<TemplateOutputBlock> PlanterDeviceOutputBlocks(
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        // The set holds every output item of every planter suite in the session document, so other
        // items pass unchecked.
        var suiteItems = CadDesignSession.LocatePartSets(_session.Document)
            .Where(x => x.Instance.TemplateId == "garden.planter")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var device = PlanterOutputDevice();
        foreach (var item in projected)
        {
            // Items without vertices have no bounds and are skipped.
            if (!suiteItems.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0)
            {
                continue;
            }

            // The axis-aligned extents are compared with a 1e-6 tolerance, with the footprint
            // tried both ways round. A 200×100×50 part in a volume of width 120, depth 220 and
            // height 60 fails the first orientation, but 200≤220 and 100≤120 pass, so it fits.
            var (lo, hi) = DeskPlateGeometryKit.Bounds(item.Mesh);
            double x = hi.X - lo.X, y = hi.Y - lo.Y, z = hi.Z - lo.Z;
            if (z <= volume.Height + 1e-6
                && ((x <= volume.Width + 1e-6 && y <= volume.Depth + 1e-6)
                    || (x <= volume.Depth + 1e-6 && y <= volume.Width + 1e-6)))
            {
                continue;
            }

            // The line reports the part's extents, the device name from PlanterOutputDevice, and
            // the dimensions of the passed volume.
            var printLine = CadTexts.Format("Planter.Output.DeviceBlock",
                item.Name,
                PnT3([x, y, z]),
                device.Name, PnT3([volume.Width, volume.Depth, volume.Height]));
            // The detailed text repeats the short line and adds the detail suffix.
            blocks.Add(new TemplateOutputBlock(item.ItemId,
                printLine, printLine + CadTexts["Planter.Output.DeviceBlockDetail"]));
        }

        return blocks;
    }

    /// <summary>The member line's last-output addendum: the newest record for the
    /// suite's item, with its instance version, revision, rule, action and device,
    /// or the unknown-device text where no device was recorded. Null until the
    /// member has been exported.</summary>
    internal string? PlanterLastOutput(Guid instanceId, Guid itemId)
    {
        // Every call re-reads all records. The newest entry is the last one stored for this item
        // under the suite.
        List<PlanterOutputRecord>? entries = null;
        if (!ReadPlanterOutputs().TryGetValue(instanceId, out entries)
            || entries.LastOrDefault(r => r.ItemId == itemId) is not { } record)
        {
            return null;
        }

        var record0 = record;
        // "slice" and "3mf" have their own labels; any other action, including an empty one, reads
        // as STL.
        var action = record0.Action switch
        {
            "slice" => CadTexts["Planter.Output.Action.slice"],
            "3mf" => CadTexts["Planter.Output.Action.3mf"],
            _ => CadTexts["Planter.Output.Action.stl"],
        };
        // An empty recorded device shows the unknown-device text.
        return CadTexts.Format("Planter.Output.LastValue",
            record0.InstanceVersion, record0.Revision, PlanterRuleName(record0.Rule),
            action,
            record0.Device.Length > 0 ? record0.Device : CadTexts["Planter.Output.DeviceUnknown"]);
    }
}
