// Left out of the build (011_remove.txt): SplitCollarManifestFor and SplitCollarOutputFileNames, moved unchanged from
// CadEditorViewModel.SplitCollarOutputFileNames.cs: called only from RecordSplitCollarOutputs (CadEditorViewModel.SplitCollarOutputRecords.Unused.cs), itself
// called only by the left-out CadEditorViewModel.CadOutputConfirm.cs ConfirmCadOutputAsync; written against an output-manifest/BOM model no part has
// (SplitCollarOutputContext.Members/AssemblyFingerprint/CanExport, EngineeringBomLine Id/ObjectName/PartId/File/Dimensions/...,
// CadTemplateSource/CadObjectResult/CadDesignObjectKind, SplitCollarOutput.ProductCheck). CadEditorViewModel.SplitCollarOutputFileNames.cs keeps its two fields.
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Slicing;
using CadMeshData = TorviNia.Core.Models.CadMeshData;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private JsonObject? SplitCollarManifestFor(CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarDevice device, string? exportPath, DateTimeOffset at)
    {
        // The name map is built once and shared by the instance files and the frozen entries. Any
        // item it does not name gets the slice text as its file, which is every item when handing
        // off to slicing, because the map is then empty.
        Dictionary<Guid, string> output = SplitCollarOutputFileNames(intent, exportPath);
        // This localized text is the fallback "file" value whenever no output name exists for an
        // item.
        string slice = SclT("Design.SplitCollar.Manifest.File.Slice");
        JsonArray instances = new();
        // Becomes true once any exported group, or any frozen item, uses the recommended pose. It
        // then picks "rec" rather than "edit" for the manifest's top-level pose field.
        var any = false;
        // Only template objects whose source is a part set and whose result is resolved are
        // visited. Every other located part set is ignored.
        foreach (CadPartSetTemplateInstance instance in Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
                     .Where(location => location.Object is { Kind: CadDesignObjectKind.Template, TemplateSource: CadTemplateSource.PartSet, Result: CadObjectResult.Resolved })
                     .Select(location => location.PartSetInstance))
        {
            // Keeps the instance's outputs whose item id is among the selected ids. An instance
            // with no selected outputs adds no entry at all.
            CadPartSetTemplateOutput[] members = instance.Outputs
                .Where(member => ids.Contains(member.ItemId)).ToArray();
            if (members.Length == 0) continue;
            // Uses the saved model when there is one. Otherwise the instance parameters are
            // evaluated again, with Store set to false.
            TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluation model = SplitCollarSavedModel(instance)
                ?? TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.Evaluate(
                    SplitCollarInputsFor(instance.Parameters, null) with { Store = false });
            // An instance whose model is not drawable, or has no envelope size, adds no entry even
            // when it has selected members.
            if (!model.Drawable || model.EnvelopeSize is null) continue;
            // Splits the selected members into at most two groups by whether their item is in
            // recommendedItems. So one instance can add two entries: Key true for the recommended
            // pose, false for the editing pose.
            foreach (IGrouping<bool, CadPartSetTemplateOutput> posed in members.GroupBy(member => recommendedItems.Contains(member.ItemId)))
            {
                // The context is built from the group's item ids and its pose flag. A null
                // context, or one that cannot export, drops the whole group.
                TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputContext? context =
                    SplitCollarOutputContextFor(instance, [.. posed.Select(member => member.ItemId)], posed.Key, device, document);
                if (context is null || !context.CanExport) continue;
                // ORing the key means one recommended group is enough to set any. A later editing
                // group never clears it.
                any |= posed.Key;
                JsonArray files = new();
                foreach (TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputMember member in context.Members)
                {
                    // Reads a 3-row by 4-column slice of the matrix into nested arrays, 12 numbers
                    // in all. A member without a matrix writes null for outputMatrix.
                    JsonArray? transform = member.Transform.Matrix is { } raw
                        ? new JsonArray([.. Enumerable.Range(0, 3).Select(row => (JsonNode)new JsonArray(
                            [.. Enumerable.Range(0, 4).Select(column => (JsonNode)JsonValue.Create(raw[row, column]))]))])
                        : null;
                    // A missing envelope becomes an empty list, so outputEnvelope is built from an
                    // empty list instead of null.
                    IReadOnlyList<double> envelope = SplitCollarRecordSize(member.Envelope) ?? [];
                    // Fits is tri-state. True names the device, false adds the device volume, and
                    // null (no eligibility verdict) writes the "none" text.
                    string target = member.Eligibility.Fits switch
                    {
                        true => SclF("Design.SplitCollar.Manifest.TargetFits", device.Name),
                        false => SclF("Design.SplitCollar.Manifest.TargetOut", device.Name, SclSize3(device.Volume)),
                        _ => SclT("Design.SplitCollar.Manifest.TargetNone")
                    };
                    // Each member's file entry uses the name map only when the member has an item
                    // id and the map holds it. A member with no item id also writes a null item.
                    files.Add(new JsonObject
                    {
                        ["item"] = member.ItemId?.ToString("N"),
                        ["role"] = member.Role,
                        ["member"] = SplitCollarRoleName(member.Role),
                        ["instanceVer"] = instance.ResultVersion,
                        ["memberVer"] = member.MemberVersion,
                        ["memberGeometrySig"] = member.Signature,
                        ["geometry"] = SplitCollarArgumentText(TorviNia.Core.Templates.SplitCollarTemplateDefinition.GeometryRuleName(instance.GeneratorVersion)),
                        ["outputPose"] = SplitCollarArgumentText(member.Transform.PoseName),
                        ["outputPoseId"] = member.Transform.PoseId,
                        ["outputMatrix"] = transform,
                        ["outputDirection"] = SplitCollarArgumentText(TorviNia.Core.Templates.SplitCollarTemplateDefinition.DirectionName(member.Direction)),
                        ["outputEnvelope"] = SclNumbers(envelope),
                        ["outputProduct"] = member.Product.Ok ? SclT("Design.SplitCollar.Manifest.ProductOk")
                            : SplitCollarArgumentText(member.Product.Why),
                        ["device"] = device.Name,
                        ["targetManufacturing"] = target,
                        ["outputPoseFp"] = member.OutputPoseFingerprint,
                        ["poseFp"] = member.ProjectPoseFingerprint,
                        ["file"] = member.ItemId is { } itemId && output.GetValueOrDefault(itemId) is { } file ? file : slice
                    });
                }
                SplitCollarManifestBom bom = SplitCollarBomOf(instance, model);
                // The condition block is taken from the first context member and is written once
                // for the whole group.
                var condition = context.Members[0].Condition;
                // The template field concatenates an invariant-formatted 1, giving a string ending
                // in "v1".
                instances.Add(new JsonObject
                {
                    ["instance"] = instance.InstanceId.ToString("N"),
                    ["name"] = instance.SuiteName,
                    ["template"] = "engineering-parts.split-collar v" + 1.ToString(CultureInfo.InvariantCulture),
                    ["product"] = SclNumbers(SplitCollarRecordSize(model.EnvelopeSize) ?? []),
                    ["sizePolicy"] = SplitCollarSizePolicyToken,
                    ["asmFp"] = context.AssemblyFingerprint,
                    ["cond"] = new JsonObject
                    {
                        ["targetDevice"] = condition.Target,
                        ["targetName"] = condition.TargetName,
                        ["procDevice"] = condition.Device,
                        ["procDeviceSource"] = SplitCollarArgumentText(condition.DeviceSource),
                        ["material"] = condition.Material,
                        ["materialSource"] = SplitCollarArgumentText(TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputCondition.MaterialSource),
                        ["layerHeight"] = condition.LayerHeightR6,
                        ["note"] = SplitCollarArgumentText(condition.Note)
                    },
                    ["projectCond"] = new JsonObject
                    {
                        ["procDevice"] = condition.ProjectDevice,
                        ["pose"] = model.Spec.Pose,
                        ["status"] = SplitCollarStatusLine(model.Status),
                        ["note"] = SclT("Design.SplitCollar.Manifest.ProjectNote")
                    },
                    ["bom"] = new JsonObject
                    {
                        ["selectedMembers"] = SclArray(bom.SelectedMembers),
                        ["suiteMembers"] = SclArray(bom.SuiteMembers),
                        ["purchased"] = SclArray(bom.Purchased),
                        ["dormant"] = SclArray(bom.Dormant),
                        ["references"] = SclArray(bom.References),
                        ["product"] = bom.Product,
                        ["installPlan"] = bom.InstallPlan,
                        ["installResult"] = bom.InstallResult,
                        ["limits"] = SclArray(bom.Limits),
                        ["lines"] = new JsonArray([.. bom.Lines.Select(line => (JsonNode)new JsonObject
                        {
                            // Ids are written in "N" form, 32 hex digits without hyphens. The
                            // optional ids on a line become JSON null when absent.
                            ["id"] = line.Id.ToString("N"),
                            ["object"] = line.ObjectName,
                            ["object.id"] = line.ObjectId?.ToString("N"),
                            ["part"] = line.PartName,
                            ["part.id"] = line.PartId?.ToString("N"),
                            ["source"] = line.Source,
                            ["source.id"] = line.SourceId?.ToString("N"),
                            ["file"] = line.File,
                            ["item"] = line.ItemId?.ToString("N"),
                            ["dimensions"] = SclValue(line.Dimensions),
                            ["material"] = line.Material,
                            ["finish"] = line.Finish,
                            ["finish.id"] = line.FinishId?.ToString("N"),
                            ["drawingSize"] = SclNumbers(line.DrawingSize),
                            ["originOffset"] = SclNumbers(line.OriginOffset),
                            ["kind"] = line.Kind,
                            ["status"] = line.Status
                        })])
                    },
                    ["files"] = files
                });
            }
        }
        // Lists choices that are available but whose id is not in ids. The name falls back to the
        // first 8 characters of the "N" id when the document has no matching item.
        JsonArray notExported = new();
        foreach (CadOutputItemChoice choice in _cadOutputChoices.Where(choice => choice.Available && !ids.Contains(choice.Id)))
            notExported.Add(new JsonObject
            {
                ["item"] = choice.Id.ToString("N"),
                ["name"] = document.Items?.FirstOrDefault(item => item.ItemId == choice.Id)?.Name ?? choice.Id.ToString("N")[..8]
            });
        #region 2.4.462 FrozenOutput
        // Frozen entries come from the selected ids themselves, not from the part-set scan. So
        // they also cover items that belong to no resolved instance.
        JsonArray frozen = new();
        foreach (Guid id in ids)
        {
            if (SplitCollarSuiteOf(document, id) is not null) continue; // the instance is assessed where it belongs
            // Ids with no frozen item are skipped, so plain items appear in neither list.
            CadDesignItem? frozenItem = SplitCollarFrozenItemOf(document, id);
            if (frozenItem is null) continue;
            SplitCollarFrozenScope scope = SplitCollarFrozenScopeOf(document, frozenItem);
            // The pose is chosen per item here, unlike instances, where it is chosen per group.
            bool recommended = recommendedItems.Contains(id);
            any |= recommended;
            // The transform actually written for this item; in a recommended export this is the
            // recommended pose, so the product envelope is measured with that same transform.
            var frozenTransform = SplitCollarFrozenTransformOf(document, frozenItem, recommended);
            // The envelope is measured only when the scope has a local mesh. Otherwise
            // outputEnvelope ends up as an empty list.
            IReadOnlyList<double>? producedEnvelope = scope.Scope.LocalMesh is { } producedMesh
                ? TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.ProductCheck(producedMesh, frozenTransform).Envelope
                : null;
            frozen.Add(new JsonObject
            {
                ["item"] = id.ToString("N"),
                ["name"] = frozenItem.Name,
                ["role"] = frozenItem.FrozenTemplate.Role,
                ["member"] = SplitCollarRoleName(frozenItem.FrozenTemplate.Role),
                ["sig"] = frozenItem.FrozenTemplate.GeometryFingerprint,
                ["srcFp"] = scope.Scope.Digest,
                ["scope"] = SplitCollarFrozenScopeText(scope),
                ["scopeParts"] = SclArray(scope.Scope.PartNames.Select(SplitCollarArgumentText)),
                ["policy"] = scope.Policy.Ok ? SplitCollarSizePolicyToken : SplitCollarArgumentText(scope.Policy.Why),
                ["outputPose"] = SplitCollarArgumentText(frozenTransform.PoseName),
                ["outputEnvelope"] = SclNumbers(SplitCollarRecordSize(producedEnvelope) ?? []),
                ["device"] = device.Name,
                ["file"] = output.GetValueOrDefault(id) ?? slice
            });
        }
        #endregion
        // A manifest exists only if at least one instance or frozen entry was written. Unexported
        // choices alone still return null.
        if (instances.Count == 0 && frozen.Count == 0) return null;
        // The timestamp is converted to UTC and written to the second, with no offset suffix. The
        // format is "3mf" for Export3mf, "slice" for SendToSlice, and "stl" for every other
        // intent. The layout is "3mf" for 3MF exports, and otherwise "separate" only when the
        // prepared mode key is exactly "separate", else "merged".
        JsonObject manifest = new JsonObject
        {
            ["v"] = 1,
            ["t"] = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["fmt"] = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl",
            ["pose"] = any ? "rec" : "edit",
            #region 2.4.1400 LayoutRegistry
            ["layout"] = intent == CadOutputIntent.Export3mf ? "3mf" : _cadOutputPreparedModeKey == "separate" ? "separate" : "merged",
            #endregion
            ["device"] = device.Name,
            ["notExported"] = notExported,
            ["instances"] = instances,
            [FrozenRecommendedPoseId] = frozen
        };
        // The caller receives the tree unserialized.
        return manifest;
    }

    /// Returns the file name the manifest records for each prepared item, keyed by its item id: the
    /// entry inside the .3mf, the single merged file, or one .stl per item in a side folder with
    /// collisions resolved. Nothing is named for a hand-off to slicing.
    private Dictionary<Guid, string> SplitCollarOutputFileNames(CadOutputIntent intent, string? exportPath)
    {
        Dictionary<Guid, string> names = new();
        // Returns an empty map when there is no export path, no prepared meshes, or the intent is
        // a hand-off to slicing. Every lookup in the manifest then falls back to the slice text.
        if (exportPath is null || _cadOutputPreparedMeshes is not { } prepared || intent == CadOutputIntent.SendToSlice) return names;
        // Only the file-name part of the path is recorded, so the manifest never holds the export
        // directory.
        string output = Path.GetFileName(exportPath);
        if (intent is CadOutputIntent.Export3mf)
        {
            // Each prepared mesh is named from the archive name and its own mesh name. A repeated
            // ItemId overwrites the earlier entry.
            foreach (DesktopDesignItemMesh mesh in prepared)
                names[mesh.ItemId] = SclF("Design.SplitCollar.Manifest.File.3mf", output, mesh.Name);
            return names;
        }
        // Any mode key other than "separate", including null, is treated as a merged export.
        if (_cadOutputPreparedModeKey != "separate")
        {
            // Every item maps to the same merged-file text.
            foreach (DesktopDesignItemMesh mesh in prepared) names[mesh.ItemId] = SclF("Design.SplitCollar.Manifest.File.Merged", output);
            return names;
        }
        // The side folder is the export name without its extension plus "-items". For example,
        // "bracket.stl" gives "bracket-items".
        string folder = Path.GetFileNameWithoutExtension(exportPath) + "-items";
        // Comparison ignores case, so "Pin.stl" and "pin.stl" count as a collision.
        HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);
        foreach (DesktopDesignItemMesh mesh in prepared)
        {
            string file = DesktopMultiItemOutput.SafeFileName(mesh.Name, ".stl");
            // The first use of a name keeps it plain. A clash retries with the first 8 hex digits
            // of the item id as a suffix.
            if (!taken.Add(file))
            {
                string tag = mesh.ItemId.ToString("N")[..8];
                file = DesktopMultiItemOutput.SafeFileName(mesh.Name, "-" + tag + ".stl");
                // If the tagged name is also taken, a counter is appended starting at 2 (tag-2,
                // tag-3, and so on) until the set accepts the name. This ends because each try
                // adds a new number.
                for (int n = 2; !taken.Add(file); n++) file = DesktopMultiItemOutput.SafeFileName(mesh.Name, "-" + tag + "-" + n + ".stl");
            }
            // The folder and file are joined with a forward slash whatever the platform's path
            // separator.
            names[mesh.ItemId] = folder + "/" + file;
        }
        return names;
    }
}
