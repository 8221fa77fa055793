/*
 * Checks a pasted part-set snapshot for one of three template kinds: pattern coaster, photo plaque
 * and light panel, or cookie cutter and stamper. Each check throws InvalidDataException at the
 * first mismatch. All three run in the same order: versions, then parameters against the template
 * definition, then output members and their meshes, then the kind's own source snapshots, then
 * result version and measurement bounds. Each ends by recomputing the input fingerprint and
 * comparing it with the stored one. They read the record's shared state, such as Parameters,
 * Outputs, TextOutlines, PatternSources, ImageSources and SignalFields.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>稳定的一套零件集数字模板粘贴快照。</summary>
public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>校验图案杯垫的模板语义、几何与摘要。</summary>
    private void ValidatePatternCoaster()
    {
        // Only schema version 1 with layout policy version 1 is accepted, and this is checked
        // before any parameter is read.
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的图案杯垫模板版本。");
        // The validator may report several issues, but only the codes unknown, type and allowlist
        // cause rejection below; any other issue code does not fail this check.
        var parameterIssues = TemplateParameterValidator.Validate(
            PatternCoasterTemplateDefinition.Definition, Parameters).Issues;
        // 本地源文本非原语参数，不被原语校验覆盖；只凭资源描述校验，参数改写或缺失都不放行。
        if (PatternCoasterTemplateDefinition.Definition.Parameters
                .Any(p => p.Id is not ("cu.src" or "q.src")
                    && !Parameters.ContainsKey(p.Id))
            || parameterIssues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("图案杯垫参数不完整或类型不符。");
        // The coaster has exactly one member. A second output, a null entry, a role other than
        // "body" or an empty item id all fail.
        if (Outputs.Count != 1 || Outputs[0] is null
            || Outputs[0].Role != "body"
            || Outputs[0].ItemId == Guid.Empty)
            throw new InvalidDataException("图案杯垫成员与样式不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            // A null Mesh or PrintFrame is rejected here, before their Validate calls are reached;
            // names must be non-blank and at most 200 characters.
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
                || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("图案杯垫成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // These limits are on array lengths: 1,500,000 for vertices and 4,500,000 for triangle
            // indices. The stored mesh fingerprint must equal a fresh CadTemplateInstance.Hash of
            // the mesh, so any edited geometry is caught.
            if (output.Mesh.Vertices.Length > 1500000
                || output.Mesh.TriangleIndices.Length > 4500000
                || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("图案杯垫成员网格超限或摘要不一致。");
            if (output.Revision is < 1)
                throw new InvalidDataException("图案杯垫成员结果版本无效。");
            // The geometry fingerprint is optional; when present it must be exactly 64 hex digits
            // in either case, so 63 characters or a 'g' fails.
            if (output.GeometryFingerprint is { } geometry
                && (geometry.Length != 64 || !geometry.All(Uri.IsHexDigit)))
                throw new InvalidDataException("图案杯垫成员本地几何指纹无效。");
            // The pose is optional; when set it must be one of the template's listed poses.
            if (output.PrintPose is { } pose
                && !PatternCoasterTemplateDefinition.AllPoses.Contains(pose))
                throw new InvalidDataException("图案杯垫推荐姿态无效。");
        }
        // 本地模板的文字快照、图案区域与二维码恒为空；非空即校验拒绝。
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0)
            throw new InvalidDataException("图案杯垫不含文字快照、图案区域与二维码。");
        // 源文本须与安全解析出的资源描述一致，目前为单一资源；不做任何规范化改动。
        Parameters.TryGetValue("pt.res", out var resourceValue);
        // A missing or non-text pt.res value counts as an empty string, which means no SVG
        // resource.
        var resourceText = resourceValue is TemplateTextValue resourceText0 ? resourceText0.Value : "";
        // The resolver is consulted only for non-empty text. With empty text the resource stays
        // null, and any pattern source is then rejected below.
        var resource = resourceText.Length == 0 ? null : PatternCoasterParameterResolver.SvgResource(Parameters);
        if (resourceText.Length > 0 && resource is null)
            throw new InvalidDataException("图案杯垫本地 SVG 资源描述无效。");
        // A null or empty PatternSources skips the check. Any entry requires a resolved resource
        // and allows only one source.
        if (PatternSources is { Count: > 0 } sources)
        {
            if (resource is null || sources.Count != 1)
                throw new InvalidDataException("图案杯垫本地 SVG 源文本与资源引用不一致。");
            // The single key must match the resource id and also equal the content id recomputed
            // from the text itself. The text must be 1 to 2,000,000 characters.
            var (key, text) = sources.First();
            if (key != resource.Id || text is null || text.Length == 0
                || text.Length > 2000000
                || PatternCoasterParameterResolver.SvgContentId(text) != key)
                throw new InvalidDataException("图案杯垫本地 SVG 源文本的内容身份不符。");
        }
        if (ResultVersion < 1)
            throw new InvalidDataException("图案杯垫结果版本无效。");
        // Measurements allow at most 256 entries, keys of at most 64 characters and finite values,
        // so NaN or infinity fails. Notes allow at most 64 non-null entries of at most 400
        // characters each.
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("图案杯垫测量快照无效。");
        // The fingerprint covers template id, parameters, text outlines, patterns, QR codes, role
        // and item-id pairs, origin and layout version. Meshes and source texts are checked
        // separately above.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("图案杯垫源摘要不一致。");
    }

    /// <summary>校验照片纪念牌与灯片的模板语义、几何与摘要。</summary>
    private void ValidatePhotoPlaque()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的照片纪念牌与灯片模板版本。");
        var parameterIssues = TemplateParameterValidator.Validate(
            PhotoPlaqueTemplateDefinition.Definition, Parameters).Issues;
        // The four source parameters are exempt from the presence check; every other declared
        // parameter must appear.
        if (PhotoPlaqueTemplateDefinition.Definition.Parameters
                .Any(p => p.Id is not ("dk.src" or "sp.src" or "ob.src" or "lt.src")
                    && !Parameters.ContainsKey(p.Id))
            || parameterIssues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("照片纪念牌与灯片参数不完整或类型不符。");
        // A missing mount or one of the wrong type becomes an empty string, which fails unless
        // Mounts lists an empty value.
        Parameters.TryGetValue("mt", out var mountParameter);
        var mount = mountParameter is TemplateEnumValue mountValue ? mountValue.Value : "";
        if (!PhotoPlaqueTemplateDefinition.Mounts.Contains(mount))
            throw new InvalidDataException("照片纪念牌与灯片安装方式无效。");
        // The mount decides the set of member roles expected in Outputs.
        var expected = PhotoPlaqueTemplateDefinition.MembersOf(mount);
        // The output count must equal the expected count, with no nulls, and each expected role
        // must occur exactly once. Item ids must be non-empty and distinct; two outputs sharing
        // one item id fail even if their roles differ.
        if (Outputs.Count != expected.Count
            || Outputs.Any(o => o is null)
            || !expected.All(r => Outputs.Count(o => o!.Role == r) == 1)
            || Outputs.Any(o => o!.ItemId == Guid.Empty)
            || Outputs.Select(o => o!.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("照片纪念牌与灯片成员与安装方式不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
                || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("照片纪念牌与灯片成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // This kind allows up to 2,000,000 vertex entries, more than the coaster's 1,500,000.
            if (output.Mesh.Vertices.Length > 2000000
                || output.Mesh.TriangleIndices.Length > 4500000
                || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("照片纪念牌与灯片成员网格超限或摘要不一致。");
            if (output.Revision is < 1)
                throw new InvalidDataException("照片纪念牌与灯片成员结果版本无效。");
            if (output.GeometryFingerprint is { } geometry
                && (geometry.Length != 64 || !geometry.All(Uri.IsHexDigit)))
                throw new InvalidDataException("照片纪念牌与灯片成员本地几何指纹无效。");
            if (output.PrintPose is { } pose
                && !PhotoPlaqueTemplateDefinition.AllPoses.Contains(pose))
                throw new InvalidDataException("照片纪念牌与灯片推荐姿态无效。");
        }
        // 本地模板的文字快照、图案区域、二维码与 SVG 源文本恒为空。
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0
            || PatternSources is not null)
            throw new InvalidDataException("照片纪念牌与灯片不含文字快照、图案区域、二维码与 SVG 源文本。");
        // A null ImageSources skips this check, and an empty one passes too. The image resource is
        // resolved only when the dictionary exists.
        if (ImageSources is { } imageSources)
        {
            var image = PhotoPlaqueParameterResolver.ImageResource(Parameters);
            // At most one entry is allowed, keyed by the resolved image id. If no image resolves,
            // any entry fails. Its bytes must be 1 to 25,000,000 long.
            if (imageSources.Count > 1
                || imageSources.Any(p => image is null || p.Key != image.Id || p.Value is null
                    || p.Value.Length == 0
                    || p.Value.Length > 25000000))
                throw new InvalidDataException("照片纪念牌与灯片原图字节与图片引用不一致。");
        }
        // Signal fields allow at most one entry, keyed by the resolved field id. That key must
        // also pass IsFieldId and hold a non-null value.
        if (SignalFields is { } fields)
        {
            var fieldId = PhotoPlaqueParameterResolver.FieldId(Parameters);
            if (fields.Count > 1
                || fields.Any(p => p.Key != fieldId
                    || !PhotoPlaqueParameterResolver.IsFieldId(p.Key) || p.Value is null))
                throw new InvalidDataException("照片纪念牌与灯片有效信号场与场引用不一致。");
        }
        if (ResultVersion < 1)
            throw new InvalidDataException("照片纪念牌与灯片结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("照片纪念牌与灯片测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("照片纪念牌与灯片源摘要不一致。");
    }

    /// <summary>校验饼干切模与压印器的模板语义、几何与摘要。</summary>
    private void ValidateCookieCutter()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的饼干切模与压印器模板版本。");
        var parameterIssues = TemplateParameterValidator.Validate(
            CookieCutterTemplateDefinition.Definition, Parameters).Issues;
        // Three source parameters are exempt from the presence check here.
        if (CookieCutterTemplateDefinition.Definition.Parameters
                .Any(p => p.Id is not ("m.src" or "sp.src" or "ob.src")
                    && !Parameters.ContainsKey(p.Id))
            || parameterIssues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("饼干切模与压印器参数不完整或类型不符。");
        Parameters.TryGetValue("mt", out var structureParameter);
        var structure = structureParameter is TemplateEnumValue structureValue ? structureValue.Value : "";
        // The structure is read from the same "mt" key the plaque uses for its mount, with the
        // same empty-string fallback.
        if (!CookieCutterTemplateDefinition.Structures.Contains(structure))
            throw new InvalidDataException("饼干切模与压印器结构无效。");
        var expected = CookieCutterTemplateDefinition.MembersOf(structure);
        if (Outputs.Count != expected.Count
            || Outputs.Any(o => o is null)
            || !expected.All(r => Outputs.Count(o => o!.Role == r) == 1)
            || Outputs.Any(o => o!.ItemId == Guid.Empty)
            || Outputs.Select(o => o!.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("饼干切模与压印器成员与结构不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
                || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("饼干切模与压印器成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // The cookie cutter allows up to 6,000,000 triangle indices, against 4,500,000 for the
            // other two kinds.
            if (output.Mesh.Vertices.Length > 2000000
                || output.Mesh.TriangleIndices.Length > 6000000
                || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("饼干切模与压印器成员网格超限或摘要不一致。");
            if (output.Revision is < 1)
                throw new InvalidDataException("饼干切模与压印器成员结果版本无效。");
            // Checking the fingerprint format is left to the resolver's IsFingerprint rather than
            // an inline hex test.
            if (output.GeometryFingerprint is { } geometry
                && !CookieCutterParameterResolver.IsFingerprint(geometry))
                throw new InvalidDataException("饼干切模与压印器成员本地几何指纹无效。");
            // Poses are checked per role, so a pose valid for one member can be rejected on
            // another.
            if (output.PrintPose is { } pose
                && !CookieCutterTemplateDefinition.PoseKeysOf(output.Role).Contains(pose))
                throw new InvalidDataException("饼干切模与压印器推荐姿态无效或与成员不符。");
        }
        // 本地模板的图案区域、二维码与有效信号场恒为空。
        if (Patterns.Count != 0 || QrCodes.Count != 0)
            throw new InvalidDataException("饼干切模与压印器不含图案区域与二维码。");
        // A missing or non-text "t.s" becomes empty text, and a missing or non-enum "t.f" becomes
        // an empty font value.
        var text = Parameters.TryGetValue("t.s", out var t)
            && t is TemplateTextValue to
            ? to.Value : "";
        var fontValue = Parameters.TryGetValue("t.f", out var f)
            && f is TemplateEnumValue fo
            ? fo.Value : "";
        // Empty text must come with no glyph snapshots at all.
        if (text.Length == 0 && TextOutlines.Count != 0)
            throw new InvalidDataException("饼干切模与压印器文字为空，但仍有字形快照。");
        if (TextOutlines.Count != 0)
        {
            // 每个快照的字体身份与轮廓必须与它所挂载文字、字体参数逐一一致。
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal)
                    .SetEquals(CookieCutterTemplateDefinition.TextSlots(text)))
                throw new InvalidDataException("饼干切模与压印器字形快照的槽位与文字不一致。");
            foreach (var (slot, outline) in TextOutlines)
            {
                // A null ContentSha256 gives a null length, which is not 64 and so is rejected.
                // Only the hash's length is checked here, not its characters.
                if (outline is null || outline.Font is null || outline.Clusters is null
                    || outline.Version != 1
                    || outline.Clusters.Length is < 1 or > 256
                    || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("饼干切模与压印器字形快照无效。");
                // The contours of all clusters are flattened into one array and checked in a
                // single call with the bound 100000.
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(c => c.Contours).ToArray(),
                    100000d);
                // The "main" slot must carry the text parameter itself; every other slot must
                // carry its ReferenceText.
                var expectedText = slot == "main"
                    ? text : CookieCutterTemplateDefinition.ReferenceText(slot);
                if (outline.Text != expectedText)
                    throw new InvalidDataException("饼干切模与压印器字形快照与文字参数不一致。");
                // The font family is derived from the font enum value, so changing the font
                // parameter without new snapshots fails here.
                if (outline.Font.Family != CookieCutterTemplateDefinition.FontFamily(fontValue))
                    throw new InvalidDataException("饼干切模与压印器字形快照与字体参数不一致。");
            }
        }
        if (PatternSources is { Count: > 0 } sources)
        {
            // 受保留的原始源文本只能来自外形或参考图所保留的同一本地资源；
            // 未知或不再受保留的源文本视为漂移并拒绝。
            var keepIds = new HashSet<string>(StringComparer.Ordinal);
            // A resource counts as kept only when Keep is true and the resource name is non-empty.
            // If the outline keeps X and the reference is not kept, a source keyed by the
            // reference's resource fails.
            if (CookieCutterParameterResolver.SvgOutline(Parameters) is { Keep: true,
                    Resource.Length: > 0 } keptOutline)
                keepIds.Add(keptOutline.Resource);
            if (CookieCutterParameterResolver.SvgReference(Parameters) is { Keep: true,
                    Resource.Length: > 0 } keptReference)
                keepIds.Add(keptReference.Resource);
            foreach (var (key, body) in sources)
            {
                // Each key must be kept, be a valid SVG content id and hold a non-empty body.
                if (!keepIds.Contains(key) || !CookieCutterParameterResolver.IsSvgContentId(key)
                    || body is null || body.Length == 0)
                    throw new InvalidDataException(
                        "饼干切模与压印器原始 SVG 源文本与资源引用或内容身份不一致。");
                // The body is capped at 2,000,000 characters, and its recomputed content id must
                // equal its key.
                if (body.Length > 2000000
                    || CookieCutterParameterResolver.SvgContentId(body) != key)
                    throw new InvalidDataException(
                        "饼干切模与压印器原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        if (ImageSources is { Count: > 0 } images)
        {
            // 任何受保留的描摹参考图字节只能来自同一本地资源；未受保留即视为漂移并拒绝。
            var keep = Parameters.TryGetValue("tr.keep", out var tk)
                       && tk is TemplateBooleanValue { Value: true };
            // With no trace resolved, the expected key becomes an empty string.
            var trace = CookieCutterParameterResolver.Trace(Parameters)?.Resource ?? "";
            // If tr.keep is missing, false or not a boolean, any image entry fails. Otherwise one
            // entry is allowed, keyed by the trace resource and a valid content id, with 1 to
            // 8,000,000 bytes.
            if (!keep || images.Count > 1
                || images.Any(p => p.Key != trace || !CookieCutterTraceReference.IsContentId(p.Key)
                    || p.Value is null || p.Value.Length == 0
                    || p.Value.Length > 8000000))
                throw new InvalidDataException("饼干切模与压印器描摹参考图字节与引用不一致。");
        }
        // Unlike the plaque, this kind rejects even an empty signal-field dictionary; only null
        // passes.
        if (SignalFields is not null)
            throw new InvalidDataException("饼干切模与压印器不含有效信号场。");
        if (ResultVersion < 1)
            throw new InvalidDataException("饼干切模与压印器结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("饼干切模与压印器测量快照无效。");
        // As with the other kinds, the recomputed fingerprint does not include retained SVG texts
        // or image bytes.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("饼干切模与压印器源摘要不一致。");
    }
}
