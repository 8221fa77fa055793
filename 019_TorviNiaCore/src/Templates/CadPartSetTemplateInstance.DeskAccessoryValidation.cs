/*
 * Checks that a stored part-set template instance is consistent before use, with one validator
 * each for the pen holder, device stand, cable organizer, cable winder and headphone stand. Every
 * validator runs the same sequence over the record's shared properties: version numbers, then
 * parameters through the kind's resolver, then the output members and their meshes, then text,
 * pattern and QR resources, then the measurement snapshot. The last step recomputes the input
 * fingerprint and compares it with the stored one. The first failed check throws
 * InvalidDataException, so later checks can assume that earlier ones passed.
 */
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;

public sealed partial record CadPartSetTemplateInstance
{
    /// <summary>
    /// Pen holder rules differ from the other kinds here: up to five text outlines and five
    /// patterns are allowed, and they must match the parameters exactly. Unlike the other
    /// validators, this one does not check Revision or GeometryFingerprint.
    /// </summary>
    private void ValidatePenHolder()
    {
        // All three version numbers must be exactly 1, so an instance written under any other
        // version is rejected rather than read.
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1) { throw new InvalidDataException("不支持的笔筒模板版本。"); }
        TemplateParameterResolution resolution = PenHolderParameterResolver.Resolve(Parameters);
        // Only the first resolver issue goes into the message.
        if (!resolution.IsValid) { throw new InvalidDataException("笔筒参数无效：" + resolution.Issues[0].Message); }
        // The short-circuit order tests Outputs[0] for null before its Role and ItemId are read.
        if (Outputs.Count != 1 || Outputs[0] is null || Outputs[0].Role != "body" || Outputs[0].ItemId == Guid.Empty) { throw new InvalidDataException("笔筒必须且只能有一个完整 body 物品。"); }
        CadPartSetTemplateOutput member = Outputs[0];
        // The null checks on Mesh and PrintFrame must come first, because the two Validate calls
        // below dereference them.
        if (string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 200 || member.Mesh == null || member.PrintFrame == null) { throw new InvalidDataException("笔筒成员缺少名称、网格或打印坐标。"); }
        member.Mesh.Validate();
        member.PrintFrame.Validate();
        // The caps are 1,500,000 vertices and 4,500,000 index entries (1,500,000 triangles at
        // three indices each). The mesh hash is recomputed, so editing a mesh without refreshing
        // MeshFingerprint fails here.
        if (member.Mesh.Vertices.Length > 1500000 || member.Mesh.TriangleIndices.Length > 4500000
            || member.MeshFingerprint != CadTemplateInstance.Hash(member.Mesh)) { throw new InvalidDataException("笔筒网格超限或摘要不一致。"); }
        // A null pose means no recommendation and passes; any non-null pose other than "open-up"
        // is rejected.
        if (member.PrintPose is not null and not "open-up") { throw new InvalidDataException("笔筒推荐姿态无效。"); }
        if (TextOutlines.Count > 5 || Patterns.Count > 5 || QrCodes.Count != 0) { throw new InvalidDataException("笔筒资源数量超限。"); }
        // Each entry pairs a text slot with the parameter key whose text value names the font used
        // for that slot.
        IReadOnlyList<(string Slot, string Source)> textSlots = PenHolderParameterResolver.RequiredTextSlots(Parameters);
        foreach (var (slot, outline) in TextOutlines)
        {
            // The result is null when the outline's slot is not among the slots the current
            // parameters require, so a leftover outline is rejected.
            string? source = textSlots.Where(r => r.Slot == slot).Select(r => r.Source).FirstOrDefault();
            // Only the length of the font content hash is checked here (64 characters), not its
            // characters; the cluster count must be 1 to 128.
            if (source is null || outline?.Font is null || outline.Clusters is null
                || outline.Version != 1 || outline.Clusters.Length is < 1 or > 128
                || outline.Font.ContentSha256?.Length != 64) { throw new InvalidDataException("笔筒字体轮廓无效。"); }
            // The contours of all clusters are flattened into one array so that the 100000 limit
            // applies to the outline as a whole.
            CadTemplateInstance.ValidateContours(outline.Clusters.SelectMany(c => c.Contours).ToArray(), 100000);
            // The slot's parameter must be text equal to the outline's text, so changing the text
            // without regenerating its outline fails.
            if (!Parameters.TryGetValue(slot, out TemplateParameterValue? parameter) || parameter is not TemplateTextValue text || text.Value != outline.Text) { throw new InvalidDataException("笔筒字体轮廓与文字参数不一致。"); }
            // The font-source parameter's text must equal the outline's font key, which binds each
            // outline to the font that was selected.
            if (((TemplateTextValue)Parameters[source]).Value != outline.Font.Key) { throw new InvalidDataException("笔筒字体轮廓与字面身份不一致。"); }
        }
        // Each pattern validates its own content before the set comparison below.
        foreach (TemplateVectorRegion pattern in Patterns.Values) { pattern.Validate(); }
        IReadOnlyList<(string Slot, string Asset)> requiredPatterns = PenHolderParameterResolver.RequiredPatterns(Parameters);
        // Three checks follow: every required text slot has an outline, every required pattern
        // slot exists with the expected asset id, and no pattern slot exists beyond the required
        // ones. Example: a required ("p1", "a") against a stored p1 with asset "b" throws.
        if (textSlots.Any(slot => !TextOutlines.ContainsKey(slot.Slot))
            || requiredPatterns.Any(p => !Patterns.TryGetValue(p.Slot, out TemplateVectorRegion? region) || region.AssetId != p.Asset)
            || Patterns.Keys.Any(k => requiredPatterns.All(p => p.Slot != k)))
        { throw new InvalidDataException("笔筒缺少当前内容所需的字体轮廓或图案。"); }
        // ResultVersion counts from 1, so 0 or a negative value is rejected.
        if (ResultVersion < 1) { throw new InvalidDataException("笔筒结果版本无效。"); }
        // NaN and infinities are rejected as measurement values. Notes may not contain null
        // entries.
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        { throw new InvalidDataException("笔筒测量快照无效。"); }
        // This runs last so that it only sees structurally valid inputs. Meshes are not among the
        // arguments; each member's mesh is covered by its MeshFingerprint instead.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) { throw new InvalidDataException("笔筒源摘要不一致。"); }
    }

    /// <summary>
    /// A device stand may have several members, and the roles they need depend on the "struct" enum
    /// parameter.
    /// </summary>
    private void ValidateDeviceStand()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1) { throw new InvalidDataException("不支持的手机与平板支架模板版本。"); }
        TemplateParameterResolution resolution = DeviceStandParameterResolver.Resolve(Parameters);
        if (!resolution.IsValid) { throw new InvalidDataException("手机与平板支架参数无效：" + resolution.Issues[0].Message); }
        // The direct cast relies on the resolver having accepted Parameters just before.
        IReadOnlyList<string> expectedMembers = DeviceStandTemplateDefinition.Members(((TemplateEnumValue)Parameters["struct"]).Value);
        // Roles are compared as multisets by ordinal sort. Expected ["base", "arm"] accepts roles
        // ["arm", "base"] but rejects ["arm", "arm"]. Item ids must be non-empty and all distinct.
        if (Outputs.Count != expectedMembers.Count || Outputs.Any(x => x is null)
            || !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(expectedMembers.Order(StringComparer.Ordinal))
            || Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count || Outputs.Any(x => x.ItemId == Guid.Empty))
        { throw new InvalidDataException("手机与平板支架成员与结构不一致，或物品身份重复。"); }
        foreach (CadPartSetTemplateOutput member in Outputs)
        {
            if (string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 200 || member.Mesh == null || member.PrintFrame == null) { throw new InvalidDataException("手机与平板支架成员缺少名称、网格或打印坐标。"); }
            member.Mesh.Validate();
            member.PrintFrame.Validate();
            if (member.Mesh.Vertices.Length > 1500000 || member.Mesh.TriangleIndices.Length > 4500000
                || member.MeshFingerprint != CadTemplateInstance.Hash(member.Mesh)) { throw new InvalidDataException("手机与平板支架成员网格超限或摘要不一致。"); }
            // The relational pattern rejects a revision of 0 or below.
            if (member.Revision is < 1) { throw new InvalidDataException("手机与平板支架成员结果版本无效。"); }
            // An absent geometry fingerprint passes; a present one must be exactly 64 hex digits,
            // in either case.
            if (member.GeometryFingerprint is { } fingerprint && (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))) { throw new InvalidDataException("手机与平板支架成员本地几何指纹无效。"); }
            // The allowed poses depend on the member's role, so a pose valid for one role can be
            // rejected for another.
            if (member.PrintPose is { } memberPose && !DeviceStandTemplateDefinition.PoseCandidates(member.Role).Contains(memberPose)) { throw new InvalidDataException("手机与平板支架推荐姿态无效或与角色不符。"); }
        }
        // This kind carries no text, patterns or QR codes, and PatternSources must also be null.
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null) { throw new InvalidDataException("手机与平板支架不含文字、图案与二维码。"); }
        if (ResultVersion < 1) { throw new InvalidDataException("手机与平板支架结果版本无效。"); }
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        { throw new InvalidDataException("手机与平板支架测量快照无效。"); }
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) { throw new InvalidDataException("手机与平板支架源摘要不一致。"); }
    }

    /// <summary>
    /// A cable organizer has exactly one body member and a role-independent pose list.
    /// </summary>
    private void ValidateCableOrganizer()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1) { throw new InvalidDataException("不支持的线缆固定夹模板版本。"); }
        // Unlike the other resolvers, this one takes a second argument, passed here as 1.
        TemplateParameterResolution resolution = CableOrganizerParameterResolver.Resolve(Parameters, 1);
        if (!resolution.IsValid) { throw new InvalidDataException("线缆固定夹参数无效：" + resolution.Issues[0].Message); }
        if (Outputs.Count != 1 || Outputs[0] is null || Outputs[0].Role != "body" || Outputs[0].ItemId == Guid.Empty) { throw new InvalidDataException("线缆固定夹必须且只能有一个理线夹主体物品。"); }
        CadPartSetTemplateOutput member = Outputs[0];
        if (string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 200 || member.Mesh == null || member.PrintFrame == null) { throw new InvalidDataException("线缆固定夹成员缺少名称、网格或打印坐标。"); }
        member.Mesh.Validate();
        member.PrintFrame.Validate();
        if (member.Mesh.Vertices.Length > 1500000 || member.Mesh.TriangleIndices.Length > 4500000
            || member.MeshFingerprint != CadTemplateInstance.Hash(member.Mesh)) { throw new InvalidDataException("线缆固定夹网格超限或摘要不一致。"); }
        if (member.Revision is < 1) { throw new InvalidDataException("线缆固定夹成员结果版本无效。"); }
        if (member.GeometryFingerprint is { } fingerprint && (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))) { throw new InvalidDataException("线缆固定夹成员本地几何指纹无效。"); }
        // PoseCandidates here is a fixed set, not a lookup by role.
        if (member.PrintPose is { } memberPose && !CableOrganizerTemplateDefinition.PoseCandidates.Contains(memberPose)) { throw new InvalidDataException("线缆固定夹推荐姿态无效。"); }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null) { throw new InvalidDataException("线缆固定夹不含文字、图案与二维码。"); }
        if (ResultVersion < 1) { throw new InvalidDataException("线缆固定夹结果版本无效。"); }
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        { throw new InvalidDataException("线缆固定夹测量快照无效。"); }
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) { throw new InvalidDataException("线缆固定夹源摘要不一致。"); }
    }

    /// <summary>
    /// A cable winder is checked through a cached evaluated model instead of a parameter
    /// resolution, and it adds checks on its two end identifiers.
    /// </summary>
    private void ValidateCableWinder()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1) { throw new InvalidDataException("不支持的线材绕线器模板版本。"); }
        CableWinderModel model = CableWinderParameterResolver.EvaluateCached(Parameters);
        if (!model.IsValid) { throw new InvalidDataException("线材绕线器参数无效：" + model.Issues[0].Message); }
        string idA = CableWinderParameterResolver.T(Parameters, "A.id");
        string idB = CableWinderParameterResolver.T(Parameters, "B.id");
        // Both end ids must be non-empty and different. For example, "A1" and "A1" is rejected.
        if (idA.Length == 0 || idB.Length == 0 || idA == idB) { throw new InvalidDataException("线材绕线器两端卡位编号缺失或重复。"); }
        if (Outputs.Count != 1 || Outputs[0] is null || Outputs[0].Role != "body" || Outputs[0].ItemId == Guid.Empty) { throw new InvalidDataException("线材绕线器必须且只能有一个绕线器主体物品。"); }
        CadPartSetTemplateOutput member = Outputs[0];
        if (string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 200 || member.Mesh == null || member.PrintFrame == null) { throw new InvalidDataException("线材绕线器成员缺少名称、网格或打印坐标。"); }
        member.Mesh.Validate();
        member.PrintFrame.Validate();
        if (member.Mesh.Vertices.Length > 1500000 || member.Mesh.TriangleIndices.Length > 4500000
            || member.MeshFingerprint != CadTemplateInstance.Hash(member.Mesh)) { throw new InvalidDataException("线材绕线器网格超限或摘要不一致。"); }
        if (member.Revision is < 1) { throw new InvalidDataException("线材绕线器成员结果版本无效。"); }
        if (member.GeometryFingerprint is { } fingerprint && (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))) { throw new InvalidDataException("线材绕线器成员本地几何指纹无效。"); }
        if (member.PrintPose is { } memberPose && !CableWinderTemplateDefinition.PoseCandidates.Contains(memberPose)) { throw new InvalidDataException("线材绕线器推荐姿态无效。"); }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null) { throw new InvalidDataException("线材绕线器不含文字、图案与二维码。"); }
        if (ResultVersion < 1) { throw new InvalidDataException("线材绕线器结果版本无效。"); }
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        { throw new InvalidDataException("线材绕线器测量快照无效。"); }
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) { throw new InvalidDataException("线材绕线器源摘要不一致。"); }
    }

    /// <summary>
    /// The members of a headphone stand depend on the "style" enum parameter, and their pose
    /// candidates depend on both role and style.
    /// </summary>
    private void ValidateHeadphoneStand()
    {
        if (SchemaVersion != 1 || GeneratorVersion != 1 || LayoutPolicyVersion != 1) { throw new InvalidDataException("不支持的耳机支架模板版本。"); }
        HeadphoneStandModel model = HeadphoneStandParameterResolver.EvaluateCached(Parameters);
        if (!model.IsValid) { throw new InvalidDataException("耳机支架参数无效：" + model.Issues[0].Message); }
        // The style is read once and reused both for the expected member list and for each
        // member's pose candidates.
        string style = ((TemplateEnumValue)Parameters["style"]).Value;
        IReadOnlyList<string> expected = HeadphoneStandTemplateDefinition.Members(style);
        // The same multiset role comparison as for the device stand is used, here against the
        // members listed for the style.
        if (Outputs.Count != expected.Count || Outputs.Any(x => x is null)
            || !Outputs.Select(x => x.Role).Order(StringComparer.Ordinal).SequenceEqual(expected.Order(StringComparer.Ordinal))
            || Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count || Outputs.Any(x => x.ItemId == Guid.Empty))
        { throw new InvalidDataException("耳机支架成员与款式不一致，或物品身份重复。"); }
        foreach (CadPartSetTemplateOutput member in Outputs)
        {
            if (string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 200 || member.Mesh == null || member.PrintFrame == null) { throw new InvalidDataException("耳机支架成员缺少名称、网格或打印坐标。"); }
            member.Mesh.Validate();
            member.PrintFrame.Validate();
            if (member.Mesh.Vertices.Length > 1500000 || member.Mesh.TriangleIndices.Length > 4500000
                || member.MeshFingerprint != CadTemplateInstance.Hash(member.Mesh)) { throw new InvalidDataException("耳机支架成员网格超限或摘要不一致。"); }
            if (member.Revision is < 1) { throw new InvalidDataException("耳机支架成员结果版本无效。"); }
            if (member.GeometryFingerprint is { } fingerprint && (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))) { throw new InvalidDataException("耳机支架成员本地几何指纹无效。"); }
            // Passing the style means the same role can allow different poses under different
            // styles.
            if (member.PrintPose is { } memberPose && !HeadphoneStandTemplateDefinition.PoseCandidates(member.Role, style).Contains(memberPose)) { throw new InvalidDataException("耳机支架推荐姿态无效或与角色不符。"); }
        }
        if (TextOutlines.Count != 0 || Patterns.Count != 0 || QrCodes.Count != 0 || PatternSources is not null) { throw new InvalidDataException("耳机支架不含文字、图案与二维码。"); }
        if (ResultVersion < 1) { throw new InvalidDataException("耳机支架结果版本无效。"); }
        if (Measurements.Count > 256
            || Measurements.Any(p => p.Key.Length > 64 || !double.IsFinite(p.Value))
            || Notes.Count > 64 || Notes.Any(x => x is null || x.Length > 400))
        { throw new InvalidDataException("耳机支架测量快照无效。"); }
        // The recomputed fingerprint includes each member's role and item id, so renaming a role
        // or reassigning an item changes it.
        if (InputFingerprint != ComputeInputFingerprint(TemplateId, Parameters, TextOutlines, Patterns, QrCodes,
            Outputs.Select(x => (x.Role, x.ItemId)), Origin, LayoutPolicyVersion)) { throw new InvalidDataException("耳机支架源摘要不一致。"); }
    }
}
