/*
 * Turns an evaluated plant clip model into a part-set template instance. Generate evaluates or
 * reuses the model, then for each member builds the rule variant, rejects it through Gate and
 * MeshPassesGate unless it is one closed manifold with positive volume, places it in the template
 * and print frames, and records sizes, fingerprints and revisions. During migration it also writes
 * a per-member plan and a log entry. The diagnostic and section helpers reuse the same placement.
 * Identity works out a match state and caches it in a static dictionary shared by every caller.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// 植物支撑夹生成器（算法.§6.9）：生成失败不破坏工作区
/// 为契约（算法.§6.7 不变量 6）。
/// </summary>
public sealed class PlantClipGenerator
{
    /// <summary>
    /// Shared across threads and generator instances. It is emptied all at once when it grows past
    /// 512 entries, so an entry can disappear at any time and be recomputed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PlantClipIdentityState> IdentityCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only BuildSection uses the kernel; every other member is static and works without a
    /// constructed generator.
    /// </summary>
    private readonly DeskPlateBooleanKernel booleanKernel;

    public PlantClipGenerator(DeskPlateBooleanKernel kernel)
    {
        booleanKernel = kernel;
    }

    public static CadPartSetTemplateInstance Generate(PlantClipGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> p = request.Parameters;
        // A model passed in the request skips evaluation; otherwise the model is evaluated from
        // the parameters and the device.
        PlantClipModel model = request.Model ?? PlantClipEvaluator.EvaluateCached(p, request.Device, null, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported. A model that is invalid but lists no issues falls
            // back to the generic mesh-failure code and message.
            TemplateValidationIssue issue = model.Issues.Count > 0 ? model.Issues[0] : new TemplateValidationIssue("c.Dc", "B-PCL-MESH", Fail());
            throw new PlantClipGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();

        // Read once so that the member variants, the geometry.version value and the instance's
        // generator field all carry the same rule.
        int rule = PlantClipGeometryRules.Current;
        var values = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = rule };
        IReadOnlyList<double> envelope = model.EnvelopeSize;
        values["env.x"] = envelope[0];
        values["env.y"] = envelope[1];
        values["env.z"] = envelope[2];
        values["envelope.x"] = envelope[0];
        values["envelope.y"] = envelope[1];
        CadRigidPose placement = model.Placement;
        values["place.x"] = placement.Origin.X;
        values["place.y"] = placement.Origin.Y;
        values["place.z"] = placement.Origin.Z;

        // Migration needs both a method and a previous instance. A previous instance on its own
        // still drives revisions but produces no plan and no log.
        bool migration = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var plan = new Dictionary<string, (string Prev, string Next, bool Preserved, int Revision, int Version)>(StringComparer.Ordinal);
        foreach (string role in model.Members)
        {
            var raw = BuildMember(model, role, rule, token);
            Gate(raw, role, model.Style, token);
            // The fingerprint comes from the untransformed variant mesh, so it ignores placement.
            // The mesh hash below is taken after the template transform.
            string fp = PlanterGeometry.LocalFingerprint(raw);
            CadMeshData transformed = DeskPlateGeometryKit.Transform(raw, TemplateFrame(model, role));
            string pose = PlantClipParameterResolver.E(p, PlantClipTemplateDefinition.PoseParameter(role));
            // The print frame comes from the role's pose parameter. Print sizes are measured after
            // the template frame and then the print frame, while the plain sizes use the raw mesh.
            CadRigidPose printFrame = PrintFrame(pose);
            (CadVector3 pMin, CadVector3 pMax) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(transformed, printFrame));
            (CadVector3 cMin, CadVector3 cMax) = DeskPlateGeometryKit.Bounds(raw);
            values[role + ".x"] = cMax.X - cMin.X;
            values[role + ".y"] = cMax.Y - cMin.Y;
            values[role + ".z"] = cMax.Z - cMin.Z;
            values[role + ".print.x"] = pMax.X - pMin.X;
            values[role + ".print.y"] = pMax.Y - pMin.Y;
            values[role + ".print.z"] = pMax.Z - pMin.Z;
            values[role + ".volume"] = PlanterGeometry.Volume(raw);
            // The item identity is checked only after the geometry work. A missing or empty Guid
            // aborts the whole generation.
            if (!request.ItemIds.TryGetValue(role, out Guid itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少物品身份。");
            }
            string mesh = CadTemplateInstance.Hash(transformed);
            CadPartSetTemplateOutput? old = request.Previous?.Output(role);
            // A role with no previous output starts at revision 1. Otherwise content counts as
            // changed when the geometry fingerprints differ; when the old output has no
            // fingerprint, the mesh hashes are compared instead. A missing old revision counts as
            // 1.
            int rev = old is null
                ? 1
                : PlantClipParameterResolver.VersionPlan(1, false, migration,
                        new Dictionary<string, (int? Revision, bool Content)>(StringComparer.Ordinal)
                        { [role] = (old.Revision ?? 1, old.GeometryFingerprint is not null ? old.GeometryFingerprint != fp : old.MeshFingerprint != mesh) })
                    .Members[role].BodyTo;
            if (migration && old is not null)
            {
                // Preserved is true when the fingerprints match. A missing old fingerprint is
                // recorded as an empty string and compared as null.
                plan[role] = (old.GeometryFingerprint ?? "", fp, old.GeometryFingerprint == fp, old.Revision ?? 1, rev);
            }
            // The request's name for the role is used when present; otherwise the default role
            // name for the style is used.
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, request.Names.GetValueOrDefault(role)
                    ?? PlantClipTemplateDefinition.RoleName(role, model.Style), transformed, printFrame, mesh)
            { PrintPose = PlantClipTemplateDefinition.PoseKey(pose), GeometryFingerprint = fp, Revision = rev });
        }

        // Written only when a closure exists and applies.
        if (model.Closure is { NotApplicable: false } closure)
        {
            values["stop.area"] = closure.Area;
        }
        // Only built loops are recorded, and the need value only when one is present.
        foreach (var loop in model.Loops.Where(static l => l.Built))
        {
            values["loop." + loop.Id + ".per"] = loop.Perimeter;
            if (loop.Lneed is double lneed)
            {
                values["loop." + loop.Id + ".need"] = lneed;
            }
        }
        if (model.Path is { } path)
        {
            foreach ((string pid, PlantClipPathKind kind) in path.Kinds)
            {
                values["path." + pid + ".s0"] = kind.S0;
            }
        }

        // A new dictionary is built so that the log entry added below does not change the
        // request's own parameter dictionary.
        var text = p.ToDictionary(static kv => kv.Key, static kv => kv.Value, StringComparer.Ordinal);
        if (migration)
        {
            CadPartSetTemplateInstance prev = request.Previous!;
            // Without a supplied time, the current UTC time is written to the second in ISO form.
            // A previous generator version of zero or less is logged as null.
            var log = new PlantClipMigration(
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                request.MigrationHow, prev.GeneratorVersion <= 0 ? null : prev.GeneratorVersion,
                rule, prev.ResultVersion, request.ResultVersion, plan);
            text["id.log"] = new TemplateTextValue(PlantClipParameterResolver.AppendMigration(text, log));
        }

        // Four note codes are excluded and messages over 400 characters are dropped. The rest are
        // deduplicated and kept in order, at most eight.
        var prints = model.Notes.Where(static n => n.Code is not ("N-PCL-DEF90" or "N-PCL-DORMANT" or "N-PCL-REAL-UNVERIFIED" or "N-PCL-FIXTURE"))
            .Select(static n => n.Message).Where(static n => n.Length <= 400).Distinct().Take(8).ToList();
        var emptyText = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var emptyRegion = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var emptyCode = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        (string Role, Guid ItemId)[] pairs = outputs.Select(static o => (o.Role, o.ItemId)).ToArray();
        // The input fingerprint covers the text values, including any appended id.log, the role
        // and item pairs, and the origin, but not the meshes.
        var result = new CadPartSetTemplateInstance(request.InstanceId, "garden.plant-clip",
            1, rule, 1, text, emptyText, emptyRegion, emptyCode, outputs,
            request.Origin, values, prints, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("garden.plant-clip", text, emptyText, emptyRegion, emptyCode, pairs, request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // The instance is validated before it is returned, so an inconsistent result throws
        // instead of reaching the caller.
        result.Validate();
        return result;
    }

    /// <summary>合并前的成员实体（按几何规则取变体）。</summary>
    public static CadMeshData BuildMember(PlantClipModel model, string role, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A model that cannot be drawn, or a role with no member, gives the same mesh-failure code
        // as a failed gate.
        if (!model.Drawable || model.Member(role) is not { } member)
        {
            throw new PlantClipGenerationException("c.Dc", "B-PCL-MESH", Fail());
        }
        token.ThrowIfCancellationRequested();
        // When no rule is given, the current geometry rule is used, matching what Generate passes.
        return PlantClipGeometryRules.Variant(rule ?? PlantClipGeometryRules.Current, role, member.Solid.Mesh);
    }

    /// <summary>模型局部→模版坐标的刚体位姿。</summary>
    public static CadRigidPose TemplateFrame(PlantClipModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The role is not used: every member shares the model's placement.
        return model.Placement;
    }

    /// <summary>印制位姿（摆放.§6.7）。</summary>
    public static CadRigidPose PrintFrame(string pose) => PlantClipTemplateDefinition.PoseFrame(pose);

    /// <summary>未通过时的每成员实体（诊断预览，算法.§6.10）。</summary>
    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(PlantClipModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Returns null for a valid model, a model that cannot be drawn, or (below) any missing
        // member, so the caller never gets a partial set. These meshes are the members' solids
        // without the rule variant.
        if (model.IsValid || !model.Drawable)
        {
            return null;
        }
        var dict = new Dictionary<string, CadMeshData>(StringComparer.Ordinal);
        foreach (string role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            if (model.Member(role) is null)
            {
                return null;
            }
            dict[role] = DeskPlateGeometryKit.Transform(model.Member(role)!.Solid.Mesh, TemplateFrame(model, role));
        }
        return dict;
    }

    /// <summary>诊断预览截面线（与几何一致同算）。</summary>
    public static IReadOnlyList<PlantClipSectionPlane> SectionPlanes(PlantClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        PlantClipShape? shape = model.Shape;
        if (shape is null)
        {
            return [];
        }
        // Both horizontal planes are cut at half of their height value (B for the band, ZA for the
        // full plane). The axial plane has normal (0,1,0) and offset -1.
        return [new PlantClipSectionPlane("band", new CadVector3(0, 0, 1), shape.B / 2, true, shape.B / 2),
            new PlantClipSectionPlane("full", new CadVector3(0, 0, 1), shape.ZA / 2, true, shape.ZA / 2),
            new PlantClipSectionPlane("axial", new CadVector3(0, 1, 0), -1, false, -1)];
    }

    public CadMeshData BuildSection(PlantClipModel model, PlantClipSectionPlane plane, CadMeshData mesh,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        CadRigidPose placement = model.Placement;
        CadMeshData cutter;
        if (plane.Horizontal)
        {
            // A 8000-wide box from the plane height upward removes everything above the cut. The
            // height is the local point (0,0,D) mapped through the placement.
            double z = placement.Point(new CadVector3(0, 0, plane.D)).Z;
            cutter = PlanterGeometry.Box(-4000, 4000, -4000, 4000, z, z + 4000);
        }
        else
        {
            CadVector3 n = plane.Normal;
            CadVector3 origin = placement.Point(new CadVector3(n.X * plane.D, n.Y * plane.D, 0));
            // Half-box on the local y ≤ 0 side, oriented by the plane normal. For the axial plane
            // n=(0,1,0), the three axis vectors become (1,0,0), (0,1,0) and (0,0,1), and the
            // origin is the local point (0,-1,0) mapped through the placement.
            CadMeshData raw = PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
            var section = new CadRigidPose(origin, new CadVector3(n.Y, -n.X, 0), new CadVector3(n.X, n.Y, 0), new CadVector3(0, 0, 1));
            cutter = DeskPlateGeometryKit.Transform(raw, section);
        }
        try
        {
            // Only these two exception types are turned into the boolean failure code. Others,
            // such as cancellation, propagate unchanged.
            return booleanKernel.Subtract(mesh, [cutter], token);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            throw new PlantClipGenerationException("c.Dc", "B-PCL-BOOLEAN", Fail());
        }
    }

    private static void Gate(CadMeshData mesh, string role, string style, CancellationToken token)
    {
        // The role's display name is appended in parentheses so the message identifies the failing
        // member.
        if (!MeshPassesGate(mesh, token))
        {
            throw new PlantClipGenerationException("c.Dc", "B-PCL-MESH",
                Fail() + "（" + PlantClipTemplateDefinition.RoleName(role, style) + "）");
        }
    }

    /// <summary>网格闭合与单连通检查（.§5.12）：STL 拓扑校验通过且为单一封闭流形。</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // Structural validation failures turn into false rather than propagating.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        StlMeshTopologyReport topo = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // Passes only with at most one connected component, a watertight surface and positive
        // signed volume, so an inside-out mesh fails.
        return topo.ConnectedComponentCount <= 1 && topo.IsWatertight && topo.SignedVolume > 0;
    }

    /// <summary>身份匹配状态（按输入指纹缓存）。</summary>
    public static PlantClipIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The key includes the geometry epoch, so entries built under an earlier epoch are never
        // matched again.
        string key = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture)
            + "|" + string.Join(",", instance.Outputs.OrderBy(static o => o.Role, StringComparer.Ordinal)
                .Select(o => o.Role + ":" + o.GeometryFingerprint))
            + "|" + PlantClipGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(key, out PlantClipIdentityState cached))
        {
            return cached;
        }
        PlantClipModel? model = null;
        try
        {
            // Only cast and missing-key errors are absorbed; they leave the model null, and it is
            // then treated as invalid.
            model = PlantClipEvaluator.EvaluateCached(instance.Parameters, null, null, default);
        }
        catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException)
        {
        }
        bool valid = model is not null && model.IsValid;
        var stored = instance.Outputs.ToDictionary(static o => o.Role, static o => o.GeometryFingerprint, StringComparer.Ordinal);
        PlantClipIdentityState result = PlantClipParameterResolver.IdentityDecide(
            instance.GeneratorVersion, valid, stored,
            rule =>
            {
                if (model is null)
                {
                    return null;
                }
                try
                {
                    return model.Members.ToDictionary(
                        static r => r,
                        r => PlanterGeometry.LocalFingerprint(
                            PlantClipGeometryRules.Variant(rule, r, model.Member(r)!.Solid.Mesh)),
                        StringComparer.Ordinal);
                }
                catch (PlantClipGenerationException)
                {
                    return null;
                }
            });
        // Once the cache holds more than 512 entries it is cleared completely before the new
        // result is stored.
        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }
        IdentityCache[key] = result;
        return result;
    }

    /// <summary>生成失败中文说明（.§5.11）。</summary>
    public static string Fail() => "植物支撑夹实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
}
