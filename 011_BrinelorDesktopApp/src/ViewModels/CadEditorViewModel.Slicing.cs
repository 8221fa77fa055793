/*
 * Computes, caches and records the print-related output facts of items owned by craft.stencil
 * template instances. PrepareStencilOutputFits measures each projected Stencil mesh against the
 * build volume and caches the results under a key from StencilOutputFitKey.
 * StencilOutputStatusLine reads a cached fit only while that key still matches.
 * StencilDeviceOutputBlocks and StencilIdentityOutputBlocks turn oversized items and instance
 * problems into output blocks. RecordStencilOutputs appends per-item records to the project
 * extension, and ReadStencilOutputs parses it back, skipping malformed rows, for StencilLastOutput
 * and for the next write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// f31 R15 / US-211..US-212: Stencil's own output facts and messages.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Project fact for every slicer-effective path. `items` keeps a bounded FIFO per
    /// live Stencil instance and item; `g` is the Stencil generator version, not the
    /// application version.
    /// </summary>
    internal const string StencilOutputsKey = "f31.outputs";
    /// <summary>
    /// Null until PrepareStencilOutputFits first runs. Nothing clears it; a stale entry is ignored
    /// because readers compare its key with a freshly built StencilOutputFitKey.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, StencilOutputFit> Fits)? _cadOutputStencilFits;

    /// <summary>
    /// The Stencil-specific slicing status. Uses the last prepared fit of the item while
    /// it still matches the document and build volume.
    /// </summary>
    private string StencilOutputStatusLine(CadDocument document, StencilStatus status, Guid itemId)
    {
        // Three cases: a cached fit for this item under the current key gives ok or out. Without
        // one, recommended pose plus manufacturing use gives the status's own mfg text. Anything
        // else reads as unknown.
        var reading = _cadOutputStencilFits is { } cached
                      && cached.Key == StencilOutputFitKey(document)
                      && cached.Fits.TryGetValue(itemId, out var fit)
            ? StencilResolve(StencilParameterResolver.ResourceKey(fit.Fits ? "st.ok" : "st.out"), StencilParameterResolver.StateWord(fit.Fits ? "ok" : "out"))
            : UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
                ? StencilStatusText(status, "mfg")
                : StencilResolve(StencilParameterResolver.ResourceKey("st.unknown"), StencilParameterResolver.StateWord("unknown"));
        // The listed facets come first, then the separator and the manufacturing-layer item
        // reading.
        return StencilStatusLine(status, ["geom", "content", "conn", "reach", "path", "paper"]) + UiTexts["Design.Stencil.Arg.ReadingSeparator"]
               + UiTexts.Format("Design.Stencil.Status.Item",
                   StencilResolve(StencilParameterResolver.ResourceKey("lay.short.mfg"), StencilParameterResolver.LayerName("mfg", true)),
                   reading);
    }

    /// <summary>
    /// Any change to project, revision, pose flag, output use, pose source or build volume yields a
    /// different key, which invalidates the cached fits. "R" formatting keeps volumes that differ
    /// only in late digits distinct.
    /// </summary>
    private string StencilOutputFitKey(CadDocument document)
    {
        var volume = CadOutputBuildVolume;
        return string.Join("|",
            document.ProjectId.ToString("N"),
            document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose,
            ItemOutputUse,
            SelectedCadItemPoseSource?.Source,
            volume.Width.ToString("R", CultureInfo.InvariantCulture),
            volume.Depth.ToString("R", CultureInfo.InvariantCulture),
            volume.Height.ToString("R", CultureInfo.InvariantCulture));
    }

    private IReadOnlyDictionary<Guid, StencilOutputFit> PrepareStencilOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        // Ids of every output item owned by a craft.stencil instance; projected meshes outside
        // this set are ignored.
        var stencilItems = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "craft.stencil")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId))
            .ToHashSet();
        var result = new Dictionary<Guid, StencilOutputFit>();
        foreach (var item in projected)
        {
            // Non-Stencil items and empty meshes get no entry, so their status line falls back to
            // the mfg or unknown reading.
            if (!stencilItems.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0) continue;
            var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
            var size = new[] {max.X - min.X, max.Y - min.Y, max.Z - min.Z};
            // Height must fit, while the footprint may fit either way round on the bed, with a
            // 1e-6 tolerance. Example: size 250×180×10 in volume 200×260×250 fails the direct
            // check (250 > 200) but passes rotated (250 ≤ 260, 180 ≤ 200), so it fits.
            var fits = size[2] <= volume.Height + 0.000001
                       && (size[0] <= volume.Width + 0.000001 && size[1] <= volume.Depth + 0.000001
                           || size[0] <= volume.Depth + 0.000001 && size[1] <= volume.Width + 0.000001);
            result[item.ItemId] = new StencilOutputFit(item.Name, size, fits);
        }
        // The whole cache is replaced on each call, keyed to the document state at this moment.
        _cadOutputStencilFits = (StencilOutputFitKey(document), result);
        return result;
    }

    /// <summary>
    /// Only selected outputs of instances that have a problem are blocked. The same reason text
    /// serves as both message and detail.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> StencilIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "craft.stencil"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (outputs.Length == 0) continue;
            // A save problem takes precedence. A current problem is used only when there is none,
            // and it is wrapped in the IdentityBlocked text.
            var reason = StencilSaveProblemText(instance)
                         ?? (StencilCurrentProblemText(instance) is {} currentProblem
                            ? CadTexts.Format("Design.Stencil.Output.IdentityBlocked", currentProblem)
                            : null);
            if (reason is null) continue;
            foreach (var output in outputs)
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "Stencil", instance.ResultVersion, reason, reason, false));
        }
        return blocks;
    }

    /// <summary>
    /// Corrupt output facts are not evidence because their schema cannot be named.
    /// Rows with unsafe areas, unknown representations, or nonsensical counts are
    /// discarded rather than displayed as facts about the current stroke.
    /// </summary>
    internal Dictionary<Guid, List<StencilOutputRecord>> ReadStencilOutputs()
    {
        var result = new Dictionary<Guid, List<StencilOutputRecord>>();
        // A missing extension, a non-object root, or a non-object items member yields an empty
        // dictionary rather than an error.
        if (_session.GetProjectExtension(StencilOutputsKey) is not
            {
                ValueKind: JsonValueKind.Object
            } root
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var property in items.EnumerateObject())
        {
            // Keys must be 32-digit "N" Guids and values arrays; other properties are skipped
            // silently.
            if (!Guid.TryParseExact(property.Name, "N", out var instanceId)
                || property.Value.ValueKind != JsonValueKind.Array)
                continue;
            var records = new List<StencilOutputRecord>();
            foreach (var entry in property.Value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string field reads as an empty string.
                string Text(string name) => entry.TryGetProperty(name, out var value)
                                            && value.ValueKind == JsonValueKind.String
                    ? value.GetString()!
                    : "";
                // Null unless the value is an Int32 of at least min, so "iv" needs ≥ 1 while "v"
                // and "g" accept 0.
                int? Count(string name, int min) => entry.TryGetProperty(name, out var value)
                                                    && value.ValueKind == JsonValueKind.Number
                                                    && value.TryGetInt32(out var n) && n >= min
                    ? n
                    : null;
                // Absent "s" becomes an empty array, which is accepted. A non-array becomes null,
                // which is rejected below. Non-finite or non-numeric elements become NaN.
                var size = entry.TryGetProperty("s", out var sizeValue)
                    ? sizeValue.ValueKind == JsonValueKind.Array
                      ? sizeValue.EnumerateArray()
                          .Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var value)
                                       && double.IsFinite(value)
                              ? value
                              : double.NaN)
                          .ToArray()
                      : null
                    : Array.Empty<double>();
                // Only an empty or three-element size with all finite values survives. Lengths
                // such as 2 or 4, and any NaN, drop the row.
                if (size is not (null or [] or [_, _, _])
                    || size is not null && !size.All(double.IsFinite)) continue;
                // Item id, instance version, revision, generator and a non-null size are all
                // required; any failure drops only this row.
                if (!Guid.TryParseExact(Text("i"), "N", out var itemId)
                    || Count("iv", 1) is not { } instanceVersion
                    || Count("v", 0) is not { } revision
                    || Count("g", 0) is not { } generator
                    || size is null) continue;
                // A missing or non-finite "o" falls back to 0 degrees.
                var origin = entry.TryGetProperty("o", out var originValue)
                             && originValue.ValueKind == JsonValueKind.Number
                             && originValue.TryGetDouble(out var originAngle) && double.IsFinite(originAngle)
                    ? originAngle
                    : 0.0;
                // Tick/printer names are labels and belong to the record's own occurrence. A
                // failed occurrence stops later FIFO writes; it must not wipe successful
                // earlier triplets or split the group under a different current label.
                records.Add(new StencilOutputRecord(itemId, Text("r"), instanceVersion, revision,
                    Text("m"), generator, Text("p"), origin, size, Text("d"), Text("t"), Text("a")));
            }
            // An instance whose rows were all rejected still appears, with an empty list.
            result[instanceId] = records;
        }
        return result;
    }

    /// <summary>
    /// Prepared CAD output deserves a drawer diagnostic when the currently selected
    /// Slice target is not the same physical device.
    /// </summary>
    private StencilDevice StencilOutputDevice()
    {
        // The slice target's device is used only when sending to slice and the target reports all
        // three dimensions. Its display name is preferred over its name. Otherwise the device
        // comes from StencilCurrentDevice.
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            && _currentSlicingTarget is
            {
                Width: {} width, Depth: {} depth, Height: {} height
            })
            return new StencilDevice(_currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, width, depth, height);
        return StencilCurrentDevice();
    }

    private IReadOnlyList<TemplateOutputBlock> StencilDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, StencilOutputFit> fits,
        BuildVolume volume)
    {
        var result = new List<TemplateOutputBlock>();
        var device = StencilOutputDevice();
        // Only items that do not fit produce a block. The message shows the item size and the
        // volume in width, depth, height order.
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits) continue;
            // A placement outside the currently edited device is deliberate and remains a
            // slicing diagnostic; the output must not pretend it is printable elsewhere.
            var problem = CadTexts.Format("Design.Stencil.Output.DeviceBlock", fit.Name,
                StcT3(fit.Size), device.Id, StcT3([volume.Width, volume.Depth, volume.Height]));
            result.Add(new TemplateOutputBlock(itemId, problem, problem + CadTexts["Design.Stencil.Output.DeviceBlockDetail"]));
        }
        return result;
    }

    /// <summary>
    /// Returns null when the instance or item has no record. Otherwise it uses the last matching
    /// record, which is the newest because RecordStencilOutputs appends.
    /// </summary>
    internal string? StencilLastOutput(Guid instanceId, Guid itemId)
    {
        if (!ReadStencilOutputs().TryGetValue(instanceId, out var records)
            || records.LastOrDefault(r => r.ItemId == itemId) is not { } r) return null;
        // Action values other than slice and 3mf are shown as stl.
        var action = r.Action switch
        {
            "slice" => "slice",
            "3mf" => "3mf",
            _ => "stl"
        };
        return CadTexts.Format("Design.Stencil.Output.LastValue",
            r.InstanceVersion,
            r.Revision,
            StencilRuleName(r.Rule),
            CadTexts["Design.Stencil.Output.Action." + action],
            r.Device.Length > 0 ? r.Device : CadTexts["Design.Stencil.Output.DeviceUnknown"]);
    }

    /// <summary>
    /// Writes one FIFO fact per Stencil-owned output item unless the session is read-only.
    /// </summary>
    private void RecordStencilOutputs(
        CadDocument document,
        IReadOnlyList<Guid> ids,
        CadOutputIntent intent,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        DesktopItemPoseSource pose,
        IReadOnlyCollection<Guid> recommendedItems,
        StencilDevice device)
    {
        // A read-only session records nothing and leaves the extension untouched.
        if (_session.IsReadOnly) return;
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "craft.stencil")
            .Select(x => x.Instance).ToArray();
        var records = new List<(Guid Instance, StencilOutputRecord Record)>();
        // UTC time to the second in invariant culture, so stored stamps do not depend on the
        // user's locale.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Export3mf maps to 3mf and SendToSlice to slice; every other intent is stored as stl.
        var action = intent == CadOutputIntent.Export3mf
            ? "3mf"
            : intent == CadOutputIntent.SendToSlice
                ? "slice"
                : "stl";
        var loadedPose = pose == DesktopItemPoseSource.Assembly
            ? "assembly"
            : "edit";

        // Takes the first non-empty prepared mesh for the item. It returns an empty array when
        // there is none, a size ReadStencilOutputs accepts.
        double[] PreparedSize(Guid itemId)
        {
            foreach (var item in prepared)
            {
                if (item.ItemId != itemId || item.Mesh.Vertices.Length == 0) continue;
                var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
                return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
            }
            return [];
        }

        foreach (var id in ids)
        {
            // Ids not owned by any Stencil instance in this document are skipped.
            var instance = instances.FirstOrDefault(s => s.Outputs.Any(o => o.ItemId == id));
            if (instance is null) continue;
            var output = instance.Outputs.First(o => o.ItemId == id);
            // FIFO records the pose actually written to the exported artefact. The
            // default recommended pose is not allowed to masquerade as the unedited
            // assembly placement merely because the stored transform is still near-zero.
            var itemPose = recommendedItems.Contains(id) ? StencilMemberPose(instance, output.Role) : loadedPose;
            var origin = recommendedItems.Contains(id) ? StencilParameterResolver.N(instance.Parameters, "out.rot") : 0.0;
            // A missing output revision is stored as 1, and the geometry fingerprint falls back to
            // the mesh fingerprint.
            records.Add((instance.InstanceId, new StencilOutputRecord(
                id, output.Role, instance.ResultVersion, output.Revision ?? 1,
                output.GeometryFingerprint ?? output.MeshFingerprint, instance.GeneratorVersion,
                itemPose, origin, PreparedSize(id),
                device.Id, timestamp, action)));
        }
        // No qualifying item means no extension write.
        if (records.Count == 0) return;

        // The existing facts are re-read, so rows the reader rejects are dropped when the payload
        // is rewritten.
        var current = ReadStencilOutputs();
        // Liveness is checked against the session's document, not the document parameter. Entries
        // for instances no longer present are pruned on every write.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var stale in current.Keys.Where(key => !live.Contains(key)).ToArray()) current.Remove(stale);
        foreach (var (instance, record) in records)
        {
            if (!current.TryGetValue(instance, out var list)) current[instance] = list = [];
            list.Add(record);
            // Keep only the newest six records of this item within its occurrence.
            var matching = list.Where(r => r.ItemId == record.ItemId).ToArray();
            // After appending, only this item's newest six records stay. With seven matches,
            // Take(1) removes the oldest. Records of other items in the same list are untouched.
            foreach (var old in matching.Take(Math.Max(0, matching.Length - 6))) list.Remove(old);
        }

        // The whole pruned dictionary is written back, replacing the previous payload.
        _session.SetProjectExtension(StencilOutputsKey, StencilOutputsPayload(current));
    }
}
