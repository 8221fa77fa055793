/*
 * Checks a loaded template instance against the rules of one household template kind: soap dish,
 * sponge rack, bag clip, light hook, knob/pull or tube cap. Each method runs its checks in the
 * same order. It checks the version fields, then the parameters, then the member set and each
 * member's name, mesh, print frame, size caps, fingerprints and pose. After that it checks that no
 * decoration is present, then the result version and the measurement/note snapshot, and finally
 * recomputes the input fingerprint. The first failed check throws InvalidDataException, with a
 * message naming the template.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Multi-member validator: the expected member roles come from the style of the evaluated
    /// parameters, so the same parameters always demand the same role set.
    /// </summary>
    private void ValidateSoapDish()
    {
        // All three version fields must be exactly 1. Any other value is rejected before the
        // parameters are evaluated.
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的沥水皂盒模板版本。");
        // Goes through the resolver's cached evaluation. When it is invalid, only the first
        // issue's message is put into the exception, so Issues is expected to be non-empty
        // whenever IsValid is false.
        var evaluated = SoapDishParameterResolver.EvaluateCached(Parameters);
        if (!evaluated.IsValid)
            throw new InvalidDataException("沥水皂盒参数无效：" + evaluated.Issues[0].Message);
        var members = SoapDishTemplateDefinition.Members(evaluated.Style);
        // Role lists are compared after an ordinal sort, so output order is free but role
        // multiplicity must match. With members {a, b}, outputs [b, a] pass while [a, a] fail. The
        // null check must stay before the Select calls: short-circuiting keeps them from
        // dereferencing a null output. ItemIds must be distinct and not Guid.Empty.
        if (Outputs.Count != members.Count || Outputs.Any(static x => x is null) ||
            !Outputs.Select(static x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(members.Order(StringComparer.Ordinal)) ||
            Outputs.Select(static x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(static x => x.ItemId == Guid.Empty))
            throw new InvalidDataException("沥水皂盒成员与款式不一致，或物品身份重复。");
        foreach (var part in Outputs)
        {
            // The name must be non-blank and at most 200 characters. Mesh and PrintFrame must be
            // present before their Validate calls below.
            if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
                part.Mesh is null || part.PrintFrame is null)
                throw new InvalidDataException("沥水皂盒成员缺少名称、网格或打印坐标。");
            // Runs with CancellationToken.None, so mesh validation here cannot be cancelled.
            part.Mesh.Validate(CancellationToken.None);
            part.PrintFrame.Validate();
            // Caps are 1,500,000 vertices and 4,500,000 triangle indices. The hash is computed
            // only when both caps pass, because || short-circuits, so an oversized mesh is
            // rejected without hashing. The stored MeshFingerprint must equal a freshly computed
            // hash.
            if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
                part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
                throw new InvalidDataException("沥水皂盒成员网格超限或摘要不一致。");
            // The member revision must be at least 1.
            if (part.Revision is < 1)
                throw new InvalidDataException("沥水皂盒成员结果版本无效。");
            // The geometry fingerprint is optional. When present it must be exactly 64 characters,
            // each a hex digit (Uri.IsHexDigit accepts both letter cases).
            if (part.GeometryFingerprint is not null &&
                (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
                throw new InvalidDataException("沥水皂盒成员本地几何指纹无效。");
            // The pose is optional. When set, it must be one of the candidates for this member's
            // role, not for the style.
            if (part.PrintPose is not null &&
                !SoapDishTemplateDefinition.PoseCandidates(part.Role).Contains(part.PrintPose))
                throw new InvalidDataException("沥水皂盒推荐姿态无效或与角色不符。");
        }
        // These templates carry no text outlines, patterns, QR codes or pattern sources. Any of
        // them makes the instance invalid.
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("沥水皂盒不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("沥水皂盒结果版本无效。");
        // Snapshot limits: at most 256 measurements, keys at most 64 characters, values finite
        // (NaN and infinities rejected). At most 64 notes, none null, each at most 400 characters.
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("沥水皂盒测量快照无效。");
        // Recomputes the fingerprint from the template id, parameters, the decoration lists, the
        // (role, ItemId) pairs, origin and layout policy. Editing any of these without updating
        // InputFingerprint fails here. It runs last, after outputs are known non-null, so the
        // Select cannot meet a null member.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("沥水皂盒源摘要不一致。");
    }

    /// <summary>
    /// Single-member validator: exactly one output with role "body", and the pose is checked
    /// against the evaluated style.
    /// </summary>
    private void ValidateSpongeRack()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的海绵收纳架模板版本。");
        var evaluated = SpongeRackParameterResolver.EvaluateCached(Parameters);
        if (!evaluated.IsValid)
            throw new InvalidDataException("海绵收纳架参数无效：" + evaluated.Issues[0].Message);
        // The count check guarantees index 0 exists. The property pattern rejects a null output or
        // any other role and binds part, which is definitely assigned by the time ItemId is read.
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } part || part.ItemId == Guid.Empty)
            throw new InvalidDataException("海绵收纳架成员必须恰为 1 件海绵架，且物品身份有效。");
        if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
            part.Mesh is null || part.PrintFrame is null)
            throw new InvalidDataException("海绵收纳架缺少名称、网格或打印坐标。");
        part.Mesh.Validate(CancellationToken.None);
        part.PrintFrame.Validate();
        if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
            part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
            throw new InvalidDataException("海绵收纳架网格超限或摘要不一致。");
        if (part.Revision is < 1)
            throw new InvalidDataException("海绵收纳架结果版本无效。");
        if (part.GeometryFingerprint is not null &&
            (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
            throw new InvalidDataException("海绵收纳架本地几何指纹无效。");
        // Unlike the soap dish, pose candidates here are keyed by the evaluated style rather than
        // by the member role.
        if (part.PrintPose is not null &&
            !SpongeRackTemplateDefinition.PoseCandidates(evaluated.Style).Contains(part.PrintPose))
            throw new InvalidDataException("海绵收纳架推荐姿态无效或与用途不符。");
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("海绵收纳架不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("海绵收纳架结果版本无效。");
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("海绵收纳架测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("海绵收纳架源摘要不一致。");
    }

    /// <summary>
    /// Same structure as the soap dish check: the member set comes from the style, and each
    /// member's pose is checked against its own role.
    /// </summary>
    private void ValidateBagClip()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的袋口夹模板版本。");
        var evaluated = BagClipParameterResolver.EvaluateCached(Parameters);
        if (!evaluated.IsValid)
            throw new InvalidDataException("袋口夹参数无效：" + evaluated.Issues[0].Message);
        var members = BagClipTemplateDefinition.Members(evaluated.Style);
        // Same sorted ordinal role comparison and distinct, non-empty ItemId rule as the soap
        // dish. The null check again precedes the projections.
        if (Outputs.Count != members.Count || Outputs.Any(static x => x is null) ||
            !Outputs.Select(static x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(members.Order(StringComparer.Ordinal)) ||
            Outputs.Select(static x => x.ItemId).Distinct().Count() != Outputs.Count ||
            Outputs.Any(static x => x.ItemId == Guid.Empty))
            throw new InvalidDataException("袋口夹成员与款式不一致，或物品身份重复。");
        foreach (var part in Outputs)
        {
            if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
                part.Mesh is null || part.PrintFrame is null)
                throw new InvalidDataException("袋口夹成员缺少名称、网格或打印坐标。");
            part.Mesh.Validate(CancellationToken.None);
            part.PrintFrame.Validate();
            if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
                part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
                throw new InvalidDataException("袋口夹成员网格超限或摘要不一致。");
            if (part.Revision is < 1)
                throw new InvalidDataException("袋口夹成员结果版本无效。");
            if (part.GeometryFingerprint is not null &&
                (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
                throw new InvalidDataException("袋口夹成员本地几何指纹无效。");
            if (part.PrintPose is not null &&
                !BagClipTemplateDefinition.PoseCandidates(part.Role).Contains(part.PrintPose))
                throw new InvalidDataException("袋口夹推荐姿态无效或与成员不符。");
        }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("袋口夹不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("袋口夹结果版本无效。");
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("袋口夹测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("袋口夹源摘要不一致。");
    }

    /// <summary>
    /// Single-body validator. Beyond a valid evaluation, it also requires the evaluated style to
    /// belong to the template's Styles set.
    /// </summary>
    private void ValidateLightHook()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的轻物挂钩模板版本。");
        var hook = LightHookParameterResolver.EvaluateCached(Parameters);
        if (!hook.IsValid)
            throw new InvalidDataException("轻物挂钩参数无效：" + hook.Issues[0].Message);
        // This runs even when IsValid is true, so a style the resolver accepts but the definition
        // does not list is still rejected.
        if (!LightHookTemplateDefinition.Styles.Contains(hook.Style))
            throw new InvalidDataException("轻物挂钩安装方式无效。");
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } part || part.ItemId == Guid.Empty)
            throw new InvalidDataException("轻物挂钩成员必须恰为 1 件挂钩，且物品身份有效。");
        if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
            part.Mesh is null || part.PrintFrame is null)
            throw new InvalidDataException("轻物挂钩缺少名称、网格或打印坐标。");
        part.Mesh.Validate(CancellationToken.None);
        part.PrintFrame.Validate();
        if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
            part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
            throw new InvalidDataException("轻物挂钩网格超限或摘要不一致。");
        if (part.Revision is < 1)
            throw new InvalidDataException("轻物挂钩结果版本无效。");
        if (part.GeometryFingerprint is not null &&
            (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
            throw new InvalidDataException("轻物挂钩本地几何指纹无效。");
        // Pose candidates are keyed by the evaluated style.
        if (part.PrintPose is not null &&
            !LightHookTemplateDefinition.PoseCandidates(hook.Style).Contains(part.PrintPose))
            throw new InvalidDataException("轻物挂钩推荐姿态无效或与安装方式不符。");
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("轻物挂钩不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("轻物挂钩结果版本无效。");
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("轻物挂钩测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("轻物挂钩源摘要不一致。");
    }

    /// <summary>
    /// Same single-body shape as the light hook. The evaluation result is kept in a variable named
    /// hook, and its style must be in KnobPullTemplateDefinition.Styles.
    /// </summary>
    private void ValidateKnobPull()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的家具旋钮与拉手模板版本。");
        var hook = KnobPullParameterResolver.EvaluateCached(Parameters);
        if (!hook.IsValid)
            throw new InvalidDataException("家具旋钮与拉手参数无效：" + hook.Issues[0].Message);
        // Style membership is checked separately from the resolver's IsValid result.
        if (!KnobPullTemplateDefinition.Styles.Contains(hook.Style))
            throw new InvalidDataException("家具旋钮与拉手款式无效。");
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } part || part.ItemId == Guid.Empty)
            throw new InvalidDataException("家具旋钮与拉手成员必须恰为 1 件本体，且物品身份有效。");
        if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
            part.Mesh is null || part.PrintFrame is null)
            throw new InvalidDataException("家具旋钮与拉手缺少名称、网格或打印坐标。");
        part.Mesh.Validate(CancellationToken.None);
        part.PrintFrame.Validate();
        if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
            part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
            throw new InvalidDataException("家具旋钮与拉手网格超限或摘要不一致。");
        if (part.Revision is < 1)
            throw new InvalidDataException("家具旋钮与拉手结果版本无效。");
        if (part.GeometryFingerprint is not null &&
            (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
            throw new InvalidDataException("家具旋钮与拉手本地几何指纹无效。");
        // The pose must be among the candidates for the evaluated style.
        if (part.PrintPose is not null &&
            !KnobPullTemplateDefinition.PoseCandidates(hook.Style).Contains(part.PrintPose))
            throw new InvalidDataException("家具旋钮与拉手推荐姿态无效或与款式不符。");
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("家具旋钮与拉手不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("家具旋钮与拉手结果版本无效。");
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("家具旋钮与拉手测量快照无效。");
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("家具旋钮与拉手源摘要不一致。");
    }

    /// <summary>
    /// Unlike the other validators, this one does not check GeneratorVersion and does not use a
    /// resolver. Parameters go through the generic TemplateParameterValidator instead.
    /// </summary>
    private void ValidateTubeCap()
    {
        if (SchemaVersion != 1 || LayoutPolicyVersion != 1)
            throw new InvalidDataException("不支持的端盖与保护帽模板版本。");
        var validation = TemplateParameterValidator.Validate(
            TubeCapTemplateDefinition.Definition, Parameters);
        // Every parameter in the definition except "t.src" must be present in Parameters. Only
        // issues coded unknown, type, allowlist or length reject the instance; any other issue
        // code is tolerated here.
        if (TubeCapTemplateDefinition.Definition.Parameters.Any(p =>
                p.Id != "t.src" && !Parameters.ContainsKey(p.Id)) ||
            validation.Issues.Any(i => i.Code is "unknown" or "type" or "allowlist" or "length"))
            throw new InvalidDataException("端盖与保护帽参数不完整或类型不符。");
        // The style check applies only when "style" exists and holds a TemplateEnumValue. A
        // missing style, or one of another value type, skips this check.
        if (Parameters.TryGetValue("style", out var styleValue) &&
            styleValue is TemplateEnumValue enumValue &&
            !TubeCapTemplateDefinition.Styles.Contains(enumValue.Value))
            throw new InvalidDataException("端盖与保护帽款式无效。");
        // The count check keeps Outputs[0] in range, and the pattern binds part only for a
        // non-null output whose role is "body".
        if (Outputs.Count != 1 || Outputs[0] is not { Role: "body" } part || part.ItemId == Guid.Empty)
            throw new InvalidDataException("端盖与保护帽成员必须恰为 1 件本体，且物品身份有效。");
        if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 200 ||
            part.Mesh is null || part.PrintFrame is null)
            throw new InvalidDataException("端盖与保护帽缺少名称、网格或打印坐标。");
        part.Mesh.Validate(CancellationToken.None);
        part.PrintFrame.Validate();
        if (part.Mesh.Vertices.Length > 1_500_000 || part.Mesh.TriangleIndices.Length > 4_500_000 ||
            part.MeshFingerprint != CadTemplateInstance.Hash(part.Mesh))
            throw new InvalidDataException("端盖与保护帽网格超限或摘要不一致。");
        if (part.Revision is < 1)
            throw new InvalidDataException("端盖与保护帽结果版本无效。");
        if (part.GeometryFingerprint is not null &&
            (part.GeometryFingerprint.Length != 64 || !part.GeometryFingerprint.All(Uri.IsHexDigit)))
            throw new InvalidDataException("端盖与保护帽本地几何指纹无效。");
        // The pose is checked against AllPoses, the whole set, not against candidates for a
        // particular style.
        if (part.PrintPose is not null &&
            !TubeCapTemplateDefinition.AllPoses.Contains(part.PrintPose))
            throw new InvalidDataException("端盖与保护帽推荐姿态无效。");
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 ||
            PatternSources is not null)
            throw new InvalidDataException("端盖与保护帽不含文字、图案与二维码。");
        if (ResultVersion < 1) throw new InvalidDataException("端盖与保护帽结果版本无效。");
        if (Measurements.Count > 256 ||
            Measurements.Any(static p => p.Key.Length > 64 || !double.IsFinite(p.Value)) ||
            Notes.Count > 64 || Notes.Any(static x => x is null || x.Length > 400))
            throw new InvalidDataException("端盖与保护帽测量快照无效。");
        // The same input fingerprint recomputation closes this validator. Decoration lists here
        // are already known to be empty.
        if (InputFingerprint != ComputeInputFingerprint(
                TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
                Outputs.Select(static x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion))
            throw new InvalidDataException("端盖与保护帽源摘要不一致。");
    }
}
