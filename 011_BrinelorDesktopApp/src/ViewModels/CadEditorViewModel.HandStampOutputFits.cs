/*
 * Checks hand-stamp template outputs against the build volume, blocks outputs that don't fit or
 * whose template has problems, and keeps a per-instance history of past outputs in a project
 * extension. PrepareHandStampOutputFits measures the projected meshes and caches the results with
 * a key built from the document and the output settings. HandStampOutputStatusLine uses that cache
 * only while the key still matches. RecordHandStampOutputs reads the stored history through
 * ReadHandStampOutputs, drops instances no longer in the document, appends new records, trims each
 * item to six and writes it back. HandStampLastOutput reads the same history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Project extension key that ReadHandStampOutputs reads and RecordHandStampOutputs overwrites.
    /// </summary>
    internal const string HandStampOutputsKey = "f30.outputs";
    /// <summary>
    /// Last fit results, paired with the HandStampOutputFitKey that was current when they were
    /// computed; null until PrepareHandStampOutputFits runs.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, HandStampOutputFit> Fits)? _cadOutputHandStampFits;

    internal string HandStampHoleBridgeText(HandStampEvaluation model)
    {
        // Returns null unless the resolved pose is "back" and HoleBridge yields a value.
        if (HandStampParameterResolver.Pose(model.Values) != "back" ||
            HandStampOutput.HoleBridge(model) is not { } b)
            return null;
        return CadTexts.Format("Design.HandStamp.Output.HoleBridge",
            HstMm(b.Diameter), HandStampParameterResolver.R(b.Area, 1), HstMm(b.Height), HandStampParameterResolver.R(b.ChamferLedge, 1),
            CadTexts[b.ChamferSelfSupported ? "Design.HandStamp.Output.ChamferSelf" : "Design.HandStamp.Output.ChamferNotSelf"]);
    }

    private string HandStampOutputStatusLine(CadDocument document, HandStampStatus status, Guid itemId)
    {
        // Picks one of three states. A cached fit is used only if the cache key equals the current
        // key and the item has an entry. Otherwise, with the recommended pose and manufacturing
        // use, it shows the manufacturing status text. In any other case the state is "unknown".
        string fit = _cadOutputHandStampFits?.Key == HandStampOutputFitKey(document) &&
                     _cadOutputHandStampFits.Value.Fits.TryGetValue(itemId, out HandStampOutputFit f)
            ? HandStampResolve(HandStampParameterResolver.ResourceKey(f.Fits ? "st.ok" : "st.out"),
                HandStampParameterResolver.StateWord(f.Fits ? "ok" : "out"))
            : UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
                ? HandStampStatusText(status, "mfg")
                : HandStampResolve(HandStampParameterResolver.ResourceKey("st.unknown"), HandStampParameterResolver.StateWord("unknown"));
        return HandStampStatusLine(status, ["geom", "content", "dir", "face", "use"]) + UiTexts["Design.HandStamp.Arg.ReadingSeparator"] +
               UiTexts.Format("Design.HandStamp.Status.Item", HandStampLayerName("mfg"), fit);
    }

    private string HandStampOutputFitKey(CadDocument document)
    {
        BuildVolume v = CadOutputBuildVolume;
        // Any change to the project, revision, pose flag, output use, pose source or a volume
        // dimension gives a new key, so older fits stop being used. The "R" format round-trips
        // doubles, so even a tiny change in a dimension changes the key.
        return string.Join("|", document.ProjectId.ToString("N"), document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            v.Width.ToString("R", CultureInfo.InvariantCulture), v.Depth.ToString("R", CultureInfo.InvariantCulture), v.Height.ToString("R", CultureInfo.InvariantCulture));
    }

    private IReadOnlyDictionary<Guid, HandStampOutputFit> PrepareHandStampOutputFits(CadDocument document, IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        // Item ids that are outputs of a hand-stamp part set; meshes of other items are skipped
        // below.
        HashSet<Guid> owned = [.. CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "craft.hand-stamp").SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))];
        Dictionary<Guid, HandStampOutputFit> fits = [];
        foreach (DesktopDesignItemMesh projection in projected)
        {
            // Meshes with no vertices get no entry, so their status line falls back to the
            // non-cached branch.
            if (!owned.Contains(projection.ItemId) || projection.Mesh.Vertices.Length == 0)
                continue;
            var (start, end) = TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(projection.Mesh);
            double x = end.X - start.X, y = end.Y - start.Y, z = end.Z - start.Z;
            // Height must fit, and the footprint may be turned by 90 degrees, with a 1e-6
            // tolerance. Example: a 250 x 180 x 40 item in a volume 200 wide, 256 deep and 100
            // high fails the first test (250 > 200) but passes the rotated one (250 <= 256, 180 <=
            // 200).
            bool fitsVolume = z <= volume.Height + 1e-6 &&
                        ((x <= volume.Width + 1e-6 && y <= volume.Depth + 1e-6) ||
                         (x <= volume.Depth + 1e-6 && y <= volume.Width + 1e-6));
            fits[projection.ItemId] = new(projection.Name, [x, y, z], fitsVolume);
        }
        // Stores the results together with the current key so HandStampOutputStatusLine can tell
        // whether they are stale.
        _cadOutputHandStampFits = (HandStampOutputFitKey(document), fits);
        return fits;
    }

    private IReadOnlyList<TemplateOutputBlock> HandStampIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        List<TemplateOutputBlock> blocks = [];
        foreach (CadPartSetLocation location in _session.PartSets.Where(x => x.Instance.TemplateId == "craft.hand-stamp"))
        {
            CadPartSetTemplateInstance instance = location.Instance;
            CadPartSetTemplateOutput[] owned = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (owned.Length == 0) continue;
            // A save problem takes precedence. With none, a current problem is wrapped in the
            // IdentityBlocked text. With neither, the instance adds no blocks. Otherwise every
            // selected output of the instance gets a block that uses the same reason for both
            // texts.
            string reason = HandStampSaveProblemText(instance);
            if (reason == null)
            {
                string diagnostic = HandStampCurrentProblemText(instance);
                if (diagnostic == null) continue;
                reason = CadTexts.Format("Design.HandStamp.Output.IdentityBlocked", diagnostic);
            }
            foreach (CadPartSetTemplateOutput output in owned)
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "HandStamp", instance.ResultVersion, reason, reason, false));
        }
        return blocks;
    }

    internal Dictionary<Guid, List<HandStampOutputRecord>> ReadHandStampOutputs()
    {
        Dictionary<Guid, List<HandStampOutputRecord>> result = [];
        // A missing or non-object extension, or an "items" member that is missing or not an
        // object, yields an empty dictionary.
        if (_session.GetProjectExtension(HandStampOutputsKey) is not { ValueKind: JsonValueKind.Object } payload ||
            !payload.TryGetProperty("items", out JsonElement instances) || instances.ValueKind != JsonValueKind.Object)
            return result;
        foreach (JsonProperty pair in instances.EnumerateObject())
        {
            // Keys must be 32-digit GUIDs in "N" format and values must be arrays; any other entry
            // is skipped.
            if (!Guid.TryParseExact(pair.Name, "N", out Guid instanceId) || pair.Value.ValueKind != JsonValueKind.Array) continue;
            List<HandStampOutputRecord> records = [];
            foreach (JsonElement entry in pair.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Text gives "" for a missing or non-string member. Count gives null when the
                // member is missing, not an Int32, or below min.
                string Text(string name) => entry.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                int? Count(string name, int min) => entry.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number &&
                    e.TryGetInt32(out int value) && value >= min ? value : null;
                // A missing "s" gives an empty size. An "s" that is not an array gives null, which
                // rejects the record. An array must hold exactly 0 or 3 finite numbers; a
                // non-number element becomes NaN and rejects it.
                double[] size;
                if (!entry.TryGetProperty("s", out JsonElement s))
                    size = Array.Empty<double>();
                else if (s.ValueKind != JsonValueKind.Array)
                    size = null;
                else
                {
                    double[] values = [.. s.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out double n) && double.IsFinite(n) ? n : double.NaN)];
                    size = values is { Length: 0 } or { Length: 3 } && values.All(double.IsFinite) ? values : null;
                }
                // A record is kept only with a valid item GUID, iv >= 1, v >= 0, g >= 0 and a
                // valid size. A missing or non-finite "o" rotation becomes 0.
                if (Guid.TryParseExact(Text("i"), "N", out Guid itemId) && Count("iv", 1) is { } iv && Count("v", 0) is { } v && Count("g", 0) is { } g && size is not null)
                    records.Add(new(itemId, Text("r"), iv, v, Text("m"), g, Text("p"),
                        entry.TryGetProperty("o", out JsonElement o) && o.ValueKind == JsonValueKind.Number && o.TryGetDouble(out double rot) && double.IsFinite(rot) ? rot : 0,
                        size, Text("d"), Text("t"), Text("a")));
            }
            // The instance is kept even if all of its records were rejected, leaving an empty
            // list.
            result[instanceId] = records;
        }
        return result;
    }

    private HandStampDevice HandStampOutputDevice()
    {
        // Only SendToSlice uses the slicing target. If the target is missing or lacks any
        // dimension, the current device is used.
        CadReferenceWorkspaceOption target = CurrentCadOutputIntent == CadOutputIntent.SendToSlice ? _currentSlicingTarget : null;
        if (target?.Width is not { } width || target.Depth is not { } depth || target.Height is not { } height)
            return HandStampCurrentDevice();
        return new HandStampDevice(target.SourceDisplayName ?? target.Name, width, depth, height);
    }

    private IReadOnlyList<TemplateOutputBlock> HandStampDeviceOutputBlocks(IReadOnlyDictionary<Guid, HandStampOutputFit> fits, BuildVolume volume)
    {
        List<TemplateOutputBlock> blocks = [];
        HandStampDevice device = HandStampOutputDevice();
        foreach ((Guid id, HandStampOutputFit fit) in fits)
        {
            // Only items that don't fit produce a block. The text includes the item size and the
            // volume dimensions, and the detail text appends a further message.
            if (fit.Fits) continue;
            string text = CadTexts.Format("Design.HandStamp.Output.DeviceBlock", fit.Name, HstT3(fit.Size), device.Id, HstT3([volume.Width, volume.Depth, volume.Height]));
            blocks.Add(new(id, text, text + CadTexts["Design.HandStamp.Output.DeviceBlockDetail"]));
        }
        return blocks;
    }

    internal string HandStampLastOutput(Guid instanceId, Guid itemId)
    {
        // Records are appended in output order, so the last one matching the item is the newest.
        // Any action other than "slice" or "3mf" is shown as stl.
        if (!ReadHandStampOutputs().TryGetValue(instanceId, out List<HandStampOutputRecord> records) ||
            records.LastOrDefault(r => r.ItemId == itemId) is not { } record) return null;
        return CadTexts.Format("Design.HandStamp.Output.LastValue", record.InstanceVersion, record.Revision, HandStampRuleName(record.Rule),
            CadTexts["Design.HandStamp.Output.Action." + record.Action switch { "slice" => "slice", "3mf" => "3mf", _ => "stl" }],
            record.Device.Length > 0 ? record.Device : CadTexts["Design.HandStamp.Output.DeviceUnknown"]);
    }

    private void RecordHandStampOutputs(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyList<DesktopDesignItemMesh> prepared, DesktopItemPoseSource pose, IReadOnlyCollection<Guid> recommendedItems, HandStampDevice device)
    {
        // A read-only session records nothing.
        if (_session.IsReadOnly) return;
        CadPartSetTemplateInstance[] instances = CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "craft.hand-stamp").Select(x => x.Instance).ToArray();
        List<(Guid InstanceId, HandStampOutputRecord Record)> prepared2 = [];
        // The timestamp is UTC to the second. Intents other than Export3mf and SendToSlice are
        // recorded as "stl".
        string time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), action = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl", sourcePose = pose == DesktopItemPoseSource.Assembly ? "assembly" : "edit";
        foreach (Guid id in ids)
        {
            // Ids that don't belong to a hand-stamp instance are skipped.
            CadPartSetTemplateInstance instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            CadPartSetTemplateOutput output = instance.Outputs.First(o => o.ItemId == id);
            bool recommended = recommendedItems.Contains(id);
            // Recommended items record the member pose for their role and the "out.rot" parameter.
            // Other items record the source pose and a rotation of 0.
            string pose2 = recommended ? HandStampMemberPose(instance, output.Role) : sourcePose;
            double rotation = recommended ? HandStampParameterResolver.N(instance.Parameters, "out.rot") : 0;
            // Revision defaults to 1, and the geometry fingerprint falls back to the mesh
            // fingerprint.
            prepared2.Add((instance.InstanceId, new(id, output.Role, instance.ResultVersion, output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint, instance.GeneratorVersion, pose2, rotation,
                HandStampOutputSizes(prepared)[id], device.Id, time, action)));
        }
        // With nothing to record, the extension is left untouched.
        if (prepared2.Count == 0) return;
        Dictionary<Guid, List<HandStampOutputRecord>> outputs = ReadHandStampOutputs();
        // Live ids come from all part sets of the session's current document, not just hand-stamp
        // ones. History for other instances is dropped.
        HashSet<Guid> live = [.. CadDesignSession.LocatePartSets(_session.Document).Select(x => x.Instance.InstanceId)];
        foreach (Guid stale in outputs.Keys.Where(id => !live.Contains(id)).ToArray()) outputs.Remove(stale);
        foreach ((Guid instanceId, HandStampOutputRecord record) in prepared2)
        {
            if (!outputs.TryGetValue(instanceId, out List<HandStampOutputRecord> records)) outputs[instanceId] = records = [];
            records.Add(record);
            // Keeps only the newest six records per item by removing the oldest surplus. Example:
            // with 7 records for an item, 7 - 6 = 1, so the first one is removed.
            foreach (HandStampOutputRecord old in records.Where(r => r.ItemId == record.ItemId).ToArray().Take(Math.Max(0, records.Count(r => r.ItemId == record.ItemId) - 6))) records.Remove(old);
        }
        // Writes the whole merged dictionary back, replacing the previous extension value.
        _session.SetProjectExtension(HandStampOutputsKey, HandStampOutputsPayload(outputs));
    }
}
