/*
 * Turns a holiday pendant generation request into a validated part-set template instance. It
 * evaluates the model, or reuses one supplied with the request. Each member mesh is then built
 * under the current geometry rule and checked for closure, single connectivity and positive
 * volume. Sizes, fingerprints and revisions are recorded as attributes and outputs. Other static
 * helpers rebuild evaluation inputs from a stored instance, produce section planes and diagnostic
 * meshes, and decide structural identity, memoizing it in a shared concurrent cache. Only
 * BuildSection is an instance method, and it is the only user of the injected boolean kernel.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>节日与个性挂件几何生成：由求值模型生成部件网格，完成验证并输出模板实例。</summary>
public sealed class HolidayPendantGenerator
{
    /// <summary>
    /// Used only by BuildSection; every other member is static and never touches it.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel;

    /// <summary>构造生成器；布尔算子由外部注入。</summary>
    public HolidayPendantGenerator(DeskPlateBooleanKernel kernel) => _kernel = kernel;

    /// <summary>由请求组装求值输入：模板参数、SVG 源和文字。</summary>
    public static HolidayPendantInputs Inputs(HolidayPendantGenerationRequest request) => new(request.Parameters, null, request.SvgSource, request.Text);

    /// <summary>从请求单次求值并把实体身份、网格、边界、版本和理由证据单值写入实例。</summary>
    public static CadPartSetTemplateInstance Generate(HolidayPendantGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> values = request.Parameters;
        // A model supplied on the request skips evaluation entirely; otherwise the cached
        // evaluator runs with the request's device and cancellation token.
        HolidayPendantModel model = request.Model ?? HolidayPendantEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        if (!model.IsValid)
        {
            // The first issue at level "error" supplies the field, code and message; with no such
            // issue the exception falls back to "b.L", "B-HPD-MESH" and the Fail text.
            var detail = model.Issues.FirstOrDefault(i => i.Level == "error");
            throw new HolidayPendantGenerationException(detail?.Field ?? "b.L", detail?.Code ?? "B-HPD-MESH", detail?.Message ?? Fail());
        }

        token.ThrowIfCancellationRequested();
        // Read once and reused for every member build, the "geometry.version" attribute and the
        // instance's version field, so all of them carry the same rule.
        int rule = HolidayPendantGeometryRules.Current;
        var attrs = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = rule };
        var envelope = model.EnvelopeSize;
        // EnvelopeSize is indexed 0 to 2, so it must hold at least three values; the "envelope."
        // keys repeat only x and y.
        attrs["env.x"] = envelope[0]; attrs["env.y"] = envelope[1]; attrs["env.z"] = envelope[2];
        attrs["envelope.x"] = envelope[0]; attrs["envelope.y"] = envelope[1];
        CadRigidPose placement = model.Placement;
        attrs["place.x"] = placement.Origin.X; attrs["place.y"] = placement.Origin.Y; attrs["place.z"] = placement.Origin.Z;

        // Migration needs both a method and a previous instance. With Previous alone, revisions
        // are still derived from the old outputs, but no classification or log entry is recorded.
        bool migration = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var classes = new Dictionary<string, (string Prev, string Next, bool Retained, int Then, int Now)>(StringComparer.Ordinal);
        string pose = HolidayPendantParameterResolver.E(values, "out.pose");
        // When "out.rot" is not a known parameter, the print rotation defaults to 0 degrees.
        double rotation = HolidayPendantParameterResolver.Known(values, "out.rot") ? HolidayPendantParameterResolver.N(values, "out.rot") : 0;
        foreach (string role in model.Members)
        {
            CadMeshData shape = BuildMember(model, role, rule, token);
            // Any member that fails the gate aborts the whole generation with the generic mesh
            // failure, so no partial instance is ever returned.
            if (!MeshPassesGate(shape, token))
            {
                throw new HolidayPendantGenerationException("b.L", "B-HPD-MESH", Fail());
            }
            string fingerprint = PlanterGeometry.LocalFingerprint(shape);
            CadMeshData placed = DeskPlateGeometryKit.Transform(shape, TemplateFrame(model));
            // Depends only on pose and rotation, so every member gets the same print frame.
            CadRigidPose printFrame = PrintFrame(pose, rotation);
            // Print extents are measured after the template frame and then the print frame; model
            // extents use the raw shape. For example, a shape spanning x from -10 to 15 yields
            // role.x = 25.
            var local = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(placed, printFrame));
            var model0 = DeskPlateGeometryKit.Bounds(shape);
            attrs[role + ".x"] = model0.Item2.X - model0.Item1.X;
            attrs[role + ".y"] = model0.Item2.Y - model0.Item1.Y;
            attrs[role + ".z"] = model0.Item2.Z - model0.Item1.Z;
            attrs[role + ".print.x"] = local.Item2.X - local.Item1.X;
            attrs[role + ".print.y"] = local.Item2.Y - local.Item1.Y;
            attrs[role + ".print.z"] = local.Item2.Z - local.Item1.Z;
            attrs[role + ".volume"] = PlanterGeometry.Volume(shape);
            // The identity check runs after the mesh work, so a missing or empty Guid still costs
            // a full member build before failing.
            if (!request.ItemIds.TryGetValue(role, out Guid identity) || identity == Guid.Empty)
            {
                throw new InvalidOperationException("缺少物品身份。");
            }
            string hash = CadTemplateInstance.Hash(placed);
            CadPartSetTemplateOutput? old = request.Previous?.Output(role);
            // A role with no previous output starts at revision 1. Otherwise VersionPlan gets a
            // one-entry map of the old revision (default 1) and a changed flag. The flag compares
            // geometry fingerprints when the old output has one, else the old mesh hash against
            // the new one. The new revision is read from that role's Item2.
            int revision = old is null ? 1 : HolidayPendantParameterResolver.VersionPlan(1, false, migration, new Dictionary<string, (int?, bool)>(StringComparer.Ordinal) { [role] = (old.Revision ?? 1, old.GeometryFingerprint is not null ? old.GeometryFingerprint != fingerprint : old.MeshFingerprint != hash) }).Members[role].Item2;
            // Stores the previous fingerprint ("" when absent), the new fingerprint, whether the
            // geometry was retained, and the old and new revisions.
            if (migration && old is not null) classes[role] = (old.GeometryFingerprint ?? "", fingerprint, old.GeometryFingerprint == fingerprint, old.Revision ?? 1, revision);
            // An explicit name from request.Names wins; otherwise the definition's name for this
            // role and the model's style is used.
            outputs.Add(new CadPartSetTemplateOutput(role, identity, request.Names.GetValueOrDefault(role) ?? HolidayPendantTemplateDefinition.RoleName(role, model.Style), placed, printFrame, hash) { PrintPose = HolidayPendantTemplateDefinition.PoseKey(pose), GeometryFingerprint = fingerprint, Revision = revision });
        }
        attrs["material.area"] = model.MaterialArea;
        attrs["components"] = model.Components.Count;
        // Path attributes are written only when both SA and SB are present.
        if (model.Path is { SA: { } sa, SB: { } sb }) { attrs["path.sA"] = sa; attrs["path.sB"] = sb; }

        // Copies the parameters so the migration log entry can be added without altering the
        // request's dictionary.
        var resolved = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migration)
        {
            // The timestamp is MigrationAt if given, else the current UTC time in
            // invariant-culture ISO form with a Z suffix. The previous generator version is passed
            // only when positive, otherwise null.
            var log = new HolidayPendantMigration(request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), request.MigrationHow, request.Previous!.GeneratorVersion is > 0 and var gv ? gv : null, rule, request.Previous.ResultVersion, request.ResultVersion, classes);
            resolved["id.log"] = new TemplateTextValue(HolidayPendantParameterResolver.AppendMigration(resolved, log));
        }

        // Drops four internal note codes and messages longer than 400 characters, removes
        // duplicates, and keeps at most the first 8.
        var notes = model.Notes.Where(n => n.Code is not ("N-HPD-DEF90" or "N-HPD-DORMANT" or "N-HPD-REAL-UNVERIFIED" or "N-HPD-FIXTURE")).Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        var text = Snapshot(values, request.Text);
        // Both stay empty here but still feed the input fingerprint below.
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrcodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);

        // 仅当资源 id 与随请求携带的源文本内容 id 一致时才保存图案源文本。
        IReadOnlyDictionary<string, string>? sources = null;
        var svgResource = HolidayPendantParameterResolver.SvgResource(values);
        // When the ids differ or either side is missing, PatternSources stays null, and
        // InputsFromInstance later evaluates without an SVG source.
        if (svgResource is not null && request.SvgSource is { } svgSource && HolidayPendantParameterResolver.SvgContentId(svgSource) == svgResource.Id)
        {
            sources = new Dictionary<string, string>(StringComparer.Ordinal) { [svgResource.Id] = svgSource };
        }
        var members = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        // The input fingerprint is computed from the same resolved parameters, including "id.log"
        // during migration, plus text, the empty regions and QR codes, role/id pairs and origin.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId, "decor.holiday-pendant", 1, rule, 1, resolved, text, regions, qrcodes, outputs, request.Origin, attrs,
            notes, request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("decor.holiday-pendant", resolved, text, regions, qrcodes, members, request.Origin, 1)
        ) { ResultVersion = request.ResultVersion, PatternSources = sources };
        // Validation failures propagate to the caller instead of returning the instance.
        instance.Validate();
        return instance;
    }

    /// <summary>将模板文字参数转换为命名轮廓快照。</summary>
    public static Dictionary<string, TemplateTextOutline> Snapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HolidayPendantTextInput? text)
    {
        ArgumentNullException.ThrowIfNull(values);
        var result = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // With text disabled the map is empty and the text argument is ignored, even if null.
        if (!HolidayPendantParameterResolver.TextOn(values))
        {
            return result;
        }
        if (text?.Main is null)
        {
            throw new HolidayPendantGenerationException("tx.s", "C-HPD-GLYPH", HolidayPendantParameterResolver.Phrase("C-HPD-GLYPH.4", HolidayPendantParameterResolver.Phrase("glyph.pending")));
        }
        result["main"] = text.Main;
        // Each distinct reference class among the runes of "tx.s" needs a supplied outline whose
        // Text equals that class's reference text. The first match is stored under the class's
        // slot. Any code other than "cjk" is reported with the Latin reference phrase.
        foreach (string code in HolidayPendantParameterResolver.T(values, "tx.s").EnumerateRunes().Select(HolidayPendantTemplateDefinition.ReferenceClass).Distinct())
        {
            string role = HolidayPendantTemplateDefinition.ReferenceSlot(code);
            string want = HolidayPendantTemplateDefinition.ReferenceText(role);
            var match = text.References.FirstOrDefault(r => r.Text == want);
            if (match is null)
            {
                throw new HolidayPendantGenerationException("tx.s", "C-HPD-GLYPH", HolidayPendantParameterResolver.Phrase("C-HPD-GLYPH.2", want, HolidayPendantParameterResolver.Phrase(code == "cjk" ? "ref.cjk" : "ref.lat")));
            }
            result[role] = match;
        }
        return result;
    }

    /// <summary>从实例输入与确定性求值重建网格，不把网格写入实例。</summary>
    public static HolidayPendantInputs InputsFromInstance(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var sourceResource = HolidayPendantParameterResolver.SvgResource(instance.Parameters);
        // A source is recovered only when the stored pattern sources contain the SVG resource id;
        // otherwise evaluation proceeds with null.
        string? source = sourceResource is not null && (instance.PatternSources?.TryGetValue(sourceResource.Id, out string? s) ?? false) ? s : null;
        HolidayPendantTextInput? text = null;
        if (HolidayPendantParameterResolver.TextOn(instance.Parameters))
        {
            // Rebuilds the text input from the stored main outline and treats every other stored
            // outline as a reference, with no glyph problems and the main outline's font family.
            if (instance.TextOutlines.TryGetValue("main", out TemplateTextOutline? main))
            {
                text = new HolidayPendantTextInput(
                    main,
                    [.. instance.TextOutlines.Where(p => p.Key != "main").Select(p => p.Value)],
                    [],
                    true, main.Font.Family);
            }
            else
            {
                // 保存的实例没有主文字轮廓时，以「无字体」问题输入求值，使诊断得以复现。
                text = new HolidayPendantTextInput(null, [], [new HolidayPendantGlyphProblem("", "nofont")], true, "");
            }
        }
        return new HolidayPendantInputs(instance.Parameters, null, source, text);
    }

    /// <summary>按几何规则版本生成指定部件的网格。</summary>
    public static CadMeshData BuildMember(HolidayPendantModel model, string role, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Requires a drawable model with a solid and an existing member for the role; anything
        // else is reported as the generic mesh failure.
        if (!model.Drawable || model.Solid is not { } solid || model.Member(role) is null)
        {
            throw new HolidayPendantGenerationException("b.L", "B-HPD-MESH", Fail());
        }
        token.ThrowIfCancellationRequested();
        // A null rule means the current one; Identity passes other rules here to recompute
        // historic fingerprints.
        return HolidayPendantGeometryRules.Variant(rule ?? HolidayPendantGeometryRules.Current, role, solid.Mesh);
    }

    /// <summary>部件在预览/挂环文档中的放置框架。</summary>
    public static CadRigidPose TemplateFrame(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Placement;
    }

    /// <summary>由模板内置打印姿态及其偏好旋转构造打印框架。</summary>
    public static CadRigidPose PrintFrame(string pose, double rotationDegrees)
        => HolidayPendantTemplateDefinition.PoseFrame(pose, rotationDegrees);

    /// <summary>模型无效但可绘制时生成诊断网格集合，否则返回 null。</summary>
    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(HolidayPendantModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Returns null for valid models, undrawable models, or models without a mesh; the result
        // only ever holds a "body" entry placed by the template frame.
        if (model.IsValid || !model.Drawable || model.Mesh is not { } mesh)
        {
            return null;
        }
        token.ThrowIfCancellationRequested();
        return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
        {
            ["body"] = DeskPlateGeometryKit.Transform(mesh, TemplateFrame(model)),
        };
    }

    /// <summary>预览截面诊断平面集合：孔位、中线和半厚度水平面。</summary>
    public static IReadOnlyList<HolidayPendantSectionPlane> SectionPlanes(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Body is not { } body)
        {
            return [];
        }
        // The hole plane uses the first hole's C.Item1, or 0 when there are no holes. The
        // horizontal plane sits at half the body thickness, for example T = 6 gives D = 3.
        double hole = model.Holes.Count > 0 ? model.Holes[0].C.Item1 : 0;
        return
        [
            new HolidayPendantSectionPlane("hole", new CadVector3(1, 0, 0), hole, false, hole),
            new HolidayPendantSectionPlane("mid", new CadVector3(0, 1, 0), 0, false, 0),
            new HolidayPendantSectionPlane("plane", new CadVector3(0, 0, 1), body.T / 2, true, body.T / 2),
        ];
    }

    /// <summary>截面诊断：用平面一侧的大盒子切除网格，仅用于视图展示。</summary>
    public CadMeshData BuildSection(HolidayPendantModel model, HolidayPendantSectionPlane plane, CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(plane); ArgumentNullException.ThrowIfNull(mesh);
        CadRigidPose frame = model.Placement;
        CadMeshData negative;
        if (plane.Horizontal)
        {
            // The plane point (0, 0, D) is mapped through the placement, and the box spans from
            // that height up 4000 units, removing everything above it within ±4000 in x and y.
            double z0 = frame.Point(new CadVector3(0, 0, plane.D)).Z;
            negative = PlanterGeometry.Box(-4000, 4000, -4000, 4000, z0, z0 + 4000);
        }
        else
        {
            var n = plane.Normal;
            var o = frame.Point(new CadVector3(n.X * plane.D, n.Y * plane.D, 0));
            // In its own frame the box fills y ≤ 0. It is then moved by a pose built from the
            // plane normal at o, the placed point lying D along that normal.
            CadMeshData local = PlanterGeometry.Box(-4000, 4000, -4000, 0, -4000, 4000);
            var cap = new CadRigidPose(o, new CadVector3(n.Y, -n.X, 0), new CadVector3(n.X, n.Y, 0), new CadVector3(0, 0, 1));
            negative = DeskPlateGeometryKit.Transform(local, cap);
        }
        // Only InvalidDataException and InvalidOperationException from the kernel become
        // B-HPD-BOOLEAN; other exceptions propagate unchanged.
        try { return _kernel.Subtract(mesh, [negative], token); }
        catch (Exception err) when (err is InvalidDataException or InvalidOperationException)
        {
            throw new HolidayPendantGenerationException("b.L", "B-HPD-BOOLEAN", Fail());
        }
    }

    /// <summary>验证模板生成的完整 STL 语义。</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A structural validation failure yields false instead of throwing.
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { return false; }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // Requires at most one connected component, a watertight surface and positive signed
        // volume, so an inside-out mesh fails.
        return report.ConnectedComponentCount <= 1 && report.IsWatertight && report.SignedVolume > 0;
    }

    /// <summary>只读结构身份：输入指纹 + 版本 + 输出指纹；确定性复算结果保存在内存缓存中。</summary>
    public static HolidayPendantIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        HolidayPendantInputs inputs = InputsFromInstance(instance);
        // The key joins input fingerprint, generator version, role:fingerprint pairs sorted
        // ordinally by role, the SVG content id or "-", and the rule epoch. A new epoch therefore
        // misses every earlier entry.
        string key = string.Concat(
            instance.InputFingerprint, "|",
            instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|",
            string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.GeometryFingerprint)), "|",
            inputs.SvgSource is null ? "-" : HolidayPendantParameterResolver.SvgContentId(inputs.SvgSource), "|",
            HolidayPendantGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture));
        if (IdentityCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        HolidayPendantModel? model = null;
        // Evaluation errors of these two types count as "no model", making valid false; other
        // exceptions propagate.
        try { model = HolidayPendantEvaluator.EvaluateCached(inputs); }
        catch (Exception err) when (err is InvalidCastException or KeyNotFoundException)
        {
            model = null;
        }
        bool valid = model is not null && model.IsValid;
        var bound = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // The callback recomputes member fingerprints for a given rule; it returns null when there
        // is no model or any member fails to build.
        var state = HolidayPendantParameterResolver.IdentityDecide(instance.GeneratorVersion, valid, bound,
            rule =>
            {
                if (model is null)
                {
                    return null;
                }
                try { return model.Members.ToDictionary(r => r, r => PlanterGeometry.LocalFingerprint(BuildMember(model, r, rule)), StringComparer.Ordinal); }
                catch (HolidayPendantGenerationException) { return null; }
            });
        // For an invalid state caused by a missing SVG or a glyph issue, the reason is replaced.
        // The detail becomes the resource name (its id when the name is empty) or the name of the
        // first problem character.
        if (state.State == "invalid" && model is { } graph && graph.Issues.FirstOrDefault(i => i.Proto is "svgMissing" or "glyph") is { } cause)
        {
            state = state with
            {
                Reason = "id.why.resource",
                Detail = cause.Proto == "svgMissing" ? (HolidayPendantParameterResolver.SvgResource(instance.Parameters) is { } r ? r.Name.Length > 0 ? r.Name : r.Id : "") : (inputs.Text?.Problems is { Count: > 0 } ps ? HolidayPendantEvaluator.CpName(ps[0].Character) : "")
            };
        }
        // Once the cache exceeds 512 entries it is cleared wholesale. Two concurrent callers
        // missing the same key both compute it, and the later write is kept.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[key] = state;
        return state;
    }

    /// <summary>网格未通过检查时的失败说明。</summary>
    public static string Fail() => "节日与个性挂件实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

    /// <summary>身份缓存：结构身份由确定性求值得出，可记忆化重复复算。</summary>
    private static readonly ConcurrentDictionary<string, HolidayPendantIdentityState> IdentityCache = new(StringComparer.Ordinal);
}
