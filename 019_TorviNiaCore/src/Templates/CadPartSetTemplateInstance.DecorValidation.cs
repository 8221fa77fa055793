/*
 * Checks that a stored template instance is self-consistent before it is used, with one private
 * validator each for the flower-frog, picture-frame and holiday-pendant templates. The validators
 * share one sequence: version gate, parameter completeness against the template definition, the
 * key enum choice, expected output roles and item ids, per-output mesh and print-frame checks,
 * which content kinds are allowed, result version, measurement and note limits, and finally a
 * recomputed input fingerprint. Most checks stop at the first failure with an
 * InvalidDataException. The nested Validate and ValidateContours calls may fail in their own way.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    private void ValidateFlowerFrog()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的插花定位盘模板版本。");
        // Only issues coded unknown, type or allowlist reject the instance here, so issues with
        // any other code are tolerated.
        var issues = TemplateParameterValidator.Validate(FlowerFrogTemplateDefinition.Definition, Parameters).Issues;
        // Every defined parameter must be present except v.src and s.src, which may be absent.
        if (FlowerFrogTemplateDefinition.Definition.Parameters.Any(p =>
            p.Id is not ("v.src" or "s.src") &&
            !Parameters.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("插花定位盘参数不完整或类型不符。");
        // A missing or non-enum value does not throw here. It falls through to the membership
        // check below.
        var shape = Parameters.TryGetValue("sh", out var value) && value is TemplateEnumValue sh ? sh.Value : "";
        var layout = Parameters.TryGetValue("lay", out var layoutValue) && layoutValue is TemplateEnumValue lay
            ? lay.Value : "";
        if (!FlowerFrogTemplateDefinition.Shapes.Contains(shape) ||
            !FlowerFrogTemplateDefinition.Layouts.Contains(layout))
            throw new InvalidDataException("插花定位盘外形或孔位布局无效。");
        // Exactly one output is expected, with role body and a non-empty item id. The null test
        // comes before the property reads, so short-circuiting avoids dereferencing null.
        if (Outputs.Count != 1 || Outputs[0] is null || Outputs[0].Role != "body" ||
            Outputs[0].ItemId == Guid.Empty)
            throw new InvalidDataException("插花定位盘成员与样式不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("插花定位盘成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // Mesh.Validate runs before hashing, and the stored fingerprint must equal a fresh
            // hash. Any mesh edited after hashing is therefore rejected. The caps allow 1,500,000
            // vertices and 4,500,000 indices, which is 1,500,000 triangles at three indices each.
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("插花定位盘成员网格超限或摘要不一致。");
            // If Revision is nullable, a null value does not match the pattern and passes. Only
            // values below 1 are rejected.
            if (output.Revision is < 1)
                throw new InvalidDataException("插花定位盘成员结果版本无效。");
            var g = output.GeometryFingerprint;
            // The geometry fingerprint is optional. When present it must be exactly 64 characters,
            // and Uri.IsHexDigit accepts both upper- and lower-case hex.
            if (g is not null && (g.Length != 64 || !g.All(Uri.IsHexDigit)))
                throw new InvalidDataException("插花定位盘成员本地几何指纹无效。");
            var pose = output.PrintPose;
            if (pose is not null && !FlowerFrogTemplateDefinition.AllPoses.Contains(pose))
                throw new InvalidDataException("插花定位盘推荐姿态无效。");
        }
        // PatternSources must be null, not merely empty, while the other three collections must be
        // empty.
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null)
            throw new InvalidDataException("插花定位盘不含文字、图案与二维码。");
        if (ResultVersion < 1)
            throw new InvalidDataException("插花定位盘结果版本无效。");
        // Up to 256 measurements with keys of at most 64 characters; NaN and infinities are
        // rejected. Up to 64 notes, each non-null and at most 400 characters.
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("插花定位盘测量快照无效。");
        // The fingerprint covers the template id, parameters, text, patterns, QR codes, origin,
        // policy version and each output's role and item id. It does not cover names or meshes, so
        // renaming an output leaves it unchanged.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("插花定位盘源摘要不一致。");
    }

    private void ValidatePictureFrame()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的完整相框模板版本。");
        var issues = TemplateParameterValidator.Validate(PictureFrameTemplateDefinition.Definition, Parameters).Issues;
        // Five source parameters (pm.src, hw.src, ws.src, sv.src, cg.src) may be absent; every
        // other defined parameter is required.
        if (PictureFrameTemplateDefinition.Definition.Parameters.Any(p =>
            p.Id is not ("pm.src" or "hw.src" or "ws.src" or "sv.src" or "cg.src") &&
            !Parameters.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("完整相框参数不完整或类型不符。");
        var use = Parameters.TryGetValue("use", out var value) && value is TemplateEnumValue e ? e.Value : "";
        if (!PictureFrameTemplateDefinition.Uses.Contains(use))
            throw new InvalidDataException("完整相框使用方式无效。");
        // The required output roles depend on the chosen use, through the style that use maps to.
        var members = PictureFrameTemplateDefinition.Members(PictureFrameTemplateDefinition.StyleOf(use));
        // The output count must match the member count, and each member role must occur exactly
        // once. Item ids must be non-empty and distinct. For example, three outputs for three
        // roles still fail if two of them share a role, since another role then counts zero.
        if (Outputs.Count != members.Count || Outputs.Any(o => o is null) ||
            !members.All(r => Outputs.Count(o => o.Role == r) == 1) ||
            Outputs.Any(o => o.ItemId == Guid.Empty) ||
            Outputs.Select(static o => o.ItemId).Distinct().Count() != Outputs.Count)
            throw new InvalidDataException("完整相框成员与使用方式不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("完整相框成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("完整相框成员网格超限或摘要不一致。");
            if (output.Revision is < 1)
                throw new InvalidDataException("完整相框成员结果版本无效。");
            var g = output.GeometryFingerprint;
            if (g is not null && (g.Length != 64 || !g.All(Uri.IsHexDigit)))
                throw new InvalidDataException("完整相框成员本地几何指纹无效。");
            var pose = output.PrintPose;
            if (pose is not null && !PictureFrameTemplateDefinition.AllPoses.Contains(pose))
                throw new InvalidDataException("完整相框推荐姿态无效。");
        }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null)
            throw new InvalidDataException("完整相框不含文字、图案与二维码。");
        if (ResultVersion < 1)
            throw new InvalidDataException("完整相框结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("完整相框测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("完整相框源摘要不一致。");
    }

    private void ValidateHolidayPendant()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的节日与个性挂件模板版本。");
        var issues = TemplateParameterValidator.Validate(HolidayPendantTemplateDefinition.Definition, Parameters).Issues;
        // Only r.src may be absent here.
        if (HolidayPendantTemplateDefinition.Definition.Parameters.Any(p =>
            p.Id != "r.src" && !Parameters.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "unknown" or "type" or "allowlist"))
            throw new InvalidDataException("节日与个性挂件参数不完整或类型不符。");
        var structure = Parameters.TryGetValue("st", out var value) && value is TemplateEnumValue st ? st.Value : "";
        if (!HolidayPendantTemplateDefinition.Structures.Contains(structure))
            throw new InvalidDataException("节日与个性挂件材料结构无效。");
        // A non-null result from BridgeSlotIssues signals a problem with the bridge slots.
        if (HolidayPendantParameterResolver.BridgeSlotIssues(Parameters) is not null)
            throw new InvalidDataException("节日与个性挂件连接桥身份无效。");
        if (Outputs.Count != 1 || Outputs[0] is null || Outputs[0].Role != "body" ||
            Outputs[0].ItemId == Guid.Empty)
            throw new InvalidDataException("节日与个性挂件成员与样式不一致，或物品身份无效。");
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
                throw new InvalidDataException("节日与个性挂件成员缺少名称、网格或打印坐标。");
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
                throw new InvalidDataException("节日与个性挂件成员网格超限或摘要不一致。");
            if (output.Revision is < 1)
                throw new InvalidDataException("节日与个性挂件成员结果版本无效。");
            var g = output.GeometryFingerprint;
            if (g is not null && (g.Length != 64 || !g.All(Uri.IsHexDigit)))
                throw new InvalidDataException("节日与个性挂件成员本地几何指纹无效。");
            var pose = output.PrintPose;
            if (pose is not null && !HolidayPendantTemplateDefinition.AllPoses.Contains(pose))
                throw new InvalidDataException("节日与个性挂件推荐姿态无效。");
        }
        // Unlike the other two templates, text outlines and an SVG pattern source are allowed
        // here; only pattern regions and QR codes are forbidden.
        if (Patterns.Count != 0 || QrCodes.Count != 0)
            throw new InvalidDataException("节日与个性挂件不含图案区域与二维码。");
        // Text counts as on only when tx.on is present, boolean and true, so a missing flag means
        // off.
        var taggedVisible = Parameters.TryGetValue("tx.on", out var visible) &&
                            visible is TemplateBooleanValue v && v.Value;
        var text = Parameters.TryGetValue("tx.s", out var textValue) && textValue is TemplateTextValue t
            ? t.Value : "";
        var font = Parameters.TryGetValue("tx.f", out var fontValue) && fontValue is TemplateEnumValue f
            ? f.Value : "";
        // With text off, no outlines may remain. With text on, outlines are permitted but not
        // required.
        if (!taggedVisible && TextOutlines.Count != 0)
            throw new InvalidDataException("节日与个性挂件文字已关闭，但仍有字形快照。");
        if (TextOutlines.Count != 0)
        {
            if (!TextOutlines.TryGetValue("main", out var main) || main is null)
                throw new InvalidDataException("节日与个性挂件字形快照缺少本行文字。");
            // Each rune of the text maps to a reference class, and distinct classes map to slot
            // names, with main added. For example, if two runes share a class and a third has
            // another, the keys must be exactly main plus two slots.
            var expectedTags = text.EnumerateRunes()
                .Select(HolidayPendantTemplateDefinition.ReferenceClass)
                .Distinct(StringComparer.Ordinal)
                .Select(HolidayPendantTemplateDefinition.ReferenceSlot)
                .ToHashSet(StringComparer.Ordinal);
            expectedTags.Add("main");
            if (!TextOutlines.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(expectedTags))
                throw new InvalidDataException("节日与个性挂件字形快照的参考槽位与本行字符类别不一致。");
            foreach (var (role, outline) in TextOutlines)
            {
                // Each outline needs 1 to 128 clusters, version 1, and a font content hash of 64
                // characters; only the hash's length is checked.
                if (outline is null || outline.Font is null || outline.Clusters is not { Length: >= 1 and <= 128 } || outline.Version != 1 ||
                    outline.Font.ContentSha256?.Length != 64)
                    throw new InvalidDataException("节日与个性挂件字形快照无效。");
                // Contours from all clusters are flattened into one array and checked together
                // against the 100000 limit.
                CadTemplateInstance.ValidateContours(
                    outline.Clusters.SelectMany(static c => c.Contours).ToArray(), 100_000d);
                // The main outline must carry the parameter text, and each reference slot must
                // carry that slot's reference text.
                var expectedText = role == "main"
                    ? text
                    : HolidayPendantTemplateDefinition.ReferenceText(role);
                if (outline.Text != expectedText)
                    throw new InvalidDataException("节日与个性挂件字形快照与文字参数不一致。");
                if (outline.Font.Family != HolidayPendantTemplateDefinition.FontFamily(font))
                    throw new InvalidDataException("节日与个性挂件字形快照与字体参数不一致。");
            }
        }
        var svgResource = Parameters.TryGetValue("pt.res", out var pictureValue) && pictureValue is TemplateTextValue pt
            ? pt.Value : "";
        // An empty pt.res means no resource, while a non-empty one must resolve or the next check
        // throws.
        var resource = svgResource.Length == 0
            ? null
            : HolidayPendantParameterResolver.SvgResource(Parameters);
        if (svgResource.Length > 0 && resource is null)
            throw new InvalidDataException("节日与个性挂件本地 SVG 资源描述无效。");
        // A resource without a source is accepted. A source present requires a resource, exactly
        // one entry keyed by its id, at most 2,000,000 characters, and a recomputed content id
        // equal to that key.
        if (PatternSources is { Count: > 0 })
        {
            if (resource is null || PatternSources.Count != 1)
                throw new InvalidDataException("节日与个性挂件本地 SVG 源文本与资源引用不一致。");
            var (id, pattern) = PatternSources.First();
            if (id != resource.Id || pattern is not { Length: > 0 } ||
                pattern.Length > 2_000_000 ||
                HolidayPendantParameterResolver.SvgContentId(pattern) != id)
                throw new InvalidDataException("节日与个性挂件本地 SVG 源文本的内容身份不符。");
        }
        if (ResultVersion < 1)
            throw new InvalidDataException("节日与个性挂件结果版本无效。");
        if (Measurements.Count > 256 || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
            throw new InvalidDataException("节日与个性挂件测量快照无效。");
        // PatternSources is not part of this fingerprint; the SVG text is bound only through the
        // content-id check above.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("节日与个性挂件源摘要不一致。");
    }
}
