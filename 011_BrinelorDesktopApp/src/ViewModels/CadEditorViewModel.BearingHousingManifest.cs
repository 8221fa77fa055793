/*
 * Builds the JSON manifest that describes an export of bearing-housing parts, or returns null when
 * no bearing-housing instance contributes a file. File names are worked out first, then each
 * bearing-housing part-set instance that owns an exported item is evaluated, and its exported
 * outputs are split by pose into at most two groups. Each group gets its own output context and
 * becomes one instance entry with one file row per usable member. Output choices that were not
 * exported are then listed, and everything is wrapped in a top-level object that records the
 * format, pose, layout and device.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

// The bearing-housing output manifest that RecordBearingHousingOutputs (CadEditorViewModel.BearingHousingOutputs.cs) stores with its records, in the form of
// BushingManifestFor (+Bushing.cs) over 016's BearingHousingOutputContext.ManifestFile / ManifestBom.
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Builds the export manifest for the bearing-housing part-set instances that own one of the
    /// exported items, one file row per exported member; returns null when no instance qualifies.
    /// </summary>
    private JsonObject? BearingHousingManifestFor(
        CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent,
        IReadOnlyCollection<Guid> recommendedItems, BearingHousingOutputDevice device,
        string? exportPath, DateTimeOffset at)
    {
        // Names are computed once for the whole export; an item with no entry in this map gets the
        // localized slice caption in its file row.
        var fileNames = BearingHousingOutputFileNames(intent, exportPath);
        var instances = new JsonArray();
        // Becomes true once any recommended-pose group is written, and it never resets; it decides
        // whether the top-level "pose" is "rec" or "edit".
        var anyRecommended = false;
        foreach (var located in CadDesignSession.LocatePartSets(document)
                     .Where(l => l.Instance.TemplateId == "engineering-parts.bearing-housing"))
        {
            var instance = located.Instance;
            // An instance counts only when at least one of its outputs is among the exported ids.
            var mine = instance.Outputs.Where(o => ids.Contains(o.ItemId)).ToArray();
            if (mine.Length == 0) continue;
            // A saved model is reused when present; otherwise the parameters are evaluated afresh
            // with Store off so that building the manifest writes nothing.
            var evaluation = BearingHousingSavedModel(instance)
                ?? BearingHousingEvaluator.Evaluate(
                    BearingHousingInputsFor(instance.Parameters, null,
                        _brhProfiles.GetValueOrDefault(BearingHousingParameterResolver.T(instance.Parameters, "j03.ref")))
                    with { Store = false });
            // An instance that cannot be drawn, or that has no product, adds nothing to the
            // manifest.
            if (!evaluation.Drawable || evaluation.Product is null) continue;
            // Members are grouped by pose like the records: each group has its own output context.
            foreach (var group in mine.GroupBy(o => recommendedItems.Contains(o.ItemId)))
            {
                // The key is true for items in the recommended set, so the bool grouping gives at
                // most two groups, and so at most two instance entries per instance. Each group's
                // context is built from the roles of that group only.
                var context = BearingHousingOutputContextFor(instance, [.. group.Select(o => o.Role)],
                    group.Key, device, document);
                // The pattern also rejects a null context, so the group is skipped either way.
                if (context is not { CanExport: true }) continue;
                anyRecommended |= group.Key;
                var files = new JsonArray();
                BearingHousingManifestFile? first = null;
                foreach (var output in group)
                {
                    // A member is left out when the context has no member for its role or the
                    // evaluation has no envelope for it.
                    if (context.Member(output.Role) is null || evaluation.MemberEnvelope(output.Role) is not { } member) continue;
                    // An output with no revision is recorded as revision 1.
                    var file = BearingHousingOutputContext.ManifestFile(evaluation.Spec, context, output.Role,
                        evaluation.Product, member, instance.SuiteName, instance.ResultVersion,
                        output.Revision ?? 1, instance.GeneratorVersion, evaluation.Status.ProjectLine,
                        evaluation.RecordFacts);
                    // The first row written supplies every instance-level field below, such as
                    // template, product, condition, fingerprints, status, records and sources.
                    first ??= file;
                    files.Add(new JsonObject
                    {
                        ["item"] = output.ItemId.ToString("N"),
                        ["role"] = file.Role,
                        ["member"] = file.Member,
                        ["instanceVer"] = file.InstanceVersion,
                        ["memberVer"] = file.MemberVersion,
                        ["memberGeometrySig"] = file.MemberGeometrySig,
                        ["geometry"] = file.Geometry,
                        ["outputPose"] = file.OutputPose,
                        ["outputPoseId"] = file.OutputPoseId,
                        ["outputEnvelope"] = file.OutputEnvelope,
                        ["device"] = file.Device,
                        ["targetManufacturing"] = file.TargetManufacturing,
                        ["outputPoseFp"] = file.OutputPoseFp,
                        ["poseFp"] = file.PoseFp,
                        ["fileBase"] = file.FileBase,
                        ["file"] = fileNames.GetValueOrDefault(output.ItemId) ?? BrhT("Design.BearingHousing.Manifest.File.Slice"),
                    });
                }
                // If every member of the group was skipped, no instance entry is added, so rows
                // never appear without a parent entry.
                if (first is null) continue;
                // The bill of materials comes from this group's context, so the two pose groups of
                // one instance can list different contents.
                var bom = BearingHousingBomOf(instance, evaluation, context);
                var condition = first.OutputCondition;
                instances.Add(new JsonObject
                {
                    ["instance"] = instance.InstanceId.ToString("N"),
                    ["name"] = instance.SuiteName,
                    ["template"] = first.Template,
                    ["product"] = first.Product,
                    ["sizePolicy"] = first.SizePolicy,
                    ["cond"] = new JsonObject
                    {
                        ["targetDevice"] = condition.TargetDevice,
                        ["procDevice"] = condition.ProcessDevice,
                        ["procDeviceSource"] = condition.ProcessDeviceSource,
                        ["projectProcDevice"] = condition.ProjectProcessDevice,
                        ["material"] = condition.Material,
                        ["layerHeight"] = condition.LayerHeight,
                        ["direction"] = condition.Direction,
                        ["compared"] = condition.Compared,
                        ["note"] = condition.Note,
                    },
                    ["outputFitFp"] = first.OutputFitFp,
                    ["outputFitFpNote"] = first.OutputFitFpNote,
                    ["outputJ03"] = first.OutputJ03,
                    ["fitFp"] = first.FitFp,
                    ["j03"] = first.J03,
                    ["status"] = first.Status,
                    ["records"] = first.Records,
                    ["sources"] = first.ConditionSources,
                    ["bom"] = new JsonObject
                    {
                        ["printMembers"] = new JsonArray(bom.PrintedMembers.Select(x => (JsonNode)x).ToArray()),
                        ["purchased"] = new JsonArray(bom.Purchased.Select(x => (JsonNode)x).ToArray()),
                        ["product"] = bom.Product,
                        ["limits"] = new JsonArray(bom.Limits.Select(x => (JsonNode)x).ToArray()),
                    },
                    ["files"] = files,
                });
            }
        }
        // With no instance entries the result is null, even if some output choices were not
        // exported.
        if (instances.Count == 0) return null;
        var notExported = new JsonArray();
        // Output choices outside the exported ids are listed as not exported, named by the
        // document item or, failing that, by the first 8 hex digits of the id.
        foreach (var choice in _cadOutputChoices.Where(c => !ids.Contains(c.Id)))
        {
            // Uses the name of the matching document item; when there are no items or no match, it
            // uses the short id form instead.
            notExported.Add(new JsonObject
            {
                ["item"] = choice.Id.ToString("N"),
                ["name"] = document.Items?.FirstOrDefault(i => i.Id == choice.Id)?.Name ?? choice.Id.ToString("N")[..8],
            });
        }
        // The time is converted to UTC and written to the second without an offset. The layout is
        // "3mf" for every 3MF export; for any other intent, including sending to slice, it is
        // "separate" only when the prepared mode key is "separate", and otherwise "merged".
        return new JsonObject
        {
            ["v"] = 1,
            ["t"] = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["fmt"] = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl",
            ["pose"] = anyRecommended ? "rec" : "edit",
            ["layout"] = intent == CadOutputIntent.Export3mf ? "3mf" : _cadOutputPreparedModeKey == "separate" ? "separate" : "merged",
            ["device"] = device.Name,
            ["notExported"] = notExported,
            ["instances"] = instances,
        };
    }

    /// <summary>
    /// The file each prepared item goes to, as BushingOutputFileNames names it (one STL per item in
    /// "&lt;name&gt;-items/" for the separate layout), with the bearing housing's own captions for the
    /// merged file and the 3MF object. Sending to the slicer names nothing.
    /// </summary>
    private Dictionary<Guid, string> BearingHousingOutputFileNames(CadOutputIntent intent, string? exportPath)
    {
        // The bushing names are returned unchanged when there is no export path, when no item was
        // named, or when a non-3MF export uses the separate layout.
        var names = BushingOutputFileNames(intent, exportPath);
        if (exportPath is null || names.Count == 0
            || intent != CadOutputIntent.Export3mf && _cadOutputPreparedModeKey == "separate") return names;
        // Only the file-name part of the path appears in the captions.
        var fileName = Path.GetFileName(exportPath);
        // Each prepared mesh overwrites or adds its entry: for a 3MF export it gets a caption
        // naming the file and the object, and otherwise every item shares the one merged-file
        // caption. A null mesh list changes nothing.
        foreach (var item in _cadOutputPreparedMeshes ?? [])
            names[item.ItemId] = intent == CadOutputIntent.Export3mf
                ? BrhF("Design.BearingHousing.Manifest.File.3mf", fileName, item.Name)
                : BrhF("Design.BearingHousing.Manifest.File.Merged", fileName);
        return names;
    }
}
