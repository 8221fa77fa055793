/*
 * Builds a plant-label part set from an evaluated label model and validates it. Each member's mesh
 * is built under the current geometry rule and gated for closure. It is then placed in the
 * template frame and again in its print frame, and its fingerprints, extents and revision go into
 * the output. When a migration is requested, each member's old and new fingerprints are stamped
 * into the id.log parameter. Identity results are cached in a static dictionary keyed by input
 * fingerprint, generator version, per-role fingerprints and the rule epoch; BuildSection is the
 * only member that uses the boolean kernel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>植物标签生成：按现行几何规则逐实体构建并做闭合检查，写入网格指纹与版本；模型无效或实体不闭合时抛出异常。</summary>
public sealed class PlantLabelGenerator(DeskPlateBooleanKernel kernel)
{
    /// <summary>
    /// Shared by all callers and threads; keyed with ordinal comparison and cleared wholesale by
    /// Identity once it grows past 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PlantLabelIdentityState> IdentityCache = new(StringComparer.Ordinal);

    public static CadPartSetTemplateInstance Generate(PlantLabelGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // A caller-supplied model is used as-is; otherwise the model is evaluated from the
        // parameters and text through the evaluator's cache.
        var model = request.Model ?? PlantLabelEvaluator.EvaluateCached(parameters, request.Text, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported; an invalid model with no issues gets a generic
            // mesh-failure issue carrying the Fail message.
            var issue = model.Issues.Count > 0 ? model.Issues[0] : new TemplateValidationIssue("s.L", "B-PLT-MESH", Fail());
            throw new PlantLabelGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();
        var rule = PlantLabelGeometryRules.Current;
        var summary = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = rule };
        var env = model.EnvelopeSize; summary["env.x"] = env[0]; summary["env.y"] = env[1]; summary["env.z"] = env[2];
        summary["envelope.x"] = env[0]; summary["envelope.y"] = env[2];
        var placement = model.Placement;
        summary["place.x"] = placement.Origin.X; summary["place.y"] = placement.Origin.Y; summary["place.z"] = placement.Origin.Z;
        // Migration stamping needs both a migration method and a previous instance; either one
        // alone is ignored.
        var migrate = request.MigrationHow is not null && request.Previous is not null;
        var members = new List<CadPartSetTemplateOutput>();
        var stamps = new Dictionary<string, (string Old, string New, bool LookedUp, int NewRevision, int OldRevision)>(StringComparer.Ordinal);
        foreach (var role in model.Members)
        {
            var local = BuildMember(model, role, rule, token);
            // The gate runs on the local mesh before any transform, so an open or split solid
            // aborts the whole generation.
            Gate(local, role, model.Style, token);
            var localFingerprint = PlantLabelGeometry.LocalFingerprint(local);
            var world = DeskPlateGeometryKit.Transform(local, TemplateFrame(model, role));
            // The insert is always printed in the back pose; every other member uses the pose from
            // parameter o.pb.
            var printed = role == "insert" ? "back" : PlantLabelParameterResolver.E(parameters, "o.pb");
            // Print extents come from the world mesh re-framed for printing, while the plain role
            // extents come from the untransformed local mesh.
            var framed = DeskPlateGeometryKit.Transform(world, PrintFrame(model, role, printed));
            var (rawMinimum, rawMaximum) = DeskPlateGeometryKit.Bounds(framed);
            var (localMinimum, localMaximum) = DeskPlateGeometryKit.Bounds(local);
            summary[role + ".x"] = localMaximum.X - localMinimum.X; summary[role + ".y"] = localMaximum.Y - localMinimum.Y; summary[role + ".z"] = localMaximum.Z - localMinimum.Z;
            summary[role + ".print.x"] = rawMaximum.X - rawMinimum.X; summary[role + ".print.y"] = rawMaximum.Y - rawMinimum.Y; summary[role + ".print.z"] = rawMaximum.Z - rawMinimum.Z;
            summary[role + ".volume"] = PlantLabelGeometry.Volume(local);
            // Identity is checked only after the member has been built and gated; a missing or
            // empty GUID fails the whole call.
            if (!request.ItemIds.TryGetValue(role, out var guid) || guid == Guid.Empty) throw new InvalidOperationException("缺少物品身份。");
            var meshFingerprint = CadTemplateInstance.Hash(world);
            var previous = request.Previous?.Output(role);
            // A member with no previous output starts at revision 1. Otherwise, it is marked
            // changed if its stored geometry fingerprint differs from the new local one, or, when
            // none was stored, if its mesh hash differs. Unknown old revisions count as 1.
            var revision = previous is null ? 1 : PlantLabelParameterResolver.VersionPlan(1, false, migrate,
                new Dictionary<string, (int? OldRevision, bool Changed)>(StringComparer.Ordinal)
                    { [role] = ((int?)previous.Revision ?? 1, previous.GeometryFingerprint is { } x ? x != localFingerprint : previous.MeshFingerprint != meshFingerprint) }).Members[role].Item2;
            if (migrate && previous is not null)
                stamps[role] = (previous.GeometryFingerprint ?? "", localFingerprint, previous.GeometryFingerprint == localFingerprint, previous.Revision ?? 1, revision);
            members.Add(new(
                role,
                guid,
                request.Names.GetValueOrDefault(role) ?? PlantLabelTemplateDefinition.RoleName(role, model.Style),
                world,
                PrintFrame(model, role, printed),
                meshFingerprint)
            { PrintPose = PlantLabelTemplateDefinition.PoseKey(printed), GeometryFingerprint = localFingerprint, Revision = revision });
        }
        if (model.Seat is { } seat) summary["seat.area"] = seat.Area;
        if (model.Layout?.Lines is { Count: > 0 }) summary["text.height"] = model.Layout.Lines[0].Height;

        // Parameters are copied so that adding id.log does not touch the request's dictionary.
        var ordered = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrate)
        {
            var previous = request.Previous!;
            // Without an explicit time, the stamp is current UTC in invariant-culture ISO form,
            // and a previous generator version of zero or less is recorded as null.
            var migration = new PlantLabelMigration(
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                request.MigrationHow!,
                previous.GeneratorVersion <= 0 ? null : previous.GeneratorVersion,
                rule,
                previous.ResultVersion,
                request.ResultVersion,
                stamps);
            ordered["id.log"] = new TemplateTextValue(PlantLabelParameterResolver.AppendMigration(ordered, migration));
        }
        // Informational notes with the four listed codes are dropped; messages over 400 characters
        // are skipped and duplicates removed, and at most 8 are kept.
        var missing = model.Notes.Where(n => n.Code is not ("N-PLT-DEF90" or "N-PLT-DORMANT" or "N-PLT-REAL-UNVERIFIED" or "N-PLT-TXT-MFG"))
            .Select(n => n.Message).Where(n => n.Length <= 400).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var textOutlines = request.Texts.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var presentation = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The input fingerprint is computed from the same dictionaries passed to the instance,
        // plus each member's role and item id in build order.
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "garden.plant-label", 1, rule, 1, ordered, textOutlines, presentation, qrCodes, members, request.Origin, summary, missing, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("garden.plant-label", ordered, textOutlines, presentation, qrCodes, members.Select(o => (o.Role, o.ItemId)).ToArray(), request.Origin, 1)) { ResultVersion = request.ResultVersion };
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// Fails with the shared mesh exception when the model is not drawable or has no member for the
    /// role.
    /// </summary>
    public static CadMeshData BuildMember(PlantLabelModel model, string role, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        PlantLabelMember? member = null;
        if (!model.Drawable || (member = model.Member(role)) is null) throw new PlantLabelGenerationException("s.L", "B-PLT-MESH", Fail());
        token.ThrowIfCancellationRequested();
        // With no rule given, the current rule is applied to the member's solid mesh.
        return PlantLabelGeometryRules.Variant(rule ?? PlantLabelGeometryRules.Current, role, member.Solid.Mesh);
    }

    /// <summary>插牌：整套摆放姿态 * 插牌位置平移；其余实体直接使用摆放姿态。</summary>
    public static CadRigidPose TemplateFrame(PlantLabelModel model, string role, bool shown = false)
    {
        ArgumentNullException.ThrowIfNull(model);
        var placement = model.Placement;
        if (role != "insert") return placement;
        // A missing insert offset becomes the zero vector, so the insert then takes the bare
        // placement pose.
        var normal = (shown ? model.InsertShown : model.InsertPosition).GetValueOrDefault();
        return placement.Compose(new CadRigidPose(normal, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)));
    }

    /// <summary>打印姿态：打印朝向 * 去除平移的摆放逆姿态。</summary>
    public static CadRigidPose PrintFrame(PlantLabelModel model, string role, string pose)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Dropping the origin of the inverse keeps only its rotation, so the print frame
        // re-orients the world mesh without moving it.
        var invariant = model.Placement.Inverse() with { Origin = CadVector3.Zero };
        return PlantLabelTemplateDefinition.PoseFrame(pose).Compose(invariant);
    }

    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(PlantLabelModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Diagnostics exist only for models that failed validation yet are still drawable and
        // carry a body and status.
        if (model.IsValid || !model.Drawable || model.Body is null || model.Status is null) return null;
        var result = new Dictionary<string, CadMeshData>(StringComparer.Ordinal);
        foreach (var role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            var member = model.Member(role);
            // One missing member discards every mesh built so far.
            if (member is null) return null;
            // Uses the shown insert offset rather than the stored position.
            result[role] = DeskPlateGeometryKit.Transform(member.Solid.Mesh, TemplateFrame(model, role, true));
        }
        return result;
    }

    public CadMeshData BuildSection(PlantLabelModel model, PlantLabelSectionPlane plane, CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        var placement = model.Placement;
        var normal = placement.Direction(plane.Normal);
        // The plane point Normal·D is taken in model coordinates and mapped through the placement
        // into world space.
        var point = placement.Point(new CadVector3(plane.Normal.X * plane.D, plane.Normal.Y * plane.D, plane.Normal.Z * plane.D));
        // Half-extent of the cutting box on every open axis.
        const double huge = 4000;
        // The box fills the half-space on the side the world normal points to, with its face on
        // the plane. Normals with no dominant X or Y component fall through to the Z branch by the
        // sign of Z alone. For example, normal (0,0,-1) at z=5 gives a box spanning z from -3995
        // to 5.
        CadMeshData tool = Math.Abs(normal.X) > .9 ? normal.X > 0 ? PlantLabelGeometry.Box(point.X, point.X + huge, -huge, huge, -huge, huge) : PlantLabelGeometry.Box(point.X - huge, point.X, -huge, huge, -huge, huge)
            : Math.Abs(normal.Y) > .9 ? normal.Y > 0 ? PlantLabelGeometry.Box(-huge, huge, point.Y, point.Y + huge, -huge, huge) : PlantLabelGeometry.Box(-huge, huge, point.Y - huge, point.Y, -huge, huge)
            : normal.Z > 0 ? PlantLabelGeometry.Box(-huge, huge, -huge, huge, point.Z, point.Z + huge) : PlantLabelGeometry.Box(-huge, huge, -huge, huge, point.Z - huge, point.Z);
        // Subtracting the box keeps the part behind the plane. Only invalid-data and
        // invalid-operation failures become a boolean generation error; other exceptions
        // propagate.
        try { return kernel.Subtract(mesh, new[] { tool }, token); }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { throw new PlantLabelGenerationException("s.L", "B-PLT-BOOLEAN", Fail()); }
    }

    private static void Gate(CadMeshData mesh, string role, string style, CancellationToken token)
    {
        // Appends the role's display name to the shared failure message so the user can see which
        // member failed.
        if (!MeshPassesGate(mesh, token)) throw new PlantLabelGenerationException("s.L", "B-PLT-MESH", Fail() + "（" + PlantLabelTemplateDefinition.RoleName(role, style) + "）");
    }

    /// <summary>网格须通过 STL 校验，且为单连通、封闭、正体积。</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A mesh that fails STL validation is rejected before the analysis runs.
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { return false; }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        // The component test also accepts zero components; watertightness and a positive signed
        // volume are still required.
        return report.ConnectedComponentCount <= 1 && report.IsWatertight && report.SignedVolume > 0;
    }

    /// <summary>按已保存实例的文字轮廓拼装文字输入。</summary>
    public static PlantLabelTextInput SavedText(CadPartSetTemplateInstance instance, bool fontSaved = false, string fontName = "")
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Missing outline keys yield the dictionary default.
        return new(instance.TextOutlines.GetValueOrDefault("tx.m"), instance.TextOutlines.GetValueOrDefault("tx.s"), instance.TextOutlines.GetValueOrDefault("ref.han"), instance.TextOutlines.GetValueOrDefault("ref.lat"), fontName, fontSaved);
    }

    /// <summary>
    /// Repeated calls for the same instance state return the cached decision without re-evaluating
    /// the model.
    /// </summary>
    public static PlantLabelIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The key includes the rule epoch, so entries made under an older epoch are never matched
        // again.
        var cacheKey = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
            + string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.GeometryFingerprint)) + "|"
            + PlantLabelGeometryRules.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(cacheKey, out var cachedState)) return cachedState;
        PlantLabelModel? model = null;
        try { model = PlantLabelEvaluator.EvaluateCached(instance.Parameters, SavedText(instance)); }
        catch (Exception exception) when (exception is InvalidCastException or System.Collections.Generic.KeyNotFoundException) { model = null; }
        var buildable = model is not null && model.IsValid;
        var stored = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var state = PlantLabelParameterResolver.IdentityDecide(instance.GeneratorVersion, buildable, stored,
            rule =>
            {
                // The callback rebuilds every member under the rule it is given and returns their
                // local fingerprints. It returns null when the model is absent or any member
                // cannot be built.
                if (model is null) return null;
                try { return model.Members.ToDictionary(role => role, role => PlantLabelGeometry.LocalFingerprint(BuildMember(model, role, rule)), StringComparer.Ordinal); }
                catch (PlantLabelGenerationException) { return null; }
            });
        // Reaching the size limit empties the whole cache rather than evicting single entries.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[cacheKey] = state;
        return state;
    }

    /// <summary>
    /// The one failure message used for every mesh, boolean and model error raised here.
    /// </summary>
    public static string Fail() => "植物标签实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸或文字后重试。";
}
