/*
 * Turns a bearing-housing evaluation into a validated part-set template instance, and decides
 * whether a saved instance's parts still match what the current rules would produce. Generate
 * takes the request's evaluation or evaluates its parameters, then rejects invalid results and
 * mismatched role or item-id sets. For each role it builds a local mesh with BuildMember, gates it
 * with MeshPassesGate, fingerprints it, moves it by the shared Placement pose, and picks a
 * revision against the previous instance. Identity and Recheck re-evaluate the saved parameters
 * through SavedEvaluation, and Identity memoizes its decision in a process-wide cache keyed by
 * IdentityKey. Failures surface as BearingHousingGenerationException with a field key, a code and
 * the Fail text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座模板的零件组生成流程。
///
/// 流程：
/// 1. 调用方给了评估就直接用，否则按请求参数现算。
/// 2. 每个角色建局部 mesh，过可打印性门，算局部指纹。
/// 3. 按各零件包络盒的并集取中装配（X/Y 取中、Z 底面落到 0），并记下整体与逐零件尺寸。
/// 4. 与旧实例比较指纹决定修订号，组装并校验模板实例。
///
/// 评估无效或 mesh 不过门时以 <see cref="BearingHousingGenerationException"/> 失败。
/// </summary>
public static class BearingHousingGenerator
{
    /// <summary>生成因模型数据无效被拒时的错误码。</summary>
    public const string MeshCode = "N-BRH-MESH-INVALID";

    /// <summary>无法归属到具体字段时挂错误的字段键。</summary>
    public const string FallbackFieldKey = "brg.D";

    /// <summary>
    /// Process-wide identity decisions shared across threads, keyed by the string from IdentityKey.
    /// Identity empties it completely once it holds more than 512 entries, and ClearIdentityCache
    /// empties it on demand.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BearingHousingIdentityState> IdentityCache =
        new(StringComparer.Ordinal);

    /// <summary>请求参数对应的评估输入（规则取缺省）。</summary>
    public static BearingHousingInputs Inputs(BearingHousingGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return BearingHousingInputs.Of(request.Parameters, null);
    }


    /// <summary>生成或重生一个有效实例。</summary>
    public static CadPartSetTemplateInstance Generate(
        BearingHousingGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // A caller-supplied result is used as is, without re-evaluation. The role check below is
        // what ties it back to the request parameters.
        var result = request.Result ?? BearingHousingEvaluator.Evaluate(Inputs(request), token);
        if (!result.IsValid || !result.Drawable)
        {
            // Only the first error issue is reported. If there is none, for example a valid but
            // non-drawable result, the fallback field key, mesh code and Fail text are used
            // instead.
            var diagnostic = result.Issues.FirstOrDefault(i => i.IsError);
            throw new BearingHousingGenerationException(
                diagnostic?.Field ?? FallbackFieldKey,
                diagnostic?.NativeCode ?? MeshCode,
                diagnostic?.Message ?? Fail());
        }
        // Cancellation is checked only after the validity test, so an invalid result is reported
        // as a generation exception rather than as a cancellation.
        token.ThrowIfCancellationRequested();
        var roles = result.Members;
        // This line and the next two apply three rules. The result's roles must equal, in the same
        // order, the roles resolved from the parameters. Every role needs a non-empty item id.
        // Item ids must be distinct: two roles mapped to the same Guid give 1 distinct id for 2
        // roles and throw.
        if (!roles.SequenceEqual(BearingHousingParameterResolver.Members(parameters))
            || roles.Any(r => !request.ItemIds.TryGetValue(r, out var itemId) || itemId == Guid.Empty)
            || roles.Select(r => request.ItemIds[r]).Distinct().Count() != roles.Count)
        {
            throw new BearingHousingGenerationException(FallbackFieldKey, MeshCode, Fail());
        }
        var version = BearingHousingGeometryRules.Current;
        var wholeSize = result.EnvelopeSize;
        var placement = Placement(result);
        // The overall size is stored under both the env.* and envelope.* keys. The placement
        // offsets are recorded alongside it.
        var derived = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = version,
            ["env.x"] = wholeSize[0],
            ["env.y"] = wholeSize[1],
            ["env.z"] = wholeSize[2],
            ["envelope.x"] = wholeSize[0],
            ["envelope.y"] = wholeSize[1],
            ["envelope.z"] = wholeSize[2],
            ["place.x"] = placement.Origin.X,
            ["place.y"] = placement.Origin.Y,
            ["place.z"] = placement.Origin.Z
        };
        // Template-defined derived values are copied only when finite. A NaN or infinite value
        // leaves the key absent, or leaves in place a value already written above under the same
        // key.
        foreach (var t in BearingHousingTemplateDefinition.Derived)
        {
            var value = result.Derived(t.Key);
            if (double.IsFinite(value)) derived[t.Key] = value;
        }
        // remember is true only when the request carries both a migration choice and a previous
        // instance. It is passed into each role's version plan.
        var remember = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        foreach (var role in roles)
        {
            // Per-role order: build, gate, fingerprint the untransformed mesh, then place it.
            // Because the fingerprint is taken before the transform, recentring the assembly does
            // not change it.
            var local = BuildMember(result, role, token);
            if (!MeshPassesGate(local, token)) throw new BearingHousingGenerationException(FallbackFieldKey, MeshCode, Fail());
            var localPrint = LocalFingerprint(local);
            var mesh = DeskPlateGeometryKit.Transform(local, placement);
            // With poseId null, PrintFrame falls back to the role's authored pose or the default
            // pose.
            var printFrame = PrintFrame(result, role, null);
            var member = result.MemberEnvelope(role);
            // 逐零件尺寸（本体 / 打印姿态 / 体积）。
            derived[role + ".x"] = member.Size[0];
            derived[role + ".y"] = member.Size[1];
            derived[role + ".z"] = member.Size[2];
            derived[role + ".print.x"] = member.PoseSize[0];
            derived[role + ".print.y"] = member.PoseSize[1];
            derived[role + ".print.z"] = member.PoseSize[2];
            // A volume entry is written only when the evaluator returns one for that role.
            if (result.Volume(role) is { } volume) derived[role + ".volume"] = volume;
            // This hash of the placed mesh is used only as the comparison fallback for old outputs
            // that lack a GeometryFingerprint.
            var transformed = CadTemplateInstance.Hash(mesh);
            // 旧实例里没有的零件从修订 1 起。
            var old = request.Previous?.Output(role);
            var revision = 1;
            if (old is not null)
            {
                // 旧件有 GeometryFingerprint 时比局部指纹，否则比变换后 mesh 的指纹。
                var changed = old.GeometryFingerprint is not null
                    ? old.GeometryFingerprint != localPrint
                    : old.MeshFingerprint != transformed;
                // The version plan is consulted one role at a time. A missing old revision
                // defaults to 1, the changed flag comes from the comparison above, and only the
                // second item of this role's plan entry becomes the new revision.
                var states = new Dictionary<string, (int? Revision, bool Changed, bool New)>(StringComparer.Ordinal)
                {
                    [role] = (old.Revision ?? 1, changed, true)
                };
                revision = BearingHousingParameterResolver.VersionPlan(
                    request.Previous.ResultVersion, false, remember, states, null).Members[role].Item2;
            }
            var title = request.Names.GetValueOrDefault(role);
            // A request name is used only if it has non-whitespace content. Otherwise the
            // definition's role name for the evaluated structure is used.
            var name = title is not null && title.Length > 0 && !string.IsNullOrWhiteSpace(title)
                ? title
                : BearingHousingTemplateDefinition.RoleName(role, result.Spec.Structure);
            // MeshFingerprint stores the hash of the placed mesh, while GeometryFingerprint stores
            // the local one. Later revision checks prefer the local one.
            outputs.Add(new CadPartSetTemplateOutput(role, request.ItemIds[role], name, mesh, printFrame,
                CadTemplateInstance.Hash(mesh))
            {
                PrintPose = result.Spec.Poses.GetValueOrDefault(role),
                GeometryFingerprint = localPrint,
                Revision = revision
            });
        }
        // The same ordinal bindings dictionary feeds both the instance and its input fingerprint,
        // so the two cannot disagree.
        var bindings = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Notes with code realUnverified and messages over 400 characters are dropped. The rest
        // are deduplicated by text, and at most the first 8 are kept in evaluator order.
        var notes = result.Notes.Where(n => n.Code != "realUnverified")
            .Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        // The text, region and QR maps stay empty here but are still passed in and included in the
        // input fingerprint.
        var issueTexts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var issueRegions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var issueQrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // Membership pairs follow the order of outputs, which is the order of result.Members.
        var inputMembership = outputs
            .Select(o => (o.Role, o.ItemId)).ToArray();
        // The template id string appears both as the instance's template id and inside the input
        // fingerprint call, so the two occurrences must stay identical.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "engineering-parts.bearing-housing",
            1, version, 1, bindings,
            issueTexts, issueRegions, issueQrCodes,
            outputs,
            request.Origin, derived, notes, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "engineering-parts.bearing-housing", bindings,
                issueTexts, issueRegions, issueQrCodes, inputMembership, request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        // Any failure raised by Validate propagates, so no instance is returned in that case.
        instance.Validate();
        return instance;
    }

    /// <summary>一个角色的局部零件 mesh：复制评估结果中该零件的顶点与三角索引。</summary>
    public static CadMeshData BuildMember(BearingHousingEvaluation result, string role,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        // Rejects a non-drawable result even if the part exists. It also rejects missing parts,
        // missing meshes and meshes with zero vertices.
        if (!result.Drawable || result.Part(role) is not { Mesh: { Vertices.Length: > 0 } mesh })
            throw new BearingHousingGenerationException(FallbackFieldKey, MeshCode, Fail());
        token.ThrowIfCancellationRequested();
        // Vertices and indices go into new arrays, so transforming the returned mesh leaves the
        // evaluation's arrays untouched.
        return new CadMeshData(mesh.Vertices.ToArray(), (int[])mesh.TriangleIndices.Clone());
    }

    /// <summary>装配位姿：各零件包络盒并集在 X/Y 上取中，底面落到 Z = 0。</summary>
    public static CadRigidPose Placement(BearingHousingEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Aggregate without a seed throws on an empty sequence, which is why an empty envelope
        // list is rejected first.
        if (!result.Drawable || result.MemberEnvelopes.Count == 0)
            throw new BearingHousingGenerationException(FallbackFieldKey, MeshCode, Fail());
        // Example: member boxes with X ranges [-10,30] and [0,50] union to [-10,50], so origin x
        // is -(−10+50)/2 = -20, and the X centre 20 moves to 0. A union Z0 of 5 gives a z offset
        // of -5, so the bottom sits at 0.
        var box = result.MemberEnvelopes.Select(m => m.Box).Aggregate(BearingHousingEnvelope.Union);
        return CadRigidPose.Identity with
        {
            Origin = new CadVector3(-(box.X0 + box.X1) / 2, -(box.Y0 + box.Y1) / 2, -box.Z0)
        };
    }

    /// <summary>零件在模板系中的位姿：与整体装配位姿相同。</summary>
    public static CadRigidPose TemplateFrame(BearingHousingEvaluation result, string role)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        // Every role gets the same pose; role is only null-checked.
        return Placement(result);
    }

    /// <summary>零件的打印姿态（mesh 局部）：给定 poseId 优先，其次角色 Spec 的 Pose，最后取默认姿态。</summary>
    public static CadRigidPose PrintFrame(BearingHousingEvaluation result, string role, string? poseId = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(role);
        // An explicit poseId wins. Otherwise the authored pose in Spec.Poses is used, and failing
        // that the definition's default pose for the role and structure.
        poseId ??= result.Spec.Poses.TryGetValue(role, out var authored)
            ? authored
            : BearingHousingTemplateDefinition.PoseDef(role, null, result.Spec.Structure).Id;
        var m = BearingHousingOutput.Transform(result.Spec, role, poseId).Matrix;
        // Each axis vector takes one column of the matrix (indices 0/3/6, 1/4/7, 2/5/8), and the
        // origin is zero.
        var frame = new CadRigidPose(CadVector3.Zero, new CadVector3(m[0], m[3], m[6]), new CadVector3(m[1], m[4], m[7]),
            new CadVector3(m[2], m[5], m[8]));
        frame.Validate();
        return frame;
    }

    /// <summary>可打印性门：零件过 StlMeshValidator，且是单一、闭合、有向体积为正的实体。</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        try
        {
            // Only InvalidDataException is turned into false; any other exception from the
            // validator propagates.
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var analysis = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // A mesh that is split into pieces, open, or inside-out (non-positive signed volume)
        // fails.
        return analysis.ConnectedComponentCount == 1 && analysis.IsWatertight && analysis.SignedVolume > 0;
    }

    /// <summary>零件局部指纹，与花盆模板同算法。</summary>
    public static string LocalFingerprint(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Changing this shared algorithm changes every local fingerprint, so saved parts would
        // then compare as changed.
        return PlanterGeometry.LocalFingerprint(mesh);
    }

    /// <summary>生成因模型数据无效被拒时的用户文案。</summary>
    public static string Fail()
    {
        return BearingHousingIssueCodes.T("bhi.gateFail");
    }

    internal static string Num(double v)
    {
        // 往返格式。
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>本生成器的中文文案。</summary>
    public static IReadOnlyList<(string Key, string Zh)> Phrases { get; } = new (string, string)[]
    {
        ("bhg.recheck", "按当前规则与检查口径重新校验不通过：{0}"),
        ("bhg.recheck.none", "当前参数不能生成")
    };

    /// <summary>按键取文案，有参数时做格式替换。</summary>
    public static string T(string key, params object[] args)
    {
        // An unknown key makes First throw InvalidOperationException. Without arguments the text
        // is returned unformatted, braces included.
        var t = Phrases.First(p => p.Key == key).Zh;
        return args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, t, args) : t;
    }

    /// <summary>已保存零件的当前性判断：saved=实例保存的逐零件局部指纹，savedPresent=绘图里有的零件
    /// （缺省为有指纹的零件）。结果按输入指纹、参数摘要、代次与逐零件指纹在进程内缓存。</summary>
    public static BearingHousingIdentityState Identity(
        CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? savedPresent = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // ToDictionary throws if two outputs share a role. Fingerprint values may be null.
        var saved = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // By default the parts present are the roles whose fingerprint is not null.
        IReadOnlyCollection<string> present = savedPresent ?? [.. instance.Outputs.Where(o => o.GeometryFingerprint is not null).Select(o => o.Role)];
        var key = IdentityKey(instance, saved, present);
        // A cache hit returns the earlier decision without re-evaluating anything.
        if (IdentityCache.TryGetValue(key, out var cached)) return cached;
        // result is null when the saved parameters cannot be evaluated.
        var result = SavedEvaluation(instance.Parameters, BearingHousingGeometryRules.Current);
        var gen = instance.GeneratorVersion;
        // 快路径：保存代次即当前代次时，直接用当前评估的零件签名逐角色比较。
        var current = result is { Drawable: true }
            && gen == BearingHousingGeometryRules.Current
            && saved.Count == result.Members.Count
            && result.Members.All(role => saved.TryGetValue(role, out var s)
                && s is not null && result.Part(role) is { } part
                && part.Signature == s)
            ;
        // The engine counts as usable when the current evaluation is valid and drawable. It also
        // counts when the fast-path signature match succeeded even though the evaluation is not
        // valid.
        var engineOk = result is { IsValid: true, Drawable: true } || current;
        // For a requested rule, the callback returns per-role local fingerprints under that rule.
        // It returns null when there is no current result, the rule is unknown, the evaluation is
        // not drawable, or a part fails to build. It reuses the current result when the rule
        // matches.
        var state = BearingHousingParameterResolver.IdentityDecide(gen, engineOk, saved, present, rule =>
        {
            if (result is null || !BearingHousingGeometryRules.IsKnown(rule)) return null;
            var evaluation = rule == result.Rule
                ? result
                : SavedEvaluation(instance.Parameters, rule);
            if (evaluation is not { Drawable: true }) return null;
            try
            {
                return evaluation.Members.ToDictionary(role => role, role => LocalFingerprint(BuildMember(evaluation, role)), StringComparer.Ordinal);
            }
            catch (BearingHousingGenerationException)
            {
                return null;
            }
        });
        // Concurrent callers may compute the same key twice; the last write wins.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[key] = state;
        return state;
    }

    /// <summary>当前参数不能生成时的复查结果（错误码、原生码、前两条摘要与文案）；能生成时为 null。</summary>
    public static BearingHousingRecheck? Recheck(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // Unlike Identity, Recheck is not cached and re-evaluates on every call.
        var result = SavedEvaluation(instance.Parameters, BearingHousingGeometryRules.Current);
        if (result is { IsValid: true, Drawable: true }) return null;
        // With no evaluation, the issue list is empty.
        var issues = result?.Errors.ToList() ?? [];
        // Example: three errors with heads A, B and C give "A、B". No heads give the fallback
        // phrase.
        var head = string.Join("、", issues.Select(i => i.PrototypeHead).Take(2));
        if (head.Length == 0) head = T("bhg.recheck.none");
        // 图里零件是否为当前生成版本下的当前值。
        var current = result is { Drawable: true }
            && instance.GeneratorVersion == BearingHousingGeometryRules.Current
            && instance.Outputs.Count == result.Members.Count
            && result.Members.All(role =>
            {
                var s = instance.Output(role)?.GeometryFingerprint;
                return s is not null && result.Part(role)?.Signature == s;
            });
        // The code lists keep every error; only the summary head is cut to two entries.
        return new BearingHousingRecheck(
            [.. issues.Select(i => i.Code)],
            [.. issues.Select(i => i.NativeCode)],
            head,
            T("bhg.recheck", head),
            current);
    }

    /// <summary>清空进程内的当前性比较缓存。</summary>
    internal static void ClearIdentityCache() => IdentityCache.Clear();

    /// <summary>保存的参数在给定形状规则下的评估；参数无法解析时为 null。</summary>
    private static BearingHousingEvaluation? SavedEvaluation(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters, int rule)
    {
        try
        {
            // The saved parameters are evaluated with their rule replaced by the requested one.
            return BearingHousingEvaluator.Evaluate(BearingHousingInputs.Of(parameters, null) with { Rule = rule });
        }
        catch (InvalidCastException)
        {
            return null;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>进程内缓存键＝输入指纹＋参数摘要＋代次＋逐零件指纹与在场标记＋当前规则代次。</summary>
    private static string IdentityKey(CadPartSetTemplateInstance instance, Dictionary<string, string?> saved, IReadOnlyCollection<string> present)
    {
        // The parameter key string is reduced to a lowercase SHA-256 hex digest, so its share of
        // the key has a fixed length however many parameters exist.
        var map = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(BearingHousingParameterResolver.InputKey(instance.Parameters))));
        var gen = instance.GeneratorVersion;
        // Roles are sorted ordinally and written as role:p:fingerprint when present or
        // role:m:fingerprint when absent. A null fingerprint is written as a NUL character. The
        // key also embeds the current geometry rule, a k or u flag for whether the saved version
        // is known, and the check rule, so changing any of these misses the cached entries.
        return instance.InputFingerprint + "|" + map + "|" + gen.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
                p.Key + (present.Contains(p.Key) ? ":p:" : ":m:") + (p.Value ?? "\0")))
            + "|" + BearingHousingGeometryRules.Current.ToString(CultureInfo.InvariantCulture) + ":" + (BearingHousingGeometryRules.IsKnown(gen) ? "k" : "u")
            + "|" + BearingHousingCheckRules.Current.ToString(CultureInfo.InvariantCulture);
    }
}
