/*
 * Turns a planter parameter set into a saved part-set template instance and checks whether a saved
 * instance still matches what the current rules would produce. Generate evaluates a model, builds
 * each role's mesh through BuildMember, rejects it unless MeshPassesGate holds, fingerprints the
 * local mesh, moves it into template and print coordinates, and then assembles the outputs,
 * geometry metrics, notes and an input fingerprint into one instance. Identity re-evaluates a
 * stored instance's parameters and hands per-rule fingerprints to the resolver, memoising the
 * verdict in a static cache shared by all callers. BuildDiagnostic, SectionPlanes and BuildSection
 * serve previews, and only BuildSection needs the boolean kernel held by an instance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>花盆模板的生成器：求值参数，造各角色网格并过闭合门，变换到模板坐标，输出带指纹与修订号的模板实例；
/// 另提供身份判定、诊断网格与剖视。</summary>
public sealed class PlanterGenerator
{
    /// <summary>
    /// 构造生成器。
    /// </summary>
    /// <param name="kernel">
    /// 剖视用的差集网格内核。
    /// </param>
    public PlanterGenerator(DeskPlateBooleanKernel kernel)
    {
        _kernel = kernel;
    }

    /// <summary>入口身份缓存，键 = 输入指纹、生成器版本、各角色几何指纹与几何规则年代。</summary>
    private static readonly ConcurrentDictionary<string, PlanterIdentityState> IdentityCache = new(StringComparer.Ordinal);

    /// <summary>
    /// 按实例的参数重新求值模型，并按各几何规则重算角色指纹，由 <see cref="PlanterParameterResolver.IdentityDecide"/> 判定身份。
    /// </summary>
    /// <param name="instance">已保存的花盆模板实例。</param>
    /// <returns>身份判定结果。</returns>
    public static PlanterIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The key joins the input fingerprint, generator version, role:fingerprint pairs sorted by
        // role, and the rules epoch; roles "tray" and "pot" give "pot:a,tray:b" whatever order
        // Outputs holds them in, so equal instances share one entry.
        string key = instance.InputFingerprint + "|" + instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.GeometryFingerprint)) + "|" + PlanterGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture);
        if (IdentityCache.TryGetValue(key, out PlanterIdentityState cached))
        {
            return cached;
        }
        PlanterModel? model = null;
        try
        {
            // If evaluation throws either caught exception, model stays null and ready becomes
            // false, so the decision is made without a usable model.
            model = PlanterEvaluator.EvaluateCached(instance.Parameters);
        }
        catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException)
        {
            // 参数字典损坏：与参数无效同一处理，门控落入 false。
        }
        bool ready = model is not null && model.IsValid;
        IReadOnlyDictionary<string, string> currentByRole = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // The callback recomputes every member's local fingerprint under the rule the resolver
        // asks for; it answers null when there is no model or a rebuild throws
        // PlanterGenerationException.
        PlanterIdentityState state = PlanterParameterResolver.IdentityDecide(instance.GeneratorVersion, ready, currentByRole, rule =>
        {
            if (model is null)
            {
                return null;
            }
            try
            {
                // This uses each member's current solid mesh passed through Variant, the same
                // local-coordinate basis that Generate fingerprints, so recorded and recomputed
                // values are comparable.
                return model.Members.ToDictionary(r => r, r => PlanterGeometry.LocalFingerprint(PlanterGeometryRules.Variant(rule, r, model.Member(r)!.Solid.Mesh)), StringComparer.Ordinal);
            }
            catch (PlanterGenerationException)
            {
                return null;
            }
        });
        // When the cache holds more than 512 entries it is emptied entirely before the new verdict
        // is stored, rather than evicting single entries.
        if (IdentityCache.Count > 512)
        {
            IdentityCache.Clear();
        }
        IdentityCache[key] = state;
        return state;
    }

    /// <summary>解析失败或验证失败；保留上次有效结果。</summary>
    public static string Fail()
    {
        // This one message text is shared by every B-PLN exception the generator raises, with Gate
        // appending the role name.
        return "花盆与底托实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
    }

    /// <summary>
    /// 装配花盆模板实例；显式迁移时把迁移记录追加到参数字典。
    /// </summary>
    /// <param name="request">生成请求（参数、占位身份与显式迁移含义）。</param>
    /// <param name="token">取消令牌。</param>
    /// <returns>装配完成的花盆模板实例。</returns>
    /// <exception cref="PlanterGenerationException">解析失败或实体未通过闭合门。</exception>
    public static CadPartSetTemplateInstance Generate(PlanterGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> parameters = request.Parameters;
        // 模型缺省按本进程规则求值。
        PlanterModel model = request.Model ?? PlanterEvaluator.EvaluateCached(parameters, request.Device, token);
        if (!model.IsValid)
        {
            // An invalid model with no recorded issues still fails, using a generic B-PLN-MESH
            // issue on p.H.
            TemplateValidationIssue issue = model.Issues.Count > 0 ? model.Issues[0] : new TemplateValidationIssue("p.H", "B-PLN-MESH", Fail());
            throw new PlanterGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();
        int rule = PlanterGeometryRules.Current;
        Dictionary<string, double> geometry = new(StringComparer.Ordinal)
        {
            ["geometry.version"] = rule,
        };
        // EnvelopeSize is read by index 0 to 2, so it must hold at least three values; x and y are
        // written under both the env and envelope keys.
        IReadOnlyList<double> env = model.EnvelopeSize;
        geometry["env.x"] = env[0];
        geometry["env.y"] = env[1];
        geometry["env.z"] = env[2];
        geometry["envelope.x"] = env[0];
        geometry["envelope.y"] = env[1];
        CadRigidPose place = model.Placement;
        geometry["place.x"] = place.Origin.X;
        geometry["place.y"] = place.Origin.Y;
        geometry["place.z"] = place.Origin.Z;
        // Migration applies only when both a migration meaning and a previous instance are
        // supplied; one without the other is an ordinary regeneration.
        bool migration = request.MigrationHow is not null && request.Previous is not null;
        // 工作网格为零件局部坐标；指纹按局部网格计算，输出网格按模板帧变换到模板坐标。
        List<CadPartSetTemplateOutput> outputs = [];
        // Per role, the recorded and new fingerprints, whether they match, and the revision before
        // and after; it is filled only during migration.
        Dictionary<string, (string Recorded, string Current, bool Same, int From, int To)> planned = new(StringComparer.Ordinal);
        foreach (string role in model.Members)
        {
            // Gate runs before anything is fingerprinted or recorded, so a role that fails stops
            // the whole generation with no partial outputs.
            CadMeshData mesh = BuildMember(model, role, rule, token);
            Gate(mesh, role, model.Style, token);
            string fingerprint = PlanterGeometry.LocalFingerprint(mesh);
            CadMeshData frame = DeskPlateGeometryKit.Transform(mesh, TemplateFrame(model, role));
            string printPose = PlanterParameterResolver.E(parameters, PlanterTemplateDefinition.PoseParameter(role));
            // 打印坐标 = 模板坐标再经所选打印姿态的变换。
            CadRigidPose printFrame = PrintFrame(printPose);
            (CadVector3 lower, CadVector3 upper) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(frame, printFrame));
            (CadVector3 lowerModel, CadVector3 upperModel) = DeskPlateGeometryKit.Bounds(mesh);
            // Model extents come from the local mesh, print extents from the template mesh after
            // the print transform; for example, upper.X 120 and lower.X −20 give a width of 140.
            geometry[role + ".x"] = upperModel.X - lowerModel.X;
            geometry[role + ".y"] = upperModel.Y - lowerModel.Y;
            geometry[role + ".z"] = upperModel.Z - lowerModel.Z;
            geometry[role + ".print.x"] = upper.X - lower.X;
            geometry[role + ".print.y"] = upper.Y - lower.Y;
            geometry[role + ".print.z"] = upper.Z - lower.Z;
            geometry[role + ".volume"] = PlanterGeometry.Volume(mesh);
            // The item check runs only after the mesh is built, gated and measured, so a missing
            // or empty Guid still costs that work before the exception.
            if (!request.ItemIds.TryGetValue(role, out Guid itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少物品身份。");
            }
            // This hash is taken over the template-frame mesh, whereas the fingerprint uses the
            // local mesh.
            string meshSha = CadTemplateInstance.Hash(frame);
            // 已有输出时按版本计划推进修订号；首次生成为 1。
            CadPartSetTemplateOutput? saved = request.Previous?.Output(role);
            // The revision plan receives one role: its recorded revision (1 if absent) and a
            // changed flag from comparing fingerprints, or the template mesh hash when no
            // fingerprint was stored; the new revision is read back from that role's entry.
            int revision = saved is null
                ? 1
                : PlanterParameterResolver.VersionPlan(1, false, migration, new Dictionary<string, (int? Recorded, bool Changed)>(StringComparer.Ordinal) { [role] = (saved.Revision ?? 1, saved.GeometryFingerprint is not null ? saved.GeometryFingerprint != fingerprint : saved.MeshFingerprint != meshSha) })
                    .Members[role].Item2;
            if (migration && saved is not null)
            {
                // With no stored fingerprint the recorded value is "" and the same flag is false,
                // because null never equals the new fingerprint.
                planned[role] = (saved.GeometryFingerprint ?? "", fingerprint, saved.GeometryFingerprint == fingerprint, saved.Revision ?? 1, revision);
            }
            // A caller-supplied name wins; otherwise the style-specific role name is used.
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, request.Names.GetValueOrDefault(role) ?? PlanterTemplateDefinition.RoleName(role, model.Style), frame, printFrame, meshSha)
            {
                PrintPose = PlanterTemplateDefinition.PoseKey(printPose),
                GeometryFingerprint = fingerprint,
                Revision = revision,
            });
        }

        // Seat, capacity, path and drain metrics are optional, and keys for absent sections are
        // left out of the geometry map instead of being written as zero.
        if (model.Seat is not null)
        {
            geometry["seat.area"] = model.Seat.Area;
            geometry["seat.gap"] = model.Seat.Gap;
            geometry["seat.side"] = model.Seat.Side;
        }
        if (model.Capacity is not null)
        {
            geometry["cap.rim"] = model.Capacity.Rim.AnalyticMl;
            if (model.Capacity.Cavity is not null)
            {
                geometry["cap.cavity"] = model.Capacity.Cavity.AnalyticMl;
            }
            if (model.Capacity.ToH is not null)
            {
                geometry["cap.toH"] = model.Capacity.ToH.AnalyticMl;
            }
            if (model.Capacity.Outside is not null)
            {
                geometry["cap.outside"] = model.Capacity.Outside.AnalyticMl;
            }
            // 未设水位 H 时不写入。
            if (model.Capacity.H is { } h)
            {
                // cap.h and cap.hEff are written together, so a reader finds both or neither.
                geometry["cap.h"] = h;
                geometry["cap.hEff"] = model.Capacity.Effective;
            }
        }
        if (model.Path is not null)
        {
            geometry["path.o0"] = model.Path.O0;
        }
        if (model.Drain is { On: true })
        {
            geometry["drain.outlet"] = model.Drain.OutletHeight;
        }

        // 参数字典随输入进入指纹；迁移时把迁移记录追加到 id.log。
        Dictionary<string, TemplateParameterValue> saved2 = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migration)
        {
            // Without a given time the entry is stamped with the current UTC time to the second; a
            // previous generator version of zero or less is recorded as null.
            PlanterMigration entry = new(request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), request.MigrationHow!, request.Previous!.GeneratorVersion > 0 ? request.Previous.GeneratorVersion : null, rule, request.Previous!.ResultVersion, request.ResultVersion, planned);
            // Because saved2 feeds the input fingerprint below, a migration record also changes
            // that fingerprint.
            saved2["id.log"] = new TemplateTextValue(PlanterParameterResolver.AppendMigration(saved2, entry));
        }
        // Four note codes are dropped, then messages over 400 characters, then duplicates, and at
        // most the first eight remaining messages are kept.
        List<string> notes = model.Notes.Where(n => n.Code is not ("N-PLN-DEF90" or "N-PLN-DORMANT" or "N-PLN-REAL-UNVERIFIED" or "N-PLN-FIXTURE")).Select(n => n.Message).Where(n => n.Length <= 400).Distinct(StringComparer.Ordinal).Take(8).ToList();
        // These stay empty for planters but still take part in the input fingerprint.
        Dictionary<string, TemplateTextOutline> outlines = new(StringComparer.Ordinal);
        Dictionary<string, TemplateVectorRegion> regions = new(StringComparer.Ordinal);
        Dictionary<string, TemplateQrCodeSnapshot> qrcodes = new(StringComparer.Ordinal);
        (string Role, Guid Id)[] identities = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        CadPartSetTemplateInstance instance = new(
            request.InstanceId,
            "garden.planter",
            1,
            rule,
            1,
            saved2,
            outlines,
            regions,
            qrcodes,
            outputs,
            request.Origin,
            geometry,
            notes,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("garden.planter", saved2, outlines, regions, qrcodes, identities, request.Origin, 1)) { ResultVersion = request.ResultVersion };
        // Validation runs on the finished instance, so any inconsistency throws here instead of
        // being returned.
        instance.Validate();
        return instance;
    }

    /// <summary>造指定规则下某角色的网格；规则 7、8 下花盆的配方规则与之不符时按该规则重建。不可绘制时投出。</summary>
    /// <param name="model">求值模型。</param>
    /// <param name="role">角色。</param>
    /// <param name="rule">指定几何规则（null = 当前）。</param>
    /// <param name="token">取消令牌。</param>
    /// <returns>角色网格。</returns>
    public static CadMeshData BuildMember(PlanterModel model, string role, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Both a non-drawable model and a role the model lacks give the same B-PLN-MESH failure.
        if (!model.Drawable || model.Member(role) is not { } current)
        {
            throw new PlanterGenerationException("p.H", "B-PLN-MESH", Fail());
        }
        token.ThrowIfCancellationRequested();
        int configured = rule ?? PlanterGeometryRules.Current;
        if (configured is 7 or 8)
        {
            // Only the pot is rebuilt, and only under rules 7 or 8 when the pot's own rule
            // differs; FromProfile throws, so this branch ends in B-PLN-RULE before any rebuild.
            if (configured != model.Pot?.Rule && role == "pot" && model.Pot is not null)
            {
                // 按指定规则重解花盆配方并重建网格。
                PlanterPotProfile pot = PlanterProfiles.Pot(FromProfile(model, configured), configured, model.Fixture);
                return PlanterGeometryRules.Variant(configured, role, PlanterSolid.Build(PlanterLayers.Pot(pot), token).Mesh);
            }
        }
        // Every other case reuses the evaluated mesh, adjusted by Variant for the chosen rule.
        return PlanterGeometryRules.Variant(configured, role, current.Solid.Mesh);
    }

    /// <summary>从模型取指定规则下的参数字典；没有参数字典可用，总是投出 B-PLN-RULE。</summary>
    /// <param name="model">求值模型。</param>
    /// <param name="rule">几何规则。</param>
    /// <returns>参数字典。</returns>
    private static IReadOnlyDictionary<string, TemplateParameterValue> FromProfile(PlanterModel model, int rule)
    {
        // There is no return path; the rule number is put into the message.
        throw new PlanterGenerationException("p.H", "B-PLN-RULE", $"规则 {rule} 的替身重建需要参数字典（测试替身请经 PlanterGeometryRules.UseForTests 的 variant 登记几何差别）");
    }

    /// <summary>模板帧：花盆在放置位姿上再沿 z 平移 PotShift − SeatOffset；其余角色即放置位姿。</summary>
    /// <returns>到模板坐标的变换。</returns>
    public static CadRigidPose TemplateFrame(PlanterModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        CadRigidPose place = model.Placement;
        // With PotShift 12 and SeatOffset 3 the pot is raised 9 along z before placement; other
        // roles use the placement unchanged.
        return role == "pot"
            ? place.Compose(new CadRigidPose(new CadVector3(0, 0, model.PotShift - model.SeatOffset), new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1)))
            : place;
    }

    /// <summary>
    /// 打印坐标帧，委托给 <see cref="PlanterTemplateDefinition.PoseFrame"/>。
    /// </summary>
    /// <param name="pose">打印姿态值。</param>
    /// <returns>模板坐标到打印坐标的变换。</returns>
    public static CadRigidPose PrintFrame(string pose)
    {
        return PlanterTemplateDefinition.PoseFrame(pose);
    }

    /// <summary>
    /// 无效但可绘制的花盆的检视网格：各角色网格按模板帧变换，供诊断只读显示。有效或不可绘制返回 null。
    /// </summary>
    /// <param name="model">参数求值模型。</param>
    /// <param name="token">取消令牌。</param>
    /// <returns>角色到模板坐标网格的只读字典。</returns>
    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(PlanterModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The diagnostic view exists only for models that fail validation but can still be drawn.
        if (model.IsValid || !model.Drawable)
        {
            return null;
        }
        Dictionary<string, CadMeshData> output = new(StringComparer.Ordinal);
        foreach (string role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            // If any role lacks a member, the whole result is null rather than a partial set.
            if (model.Member(role) is not { } member)
            {
                return null;
            }
            // 与装配共用模板帧：诊断窗显示的就是将生成的零件。
            output[role] = DeskPlateGeometryKit.Transform(member.Solid.Mesh, TemplateFrame(model, role));
        }
        return output;
    }

    /// <summary>花盆预览剖视平面：中线与底面，有底脚时再加底脚平面；没有花盆时只有中线。</summary>
    /// <param name="model">参数求值模型。</param>
    /// <returns>剖视平面。</returns>
    public static IReadOnlyList<PlanterSectionPlane> SectionPlanes(PlanterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        List<PlanterSectionPlane> output = [];
        PlanterPotProfile? pot = model.Pot;
        if (pot is not null)
        {
            double shift = model.PotShift;
            if (pot.Square && pot.Feet.Count > 0)
            {
                // 方盆：过第一个底脚中心的竖直平面。
                output.Add(new PlanterSectionPlane("mid", new CadVector3(0, 1, 0), pot.Feet[0].Center.Item2, PlanterParameterResolver.Phrase("sec.midSquare", PlanterParameterResolver.R(pot.Feet[0].Center.Item2, 2)), false));
            }
            else
            {
                // 圆盆：过中心、沿第一个底脚方位角的竖直平面；无底脚时取 0 方位。
                double mid = pot.Feet.Count > 0 ? pot.Feet[0].Theta : 0;
                // A foot at θ = π/2 gives normal (−1, 0, 0) through the origin and a label of 90
                // degrees.
                output.Add(new PlanterSectionPlane("mid", new CadVector3(-Math.Sin(mid), Math.Cos(mid), 0), 0, pot.Feet.Count > 0 ? PlanterParameterResolver.Phrase("sec.midRound", PlanterParameterResolver.R(mid * 180 / Math.PI, 1)) : PlanterParameterResolver.Phrase("sec.midCenter"), false));
            }
            // With shift 10 and Bottom 4 the floor plane sits at z = 12; the final flag is true
            // only for the z-normal planes.
            double floor = shift + pot.Bottom / 2;
            output.Add(new PlanterSectionPlane("floor", new CadVector3(0, 0, 1), floor, PlanterParameterResolver.Phrase("sec.floor", PlanterParameterResolver.R(floor, 2), PlanterParameterResolver.R(pot.Bottom / 2, 2)), true));
            if (pot.FootOn)
            {
                // 底脚平面。
                double inner = shift - pot.E / 2;
                // The foot plane lies half of E below the pot shift.
                output.Add(new PlanterSectionPlane("foot", new CadVector3(0, 0, 1), inner, PlanterParameterResolver.Phrase("sec.foot", PlanterParameterResolver.R(inner, 2)), true));
            }
        }
        else
        {
            // 无花盆：过中心的竖直平面。
            output.Add(new PlanterSectionPlane("mid", new CadVector3(0, 1, 0), 0, PlanterParameterResolver.Phrase("sec.midTray"), false));
        }
        return output;
    }

    /// <summary>
    /// 剖视：按平面造一个大盒裁切体并从零件网格中减去；横向平面的裁切体从平面向上延伸，竖直平面的裁切体按法向摆放。
    /// 差集失败时投出 B-PLN-BOOLEAN。
    /// </summary>
    /// <param name="model">求值模型。</param>
    /// <param name="plane">模板坐标平面。</param>
    /// <param name="mesh">零件网格（装配坐标）。</param>
    /// <param name="token">取消令牌。</param>
    /// <returns>剖视后的零件网格。</returns>
    public CadMeshData BuildSection(PlanterModel model, PlanterSectionPlane plane, CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        CadRigidPose place = model.Placement;
        CadMeshData cutter;
        if (plane.Horizontal)
        {
            // Only the z of the placed point is used; the cutter spans ±4000 in x and y and rises
            // 4000 from there, removing everything above the plane.
            double z = place.Point(new CadVector3(0, 0, plane.D)).Z;
            cutter = PlanterGeometry.Box(-4000, 4000, -4000, 4000, z, z + 4000);
        }
        else
        {
            // 裁切体：半空间大盒按平面法向摆到放置位姿下的平面上。
            CadVector3 n = plane.Normal;
            // The placed point at distance D along the normal anchors the cutter; for normal (0,
            // 1, 0) and D 5 that is place.Point(0, 5, 0).
            CadVector3 origin = place.Point(new CadVector3(n.X * plane.D, n.Y * plane.D, 0));
            CadMeshData box = PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
            // The box's y axis is mapped onto the normal, so its y range −4000 to 0 covers the
            // side behind the plane and the side the normal points to is kept.
            CadRigidPose map = new(origin, new CadVector3(n.Y, -n.X, 0), new CadVector3(n.X, n.Y, 0), new CadVector3(0, 0, 1));
            cutter = DeskPlateGeometryKit.Transform(box, map);
        }
        try
        {
            return _kernel.Subtract(mesh, [cutter], token);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            throw new PlanterGenerationException("p.H", "B-PLN-BOOLEAN", Fail());
        }
    }

    /// <summary>网格闭合与单连通门，失败投出 B-PLN-MESH（保持上次有效结果）。</summary>
    /// <param name="mesh">网格。</param>
    /// <param name="role">角色（诊断文案）。</param>
    /// <param name="style">造型名（诊断文案）。</param>
    /// <param name="token">取消令牌。</param>
    private static void Gate(CadMeshData mesh, string role, string style, CancellationToken token)
    {
        if (!MeshPassesGate(mesh, token))
        {
            // The role name in full-width parentheses tells which part failed.
            throw new PlanterGenerationException("p.H", "B-PLN-MESH", Fail() + "（" + PlanterTemplateDefinition.RoleName(role, style) + "）");
        }
    }

    /// <summary>
    /// 闭合门：网格校验通过、至多一个连通分量、水密且有向体积为正。
    /// </summary>
    /// <returns>通过返回 true。</returns>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // A validator rejection is reported as false rather than rethrown.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        StlMeshTopologyReport report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        // A component count of zero also meets the first condition, so the watertight and positive
        // signed-volume checks decide that case.
        return report.ConnectedComponentCount <= 1 && report.IsWatertight && report.SignedVolume > 0;
    }

    /// <summary>
    /// Only BuildSection uses the kernel; all other members are static and need no instance.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel;
}
