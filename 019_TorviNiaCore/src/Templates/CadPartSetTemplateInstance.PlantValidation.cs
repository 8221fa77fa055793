/*
 * Four private validators reject an instance whose stored data does not match its template kind,
 * and each throws InvalidDataException with a message on the first failed rule. All four run the
 * same sequence: a version gate, parameter completeness and type checks against the template
 * definition, a style and member check, per-output mesh and frame checks, limits on attached
 * resources and on the measurement snapshot, and finally a recomputed input fingerprint. The shim
 * and wedge validator expects exactly one output. The other three derive the expected output roles
 * from the chosen style, and only the plant-label validator accepts text outlines.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Single-body variant: the style is checked only when a "style" parameter exists as an enum
    /// value, so an absent style passes here. Unlike the other three validators, a "length" issue
    /// from the parameter validator is fatal.
    /// </summary>
    private void ValidateShimWedge()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的轻载垫块与找平楔模板版本。");
        }

        // Only issues coded unknown, type, allowlist or length reject the instance; any other
        // issue code the validator reports does not stop this method.
        var validation = TemplateParameterValidator.Validate(
            ShimWedgeTemplateDefinition.Definition,
            Parameters);
        // Every parameter declared by the definition must be present, except "f.src", which may be
        // omitted.
        if (ShimWedgeTemplateDefinition.Definition.Parameters.Any(p =>
                p.Id != "f.src" && !Parameters.ContainsKey(p.Id)) ||
            validation.Issues.Any(i =>
                i.Code is "unknown" or "type" or "allowlist" or "length"))
        {
            throw new InvalidDataException("轻载垫块与找平楔参数不完整或类型不符。");
        }

        if (Parameters.TryGetValue("style", out var style) &&
            style is TemplateEnumValue styleValue &&
            !ShimWedgeTemplateDefinition.Styles.Contains(styleValue.Value))
        {
            throw new InvalidDataException("轻载垫块与找平楔款式无效。");
        }

        // The property pattern both tests and captures the single output: it must have role "body"
        // and a non-empty ItemId, otherwise the instance is rejected.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } output ||
            output.ItemId == Guid.Empty)
        {
            throw new InvalidDataException("轻载垫块与找平楔成员必须恰为 1 件本体，且物品身份有效。");
        }

        if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
            output.Mesh is null || output.PrintFrame is null)
        {
            throw new InvalidDataException("轻载垫块与找平楔缺少名称、网格或打印坐标。");
        }
        // Mesh and frame structure are validated before the size limits and the hash comparison
        // below run on the mesh.
        output.Mesh.Validate();
        output.PrintFrame.Validate();
        // The stored MeshFingerprint must equal a fresh hash of the mesh, so a mesh changed
        // without updating its fingerprint fails here. The caps are 1,500,000 vertex entries and
        // 4,500,000 triangle index entries.
        if (output.Mesh.Vertices.Length > 1_500_000 ||
            output.Mesh.TriangleIndices.Length > 4_500_000 ||
            output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
        {
            throw new InvalidDataException("轻载垫块与找平楔网格超限或摘要不一致。");
        }
        // The relational pattern matches only a value below 1, so 0 or a negative revision is
        // rejected, while a null revision, if the type allows one, does not match and passes.
        if (output.Revision is < 1)
        {
            throw new InvalidDataException("轻载垫块与找平楔结果版本无效。");
        }
        // The recommended pose is optional, but when it is set it must be one of the template's
        // known poses.
        if (output.PrintPose is not null &&
            !ShimWedgeTemplateDefinition.AllPoses.Contains(output.PrintPose))
        {
            throw new InvalidDataException("轻载垫块与找平楔推荐姿态无效。");
        }
        // This kind carries no text outlines, patterns, QR codes or pattern sources; any of them
        // present rejects the instance.
        if (TextOutlines.Count > 0 || Patterns.Count != 0 ||
            QrCodes.Count != 0 || PatternSources is not null)
        {
            throw new InvalidDataException("轻载垫块与找平楔不含文字、图案与二维码。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("轻载垫块与找平楔结果版本无效。");
        }
        // Snapshot bounds: at most 256 measurements with keys of up to 64 characters and finite
        // values (NaN and infinities fail), and at most 64 notes, each non-null and at most 400
        // characters.
        if (Measurements.Count > 256 ||
            Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("轻载垫块与找平楔测量快照无效。");
        }
        // The fingerprint covers template id, parameters, resources, each output's (role, ItemId)
        // pair, Origin and layout policy version, but not mesh data, which the per-output
        // MeshFingerprint check covers instead. Any edit to these inputs without recomputing the
        // fingerprint is rejected.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)),
                Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("轻载垫块与找平楔源摘要不一致。");
        }
    }

    /// <summary>
    /// Multi-member variant: style is mandatory, the roles must match the style's member list, and
    /// up to four text outlines are checked against text and font parameters.
    /// </summary>
    private void ValidatePlantLabel()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的植物标签模板版本。");
        }

        var validation = TemplateParameterValidator.Validate(
            PlantLabelTemplateDefinition.Definition,
            Parameters);
        // All declared parameters except "en.src" must be present; "length" issues are not fatal
        // for this kind.
        if (PlantLabelTemplateDefinition.Definition.Parameters.Any(p =>
                p.Id != "en.src" && !Parameters.ContainsKey(p.Id)) ||
            validation.Issues.Any(i =>
                i.Code is "unknown" or "type" or "allowlist"))
        {
            throw new InvalidDataException("植物标签参数不完整或类型不符。");
        }
        // A missing or non-enum style becomes an empty string, which passes only if Styles itself
        // contains "".
        var style = Parameters.TryGetValue("style", out var styleValue) &&
                    styleValue is TemplateEnumValue value ? value.Value : "";
        if (!PlantLabelTemplateDefinition.Styles.Contains(style))
        {
            throw new InvalidDataException("植物标签款式无效。");
        }

        // Roles are compared as sorted sequences, so order does not matter but duplicates do. For
        // example, expected [a, b] accepts outputs with roles [b, a] and rejects [a, a]. The null
        // check precedes the Select calls, and short-circuiting keeps x.Role from being read on a
        // null entry.
        var expectedRoles = PlantLabelTemplateDefinition.Members(style);
        if (Outputs.Count != expectedRoles.Count ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal)
                .SequenceEqual(expectedRoles.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException("植物标签成员与款式不一致，或物品身份重复。");
        }
        // Every member must pass the same name, mesh, frame, revision and pose rules as the single
        // body in the shim and wedge check.
        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException("植物标签成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException("植物标签成员网格超限或摘要不一致。");
            }
            if (output.Revision is < 1)
            {
                throw new InvalidDataException("植物标签成员结果版本无效。");
            }
            if (output.PrintPose is not null &&
                !PlantLabelTemplateDefinition.AllPoses.Contains(output.PrintPose))
            {
                throw new InvalidDataException("植物标签推荐姿态无效。");
            }
        }
        // At most four text outlines are allowed, and patterns and QR codes are not allowed.
        if (TextOutlines.Count > 4 || Patterns.Count != 0 ||
            QrCodes.Count != 0 || PatternSources is not null)
        {
            throw new InvalidDataException("植物标签资源数量超限或含图案、二维码。");
        }
        // Every outline's font key must equal the "tx.f" text parameter; if that parameter is
        // absent or not text, the expected key is the empty string.
        var expectedKey = Parameters.TryGetValue("tx.f", out var fontValue) &&
                          fontValue is TemplateTextValue fontText
            ? fontText.Value : "";
        // Each outline needs version 1, between 1 and 128 clusters, and a font content hash string
        // of exactly 64 characters; only the length is checked here. All clusters' contours are
        // flattened into one array for ValidateContours.
        foreach (var (slot, outline) in TextOutlines)
        {
            if (outline is null || outline.Font is null || outline.Clusters is null ||
                outline.Version != 1 ||
                outline.Clusters.Length is < 1 or > 128 ||
                outline.Font.ContentSha256?.Length != 64)
            {
                throw new InvalidDataException("植物标签字体轮廓无效。");
            }
            CadTemplateInstance.ValidateContours(
                outline.Clusters.SelectMany(c => c.Contours).ToArray(),
                100000d);
            string expectedText;
            // The slot decides the expected text: the two reference slots expect fixed single
            // characters, and "tx.m" or "tx.s" must equal their text parameter. Any other slot, or
            // a tx slot whose parameter is missing or not text, is rejected.
            if (slot == "ref.han") expectedText = "国";
            else if (slot == "ref.lat") expectedText = "H";
            else if (slot is "tx.m" or "tx.s" &&
                     Parameters.TryGetValue(slot, out var textParameter) &&
                     textParameter is TemplateTextValue text)
            {
                expectedText = text.Value;
            }
            else
            {
                throw new InvalidDataException("植物标签字体轮廓槽位无效。");
            }
            if (outline.Text != expectedText)
            {
                throw new InvalidDataException("植物标签字体轮廓与文字参数不一致。");
            }
            // The font key check runs after the text check, so a slot with both mismatches reports
            // the text mismatch.
            if (outline.Font.Key != expectedKey)
            {
                throw new InvalidDataException("植物标签字体轮廓与字面身份不一致。");
            }
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("植物标签结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("植物标签测量快照无效。");
        }
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)),
                Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("植物标签源摘要不一致。");
        }
    }

    /// <summary>
    /// This validator has the same shape as the plant-label one, but it permits no text outlines at
    /// all and adds an optional per-member geometry fingerprint check.
    /// </summary>
    private void ValidatePlanter()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的花盆与底托模板版本。");
        }

        var validation = TemplateParameterValidator.Validate(
            PlanterTemplateDefinition.Definition,
            Parameters);
        // Only "r.src" may be omitted from the declared parameters.
        if (PlanterTemplateDefinition.Definition.Parameters.Any(p =>
                p.Id != "r.src" && !Parameters.ContainsKey(p.Id)) ||
            validation.Issues.Any(i =>
                i.Code is "unknown" or "type" or "allowlist"))
        {
            throw new InvalidDataException("花盆与底托参数不完整或类型不符。");
        }

        var style = Parameters.TryGetValue("style", out var styleValue) &&
                    styleValue is TemplateEnumValue value ? value.Value : "";
        if (!PlanterTemplateDefinition.Styles.Contains(style))
        {
            throw new InvalidDataException("花盆与底托款式无效。");
        }

        var expectedRoles = PlanterTemplateDefinition.Members(style);
        if (Outputs.Count != expectedRoles.Count ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal)
                .SequenceEqual(expectedRoles.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException("花盆与底托成员与款式不一致，或物品身份重复。");
        }

        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException("花盆与底托成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException("花盆与底托成员网格超限或摘要不一致。");
            }
            if (output.Revision is < 1)
            {
                throw new InvalidDataException("花盆与底托成员结果版本无效。");
            }
            // A geometry fingerprint, when present, must be 64 hexadecimal characters;
            // Uri.IsHexDigit accepts both upper- and lower-case a–f, so either case passes.
            if (output.GeometryFingerprint is not null &&
                (output.GeometryFingerprint.Length != 64 ||
                 !output.GeometryFingerprint.All(Uri.IsHexDigit)))
            {
                throw new InvalidDataException("花盆与底托成员本地几何指纹无效。");
            }
            if (output.PrintPose is not null &&
                !PlanterTemplateDefinition.AllPoses.Contains(output.PrintPose))
            {
                throw new InvalidDataException("花盆与底托推荐姿态无效。");
            }
        }

        // Because the count must be exactly zero, any text outline is rejected, unlike the
        // plant-label limit of four.
        if (TextOutlines.Count != 0 || Patterns.Count != 0 ||
            QrCodes.Count != 0 || PatternSources is not null)
        {
            throw new InvalidDataException("花盆与底托不含文字、图案与二维码。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("花盆与底托结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("花盆与底托测量快照无效。");
        }
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)),
                Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("花盆与底托源摘要不一致。");
        }
    }

    /// <summary>
    /// This validator applies the planter rules to the clip template's definition, styles and
    /// poses, and three source parameters may be omitted.
    /// </summary>
    private void ValidatePlantClip()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
        {
            throw new InvalidDataException("不支持的植物支撑夹模板版本。");
        }

        var validation = TemplateParameterValidator.Validate(
            PlantClipTemplateDefinition.Definition,
            Parameters);
        // The "is not ... and not ..." pattern exempts "r.src", "k.src" and "t.src"; every other
        // declared parameter must be present.
        if (PlantClipTemplateDefinition.Definition.Parameters.Any(p =>
                p.Id is not "r.src" and not "k.src" and not "t.src" &&
                !Parameters.ContainsKey(p.Id)) ||
            validation.Issues.Any(i =>
                i.Code is "unknown" or "type" or "allowlist"))
        {
            throw new InvalidDataException("植物支撑夹参数不完整或类型不符。");
        }
        var style = Parameters.TryGetValue("style", out var styleValue) &&
                    styleValue is TemplateEnumValue value ? value.Value : "";
        if (!PlantClipTemplateDefinition.Styles.Contains(style))
        {
            throw new InvalidDataException("植物支撑夹款式无效。");
        }

        var expectedRoles = PlantClipTemplateDefinition.Members(style);
        if (Outputs.Count != expectedRoles.Count ||
            Outputs.Any(x => x is null) ||
            !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal)
                .SequenceEqual(expectedRoles.Order(StringComparer.Ordinal)) ||
            Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(x => x.ItemId == Guid.Empty))
        {
            throw new InvalidDataException("植物支撑夹成员与款式不一致，或物品身份重复。");
        }

        foreach (var output in Outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Name) || output.Name.Length > 200 ||
                output.Mesh is null || output.PrintFrame is null)
            {
                throw new InvalidDataException("植物支撑夹成员缺少名称、网格或打印坐标。");
            }
            output.Mesh.Validate();
            output.PrintFrame.Validate();
            if (output.Mesh.Vertices.Length > 1_500_000 ||
                output.Mesh.TriangleIndices.Length > 4_500_000 ||
                output.MeshFingerprint != CadTemplateInstance.Hash(output.Mesh))
            {
                throw new InvalidDataException("植物支撑夹成员网格超限或摘要不一致。");
            }
            if (output.Revision is < 1)
            {
                throw new InvalidDataException("植物支撑夹成员结果版本无效。");
            }
            if (output.GeometryFingerprint is not null &&
                (output.GeometryFingerprint.Length != 64 ||
                 !output.GeometryFingerprint.All(Uri.IsHexDigit)))
            {
                throw new InvalidDataException("植物支撑夹成员本地几何指纹无效。");
            }
            if (output.PrintPose is not null &&
                !PlantClipTemplateDefinition.AllPoses.Contains(output.PrintPose))
            {
                throw new InvalidDataException("植物支撑夹推荐姿态无效。");
            }
        }

        if (TextOutlines.Count != 0 || Patterns.Count != 0 ||
            QrCodes.Count != 0 || PatternSources is not null)
        {
            throw new InvalidDataException("植物支撑夹不含文字、图案与二维码。");
        }
        if (ResultVersion < 1)
        {
            throw new InvalidDataException("植物支撑夹结果版本无效。");
        }
        if (Measurements.Count > 256 ||
            Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        {
            throw new InvalidDataException("植物支撑夹测量快照无效。");
        }
        // As in the other kinds, the fingerprint check comes last, so a structural fault is always
        // reported before a fingerprint mismatch.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(x => (x.Role, x.ItemId)),
                Origin, LayoutPolicyVersion))
        {
            throw new InvalidDataException("植物支撑夹源摘要不一致。");
        }
    }
}
