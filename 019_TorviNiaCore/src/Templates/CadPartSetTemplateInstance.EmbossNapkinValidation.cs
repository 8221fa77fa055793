/*
 * Two private validators check a stored template instance against the emboss-tool and napkin-ring
 * template definitions, and each throws InvalidDataException at the first mismatch it finds. Both
 * run the same ordered pass over the record's shared state. They gate the schema and layout
 * version, then check parameter completeness and types, then member outputs, then glyph snapshots
 * against the enabled text, then SVG and trace-image assets against their kept references, then
 * measurement limits, and last the recomputed input fingerprint. The emboss variant takes several
 * members chosen by the style structure and several text lines. The napkin ring takes exactly one
 * body member and one name.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>压纹板与纹理滚轮成员、开放参数与资产的复合包结构校验。</summary>
    private void ValidateEmbossTool()
    {
        // Only schema version 1 with layout policy 1 is accepted, and the check runs before any
        // parameter is read.
        if (SchemaVersion != 1
            || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的压纹板与纹理滚轮版本。");
        // Every definition parameter must be present except the four .src ids, which may be
        // missing. Only issues coded unknown, type or allowlist reject the instance at this point.
        var validation = TemplateParameterValidator.Validate(EmbossToolTemplateDefinition.Definition, Parameters);
        // 普通参数集的类型/范围失败由模板层按模板定义校验。
        if (EmbossToolTemplateDefinition.Definition.Parameters.Any(
                p => p.Id is not ("hw.src" or "mt.src" or "sp.src" or "ob.src")
                     && !Parameters.ContainsKey(p.Id))
            || validation.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("压纹板与纹理滚轮参数不完整或类型不符。");
        // A missing or non-enum style gives an empty string, which then fails the Structures
        // membership check instead of causing a cast error.
        var structure = Parameters.TryGetValue("style", out var sv) && sv is TemplateEnumValue enumValue
            ? enumValue.Value : "";
        if (!EmbossToolTemplateDefinition.Structures.Contains(structure))
            throw new InvalidDataException("压纹板与纹理滚轮结构无效。");
        var expectedRoles = EmbossToolTemplateDefinition.MembersOf(structure);
        // Outputs must match the structure's roles one-to-one: the count must equal the role count
        // and each role must occur exactly once. With roles {a, b}, outputs {a, a} have the right
        // count but still fail. Item ids must be non-empty and distinct.
        if (Outputs.Count != expectedRoles.Count || Outputs.Any(o => o is null)
            || !expectedRoles.All(r => Outputs.Count(o => o.Role == r) == 1)
            || Outputs.Any(o => o.ItemId == Guid.Empty)
            || Outputs.Select(o => o.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("压纹板与纹理滚轮成员与结构不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
                || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("压纹板与纹理滚轮成员缺少名称、网格或打印坐标。");
            // The mesh and print frame validate themselves before their sizes are read.
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // The caps are 2,000,000 vertices and 6,000,000 triangle index entries. The stored
            // mesh fingerprint must equal a hash recomputed from the mesh, so a digest that no
            // longer matches its geometry is rejected.
            if (output.Mesh.Vertices.Length > 2_000_000
                || output.Mesh.TriangleIndices.Length > 6_000_000
                || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("压纹板与纹理滚轮成员网格超限或摘要不一致。");
            // The member revision must be at least 1.
            if (output.Revision is < 1)
                throw new InvalidDataException("压纹板与纹理滚轮成员结果版本无效。");
            // The geometry fingerprint is optional, but when present it must pass the resolver's
            // format check.
            if (output.GeometryFingerprint is not null
                && !EmbossToolParameterResolver.IsFingerprint(output.GeometryFingerprint))
                throw new InvalidDataException("压纹板与纹理滚轮成员本地几何指纹无效。");
            // The print pose is optional, but it must be one of the pose keys for this member's
            // own role. A pose that is only valid for another role fails.
            if (output.PrintPose is not null
                && !EmbossToolTemplateDefinition.PoseKeysOf(output.Role).Contains(output.PrintPose))
                throw new InvalidDataException("压纹板与纹理滚轮推荐姿态无效或与成员不符。");
        }
        // These templates never carry pattern regions or QR codes.
        if (Patterns.Count > 0 || QrCodes.Count > 0)
            throw new InvalidDataException("压纹板与纹理滚轮不含图案区域与二维码。");
        // For each text line switched on, the slot keys derived from its text are gathered into
        // one ordinal set, and duplicate keys collapse.
        var requiredGlyphs = EmbossToolTemplateDefinition.TextLines
            .Where(n => EmbossToolParameterResolver.LineOn(Parameters, n))
            .SelectMany(n => EmbossToolTemplateDefinition.LineSlots(
                n, EmbossToolParameterResolver.LineText(Parameters, n)))
            .ToHashSet(StringComparer.Ordinal);
        // Glyph snapshots may be absent altogether. When no line is on, any snapshot at all is an
        // error.
        if (requiredGlyphs.Count == 0 && TextOutlines.Count > 0)
            throw new InvalidDataException("压纹板与纹理滚轮没有生效的文字行，但仍有字形快照。");
        if (TextOutlines.Count > 0)
        {
            // If any snapshots are present, their keys must equal the required slots exactly, with
            // none missing and none extra.
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(requiredGlyphs))
                throw new InvalidDataException("压纹板与纹理滚轮字形快照的槽位与文字不一致。");
            foreach (var (key, outline) in TextOutlines)
            {
                // Each snapshot must be version 1 and hold 1 to 256 clusters. Its font content
                // hash must be 64 characters long, the length of a hex SHA-256.
                if (outline is null || outline.Font is null || outline.Clusters is null
                    || outline.Version != 1
                    || outline.Clusters.Length is < 1 or > 256
                    || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("压纹板与纹理滚轮字形快照无效。");
                // The contours of all clusters are flattened and checked together under the cap of
                // 100000.
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(c => c.Contours).ToArray(), 100000);
                // The slot key is mapped back to its line, so its text and font are compared with
                // that line's parameters and not another line's.
                var line = EmbossToolTemplateDefinition.SlotLine(key);
                if (outline.Text != EmbossToolTemplateDefinition.SlotText(
                        key, EmbossToolParameterResolver.LineText(Parameters, line)))
                    throw new InvalidDataException("压纹板与纹理滚轮字形快照与文字参数不一致。");
                if (outline.Font.Family != EmbossToolTemplateDefinition.FontFamily(
                        EmbossToolParameterResolver.LineFont(Parameters, line)))
                    throw new InvalidDataException("压纹板与纹理滚轮字形快照与字体参数不一致。");
            }
        }
        // Raw SVG sources are allowed only for resources named by the outline or reference
        // parameters when those are kept. Each key must be a content id that equals the id
        // recomputed from its source, and each source must be 1 to 2,000,000 characters.
        if (PatternSources is { Count: > 0 } sources)
        {
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            var outline = EmbossToolParameterResolver.SvgOutline(Parameters);
            if (outline is { Keep: true, Resource.Length: > 0 }) allowed.Add(
                outline.Resource);
            var reference = EmbossToolParameterResolver.SvgReference(Parameters);
            if (reference is { Keep: true, Resource.Length: > 0 }) allowed.Add(
                reference.Resource);
            foreach (var (resource, source) in sources)
            {
                if (!allowed.Contains(resource) || !EmbossToolParameterResolver.IsSvgContentId(resource)
                    || source is null || source.Length == 0
                    || source.Length > 2_000_000
                    || EmbossToolParameterResolver.SvgContentId(source) != resource)
                    throw new InvalidDataException(
                        "压纹板与纹理滚轮原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        // At most one trace image may be stored, and only while tr.keep is true. Its key must
        // equal the trace resource, and it must hold 1 to 8,000,000 bytes.
        if (ImageSources is { Count: > 0 } imageSources)
        {
            var keep = Parameters.TryGetValue("tr.keep", out var keepValue)
                       && keepValue is TemplateBooleanValue { Value: true };
            // When no trace is resolved, the resource falls back to an empty string.
            var resource = EmbossToolParameterResolver.Trace(Parameters)?.Resource ?? "";
            if (!keep || imageSources.Count > 1 || imageSources.Any(p =>
                    p.Key != resource || !CookieCutterTraceReference.IsContentId(p.Key)
                    || p.Value is null || p.Value.Length == 0
                    || p.Value.Length > 8_000_000L))
                throw new InvalidDataException("压纹板与纹理滚轮描摹参考图字节与引用不一致。");
        }
        // Signal fields must be null, not just empty.
        if (SignalFields is not null)
            throw new InvalidDataException("压纹板与纹理滚轮不含有效信号场。");
        if (ResultVersion < 1)
            throw new InvalidDataException("压纹板与纹理滚轮结果版本无效。");
        // Measurements are capped at 256, each with a key of at most 64 characters and a finite
        // value. Notes are capped at 64 non-null entries of at most 400 characters.
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64
            || !double.IsFinite(p.Value)) || Notes.Count > 64 || Notes.Any(note => note is null
            || note.Length > 400))
            throw new InvalidDataException("压纹板与纹理滚轮测量快照无效。");
        // This runs last, so the hash is computed only over data that has already passed the
        // structural checks. Outputs add only their role and item id, while meshes are covered by
        // the per-member fingerprints checked earlier.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines,
                Patterns, QrCodes, Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("压纹板与纹理滚轮源摘要不一致。");
    }

    /// <summary>个性餐巾环单成员、开放参数与资产的结构校验。</summary>
    private void ValidateNapkinRing()
    {
        // The napkin ring takes the same version 1 gate.
        if (SchemaVersion != 1
            || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的个性餐巾环版本。");
        // Only nk.src and batch.src may be absent here.
        var validation = TemplateParameterValidator.Validate(NapkinRingTemplateDefinition.Definition, Parameters);
        // 普通参数集的类型/范围失败由模板层按模板定义校验。
        if (NapkinRingTemplateDefinition.Definition.Parameters.Any(
                p => p.Id is not ("nk.src" or "batch.src")
                     && !Parameters.ContainsKey(p.Id))
            || validation.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("个性餐巾环参数不完整或类型不符。");
        // The list pattern requires exactly one non-null output with role "body" and binds it as
        // output for the checks that follow. Zero outputs, two outputs, or another role all fail.
        if (Outputs is not [{ Role: "body" } output] || output.ItemId == Guid.Empty)
            throw new InvalidDataException("个性餐巾环成员必须恰为一件餐巾环，物品身份有效。");
        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
            || output.Mesh is null || output.PrintFrame is null)
            throw new InvalidDataException("个性餐巾环成员缺少名称、网格或打印坐标。");
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        if (output.Mesh.Vertices.Length > 2_000_000
            || output.Mesh.TriangleIndices.Length > 6_000_000
            || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            throw new InvalidDataException("个性餐巾环成员网格超限或摘要不一致。");
        // The member revision must be at least 1, as for emboss members.
        if (output.Revision is < 1)
            throw new InvalidDataException("个性餐巾环成员结果版本无效。");
        if (output.GeometryFingerprint is not null
            && !NapkinRingParameterResolver.IsFingerprint(output.GeometryFingerprint))
            throw new InvalidDataException("个性餐巾环成员本地几何指纹无效。");
        // The pose set is not split by role, because there is only one member.
        if (output.PrintPose is not null
            && !NapkinRingTemplateDefinition.Poses.Contains(output.PrintPose))
            throw new InvalidDataException("个性餐巾环推荐姿态无效。");
        if (Patterns.Count > 0 || QrCodes.Count > 0)
            throw new InvalidDataException("个性餐巾环不含图案区域与二维码。");
        // The required slots come from the name only while it is switched on. Otherwise the set is
        // empty, so any snapshot is rejected.
        var requiredGlyphs = NapkinRingParameterResolver.NameOn(Parameters)
            ? NapkinRingTemplateDefinition.NameSlots(NapkinRingParameterResolver.NameText(Parameters))
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        if (requiredGlyphs.Count == 0 && TextOutlines.Count > 0)
            throw new InvalidDataException("个性餐巾环没有生效的姓名，但仍有字形快照。");
        if (TextOutlines.Count > 0)
        {
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(requiredGlyphs))
                throw new InvalidDataException("个性餐巾环字形快照的槽位与姓名不一致。");
            foreach (var (key, outline) in TextOutlines)
            {
                if (outline is null || outline.Font is null || outline.Clusters is null
                    || outline.Version != 1
                    || outline.Clusters.Length is < 1 or > 256
                    || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("个性餐巾环字形快照无效。");
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(c => c.Contours).ToArray(), 100000);
                // There is no slot-to-line lookup here: every slot is compared against the single
                // name text.
                if (outline.Text != NapkinRingTemplateDefinition.SlotText(key,
                        NapkinRingParameterResolver.NameText(Parameters)))
                    throw new InvalidDataException("个性餐巾环字形快照与姓名参数不一致。");
                if (outline.Font.Family != NapkinRingTemplateDefinition.FontFamily(
                        NapkinRingParameterResolver.NameFont(Parameters)))
                    throw new InvalidDataException("个性餐巾环字形快照与字体参数不一致。");
            }
        }
        // Only the kept SVG reference resource may have a stored source. Unlike the emboss tool,
        // there is no outline resource.
        if (PatternSources is { Count: > 0 } sources)
        {
            var allowedResource = new HashSet<string>(StringComparer.Ordinal);
            var reference = NapkinRingParameterResolver.SvgReference(Parameters);
            if (reference is { Keep: true, Resource.Length: > 0 })
                allowedResource.Add(reference.Resource);
            foreach (var (resource, source) in sources)
            {
                if (!allowedResource.Contains(resource)
                    || !NapkinRingParameterResolver.IsSvgContentId(resource)
                    || source is null || source.Length == 0
                    || source.Length > 2_000_000
                    || NapkinRingParameterResolver.SvgContentId(source) != resource)
                    throw new InvalidDataException(
                        "个性餐巾环原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        // The trace-image rule is the same as for the emboss tool: one image at most, tr.keep must
        // be true, and the key must match the trace resource.
        if (ImageSources is { Count: > 0 } imageSources)
        {
            var keep = Parameters.TryGetValue("tr.keep", out var keepValue)
                       && keepValue is TemplateBooleanValue { Value: true };
            var resource = NapkinRingParameterResolver.Trace(Parameters)?.Resource ?? "";
            if (!keep || imageSources.Count > 1 || imageSources.Any(p =>
                    p.Key != resource || !CookieCutterTraceReference.IsContentId(p.Key)
                    || p.Value is null || p.Value.Length == 0
                    || p.Value.Length > 8_000_000L))
                throw new InvalidDataException("个性餐巾环描摹参考图字节与引用不一致。");
        }
        if (SignalFields is not null)
            throw new InvalidDataException("个性餐巾环不含有效信号场。");
        if (ResultVersion < 1)
            throw new InvalidDataException("个性餐巾环结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64
            || !double.IsFinite(p.Value)) || Notes.Count > 64 || Notes.Any(note => note is null
            || note.Length > 400))
            throw new InvalidDataException("个性餐巾环测量快照无效。");
        // The fingerprint is recomputed from the same inputs as for the emboss tool, including the
        // single (body, item id) pair.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines,
                Patterns, QrCodes, Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("个性餐巾环源摘要不一致。");
    }
}
