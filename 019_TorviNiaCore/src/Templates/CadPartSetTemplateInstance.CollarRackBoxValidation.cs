/*
 * Checks a stored part-set result against the rules of one of three templates (a split collar, a
 * toothbrush rack and a lidded box), and turns one of its printed members into a scene object.
 * Each validator runs in the same order: version numbers, template parameters, the member roster,
 * each member's name, mesh, print frame, revision and pose, the text, pattern and code resources,
 * the measurement snapshot, and finally a recomputed input fingerprint. The first failed rule
 * throws InvalidDataException, so later rules can rely on earlier ones having held. ToObject calls
 * Validate before it reads any member mesh.
 */
using TorviNia.Core.Models;
using System.Text.Json;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Accepts only schema and layout policy version 1; unlike the other two validators it does not
    /// look at GeneratorVersion.
    /// </summary>
    private void ValidateSplitCollar()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的分体轴环版本。");
        }
        var schema = TemplateParameterValidator.Validate(
            SplitCollarTemplateDefinition.Definition, Parameters);
        // Rejects the set if any defined parameter is absent or any issue has code "type" or
        // "allowlist". Unknown keys are tolerated only under the "fx." prefix, and those values
        // must be numbers or text, so an extra "fx.gap" = 0.2 passes and an extra "gap" fails.
        if (SplitCollarTemplateDefinition.Definition.Parameters
            .Any(p => !Parameters.ContainsKey(p.Id)) ||
            schema.Issues.Any(i => i.Code is "type" or "allowlist" ||
                (i.Code == "unknown" && !i.ParameterId.StartsWith("fx.", StringComparison.Ordinal))) ||
            Parameters.Any(p => p.Key.StartsWith("fx.", StringComparison.Ordinal) &&
                p.Value is not TemplateNumberValue and not TemplateTextValue))
        {
            throw new InvalidDataException("分体轴环参数不完整或类型不符。");
        }
        // A missing or non-enum structure parameter becomes an empty string, so IsStructure makes
        // the decision instead of a cast exception.
        var structure = Parameters.TryGetValue("structure", out var s) && s is TemplateEnumValue e
            ? e.Value : "";
        if (!SplitCollarTemplateDefinition.IsStructure(structure))
        {
            throw new InvalidDataException("分体轴环结构无效。");
        }
        var kind = SplitCollarTemplateDefinition.StructureKind(structure);
        var roles = SplitCollarTemplateDefinition.PrintRoles(kind);
        // The roster must match the structure's print roles one for one: equal counts, each role
        // exactly once, and distinct non-empty item ids. With roles A and B, the outputs A, B pass
        // and A, A fail.
        if (Outputs.Count != roles.Count ||
            Outputs.Any(o => o is null) ||
            !roles.All(r => Outputs.Count(o => o.Role == r) == 1) ||
            Outputs.Any(o => o.ItemId == Guid.Empty) ||
            Outputs.Select(o => o.ItemId).Distinct().Count() != Outputs.Count)
        {
            throw new InvalidDataException("分体轴环成员与结构不一致，或物品身份无效。");
        }
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) ||
                output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException("分体轴环成员缺少名称、网格或打印坐标。");
            }
            // Mesh and print frame are checked before the size limits and the hash, so those later
            // checks read validated data.
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 2000000 ||
                output.Mesh.TriangleIndices.Length > 6000000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException("分体轴环成员网格超限或摘要不一致。");
            }
            // The pattern "< 1" does not match null, so a member with no revision passes and only
            // 0 or a negative value is rejected.
            if (output.Revision is < 1)
            {
                throw new InvalidDataException("分体轴环成员结果版本无效。");
            }
            // A null pose means no recommendation. Otherwise the pose must be one of the keys
            // listed for this role and structure kind.
            if (output.PrintPose is not null && !SplitCollarTemplateDefinition.PoseKeysOf(output.Role, kind).Contains(output.PrintPose))
            {
                throw new InvalidDataException("分体轴环推荐姿态无效或与成员不符。");
            }
        }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0)
        {
            throw new InvalidDataException("分体轴环不含字形快照、图案区域与二维码。");
        }

        // Pattern and image sources may be null or empty, but any signal field at all is rejected.
        if (PatternSources is { Count: > 0 } || ImageSources is { Count: > 0 } || SignalFields is not null)
        {
            throw new InvalidDataException("分体轴环不含原始 SVG 源文本、描摹图字节与有效信号场。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("分体轴环结果版本无效。");
        }
        // At most 256 measurements with keys of 64 characters or fewer and finite values (NaN and
        // infinities fail), plus at most 64 notes, none of them null or longer than 400
        // characters.
        if (Measurements.Count > 256 ||
            Measurements.Any(p => p.Key.Length > 64 ||
                !double.IsFinite(p.Value)) ||
            Notes.Count > 64 ||
            Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("分体轴环测量快照无效。");
        }
        // Only the role and item-id pairs of the members enter this fingerprint, not their meshes,
        // which is why each mesh is hashed separately above.
        if (InputFingerprint != ComputeInputFingerprint(
            TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("分体轴环源摘要不一致。");
        }
    }

    private void ValidateToothbrushRack()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 ||
            LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的牙刷收纳架模板版本。");
        }
        // The evaluated model supplies the style and form that choose the member catalog and the
        // allowed poses below.
        var model = ToothbrushRackParameterResolver.EvaluateCached(Parameters);
        if (!model.IsValid)
        {
            // Only the first issue goes into the message, even when the model reports several.
            throw new InvalidDataException(
                $"牙刷收纳架参数无效：{model.Issues[0].Message}");
        }
        var catalog = ToothbrushRackTemplateDefinition.Members(model.Style);
        // Roles are compared as ordinally sorted sequences, so member order does not matter but
        // duplicates do: a catalog of a, b accepts b, a and rejects a, a.
        if (Outputs.Count != catalog.Count ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(
                StringComparer.Ordinal).SequenceEqual(
                catalog.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() !=
            Outputs.Count || Outputs.Any(x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException(
                "牙刷收纳架成员与款式不一致，或物品身份重复。");
        }
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) ||
                output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException(
                    "牙刷收纳架成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            // These limits are lower than the collar's: 1.5 million vertices and 4.5 million
            // triangle indices.
            if (output.Mesh.Vertices.Length > 1500000 ||
                output.Mesh.TriangleIndices.Length > 4500000 ||
                output.MeshFingerprint !=
                    CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException(
                    "牙刷收纳架成员网格超限或摘要不一致。");
            }
            if (output.Revision is < 1)
            {
                throw new InvalidDataException(
                    "牙刷收纳架成员结果版本无效。");
            }
            // The optional local geometry fingerprint must be exactly 64 characters, each one a
            // hex digit in either case.
            if (output.GeometryFingerprint is not null &&
                (output.GeometryFingerprint.Length != 64 ||
                 !output.GeometryFingerprint.All(Uri.IsHexDigit)))
            {
                throw new InvalidDataException(
                    "牙刷收纳架成员本地几何指纹无效。");
            }
            if (output.PrintPose is not null &&
                !ToothbrushRackTemplateDefinition.PoseCandidates(
                    output.Role, model.Form).Contains(output.PrintPose))
            {
                throw new InvalidDataException(
                    "牙刷收纳架推荐姿态无效或与成员不符。");
            }
        }
        // Here pattern sources must be null, which is stricter than the collar's check, where an
        // empty collection also passes.
        if (TextOutlines.Count != 0 || Patterns.Count != 0 ||
            QrCodes.Count != 0 || PatternSources is not null)
        {
            throw new InvalidDataException(
                "牙刷收纳架不含文字、图案与二维码。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("牙刷收纳架结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(p =>
                p.Key.Length > 64 ||
                !double.IsFinite(p.Value)) ||
            Notes.Count > 64 ||
            Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("牙刷收纳架测量快照无效。");
        }
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns,
                QrCodes, Outputs.Select(x => (x.Role, x.ItemId)), Origin,
                LayoutPolicyVersion))
        {
            throw new InvalidDataException(
                "牙刷收纳架源摘要不一致。");
        }
    }
    /// <summary>
    /// Follows the rack's order, but this template may carry text outlines and patterns, and those
    /// must match what the current parameters require.
    /// </summary>
    private void ValidateLiddedBox()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 ||
            LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的带盖盒模板版本。");
        }
        var resolution = LiddedBoxParameterResolver.Resolve(Parameters);
        if (!resolution.IsValid)
        {
            throw new InvalidDataException(
                $"带盖盒参数无效：{resolution.Issues[0].Message}");
        }
        string[] catalog = ["body", "lid"];
        // Exactly two members with the roles body and lid, in any order, and two distinct
        // non-empty item ids.
        if (Outputs.Count != 2 ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal).
                SequenceEqual(catalog.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() != 2 ||
            Outputs.Any(x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException(
                "带盖盒必须恰有 body 与 lid 两件且物品身份互不相同。");
        }
        string lidForm = ((TemplateEnumValue)Parameters["lid"]).Value;
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) ||
                output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException(
                    "带盖盒成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1500000 ||
                output.Mesh.TriangleIndices.Length > 4500000 ||
                output.MeshFingerprint !=
                    CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException(
                    "带盖盒成员网格超限或摘要不一致。");
            }
            if (output.Revision is < 1)
            {
                throw new InvalidDataException("带盖盒成员结果版本无效。");
            }
            // A body may only be recommended open-up. A lid of form C03 may only lie flat. Any
            // other lid may be top-down or open-down. Null is always allowed.
            bool placementValid = output.Role == "body"
                ? output.PrintPose is null or "open-up"
                : lidForm == "C03"
                    ? output.PrintPose is null or "flat"
                    : output.PrintPose is null or "top-down" or "open-down";
            if (!placementValid)
            {
                throw new InvalidDataException(
                    "带盖盒推荐姿态无效或与角色不符。");
            }
        }
        var requiredText = LiddedBoxParameterResolver.RequiredTextSlots(
            Parameters);
        // Caps the resources at 8 text outlines and 2 patterns, with no QR codes at all.
        if (TextOutlines.Count > 8 || Patterns.Count > 2 ||
            QrCodes.Count != 0)
        {
            throw new InvalidDataException("带盖盒资源数量超限。");
        }
        foreach (var (slot, outline) in TextOutlines)
        {
            var expected = requiredText.FirstOrDefault(r => r.Slot == slot);
            // An outline whose slot is not required finds the default entry, whose null Slot
            // rejects it. The outline also needs version 1, between 1 and 512 clusters, and a
            // 64-character font content hash.
            if (expected.Slot is null || outline is null ||
                outline.Font is null || outline.Clusters is null ||
                outline.Version != 1 || outline.Clusters.Length is < 1 or > 512 ||
                outline.Font.ContentSha256?.Length != 64)
            {
                throw new InvalidDataException("带盖盒字体轮廓无效。");
            }
            // All contours of all clusters are checked together against the limit of 200000.
            CadTemplateInstance.ValidateContours(
                outline.Clusters.SelectMany(c => c.Contours).ToArray(), 200000d);
            if (outline.Text != expected.Line)
            {
                throw new InvalidDataException(
                    "带盖盒字体轮廓与祝福文字不一致。");
            }
            // The font key baked into the outline must equal the text parameter named by the
            // slot's FontId, so changing the font without regenerating the outline fails here.
            if (((TemplateTextValue)Parameters[expected.FontId]).Value !=
                outline.Font.Key)
            {
                throw new InvalidDataException(
                    "带盖盒字体轮廓与字面身份不一致。");
            }
        }
        foreach (var region in Patterns.Values)
        {
            region.Validate();
        }
        var requiredPatterns = LiddedBoxParameterResolver.RequiredPatterns(
            Parameters);
        // Together with the loop above, this makes the outline slots exactly the required set.
        // Patterns must cover every required slot with the same asset id and may not include any
        // extra slot.
        if (requiredText.Any(slot => !TextOutlines.ContainsKey(slot.Slot)) ||
            requiredPatterns.Any(p => !Patterns.TryGetValue(p.Slot, out var r) ||
                                      r.AssetId != p.PatternId) ||
            Patterns.Keys.Any(k => requiredPatterns.All(p => p.Slot != k)))
        {
            throw new InvalidDataException(
                "带盖盒缺少当前内容所需的字体轮廓或图案。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("带盖盒结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(p =>
                p.Key.Length > 64 ||
                !double.IsFinite(p.Value)) ||
            Notes.Count > 64 ||
            Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("带盖盒测量快照无效。");
        }
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns,
                QrCodes, Outputs.Select(x => (x.Role, x.ItemId)), Origin,
                LayoutPolicyVersion))
        {
            throw new InvalidDataException("带盖盒源摘要不一致。");
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive suffix test: "lidSubtitle" matches, but "lidsubtitle" does not.
    /// </summary>
    public static bool IsSubtitle(string slot) =>
        slot.EndsWith("Subtitle", StringComparison.Ordinal);

    public CadObject ToObject(CadPartSetTemplateOutput output, Guid objectId)
    {
        Validate();
        var mesh = output.Mesh;
        // Each of the six passes over the vertices finds one bound of the axis-aligned bounding
        // box.
        var minX = mesh.Vertices.Min(v => v.Position.X);
        var maxX = mesh.Vertices.Max(v => v.Position.X);
        var minY = mesh.Vertices.Min(v => v.Position.Y);
        var maxY = mesh.Vertices.Max(v => v.Position.Y);
        var minZ = mesh.Vertices.Min(v => v.Position.Z);
        var maxZ = mesh.Vertices.Max(v => v.Position.Z);
        // For example, X values from 2 to 10 give a size of 8 and a centre of 6, and the vertex at
        // 10 then becomes 0.5 in local space.
        var size = new CadVector3(maxX - minX, maxY - minY, maxZ - minZ);
        var center = new CadVector3(
            (maxX + minX) / 2,
            (maxY + minY) / 2,
            (maxZ + minZ) / 2);
        // The vertices are shifted so that the box centre sits at the local origin and scaled to a
        // unit box, as the transform's size restores the real size. The triangle indices are
        // reused unchanged, because only positions move.
        var local = new CadMeshData(
            mesh.Vertices.Select(v => v with
            {
                Position = new CadVector3((v.Position.X - center.X) / size.X, (v.Position.Y - center.Y) / size.Y, (v.Position.Z - center.Z) / size.Z)
            }).ToArray(),
            mesh.TriangleIndices);
        // The object is a combined shape with no primitive parameters. Its transform puts the box
        // centre at the instance origin plus the centre, with zero rotation and the bounding size
        // as scale, which maps the unit mesh back to its stored position.
        return CadObject.Create(CadShapeKind.Combined, output.Name) with
        {
            Id = objectId,
            ItemId = output.ItemId,
            MeshData = local,
            PrimitiveParameters = null,
            Transform = new CadTransform(
                Origin + center, CadVector3.Zero, size)
        };
    }
}
