/*
 * Keeps a small per-instance log of plant-clip exports and slice sends in a project extension, and
 * builds the text the editor shows for plant-clip instances. RecordPlantClipOutputs makes records
 * for the exported item ids, drops entries for instances no longer in the session document, and
 * keeps the newest six per item. PlantClipOutputsPayload then shrinks the log until it fits a byte
 * budget before it is stored. PlantClipLastOutput reads the log back through ReadPlantClipOutputs.
 * The other members format closure, loop, pose, status and summary lines from instance
 * measurements and a model evaluated for the current preview printer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Avalonia.Media;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Extension key for the output log; PlantClipOutputsPayload also uses it to read the
    /// extension's current byte size.
    /// </summary>
    internal const string PlantClipOutputsKey = "f23.outputs";

    /// <summary>
    /// Returns null when the instance has no log entry or no record for this item. Records are
    /// appended in order, so LastOrDefault finds the most recently added record for the item.
    /// </summary>
    internal string? PlantClipLastOutput(Guid instanceId, Guid itemId)
    {
        if (!ReadPlantClipOutputs().TryGetValue(instanceId, out var records) ||
            records.LastOrDefault(r => r.ItemId == itemId) is not { } record)
        {
            return null;
        }
        // Any action text other than slice or 3mf is shown as stl, so the text lookup below always
        // uses one of three known keys.
        var action = record.Action switch
        {
            "slice" => "slice",
            "3mf" => "3mf",
            _ => "stl",
        };
        return CadTexts.Format(
            "PlantClip.Output.LastValue",
            record.InstanceVersion,
            record.Revision,
            PlantClipRuleName(record.Rule),
            CadTexts["PlantClip.Output.Action." + action],
            record.Device.Length > 0 ? record.Device : CadTexts["PlantClip.Output.DeviceUnknown"]);
    }

    /// <summary>
    /// Adds one record per exported id that belongs to a plant-clip output; all other ids are
    /// skipped. For recommended items the pose comes from the instance's pose parameter for that
    /// role; for other items it is the pose scope of the request.
    /// </summary>
    private void RecordPlantClipOutputs(
        CadDocument document,
        IReadOnlyList<Guid> ids,
        CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems,
        PlantClipDevice device)
    {
        var preparedOutputs = prepared;
        if (_session.IsReadOnly)
        {
            // A read-only archive is never modified.
            return;
        }
        // Only instances of the garden.plant-clip template are searched for matching outputs.
        var clips = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "garden.plant-clip")
            .Select(x => x.Instance).ToArray();
        var action = intent switch
        {
            CadOutputIntent.Export3mf => "3mf",
            CadOutputIntent.SendToSlice => "slice",
            _ => "stl",
        };
        // Any pose source other than Assembly is recorded as edit.
        var poseScope = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        var created = new List<(Guid Instance, PlantClipOutputRecord Record)>();
        // The timestamp is fixed-width UTC with second precision, so ordinal string order matches
        // time order. Records written in the same call share this value.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        foreach (var id in ids)
        {
            // An id that no plant-clip instance lists as an output gets no record.
            var instance = clips.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            var role = recommendedItems.Contains(id)
                ? PlantClipParameterResolver.E(instance.Parameters, PlantClipTemplateDefinition.PoseParameter(output.Role))
                : poseScope;
            created.Add((instance.InstanceId, new PlantClipOutputRecord(
                id,
                output.Role,
                instance.ResultVersion,
                output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion,
                role,
                PrepareChainSize(preparedOutputs, id),
                device.Name,
                stamp,
                action)));
        }
        // With nothing to add, the extension is not rewritten, and stale instance entries are not
        // pruned either.
        if (created.Count == 0) return;
        var records = ReadPlantClipOutputs();
        // Liveness is checked against the session's current document rather than the document
        // parameter. Log entries for instances not found there are removed.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var key in records.Keys.Where(key => !live.Contains(key)).ToArray()) records.Remove(key);
        foreach (var item in created)
        {
            if (!records.TryGetValue(item.Instance, out var list)) records[item.Instance] = list = [];
            list.Add(item.Record);
            // Keeps the newest six records per item in list order. With eight records for an item,
            // Take(2) removes the two oldest.
            var olderRecords = list.Where(r => r.ItemId == item.Record.ItemId).ToArray();
            foreach (var old in olderRecords.Take(Math.Max(0, olderRecords.Length - 6)))
            {
                list.Remove(old);
            }
        }
        // The payload may have dropped further records from the dictionary to fit the size limit,
        // and it is null when no records remain.
        _session.SetProjectExtension(PlantClipOutputsKey, PlantClipOutputsPayload(records));
    }

    /// <summary>
    /// The dictionary is trimmed in place, one record or one whole instance per pass, until the
    /// serialized form fits. For example, if the extension currently counts 10000 bytes, the limit
    /// is 65536 − 10000 − 8192 = 47344 bytes. When everything has been dropped, the result is null.
    /// </summary>
    private JsonElement? PlantClipOutputsPayload(Dictionary<Guid, List<PlantClipOutputRecord>> records)
    {
        // Output records have their own 64 KiB size guard.
        var limit = 65536L - _session.ProjectExtensionBytes(PlantClipOutputsKey) - 8192L;
        while (records.Count > 0)
        {
            // Short property names keep the payload small. Guids use the "N" format, 32 hex digits
            // without hyphens. The top-level "v" is the format version; inside a record, "v" is
            // the revision.
            var candidate = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object?>
                {
                    ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion, ["v"] = r.Revision,
                    ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose, ["s"] = r.Size, ["d"] = r.Device,
                    ["t"] = r.Time, ["a"] = r.Action,
                }).ToArray()),
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(PlantClipOutputsKey, candidate) <= limit)
            {
                return candidate;
            }
            // The extension is a user-facing latest-result record, not a complete history.  Drop
            // the oldest superseded record before discarding the latest result.
            var staleOldest = records.SelectMany(p => p.Value.Select((record, index) => (p.Key, record, index)))
                .Where(x => records[x.Key].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            // When no record is superseded, FirstOrDefault gives the default tuple, whose record
            // is null.
            if (staleOldest.record is not null)
            {
                records[staleOldest.Key].RemoveAt(staleOldest.index);
                continue;
            }
            // Removes the instance whose newest record is oldest. An empty list counts as "" and
            // so sorts first.
            records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("")
                .Max(StringComparer.Ordinal)).First().Key);
        }
        return null;
    }

    /// <summary>
    /// Creates a block on first request and caches it by id; its name is the id prefixed with
    /// "pcl.".
    /// </summary>
    private DeskPlateBlockViewModel PclBlock(string id) => _pclBlocks.TryGetValue(id, out var b) ? b : _pclBlocks[id] = new("pcl." + id);
    /// <summary>
    /// Empties the block's lines, chips, actions, statuses and notices, and clears its figure,
    /// accent and captions.
    /// </summary>
    private static void PclClear(DeskPlateBlockViewModel block)
    {
        block.Lines = []; block.Chips = []; block.Actions = []; block.Figure = null;
        block.FigureAccent = null; block.FigureCaption = block.Caption = "";
        block.Statuses = []; block.Notices = [];
    }

    internal static string PlantClipDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format(
            "PlantClip.Card.Detail",
            PlantClipChoiceName("style", PlantClipStyleOf(instance)),
            instance.Outputs.Count,
            instance.ResultVersion);

    /// <summary>
    /// Uses the pose parameter only when it is an enum value allowed for the role. Otherwise it
    /// uses the first pose listed for that role.
    /// </summary>
    internal static string PlantClipOutputPoseKey(CadPartSetTemplateInstance instance, string role)
    {
        var key = PlantClipTemplateDefinition.PoseParameter(role);
        var pose = instance.Parameters.TryGetValue(key, out var parameter) && parameter is TemplateEnumValue enumValue
                   && PlantClipTemplateDefinition.PosesFor(role).Contains(enumValue.Value)
            ? enumValue.Value
            : PlantClipTemplateDefinition.PosesFor(role)[0];
        return "PlantClip.Pose." + pose;
    }

    /// <summary>
    /// Missing print measurements are passed to PcT3 as their default value.
    /// </summary>
    private string PlantClipPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var measurements = instance.Measurements;
        return CadTexts.Format("PlantClip.Pose.Value",
            CadTexts[PlantClipOutputPoseKey(instance, output.Role)],
            PcT3([measurements.GetValueOrDefault(output.Role + ".print.x"),
                  measurements.GetValueOrDefault(output.Role + ".print.y"),
                  measurements.GetValueOrDefault(output.Role + ".print.z")]));
    }

    /// <summary>
    /// The device name is empty when no preview printer name is set. The size comes from the
    /// preview build volume.
    /// </summary>
    private PlantClipDevice PlantClipCurrentDevice() => new(
        PreviewPrinterDisplayName ?? "", _previewBuildVolume.Width, _previewBuildVolume.Depth, _previewBuildVolume.Height);

    /// <summary>
    /// Both model lookups are keyed by the instance parameters and the current preview device, so
    /// changing printers changes which cached model is found.
    /// </summary>
    private PlantClipModel? PlantClipSavedModel(CadPartSetTemplateInstance instance)
        => PlantClipEvaluator.TryCached(instance.Parameters, PlantClipCurrentDevice());

    private PlantClipModel? PlantClipSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
        => PlantClipEvaluator.EvaluateCached(instance.Parameters, PlantClipCurrentDevice(),
            null, default);

    // Every published evidence key is shown whenever the model publishes one.
    private IEnumerable<DeskPlateLine> PlantClipStatusLines(
        PlantClipModel? model, IReadOnlyDictionary<string, PlantClipEvidence>? states, string prefix)
    {
        // A null model, or a model without a status, yields no lines.
        var status = model?.Status;
        if (status is null) yield break;
        // Lines follow the order of PlantClipStatus.Keys; keys the status does not have are
        // skipped.
        foreach (var key in PlantClipStatus.Keys)
        {
            if (!status.Has(key)) continue;
            var value = PlantClipStatusDetail(status, key);
            // For each evidence kind, a non-null live state takes the place of the model's record.
            // Missing records and records in state "na" are left out of the joined text.
            if (key == "real")
            {
                var records = PlantClipTemplateDefinition.EvidenceKinds
                    .Select(k => states is not null && states.TryGetValue(k, out var live) && live is not null
                        ? live
                        : model!.Records.GetValueOrDefault(k))
                    .Where(r => r is not null && r.State != "na")
                    .Select(r => PlantClipEvidenceText(r!, true));
                value = CadTexts.Format(
                    "PlantClip.Status.RealValue",
                    PlantClipStatusText(status, key),
                    string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], records));
            }
            yield return new(CadTexts["PlantClip.Arg.layer." + key], value, $"{prefix}.{key}");
        }
    }

    internal string PlantClipCloseLine(PlantClipModel model) => PlantClipCloseText(model);

    internal static string PlantClipCloseText(PlantClipModel model)
    {
        // Checks run in order: no closure, then a null or not-applicable closure, then
        // penetration, and only then the closure kind. Any kind other than face or line is shown
        // as an end gap.
        if (!model.HasClosure) return UiTexts["PlantClip.Close.Seat"];
        var closure = model.Closure;
        if (closure is null || closure.NotApplicable) return UiTexts["PlantClip.Close.None"];
        if (closure.Penetration) return UiTexts["PlantClip.Close.Pen"];
        return closure.Kind switch
        {
            "face" => UiTexts.Format("PlantClip.Close.Face", PcArea(closure.Area), closure.Count),
            "line" => UiTexts["PlantClip.Close.Line"],
            _ => UiTexts.Format("PlantClip.Close.Gap", PcMm4(closure.EndGap)!),
        };
    }

    internal static string PlantClipLoopText(PlantClipLoop loop)
    {
        var name = UiTexts[PlantClipArgKey(loop.NameKey)];
        // An unbuilt loop shows its own reason, or the default no-loop phrase when that reason is
        // empty.
        if (!loop.Built)
        {
            return UiTexts.Format(
                "PlantClip.Loop.NotBuilt",
                name,
                PlantClipArgumentText(loop.Why.Length > 0 ? loop.Why : PlantClipParameterResolver.Phrase("st.loopNone")));
        }
        // Wrap entries at or below 1e-6 are omitted. An empty wrap or contact list is shown as a
        // dash.
        var wrap = string.Join(
            UiTexts["StorageLabel.Rules.NameSeparator"],
            loop.Wrap.Where(w => w.Value > 1e-6)
                .Select(w => UiTexts.Format(
                    "PlantClip.Loop.Wrap",
                    UiTexts["PlantClip.Loop.Object." + w.Key],
                    PlantClipParameterResolver.R(w.Value))));
        var contact = string.Join(
            UiTexts["StorageLabel.Rules.NameSeparator"],
            loop.Contact.Select(c => PlantClipArgumentText(c.Item2)));
        var need = loop.Lneed is { } value
            ? UiTexts.Format("PlantClip.Loop.Need", PcMm(value))!
            : UiTexts["PlantClip.Loop.NeedUnknown"];
        return UiTexts.Format(
            "PlantClip.Loop.Built",
            name,
            need,
            wrap.Length > 0 ? wrap : "—",
            contact.Length > 0 ? contact : "—");
    }

    internal IReadOnlyList<DeskPlateLine> PlantClipSummaryLines(CadPartSetTemplateInstance shown)
    {
        // Uses only the saved model, with no evaluation here. When none is found, the close and
        // loop lines are left out.
        var model = PlantClipSavedModel(shown);
        var measurements = shown.Measurements;
        var style = PlantClipStyleOf(shown);
        // The first line is titled as a printed part for style S03 and as an assembly for other
        // styles; its value shows the env.x/y/z envelope.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts[style == "S03" ? "PlantClip.Summary.Printed" : "PlantClip.Summary.Assembly"],
                CadTexts.Format("PlantClip.Summary.PrintedValue",
                    PcT3([measurements.GetValueOrDefault("env.x"),
                          measurements.GetValueOrDefault("env.y"),
                          measurements.GetValueOrDefault("env.z")]),
                    shown.Outputs.Count,
                    shown.ResultVersion),
                "Design.PlantClip.Summary.Printed"),
        };
        // Adds one line per output with its size, revision (1 when missing) and pose.
        foreach (var output in shown.Outputs)
        {
            lines.Add(new DeskPlateLine(
                PlantClipRoleName(output.Role, style),
                CadTexts.Format("PlantClip.Summary.MemberValue",
                    PcT3([measurements.GetValueOrDefault(output.Role + ".x"),
                          measurements.GetValueOrDefault(output.Role + ".y"),
                          measurements.GetValueOrDefault(output.Role + ".z")]),
                    output.Revision ?? 1,
                    PlantClipPoseText(shown, output)),
                "Design.PlantClip.Summary.Member." + output.Role));
        }
        if (model is not null)
        {
            lines.Add(new(CadTexts["PlantClip.Summary.Close"], PlantClipCloseLine(model), "Design.PlantClip.Summary.Close"));
            foreach (var loop in model.Loops) lines.Add(new(CadTexts["PlantClip.Summary.Loop"], PlantClipLoopText(loop), "Design.PlantClip.Summary.Loop." + loop.Id));
        }
        lines.Add(new(CadTexts["PlantClip.Identity.Label"],
            PlantClipIdentityText(PlantClipIdentityOf(shown)),
            "Design.PlantClip.Summary.Identity"));
        // Status lines come last. No live evidence states are passed, so the "real" line uses the
        // model's records only.
        lines.AddRange(PlantClipStatusLines(model, null, "Design.PlantClip.Status"));
        return lines;
    }

    /// <summary>
    /// Unrecognized styles map to F23-A.
    /// </summary>
    private static string PlantClipPresetOf(string style) => style switch
    {
        "S02" => "F23-B",
        "S03" => "F23-C",
        _ => "F23-A",
    };
}
