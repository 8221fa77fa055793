/*
 * Checks bearing-housing outputs for the CAD editor. It measures each output mesh's bounding
 * envelope against a build volume and a member size policy, and turns any failure into an output
 * block. Fits are cached under a key built from the document revision and the current output
 * settings, so BearingHousingPreparedFit returns nothing until PrepareBearingHousingOutputFits has
 * run for the same key. The output device comes from the slicing target or, failing that, the
 * preview volume. Confirmation blocks are raised when that device differs from the prepared one or
 * when condition profiles are not yet loaded. A JSON payload of output entries is trimmed until it
 * fits a byte budget.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Importing;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The cached fits are valid only while the key still equals BearingHousingOutputFitKey for the
    /// document, so any change to revision, pose settings or volume makes them stale.
    /// </summary>
    private (string Key, IReadOnlyDictionary<Guid, BearingHousingOutputFit> Fits)? _cadOutputBearingHousingFits;
    private JsonElement? BearingHousingOutputsPayload(Dictionary<Guid, List<BearingHousingOutputEntry>> records, JsonObject? manifest)
    {
        // The budget is 65536 bytes minus what _session.ProjectExtensionBytes reports for this
        // key, minus a further 8192 reserve.
        long maximum = 65536L - _session.ProjectExtensionBytes(BearingHousingOutputsKey) - 8192;
        // Each pass rebuilds and reserializes the whole payload after one trim step. The caller's
        // lists and dictionary are changed in place. Null is returned only once every record and
        // the manifest are gone.
        while (records.Count > 0 || manifest != null)
        {
            var outputs = new JsonObject();
            foreach (var (itemId, rows) in records)
                outputs[itemId.ToString("N")] = new JsonArray(rows.Select(e => (JsonNode)e.ToJson()).ToArray());
            var root = new JsonObject { ["v"] = 1, ["items"] = outputs };
            if (manifest != null) root["manifest"] = manifest.DeepClone();
            JsonElement payload = JsonSerializer.SerializeToElement(root);
            // If the counted size is within the budget, the payload is returned at once. Otherwise
            // one item is trimmed and the loop retries.
            if (DesktopProjectArchive.ExtensionCountedBytes(BearingHousingOutputsKey, payload) <= maximum) return payload;
            // Keep the newest entry for every item; drop the oldest superseded entry first.
            var victim = records.SelectMany(p => p.Value.Select((entry, index) => (itemId: p.Key, entry, index)))
                .Where(x => x.index < records[x.itemId].Count - 1 && records[x.itemId].Skip(x.index + 1).Any(later => later.Item == x.entry.Item))
                .OrderBy(x => x.entry.At ?? "", StringComparer.Ordinal).ThenBy(x => x.index).FirstOrDefault();
            // Trimming runs in three stages. First, superseded entries go, oldest At first by
            // ordinal string order, with a missing At sorted as empty. Second, the manifest is
            // dropped. Last, the whole item whose newest At is oldest is removed.
            if (victim.entry != null) records[victim.itemId].RemoveAt(victim.index);
            else if (manifest != null) manifest = null;
            else records.Remove(records.OrderBy(p => p.Value.Select(r => r.At ?? "").DefaultIfEmpty("").Max(StringComparer.Ordinal), StringComparer.Ordinal).First().Key);
        }
        return null;
    }
    private IReadOnlyList<TemplateOutputBlock> BearingHousingConditionConfirmBlocks(IReadOnlyList<Guid> ids)
    {
        var blocks = new List<TemplateOutputBlock>();
        // Only bearing-housing part sets that own at least one of the requested ids are checked.
        var suites = _session.PartSets.Where(x => x.Instance.TemplateId == "engineering-parts.bearing-housing" && x.Instance.Outputs.Any(o => ids.Contains(o.ItemId))).Select(x => x.Instance).ToArray();
        if (suites.Length == 0) return blocks;
        // The device-change block attaches to the first id, in the caller's order, that belongs to
        // any of these suites.
        Guid anchor = ids.First(id => suites.Any(s => s.Outputs.Any(o => o.ItemId == id)));
        // A prepared part is engineered for one exact device. Require Confirm when the output target later changes.
        if (_cadOutputPreparedBearingHousingDevice is { } prepared)
        {
            var current = BearingHousingOutputDevice();
            // A difference in target, name or any one of the three dimensions is enough to require
            // confirmation.
            if (current.Target != prepared.Target || current.Name != prepared.Name || current.X != prepared.X || current.Y != prepared.Y || current.Z != prepared.Z)
            {
                string message = BrhF("Design.BearingHousing.Output.DeviceChanged", prepared.Name, current.Name);
                blocks.Add(new(anchor, message, message));
            }
        }
        foreach (var suite in suites)
        {
            string reference = BearingHousingParameterResolver.T(suite.Parameters, "j03.ref");
            // Suites with no reference, or whose profile is already loaded, need no confirmation.
            // The others call WarmBearingHousing and get a pending block.
            if (reference.Length == 0 || _brhProfiles.ContainsKey(reference)) continue;
            WarmBearingHousing(suite);
            string message = BrhF("Design.BearingHousing.Output.ConditionPending", suite.SuiteName);
            // The block is attached to the suite's first output that appears in the requested ids.
            blocks.Add(new(suite.Outputs.First(o => ids.Contains(o.ItemId)).ItemId, message, message));
        }
        return blocks;
    }
    internal BearingHousingOutputDevice BearingHousingOutputDevice()
    {
        // The slicing target is used only for SendToSlice and only when width, depth and height
        // are all present.
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height })
        {
            // Identity prefers a non-empty SourceId and falls back to StableKey.
            string? raw = _currentSlicingTarget.SourceId is { Length: > 0 } id ? id : _currentSlicingTarget.StableKey;
            // A target is mapped only when exactly one available printer-profile option has the
            // same SourceId. Zero matches or several matches leave it null.
            string? target = ReferenceWorkspaceOptions.Where(o => o.Mode == CadReferenceWorkspaceMode.PrinterProfile && o.IsAvailable && o.SourceId is { Length: > 0 } && o.SourceId == _currentSlicingTarget.SourceId).ToArray() is { Length: 1 } unique ? unique[0].SourceId : null;
            // The state text tells apart a source id that maps to no profile and a target that has
            // no source id at all.
            string? state = target is not null ? null : BrhT(_currentSlicingTarget.SourceId is { Length: > 0 } ? "Design.BearingHousing.Output.DeviceUnmapped" : "Design.BearingHousing.Output.DeviceNoProfile");
            return new(new(raw, target, state), _currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, width, depth, height);
        }

        // Without a usable slicing target, the preview volume is used as a reference only, with no
        // mapped target.
        var volume = _previewBuildVolume;
        string label = PreviewPrinterDisplayName ?? BrhT("Design.BearingHousing.Output.DesignReference");
        return new(new(label, null, BrhT("Design.BearingHousing.Output.DeviceReferenceOnly")), label, volume.Width, volume.Depth, volume.Height);
    }
    internal static string BearingHousingOutputPoseKey(CadPartSetTemplateInstance instance, string role)
    {
        var spec = BearingHousingParameterResolver.Resolve(instance.Parameters, null);
        // The pose key depends on the recommended pose id that the resolved spec gives for this
        // role.
        return BearingHousingParameterResolver.ResourceKey("pose." + role + "." + BearingHousingOutput.RecommendedPose(spec, role).Id);
    }
    /// <summary>
    /// Volume dimensions use round-trip invariant formatting, so the same volume always yields the
    /// same key whatever the culture.
    /// </summary>
    private string BearingHousingOutputFitKey(CadDocument document)
        => string.Join("|", document.ProjectId.ToString("N"), document.Revision.ToString(CultureInfo.InvariantCulture), UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source, CadOutputBuildVolume.Width.ToString("R", CultureInfo.InvariantCulture), CadOutputBuildVolume.Depth.ToString("R", CultureInfo.InvariantCulture), CadOutputBuildVolume.Height.ToString("R", CultureInfo.InvariantCulture));

    private IReadOnlyDictionary<Guid, BearingHousingOutputFit> PrepareBearingHousingOutputFits(CadDocument document, IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        var bearing = new HashSet<Guid>(CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "engineering-parts.bearing-housing").SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)));
        var fits = new Dictionary<Guid, BearingHousingOutputFit>();
        foreach (var item in projected)
        {
            // Items outside bearing-housing outputs, and empty meshes, get no fit entry.
            if (!bearing.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0) continue;
            var outer = BearingHousingEnvelope.Box(item.Mesh, null); var size = BearingHousingEnvelope.SizeOf(outer);
            double shortSide = size[0], longSide = size[1];
            // Either footprint orientation is accepted, with a 1e-9 tolerance. For example, size
            // 120×200×50 in a 220×180×250 volume fails unrotated because 200 > 180, but passes
            // rotated because 120 ≤ 180 and 200 ≤ 220.
            bool fitsVolume = size[2] <= volume.Height + 1e-9 && ((shortSide <= volume.Width + 1e-9 && longSide <= volume.Depth + 1e-9)
                || (shortSide <= volume.Depth + 1e-9 && longSide <= volume.Width + 1e-9));
            fits[item.ItemId] = new(item.Name, size, fitsVolume, EngineeringSizePolicy.Check(EngineeringSizeScope.Member, item.Name, size).Ok);
        }
        // The cache is replaced here and only here, under the key for the current state.
        _cadOutputBearingHousingFits = (BearingHousingOutputFitKey(document), fits);
        return fits;
    }
    private IReadOnlyList<TemplateOutputBlock> BearingHousingSizeOutputBlocks(CadDocument document, IReadOnlyList<DesktopDesignItemMesh> meshes)
    {
        var subjects = new HashSet<Guid>(CadDesignSession.LocatePartSets(document).Where(x => x.Instance.TemplateId == "engineering-parts.bearing-housing").SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)));
        foreach (var item in document.Items ?? [])
            if (item.FrozenTemplate?.TemplateId == "engineering-parts.bearing-housing") subjects.Add(item.Id);
        var blocks = new List<TemplateOutputBlock>();
        foreach (var group in meshes.Where(m => subjects.Contains(m.ItemId) && m.Mesh.Vertices.Length != 0).GroupBy(m => m.ItemId))
        {
            // Several meshes of one item are combined by the union of their boxes before sizing.
            IReadOnlyList<double> size = BearingHousingEnvelope.SizeOf(group.Select(m => BearingHousingEnvelope.Box(m.Mesh, null)).Aggregate(BearingHousingEnvelope.Union));
            string name = group.First().Name;
            var verdict = EngineeringSizePolicy.Check(EngineeringSizeScope.Member, name, size);
            if (!verdict.Ok)
            {
                // The worst over-limit axis is reported when there is one. Otherwise the first
                // non-positive axis is used.
                var worst = verdict.WorstOver ?? verdict.NonPositive[0];
                string amount = BearingHousingEnvelope.OverText(worst.Value, verdict.WorstOver is null ? 0 : 100);
                string summary = BrhF("Design.BearingHousing.Output.SizeBlock", BrhT3(size), worst.AxisName, amount);
                blocks.Add(TemplateOutputBlockFor(group.Key, name, "BearingHousing", null, summary, summary + BrhT("Design.BearingHousing.Output.SizeBlockDetail"), false));
            }
        }
        return blocks;
    }
    internal BearingHousingOutputFit? BearingHousingPreparedFit(CadDocument document, Guid itemId)
        => _cadOutputBearingHousingFits is { } fits && fits.Key == BearingHousingOutputFitKey(document) && fits.Fits.TryGetValue(itemId, out var fit) ? fit : null;
    private IReadOnlyList<TemplateOutputBlock> BearingHousingDeviceOutputBlocks(IReadOnlyDictionary<Guid, BearingHousingOutputFit> fits, BuildVolume volume)
    {
        var blocks = new List<TemplateOutputBlock>();
        var target = BearingHousingOutputDevice();
        foreach (var (itemId, fit) in fits)
            if (!fit.Fits)
            {
                string message = BrhF("Design.BearingHousing.Output.DeviceBlock", fit.Name, BrhT3(fit.Size), target.Name, BrhT3([volume.Width, volume.Depth, volume.Height]));
                blocks.Add(new(itemId, message, message + BrhT("Design.BearingHousing.Output.DeviceBlockDetail")));
            }
        return blocks;
    }
}
