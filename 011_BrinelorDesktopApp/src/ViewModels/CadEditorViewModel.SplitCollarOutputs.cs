using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

// The split-collar output record that the multi-item output confirm (CadEditorViewModel.CadOutputConfirm.cs ConfirmCadOutputAsync) writes, ported from
// the left-out CadEditorViewModel.SplitCollarOutputRecords.Unused.cs form onto 016's split-collar output API (SplitCollarOutput.Transform, SplitCollarEnvelope.Box,
// SplitCollarDevice.Fits, SplitCollarOutputContext.OutputCondition, the ej-product-100 size policy), in the form of
// RecordBushingOutputs + BushingManifestFor. 016 has no split-collar pose fingerprint and no frozen-item output
// model, so "outPoseFp" stays null and frozen items are not recorded (their stored history is kept).
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>One exported split-collar member as this output places it.</summary>
    private sealed record SplitCollarRecordedMember(
        CadPartSetTemplateOutput Output,
        SplitCollarOutputTransform Transform,
        string? Signature,
        IReadOnlyList<double>? Envelope,
        bool ProductOk,
        bool? Fits,
        SplitCollarOutputCondition Condition);

    /// <summary>
    /// On output, record what each exported split-collar member now uses, keyed by part set and
    /// bounded to six entries per item; drops records of part sets the document no longer holds.
    /// </summary>
    internal void RecordSplitCollarOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        SplitCollarDevice? device, string? exportPath = null)
    {
        // A read-only session records no output.
        if (_session.IsReadOnly) return;
        var additions = new List<(Guid Owner, SplitCollarOutputEntry Entry)>();
        var recordedAt = DateTimeOffset.UtcNow;
        // Seconds-precision UTC text in invariant culture, so the stored timestamp does not depend
        // on the user's locale.
        string recordedAtText = recordedAt.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        string action = intent == CadOutputIntent.SendToSlice ? "slice" : "export";
        foreach (var instance in CadDesignSession.LocatePartSets(document)
                     .Where(x => x.Instance.TemplateId == "engineering-parts.split-collar").Select(x => x.Instance))
        {
            if (!instance.Outputs.Any(o => ids.Contains(o.ItemId))) continue;
            var evaluation = SplitCollarOutputModel(instance);
            // A member that cannot be placed or whose product check fails aborts the whole
            // recording: additions are only written at the end, so nothing is saved for this call.
            if (evaluation is null) return;
            foreach (var output in instance.Outputs.Where(o => ids.Contains(o.ItemId)))
            {
                var member = SplitCollarRecordedMemberOf(evaluation, output,
                    recommendedItems.Contains(output.ItemId), device, document);
                if (member is not { ProductOk: true, Envelope: not null }) return;
                additions.Add((instance.InstanceId, new SplitCollarOutputEntry
                {
                    Member = output.Role,
                    Item = output.ItemId.ToString("N"),
                    InstanceVersion = instance.ResultVersion,
                    MemberVersion = output.Revision ?? 1,
                    Signature = member.Signature,
                    Rule = instance.GeneratorVersion,
                    Pose = member.Transform.PoseId,
                    Rotation = member.Transform.EditAngle,
                    Size = SplitCollarRecordSize(member.Envelope),
                    ProductOk = member.ProductOk,
                    Device = device?.Id,
                    Fits = member.Fits,
                    OutputPoseFingerprint = null,
                    Direction = member.Transform.Direction,
                    ProcessDevice = member.Condition.Device,
                    Material = member.Condition.Material,
                    LayerHeight = member.Condition.LayerHeightR6,
                    AssemblyFingerprint = evaluation.AssemblyFingerprint,
                    SourceDigest = null,
                    Frozen = false,
                    Action = action,
                    At = recordedAtText,
                    SizePolicy = SplitCollarSizePolicyToken
                }));
            }
        }
        // With nothing to add, the stored history and manifest are left untouched.
        if (additions.Count == 0) return;
        var outputs = ReadSplitCollarOutputs();
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        foreach (var frozen in _session.Document.Items ?? [])
            if (frozen.FrozenTemplate?.TemplateId == "engineering-parts.split-collar")
                live.Add(frozen.Id);
        // Owners that no longer match a live part set or a frozen split-collar item are pruned
        // before the new entries are merged.
        foreach (var key in outputs.Keys.Where(k => !live.Contains(k)).ToArray())
            outputs.Remove(key);
        foreach (var (owner, entry) in additions)
        {
            if (!outputs.TryGetValue(owner, out var records)) outputs[owner] = records = [];
            records.Add(entry);
            // Keep the newest six per item; other items sharing the owner are left alone.
            var same = records.Where(r => r.Item == entry.Item).ToArray();
            foreach (var drop in same.Take(Math.Max(0, same.Length - 6))) records.Remove(drop);
        }
        _session.SetProjectExtension(SplitCollarOutputsKey,
            SplitCollarOutputsPayload(outputs, SplitCollarManifestFor(document, ids, intent,
                recommendedItems, device, exportPath, recordedAt)));
    }

    /// <summary>The saved model, or a fresh evaluation with Store off; null when it cannot be drawn.</summary>
    private SplitCollarEvaluation? SplitCollarOutputModel(CadPartSetTemplateInstance instance)
    {
        var evaluation = SplitCollarSavedModel(instance)
            ?? SplitCollarEvaluator.Evaluate(SplitCollarInputsFor(instance.Parameters, null) with { Store = false });
        return evaluation.Drawable ? evaluation : null;
    }

    /// <summary>
    /// Places one exported member in this output's pose (the recommended pose, or its edit
    /// placement) and judges it: the envelope in that pose, the ej-product-100 product gate and
    /// whether the device holds it. Null when the member has no mesh.
    /// </summary>
    private SplitCollarRecordedMember? SplitCollarRecordedMemberOf(SplitCollarEvaluation evaluation,
        CadPartSetTemplateOutput output, bool recommended, SplitCollarDevice? device, CadDocument document)
    {
        var mesh = evaluation.Mesh(output.Role);
        if (mesh is null || mesh.Vertices is not { Length: > 0 }) return null;
        var transform = recommended
            ? SplitCollarOutput.Transform(evaluation.Spec, output.Role, SplitCollarOutputMode.Recommended)
            : SplitCollarEditTransformOf(document, output.ItemId, output.Role);
        IReadOnlyList<double>? envelope = transform.Matrix is { } matrix
            ? SplitCollarEnvelope.Box(mesh, matrix).Size
            : null;
        var size = envelope is null
            ? null
            : EngineeringSizePolicy.Check(EngineeringSizeScope.Pose, transform.PoseId ?? output.Role, envelope);
        bool productOk = transform.Supported && size is { Over.Count: 0 };
        return new SplitCollarRecordedMember(output, transform,
            output.GeometryFingerprint ?? evaluation.Signatures.GetValueOrDefault(output.Role),
            envelope, productOk, envelope is null ? null : device?.Fits(envelope),
            SplitCollarOutputContext.OutputCondition(evaluation.Spec, device));
    }

    /// <summary>
    /// Builds the export manifest (the stored form SplitCollarExpandManifest reads) for the
    /// split-collar part sets that own one of the exported items; null when none qualifies.
    /// </summary>
    private JsonObject? SplitCollarManifestFor(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems, SplitCollarDevice? device,
        string? exportPath, DateTimeOffset at)
    {
        var fileNames = SplitCollarOutputFileNames(intent, exportPath);
        string slice = SclT("Design.SplitCollar.Manifest.File.Slice");
        var instances = new JsonArray();
        var anyRecommended = false;
        foreach (var instance in CadDesignSession.LocatePartSets(document)
                     .Where(x => x.Instance.TemplateId == "engineering-parts.split-collar").Select(x => x.Instance))
        {
            var mine = instance.Outputs.Where(o => ids.Contains(o.ItemId)).ToArray();
            if (mine.Length == 0 || SplitCollarOutputModel(instance) is not { EnvelopeSize: not null } model) continue;
            var members = mine.Select(o => SplitCollarRecordedMemberOf(model, o,
                recommendedItems.Contains(o.ItemId), device, document)).ToArray();
            // An instance with a member that cannot be placed or fails the product gate is left out.
            if (members.Any(m => m is not { ProductOk: true })) continue;
            anyRecommended |= mine.Any(o => recommendedItems.Contains(o.ItemId));
            var files = new JsonArray();
            foreach (var member in members)
            {
                var output = member!.Output;
                string target = member.Fits switch
                {
                    true => SclF("Design.SplitCollar.Manifest.TargetFits", device!.Name),
                    false => SclF("Design.SplitCollar.Manifest.TargetOut", device!.Name, SclSize3(device.Volume)),
                    _ => SclT("Design.SplitCollar.Manifest.TargetNone")
                };
                files.Add(new JsonObject
                {
                    ["item"] = output.ItemId.ToString("N"),
                    ["role"] = output.Role,
                    ["member"] = SplitCollarRoleName(output.Role),
                    ["instanceVer"] = instance.ResultVersion,
                    ["memberVer"] = output.Revision ?? 1,
                    ["memberGeometrySig"] = member.Signature,
                    ["outputPose"] = SplitCollarArgumentText(member.Transform.PoseName),
                    ["outputPoseId"] = member.Transform.PoseId,
                    ["outputMatrix"] = member.Transform.Matrix is { } m
                        ? SclNumbers(m)
                        : null,
                    ["outputDirection"] = SplitCollarArgumentText(
                        SplitCollarTemplateDefinition.DirectionName(member.Transform.Direction)),
                    ["outputEnvelope"] = SclNumbers(SplitCollarRecordSize(member.Envelope) ?? []),
                    ["outputProduct"] = SclT("Design.SplitCollar.Manifest.ProductOk"),
                    ["device"] = device?.Name,
                    ["targetManufacturing"] = target,
                    ["file"] = fileNames.GetValueOrDefault(output.ItemId) ?? slice
                });
            }
            var bom = SplitCollarBomOf(instance, model);
            var condition = members[0]!.Condition;
            instances.Add(new JsonObject
            {
                ["instance"] = instance.InstanceId.ToString("N"),
                ["name"] = instance.SuiteName,
                ["template"] = "engineering-parts.split-collar v" + 1.ToString(CultureInfo.InvariantCulture),
                ["product"] = SclNumbers(SplitCollarRecordSize(model.EnvelopeSize) ?? []),
                ["sizePolicy"] = SplitCollarSizePolicyToken,
                ["asmFp"] = model.AssemblyFingerprint,
                ["cond"] = new JsonObject
                {
                    ["targetDevice"] = condition.Target,
                    ["targetName"] = condition.TargetName,
                    ["procDevice"] = condition.Device,
                    ["procDeviceSource"] = SplitCollarArgumentText(condition.DeviceSource),
                    ["material"] = condition.Material,
                    ["materialSource"] = SplitCollarArgumentText(SplitCollarOutputCondition.MaterialSource),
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
                        ["purpose"] = line.Purpose.ToString(),
                        ["name"] = line.Name,
                        ["spec"] = line.SpecSource,
                        ["quantity"] = line.Quantity,
                        ["position"] = line.PositionKey,
                        ["inProduct"] = line.InProduct,
                        ["source"] = line.SourceNote
                    })])
                },
                ["files"] = files
            });
        }
        if (instances.Count == 0) return null;
        var notExported = new JsonArray();
        // Output choices outside the exported ids are listed as not exported, named by the
        // document item or, failing that, by the first 8 hex digits of the id.
        foreach (var choice in _cadOutputChoices.Where(c => !ids.Contains(c.Id)))
            notExported.Add(new JsonObject
            {
                ["item"] = choice.Id.ToString("N"),
                ["name"] = document.Items?.FirstOrDefault(i => i.Id == choice.Id)?.Name ?? choice.Id.ToString("N")[..8]
            });
        return new JsonObject
        {
            ["v"] = 1,
            ["t"] = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["fmt"] = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl",
            ["pose"] = anyRecommended ? "rec" : "edit",
            ["layout"] = intent == CadOutputIntent.Export3mf ? "3mf" : _cadOutputPreparedModeKey == "separate" ? "separate" : "merged",
            ["device"] = device?.Name,
            ["notExported"] = notExported,
            ["instances"] = instances,
            [FrozenRecommendedPoseId] = new JsonArray()
        };
    }

    /// <summary>
    /// The file each prepared item goes to, as BushingOutputFileNames names it (one STL per item in
    /// "&lt;name&gt;-items/" for the separate layout), with the split collar's own captions for the
    /// merged file and the 3MF object. Sending to the slicer names nothing.
    /// </summary>
    private Dictionary<Guid, string> SplitCollarOutputFileNames(CadOutputIntent intent, string? exportPath)
    {
        var names = BushingOutputFileNames(intent, exportPath);
        if (exportPath is null || names.Count == 0
            || intent != CadOutputIntent.Export3mf && _cadOutputPreparedModeKey == "separate") return names;
        var fileName = Path.GetFileName(exportPath);
        foreach (var item in _cadOutputPreparedMeshes ?? [])
            names[item.ItemId] = intent == CadOutputIntent.Export3mf
                ? SclF("Design.SplitCollar.Manifest.File.3mf", fileName, item.Name)
                : SclF("Design.SplitCollar.Manifest.File.Merged", fileName);
        return names;
    }
}
