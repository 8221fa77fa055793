/*
 * Checks flower-frog template outputs before export and keeps a history of what was exported.
 * Output meshes are measured against the build volume, and the results are cached with a document
 * signature in a shared field. Output blocks are raised when an instance's identity is not ready
 * or a mesh does not fit. After an export, RecordFlowerFrogOutputs appends history records and
 * rewrites the project extension under FlowerFrogOutputsKey. ReadFlowerFrogOutputs parses that
 * extension tolerantly, and FlowerFrogOutputsPayload trims the history until it fits a byte
 * budget.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Clipper2Lib;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    internal const string FlowerFrogOutputsKey = "f24.outputs";
    /// <summary>
    /// Holds the signature from FlowerFrogOutputFitKey paired with the fits computed for it. It is
    /// null until PrepareFlowerFrogOutputFits first runs, and each run overwrites it.
    /// </summary>
    private (string Signature, IReadOnlyDictionary<Guid, FlowerFrogOutputFit> Fits)? _cadOutputFlowerFrogFits;

    private IReadOnlyDictionary<Guid, FlowerFrogOutputFit> PrepareFlowerFrogOutputFits(
        CadDocument document, IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        // Only items listed as outputs of flower-frog instances are measured; every other
        // projected mesh is ignored.
        var outputIds = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "garden.flower-frog")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        var fits = new Dictionary<Guid, FlowerFrogOutputFit>();
        foreach (var output in projected.Where(x => outputIds.Contains(x.ItemId)))
        {
            // Meshes without vertices get no entry, so they can never produce a device block.
            if (output.Mesh.Vertices.Length == 0) continue;
            var (min, max) = TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(output.Mesh);
            double width = max.X - min.X, depth = max.Y - min.Y, height = max.Z - min.Z;
            // Height must always fit, but the footprint may also fit turned 90 degrees, and a 1e-6
            // tolerance absorbs rounding. Example: a 200×100×50 mesh in a 120×220×100 volume fails
            // the direct check (200 > 120) but passes the swapped one (200 ≤ 220, 100 ≤ 120).
            bool fitsVolume = height <= volume.Height + 0.000001 &&
                        ((width <= volume.Width + 0.000001 && depth <= volume.Depth + 0.000001) ||
                         (width <= volume.Depth + 0.000001 && depth <= volume.Width + 0.000001));
            fits[output.ItemId] = new FlowerFrogOutputFit(output.Name, new[] { width, depth, height }, fitsVolume);
        }
        // The cache is replaced even when no output qualified, so an empty result is stored as
        // well.
        _cadOutputFlowerFrogFits = (FlowerFrogOutputFitKey(document), fits);
        return fits;
    }

    private IReadOnlyList<TemplateOutputBlock> FlowerFrogIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "garden.flower-frog"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0) continue;
            var identity = FlowerFrogIdentityOf(instance);
            // Instances whose identity is ready add nothing; otherwise every selected output of
            // that instance gets the same blocking detail as both message texts.
            if (identity.Ready) continue;
            string detail = CadTexts.Format("FlowerFrog.Output.IdentityBlocked", FlowerFrogIdentityText(identity));
            foreach (var output in outputs)
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "FlowerFrog",
                    instance.ResultVersion, detail, detail, false));
        }
        return blocks;
    }

    internal Dictionary<Guid, List<FlowerFrogOutputRecord>> ReadFlowerFrogOutputs()
    {
        var result = new Dictionary<Guid, List<FlowerFrogOutputRecord>>();
        // Returns an empty dictionary when the extension is missing, is not an object, or lacks an
        // "items" object.
        if (_session.GetProjectExtension(FlowerFrogOutputsKey) is not { ValueKind: JsonValueKind.Object } ext ||
            !ext.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var item in items.EnumerateObject())
        {
            // Instance keys must be 32-digit "N" GUIDs, and a key whose value is not an array is
            // skipped.
            if (!Guid.TryParseExact(item.Name, "N", out var instanceId)) continue;
            if (item.Value.ValueKind != JsonValueKind.Array) continue;
            var records = new List<FlowerFrogOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Text yields "" for a missing or non-string property; Count yields null unless
                // the value is an Int32 of at least min.
                string Text(string name) => entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                int? Count(string name, int min) => entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= min ? n : null;
                // A missing "s" becomes an empty array. A non-array, or an array whose length is
                // not 0 or 3 or that holds any non-finite or non-numeric value, becomes null and
                // drops the entry. Example: [10, 20] has length 2, so the whole record is
                // discarded.
                double[]? size = entry.TryGetProperty("s", out var sv)
                    ? sv.ValueKind == JsonValueKind.Array
                        ? sv.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var n) && double.IsFinite(n) ? n : double.NaN)
                            .ToArray() is var reports && (reports.Length is 0 or 3) && reports.All(double.IsFinite) ? reports : null
                        : null
                    : [];
                // Records need a valid item GUID, an instance version of at least 1, and a
                // revision and rule of at least 0.
                if (size is null || !Guid.TryParseExact(Text("i"), "N", out var id) ||
                    Count("iv", 1) is not { } instanceVersion || Count("v", 0) is not { } revision ||
                    Count("g", 0) is not { } rule) continue;
                // Rotation falls back to 0 when it is missing or not finite.
                double rotation = entry.TryGetProperty("o", out var ov) && ov.ValueKind == JsonValueKind.Number &&
                    ov.TryGetDouble(out var rv) && double.IsFinite(rv) ? rv : 0;
                records.Add(new FlowerFrogOutputRecord(
                    id, Text("r"), instanceVersion, revision, Text("m"), rule, Text("p"),
                    rotation, size, Text("d"), Text("t"), Text("a")));
            }
            // An instance whose entries were all rejected still gets an empty list.
            result[instanceId] = records;
        }
        return result;
    }

    /// <summary>
    /// When sending to slice and the slicing target reports all three dimensions, the target is
    /// used, named by its source display name or else its name. Otherwise the current device is
    /// used.
    /// </summary>
    private FlowerFrogDevice FlowerFrogOutputDevice() =>
        CurrentCadOutputIntent == CadOutputIntent.SendToSlice &&
        _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height } target
            ? new FlowerFrogDevice(target.SourceDisplayName ?? target.Name, width, depth, height)
            : FlowerFrogCurrentDevice();

    private IReadOnlyList<TemplateOutputBlock> FlowerFrogDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, FlowerFrogOutputFit> fits, BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var device = FlowerFrogOutputDevice();
        foreach (var (id, fit) in fits)
        {
            if (fit.Fits) continue;
            // The size shown comes from the volume argument, while only the name comes from
            // FlowerFrogOutputDevice.
            string size = FgT3(new[] { volume.Width, volume.Depth, volume.Height });
            string detail = CadTexts.Format("FlowerFrog.Output.DeviceBlock", fit.Name,
                FgT3(fit.Size), device.Name, size);
            blocks.Add(new(id, detail, detail + CadTexts["FlowerFrog.Output.DeviceBlockDetail"]));
        }
        return blocks;
    }

    internal string? FlowerFrogLastOutput(Guid instanceId, Guid itemId)
    {
        var records = ReadFlowerFrogOutputs();
        // Records are appended in export order, so the last match is the most recent export of
        // that item.
        if (!records.TryGetValue(instanceId, out var entries) ||
            entries.LastOrDefault(r => r.ItemId == itemId) is not { } record) return null;
        // Any unrecognised action is shown as an STL export.
        string action = record.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" };
        return CadTexts.Format("FlowerFrog.Output.LastValue", record.InstanceVersion, record.Revision,
            FlowerFrogRuleName(record.Rule), CadTexts["FlowerFrog.Output.Action." + action],
            record.Device.Length > 0 ? record.Device : CadTexts["FlowerFrog.Output.DeviceUnknown"]);
    }

    private void RecordFlowerFrogOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems, FlowerFrogDevice device)
    {
        // Read-only sessions record nothing.
        if (_session.IsReadOnly) return;
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "garden.flower-frog")
            .Select(x => x.Instance).ToArray();
        var recorded = new List<(Guid InstanceId, FlowerFrogOutputRecord Record)>();
        // A fixed UTC format to the second makes ordinal string comparison chronological, which
        // FlowerFrogOutputsPayload relies on when trimming.
        string time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        string action = intent == CadOutputIntent.Export3mf ? "3mf"
            : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        string defaultPose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        string deviceName = device.Name;
        foreach (var id in ids)
        {
            // Ids not owned by a flower-frog instance in the given document are skipped.
            var owner = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (owner is null) continue;
            var output = owner.Outputs.First(o => o.ItemId == id);
            bool recommended = recommendedItems.Contains(id);
            // Only recommended items take pose and rotation from the instance parameters; the rest
            // use the pose source and a rotation of 0.
            string rowPose = recommended ? FlowerFrogParameterResolver.E(owner.Parameters, "o.pose") : defaultPose;
            double rowRotation = recommended ? FlowerFrogParameterResolver.N(owner.Parameters, "o.rot") : 0;
            // Revision defaults to 1, the geometry fingerprint falls back to the mesh fingerprint,
            // and the generator version is stored as the rule.
            recorded.Add((owner.InstanceId, new FlowerFrogOutputRecord(
                id, output.Role, owner.ResultVersion, output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint, owner.GeneratorVersion,
                rowPose, rowRotation, FlowerFrogModelSize(prepared, id), deviceName, time, action)));
        }
        if (recorded.Count == 0) return;
        var records = ReadFlowerFrogOutputs();
        // History for instances no longer in the session's current document is dropped before new
        // records are added.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var stale in records.Keys.Where(id => !live.Contains(id)).ToArray())
            records.Remove(stale);
        foreach (var (instanceId, record) in recorded)
        {
            if (!records.TryGetValue(instanceId, out var entries)) records[instanceId] = entries = [];
            entries.Add(record);
            // Keeps the six newest records per item by removing the oldest surplus. Example: with
            // 8 records for one item, Take(2) removes the first two.
            foreach (var old in entries.Where(r => r.ItemId == record.ItemId).ToArray().Take(
                Math.Max(0, entries.Count(r => r.ItemId == record.ItemId) - 6)))
                entries.Remove(old);
        }
        _session.SetProjectExtension(FlowerFrogOutputsKey, FlowerFrogOutputsPayload(records));
    }

    private JsonElement? FlowerFrogOutputsPayload(Dictionary<Guid, List<FlowerFrogOutputRecord>> records)
    {
        // The room is 64 KiB minus the bytes the session reports for this key and an 8 KiB
        // reserve. Example: 20480 reported bytes leave 65536 − 20480 − 8192 = 36864.
        const long Budget = 64L * 1024;
        long other = _session.ProjectExtensionBytes(FlowerFrogOutputsKey);
        long room = Budget - other - 8L * 1024;
        // Trims the caller's dictionary in place, one record or instance per pass, and returns
        // null once nothing is left and still nothing fits.
        while (records.Count > 0)
        {
            // These short property names must match the ones ReadFlowerFrogOutputs looks up.
            var value = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r =>
                    new Dictionary<string, object?>
                    {
                        ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion,
                        ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose,
                        ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action
                    }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(FlowerFrogOutputsKey, value) <= room) return value;
            // The first candidate is the oldest superseded record, meaning one followed by a newer
            // record for the same item in the same instance, with ties broken by list position.
            // This keeps each item's latest export as long as possible.
            var stale = records.SelectMany(p => p.Value.Select((r, j) => (Instance: p.Key, Record: r, Index: j)))
                .Where(x => records[x.Instance].Skip(x.Index + 1).Any(r => r.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal).ThenBy(x => x.Index).FirstOrDefault();
            // With no superseded record, FirstOrDefault gives a tuple whose Record is null. The
            // whole instance whose newest time is oldest is then removed, and an instance without
            // records counts as "" and goes first.
            if (stale.Record is not null) records[stale.Instance].RemoveAt(stale.Index);
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        return null;
    }

    /// <summary>
    /// Creates a block on first request with the id prefixed by "ffg." and returns that same
    /// instance on later calls.
    /// </summary>
    private DeskPlateBlockViewModel FfgBlock(string id) =>
        _ffgBlocks.TryGetValue(id, out var block) ? block : _ffgBlocks[id] = new("ffg." + id);

    /// <summary>
    /// Resets every displayed property to empty or null so the block can be filled again from
    /// scratch.
    /// </summary>
    private static void FfgClear(DeskPlateBlockViewModel block)
    {
        block.Lines = [];
        block.Chips = [];
        block.Actions = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [];
        block.Progress = null;
        block.Selector = null;
    }
}
