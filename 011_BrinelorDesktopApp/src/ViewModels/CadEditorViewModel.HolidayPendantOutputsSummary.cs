/*
 * Records holiday pendant outputs (3MF export, slicing or STL) into a size-capped project
 * extension, and builds the summary and status lines the editor shows for a pendant instance.
 * RecordHolidayPendantOutputs builds one record per exported item and merges them into the stored
 * history. It drops instances missing from the session document and keeps up to six records per
 * item, then HolidayPendantOutputsPayload serializes the history and trims it to a byte budget.
 * The summary helpers read instance measurements, parameters and a cached evaluation model to
 * produce DeskPlateLine rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Project extension key for the output history; the payload is written under it and its
    /// current size is read back under it when computing the byte budget.
    /// </summary>
    internal const string HolidayPendantOutputsKey = "f26.outputs";

    private void RecordHolidayPendantOutputs(
        TorviNia.Core.Models.CadDocument document,
        IReadOnlyList<Guid> ids,
        CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems,
        TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantDevice device)
    {
        // Read-only sessions return before any work, so nothing is ever written for them.
        if (_session.IsReadOnly) return;
        // Only instances of the decor.holiday-pendant template are searched, so ids from other
        // templates find no instance and are skipped in the loop.
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "decor.holiday-pendant")
            .Select(x => x.Instance).ToArray();
        var updates = new List<(Guid, HolidayPendantOutputRecord)>();
        // UTC with whole seconds in one fixed format, so the ordinal string comparisons used when
        // trimming order these times chronologically.
        var at = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Any intent other than Export3mf or SendToSlice is labelled "stl".
        var kind = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var action = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        var printer = device.Name;
        foreach (var id in ids)
        {
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            // Recommended items record the pose and rotation stored in the out.pose and out.rot
            // parameters; any other item records the pose source ("assembly" or "edit") with
            // rotation 0.
            var normal = recommendedItems.Contains(id);
            var poseLabel = normal ? HolidayPendantParameterResolver.E(instance.Parameters, "out.pose") : action;
            var rotation = normal ? HolidayPendantParameterResolver.N(instance.Parameters, "out.rot") : 0;
            // Revision defaults to 1 when unset, and the geometry fingerprint falls back to the
            // mesh fingerprint.
            updates.Add((instance.InstanceId, new HolidayPendantOutputRecord(
                id,
                output.Role,
                instance.ResultVersion,
                output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion,
                poseLabel,
                rotation,
                EmbossToolPreparedExtent(prepared, id),
                printer,
                at,
                kind)));
        }
        // With no matching items the stored history is left untouched.
        if (updates.Count == 0) return;

        var records = ReadHolidayPendantOutputs();
        // Staleness is judged against the live session document, not the document argument, so
        // history for instances no longer in the session is dropped.
        var liveInstances = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var stale in records.Keys.Where(id => !liveInstances.Contains(id)).ToArray())
            records.Remove(stale);
        foreach (var (instanceId, record) in updates)
        {
            if (!records.TryGetValue(instanceId, out var list)) records[instanceId] = list = [];
            list.Add(record);
            // Keeps the newest six records per item within an instance: with 8 records for one
            // item, Take(2) selects the two earliest in list order and they are removed.
            var old = list.Where(r => r.ItemId == record.ItemId).ToArray();
            foreach (var removed in old.Take(Math.Max(0, old.Length - 6)))
                list.Remove(removed);
        }
        // A null payload means nothing fitting was produced, which unsets the project value.
        _session.SetProjectExtension(HolidayPendantOutputsKey, HolidayPendantOutputsPayload(records));
    }

    private JsonElement? HolidayPendantOutputsPayload(Dictionary<Guid, List<HolidayPendantOutputRecord>> records)
    {
        // 64 KB is a byte allowance for the appended JSON payload, not a count of
        // outputs. The payload stays unset (removing the project value) unless a
        // complete payload fits after discarding older records.
        const int AppendedPayloadBudget = 65_536, ExtensionSupport = 8_192;
        // Example: if the key already holds 10,000 bytes, the budget is 65,536 - 10,000 - 8,192 =
        // 47,344 bytes.
        var byteBudget = AppendedPayloadBudget
            - _session.ProjectExtensionBytes(HolidayPendantOutputsKey) - ExtensionSupport;
        // Each pass re-serializes the whole history with one-letter field keys and GUIDs in "N"
        // form (32 hex digits, no hyphens), then shrinks it by one record or one instance until it
        // fits.
        while (records.Count > 0)
        {
            JsonElement payload = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(
                    p => p.Key.ToString("N"),
                    p => p.Value.Select(r => new Dictionary<string, object?> { ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion, ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose, ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action }).ToArray())
            });
            // The first serialization within budget is returned as is.
            if (DesktopProjectArchive.ExtensionCountedBytes(HolidayPendantOutputsKey, payload) <= byteBudget)
                return payload;
            // A candidate is a superseded record, one followed by a later record for the same item
            // in the same list; the one with the earliest time, then lowest index, is removed
            // first. So the latest record per item survives while any superseded record remains.
            var candidate = records.SelectMany(p => p.Value.Select((r, i) => (Instance: p.Key, Record: r, Index: i)))
                .Where(x => records[x.Instance].Skip(x.Index + 1).Any(later => later.ItemId == x.Record.ItemId))
                .OrderBy(x => x.Record.Time, StringComparer.Ordinal).ThenBy(x => x.Index).FirstOrDefault();
            if (candidate.Record != null) records[candidate.Instance].RemoveAt(candidate.Index);
            else
            {
                // With nothing superseded, the whole instance whose newest record time is oldest
                // is removed; an empty list counts as "" and so sorts first.
                records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time)
                    .DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
            }
        }
        // Reached only once every instance is removed without a fit.
        return null;
    }

    /// <summary>
    /// Lazily creates and caches a block per id, named with the "hpd." prefix, so repeated calls
    /// return the same view model.
    /// </summary>
    private DeskPlateBlockViewModel HpdBlock(string id) => _hpdBlocks.TryGetValue(id, out var b) ? b : _hpdBlocks[id] = new DeskPlateBlockViewModel("hpd." + id);
    /// <summary>
    /// Resets every display property of a block so a reused block shows no content from its
    /// previous fill.
    /// </summary>
    private static void HpdClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>(); block.Chips = Array.Empty<DeskPlateChip>(); block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null; block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = ""; block.Caption = "";
        block.Statuses = Array.Empty<DeskPlateStatusRow>(); block.Notices = Array.Empty<DeskPlateNotice>(); block.Progress = null;
        block.Selector = null;
    }

    internal static string HolidayPendantDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("HolidayPendant.Card.Detail", HolidayPendantStyleName(HolidayPendantStyleOf(instance)), instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// Falls back to "flat" when out.pose is missing, not an enum value, or not one of the defined
    /// poses.
    /// </summary>
    internal static string HolidayPendantOutputPoseKey(CadPartSetTemplateInstance instance, string role) =>
        "HolidayPendant.Pose." + (instance.Parameters.TryGetValue("out.pose", out var p) && p is TemplateEnumValue e && HolidayPendantTemplateDefinition.Poses.Contains(e.Value) ? e.Value : "flat");

    private string HolidayPendantPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var m = instance.Measurements;
        // Rotation is 0 when out.rot is missing or not a number; it is rounded to 2 places, and
        // the print sizes read "<role>.print.x/y/z" from measurements with 0 for any missing
        // entry.
        var rotation = instance.Parameters.TryGetValue("out.rot", out var r) && r is TemplateNumberValue number ? number.Value : 0.0;
        return CadTexts.Format("HolidayPendant.Pose.Value", CadTexts[HolidayPendantOutputPoseKey(instance, output.Role)],
            HolidayPendantParameterResolver.R(rotation, 2), HpT3([m.GetValueOrDefault($"{output.Role}.print.x"), m.GetValueOrDefault($"{output.Role}.print.y"), m.GetValueOrDefault($"{output.Role}.print.z")]));
    }

    /// <summary>
    /// The device mirrors the preview build volume; a missing printer name becomes an empty string.
    /// </summary>
    private HolidayPendantDevice HolidayPendantCurrentDevice()
    {
        var volume = _previewBuildVolume;
        return new HolidayPendantDevice(PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }

    private static HolidayPendantInputs HolidayPendantSavedInputs(CadPartSetTemplateInstance instance)
        => HolidayPendantGenerator.InputsFromInstance(instance);

    /// <summary>
    /// May return null when no cached model exists; the OrEvaluate variant below evaluates instead,
    /// without cancellation.
    /// </summary>
    private HolidayPendantModel? HolidayPendantSavedModel(CadPartSetTemplateInstance instance)
        => HolidayPendantEvaluator.TryCached(HolidayPendantSavedInputs(instance), HolidayPendantCurrentDevice());

    private HolidayPendantModel HolidayPendantSavedModelOrEvaluate(CadPartSetTemplateInstance instance)
        => HolidayPendantEvaluator.EvaluateCached(HolidayPendantSavedInputs(instance), HolidayPendantCurrentDevice(), CancellationToken.None);

    private IEnumerable<DeskPlateLine> HolidayPendantStatusLines(HolidayPendantModel? model, IReadOnlyDictionary<string, HolidayPendantEvidence>? states, string prefix)
    {
        var s = model?.Status;
        // No model or no status yields no lines.
        if (s is null) yield break;
        foreach (var layer in HolidayPendantStatus.Layers)
        {
            if (s.Has(layer) is false) continue;
            var detail = HolidayPendantStatusDetail(s, layer);
            if (layer == "real")
            {
                // For each evidence kind a supplied state wins over the model's own evidence;
                // kinds with none or with state "na" are left out, and the rest are joined with
                // the clause separator.
                var evidence = HolidayPendantTemplateDefinition.EvidenceKinds
                    .Select(k => states is not null && states.TryGetValue(k, out var state) && state is not null ? state : model!.Evidence.GetValueOrDefault(k)!)
                    .Where(r => r is not null && r.State != "na")
                    .Select(r => HolidayPendantEvidenceText(r, true)).ToArray();
                detail = CadTexts.Format("HolidayPendant.Status.RealValue", HolidayPendantStatusText(s, layer), string.Join(CadTexts["HolidayPendant.Arg.ClauseSeparator"], evidence));
            }
            yield return new DeskPlateLine(UiTexts[HolidayPendantArgKey($"layer.{layer}")], detail, $"{prefix}.{layer}");
        }
    }

    // Ordered: printed env → per-member revision+pose → material → resource →
    // identity → status.
    internal IReadOnlyList<DeskPlateLine> HolidayPendantSummaryLines(CadPartSetTemplateInstance shown)
    {
        var model = HolidayPendantSavedModel(shown);
        var m = shown.Measurements; var style = HolidayPendantStyleOf(shown);
        List<DeskPlateLine> lines =
        [
            new DeskPlateLine(CadTexts["HolidayPendant.Summary.Printed"], CadTexts.Format("HolidayPendant.Summary.PrintedValue", HpT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.HolidayPendant.Summary.Printed"),
        ];
        foreach (var output in shown.Outputs)
            lines.Add(new DeskPlateLine(HolidayPendantRoleName(output.Role, style), CadTexts.Format("HolidayPendant.Summary.MemberValue", output.Revision ?? 1, HolidayPendantPoseText(shown, output)), $"Design.HolidayPendant.Summary.Member.{output.Role}"));
        // Component count defaults to 1 when not measured and is truncated to an integer.
        lines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Summary.Material"], CadTexts.Format("HolidayPendant.Summary.MaterialValue", HpMm(m.GetValueOrDefault("material.area")), ((int)m.GetValueOrDefault("components", 1)).ToString(CultureInfo.InvariantCulture)), "Design.HolidayPendant.Summary.Material"));
        if (HolidayPendantResourceLine(shown) is { } resource) lines.Add(resource);
        lines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Identity.Label"], HolidayPendantIdentityText(HolidayPendantIdentityOf(shown)), "Design.HolidayPendant.Summary.Identity"));
        // Passing null states makes the "real" layer use the model's evidence only.
        lines.AddRange(HolidayPendantStatusLines(model, null, "Design.HolidayPendant.Status"));
        return lines;
    }

    // The asset line: the stroke source (name plus its id) and the text font,
    // in parameter order. Null when neither is in effect.
    internal DeskPlateLine? HolidayPendantResourceLine(CadPartSetTemplateInstance instance)
    {
        var parts = new List<string>();
        // The SVG part appears only when the pattern source is "svg" and a resource resolves; the
        // missing variant is used when PatternSources is null or lacks the id, and an empty name
        // is shown as the id.
        if (HolidayPendantParameterResolver.PatternSource(instance.Parameters) == "svg"
            && HolidayPendantParameterResolver.SvgResource(instance.Parameters) is { } svg)
            parts.Add(CadTexts.Format(instance.PatternSources?.ContainsKey(svg.Id) ?? false ? "HolidayPendant.Resource.Svg" : "HolidayPendant.Resource.SvgMissing", svg.Name.Length > 0 ? svg.Name : svg.Id, svg.Id));
        // The font part appears only when text is on and a "main" outline exists, showing family,
        // face and the outlined text.
        if (HolidayPendantParameterResolver.TextOn(instance.Parameters) && instance.TextOutlines.TryGetValue("main", out var glyph))
            parts.Add(CadTexts.Format("HolidayPendant.Resource.Glyph", glyph.Font.Family + " " + glyph.Font.Face, glyph.Text));
        return parts.Count == 0 ? null : new DeskPlateLine(CadTexts["HolidayPendant.Resource.Label"], string.Join(CadTexts["HolidayPendant.Arg.ClauseSeparator"], parts), "Design.HolidayPendant.Summary.Resource");
    }

    private static string? HolidayPendantPresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => HolidayPendantParameterResolver.PresetOf(values);
}
