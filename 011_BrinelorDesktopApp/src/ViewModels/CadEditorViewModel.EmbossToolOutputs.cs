/*
 * Builds the per-item notes, status lines and output blocks for embossed-tool parts and reads back
 * the record of earlier outputs. EmbossToolOutputNote joins several pieces for one output item. It
 * combines fingerprint, pose, evaluator status and evidence, advice, the selection state and the
 * last stored output record. PrepareEmbossToolOutputFits measures projected meshes against the
 * build volume and caches the result under a key built from document and output settings.
 * EmbossToolOutputStatusLine reuses that cache only while the key still matches.
 * ReadEmbossToolOutputs parses the project extension JSON that EmbossToolLastOutput reports from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cached build-volume fit per output item, paired with the EmbossToolOutputFitKey string that
    /// was current when it was computed; stale when the key no longer matches.
    /// </summary>
    private (string DocumentKey, IReadOnlyDictionary<Guid, EmbossToolOutputFit> Fits)? _cadOutputEmbossToolFits;

    internal string EmbossToolOutputNote(CadDocument document, Guid itemId)
    {
        // Historic geometry that is no longer valid gets the fixed historic text and skips all
        // evaluation below.
        if (EmbossToolHistoricGeometryInvalid(document, itemId))
            return EmbossToolHistoricText();
        // Takes the first emboss-tool part that lists this item among its outputs; an item that
        // belongs to no such part gets no note.
        var part = CadDesignSession.LocatePartSets(document).FirstOrDefault(x =>
            x.Instance.TemplateId == "craft.emboss-tool"
            && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (part == null)
            return null;
        var output = part.Outputs.First(o => o.ItemId == itemId);
        // Prefers the first 8 characters of the geometry fingerprint; otherwise uses up to 8 of
        // the mesh fingerprint, so a mesh fingerprint "abc" is shown whole.
        var fingerprint = output.GeometryFingerprint is { Length: >= 8 } g
            ? g[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = EmbossToolOutputDevice();
        // TryCached gives null on a cache miss; the note then shows the pending-evidence text and
        // WarmEmbossTool is called with the same part and device.
        var model = EmbossToolEvaluator.TryCached(EmbossToolSavedInputs(part), device);
        if (model is null)
            WarmEmbossTool(part, device);
        var pendingEvidence = EmtT("Design.EmbossTool.Output.EvidencePending");
        var outputStatus = model?.Status is { } outputStatusValue
            ? EmbossToolOutputStatusLine(document, outputStatusValue, itemId)
            : pendingEvidence;
        // Evidence clauses follow the order of EvidenceKinds, and kinds with no entry in the model
        // are dropped.
        var evidence = model is null
            ? pendingEvidence
            : string.Join(EmtT("Design.EmbossTool.Arg.ClauseSeparator"),
                EmbossToolTemplateDefinition.EvidenceKinds
                    .Select(k => model.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => EmbossToolEvidenceText(r!, true)));
        // The recommended pose is shown only when it is enabled and the output use is
        // manufacturing; otherwise the text names the pose source and the member's own pose.
        var pose = UseRecommendedPrintPose
                   && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? EmbossToolPoseText(part, output.Role)
            : EmtF("Design.EmbossTool.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                EmbossToolPoseName(output.Role, EmbossToolMemberPose(part, output.Role)));
        var text = EmtF("Design.EmbossTool.Output.Member",
            EmbossToolRoleName(output.Role), output.Revision ?? 1, fingerprint,
            EmbossToolRuleName(part.GeneratorVersion), pose, outputStatus, evidence);
        var sep = EmtT("Design.EmbossTool.Arg.ClauseSeparator");
        // Advice is appended only for drawable models that have a recommended entry for this role.
        if (model is { Drawable: true } && EmbossToolAdviceText(model, output.Role) is { } advice)
            text += sep + advice;
        text += sep + EmbossToolDetail(part) + sep + EmtT("Design.EmbossTool.Output.RefsNotOutput");
        // Roles of this part's outputs that are currently selected in the output choice list.
        var selectedRoles = part.Outputs
            .Where(o => _cadOutputChoices.Any(c => c.Id == o.ItemId && c.IsSelected))
            .Select(o => o.Role)
            .ToArray();
        // The hardware phrase is added whenever the part has more than one output. The partial
        // phrase is added only when some, but not all, outputs are selected, listing their roles
        // joined by "、".
        if (part.Outputs.Count > 1)
        {
            if (selectedRoles.Length != 0 && selectedRoles.Length < part.Outputs.Count)
                text += sep + EmbossToolPhraseText("out.partial",
                    [string.Join("、", selectedRoles.Select(EmbossToolTemplateDefinition.RoleName))]);
            text += sep + EmbossToolPhraseText("out.hardware", []);
        }
        // The last stored output record, if any, is appended after a clause separator.
        var stack = EmbossToolLastOutput(part.InstanceId, itemId);
        return stack is null ? text : text + EmtT("Design.EmbossTool.Arg.ClauseSeparator") + stack;
    }

    /// <summary>
    /// Uses the first advice entry marked Recommended for the role, formatting its overhang and bed
    /// values as millimetres.
    /// </summary>
    internal string? EmbossToolAdviceText(EmbossToolEvaluation model, string role)
    {
        var advice = EmbossToolAdviceOf(model, role).FirstOrDefault(a => a.Recommended);
        if (advice is null)
            return null;
        return EmtF("Design.EmbossTool.Output.Advice",
            EmbossToolPoseName(role, advice.Pose), EmtMm(advice.Overhang), EmtMm(advice.Bed));
    }

    private string EmbossToolOutputStatusLine(
        CadDocument document,
        EmbossToolStatus status,
        Guid itemId)
    {
        // Cached fits win only if their key matches this document's current key and hold the item.
        // With no usable fit, the state is "unknown" unless the recommended pose is in use for
        // manufacturing, in which case the evaluator status supplies it.
        var fitState = _cadOutputEmbossToolFits is { } fits
            && fits.DocumentKey == EmbossToolOutputFitKey(document)
            && fits.Fits.TryGetValue(itemId, out var cadFit)
            ? EmbossToolResolve(
                EmbossToolParameterResolver.ResourceKey(cadFit.Fits ? "st.ok" : "st.out"),
                EmbossToolParameterResolver.StateWord(cadFit.Fits ? "ok" : "out"))
            : !UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing
                ? EmbossToolResolve(
                    EmbossToolParameterResolver.ResourceKey("st.unknown"),
                    EmbossToolParameterResolver.StateWord("unknown"))
                : EmbossToolStatusText(status, "mfg");
        return EmbossToolStatusLine(status, EmbossToolParameterResolver.StatusLineLayers)
            + EmtT("Design.EmbossTool.Arg.ReadingSeparator")
            + EmtF("Design.EmbossTool.Status.Item",
                EmbossToolResolve(
                    EmbossToolParameterResolver.ResourceKey("lay.short.mfg"),
                    EmbossToolParameterResolver.LayerName("mfg", true)),
                fitState);
    }

    /// <summary>
    /// Any change to project, revision, pose settings, output use or build dimensions yields a
    /// different key. The "R" format keeps the doubles round-trippable, so the cached fits are then
    /// ignored.
    /// </summary>
    private string EmbossToolOutputFitKey(CadDocument document)
    {
        var build = CadOutputBuildVolume;
        return string.Join("|",
            document.ProjectId.ToString("N"),
            document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose,
            ItemOutputUse,
            SelectedCadItemPoseSource?.Source,
            build.Width.ToString("R", CultureInfo.InvariantCulture),
            build.Depth.ToString("R", CultureInfo.InvariantCulture),
            build.Height.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Only emboss-tool output items with at least one vertex are measured; the result replaces the
    /// cached fits together with the current key.
    /// </summary>
    private IReadOnlyDictionary<Guid, EmbossToolOutputFit> PrepareEmbossToolOutputFits(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        BuildVolume volume)
    {
        var outputIds = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "craft.emboss-tool")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var fits = new Dictionary<Guid, EmbossToolOutputFit>();
        foreach (var item in projected)
        {
            if (!outputIds.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0)
                continue;
            var (min, max) = TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(item.Mesh);
            var dx = max.X - min.X;
            var dy = max.Y - min.Y;
            var dz = max.Z - min.Z;
            // Height must fit, and the footprint may fit in either orientation, with 1e-6
            // tolerance. For example, an item 190×215 in a 220×200 volume fails as-is but fits
            // rotated (190≤200, 215≤220).
            var fitsVolume = dz <= volume.Height + 1e-6
                && ((dx <= volume.Width + 1e-6 && dy <= volume.Depth + 1e-6)
                    || (dx <= volume.Depth + 1e-6 && dy <= volume.Width + 1e-6));
            fits[item.ItemId] = new EmbossToolOutputFit(item.Name, new[] { dx, dy, dz }, fitsVolume);
        }
        _cadOutputEmbossToolFits = (EmbossToolOutputFitKey(document), fits);
        return fits;
    }

    /// <summary>
    /// Yields one blocking entry per selected output of each emboss-tool part that has a problem;
    /// parts with no selected outputs are skipped.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> EmbossToolIdentityOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var instance in _session.PartSets.Where(x => x.Instance.TemplateId == "craft.emboss-tool"))
        {
            var part = instance.Instance;
            var selectedOutputs = part.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            if (selectedOutputs.Length == 0)
                continue;
            // A save problem blocks directly. Without one, a current-input problem is wrapped in
            // the identity-blocked text, and a part with neither produces no blocks.
            var materializationError = EmbossToolSaveProblemText(part);
            if (materializationError is null)
            {
                var currentInputError = EmbossToolCurrentProblemText(part);
                if (currentInputError is null)
                    continue;
                materializationError = EmtF("Design.EmbossTool.Output.IdentityBlocked", currentInputError);
            }
            foreach (var output in selectedOutputs)
            {
                blocks.Add(TemplateOutputBlockFor(output.ItemId, output.Name, "EmbossTool", part.ResultVersion,
                    materializationError, materializationError, false));
            }
        }
        return blocks;
    }

    /// <summary>
    /// Returns an empty map when the extension is absent, not an object, or lacks an "items"
    /// object. Keys must be GUIDs in "N" format and values arrays; other properties are skipped.
    /// </summary>
    internal Dictionary<Guid, List<EmbossToolOutputRecord>> ReadEmbossToolOutputs()
    {
        var result = new Dictionary<Guid, List<EmbossToolOutputRecord>>();
        var raw = _session.GetProjectExtension(EmbossToolOutputsKey);
        if (raw is not { ValueKind: JsonValueKind.Object } || !raw.Value.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var property in items.EnumerateObject())
        {
            if (!Guid.TryParseExact(property.Name, "N", out var itemId))
                continue;
            if (property.Value.ValueKind != JsonValueKind.Array) continue;
            var records = new List<EmbossToolOutputRecord>();
            foreach (var entry in property.Value.EnumerateArray())
            {
                // Text yields "" for a missing or non-string field. Count yields null unless the
                // field is an Int32 at least min.
                string? Text(string name) => entry.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "" : "";
                int? Count(string name, int min) => entry.TryGetProperty(name, out var e)
                    && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) && n >= min ? n : null;
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // A missing "s" becomes an empty size. An array is kept only if it has 0 or 3
                // finite numbers, so [10, "x", 5] or [1, 2] give null and drop the record.
                double[]? size = !entry.TryGetProperty("s", out var s) ? Array.Empty<double>()
                    : s.ValueKind == JsonValueKind.Array
                        ? System.Linq.Enumerable.Select(s.EnumerateArray(), x =>
                            x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) && double.IsFinite(d)
                                ? d : double.NaN).ToArray()
                        is var parsed && parsed.Length is 0 or 3 && System.Linq.Enumerable.All(parsed, double.IsFinite)
                            ? parsed : null
                        : null;
                // A record needs a GUID "i", an "iv" of at least 1, and non-negative "v" and "g";
                // otherwise it is skipped silently.
                if (!Guid.TryParseExact(Text("i"), "N", out var instanceId) || Count("iv", 1) is not { } version
                    || Count("v", 0) is not { } outputRevision || Count("g", 0) is not { } generation || size is null)
                    continue;
                // A missing or non-finite "o" angle defaults to 0.
                var outputAngle = entry.TryGetProperty("o", out var o) && o.ValueKind == JsonValueKind.Number
                    && o.TryGetDouble(out var value) && double.IsFinite(value) ? value : 0;
                records.Add(new EmbossToolOutputRecord(
                    instanceId,
                    Text("r") ?? "",
                    version,
                    outputRevision,
                    Text("m") ?? "",
                    generation,
                    Text("p") ?? "",
                    outputAngle,
                    size,
                    Text("d") ?? "",
                    Text("t") ?? "",
                    Text("a") ?? ""));
            }
            result[itemId] = records;
        }
        return result;
    }

    /// <summary>
    /// When sending to slice and the slicing target has all three dimensions, that target becomes
    /// the device, named by its source display name or else its name. Otherwise the current device
    /// is used.
    /// </summary>
    private EmbossToolDevice EmbossToolOutputDevice()
        => CurrentCadOutputIntent == CadOutputIntent.SendToSlice
           && _currentSlicingTarget is { Width: { } w, Depth: { } d, Height: { } h }
            ? new EmbossToolDevice(_currentSlicingTarget.SourceDisplayName ?? _currentSlicingTarget.Name, w, d, h)
            : EmbossToolCurrentDevice();

    /// <summary>
    /// Adds one block per measured item that does not fit the volume; the detail text is the short
    /// text plus a fixed suffix.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> EmbossToolDeviceOutputBlocks(
        IReadOnlyDictionary<Guid, EmbossToolOutputFit> fits,
        BuildVolume volume)
    {
        var deviceBlocks = new List<TemplateOutputBlock>();
        var device = EmbossToolOutputDevice();
        foreach (var (itemId, fit) in fits)
        {
            if (fit.Fits) continue;
            var text = EmtF("Design.EmbossTool.Output.DeviceBlock", fit.Name, EmtT3(fit.Size), device.Id,
                EmtT3(new[] { volume.Width, volume.Depth, volume.Height }));
            deviceBlocks.Add(new TemplateOutputBlock(itemId, text, text + EmtT("Design.EmbossTool.Output.DeviceBlockDetail")));
        }

        return deviceBlocks;
    }

    /// <summary>
    /// Rereads the extension on every call, looks up the list under instanceId and takes the last
    /// record whose ItemId matches.
    /// </summary>
    internal string? EmbossToolLastOutput(Guid instanceId, Guid itemId)
    {
        var outputs = ReadEmbossToolOutputs();
        if (!outputs.TryGetValue(instanceId, out var list)
            || list.LastOrDefault(r => r.ItemId == itemId) is not { } record)
            return null;
        var rule = EmbossToolRuleName(record.Rule);
        // Actions other than "slice" and "3mf" are labelled as STL, and an empty device name shows
        // the unknown-device text.
        return EmtF("Design.EmbossTool.Output.LastValue", record.InstanceVersion, record.Revision, rule,
            EmtT("Design.EmbossTool.Output.Action." + (record.Action switch
            {
                "slice" => "slice",
                "3mf" => "3mf",
                _ => "stl"
            })),
            record.Device.Length > 0 ? record.Device : EmtT("Design.EmbossTool.Output.DeviceUnknown"));
    }
}
