/*
 * Keeps a per-instance history of cookie-cutter stamp outputs in a project extension and builds
 * the cookie-cutter text shown in the editor's plate blocks. RecordCookieCutterOutputs turns
 * exported or sliced item ids into records, merges them into what ReadCookieCutterOutputs returns,
 * trims the history, and hands the result to CookieCutterOutputsPayload. That method then shrinks
 * the history until the JSON fits a byte budget. The remaining helpers format summary, pose,
 * status and preset text from a template instance's parameters and measurements.
 */
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Collections.Concurrent;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using System.Text.Json;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Project-extension key under which the output history is read, measured and written.
    /// </summary>
    internal const string CookieCutterOutputsKey = "f29.outputs";

/// <summary>
/// Does nothing when the session is read-only or when no requested id belongs to a cookie-cutter
/// stamp instance, so the stored history is only rewritten when at least one record was built.
/// </summary>
private void RecordCookieCutterOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems, TorviNia.Geometry.Templates.CookieCutter.CookieCutterDevice device)
    {
        if (_session.IsReadOnly)
        {
            return;
        }

        // Only instances of the stamp template are searched, so ids of other items are skipped by
        // the loop below.
        var instances = CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "craft.cookie-cutter-stamp").Select(x => x.Instance).ToArray();
        var records = new List<(Guid InstanceId, CookieCutterOutputRecord Record)>();
        // A fixed-width UTC timestamp makes ordinal string order match time order, which the
        // trimming in CookieCutterOutputsPayload relies on.
        var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    // Any intent other than 3MF export or send-to-slice is recorded as "stl".
    var action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl";
        var ruleBasePose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (var id in ids)
        {
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null)
            {
                continue;
            }

            var output = instance.Outputs.First(o => o.ItemId == id);
            var recommended = recommendedItems.Contains(id);
            // For recommended items, the pose comes from the instance's role setting and the
            // rotation from its out.rot parameter. Other items record the base pose name from the
            // pose source and a rotation of zero.
            var rule = recommended ? CookieCutterParameterResolver.PoseOf(instance.Parameters, output.Role) : ruleBasePose;
            var rotation = recommended ? CookieCutterParameterResolver.N(instance.Parameters, "out.rot") : 0d;
            records.Add((instance.InstanceId, new CookieCutterOutputRecord(id, output.Role,
                instance.ResultVersion,
                output.Revision ?? 1, output.GeometryFingerprint ?? output.MeshFingerprint,
                instance.GeneratorVersion, rule, rotation, EmbossToolPreparedExtent(prepared, id), device.Id, time, action)));
        }

        if (records.Count == 0)
        {
            return;
        }

        var existing = ReadCookieCutterOutputs();
        // Entries for instances no longer in the session document are dropped before merging, so
        // deleted instances do not keep using the budget.
        var liveInstances = CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var removed in existing.Keys.Where(id => !liveInstances.Contains(id)).ToArray())
        {
            existing.Remove(removed);
        }

        foreach (var (instanceId, recordValue) in records)
        {
            if (!existing.TryGetValue(instanceId, out var list))
            {
                // A new instance gets an empty list that is stored in the dictionary and filled in
                // the same step.
                existing[instanceId] = list = [];
            }

            list.Add(recordValue);
            // At most six records are kept per item within an instance, and the oldest are removed
            // first. For example, with seven records for one item, Take(1) removes the first one.
            var itemRecords = list.Where(r => r.ItemId == recordValue.ItemId).ToArray();
            foreach (var old in itemRecords.Take(Math.Max(0, itemRecords.Length - 6)))
            {
                list.Remove(old);
            }
        }

        // The payload may be null when even a single instance's history does not fit the budget.
        _session.SetProjectExtension(CookieCutterOutputsKey, CookieCutterOutputsPayload(existing));
    }

    /// <summary>
    /// Mutates the dictionary it is given: records and whole instances are removed until the
    /// serialized JSON fits, and null is returned if nothing fits.
    /// </summary>
    private JsonElement? CookieCutterOutputsPayload(Dictionary<Guid, List<CookieCutterOutputRecord>> records)
    {
        const long ReservedExtensionBytes = 64L * 1024L;
        const long ManifestReserve = 8L * 1024L;
        // Example: if ProjectExtensionBytes reports 10,000 bytes, the budget is 65,536 - 10,000 -
        // 8,192 = 47,344 bytes.
        var budget = ReservedExtensionBytes - _session.ProjectExtensionBytes(CookieCutterOutputsKey) - ManifestReserve;
        while (records.Count > 0)
        {
            // Short keys keep the serialized size down; instance and item Guids use the "N" format
            // without hyphens.
            var payload = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["items"] = records.ToDictionary(p => p.Key.ToString("N"), p => p.Value.Select(r => new Dictionary<string, object?>
                {
                    ["i"] = r.ItemId.ToString("N"), ["r"] = r.Role, ["iv"] = r.InstanceVersion,
                    ["v"] = r.Revision, ["m"] = r.Geometry, ["g"] = r.Rule, ["p"] = r.Pose,
                    ["o"] = r.Rotation, ["s"] = r.Size, ["d"] = r.Device, ["t"] = r.Time, ["a"] = r.Action,
                }).ToArray())
            });
            if (DesktopProjectArchive.ExtensionCountedBytes(CookieCutterOutputsKey, payload) <= budget)
            {
                return payload;
            }

            // First choice of victim: a record that a later record for the same item in the same
            // list supersedes. The oldest by timestamp is taken, with ties broken by position.
            var victim = records.SelectMany(p => p.Value.Select((record, index) => (p.Key, record, index)))
                .Where(x => records[x.Key].Skip(x.index + 1).Any(later => later.ItemId == x.record.ItemId))
                .OrderBy(x => x.record.Time, StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            // FirstOrDefault yields a default tuple with a null record when no record is
            // superseded.
            if (victim.record is not null)
            {
                records[victim.Key].RemoveAt(victim.index);
            }
            else
            {
                // Otherwise the whole instance whose newest timestamp is oldest is removed. An
                // empty list counts as "" and sorts first.
                records.Remove(records.OrderBy(p => p.Value.Select(r => r.Time).DefaultIfEmpty("")
                    .Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
            }
        }

        // Reached only after every instance has been removed without reaching the budget.
        return null;
    }

    /// <summary>
    /// Progress milestones for the cutting path. With the flag set, stamp and stamp-up phases sit
    /// at 50 and 75; without it, the cut phase is at 50.
    /// </summary>
    internal static IReadOnlyList<(string Phase, int Percent)> CookieCutterPathActions(bool s02) => s02
        ? [("start", 0), ("cut", 25), ("stamp", 50), ("stampUp", 75), ("done", 100)]
        : [("start", 0), ("cut", 50), ("done", 100)];

    /// <summary>
    /// Creates a block on the first request for an id and caches it, so later calls return the same
    /// instance with its "ccs."-prefixed id.
    /// </summary>
    private DeskPlateBlockViewModel CcsBlock(string id) => _ccsBlocks.TryGetValue(id, out var value) ? value : _ccsBlocks[id] = new($"ccs.{id}");
    /// <summary>
    /// Resets every content property of a block, so a reused cached block shows nothing from its
    /// previous content.
    /// </summary>
    private static void CcsClear(DeskPlateBlockViewModel block)
    {
        block.Lines = Array.Empty<DeskPlateLine>();
        block.Chips = Array.Empty<DeskPlateChip>();
        block.Actions = Array.Empty<DeskPlateAction>();
        block.Figure = null; block.FigureAccent = null; block.FigureDanger = null; block.FigureWarning = null; block.FigureNotice = null; block.FigureMuted = null; block.FigureCaption = "";
        block.Caption = ""; block.Statuses = Array.Empty<DeskPlateStatusRow>(); block.Notices = Array.Empty<DeskPlateNotice>(); block.Progress = null; block.Selector = null; block.Images = Array.Empty<DeskPlateImage>();
    }
    /// <summary>
    /// Missing cut.x or cut.y measurements are passed as their default value instead of failing.
    /// </summary>
    internal static string CookieCutterDetail(TorviNia.Core.Templates.CadPartSetTemplateInstance instance) => UiTexts.Format("Design.CookieCutter.Card.Detail",
        CookieCutterChoiceName("mt", TorviNia.Core.Templates.CookieCutterParameterResolver.Structure(instance.Parameters)),
        CookieCutterOuterName(instance.Parameters),
        CcsT2([instance.Measurements.GetValueOrDefault("cut.x"), instance.Measurements.GetValueOrDefault("cut.y")]),
        instance.ResultVersion);
    /// <summary>
    /// A "lib" outer source is shown by its library name; any other source is shown through its
    /// outer label.
    /// </summary>
    private static string CookieCutterOuterName(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) => TorviNia.Core.Templates.CookieCutterParameterResolver.OuterSource(values) == "lib"
        ? CookieCutterLibraryName(TorviNia.Core.Templates.CookieCutterParameterResolver.LibraryKey(values))
        : CookieCutterArgumentText(TorviNia.Core.Templates.CookieCutterParameterResolver.OuterLabel(values));
    /// <summary>
    /// The key is built from "pose.", the role, and the pose chosen for that role in the instance
    /// parameters.
    /// </summary>
    internal static string CookieCutterOutputPoseKey(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string role) => TorviNia.Core.Templates.CookieCutterParameterResolver.ResourceKey("pose." + role + "." + TorviNia.Core.Templates.CookieCutterParameterResolver.PoseOf(instance.Parameters, role));

    /// <summary>
    /// The template definition's pose name for the same role and pose is given to the resolver
    /// together with the resource key.
    /// </summary>
    private static string CookieCutterPoseName(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string role) => CookieCutterResolve(CookieCutterOutputPoseKey(instance, role), CookieCutterTemplateDefinition.PoseName(role, TorviNia.Core.Templates.CookieCutterParameterResolver.PoseOf(instance.Parameters, role)));

    /// <summary>
    /// Combines the pose name, the resolver's value for out.rot, and the role's print.x, print.y
    /// and print.z measurements.
    /// </summary>
    private string CookieCutterPoseText(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, TorviNia.Core.Templates.CadPartSetTemplateOutput output)
        => CadTexts.Format("Design.CookieCutter.Pose.Value", CookieCutterPoseName(instance, output.Role),
            TorviNia.Core.Templates.CookieCutterParameterResolver.R(TorviNia.Core.Templates.CookieCutterParameterResolver.N(instance.Parameters, "out.rot"), 2),
            CcsT3([instance.Measurements.GetValueOrDefault(output.Role + ".print.x"), instance.Measurements.GetValueOrDefault(output.Role + ".print.y"), instance.Measurements.GetValueOrDefault(output.Role + ".print.z")]));

    /// <summary>
    /// Looks up the evaluator cache with the instance's saved inputs and the current device. It can
    /// return null, which callers treat as no status.
    /// </summary>
    private TorviNia.Geometry.Templates.CookieCutter.CookieCutterEvaluation? CookieCutterSavedModel(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        return TorviNia.Geometry.Templates.CookieCutter.CookieCutterEvaluator.TryCached(CookieCutterSavedInputs(instance), CookieCutterCurrentDevice());
    }

    private IEnumerable<DeskPlateLine> CookieCutterStatusLines(TorviNia.Geometry.Templates.CookieCutter.CookieCutterEvaluation? model,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.CookieCutterEvidence>? states, string prefix)
    {
        // A missing model or status yields an empty sequence.
        var status = model?.Status; if (status is null) yield break;
        // Layers are visited in CookieCutterStatus.Layers order, and layers the status does not
        // have are skipped.
        foreach (var layer in TorviNia.Geometry.Templates.CookieCutter.CookieCutterStatus.Layers) { if (!status.Has(layer)) continue;
            var detail = CookieCutterStatusDetail(status, layer);
            if (layer is "real")
            {
    // For the "real" layer, each of pr, as and ev takes the caller's non-null state first and
    // falls back to the model's evidence. Keys found in neither are left out of the joined text.
    var residuals = new[] { "pr", "as", "ev" }.Select(k => states is not null && states.TryGetValue(k, out var e) && e is not null ? e : model!.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null).Select(r => CookieCutterEvidenceText(r!, true));
                detail = CadTexts.Format("Design.CookieCutter.Status.RealValue", CookieCutterStatusText(status, layer),
                    string.Join(CadTexts["Design.CookieCutter.Arg.ClauseSeparator"], residuals));
            }
            // Each line id is the prefix plus the layer name, so lines stay distinct per layer.
            yield return new DeskPlateLine(CookieCutterLayerName(layer), detail, prefix + "." + layer);
        }
    }
    internal IReadOnlyList<DeskPlateLine> CookieCutterSummaryLines(TorviNia.Core.Templates.CadPartSetTemplateInstance shown)
    {
        // The order of the lines is: printed envelope, one line per output, style, identity, then
        // status lines.
        var model = CookieCutterSavedModel(shown); var m = shown.Measurements;
        var list = new List<DeskPlateLine> {
            new(CadTexts["Design.CookieCutter.Summary.Printed"], CadTexts.Format("Design.CookieCutter.Summary.PrintedValue",
                CcsT3([m.GetValueOrDefault("env.x"), m.GetValueOrDefault("env.y"), m.GetValueOrDefault("env.z")]), shown.Outputs.Count, shown.ResultVersion), "Design.CookieCutter.Summary.Printed")
        };
        // A missing revision is shown as 1, matching what is recorded on export.
        foreach (var output in shown.Outputs) list.Add(new(CookieCutterRoleName(output.Role), CadTexts.Format("Design.CookieCutter.Summary.MemberValue", output.Revision ?? 1, CookieCutterPoseText(shown, output)), "Design.CookieCutter.Summary.Member." + output.Role));
        list.Add(new(CadTexts["Design.CookieCutter.Summary.Style"], CookieCutterDetail(shown), "Design.CookieCutter.Summary.Style"));
        list.Add(new(CadTexts["Design.CookieCutter.Identity.Label"], CookieCutterIdentityText(CookieCutterIdentityOf(shown)), "Design.CookieCutter.Summary.Identity"));
        // No evidence overrides are passed, so the "real" layer uses only the model's own
        // evidence.
        list.AddRange(CookieCutterStatusLines(model, null, "Design.CookieCutter.Status"));
        return list;
    }

    /// <summary>
    /// Falls back to the localized custom label when the parameters do not match their preset
    /// exactly.
    /// </summary>
    private string CookieCutterPresetOf(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var matched = CookieCutterMatchingPreset(values);
        return matched is null ? CadTexts["Design.CookieCutter.Panel.Custom"] : CookieCutterPresetName(matched);
    }

    private static string? CookieCutterMatchingPreset(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var preset = TorviNia.Core.Templates.CookieCutterParameterResolver.T(values, "preset");
        // An unknown preset id, or a preset whose creation throws InvalidOperationException,
        // counts as no match.
        if (!CookieCutterTemplateDefinition.PresetIds.Contains(preset, StringComparer.Ordinal)) return null;
        Dictionary<string, TemplateParameterValue> expected;
        try { expected = CookieCutterTemplateDefinition.CreatePreset(preset, CookieCutterAssetText); }
        catch (InvalidOperationException) { return null; }

        // Only preset-controlled fields are compared, so parameters outside the preset do not
        // affect the match.
        var actual = values.Where(p => IsCookieCutterPresetField(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var aligned = expected.Where(p => IsCookieCutterPresetField(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Both sides are compared in canonical form. A stored preset id whose fields were edited
        // afterward returns null and shows as custom.
        return TorviNia.Core.Templates.CookieCutterParameterResolver.Canonical(actual)
            == TorviNia.Core.Templates.CookieCutterParameterResolver.Canonical(aligned) ? preset : null;
    }
}
