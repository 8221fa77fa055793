/*
 * Records a capped history of planter outputs each time items are exported or sent to slicing, and
 * builds the localized lines that describe a planter design. RecordPlanterOutputs makes one record
 * per exported item that a planter owns. It then drops history for instances no longer in the
 * session document and caps each item's history. PlanterOutputsPayload serializes the map,
 * trimming it to fit a byte budget, before it is stored as a project extension. The other members
 * turn an instance and its evaluated model into pose, seat, status and summary text. That model is
 * looked up from the instance parameters and the current preview printer and volume.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Extension key that the history is written under and whose current stored size sets the
    /// payload budget.
    /// </summary>
    internal const string PlanterOutputsKey = "f22.outputs";

    /// <summary>
    /// Read-only sessions record nothing. Each id is matched to the first planter instance with an
    /// output for that item, and ids that no planter owns are skipped.
    /// </summary>
    private void RecordPlanterOutputs(
        CadDocument document,
        IReadOnlyList<Guid> ids,
        CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems,
        PlanterDevice device)
    {
        if (_session.IsReadOnly) { return; }
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "garden.planter")
            .Select(x => x.Instance)
            .ToArray();
        var pending = new List<(Guid InstanceId, PlanterOutputRecord Record)>();
        // Fixed-width UTC text at second precision, so the ordinal string comparisons used during
        // eviction follow chronological order.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than 3MF export or slicing is recorded as "stl".
        var action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var poseText = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        var deviceName = device.Name;
        foreach (var id in ids)
        {
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) { continue; }
            var output = instance.Outputs.First(o => o.ItemId == id);
            // Recommended items record the pose parameter stored on the instance for that role,
            // not the pose source of the whole operation.
            var actualPose = recommendedItems.Contains(id)
                ? PlanterParameterResolver.E(instance.Parameters, PlanterTemplateDefinition.PoseParameter(output.Role))
                : poseText;
            // A missing revision is stored as 1, and a missing geometry fingerprint falls back to
            // the mesh fingerprint.
            pending.Add((instance.InstanceId, new PlanterOutputRecord(
                id, output.Role, instance.ResultVersion, output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint, instance.GeneratorVersion, actualPose,
                PrepareChainSize(prepared, id), deviceName, time, action)));
        }
        // If the batch held no planter items, the stored extension is left as it is.
        if (pending.Count == 0) { return; }

        var records = ReadPlanterOutputs();
        // Liveness is checked against the session document, not the document passed in, and covers
        // part sets of every template. History for any instance id missing there is discarded.
        var live = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var stale in records.Keys.Where(id => !live.Contains(id)).ToArray()) { records.Remove(stale); }
        foreach (var (instanceId, record) in pending)
        {
            if (!records.TryGetValue(instanceId, out var list)) { records[instanceId] = list = []; }
            list.Add(record);
            // Keeps the six newest records per item. With eight records for one item, SkipLast(6)
            // yields the first two, which are removed. ToArray snapshots the list before it is
            // changed.
            foreach (var old in list.Where(r => r.ItemId == record.ItemId).ToArray().SkipLast(6)) { list.Remove(old); }
        }
        _session.SetProjectExtension(PlanterOutputsKey, PlanterOutputsPayload(records));
    }

    /// <summary>
    /// Returns a payload within budget, or null once every instance has been evicted and nothing is
    /// left to serialize.
    /// </summary>
    private JsonElement? PlanterOutputsPayload(Dictionary<Guid, List<PlanterOutputRecord>> records)
    {
        var current = _session.ProjectExtensionBytes(PlanterOutputsKey);
        // The budget is 64 KiB minus the bytes this key already counts, minus an 8 KiB margin. For
        // example, 10000 current bytes give 65536 − 10000 − 8192 = 47344.
        var limit = 65536L - current - 8 * 1024;
        while (records.Count > 0)
        {
            // Short property names and "N"-format GUIDs (32 hex digits, no hyphens) keep the
            // payload compact, and "v" at the top marks the format.
            var candidate = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object>
                {
                    ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion,
                    ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose,
                    ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action,
                }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(PlanterOutputsKey, candidate) <= limit) { return candidate; }
            // The eviction candidate is a record that a later record for the same item follows in
            // the same list, so an item's newest record is never chosen here. The oldest time
            // wins, with ties going to the earlier position.
            var victim = records.SelectMany(p => p.Value.Select((r, index) => (p.Key, Record: r, Index: index)))
                .Where(x => records[x.Key].Skip(x.Index + 1).Any(later => later.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal).ThenBy(x => x.Index).FirstOrDefault();
            // A default tuple, with a null Record, means no superseded record remains.
            if (victim.Record is not null) { records[victim.Key].RemoveAt(victim.Index); continue; }
            // Otherwise the whole instance whose newest time is oldest is dropped. An empty list
            // counts as "", which sorts first, so it goes before any list with records.
            records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        return null;
    }

    /// <summary>
    /// Creates a block on first request, with its id prefixed "pln.", and reuses the cached one
    /// afterwards.
    /// </summary>
    private DeskPlateBlockViewModel PlnBlock(string id) =>
        _plnBlocks.TryGetValue(id, out var block) ? block : _plnBlocks[id] = new DeskPlateBlockViewModel("pln." + id);

    /// <summary>
    /// Empties every content slot so the block can be refilled from scratch.
    /// </summary>
    private static void PlnClear(DeskPlateBlockViewModel block)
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

    /// <summary>
    /// Combines the localized style name, the output count and the result version.
    /// </summary>
    internal static string PlanterDetail(CadPartSetTemplateInstance instance) => UiTexts.Format(
        "Planter.Card.Detail", PlanterChoiceName("style", PlanterStyleOf(instance)), instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// Uses the first allowed pose for the role when the parameter is missing, is not an enum
    /// value, or holds a pose the role does not allow. Returns a localization key, not display
    /// text.
    /// </summary>
    internal static string PlanterOutputPoseKey(CadPartSetTemplateInstance instance, string role)
    {
        var key = PlanterTemplateDefinition.PoseParameter(role);
        var pose = instance.Parameters.TryGetValue(key, out var value)
            && value is TemplateEnumValue { Value: var selected }
            && PlanterTemplateDefinition.PosesFor(role).Contains(selected)
                ? selected
                : PlanterTemplateDefinition.PosesFor(role)[0];
        return "Planter.Pose." + pose;
    }

    /// <summary>
    /// Missing print-orientation measurements show as the dictionary default.
    /// </summary>
    private string PlanterPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var measurements = instance.Measurements;
        return CadTexts.Format("Planter.Pose.Value", CadTexts[PlanterOutputPoseKey(instance, output.Role)],
            PnT3([
                measurements.GetValueOrDefault(output.Role + ".print.x"),
                measurements.GetValueOrDefault(output.Role + ".print.y"),
                measurements.GetValueOrDefault(output.Role + ".print.z")]));
    }

    /// <summary>
    /// A missing printer name becomes "", and the dimensions come from the current preview build
    /// volume.
    /// </summary>
    private PlanterDevice PlanterCurrentDevice()
    {
        var volume = _previewBuildVolume;
        return new PlanterDevice(PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }

    /// <summary>
    /// May yield no model, in which case the summary omits seat, capacity and status lines.
    /// </summary>
    private PlanterModel? PlanterSavedModel(CadPartSetTemplateInstance instance) =>
        PlanterEvaluator.TryCached(instance.Parameters, PlanterCurrentDevice());

    /// <summary>
    /// Passes CancellationToken.None, so this evaluation cannot be cancelled.
    /// </summary>
    private PlanterModel? PlanterSavedModelOrEvaluate(CadPartSetTemplateInstance instance) =>
        PlanterEvaluator.EvaluateCached(instance.Parameters, PlanterCurrentDevice(), CancellationToken.None);

    /// <summary>
    /// Yields nothing without a model or status. Otherwise it yields one line per status key, with
    /// its id built from the prefix.
    /// </summary>
    private IEnumerable<DeskPlateLine> PlanterStatusLines(
        PlanterModel? model, IReadOnlyDictionary<string, PlanterEvidence>? states, string prefix)
    {
        var status = model?.Status;
        if (status is null) { yield break; }
        foreach (var key in PlanterStatus.Keys)
        {
            var detail = PlanterStatusDetail(status, key);
            if (key == "real")
            {
                // For each evidence kind, a non-null entry in states wins over the model's record.
                // Kinds with no record or with state "na" are left out.
                var reasons = PlanterTemplateDefinition.EvidenceKinds
                    .Select(k => states is not null && states.TryGetValue(k, out var e) && e is not null
                        ? e : model!.Records.GetValueOrDefault(k))
                    .Where(r => r is not null && r.State != "na")
                    .Select(r => PlanterEvidenceText(r!, true));
                detail = CadTexts.Format("Planter.Status.RealValue", PlanterStatusText(status, key), string.Join(CadTexts["Planter.Arg.ClauseSeparator"], reasons));
            }
            yield return new DeskPlateLine(CadTexts["Planter.Arg.layerName." + key], detail, prefix + "." + key);
        }
    }

    internal string PlanterSeatLine(PlanterModel model) => PlanterSeatText(model);

    /// <summary>
    /// Tray models report how the reference fits, while other models report how the pot sits.
    /// </summary>
    internal static string PlanterSeatText(PlanterModel model)
    {
        if (model.IsTray)
        {
            var reference = model.Reference;
            // Fits is three-valued: true is fine, false shows the overshoot (0 when Over is null),
            // and null shows Unknown or else CoverText.
            return reference is null || !reference.Used
                ? UiTexts["Planter.Seat.TrayOnly"]
                : reference.Fits == true
                ? UiTexts["Planter.Seat.RefOk"]
                : reference.Fits == false
                ? UiTexts.Format("Planter.Seat.RefBad", PnMm4(reference.Over.GetValueOrDefault()))
                : UiTexts.Format("Planter.Seat.RefUnknown", PlanterArgumentText(reference.Unknown ?? reference.CoverText));
        }
        var seat = model.Seat;
        var pot = model.Pot;
        if (seat is null || pot is null) { return UiTexts["Planter.Seat.None"]; }
        // The contact is the ring if one exists, then the feet count when feet are on, else the
        // body.
        var at = pot.Ring is not null ? UiTexts["Planter.Arg.seat.ring"]
            : pot.FootOn ? UiTexts.Format("Planter.Seat.FeetCount", pot.Feet.Count) : UiTexts["Planter.Arg.seat.body"];
        // Any other kind is reported as penetration with the gap negated, so a gap of -0.3 is
        // passed to PnMm4 as 0.3.
        return seat.Kind switch
        {
            "face" => UiTexts.Format("Planter.Seat.Face", at, PnArea(seat.Area)),
            "point" or "line" => UiTexts.Format("Planter.Seat.Edge", UiTexts["Planter.Arg.kind." + seat.Kind], seat.LowestPoints),
            "near" => UiTexts.Format("Planter.Seat.Near", PnMm4(seat.Gap)),
            "gap" => UiTexts.Format("Planter.Seat.Gap", PnMm4(seat.Gap)),
            _ => UiTexts.Format("Planter.Seat.Pen", PnMm4(-seat.Gap)),
        };
    }

    /// <summary>
    /// Lines run in this order: envelope, one per output, seat and capacity when a model exists,
    /// identity, then status.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> PlanterSummaryLines(
        CadPartSetTemplateInstance shown)
    {
        var model = PlanterSavedModel(shown);
        var measurements = shown.Measurements;
        var project = PlanterStyleOf(shown);
        var lines = new List<DeskPlateLine>();
        // Style S04 labels the envelope as printed, and every other style labels it as the
        // assembly.
        lines.Add(new DeskPlateLine(CadTexts[project == "S04" ? "Planter.Summary.Printed" : "Planter.Summary.Assembly"],
            CadTexts.Format("Planter.Summary.PrintedValue",
                PnT3([
                    measurements.GetValueOrDefault("env.x"),
                    measurements.GetValueOrDefault("env.y"),
                    measurements.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion),
            "Design.Planter.Summary.Printed"));
        foreach (var output in shown.Outputs)
        {
            lines.Add(new DeskPlateLine(PlanterRoleName(output.Role, project), CadTexts.Format("Planter.Summary.MemberValue",
                PnT3([
                    measurements.GetValueOrDefault(output.Role + ".x"),
                    measurements.GetValueOrDefault(output.Role + ".y"),
                    measurements.GetValueOrDefault(output.Role + ".z")]), output.Revision ?? 1, PlanterPoseText(shown, output)),
                "Design.Planter.Summary.Member." + output.Role));
        }
        if (model is not null)
        {
            lines.Add(new DeskPlateLine(CadTexts["Planter.Summary.Seat"], PlanterSeatLine(model), "Design.Planter.Summary.Seat"));
            lines.Add(new DeskPlateLine(CadTexts["Planter.Summary.Capacity"], PlanterCapacityText(model, true), "Design.Planter.Summary.Capacity"));
        }
        lines.Add(new DeskPlateLine(CadTexts["Planter.Identity.Label"], PlanterIdentityText(PlanterIdentityOf(shown)), "Design.Planter.Summary.Identity"));
        lines.AddRange(PlanterStatusLines(model, null, "Design.Planter.Status"));
        return lines;
    }

    /// <summary>
    /// Any style other than the three listed maps to the F22-A preset.
    /// </summary>
    private static string PlanterPresetOf(string style) => style switch
    {
        "S02" => "F22-B",
        "S03" => "F22-C",
        "S04" => "F22-D",
        _ => "F22-A",
    };
}
