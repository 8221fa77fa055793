/*
 * Works out the bushing side of CAD output. It names the destination file of each prepared mesh
 * and expands a stored compact manifest into localized display JSON. It also packs per-item output
 * records plus the manifest into a project-extension payload trimmed to a byte budget. It produces
 * confirmation warnings when the output device changed since preparation or when fit conditions
 * are still loading. The three prepared fields hold the device, meshes and layout mode recorded
 * when output was prepared; this code only reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Device snapshot taken at preparation; a difference from the current device in target, name
    /// or X/Y/Z triggers a warning block.
    /// </summary>
    private TorviNia.Geometry.Templates.Bushing.BushingDeviceVolume? _cadOutputPreparedBushingDevice;
    private IReadOnlyList<DesktopDesignItemMesh> _cadOutputPreparedMeshes = Array.Empty<DesktopDesignItemMesh>();
    /// <summary>
    /// Only the value "separate" produces per-item file paths; any other value, including empty, is
    /// treated as merged.
    /// </summary>
    private string _cadOutputPreparedModeKey = string.Empty;

    /// <summary>
    /// Maps each prepared mesh id to the file name shown in the manifest; 3MF export names the
    /// archive plus the item, and merged STL gives every item the same file.
    /// </summary>
    private Dictionary<Guid, string> BushingOutputFileNames(
        CadOutputIntent intent,
        string? exportPath)
    {
        var names = new Dictionary<Guid, string>();
        // Sending to slice, or having no export path, yields an empty map, so no file names are
        // recorded.
        if (exportPath is null ||
            _cadOutputPreparedMeshes is not { } meshes ||
            intent == CadOutputIntent.SendToSlice)
            return names;
        var fileName = Path.GetFileName(exportPath);
        if (intent == CadOutputIntent.Export3mf)
        {
            foreach (var item in meshes)
                names[item.ItemId] = BshF("Design.Bushing.Manifest.File.3mf", fileName, item.Name);
            return names;
        }
        if (_cadOutputPreparedModeKey != "separate")
        {
            foreach (var item in meshes)
                names[item.ItemId] = BshF("Design.Bushing.Manifest.File.Merged", fileName);
            return names;
        }
        // Separate STL items go into a sibling folder, e.g. "part.stl" becomes "part-items".
        var folder = Path.GetFileNameWithoutExtension(exportPath) + "-items";
        // Case-insensitive so names differing only by case still collide, as they would on a
        // case-insensitive file system.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in meshes)
        {
            var leaf = DesktopMultiItemOutput.SafeFileName(item.Name, ".stl");
            if (!used.Add(leaf))
            {
                // On a name clash the first eight hex digits of the item id are appended; if that
                // still clashes, "-2", "-3" and so on follow until the name is unused.
                var disambiguator = item.ItemId.ToString("N")[..8];
                leaf = DesktopMultiItemOutput.SafeFileName(item.Name, $"-{disambiguator}.stl");
                for (var attempt = 2; !used.Add(leaf); attempt++)
                    leaf = DesktopMultiItemOutput.SafeFileName(item.Name, $"-{disambiguator}-{attempt}.stl");
            }
            // Joined with "/" whatever the platform, so the stored path does not depend on the OS.
            names[item.ItemId] = folder + "/" + leaf;
        }
        return names;
    }
    /// <summary>
    /// Flattens the stored per-instance layout into top-level "bom" and "files" arrays, tagging
    /// each row with its instance and turning stored codes into localized sentences.
    /// </summary>
    internal static JsonObject BushingExpandManifest(JsonObject stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var bom = new JsonArray();
        var files = new JsonArray();
        foreach (var n in stored["instances"] as JsonArray ?? [])
        {
            if (n is not JsonObject inst) continue;
            if (inst["bom"] is JsonObject row)
            {
                var copy = (JsonObject)row.DeepClone();
                copy["instance"] = inst["instance"]?.DeepClone();
                copy["name"] = inst["name"]?.DeepClone();
                bom.Add(copy);
            }
            foreach (var fn in inst["files"] as JsonArray ?? [])
            {
                if (fn is not JsonObject fl) continue;
                var copy = (JsonObject)fl.DeepClone();
                copy["instance"] = inst["instance"]?.DeepClone();
                // Instance-level fields are copied onto every file row; a key absent on the
                // instance is written as a null property, not omitted.
                foreach (var key in new[] { "template", "product", "sizePolicy",
                    "outputFitFp", "outputFitFpNote", "outputJ01",
                    "fitFp", "j01", "status", "records" })
                    copy[key] = inst[key]?.DeepClone();
                // The stored "cond" field is published under the name "outputCondition".
                copy["outputCondition"] = inst["cond"]?.DeepClone();
                copy["conditionSources"] = BushingOutputContext.T("bso.sources");
                files.Add(copy);
            }
        }
        var format = Text("fmt");
        var unexported = new JsonArray();
        // Entries lacking a string "name" are silently skipped.
        foreach (var n in stored["notExported"] as JsonArray ?? [])
            if (n is JsonObject o && o["name"] is JsonValue name &&
                name.TryGetValue<string>(out var label))
                unexported.Add(BshF("Design.Bushing.Manifest.NotExported", label));
        // Returns "" for any key that is missing or not a string, so the switches below fall
        // through to their defaults.
        string Text(string key) => (stored[key] as JsonValue)?.TryGetValue<string>(out var text) == true
            ? text ?? "" : "";
        return new JsonObject
        {
            ["t"] = Text("t"),
            ["note"] = BshT("Design.Bushing.Manifest.Note"),
            ["action"] = format switch
            {
                "slice" => BshF("Design.Bushing.Manifest.Action.Slice", Text("device")),
                "3mf" => BshT("Design.Bushing.Manifest.Action.3mf"),
                _ => BshT("Design.Bushing.Manifest.Action.Stl")
            },
            ["pose"] = Text("pose") == "rec"
                ? BshT("Design.Bushing.Manifest.Pose.Recommended")
                : BshT("Design.Bushing.Manifest.Pose.Edit"),
            ["layout"] = Text("layout") switch
            {
                "3mf" => BshT("Design.Bushing.Manifest.Layout.3mf"),
                "separate" => BshT("Design.Bushing.Manifest.Layout.Separate"),
                _ => BshT("Design.Bushing.Manifest.Layout.Merged")
            },
            ["excluded"] = BshT("Design.Bushing.Manifest.Excluded"),
            ["bom"] = bom,
            ["notExported"] = unexported,
            ["files"] = files
        };
    }
    /// <summary>
    /// Serializes the records and manifest, and while the result exceeds the budget it discards
    /// data one piece at a time and retries; the caller's lists are mutated. Returns null once
    /// nothing is left to send.
    /// </summary>
    private JsonElement? BushingOutputsPayload(
        Dictionary<Guid, List<BushingOutputEntry>> records,
        JsonObject? manifest)
    {
        var allowance = _session.ProjectExtensionBytes(BushingOutputsKey);
        // Allows 64 KiB minus what the extension already counts, minus an 8 KiB reserve; e.g. an
        // allowance of 10000 gives 65536 − 10000 − 8192 = 47344.
        var budget = 64L * 1024 - allowance - 8 * 1024;
        while (records.Count > 0 || manifest is not null)
        {
            var items = new JsonObject();
            foreach (var (id, outputs) in records)
                items[id.ToString("N")] = new JsonArray(outputs.Select(e => e.ToJson()).ToArray());
            var body = new JsonObject { ["v"] = 1, ["items"] = items };
            if (manifest is not null)
                body["manifest"] = manifest.DeepClone();
            var element = JsonSerializer.SerializeToElement(body);
            if (DesktopProjectArchive.ExtensionCountedBytes(BushingOutputsKey, element) <= budget)
                return element;
            // First to go is the oldest entry superseded by a later entry for the same Item in the
            // same list; a null At sorts as "" and so counts as oldest.
            var candidate = records
                .SelectMany(p => p.Value.Select((entry, index) => (Item: p.Key, Entry: entry, Index: index)))
                .Where(x => records[x.Item].Skip(x.Index + 1).Any(later => later.Item == x.Entry.Item))
                .OrderBy(x => x.Entry.At ?? "", StringComparer.Ordinal)
                .ThenBy(x => x.Index)
                .FirstOrDefault();
            // A default tuple has a null Entry, meaning no superseded entry remains; then the
            // manifest is dropped, and after that whole items.
            if (candidate.Entry is not null)
                records[candidate.Item].RemoveAt(candidate.Index);
            else if (manifest is not null)
                manifest = null;
            else
            {
                // Removes the item whose newest At is earliest by ordinal comparison; an empty
                // list counts as "".
                var victim = records.OrderBy(
                        p => p.Value.Select(r => r.At ?? "").DefaultIfEmpty("").Max(StringComparer.Ordinal),
                        StringComparer.Ordinal)
                    .First();
                records.Remove(victim.Key);
            }
        }
        return null;
    }
    private string BushingProcessIdText(BushingTargetDevice target) =>
        string.IsNullOrWhiteSpace(target.ProcessId) ? BshT("Design.Bushing.Output.ProcessUnconfirmed")
            : target.ProcessId;
    /// <summary>
    /// Collects warnings to show before output, each attached to an item id from the requested set.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> BushingConditionConfirmBlocks(IReadOnlyList<Guid> ids)
    {
        var blocks = new List<TemplateOutputBlock>();
        var suites = _session.PartSets.Where(x =>
                x.Instance.TemplateId == "engineering-parts.bushing" &&
                x.Instance.Outputs.Any(o => ids.Contains(o.ItemId)))
            .Select(x => x.Instance).ToArray();
        // Returns no warnings when none of the requested ids belongs to a bushing suite.
        if (suites.Length == 0) return blocks;
        // The device warning is attached to the first requested id owned by a bushing suite.
        var first = ids.First(id => suites.Any(s => s.Outputs.Any(o => o.ItemId == id)));
        if (_cadOutputPreparedBushingDevice is { } recorded)
        {
            var now = BushingOutputDevice();
            if (now.Target != recorded.Target || now.Name != recorded.Name ||
                now.X != recorded.X || now.Y != recorded.Y || now.Z != recorded.Z)
            {
                // When only the target differs, the message shows the old and new process ids; any
                // change to name or size reports a device change instead.
                var message = now.Name == recorded.Name && now.X == recorded.X &&
                    now.Y == recorded.Y && now.Z == recorded.Z
                    ? BshF("Design.Bushing.Output.ProcessChanged",
                        BushingProcessIdText(recorded.Target), BushingProcessIdText(now.Target))
                    : BshF("Design.Bushing.Output.DeviceChanged", recorded.Name, now.Name);
                blocks.Add(new(first, message, message));
            }
        }
        // When the fit source is readable but profiles are not loaded yet, each suite with a
        // non-blank J01 profile reference starts warming and gets a pending-condition warning.
        if (_bshFitSource.Status.CanRead && _bshProfiles is null)
            foreach (var suite in suites.Where(s =>
                         BushingParameterResolver.T(s.Parameters, "fit.j01ProfileRef").Trim().Length > 0))
            {
                WarmBushing(suite);
                var warning = BshF("Design.Bushing.Output.ConditionPending", suite.SuiteName);
                blocks.Add(new(suite.Outputs.First(o => ids.Contains(o.ItemId)).ItemId, warning, warning));
            }
        return blocks;
    }
    internal static string BushingOutputPoseKey(CadPartSetTemplateInstance instance) =>
        BushingParameterResolver.ResourceKey(
            "pose." + BushingParameterResolver.Pose(instance.Parameters));
    /// <summary>
    /// Reverses the pose key: keys with the pose prefix map to a pose name, and any other key is
    /// looked up as plain resource text.
    /// </summary>
    internal static string BushingOutputPoseText(string key) =>
        key.StartsWith(BushingParameterResolver.ResourceKey("pose."), StringComparison.Ordinal)
            ? BushingPoseName(key[BushingParameterResolver.ResourceKey("pose.").Length..])
            : BshT(key);
    internal static CadPartSetTemplateInstance? BushingSuiteOf(CadDocument document, Guid itemId) =>
        CadDesignSession.LocatePartSets(document).FirstOrDefault(x =>
            x.Instance.TemplateId == "engineering-parts.bushing" &&
            x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
    /// <summary>
    /// Cache key for fit results; a change of project, revision, pose choice, output use or build
    /// volume yields a new key, and "R" keeps distinct volume sizes distinct.
    /// </summary>
    private string BushingOutputFitKey(CadDocument document) =>
        string.Join("|", document.ProjectId.ToString("N"), document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            CadOutputBuildVolume.Width.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Depth.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Height.ToString("R", CultureInfo.InvariantCulture));
}
