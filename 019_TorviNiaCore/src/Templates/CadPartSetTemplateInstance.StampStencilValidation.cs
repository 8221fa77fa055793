/*
 * Two validators check that a part set produced from a template still matches its own parameters.
 * One handles the hand-stamp template and one the stencil template. Each reads the instance's
 * properties without changing them and throws InvalidDataException at the first mismatch. The
 * checks run in this order: schema and layout versions, then parameter completeness and types,
 * then output members and their meshes. After that come glyph snapshots against the enabled text
 * lines, retained SVG and trace-image sources, the result version, and measurement limits. The
 * recomputed input fingerprint is compared last.
 */
namespace TorviNia.Core.Templates;

using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;

/// <summary>模板生成的成组零件，可含来源成员。</summary>
public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Validates a hand-stamp instance whose output members depend on the chosen print structure,
    /// so each parameter-derived role must have exactly one output.
    /// </summary>
    private void ValidateHandStamp()
    {
        if (SchemaVersion != 1
            || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的手工印章模板版本。");
        // Only issues coded unknown, type or allowlist are fatal here, so other issue codes from
        // the validator do not reject the instance. Every defined parameter except pp.src and
        // ob.src must be present by key.
        var result = TemplateParameterValidator.Validate(HandStampTemplateDefinition.Definition, Parameters);
        if (HandStampTemplateDefinition.Definition.Parameters
                .Any(p => p.Id is not "pp.src" and not "ob.src"
                    && !Parameters.ContainsKey(p.Id))
            || result.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("手工印章参数不完整或类型不符。");
        // A missing hst.mode, or one that is not an enum value, yields a structure that is
        // rejected unless Structures happens to contain it.
        var structure = Parameters.TryGetValue("hst.mode", out var structureValue)
            && structureValue is TemplateEnumValue ev ? ev.Value : "";
        if (!HandStampTemplateDefinition.Structures.Contains(structure))
            throw new InvalidDataException("手工印章打印结构无效。");
        // The roles come from the parameters, so the output list must match them one-to-one. For
        // example, with roles a and b, outputs with roles a and a have the right count but fail
        // because b occurs zero times. Item ids must also be non-empty and pairwise distinct.
        var members = HandStampTemplateDefinition.MembersOf(Parameters);
        if (Outputs.Count != members.Count
            || Outputs.Any(o => o is null)
            || !members.All(r => Outputs.Count(o => o.Role == r) == 1)
            || Outputs.Any(o => o.ItemId == Guid.Empty)
            || Outputs.Select(o => o.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("手工印章成员与打印结构不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            // Names are limited to 200 characters, and both the mesh and the print frame must
            // exist before their own Validate calls run.
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200
                || output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("手工印章成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // The stored MeshFingerprint is compared with a fresh hash of the mesh, so any mesh
            // edit without a refreshed fingerprint is rejected. Size caps are 2,000,000 vertices
            // and 6,000,000 indices.
            if (output.Mesh.Vertices.Length > 2_000_000
                || output.Mesh.TriangleIndices.Length > 6_000_000
                || output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("手工印章成员网格超限或摘要不一致。");
            // The pattern rejects only a present value below 1.
            if (output.Revision is < 1)
                throw new InvalidDataException("手工印章成员结果版本无效。");
            // The geometry fingerprint is optional, and its format is checked only when it is set.
            if (output.GeometryFingerprint is { } gf
                && !HandStampParameterResolver.IsFingerprint(gf))
                throw new InvalidDataException("手工印章成员本地几何指纹无效。");
            // A pose is valid only if it belongs to the pose keys of this output's own role.
            if (output.PrintPose is { } pose
                && !HandStampTemplateDefinition.PoseKeysOf(output.Role).Contains(pose))
                throw new InvalidDataException("手工印章推荐姿态无效或与成员不符。");
        }
        if (Patterns.Count != 0 || QrCodes.Count != 0)
            throw new InvalidDataException("手工印章不含图案区域与二维码。");
        // 字形快照必须与生效文字参数逐行一致。
        var activeSlots = HandStampTemplateDefinition.TextLines
            .Where(n => HandStampParameterResolver.LineOn(Parameters, n))
            .SelectMany(n => HandStampTemplateDefinition.LineSlots(
                n, HandStampParameterResolver.LineText(Parameters, n)))
            .ToHashSet(StringComparer.Ordinal);
        // An empty TextOutlines passes even when slots are active, because the checks below run
        // only when snapshots exist.
        if (activeSlots.Count == 0 && TextOutlines.Count != 0)
            throw new InvalidDataException("手工印章没有生效的文字行，但仍有字形快照。");
        if (TextOutlines.Count != 0)
        {
            // When snapshots exist, their slot keys must equal the active slots exactly, with no
            // missing or extra key.
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(activeSlots))
                throw new InvalidDataException("手工印章字形快照的槽位与文字不一致。");
            foreach (var (slot, outline) in TextOutlines)
            {
                // A null ContentSha256 also fails here, because its null length is not equal to
                // 64. Clusters must number from 1 to 256.
                if (outline is null || outline.Font is null || outline.Clusters is null
                    || outline.Version != 1 || outline.Clusters.Length is < 1 or > 256
                    || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("手工印章字形快照无效。");
                // All contours of all clusters are flattened into one array. The second argument
                // evaluates to 100000.
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(c => c.Contours).ToArray(), 0.1 * 1_000_000);
                // Each slot maps back to its line, and the snapshot text and font family must
                // equal what the current line parameters derive.
                var line = HandStampTemplateDefinition.SlotLine(slot);
                if (outline.Text != HandStampTemplateDefinition.SlotText(
                        slot, HandStampParameterResolver.LineText(Parameters, line)))
                    throw new InvalidDataException("手工印章字形快照与文字参数不一致。");
                if (outline.Font.Family != HandStampTemplateDefinition.FontFamily(
                        HandStampParameterResolver.LineFont(Parameters, line)))
                    throw new InvalidDataException("手工印章字形快照与字体参数不一致。");
            }
        }
        if (PatternSources is { Count: > 0 })
        {
            // Only the resources of SVG outline or reference parameters that are marked Keep and
            // have a non-empty resource may have stored source text.
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            if (HandStampParameterResolver.SvgOutline(Parameters) is { Keep: true, Resource.Length: > 0 } outline)
                allowed.Add(outline.Resource);
            if (HandStampParameterResolver.SvgReference(Parameters) is
                    { Keep: true, Resource.Length: > 0 } reference)
                allowed.Add(reference.Resource);
            foreach (var (resource, source) in PatternSources)
            {
                // Sources are content-addressed: the key must be well-formed and equal the content
                // id computed from the source itself. The source must also be non-empty and at
                // most 2,000,000 characters.
                if (!allowed.Contains(resource)
                    || !HandStampParameterResolver.IsSvgContentId(resource)
                    || source is not { Length: > 0 }
                    || source.Length > 2_000_000
                    || HandStampParameterResolver.SvgContentId(source) != resource)
                    throw new InvalidDataException(
                        "手工印章原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        if (ImageSources is { Count: > 0 })
        {
            // Trace image bytes are allowed only when tr.keep is a boolean true. There may be at
            // most one image, and it must sit under the trace parameter's resource key.
            var keepTraceRaw = Parameters.TryGetValue(
                "tr.keep", out var keepValueRaw)
                && keepValueRaw is TemplateBooleanValue keepRawBool && keepRawBool.Value;
            var traceRaw = HandStampParameterResolver.Trace(Parameters)?.Resource ?? "";
            if (!keepTraceRaw || ImageSources.Count > 1
                || ImageSources.Any(p => p.Key != traceRaw
                    || !CookieCutterTraceReference.IsContentId(p.Key)
                    || p.Value is not { Length: > 0 }
                    || p.Value.Length > 8_000_000L))
                throw new InvalidDataException("手工印章描摹参考图字节与引用不一致。");
        }
        // Any signal-field object, even an empty one, is rejected.
        if (SignalFields is not null)
            throw new InvalidDataException("手工印章不含有效信号场。");
        if (ResultVersion < 1)
            throw new InvalidDataException("手工印章结果版本无效。");
        // There may be at most 256 measurements, each with a key of up to 64 characters and a
        // finite value. There may be at most 64 non-null notes of up to 400 characters each.
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("手工印章测量快照无效。");
        // Only role and item id from each output enter the digest. Mesh content is covered by each
        // output's MeshFingerprint instead.
        if (InputFingerprint != ComputeInputFingerprint(
            TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("手工印章源摘要不一致。");
    }

    /// <summary>
    /// This is the stencil counterpart. It has no structure parameter and exactly one output member
    /// with role body, and its poses come from a fixed list rather than per role.
    /// </summary>
    private void ValidateStencil()
    {
        // 描画模板：仅一件模板板。
        if (SchemaVersion != 1
            || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的描画模板版本。");
        var result = TemplateParameterValidator.Validate(StencilTemplateDefinition.Definition, Parameters);
        // Unlike the hand stamp, pn.src may also be absent.
        if (StencilTemplateDefinition.Definition.Parameters
                .Any(p => p.Id is not "pp.src" and not "ob.src" and not "pn.src"
                    && !Parameters.ContainsKey(p.Id))
            || result.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("描画模板参数不完整或类型不符。");
        // The pattern match binds the single output as body only when its role is exactly body. An
        // empty item id is rejected with the same message.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } body
            || body.ItemId == Guid.Empty)
            throw new InvalidDataException("描画模板成员必须恰为一件模板板，物品身份有效。");
        if (string.IsNullOrWhiteSpace(body.Name) || body.Name.Length > 200
            || body.Mesh is null || body.PrintFrame is null)
            throw new InvalidDataException("描画模板成员缺少名称、网格或打印坐标。");
        body.Mesh.Validate();
        body.PrintFrame.Validate();
        // These are the same size caps and fingerprint recomputation as for hand-stamp members.
        if (body.Mesh.Vertices.Length > 2_000_000
            || body.Mesh.TriangleIndices.Length > 6_000_000
            || body.MeshFingerprint != CadTemplateInstance.Hash(body.Mesh))
            throw new InvalidDataException("描画模板成员网格超限或摘要不一致。");
        if (body.Revision is < 1)
            throw new InvalidDataException("描画模板成员结果版本无效。");
        if (body.GeometryFingerprint is { } gf
            && !StencilParameterResolver.IsFingerprint(gf))
            throw new InvalidDataException("描画模板成员本地几何指纹无效。");
        // Every stencil pose is checked against one shared set.
        if (body.PrintPose is { } pose
            && !StencilTemplateDefinition.Poses.Contains(pose))
            throw new InvalidDataException("描画模板推荐姿态无效。");
        if (Patterns.Count != 0 || QrCodes.Count != 0)
            throw new InvalidDataException("描画模板不含图案区域与二维码。");
        // This applies the same slot rule as the hand stamp, using the stencil's line definitions
        // and resolver.
        var activeSlots = StencilTemplateDefinition.TextLines
            .Where(n => StencilParameterResolver.LineOn(Parameters, n))
            .SelectMany(n => StencilTemplateDefinition.LineSlots(
                n, StencilParameterResolver.LineText(Parameters, n)))
            .ToHashSet(StringComparer.Ordinal);
        if (activeSlots.Count == 0 && TextOutlines.Count != 0)
            throw new InvalidDataException("描画模板没有生效的文字行，但仍有字形快照。");
        // Snapshots are optional, but when present they must cover the active slots exactly and
        // match the text and font of each line.
        if (TextOutlines.Count != 0)
        {
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(activeSlots))
                throw new InvalidDataException("描画模板字形快照的槽位与文字不一致。");
            foreach (var (slot, outline) in TextOutlines)
            {
                if (outline is null || outline.Font is null || outline.Clusters is null
                    || outline.Version != 1 || outline.Clusters.Length is < 1 or > 256
                    || outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("描画模板字形快照无效。");
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(c => c.Contours).ToArray(), 0.1 * 1_000_000);
                var line = StencilTemplateDefinition.SlotLine(slot);
                if (outline.Text != StencilTemplateDefinition.SlotText(
                        slot, StencilParameterResolver.LineText(Parameters, line)))
                    throw new InvalidDataException("描画模板字形快照与文字参数不一致。");
                if (outline.Font.Family != StencilTemplateDefinition.FontFamily(
                        StencilParameterResolver.LineFont(Parameters, line)))
                    throw new InvalidDataException("描画模板字形快照与字体参数不一致。");
            }
        }
        // Stored SVG sources must be referenced by a kept outline or reference parameter and must
        // hash back to their own key.
        if (PatternSources is { Count: > 0 })
        {
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            if (StencilParameterResolver.SvgOutline(Parameters) is { Keep: true, Resource.Length: > 0 } outline)
                allowed.Add(outline.Resource);
            if (StencilParameterResolver.SvgReference(Parameters) is
                    { Keep: true, Resource.Length: > 0 } reference)
                allowed.Add(reference.Resource);
            foreach (var (resource, source) in PatternSources)
            {
                if (!allowed.Contains(resource)
                    || !StencilParameterResolver.IsSvgContentId(resource)
                    || source is not { Length: > 0 }
                    || source.Length > 2_000_000
                    || StencilParameterResolver.SvgContentId(source) != resource)
                    throw new InvalidDataException(
                        "描画模板原始 SVG 源文本与资源引用或内容身份不一致。");
            }
        }
        // At most one trace image is allowed, only with tr.keep true, keyed by the trace resource
        // and no longer than 8,000,000.
        if (ImageSources is { Count: > 0 })
        {
            var keepTraceRaw = Parameters.TryGetValue(
                "tr.keep", out var keepValueRaw)
                && keepValueRaw is TemplateBooleanValue keepRawBool && keepRawBool.Value;
            var traceRaw = StencilParameterResolver.Trace(Parameters)?.Resource ?? "";
            if (!keepTraceRaw || ImageSources.Count > 1
                || ImageSources.Any(p => p.Key != traceRaw
                    || !CookieCutterTraceReference.IsContentId(p.Key)
                    || p.Value is not { Length: > 0 }
                    || p.Value.Length > 8_000_000L))
                throw new InvalidDataException("描画模板描摹参考图字节与引用不一致。");
        }
        if (SignalFields is not null)
            throw new InvalidDataException("描画模板不含有效信号场。");
        if (ResultVersion < 1)
            throw new InvalidDataException("描画模板结果版本无效。");
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("描画模板测量快照无效。");
        // This runs after all structural checks. Any change to the parameters, snapshots, origin
        // or output identities without a recomputed fingerprint fails here.
        if (InputFingerprint != ComputeInputFingerprint(
            TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("描画模板源摘要不一致。");
    }
}
