using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using SharpVector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.ViewModels;

// The device stand inspector: every text comes from the active-locale catalog, every interactive
// value is a control carrying its authoritative parameter, every notice is a slot, and the whole object card
// (member list included, with its keyboard continuity) belongs to the design shell.
public sealed partial class CadEditorViewModel
{
    internal const string DeviceStandOutputsKey = "f09.outputs";

    private async Task<bool> InterceptDeviceStandMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "stands-holders.device-stand")
            .DistinctBy(i => i.InstanceId).ToArray();
        // Without a device stand member the ordinary confirmation applies; otherwise the delete
        // is handled here whether or not the user confirms.
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // The whole suite is affected only when every one of its outputs is in the deleted
            // set. Otherwise the member-specific choice is offered.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // If the stand is not ready, the request ends as handled, and suites later in the list
            // are not processed.
            if (!await EnsureDeviceStandReadyAsync(suite.InstanceId, CadTexts["DeviceStand.Card.Action.Delete"])) return true;
            var decision = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["DeviceStand.Card.DeleteTitle"],
                    CadTexts.Format("DeviceStand.Card.DeleteBody", suite.SuiteName), "suite",
                    CadTexts["DeviceStand.Card.DeleteSuite"], [])
                : await DeskPlateDialog.AskAsync(CadTexts["DeviceStand.Card.DeleteMemberTitle"],
                    CadTexts.Format("DeviceStand.Card.DeleteMemberBody", suite.SuiteName), "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["DeviceStand.Card.DeleteSuite"], "danger"),
                    ("detach", CadTexts["DeviceStand.Card.DetachEllipsis"], "soft")]);
            try
            {
                if (decision == "suite")
                {
                    // The open editor for this suite is closed before the suite is deleted, so it
                    // never edits a removed instance.
                    if (_standEdit?.InstanceId == suite.InstanceId) CloseDeviceStand();
                    await _session.DeletePartSetAsync(suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeviceStand.Card.Deleted"));
                }
                else if (decision == "detach")
                {
                    // Only the first selected item that belongs to this suite is detached.
                    await RunDeviceStandActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // The tree, preview and card refresh once after all suites, not once per suite.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    // A last-recorded memory per suite, never live state: pairing compares the current outputs
    // against the last record of the other item. Layout:
    //   v, items: { "<suiteGuid(N)>": [ { r, i, v, m, f, g, t, a }, … ] }
    // Entries that are not objects or carry no valid item id are skipped.
    internal Dictionary<Guid, List<DeviceStandOutputRecord>> ReadDeviceStandOutputs()
    {
        var byInstance = new Dictionary<Guid, List<DeviceStandOutputRecord>>();
        var payload = _session.GetProjectExtension(DeviceStandOutputsKey);
        if (!payload.HasValue || payload.Value.ValueKind != JsonValueKind.Object
            || !payload.Value.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) return byInstance;
        foreach (var group in items.EnumerateObject())
        {
            // Suite keys must be 32 hex digits without hyphens, matching the "N" format used when
            // writing. Other keys are skipped.
            if (!Guid.TryParseExact(group.Name, "N", out var instanceGuid)) continue;
            if (group.Value.ValueKind != JsonValueKind.Array) continue;
            var list = new List<DeviceStandOutputRecord>();
            foreach (var entry in group.Value.EnumerateArray())
            {
                // A missing or non-string field reads as "", so partial entries still load as long
                // as "i" parses.
                string Text(string name) => entry.TryGetProperty(name, out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? "" : "";
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Records without a readable "v" are treated as revision 1.
                var recordVersion = entry.TryGetProperty("v", out var vEl) && vEl.TryGetInt32(out var vNum) ? vNum : 1;
                var members = new Dictionary<string, string>(StringComparer.Ordinal);
                if (entry.TryGetProperty("g", out var gEl) && gEl.ValueKind == JsonValueKind.Object)
                    foreach (var m in gEl.EnumerateObject())
                        if (m.Value.ValueKind == JsonValueKind.String) members[m.Name] = m.Value.GetString() ?? "";
                if (!Guid.TryParseExact(Text("i"), "N", out var itemGuid)) continue;
                list.Add(new DeviceStandOutputRecord(Text("r"), itemGuid, recordVersion,
                    Text("m"), Text("f"), members, Text("t"), Text("a")));
            }
            byInstance[instanceGuid] = list;
        }
        return byInstance;
    }

    private void RecordDeviceStandOutputs(TorviNia.Core.Models.CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent = CadOutputIntent.None)
    {
        var suites = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "stands-holders.device-stand")
            .Select(x => x.Instance).ToArray();
        var pairs = ids.Select(id => (id, suite: suites.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id))))
            .Where(p => p.suite is not null).ToArray();
        // A read-only session records nothing, and pairs without a device stand member are
        // ignored.
        if (pairs.Length == 0 || _session.IsReadOnly) return;
        var byInstance = ReadDeviceStandOutputs();
        var live = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        // Suites that no longer exist in the live document are pruned on every write, so their
        // history does not consume budget.
        foreach (var missing in byInstance.Keys.Where(k => !live.Contains(k)).ToArray()) byInstance.Remove(missing);
        // This fixed, culture-invariant UTC pattern makes ordinal string order match time order.
        // The trimming and pairing code compares times as strings and relies on that.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Append order IS recency. The action class records how the output left:
        // a 3MF export, a slice, or plain STL.
        var action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        foreach (var (id, suite) in pairs)
        {
            var output = suite!.Outputs.First(o => o.ItemId == id);
            // The fit fingerprint lets a later pairing tell whether these parameters are still current.
            var fit = DeviceStandParameterResolver.FitFingerprint(suite.Parameters) ?? "";
            // Every member's current fingerprint is stored so that a later pairing can compare one
            // role's geometry against this snapshot.
            var members = suite.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint ?? o.MeshFingerprint, StringComparer.Ordinal);
            if (!byInstance.TryGetValue(suite.InstanceId, out var list)) byInstance[suite.InstanceId] = list = new();
            list.Add(new DeviceStandOutputRecord(output.Role, output.ItemId, output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint, fit, members, time, action));
            // Memory is RECENCY, not a registry: an item holds its newest six records.
            foreach (var item in ((IEnumerable<DeviceStandOutputRecord>)list).Select(r => r.ItemId).Distinct().ToArray())
            {
                var own = ((IEnumerable<DeviceStandOutputRecord>)list).Where(r => r.ItemId == item).ToArray();
                // Since append order is recency, the earliest entries of an item are its oldest.
                // With eight records for one item, Take(2) removes the first two and the newest
                // six stay. An item with six or fewer loses nothing.
                foreach (var r in own.Take(Math.Max(0, own.Length - 6))) list.Remove(r);
            }
        }
        _session.SetProjectExtension(DeviceStandOutputsKey, DeviceStandOutputsPayload(byInstance));
    }

    // Serializes the memory and trims it until it fits the project extension budget, less the
    // bytes already counted for this key and a reserve; null when nothing is left to store.
    private JsonElement? DeviceStandOutputsPayload(Dictionary<Guid, List<DeviceStandOutputRecord>> records)
    {
        // The budget is the project extension limit, less the bytes already counted for this key
        // and an 8192-byte reserve. With 4000 bytes already counted, the budget is 65536 − 4000 −
        // 8192 = 53344.
        var budget = 65536L
            - _session.ProjectExtensionBytes(DeviceStandOutputsKey) - 8192L;
        while (records.Count > 0)
        {
            // The payload is rebuilt and measured after every removal. Each pass drops exactly one
            // record or one suite, so the loop always ends.
            var candidate = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?>
                    {
                        ["r"] = r.Role, ["i"] = r.ItemId.ToString("N"), ["v"] = r.Revision, ["m"] = r.Geometry,
                        ["f"] = r.Fit, ["g"] = r.Members, ["t"] = r.Time, ["a"] = r.Action
                    }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(DeviceStandOutputsKey, candidate) <= budget) return candidate;
            // Drop the oldest record that a later record of the same item supersedes.
            var superseded = records.SelectMany(p => p.Value.Select((record, index) => (suite: p.Key, record, index)))
                .Where(x => records[x.suite].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            if (superseded.record is not null) records[superseded.suite].RemoveAt(superseded.index);
            else
            {
                // Only each item's newest record is left: drop the whole suite whose latest
                // record is the oldest.
                records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
            }
        }
        // Reached only when every suite has been removed and nothing fits. The stored extension
        // then receives null.
        return null;
    }

    // Explained pairing from the persisted memory: whether the other member's last record was made
    // with THIS object's parameters, whether this output still has the geometry recorded then, or
    // whether the two no longer match.
    internal string? DeviceStandOutputPairing(TorviNia.Core.Models.CadDocument document, Guid itemId)
    {
        var suite = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "stands-holders.device-stand"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (suite is null || suite.Outputs.Count < 2) return null;
        var output = suite.Outputs.First(o => o.ItemId == itemId);
        var other = suite.Outputs.FirstOrDefault(o => o.ItemId != itemId);
        if (other is null || !ReadDeviceStandOutputs().TryGetValue(suite.InstanceId, out var all)) return null;
        // The last matching record is the newest because records are appended in time order.
        if (all.LastOrDefault(r => r.ItemId == other.ItemId) is not { } otherRecord) return null;
        var fit = DeviceStandParameterResolver.FitFingerprint(suite.Parameters) ?? "";
        var geometry = output.GeometryFingerprint ?? output.MeshFingerprint;
        // The order matters. A matching fit fingerprint wins even if the geometry changed. The
        // recorded geometry of this role is checked only when the parameters differ.
        var key = fit == otherRecord.Fit ? "DeviceStand.Output.PairMatch"
            : otherRecord.Members.TryGetValue(output.Role, out var last) && last == geometry ? "DeviceStand.Output.PairOriginal"
            : "DeviceStand.Output.PairMismatch";
        return CadTexts.Format(key, DeviceStandRoleName(other.Role), otherRecord.Revision, DeviceStandRoleName(output.Role));
    }

    private DeskPlateBlockViewModel StandBlock(string id)
    {
        // Blocks are cached by id, so repeated calls return the same view model instance.
        if (_standBlocks.TryGetValue(id, out var block)) return block;
        return _standBlocks[id] = new DeskPlateBlockViewModel("stand." + id);
    }

    private DeskPlateBlockViewModel StandNote(string id, PpNoticeKind kind, string message)
    {
        var block = StandBlock(id);
        // Every other field of the block is cleared so that the note fully replaces whatever the
        // block showed before.
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Notices = [new DeskPlateNotice(kind, message, "Design.DeviceStand.Note." + id)];
        return block;
    }

    private static string DsT2(double x, double y) => DsMm(x) + " × " + DsMm(y);

    private static string DsT3(double x, double y, double z) => $"{DsMm(x)} × {DsMm(y)} × {DsMm(z)} mm";
}
