/*
 * Records and reports which tube end cap outputs were exported as STL or 3MF or sent to slicing,
 * and keeps that history as JSON in a project extension. RecordTubeCapOutputs builds records for
 * the requested item ids and drops instances no longer in the session document. It keeps the
 * newest six records per item and writes them through TubeCapOutputsPayload, which trims history
 * until the serialized size fits a byte budget. ReadTubeCapOutputs parses the stored JSON back and
 * skips malformed entries. TubeCapLastOutput and TubeCapOutputNote turn the latest record into
 * display text, and the remaining members build blocked-output rows, cached plate blocks, card
 * detail and pose keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Telrabex.SharpEngine.Common;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Clipper2Lib;
using TorviNia.Geometry;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Extension key shared by the reader and the writer, so both always address the same stored
    /// payload.
    /// </summary>
    internal const string TubeCapOutputsKey = "f19.outputs";

    /// <summary>
    /// Items whose Auxiliary came from the tube cap template get a trial note. Otherwise the note
    /// describes the template instance output that owns itemId. When no tube cap instance owns the
    /// item, the result is null despite the non-nullable return type.
    /// </summary>
    internal string TubeCapOutputNote(CadDocument document, Guid itemId)
    {
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        var identity = item?.Auxiliary;
        if (identity is not null && identity.SourceTemplateId == "home-hardware.tube-end-cap")
            return CadTexts.Format("TubeCap.Output.Trial",
                CadTexts["TubeCap.Trial.Piece." + (identity.Piece == "cap-ring" ? "cap-ring" : "plug-stub")],
                TubeCapTrialShort(identity),
                TubeCapTrialStateText(identity));
        var looked = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "home-hardware.tube-end-cap" && x.Instance.Outputs.Any(o => o.ItemId == itemId));
        var instance = looked?.Instance;
        if (instance is null) return null!;
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of GeometryFingerprint when it has at least 8, else up to 8
        // of MeshFingerprint; for example, a mesh fingerprint "ab12" stays "ab12".
        var geometry = output.GeometryFingerprint is { Length: >= 8 } fingerprint ? fingerprint[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var style = TubeCapStyleOf(instance);
        var model = TubeCapParameterResolver.TryCached(instance.Parameters);
        // With no cached model, WarmTubeCap is started and both evidence slots show the pending
        // text for this call.
        if (model is null) WarmTubeCap(instance.Parameters);
        var trial = model?.TrialRecord is { } resolvedTrial ? TubeCapEvidenceText(resolvedTrial, true) : CadTexts["TubeCap.Output.EvidencePending"];
        var use = model?.UseRecord is { } resolvedUse ? TubeCapEvidenceText(resolvedUse, true) : CadTexts["TubeCap.Output.EvidencePending"];
        var member = CadTexts.Format("TubeCap.Output.Member", TubeCapRoleName(style), output.Revision ?? 1, geometry, TubeCapRuleName(instance.GeneratorVersion),
            CadTexts[TubeCapTemplateDefinition.IsCap(style) ? "TubeCap.Output.Mount.Cap" : "TubeCap.Output.Mount.Plug"], TubeCapPoseText(instance, output),
            trial, use);
        // Appends the last recorded output as an extra clause only when history exists for this
        // item.
        var last = TubeCapLastOutput(instance.InstanceId, itemId);
        return last is null ? member : member + CadTexts["TubeCap.Arg.ClauseSeparator"] + last;
    }

    /// <summary>
    /// Adds at most one row per tube cap instance: the first selected output of an instance whose
    /// identity is not Ready.
    /// </summary>
    IReadOnlyList<TemplateOutputBlock> TubeCapIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var rows = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "home-hardware.tube-end-cap"))
        {
            var instance = location.Instance;
            var output = instance.Outputs.FirstOrDefault(o => selected.Contains(o.ItemId));
            if (output is null) continue;
            var identity = TubeCapIdentityOf(instance);
            if (identity.Ready) continue;
            var message = CadTexts.Format("TubeCap.Output.IdentityBlocked", TubeCapIdentityText(identity));
            rows.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "TubeCap", instance.ResultVersion, message, message, false));
        }
        return rows;
    }

    internal Dictionary<Guid, List<TubeCapOutputRecord>> ReadTubeCapOutputs()
    {
        var result = new Dictionary<Guid, List<TubeCapOutputRecord>>();
        var stored = _session.GetProjectExtension(TubeCapOutputsKey);
        // Missing, non-object or "items"-less data yields an empty dictionary rather than an
        // error.
        if (stored is not { ValueKind: JsonValueKind.Object } || !stored.Value.TryGetProperty("items", out var payload) || payload.ValueKind != JsonValueKind.Object) return result;
        foreach (var item in payload.EnumerateObject())
        {
            // Instance keys must be 32-digit "N" format GUIDs, matching how TubeCapOutputsPayload
            // writes them.
            if (!Guid.TryParseExact(item.Name, "N", out var instanceId)) continue;
            if (item.Value.ValueKind != JsonValueKind.Array) continue;
            var list = new List<TubeCapOutputRecord>();
            foreach (var entry in item.Value.EnumerateArray())
            {
                // Text gives "" for a missing or non-string property. Count gives null when the
                // value is missing, not an Int32, or below min.
                string Text(string name) => entry.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() ?? "" : "";
                int? Count(string name, int min) => entry.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value) && value >= min ? value : null;
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // An absent "s" becomes an empty array. A non-array, or an array that is not
                // exactly 0 or 3 finite numbers, becomes null and drops the entry; for example,
                // [1,2] or [1,"x",3] (where "x" turns into NaN) are both rejected.
                var values = entry.TryGetProperty("s", out var dimensions) ? dimensions.ValueKind != JsonValueKind.Array ? null : dimensions.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var value) && double.IsFinite(value) ? value : double.NaN).ToArray() is var parsed && (parsed.Length == 0 || parsed.Length == 3) && parsed.All(double.IsFinite) ? parsed : null : Array.Empty<double>();
                // Entries also need a parseable id, "iv" of at least 1, and "v" and "g" of at
                // least 0.
                if (values is null || !Guid.TryParseExact(Text("i"), "N", out var id) || Count("iv", 1) is not { } recorded || Count("v", 0) is not { } revision || Count("g", 0) is not { } generator) continue;
                list.Add(new(id, Text("r"), recorded, revision, Text("m"), generator, Text("p"), values, Text("t"), Text("a")));
            }
            // An instance whose entries were all invalid still gets an empty list.
            result[instanceId] = list;
        }
        return result;
    }


    /// <summary>
    /// Re-reads and parses the stored JSON on every call. The last matching record is the newest,
    /// because records are appended in time order.
    /// </summary>
    internal string? TubeCapLastOutput(Guid instanceId, Guid itemId)
    {
        var records = ReadTubeCapOutputs();
        if (!records.TryGetValue(instanceId, out var values)) return null;
        var record = values.LastOrDefault(r => r.ItemId == itemId);
        // Any action other than "slice" or "3mf" is shown with the STL text.
        return record is null ? null : CadTexts.Format("TubeCap.Output.LastValue", record.InstanceVersion, record.Revision, TubeCapRuleName(record.Rule),
            CadTexts["TubeCap.Output.Action." + (record.Action == "slice" ? "slice" : record.Action == "3mf" ? "3mf" : "stl")]);
    }

    void RecordTubeCapOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose)
    {
        // Read-only sessions record nothing.
        if (_session.IsReadOnly) return;
        var instances = CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "home-hardware.tube-end-cap").Select(x => x.Instance).ToArray();
        var pending = new List<(Guid Instance, TubeCapOutputRecord Value)>();
        // A fixed UTC format lets ordinal string comparison in TubeCapOutputsPayload order records
        // by time.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var poseKind = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (var id in ids)
        {
            // Items owned by a template instance record its role, result version, revision
            // (default 1) and geometry fingerprint.
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is not null)
            {
                var output = instance.Outputs.First(o => o.ItemId == id);
                pending.Add((instance.InstanceId, new(id, output.Role, instance.ResultVersion, output.Revision ?? 1, output.GeometryFingerprint ?? output.MeshFingerprint, instance.GeneratorVersion, poseKind, PrepareChainSize(prepared, id), time, action)));
                continue;
            }
            // Otherwise an item carrying tube cap Auxiliary is recorded under its source instance,
            // with revision and generator set to 0.
            var identity = document.Items?.FirstOrDefault(i => i.Id == id)?.Auxiliary;
            if (identity is not null && identity.SourceTemplateId == "home-hardware.tube-end-cap")
                pending.Add((identity.SourceInstanceId, new(id, identity.Piece, identity.SourceVersion, 0, identity.SourceFitFingerprint, 0, poseKind, PrepareChainSize(prepared, id), time, action)));
        }
        if (pending.Count == 0) return;
        var records = ReadTubeCapOutputs();
        // Liveness is checked against the session document, not the document passed in, so records
        // are pruned against what the session currently holds.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).Concat(_session.Document.Items?.Where(i => i.Auxiliary?.SourceTemplateId == "home-hardware.tube-end-cap").Select(i => i.Auxiliary!.SourceInstanceId) ?? Array.Empty<Guid>()).ToHashSet();
        foreach (var key in records.Keys.Where(instance => !live.Contains(instance)).ToArray()) records.Remove(key);
        foreach (var (instance, record) in pending)
        {
            if (!records.TryGetValue(instance, out var list)) records[instance] = list = new();
            list.Add(record);
            // Keeps only the newest six records for this item; with eight, the first two are
            // removed.
            var entries = list.Where(r => r.ItemId == record.ItemId).ToArray();
            foreach (var old in entries.Take(Math.Max(0, entries.Length - 6))) list.Remove(old);
        }
        // The payload may be null when nothing fits the budget.
        _session.SetProjectExtension(TubeCapOutputsKey, TubeCapOutputsPayload(records));
    }

    JsonElement? TubeCapOutputsPayload(Dictionary<Guid, List<TubeCapOutputRecord>> records)
    {
        // For example, if ProjectExtensionBytes reports 10000 for this key, the budget is 65536 -
        // 10000 - 8192 = 47344 bytes.
        var budget = 65536L - _session.ProjectExtensionBytes(TubeCapOutputsKey) - 8192L;
        while (records.Count > 0)
        {
            var element = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object?>
                {
                    ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion, ["v"] = r.Revision,
                    ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose, ["s"] = r.Size, ["t"] = r.Time, ["a"] = r.Action
                }).ToArray())
            });
            // Returns the first serialization whose counted size fits; otherwise one record or
            // instance is removed and the loop serializes again.
            if (DesktopProjectArchive.ExtensionCountedBytes(TubeCapOutputsKey, element) <= budget) return element;
            // Only records followed later in the same list by a record for the same item are
            // candidates. The oldest time is chosen, with ties going to the lower index, so an
            // item's latest record survives this step.
            var oldest = records.SelectMany(p => p.Value.Select((record, index) => (key: p.Key, record, index)))
                .Where(x => records[x.key].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            if (oldest.record is not null)
            {
                records[oldest.key].RemoveAt(oldest.index);
                continue;
            }
            // Once every item is down to its latest record, the whole instance with the earliest
            // newest time is removed; an empty list counts as "".
            records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        // Reached only after every instance has been removed.
        return null;
    }

    /// <summary>
    /// Returns one cached block per id, created on first request with a "tcap." prefixed name.
    /// </summary>
    DeskPlateBlockViewModel TcapBlock(string id)
    {
        if (_tcapBlocks.TryGetValue(id, out var existing)) return existing;
        return _tcapBlocks[id] = new("tcap." + id);
    }

    /// <summary>
    /// Resets every content property of the block so it can be refilled from scratch.
    /// </summary>
    static void TcapClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>();
        block.Notices = Array.Empty<DeskPlateNotice>();
    }

    internal static string TubeCapDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("TubeCap.Card.Detail",
            TubeCapChoiceName("style", TubeCapStyleOf(instance)),
            instance.Outputs.Count,
            instance.ResultVersion);

    /// <summary>
    /// The key depends only on whether the instance style is a cap; the output argument is not
    /// used.
    /// </summary>
    internal static string TubeCapOutputPoseKey(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
        => !TubeCapTemplateDefinition.IsCap(TubeCapStyleOf(instance))
            ? "TubeCap.Pose.Plug"
            : "TubeCap.Pose.Cap";
}
