/*
 * Keeps a per-project history of napkin-ring template outputs (STL, 3MF or slice sends) in a JSON
 * project extension, and builds the blocks that stop an output whose identity or size no longer
 * checks out. RecordNapkinRingOutputs turns each output item into a row, merges it into the map
 * that ReadNapkinRingOutputs parses back, trims it, and stores it through
 * NapkinRingOutputsPayload, which shrinks the map until it fits a byte budget.
 * NapkinRingLastOutput reads the same ledger to describe an item's latest output. The remaining
 * members reset and fill cached desk-plate blocks and build card text for the napkin-ring editor.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.HostContracts;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Project extension key under which the output ledger is read and written; the stored object
    /// holds a format number "v" and an "items" map from instance id to row arrays.
    /// </summary>
    internal const string NapkinRingOutputsKey = "f33.outputs";

    /// <summary>
    /// Only exposed through NapkinRingRegion, which hides it whenever no napkin-ring edit is open.
    /// </summary>
    private string? _nkrRegion;

    /// <summary>
    /// Returns one block per selected output of a napkin-ring instance that has a problem; a save
    /// problem is used as is, otherwise a current problem is wrapped in the identity-blocked text,
    /// and instances with neither are skipped.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> NapkinRingIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocked = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            // Instances with none of their outputs selected need no checks at all.
            if (outputs.Length == 0)
                continue;
            var problem = NapkinRingSaveProblemText(instance);
            if (problem is null)
            {
                var current = NapkinRingCurrentProblemText(instance);
                if (current is null)
                    continue;
                problem = NkrF("Design.NapkinRing.Output.IdentityBlocked", current);
            }
            foreach (var output in outputs)
                blocked.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "NapkinRing",
                    instance.ResultVersion, problem, problem, false));
        }
        return blocked;
    }

    /// <summary>
    /// Parses the ledger leniently: anything with the wrong JSON shape is skipped rather than
    /// thrown, so a damaged extension yields fewer rows or an empty map.
    /// </summary>
    internal Dictionary<Guid, List<NapkinRingOutputRecord>> ReadNapkinRingOutputs()
    {
        var result = new Dictionary<Guid, List<NapkinRingOutputRecord>>();
        var ledger = _session.GetProjectExtension(NapkinRingOutputsKey);
        if (ledger is not { ValueKind: JsonValueKind.Object } || !ledger.Value.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var item in items.EnumerateObject())
        {
            // Instance keys must be 32-digit hex GUIDs ("N" format), matching how
            // NapkinRingOutputsPayload writes them.
            if (!Guid.TryParseExact(item.Name, "N", out var id))
                continue;
            if (item.Value.ValueKind != JsonValueKind.Array)
                continue;
            var records = new List<NapkinRingOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                    continue;
                string Text(string name) => entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
                // Yields null when the field is missing, not a 32-bit integer, or below min, which
                // drops the row in the check below.
                int? Count(string name, int min) => entry.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count >= min
                    ? count : null;
                // "s" is optional for retired rows; a present-but-malformed "s" (wrong arity or a non-finite/non-number element) invalidates the row, not defaults to zero.
                double[]? size;
                if (!entry.TryGetProperty("s", out var sizeElement)) size = Array.Empty<double>();
                else if (sizeElement.ValueKind != JsonValueKind.Array) size = null;
                else
                {
                    var parsed = sizeElement.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var v) && double.IsFinite(v) ? v : double.NaN).ToArray();
                    // Only an empty array or exactly three finite numbers pass; for example [10,
                    // 20] or [1, 2, NaN] makes size null and the row is skipped.
                    size = parsed is not ([] or [_, _, _]) || !parsed.All(double.IsFinite) ? null : parsed;
                }
                // Rows need a valid item id, an instance version of at least 1, and a non-negative
                // revision and rule; role, geometry, pose, device, time and action fall back to
                // "".
                if (!Guid.TryParseExact(Text("i"), "N", out var itemId)
                    || Count("iv", 1) is not { } version
                    || Count("v", 0) is not { } revision
                    || Count("g", 0) is not { } rule
                    || size is null) continue;
                // Rotation is optional and falls back to 0 when missing or non-finite; the check
                // rule "k" likewise defaults to 0.
                double rotation = entry.TryGetProperty("o", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetDouble(out var rv) && double.IsFinite(rv) ? rv : 0d;
                records.Add(new(itemId, Text("r"), version, revision, Text("m"), rule, Text("p"), rotation,
                    size, Text("d"), Text("t"), Text("a"), Count("k", 0) ?? 0));
            }
            // An instance whose rows were all rejected still gets an entry with an empty list.
            result[id] = records;
        }
        return result;
    }

    /// <summary>
    /// When sending to the slicer with a target that reports all three dimensions, that target's
    /// size and name stand in for the device; otherwise the current napkin-ring device is used.
    /// </summary>
    private NapkinRingDevice NapkinRingOutputDevice()
    {
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _currentSlicingTarget is
            { Width: { } width, Depth: { } depth, Height: { } height } target)
            return new NapkinRingDevice(target.SourceDisplayName ?? target.Name, width, depth, height);
        return NapkinRingCurrentDevice();
    }

    /// <summary>
    /// Builds a block for every fit that does not fit, naming the item, its size, the device id and
    /// the build volume, with extra detail text added to the long message.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> NapkinRingDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, NapkinRingOutputFit> fits, BuildVolume volume)
    {
        var blocked = new List<TemplateOutputBlock>();
        var device = NapkinRingOutputDevice();
        foreach (var (id, fit) in fits)
        {
            if (fit.Fits)
                continue;
            var problem = NkrF("Design.NapkinRing.Output.DeviceBlock", fit.Name, NkrT3(fit.Size),
                device.Id, NkrT3(new[] { volume.Width, volume.Depth, volume.Height }));
            blocked.Add(new TemplateOutputBlock(id, problem,
                problem + NkrT("Design.NapkinRing.Output.DeviceBlockDetail")));
        }
        return blocked;
    }

    /// <summary>
    /// Lists keep rows in the order they were appended, so the last matching row is the latest
    /// output of that item.
    /// </summary>
    internal string? NapkinRingLastOutput(Guid instanceId, Guid itemId)
    {
        if (!ReadNapkinRingOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } record)
            return null;
        // Any stored action other than "slice" or "3mf" is shown as STL, so unknown values still
        // map to an existing text key.
        var action = record.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" };
        return NkrF("Design.NapkinRing.Output.LastValue", record.InstanceVersion, record.Revision,
            NapkinRingRuleName(record.Rule), NkrT("Design.NapkinRing.Output.Action." + action),
            record.Device.Length == 0 ? NkrT("Design.NapkinRing.Output.DeviceUnknown") : record.Device);
    }

    /// <summary>
    /// Appends one row per output id that belongs to a napkin-ring instance in the given document,
    /// then stores the merged ledger; ids owned by no such instance are ignored.
    /// </summary>
    private void RecordNapkinRingOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems, NapkinRingDevice device)
    {
        // A read-only session gets no ledger writes at all.
        if (_session.IsReadOnly)
            return;
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring")
            .Select(x => x.Instance).ToArray();
        var records = new List<(Guid, NapkinRingOutputRecord)>();
        // Fixed-width UTC stamps to the second, so ordinal string order equals time order when the
        // payload is trimmed.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var action = intent == CadOutputIntent.Export3mf ? "3mf" :
            intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var manualPose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (var id in ids)
        {
            if (instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id)) is not { } instance)
                continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            var recommended = recommendedItems.Contains(id);
            // For recommended items the pose and "out.rot" rotation come from the template
            // parameters; manual items record the assembly or edit pose with rotation 0. A missing
            // revision counts as 1 and the geometry fingerprint falls back to the mesh
            // fingerprint.
            records.Add((instance.InstanceId, new(id, output.Role, instance.ResultVersion,
                output.Revision ?? 1, output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion, recommended
                    ? NapkinRingParameterResolver.Pose(instance.Parameters) : manualPose,
                recommended ? NapkinRingParameterResolver.N(instance.Parameters, "out.rot") : 0,
                NapkinRingReportedSize(prepared, id), device.Id, time, action,
                NapkinRingCheckRules.Current)));
        }
        if (records.Count == 0)
            return;
        var map = ReadNapkinRingOutputs();
        // Instances no longer present in the session's document are dropped from the ledger before
        // the new rows are merged.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var id in map.Keys.Where(id => !live.Contains(id)).ToArray())
            map.Remove(id);
        foreach (var (instanceId, @record) in records)
        {
            if (!map.TryGetValue(instanceId, out var list))
                map[instanceId] = list = [];
            list.Add(@record);
            var rows = list.Where(r => r.ItemId == @record.ItemId).ToArray();
            // Keeps only the six newest rows per item: with eight rows for one item, the first two
            // are removed.
            foreach (var old in rows.Take(Math.Max(0, rows.Length - 6)))
                list.Remove(old);
        }
        _session.SetProjectExtension(NapkinRingOutputsKey, NapkinRingOutputsPayload(map));
    }

    /// <summary>
    /// Mutates the map it is given while trimming; returns null when even removing every instance
    /// cannot fit the budget.
    /// </summary>
    private JsonElement? NapkinRingOutputsPayload(Dictionary<Guid, List<NapkinRingOutputRecord>> records)
    {
        // The budget is 64 KiB minus the bytes reported for this key minus 8192 bytes of headroom;
        // if 20000 bytes are reported, the budget is 65536 − 20000 − 8192 = 37344.
        var budget = 64L * 1024 - _session.ProjectExtensionBytes(NapkinRingOutputsKey)
            - 8192L;
        while (records.Count > 0)
        {
            // Short property names keep each row small; they are the same names
            // ReadNapkinRingOutputs looks up.
            object Row(NapkinRingOutputRecord r) => new Dictionary<string, object>
            {
                ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion, ["v"] = r.Revision,
                ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose, ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device,
                ["t"] = r.Time, ["a"] = r.Action, ["k"] = r.CheckRule
            };
            var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"),
                    p => p.Value.Select(Row).ToArray())
            });
            // Each pass re-serializes the whole map and measures it, so every loop removes exactly
            // one row or one instance before the next check.
            if (global::Brinelor.Desktop.Cad.DesktopProjectArchive.ExtensionCountedBytes(NapkinRingOutputsKey, payload) <= budget)
                return payload;
            // Drop the oldest row that a later row of the same item supersedes.
            var victim = records
                .SelectMany(p => p.Value.Select((r, index) => (p.Key, r, index)))
                .Where(x => records[x.Key].Skip(x.index + 1)
                    .Any(later => later.ItemId == x.r.ItemId))
                .OrderBy(x => x.r.Time, StringComparer.Ordinal)
                .ThenBy(x => x.index)
                .FirstOrDefault();
            // A default tuple has a null record, meaning no row is superseded; then the instance
            // whose newest stamp is oldest is dropped whole, and an empty list counts as "" and
            // goes first.
            if (victim.r is not null)
                records[victim.Key].RemoveAt(victim.index);
            else
                records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal),
                    StringComparer.Ordinal).First().Key);
        }
        return null;
    }
    public string? NapkinRingRegion => _nkrEdit is null ? null : _nkrRegion;
    /// <summary>
    /// Blocks are created once per id with an "nkr." prefix and reused, so later updates change the
    /// same view model.
    /// </summary>
    internal DeskPlateBlockViewModel NkrBlock(string id) =>
        _nkrBlocks.TryGetValue(id, out var block) ? block : _nkrBlocks[id] = new DeskPlateBlockViewModel("nkr." + id);
    /// <summary>
    /// Resets every visible part of a block; keepProgress leaves a running progress indicator in
    /// place while the other content is cleared.
    /// </summary>
    internal static void NkrClear(DeskPlateBlockViewModel block, bool keepProgress = false)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
        block.Selector = null;
        if (!keepProgress)
            block.Progress = null;
        block.Images = Array.Empty<DeskPlateImage>();
    }

    /// <summary>
    /// Clears the block first, so lines and notices from an earlier readout never mix with the new
    /// ones.
    /// </summary>
    private DeskPlateBlockViewModel NkrReadout(string id, IEnumerable<DeskPlateLine> lines,
        IEnumerable<DeskPlateNotice> notices)
    {
        var block = NkrBlock(id);
        NkrClear(block);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// Returns null when there is no evaluation, no status, or the status lacks the layer key, so
    /// callers can omit that line.
    /// </summary>
    private static DeskPlateLine? NkrLayerLine(NapkinRingEvaluation? model, string key, string id)
    {
        var status = model?.Status;
        return status is null || !status.Has(key) ? null
            : new DeskPlateLine(NapkinRingLayerName(key), NapkinRingStatusDetail(status, key), id);
    }

    /// <summary>
    /// Card summary from the saved parameters: style, hole label for the resolved hole shape, name
    /// label and result version.
    /// </summary>
    internal static string NapkinRingDetail(CadPartSetTemplateInstance instance) =>
        NkrF("Design.NapkinRing.Card.Detail",
            NapkinRingStyleName(NapkinRingParameterResolver.Style(instance.Parameters)),
            NapkinRingArgumentText(NapkinRingParameterResolver.HoleLabel(instance.Parameters,
                NapkinRingParameterResolver.HoleShape(instance.Parameters))),
            NapkinRingNameLabel(instance.Parameters), instance.ResultVersion);

    /// <summary>
    /// Shows the engraved name only when the name option is on, and a no-name text otherwise.
    /// </summary>
    private static string NapkinRingNameLabel(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        NapkinRingParameterResolver.NameOn(values)
            ? NkrF("Design.NapkinRing.Card.Name",
                NapkinRingParameterResolver.NameText(values))
            : NkrT("Design.NapkinRing.Card.NoName");

    /// <summary>
    /// Uses only an already cached evaluation of the saved inputs on the current device and yields
    /// null when none is available.
    /// </summary>
    private NapkinRingEvaluation? NapkinRingSavedModel(CadPartSetTemplateInstance instance) =>
        NapkinRingEvaluator.TryCached(NapkinRingSavedInputs(instance), NapkinRingCurrentDevice());
}
