/*
 * Plant-clip suites get card and delete actions here, along with output notes and output blocks
 * for their members. Copy, detach and delete first pass through EnsurePlantClipReadyAsync, which
 * can revert or close the open editing draft (_pclEdit) when it cannot be output. After a copy or
 * delete, and after a confirmed detach, they refresh the object tree, preview, item card and
 * viewport. Output notes combine a cached evaluator model with output records that
 * ReadPlantClipOutputs parses from a project extension. Two block builders stop output: one for
 * members whose identity is not ready, one for meshes that fit the build volume in neither
 * footprint orientation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.Workspace;
using System.Text.Json;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Confirms a suite's identity from its card, opening the suite in the editor first when
    /// another suite or none is being edited.
    /// </summary>
    private async Task ConfirmPlantClipIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_pclEdit?.InstanceId != instance.InstanceId) await EditPlantClipAsync(instance);
        // Opening can leave a different suite, or none, in the editor, so the check is repeated
        // and confirmation is skipped in that case.
        if (_pclEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmPlantClipIdentityAsync();
    }

    /// A draft of the suite that cannot be output is reverted to the committed state (or discarded when
    /// nothing is committed) on the message's revert action before the action continues.
    private async Task<bool> EnsurePlantClipReadyAsync(Guid instanceId, string action)
    {
        // True when no draft is open for this instance or the draft can be output; only an unready
        // draft of this same instance triggers the prompt.
        var edit = _pclEdit;
        if (edit == null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        var choice = await DeskPlateDialog.AskAsync(CadTexts["PlantClip.Card.NotReadyTitle"],
            CadTexts.Format("PlantClip.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        // Any answer but "revert", including the default "continue" button and a dismissed dialog,
        // returns false and the caller stops.
        if (choice != "revert") return false;
        // With no committed state to fall back on, the draft is closed and false is returned, so
        // the caller still stops.
        if (edit.Committed == null) { ClosePlantClip(); return false; }
        RevertPlantClipToCommitted();
        // After the revert the committed state decides; if the editor closed meanwhile, there is
        // nothing left to block.
        return _pclEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs "copy", "detach" or "delete" for one suite; any other action string skips the switch
    /// and only refreshes the views.
    /// </summary>
    private async Task RunPlantClipActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The prompt's action label comes from the action: delete and detach have their own
            // texts, and every other value uses the copy label.
            if (!await EnsurePlantClipReadyAsync(instance.InstanceId,
                    CadTexts[action switch { "delete" => "PlantClip.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }])) return;
            // The session's current copy of the instance is used, because a revert in the
            // readiness step can replace the object the caller passed in.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.PlantClip"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantClip.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // A non-null freeze note means the suite cannot be detached right now; the
                    // note is shown and the confirmation dialog is never opened.
                    if (PlantClipFreezeBlock(instance) is { } note) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(note)); return; }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("PlantClip.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    if (_pclEdit?.InstanceId == instance.InstanceId) ClosePlantClip();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["PlantClip.Card.DeleteTitle"], CadTexts.Format("PlantClip.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["PlantClip.Card.Delete"], []) != "suite") return;
                    if (_pclEdit?.InstanceId == instance.InstanceId) ClosePlantClip();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantClip.Card.Deleted"));
                    break;
            }
            // Copy, a confirmed detach or delete, and unknown actions reach these refreshes; a
            // cancelled dialog or a freeze note returns before them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {
            // A blocked part set shows the exception's message and code as raw text instead of the
            // generic failure status.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other exception
            // propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// Returns false only when no selected item belongs to a plant-clip suite; otherwise the suites
    /// are handled here and true is returned.
    /// </summary>
    private async Task<bool> InterceptPlantClipMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // DISTINCT SUITES that any selected output sits in; each gets its own suite-or-member choice.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>().Where(i => i.TemplateId == "garden.plant-clip")
            .DistinctBy(i => i.InstanceId).ToArray();
        // Selections without plant-clip members are left entirely to the caller.
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // A suite is whole when every one of its outputs is selected. For example, selecting
            // both outputs of a two-output suite asks only the suite-delete question.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // If the user declines the readiness prompt for one suite, the remaining suites and
            // the final refreshes are skipped, yet true is still returned.
            if (!await EnsurePlantClipReadyAsync(suite.InstanceId, CadTexts["PlantClip.Card.Action.Delete"])) return true;
            // The role named in the member dialog is that of the first of the suite's outputs
            // found in the selection.
            var roleName = PlantClipRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role,
                PlantClipStyleOf(suite));
            // A partial selection defaults to "keep", which changes nothing; it can also delete
            // the whole suite or detach it.
            var choice = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["PlantClip.Card.DeleteTitle"], CadTexts.Format("PlantClip.Card.DeleteBody", suite.SuiteName), "suite", CadTexts["PlantClip.Card.Delete"], [])
                : await DeskPlateDialog.AskAsync(CadTexts["PlantClip.Card.DeleteMemberTitle"],
                    CadTexts.Format("PlantClip.Card.DeleteMemberBody", suite.SuiteName, roleName),
                    "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["PlantClip.Card.Delete"], "danger"),
                    ("detach", CadTexts["PlantClip.Card.DetachEllipsis"], "soft")]);
            try
            {
                if (choice == "suite")
                {
                    if (_pclEdit?.InstanceId == suite.InstanceId) ClosePlantClip();
                    await _session.DeletePartSetAsync(suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantClip.Card.Deleted"));
                }
                else if (choice == "detach")
                {
                    // Detach through the suite-aware path, which resolves the suite and asks for confirmation.
                    await RunPlantClipActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // A failure for one suite is shown and the loop moves on to the next suite;
                // ArgumentException is not caught here.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // These refreshes run once after all suites, on top of any refresh the detach path already
        // did.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// Per-member provenance line of a plant-clip output. Null for items that no plant-clip suite owns.
    internal string? PlantClipOutputNote(TorviNia.Core.Models.CadDocument document, Guid itemId)
    {
        // Members whose historic geometry is invalid get only the historic text, without a suite
        // lookup.
        if (PlantClipHistoricGeometryInvalid(document, itemId)) return PlantClipHistoricText();
        // The suite is searched in the given document rather than in the session's part sets.
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "garden.plant-clip"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance == null) return null;
        var member = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise the mesh fingerprint is cut to at most 8, so a 5-character mesh fingerprint
        // appears whole.
        var fingerprint = member.GeometryFingerprint is { Length: >= 8 } full ? full[..8] : member.MeshFingerprint[..Math.Min(8, member.MeshFingerprint.Length)];
        var device = PlantClipOutputDevice();
        var model = PlantClipEvaluator.TryCached(instance.Parameters, device);
        // A cache miss starts warming the model for this device, and each model-based clause shows
        // the pending text until a later call finds the cached model.
        if (model == null) WarmPlantClip(instance, device);
        var style = PlantClipStyleOf(instance);
        var pending = CadTexts["PlantClip.Output.EvidencePending"];
        var close = model == null ? pending : PlantClipCloseLine(model);
        var statusLine = model?.Status is { } st ? PlantClipStatusLine(st, PlantClipStatus.SummaryKeys) : pending;
        // An evaluated model with zero loops says so explicitly instead of producing an empty
        // clause.
        var loops = model == null ? pending : model.Loops.Count == 0 ? CadTexts["PlantClip.Output.NoLoop"]
            : string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], model.Loops.Select(PlantClipLoopText));
        // Evidence follows the template's fixed kind order, skipping kinds without a record and
        // records whose state is "na".
        var evidence = model == null ? pending : string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"],
            PlantClipTemplateDefinition.EvidenceKinds.Select(k => model.Records.GetValueOrDefault(k))
                .Where(r => r is { State: not "na" }).Select(r => PlantClipEvidenceText(r!, full: true)));
        // The pose clause appears only when the recommended print pose is on and output use is
        // manufacturing; otherwise the note names the source label and the role's recommended
        // pose.
        var pose = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? PlantClipPoseText(instance, member)
            : CadTexts.Format("PlantClip.Pose.NotRecommended",
                SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Edit
                    ? CadTexts["Design.Item.Pose.Assembly"] : CadTexts["Design.Item.Pose.Edit"],
                CadTexts[PlantClipOutputPoseKey(instance, member.Role)]);
        // A member with no stored revision is shown as revision 1.
        var body = CadTexts.Format("PlantClip.Output.Member",
            PlantClipRoleName(member.Role, style), member.Revision ?? 1, fingerprint,
            PlantClipRuleName(instance.GeneratorVersion), pose, close, statusLine, loops, evidence);
        var last = PlantClipLastOutput(instance.InstanceId, itemId);
        // The latest output record, when there is one, is appended after the same separator used
        // between the other clauses.
        return last == null ? body : body + CadTexts["PlantClip.Arg.ClauseSeparator"] + last;
    }

    /// Every selected member of a plant-clip suite whose identity is not confirmed is blocked from output.
    private IReadOnlyList<TemplateOutputBlock>? PlantClipIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        List<TemplateOutputBlock> blocks = [];
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "garden.plant-clip"))
        {
            var instance = location.Instance;
            var members = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            // Suites with no selected member are skipped, so identity is checked only where the
            // selection touches the suite.
            if (members.Length == 0) continue;
            var identity = PlantClipIdentityOf(instance);
            if (identity.Ready) continue;
            // One message is built per suite and used for both texts of every selected member's
            // block.
            var factMessage = CadTexts.Format("PlantClip.Output.IdentityBlocked", PlantClipIdentityText(identity));
            foreach (var member in members)
                blocks.Add(TemplateOutputBlockFor(member.ItemId, member.Name, "PlantClip",
                    instance.ResultVersion, factMessage, factMessage, false));
        }
        // The list is never null; an empty list means nothing is blocked.
        return blocks;
    }

    internal Dictionary<Guid, List<PlantClipOutputRecord>> ReadPlantClipOutputs()
    {
        Dictionary<Guid, List<PlantClipOutputRecord>> result = [];
        var root = _session.GetProjectExtension(PlantClipOutputsKey);
        // Any other shape than an object with an "items" object yields an empty result rather than
        // an error.
        if (root is not { } rootValue || rootValue.ValueKind != JsonValueKind.Object || !rootValue.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var entry in items.EnumerateObject())
        {
            // Keys must be Guids in the 32-digit "N" form; other keys are skipped, and when two
            // keys parse to the same Guid the later one wins.
            if (!Guid.TryParseExact(entry.Name, "N", out var itemId)) continue;
            if (entry.Value.ValueKind != JsonValueKind.Array) continue;
            var set = new List<PlantClipOutputRecord>();
            foreach (var e in entry.Value.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string field reads as an empty string.
                string Text(string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
                // Accepts only whole numbers that fit an Int32 and are at least min; anything else
                // makes the record invalid through the checks below.
                int? Count(string name, int min) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
                    && p.TryGetInt32(out var n) && n >= min ? n : null;
                // A missing "s" becomes an empty array. Otherwise it must be an array of 0 or 3
                // finite numbers, and non-numbers turn into NaN and fail: [1,2,"x"] gives
                // [1,2,NaN] and is rejected, and [1,2] fails on length.
                var stl = e.TryGetProperty("s", out var sp)
                    ? sp.ValueKind == JsonValueKind.Array
                        && Array.ConvertAll(sp.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var n) && double.IsFinite(n) ? n : double.NaN).ToArray(), x => x)
                        is var ph && ph.Length is 0 or 3 && ph.All(double.IsFinite) ? ph : null
                    : [];
                // A record is dropped unless "i" is an N-form Guid, "iv" is at least 1, "v" and
                // "g" are at least 0 and "s" passed its check.
                if (!Guid.TryParseExact(Text("i"), "N", out var generation) || Count("iv", 1) is not { } iv || Count("v", 0) is not { } accepted
                    || Count("g", 0) is not { } geometry || stl == null) continue;
                set.Add(new PlantClipOutputRecord(generation, Text("r"), iv, accepted, Text("m"), geometry,
                    Text("p"), stl, Text("d"), Text("t"), Text("a")));
            }
            // An item whose array held no valid record still gets an empty list.
            result[itemId] = set;
        }
        return result;
    }

    /// Device for the output checks: the slicing target's bed when sending to slice and its size is
    /// known, else the current device.
    private PlantClipDevice PlantClipOutputDevice()
    {
        // The slicing target counts only while the output intent is sending to slice.
        var slicing = CurrentCadOutputIntent == CadOutputIntent.SendToSlice ? _currentSlicingTarget : null;
        // All three dimensions must be known, or the current device is used; the target's source
        // display name is preferred over its name.
        if (slicing?.Width is { } width && slicing.Depth is { } depth && slicing.Height is { } height)
            return new(slicing.SourceDisplayName ?? slicing.Name, width, depth, height);
        return PlantClipCurrentDevice();
    }

    /// Blocks every plant-clip member whose bounds fit the build volume in neither horizontal
    /// orientation or exceed its height.
    private IReadOnlyList<TemplateOutputBlock>? PlantClipDeviceOutputBlocks(
        IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        List<TemplateOutputBlock> blocks = [];
        // Membership covers every plant-clip suite in the session's document, whether or not the
        // member is selected.
        var members = CadDesignSession.LocatePartSets(_session.Document)
            .Where(x => x.Instance.TemplateId == "garden.plant-clip")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var device = PlantClipOutputDevice();
        foreach (var member in projected)
        {
            // Empty meshes have no bounds and are never blocked.
            if (!members.Contains(member.ItemId) || member.Mesh.Vertices.Length == 0) continue;
            var (lo, hi) = DeskPlateGeometryKit.Bounds(member.Mesh);
            var sx = hi.X - lo.X;
            var sy = hi.Y - lo.Y;
            var sz = hi.Z - lo.Z;
            // Fits when the height fits and the footprint fits as given or turned 90 degrees, with
            // a 1e-6 tolerance. For example, 140×190×50 in a 200×150×100 volume fails as given
            // (190 > 150) but fits turned (140 ≤ 150, 190 ≤ 200).
            if (sz <= volume.Height + 1e-6 && (sx <= volume.Width + 1e-6 && sy <= volume.Depth + 1e-6
                || sx <= volume.Depth + 1e-6 && sy <= volume.Width + 1e-6)) continue;
            // The device name comes from PlantClipOutputDevice, while the dimensions shown are
            // those of the volume passed in.
            var message = CadTexts.Format("PlantClip.Output.DeviceBlock", member.Name,
                PcT3([sx, sy, sz]), device.Name, PcT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new(member.ItemId, message, message + CadTexts["PlantClip.Output.DeviceBlockDetail"]));
        }
        // Returns an empty list, not null, when every member fits.
        return blocks;
    }
}
