/*
 * Rechecks a stored part-set template instance against the parameters it claims to come from, with
 * one private method each for the storage label, the compartment storage box and the desk tray.
 * Each method reads the record's properties and runs the same fixed sequence. That sequence covers
 * the version gate, parameter resolution, output membership, per-output mesh and print-frame
 * checks, resource counts, text outlines against text and font parameters, pattern regions against
 * resolved requirements, the measurement snapshot, and finally a recomputed input fingerprint.
 * Every failure throws InvalidDataException, so the first failing check decides the message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Validates a storage-label instance, which unlike the other two kinds may have several
    /// outputs, up to three text slots and imported pattern sources whose revisions must match.
    /// </summary>
    private void ValidateStorageLabel()
    {
        // Schema, generator and layout-policy versions must each be exactly 1; any other
        // combination is rejected before parameters are even resolved.
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的收纳标签模板版本。");
        }

        var resolution = StorageLabelParameterResolver.Resolve(Parameters);
        if (!resolution.IsValid)
        {
            // Only the first resolver issue is reported, appended to the message.
            throw new InvalidDataException("收纳标签模板参数无效：" + resolution.Issues[0].Message);
        }

        var roles = StorageLabelParameterResolver.Roles(Parameters);
        // Roles are compared as sorted multisets, so order does not matter but duplicates do. For
        // example, required roles {"holder","panel"} accept outputs {"panel","holder"} but reject
        // {"panel","panel"}. Item ids must also be distinct and non-empty, so each role maps to
        // one unique item.
        if (Outputs.Count != roles.Count ||
            Outputs.Any(static x => x is null) ||
            !Outputs.Select(static x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(roles.Order(StringComparer.Ordinal)) ||
            Outputs.Select(static x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(static x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException("收纳标签成员映射与结构、插片方式不一致。");
        }

        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException("收纳标签成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // Caps are 1,500,000 vertices and 4,500,000 triangle indices, which is 1,500,000
            // triangles at three indices each. The stored MeshFingerprint must equal a fresh hash
            // of the mesh, so an edited mesh with a stale fingerprint fails here.
            if (output.Mesh.Vertices.Length > 1_500_000 || output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException("收纳标签成员网格超限或摘要不一致。");
            }
            // A missing pose is allowed; otherwise only these three pose names pass.
            if (output.PrintPose is not (null or "flat-panel" or "holder-back-down" or "clip-side"))
            {
                throw new InvalidDataException("收纳标签推荐姿态无效。");
            }
        }
        // At most one outline per allowed slot (three slots), at most one pattern region, and no
        // QR codes at all.
        if (TextOutlines.Count > 3 || Patterns.Count > 1 || QrCodes.Count != 0)
        {
            throw new InvalidDataException("收纳标签资源数量超限。");
        }

        foreach (var (slot, outline) in TextOutlines)
        {
            // ContentSha256 is checked only for length 64, the size of a hex-encoded SHA-256
            // digest; its characters are not inspected. Each outline must have between 1 and 128
            // clusters.
            if (slot is not ("title" or "subtitle" or "number") || outline is null ||
                outline.Font is null || outline.Clusters is null || outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
            {
                throw new InvalidDataException("收纳标签字体轮廓无效。");
            }
            // Contours from all clusters are flattened into one array and validated together.
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(static c => c.Contours).ToArray(),
                100_000d);
            // The outline must have been built from exactly the current text parameter of the same
            // slot, so changing the text without regenerating outlines fails here.
            if (!Parameters.TryGetValue(slot, out var textValue) ||
                textValue is not TemplateTextValue text || text.Value != outline.Text)
            {
                throw new InvalidDataException("收纳标签字体轮廓与文字参数不一致。");
            }
            // Each slot has its own font parameter, looked up by name through the resolver, and
            // its value must equal the key of the font the outline was made with.
            var fontKey = ((TemplateTextValue)Parameters[StorageLabelParameterResolver.FontParameter(slot)]).Value;
            if (fontKey != outline.Font.Key)
            {
                throw new InvalidDataException("收纳标签字体轮廓与字面身份不一致。");
            }
        }
        foreach (var pattern in Patterns.Values)
        {
            pattern.Validate();
        }
        foreach (var patternId in StorageLabelTemplateDefinition.ImportPatternIds)
        {
            StorageLabelParameterResolver.ImportedSource(Parameters, patternId);
        }
        var requiredPatterns = StorageLabelParameterResolver.RequiredPatterns(Parameters);
        // Three conditions are checked: every required text slot has an outline, every required
        // pattern slot exists with the expected asset id, and no pattern region exists for a slot
        // that is not required. Extra text outlines are not rejected here, unlike the storage box.
        if (StorageLabelParameterResolver.RequiredTextSlots(Parameters).Any(slot => !TextOutlines.ContainsKey(slot)) ||
            requiredPatterns.Any(p => !Patterns.TryGetValue(p.Item1, out var region) || region.AssetId != p.Item2) ||
            Patterns.Keys.Any(k => requiredPatterns.All(p => p.Item1 != k)))
        {
            throw new InvalidDataException("收纳标签缺少当前内容所需的字体轮廓或图案。");
        }

        // Only required patterns whose asset id is one of the import pattern ids are checked
        // further. Their region's AssetVersion must equal the revision of the imported source
        // currently held in Parameters.
        foreach (var required in requiredPatterns.Where(static p =>
            StorageLabelTemplateDefinition.ImportPatternIds.Contains(p.Item2)))
        {
            var slot = required.Slot; var patternId = required.Item2;
            var source = StorageLabelParameterResolver.ImportedSource(Parameters, patternId);
            if (source is null || Patterns[slot].AssetVersion != source.Revision)
            {
                throw new InvalidDataException("收纳标签导入图案区域与资源修订不一致。");
            }
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("收纳标签模板结果版本无效。");
        }
        // The snapshot allows at most 256 measurements with keys of up to 64 characters and finite
        // values, so NaN and infinities are rejected. It also allows at most 64 notes, each
        // non-null and at most 400 characters.
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("收纳标签测量快照无效。");
        }
        // The fingerprint is recomputed from the template id, parameters, outlines, patterns, QR
        // codes, role/item pairs, origin and layout policy. Meshes are not part of it; they are
        // covered by each MeshFingerprint above.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("收纳标签源摘要不一致。");
        }
    }

    /// <summary>
    /// Validates a compartment storage box, which must be a single body with at most one text
    /// outline in the "lbText" slot and at most one pattern.
    /// </summary>
    private void ValidateStorageBox()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的分格收纳盒模板版本。");
        }
        var resolution = StorageBoxParameterResolver.Resolve(Parameters, null);
        if (!resolution.IsValid)
        {
            throw new InvalidDataException("分格收纳盒参数无效：" + resolution.Issues[0].Message);
        }
        // Count is checked first so indexing Outputs[0] is safe. The property pattern also rejects
        // a null element and binds output for the checks that follow.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } output || output.ItemId == Guid.Empty)
        {
            throw new InvalidDataException("分格收纳盒必须且只能有一个完整 body 物品。");
        }
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
            output.Mesh is null || output.PrintFrame is null)
        {
            throw new InvalidDataException("分格收纳盒成员缺少名称、网格或打印坐标。");
        }
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        if (output.Mesh.Vertices.Length > 1_500_000 || output.Mesh.TriangleIndices.Length > 4_500_000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
        {
            throw new InvalidDataException("分格收纳盒网格超限或摘要不一致。");
        }
        // The box accepts only the "open-up" pose or none.
        if (output.PrintPose is not (null or "open-up"))
        {
            throw new InvalidDataException("分格收纳盒推荐姿态无效。");
        }
        if (TextOutlines.Count > 1 || Patterns.Count > 1 || QrCodes.Count != 0)
        {
            throw new InvalidDataException("分格收纳盒资源数量超限。");
        }
        foreach (var (slot, outline) in TextOutlines)
        {
            if (slot != "lbText" || outline is null || outline.Font is null ||
                outline.Clusters is null || outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
            {
                throw new InvalidDataException("分格收纳盒字体轮廓无效。");
            }
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(static c => c.Contours).ToArray(),
                100_000d);
            if (!Parameters.TryGetValue(slot, out var textValue) ||
                textValue is not TemplateTextValue text || text.Value != outline.Text)
            {
                throw new InvalidDataException("分格收纳盒字体轮廓与文字参数不一致。");
            }
            // All box text uses the single "font" parameter instead of a per-slot font parameter.
            if (((TemplateTextValue)Parameters["font"]).Value != outline.Font.Key)
            {
                throw new InvalidDataException("分格收纳盒字体轮廓与字面身份不一致。");
            }
        }
        foreach (var pattern in Patterns.Values)
        {
            pattern.Validate();
        }
        var requiredTexts = StorageBoxParameterResolver.RequiredTextSlots(Parameters);
        var requiredPatterns = StorageBoxParameterResolver.RequiredPatterns(Parameters);
        // This check is stricter than the label's because it also rejects outlines for text slots
        // that the current parameters do not require.
        if (requiredTexts.Any(slot => !TextOutlines.ContainsKey(slot)) ||
            TextOutlines.Keys.Any(k => !requiredTexts.Contains(k)) ||
            requiredPatterns.Any(p => !Patterns.TryGetValue(p.Item1, out var region) || region.AssetId != p.Item2) ||
            Patterns.Keys.Any(k => requiredPatterns.All(p => p.Item1 != k)))
        {
            throw new InvalidDataException("分格收纳盒缺少当前内容所需的字体轮廓或图案。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("分格收纳盒结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("分格收纳盒测量快照无效。");
        }
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("分格收纳盒源摘要不一致。");
        }
    }

    /// <summary>
    /// Validates a desk tray, a single body with up to two text outlines and two pattern regions,
    /// where each text slot names its own font parameter through the resolver.
    /// </summary>
    private void ValidateDeskTray()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的桌面托盘模板版本。");
        }
        var resolution = DeskTrayParameterResolver.Resolve(Parameters, null);
        if (!resolution.IsValid)
        {
            throw new InvalidDataException("桌面托盘参数无效：" + resolution.Issues[0].Message);
        }
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } output || output.ItemId == Guid.Empty)
        {
            throw new InvalidDataException("桌面托盘必须且只能有一个完整 body 物品。");
        }
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
            output.Mesh is null || output.PrintFrame is null)
        {
            throw new InvalidDataException("桌面托盘成员缺少名称、网格或打印坐标。");
        }
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        if (output.Mesh.Vertices.Length > 1_500_000 || output.Mesh.TriangleIndices.Length > 4_500_000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
        {
            throw new InvalidDataException("桌面托盘网格超限或摘要不一致。");
        }
        if (output.PrintPose is not (null or "open-up"))
        {
            throw new InvalidDataException("桌面托盘推荐姿态无效。");
        }
        if (TextOutlines.Count > 2 || Patterns.Count > 2 || QrCodes.Count != 0)
        {
            throw new InvalidDataException("桌面托盘资源数量超限。");
        }

        // Each required entry pairs a text Slot with the FontSlot parameter holding its font key;
        // the outline loop below depends on this list.
        var requiredTexts = DeskTrayParameterResolver.RequiredTextSlots(Parameters);
        foreach (var (slot, outline) in TextOutlines)
        {
            // When no entry matches, FirstOrDefault yields the default tuple, whose FontSlot is
            // null. An outline stored under a slot that the parameters do not require therefore
            // fails the contentSlot null check below.
            var contentSlot = requiredTexts.FirstOrDefault(r => r.Slot == slot).FontSlot;
            if (contentSlot is null || outline is null || outline.Font is null ||
                outline.Clusters is null || outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
            {
                throw new InvalidDataException("桌面托盘字体轮廓无效。");
            }
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(static c => c.Contours).ToArray(),
                100_000d);
            if (!Parameters.TryGetValue(slot, out var textValue) ||
                textValue is not TemplateTextValue text || text.Value != outline.Text)
            {
                throw new InvalidDataException("桌面托盘字体轮廓与文字参数不一致。");
            }
            // contentSlot is the font parameter name found for this slot, so each tray text can
            // use a different font.
            if (((TemplateTextValue)Parameters[contentSlot]).Value != outline.Font.Key)
            {
                throw new InvalidDataException("桌面托盘字体轮廓与字面身份不一致。");
            }
        }
        foreach (var pattern in Patterns.Values)
        {
            pattern.Validate();
        }
        var requiredPatterns = DeskTrayParameterResolver.RequiredPatterns(Parameters);
        // This compares required entries by their Slot field; patterns follow the same three rules
        // as the label.
        if (requiredTexts.Any(slot => !TextOutlines.ContainsKey(slot.Slot)) ||
            requiredPatterns.Any(p => !Patterns.TryGetValue(p.Item1, out var region) || region.AssetId != p.Item2) ||
            Patterns.Keys.Any(k => requiredPatterns.All(p => p.Item1 != k)))
        {
            throw new InvalidDataException("桌面托盘缺少当前内容所需的字体轮廓或图案。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("桌面托盘结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("桌面托盘测量快照无效。");
        }
        // The tray is fingerprinted with the same inputs as the other two kinds, so any change to
        // parameters, resources or the body's item id must come with a recomputed
        // InputFingerprint.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("桌面托盘源摘要不一致。");
        }
    }
}
