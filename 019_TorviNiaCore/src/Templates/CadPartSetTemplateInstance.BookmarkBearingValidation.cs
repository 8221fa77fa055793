/*
 * Three private validators check a template instance record for the bookmark, bearing-housing and
 * bushing template kinds, and throw InvalidDataException at the first rule it breaks. Each runs
 * the same sequence: schema and layout-policy version, parameters against the template definition,
 * the output members with their meshes, print frames and poses, the kind-specific extras, limits
 * on measurements and notes, and a recomputed input fingerprint. They only read the record's state
 * and never modify it. The fingerprint check runs last, so structural faults surface with their
 * own messages before any digest mismatch.
 */
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>校验个性书签：参数完整与类型、恰一件书签、字形快照与文字一致、网格与摘要一致。</summary>
    private void ValidateBookmark()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1) throw new InvalidDataException("不支持的个性书签版本。");
        var schema = TemplateParameterValidator.Validate(BookmarkTemplateDefinition.Definition, Parameters);
        // Every definition parameter except pg.src and batch.src must be present; validator issues
        // coded unknown, type or allowlist are fatal, while issues with any other code are
        // tolerated here.
        if (BookmarkTemplateDefinition.Definition.Parameters.Any(p => p.Id is not "pg.src" and not "batch.src" && !Parameters.ContainsKey(p.Id)) ||
            schema.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist")) throw new InvalidDataException("个性书签参数不完整或类型不符。");
        // The property pattern both requires the single output to have role "body" and binds it as
        // output for the checks that follow.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } output || output.ItemId == Guid.Empty)
            throw new InvalidDataException("个性书签成员必须恰为一件书签，物品身份有效。");
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 || output.Mesh is null || output.PrintFrame is null)
            throw new InvalidDataException("个性书签成员缺少名称、网格或打印坐标。");
        // Mesh and frame validate themselves before the size and hash checks below run on them.
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        // Limits are 2,000,000 vertex entries and 6,000,000 triangle-index entries; the stored
        // MeshFingerprint must equal a hash recomputed from the mesh, so a changed mesh with a
        // stale fingerprint is rejected.
        if (output.Mesh.Vertices.Length > 2000000 || output.Mesh.TriangleIndices.Length > 6000000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh)) throw new InvalidDataException("个性书签成员网格超限或摘要不一致。");
        // Only a value below 1 fails; the relational pattern does not match null.
        if (output.Revision is < 1) throw new InvalidDataException("个性书签成员结果版本无效。");
        // The geometry fingerprint and the print pose are optional, but when present they must
        // pass IsFingerprint and belong to Poses respectively.
        if (output.GeometryFingerprint is { } geometryFingerprint && !BookmarkParameterResolver.IsFingerprint(geometryFingerprint))
            throw new InvalidDataException("个性书签成员本地几何指纹无效。");
        if (output.PrintPose is { } bookmarkPose && !BookmarkTemplateDefinition.Poses.Contains(bookmarkPose))
            throw new InvalidDataException("个性书签推荐姿态无效。");
        if (Patterns.Count > 0 || QrCodes.Count > 0) throw new InvalidDataException("个性书签不含图案区域与二维码。");
        // Expected text slots come from the name text only when NameOn holds; otherwise the set is
        // empty, so no slot is active.
        var slots = BookmarkParameterResolver.NameOn(Parameters) ? BookmarkTemplateDefinition.NameSlots(BookmarkParameterResolver.NameText(Parameters)).ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        // Outlines without active text are rejected, but active text with no outlines at all
        // passes, because the block below is then skipped.
        if (slots.Count == 0 && TextOutlines.Count > 0) throw new InvalidDataException("个性书签没有生效的文字，但仍有字形快照。");
        if (TextOutlines.Count > 0)
        {
            // The outline keys must equal the slot set exactly, so both a missing slot and an
            // extra slot fail.
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(slots)) throw new InvalidDataException("个性书签字形快照的槽位与文字不一致。");
            foreach (var (slot, outline) in TextOutlines)
            {
                // A null ContentSha256 makes the length comparison false and fails, just as a
                // wrong length does; clusters must number 1 to 256.
                if (outline is null || outline.Font is null || outline.Clusters is null || outline.Version != 1 || outline.Clusters.Length is < 1 or > 256 || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("个性书签字形快照无效。");
                // Contours from all clusters are flattened into one array and checked together,
                // with the limit 1e5 passed to ValidateContours.
                CadTemplateInstance.ValidateContours([.. outline.Clusters.SelectMany(static c => c.Contours)], 1e5);
                // Each snapshot must match the current parameters: its text is recomputed for its
                // slot from the name text, and its font family from the name font.
                if (outline.Text != BookmarkTemplateDefinition.SlotText(slot, BookmarkParameterResolver.NameText(Parameters)))
                    throw new InvalidDataException("个性书签字形快照与文字参数不一致。");
                if (outline.Font.Family != BookmarkTemplateDefinition.FontFamily(BookmarkParameterResolver.NameFont(Parameters)))
                    throw new InvalidDataException("个性书签字形快照与字体参数不一致。");
            }
        }
        // Raw SVG sources are content-addressed: each key must be a valid SVG content id
        // referenced by the trace parameter, and hashing its 1 to 2,000,000 characters must
        // reproduce that key.
        if (PatternSources is { Count: > 0 })
        {
            var resources = new HashSet<string>(StringComparer.Ordinal);
            var trace = BookmarkParameterResolver.SvgReference(Parameters);
            // When Keep is false or the resource is empty, the allowed set stays empty and any
            // stored source fails.
            if (trace is { Keep: true, Resource.Length: > 0 }) resources.Add(trace.Resource);
            foreach (var (resource, source) in PatternSources)
            {
                if (!resources.Contains(resource) || !BookmarkParameterResolver.IsSvgContentId(resource) ||
                    source is not { Length: > 0 } || source.Length > 2000000 || BookmarkParameterResolver.SvgContentId(source) != resource)
                    throw new InvalidDataException("个性书签原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        if (ImageSources is { Count: > 0 })
        {
            // Reference image bytes need tr.keep to be a true boolean, at most one entry keyed by
            // the resolved trace resource, and a length of 1 to 8,000,000.
            var keep = Parameters.TryGetValue("tr.keep", out var flag) && flag is TemplateBooleanValue b && b.Value;
            var trace = BookmarkParameterResolver.Trace(Parameters)?.Resource ?? "";
            if (!keep || ImageSources.Count > 1 || ImageSources.Any(p =>
                p.Key != trace || !CookieCutterTraceReference.IsContentId(p.Key) ||
                p.Value is not { Length: >0 } || p.Value.Length > 8000000))
                throw new InvalidDataException("个性书签描摹参考图字节与引用不一致。");
        }
        // Any non-null SignalFields value is rejected, even an empty one.
        if (SignalFields is not null)
            throw new InvalidDataException("个性书签不含有效信号场。");
        if (ResultVersion < 1) throw new InvalidDataException("个性书签结果版本无效。");
        // Measurements: at most 256 entries, keys up to 64 characters, values finite (NaN and
        // infinities fail); notes: at most 64, each non-null and up to 400 characters.
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400)) throw new InvalidDataException("个性书签测量快照无效。");
        // The fingerprint covers template id, parameters, outlines, patterns, QR codes, each
        // output's role and item id, origin and layout policy; meshes are covered separately by
        // each output's MeshFingerprint.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) throw new InvalidDataException("个性书签源摘要不一致。");
    }

    /// <summary>校验轴承座：参数完整与类型、成员与结构精确匹配、字形/图案/二维码一律为空。</summary>
    private void ValidateBearingHousing()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1) throw new InvalidDataException("不支持的轴承座版本。");
        var schema = TemplateParameterValidator.Validate(BearingHousingTemplateDefinition.Definition, Parameters);
        // Only OptionalNumberKeys may be absent; unknown parameters are tolerated only with the
        // fx. prefix, and any fx. value must be a number or text.
        if (BearingHousingTemplateDefinition.Definition.Parameters.Any(p =>
                !BearingHousingTemplateDefinition.OptionalNumberKeys.Contains(p.Id) && !Parameters.ContainsKey(p.Id)) ||
            schema.Issues.Any(i => i.Code is "type" or "allowlist" ||
                (i.Code == "unknown" && !i.ParameterId.StartsWith("fx.", StringComparison.Ordinal))) ||
            Parameters.Any(p => p.Key.StartsWith("fx.", StringComparison.Ordinal) &&
                p.Value is not (TemplateNumberValue or TemplateTextValue))) throw new InvalidDataException("轴承座参数不完整或类型不符。");
        // A missing or non-enum structure parameter is treated as an empty string before the
        // IsStructure check.
        var structure = Parameters.TryGetValue("structure", out var sv) && sv is TemplateEnumValue se ? se.Value : "";
        if (!BearingHousingTemplateDefinition.IsStructure(structure)) throw new InvalidDataException("轴承座结构无效。");
        // The structure kind is kept for the per-member pose lookup in the loop below.
        var kind = BearingHousingTemplateDefinition.StructureKind(structure);
        var members = BearingHousingParameterResolver.Members(Parameters);
        // Outputs must mirror the resolved member roles: same count, each role exactly once, and
        // non-empty, distinct item ids. For example, members [a, b] with outputs of roles a and a
        // pass the count check but fail because b occurs zero times.
        if (Outputs.Count != members.Count || Outputs.Any(o => o is null) ||
            !members.All(r => Outputs.Count(o => o.Role == r) == 1) ||
            Outputs.Any(o => o.ItemId == Guid.Empty) ||
            Outputs.Select(static o => o.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("轴承座成员与结构不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("轴承座成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 2000000 || output.Mesh.TriangleIndices.Length > 6000000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh)) throw new InvalidDataException("轴承座成员网格超限或摘要不一致。");
            if (output.Revision is < 1) throw new InvalidDataException("轴承座成员结果版本无效。");
            // Allowed poses depend on both the member's role and the structure kind.
            if (output.PrintPose is { } pose && !BearingHousingTemplateDefinition.PoseKeysOf(output.Role, kind).Contains(pose))
                throw new InvalidDataException("轴承座推荐姿态无效或与成员不符。");
        }
        // Bearing housings carry none of the bookmark's text, pattern, QR, source or signal data,
        // so any of it fails.
        if (TextOutlines.Count > 0 || Patterns.Count > 0 || QrCodes.Count > 0) throw new InvalidDataException("轴承座不含字形快照、图案区域与二维码。");
        if (PatternSources is { Count: > 0 } || ImageSources is { Count: > 0 } || SignalFields is not null)
            throw new InvalidDataException("轴承座不含原始 SVG 源文本、描摹图字节与有效信号场。");
        if (ResultVersion < 1) throw new InvalidDataException("轴承座结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400)) throw new InvalidDataException("轴承座测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) throw new InvalidDataException("轴承座源摘要不一致。");
    }

    /// <summary>校验衬套：参数完整与类型、恰一件轴套、字形/图案/二维码一律为空。</summary>
    private void ValidateBushing()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1) throw new InvalidDataException("不支持的衬套版本。");
        var schema = TemplateParameterValidator.Validate(BushingTemplateDefinition.Definition, Parameters);
        // Unlike the bearing housing, every definition parameter is required here; no optional
        // keys are exempt.
        if (BushingTemplateDefinition.Definition.Parameters.Any(p => !Parameters.ContainsKey(p.Id)) ||
            schema.Issues.Any(i => i.Code is "type" or "allowlist" ||
                (i.Code == "unknown" && !i.ParameterId.StartsWith("fx.", StringComparison.Ordinal))) ||
            Parameters.Any(p => p.Key.StartsWith("fx.", StringComparison.Ordinal) &&
                p.Value is not (TemplateNumberValue or TemplateTextValue))) throw new InvalidDataException("衬套参数不完整或类型不符。");
        var structure = Parameters.TryGetValue("structure", out var sv) && sv is TemplateEnumValue se ? se.Value : "";
        if (!BushingTemplateDefinition.IsStructure(structure)) throw new InvalidDataException("衬套结构无效。");
        var kind = BushingTemplateDefinition.StructureKind(structure);
        // Exactly one output with role "bushing" and a non-empty item id is allowed.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "bushing" } output || output.ItemId == Guid.Empty)
            throw new InvalidDataException("衬套成员必须恰为一件轴套，物品身份有效。");
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 || output.Mesh is null || output.PrintFrame is null)
            throw new InvalidDataException("衬套成员缺少名称、网格或打印坐标。");
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        if (output.Mesh.Vertices.Length > 2000000 || output.Mesh.TriangleIndices.Length > 6000000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh)) throw new InvalidDataException("衬套成员网格超限或摘要不一致。");
        if (output.Revision is < 1) throw new InvalidDataException("衬套成员结果版本无效。");
        // The allowed poses depend on the structure kind alone, since there is only one member.
        if (output.PrintPose is { } pose && !BushingTemplateDefinition.PoseKeysOf(kind).Contains(pose))
            throw new InvalidDataException("衬套推荐姿态无效。");
        if (TextOutlines.Count > 0 || Patterns.Count > 0 || QrCodes.Count > 0) throw new InvalidDataException("衬套不含字形快照、图案区域与二维码。");
        if (PatternSources is { Count: > 0 } || ImageSources is { Count: > 0 } || SignalFields is not null)
            throw new InvalidDataException("衬套不含原始 SVG 源文本、描摹图字节与有效信号场。");
        if (ResultVersion < 1) throw new InvalidDataException("衬套结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400)) throw new InvalidDataException("衬套测量快照无效。");
        // The same recomputed input fingerprint must match the stored one.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) throw new InvalidDataException("衬套源摘要不一致。");
    }
}
