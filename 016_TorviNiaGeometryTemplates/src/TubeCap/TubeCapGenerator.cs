/*
 * Builds a closed mesh for end caps and plugs by sweeping a meridian of (profile, height) points
 * around the Z axis, then accepts it only if it forms one watertight component with positive
 * volume. Generate evaluates the model, or takes the one in the request, builds and gates the
 * body, places it, and assembles a part-set template instance with attributes, a body revision and
 * an optional migration log. GenerateMesh, BuildDiagnostic and BuildSection give placed meshes for
 * display, and BuildSection cuts away a half-space through the boolean kernel. GenerateTrials
 * builds short test pieces, one for each trial delta. Identity rebuilds the body under a recorded
 * rule and compares fingerprints, keeping its results in a static concurrent cache that every
 * generator shares.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.TubeCap;

/// <summary>
/// Carries the parameter id (Field) and an error code along with the message. Generate fills them
/// from the model's first issue, and mesh failures use "B-TCAP-MESH" or "B-TCAP-BOOLEAN" with
/// "k.L", "k.w" or "tr.L".
/// </summary>
public sealed class TubeCapGenerationException(string field, string code, string message)
    : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
}

/// <summary>
/// 端盖与保护帽几何生成：由求值模型把各层轮廓（顶面、外缘圆润、侧壁、导入段、内腔）沿周向
/// 扫成一个闭合实体，完成验证并输出模板实例；另有身份判定、诊断、截面与试片。
/// </summary>
public sealed class TubeCapGenerator(DeskPlateBooleanKernel kernel)
{
    /// <summary>
    /// Only BuildSection uses the kernel, for its subtraction; the static builders work without it.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel = kernel;

    /// <summary>从请求单次求值并把本体网格、版本、指纹与迁移记录写入实例。</summary>
    public CadPartSetTemplateInstance Generate(TubeCapGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyDictionary<string, TemplateParameterValue> values = request.Parameters;
        // A model supplied in the request skips evaluation; otherwise the cached evaluation of the
        // parameter values is used, and an invalid model stops here before any geometry is built.
        TubeCapModel model = request.Model ?? TubeCapParameterResolver.EvaluateCached(values, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported; its parameter id and code become the exception's
            // Field and Code.
            var first = model.Issues[0];
            throw new TubeCapGenerationException(first.ParameterId, first.Code, first.Message);
        }
        token.ThrowIfCancellationRequested();
        // The rule in force now is stored as geometry.version and as the instance's generator
        // version, so Identity can later rebuild under the same rule.
        int rule = TubeCapGeometryRules.Current;
        CadMeshData body = BuildBody(model, rule, token);
        // The gate runs on the local body before placement, so a failed mesh never reaches the
        // fingerprint, hash or instance.
        if (!MeshPassesGate(body, token))
            throw new TubeCapGenerationException("k.L", "B-TCAP-MESH", Fail());
        // The fingerprint is taken in local coordinates, so moving the cap does not change it; the
        // hash further down is taken on the placed mesh instead.
        string fingerprint = PlanterGeometry.LocalFingerprint(body);
        CadMeshData placed = DeskPlateGeometryKit.Transform(body, model.Placement);
        // The style's first pose candidate becomes the print pose, and the frame is built from
        // that pose's downward direction.
        string pose = TubeCapTemplateDefinition.PoseCandidates(model.Style)[0];
        CadRigidPose printFrame = TubeCapTemplateDefinition.PoseFrame(TubeCapTemplateDefinition.PoseDown(pose));

        // The place.* attributes hold only the placement origin. The body.* attributes are extents
        // of the unplaced body's bounding box.
        var attrs = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = rule };
        double[] envelope = model.EnvelopeSize;
        attrs["env.x"] = envelope[0]; attrs["env.y"] = envelope[1]; attrs["env.z"] = envelope[2];
        CadRigidPose placement = model.Placement;
        attrs["place.x"] = placement.Origin.X; attrs["place.y"] = placement.Origin.Y; attrs["place.z"] = placement.Origin.Z;
        var size = PlanterGeometry.Bounds(body);
        attrs["body.x"] = size.Max.X - size.Min.X;
        attrs["body.y"] = size.Max.Y - size.Min.Y;
        attrs["body.z"] = size.Max.Z - size.Min.Z;
        attrs["body.volume"] = PlanterGeometry.Volume(body);
        // Seat and join attributes are added only when known or present, so readers must treat
        // them as optional.
        if (model.Seat.Known) { attrs["seat.area"] = model.Seat.Area; attrs["seat.annulus"] = model.Seat.Annulus; }
        if (model.Join is { } join) attrs["join.area"] = join.Area;

        // An empty item id is rejected with a plain InvalidOperationException, not a generation
        // exception.
        if (request.ItemId == Guid.Empty) throw new InvalidOperationException("缺少物品身份。");
        string role = TubeCapTemplateDefinition.BodyRole;
        string hash = CadTemplateInstance.Hash(placed);
        CadPartSetTemplateInstance? previous = request.Previous;
        CadPartSetTemplateOutput? old = previous?.Output(role);
        // Migration needs both a migration method and a previous instance; a method given without
        // a previous instance is ignored.
        bool migration = request.MigrationHow is not null && previous is not null;
        var resolved = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Revision stays 1 on a first generation, or when the previous instance has no body
        // output.
        int revision = 1;
        if (previous is not null && old is not null)
        {
            // An older output without a geometry fingerprint falls back to comparing the placed
            // mesh hash.
            bool geometryChanged = old.GeometryFingerprint is not null ? old.GeometryFingerprint != fingerprint : old.MeshFingerprint != hash;
            // Parameters are compared through their canonical strings, not by dictionary equality.
            bool parametersChanged = TubeCapParameterResolver.Canonical(previous.Parameters) != TubeCapParameterResolver.Canonical(values);
            // A previous output without a revision counts as revision 1. The plan decides the body
            // revision from what changed and whether this is a migration.
            TubeCapVersionPlan plan = TubeCapParameterResolver.VersionPlan(previous.ResultVersion, old.Revision ?? 1, parametersChanged, geometryChanged, migration);
            revision = plan.BodyTo;
            if (migration)
            {
                // The timestamp comes from the request, or else the current UTC time in an
                // invariant ISO-8601 form ending in Z. A previous generator version of zero or
                // less is logged as null, and a missing old fingerprint as an empty string.
                var log = new TubeCapMigration(
                    request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    request.MigrationHow!, previous.GeneratorVersion is > 0 and var gv ? gv : null, rule,
                    old.GeometryFingerprint ?? "", fingerprint, old.GeometryFingerprint == fingerprint,
                    previous.ResultVersion, request.ResultVersion, plan.BodyFrom, plan.BodyTo);
                // The log goes into the copied parameter map under id.log, so it becomes part of
                // the instance's parameters and of the input fingerprint computed below.
                resolved["id.log"] = new TemplateTextValue(TubeCapParameterResolver.AppendMigration(resolved, log));
            }
        }

        // A blank or whitespace name falls back to the role name for the model's style.
        var output = new CadPartSetTemplateOutput(role, request.ItemId,
            string.IsNullOrWhiteSpace(request.Name) ? TubeCapTemplateDefinition.RoleName(role, model.Style) : request.Name,
            placed, printFrame, hash)
        { PrintPose = pose, GeometryFingerprint = fingerprint, Revision = revision };
        // Notes longer than 400 characters are dropped, duplicates are removed, and at most 8 are
        // kept.
        var notes = model.Notes.Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        // This template has no text, vector regions or QR codes, but the empty maps are still
        // passed both to the instance and to the input fingerprint.
        var text = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrcodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The input fingerprint is computed from the resolved map, so an appended migration log
        // changes it.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId, TubeCapTemplateDefinition.TemplateId, 1, rule, TubeCapTemplateDefinition.LayoutPolicyVersion,
            resolved, text, regions, qrcodes, [output], request.Origin, attrs, notes, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(TubeCapTemplateDefinition.TemplateId, resolved, text, regions, qrcodes,
                [(role, request.ItemId)], request.Origin, TubeCapTemplateDefinition.LayoutPolicyVersion))
        { ResultVersion = request.ResultVersion };
        // Any failure from Validate propagates, and no instance is returned.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// 可绘制模型的本体网格（放置后坐标），用于无效但可画的诊断显示；没有几何时返回 null。
    /// </summary>
    public CadMeshData? GenerateMesh(TubeCapModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Rule null in BuildBody means the current rule; a model without geometry or fit yields
        // null instead of throwing.
        if (!model.HasGeometry || model.Fit is null) return null;
        // Generation exceptions become null, while cancellation and other errors propagate. No
        // mesh gate runs here, so the mesh may be open, which is enough for a diagnostic view.
        try { return DeskPlateGeometryKit.Transform(BuildBody(model, null, token), model.Placement); }
        catch (TubeCapGenerationException) { return null; }
    }

    /// <summary>诊断网格：与 <see cref="GenerateMesh"/> 相同，但没有几何时报生成错误。</summary>
    public CadMeshData BuildDiagnostic(TubeCapModel model, CancellationToken token = default) =>
        GenerateMesh(model, token) ?? throw new TubeCapGenerationException("k.L", "B-TCAP-MESH", Fail());

    /// <summary>
    /// 截面诊断：在模型局部坐标里平面法向一侧（n·p &gt; D）放一个大盒子并从网格中切除，仅用于视图；
    /// origin 是网格相对模板放置框架的平移。
    /// </summary>
    public CadMeshData BuildSection(TubeCapModel model, TubeCapSectionPlane plane, CadMeshData mesh, CadVector3 origin, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(plane); ArgumentNullException.ThrowIfNull(mesh);
        // A near-zero normal becomes +Z through Unit.
        var n = Unit(plane.Normal);
        // Any unit vector not parallel to n completes the frame; its second axis is the normal, so
        // the local box from y = D to y = D + 4000 covers the removed half-space.
        var helper = Math.Abs(n.Z) < 0.9 ? new CadVector3(0, 0, 1) : new CadVector3(1, 0, 0);
        // x is perpendicular to n, and z = x × n completes a right-handed frame (x, n, z), so the
        // box's local y axis maps onto the plane normal.
        var x = Unit(Cross(n, helper));
        var z = Cross(x, n);
        // The box spans ±4000 across the plane and 4000 along the normal from D, so the cut only
        // reaches geometry within that range.
        var local = PlanterGeometry.Box(-4000, 4000, plane.D, plane.D + 4000, -4000, 4000);
        // The box is first oriented in model-local coordinates, then moved by the model's
        // placement, then shifted by origin, so a plane given in model coordinates lines up with a
        // mesh offset by origin.
        var cut = DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Transform(local, new CadRigidPose(CadVector3.Zero, x, n, z)), model.Placement);
        cut = PlanterGeometry.Translate(cut, origin);
        // Cancellation is checked before the boolean operation, which is the expensive step.
        token.ThrowIfCancellationRequested();
        // Only invalid-data and invalid-operation failures from the kernel become a generation
        // error. Cancellation and other exceptions pass through.
        try { return _kernel.Subtract(mesh, [cut], token); }
        catch (Exception err) when (err is InvalidDataException or InvalidOperationException)
        {
            // The kernel's error is replaced by the fixed failure message; its details are not
            // kept.
            throw new TubeCapGenerationException("k.L", "B-TCAP-BOOLEAN", Fail());
        }
    }

    /// <summary>
    /// 按 tr.n 生成试片（帽款为短套环带取出挡边，塞款为短插段带挡边）；不成立的变体连同原因返回。
    /// </summary>
    public (IReadOnlyList<TubeCapTrialPiece> Pieces, IReadOnlyList<TubeCapTrialVariant> Skipped) GenerateTrials(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var pieces = new List<TubeCapTrialPiece>();
        var skipped = new List<TubeCapTrialVariant>();
        // mark numbers every variant, skipped ones included, starting at 1.
        int mark = 0;
        foreach (double delta in TubeCapParameterResolver.TrialDeltas(parameters))
        {
            token.ThrowIfCancellationRequested();
            TubeCapTrialVariant variant = TubeCapParameterResolver.TrialVariant(parameters, delta, ++mark);
            // A variant that does not hold is returned with its reason, and the loop goes on to
            // the next delta.
            if (!variant.Ok) { skipped.Add(variant); continue; }
            CadMeshData mesh = BuildTrial(variant.Model, variant.Lt, variant.Tt, token);
            // One failed trial mesh aborts the whole call, and pieces already built are not
            // returned.
            if (!MeshPassesGate(mesh, token)) throw new TubeCapGenerationException("tr.L", "B-TCAP-MESH", Fail());
            var b = PlanterGeometry.Bounds(mesh);
            // Size is the bounding-box extent in X, Y and Z; the fingerprint is local, like the
            // body's.
            pieces.Add(new TubeCapTrialPiece(variant, mesh, [b.Max.X - b.Min.X, b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z], PlanterGeometry.LocalFingerprint(mesh)));
        }
        return (pieces, skipped);
    }

    /// <summary>只读结构身份：按记录的规则重建本体并与保存的几何指纹比对；结果按输入缓存。</summary>
    public TubeCapIdentityState Identity(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // saved is null when the instance has no body output, and the key records that as "-".
        string? saved = instance.Output(TubeCapTemplateDefinition.BodyRole)?.GeometryFingerprint;
        // The key combines the input fingerprint, generator version, saved fingerprint and rules
        // epoch. Raising Epoch therefore makes every older entry unreachable without clearing the
        // cache.
        string key = string.Concat(instance.InputFingerprint, "|",
            instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|", saved ?? "-", "|",
            TubeCapGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture));
        // The cache is static, so a hit may come from any generator instance.
        if (IdentityCache.TryGetValue(key, out var cached)) return cached;
        TubeCapModel? model;
        // These exception types mean the saved values cannot be read; the identity is then decided
        // with an invalid structure instead of throwing.
        try { model = TubeCapParameterResolver.EvaluateCached(instance.Parameters); }
        catch (Exception err) when (err is InvalidCastException or KeyNotFoundException) { model = null; }
        // Structure counts as valid only when the values evaluated to a valid model that has
        // geometry.
        bool valid = model is { IsValid: true, HasGeometry: true };
        // IdentityDecide gets a callback that rebuilds the body fingerprint under a given rule.
        // The callback returns null when the model could not be read or the build fails.
        var state = TubeCapParameterResolver.IdentityDecide(instance.GeneratorVersion, valid, saved, rule =>
        {
            if (model is null) return null;
            try { return PlanterGeometry.LocalFingerprint(BuildBody(model, rule)); }
            catch (TubeCapGenerationException) { return null; }
        });
        // The cache is bounded by clearing all of it once it holds more than 512 entries.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        // Two threads can miss on the same key and both compute it; the later write replaces the
        // earlier one.
        IdentityCache[key] = state;
        return state;
    }

    /// <summary>
    /// 按几何规则版本生成本体网格（模型局部坐标：Z=0 为止肩／顶面下沿，开口端在 Z=−L）。
    /// </summary>
    public static CadMeshData BuildBody(TubeCapModel model, int? rule = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Fit is required because both styles end their meridian on the fit profile.
        if (!model.HasGeometry || model.Fit is not { } fit)
            throw new TubeCapGenerationException("k.L", "B-TCAP-MESH", Fail());
        token.ThrowIfCancellationRequested();
        double tb = model.Tb, l = model.L;
        // The meridian starts on the axis at Z = Tb, so the sweep closes the top with a triangle
        // fan. It ends on the axis at Z = 0, so with Tb 3 and L 20 the swept points span Z from
        // −20 to 3.
        var meridian = new List<(TubeCapProfile? P, double Z)> { (null, tb) };
        // A cap sweeps its outer profile and a plug its plate profile; if that profile is missing,
        // no mesh is built.
        TubeCapProfile face = (model.Cap ? model.Outer : model.Plate)
            ?? throw new TubeCapGenerationException("k.w", "B-TCAP-MESH", Fail());
        // The top outer edge is rounded by Er: a quarter arc from the top face down the side.
        AddRound(meridian, face, tb, model.Er);
        if (model.Cap)
        {
            // Skirt outside down to the open end, across the rim, up the lead-in and the bore,
            // and across the cavity ceiling to the axis.
            meridian.Add((face, -l));
            // After the skirt reaches −L, AddLead adds the lead-in from the rim upward, and the
            // fit profile continues up to Z = 0.
            AddLead(meridian, model, -l, fit, upward: true);
            meridian.Add((fit, 0));
        }
        else
        {
            // Plate side down to the chamfer, the seating face in to the insert, down the insert
            // and its lead-in, across the insert end and up the hollow to the plate underside.
            TubeCapProfile seat = model.SeatPlate ?? face;
            // The chamfer point is added only when Ch exceeds 1e-9. For example, Ch 0.5 puts the
            // face at Z = 0.5 before the seat at 0; otherwise the corner is sharp.
            if (model.Ch > 1e-9) meridian.Add((face, model.Ch));
            meridian.Add((seat, 0));
            meridian.Add((fit, 0));
            AddLead(meridian, model, -l, fit, upward: false);
            TubeCapProfile hollow = model.Void ?? throw new TubeCapGenerationException("k.w", "B-TCAP-MESH", Fail());
            meridian.Add((hollow, -l));
            meridian.Add((hollow, 0));
        }
        // Closing on the axis at Z = 0 gives an open meridian whose two ends are both poles.
        meridian.Add((null, 0));
        // closed is false because both ends are axis points, not a loop.
        CadMeshData mesh = Sweep(meridian, closed: false, TubeCapTemplateDefinition.CircleSegments, token);
        // The chosen rule variant is applied to the swept mesh, so different rules can give
        // different fingerprints for the same model.
        return TubeCapGeometryRules.Variant(rule ?? TubeCapGeometryRules.Current, mesh);
    }

    /// <summary>
    /// 试片：帽款为长 lt 的短套环（导入段＋配合段）加厚 tt 的外挡边；塞款为长 lt 的空心插段加厚 tt 的挡边。
    /// 底面落在 Z=0。
    /// </summary>
    public static CadMeshData BuildTrial(TubeCapModel model, double lt, double tt, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry || model.Fit is not { } fit)
            throw new TubeCapGenerationException("tr.L", "B-TCAP-MESH", Fail());
        // A trial meridian is a closed loop with no axis points, which sweeps into a ring-shaped
        // solid.
        var loop = new List<(TubeCapProfile? P, double Z)>();
        if (model.Cap)
        {
            TubeCapProfile outer = model.Outer ?? throw new TubeCapGenerationException("k.w", "B-TCAP-MESH", Fail());
            // The removal lip stands out by one wall thickness at the closed-end side of the ring.
            TubeCapProfile lip = outer.Offset(model.W) ?? outer;
            // Loop order: fit and lip at 0, lip and outer at −tt, outer at −lt, then the lead-in
            // back up toward the fit. The loop then closes back to its first point.
            loop.Add((fit, 0));
            loop.Add((lip, 0));
            loop.Add((lip, -tt));
            loop.Add((outer, -tt));
            loop.Add((outer, -lt));
            AddLead(loop, model, -lt, fit, upward: true);
        }
        else
        {
            TubeCapProfile hollow = model.Void ?? throw new TubeCapGenerationException("k.w", "B-TCAP-MESH", Fail());
            // The flange prefers the plate profile, then the fit offset by one wall thickness,
            // then the fit itself.
            TubeCapProfile flange = model.Plate ?? fit.Offset(model.W) ?? fit;
            // Loop order: hollow and flange at +tt, flange and fit at 0, the lead-in down to −lt,
            // then the hollow at −lt, closing back up to the start.
            loop.Add((hollow, tt));
            loop.Add((flange, tt));
            loop.Add((flange, 0));
            loop.Add((fit, 0));
            AddLead(loop, model, -lt, fit, upward: false);
            loop.Add((hollow, -lt));
        }
        CadMeshData mesh = Sweep(loop, closed: true, TubeCapTemplateDefinition.CircleSegments, token);
        var bounds = PlanterGeometry.Bounds(mesh);
        // The mesh is shifted by −Min.Z. For example, a cap trial whose lowest Z is −lt moves up
        // by lt, so its bottom rests on Z = 0.
        return PlanterGeometry.Translate(mesh, new CadVector3(0, 0, -bounds.Min.Z));
    }

    /// <summary>验证模板生成的完整 STL 语义：单连通、闭合、正体积。</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Only InvalidDataException means a failed check; other exceptions from the validator
        // propagate.
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { return false; }
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // All three must hold: at most one component, watertight, and a signed volume above zero.
        return report.ConnectedComponentCount <= 1 && report.IsWatertight && report.SignedVolume > 0;
    }

    /// <summary>网格未通过检查时的失败说明。</summary>
    public static string Fail() => "端盖与保护帽实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

    /// <summary>
    /// Shared across every generator; Identity bounds it by clearing it completely.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TubeCapIdentityState> IdentityCache = new(StringComparer.Ordinal);

    /// <summary>Adds the rounded top edge: the face shrunk by Er at the top, then a quarter arc.</summary>
    private static void AddRound(List<(TubeCapProfile? P, double Z)> meridian, TubeCapProfile face, double top, double er)
    {
        // A radius of 1e-9 or less gives a sharp edge: one face point at the top.
        if (er <= 1e-9) { meridian.Add((face, top)); return; }
        // The arc has ArcSegments + 1 points, evenly spaced in angle from 0 to 90°.
        int steps = TubeCapTemplateDefinition.ArcSegments;
        for (int i = 0; i <= steps; i++)
        {
            double phi = i * Math.PI / 2 / steps;
            // phi 0 is the top face point set in by Er; phi 90° is the side, Er below the top.
            TubeCapProfile? p = face.Offset(-er + (er * Math.Sin(phi)));
            // With Er 2 at the top Z = T, phi 0 gives the face inset by 2 at Z = T, and phi 90°
            // gives the full face at Z = T − 2. Angles where Offset returns null are skipped.
            if (p is not null) meridian.Add((p, top - er + (er * Math.Cos(phi))));
        }
    }

    /// <summary>
    /// Adds the fitting surface from the open end at z0 up to the end of the lead-in, then the
    /// plain fit; upward runs from the open end, otherwise the points run down to it.
    /// </summary>
    private static void AddLead(List<(TubeCapProfile? P, double Z)> meridian, TubeCapModel model, double z0, TubeCapProfile fit, bool upward)
    {
        var points = new List<(TubeCapProfile? P, double Z)>();
        // The lead-in is used only when it is switched on and its length is above 1e-9.
        if (model.Lead.On && model.Lead.A > 1e-9)
        {
            // Five samples at u = 0, A/4, …, A. For example, A 2 gives points at z0 + 0, 0.5, 1,
            // 1.5 and 2.
            const int steps = 4;
            for (int i = 0; i <= steps; i++)
            {
                double u = model.Lead.A * i / steps;
                // A sample whose LeadProfile is null is skipped, so fewer than five points can be
                // added.
                if (TubeCapParameterResolver.LeadProfile(model, u) is { } p) points.Add((p, z0 + u));
            }
        }
        else
        {
            // Without a lead-in, only the plain fit at the open end is added.
            points.Add((fit, z0));
        }
        // Reversing lets a plug's meridian run from the top down to the open end.
        if (!upward) points.Reverse();
        meridian.AddRange(points);
    }

    /// <summary>
    /// Sweeps a meridian of (profile, z) points around the Z axis. A null profile is a point on the
    /// axis (only at the ends of an open meridian). Each profile is sampled along n rays at equal
    /// angles, so every ring has matching vertices; consecutive equal points are merged. The result
    /// is wound outward (positive volume) with crease normals.
    /// </summary>
    private static CadMeshData Sweep(List<(TubeCapProfile? P, double Z)> meridian, bool closed, int n, CancellationToken token)
    {
        // Consecutive equal points are merged, so a zero-length step never produces degenerate
        // triangles.
        var points = new List<(TubeCapProfile? P, double Z)>();
        foreach (var item in meridian)
        {
            if (points.Count > 0 && Same(points[^1], item)) continue;
            points.Add(item);
        }
        // A closed loop whose last point repeats its first drops the repeat, because the
        // wrap-around segment already joins them.
        if (closed && points.Count > 1 && Same(points[0], points[^1])) points.RemoveAt(points.Count - 1);
        // A closed loop needs at least three distinct points and an open meridian at least two.
        if (points.Count < (closed ? 3 : 2))
            throw new TubeCapGenerationException("k.L", "B-TCAP-MESH", Fail());

        var positions = new List<CadVector3>();
        // first[k] is the index of ring k's first vertex; a pole has a single vertex.
        var first = new int[points.Count];
        for (int k = 0; k < points.Count; k++)
        {
            token.ThrowIfCancellationRequested();
            first[k] = positions.Count;
            var (p, z) = points[k];
            if (p is null) { positions.Add(new CadVector3(0, 0, z)); continue; }
            for (int j = 0; j < n; j++)
            {
                // Every ring uses the same n angles, so vertex j of each ring lies on the same
                // ray. Ray(theta) supplies that ring's radius at that angle.
                double theta = j * 2 * Math.PI / n;
                double rho = p.Ray(theta);
                positions.Add(new CadVector3(rho * Math.Cos(theta), rho * Math.Sin(theta), z));
            }
        }

        var tris = new List<int>();
        // A closed loop adds a final segment from the last ring back to the first.
        int segments = closed ? points.Count : points.Count - 1;
        for (int k = 0; k < segments; k++)
        {
            int a = k, b = (k + 1) % points.Count;
            bool poleA = points[a].P is null, poleB = points[b].P is null;
            for (int j = 0; j < n; j++)
            {
                int j1 = (j + 1) % n;
                // Two consecutive poles give no triangles.
                if (poleA && poleB) break;
                // A pole next to a ring forms a triangle fan; vertex j1 wraps to 0 at the seam.
                if (poleA) { tris.AddRange([first[a], first[b] + j, first[b] + j1]); continue; }
                if (poleB) { tris.AddRange([first[a] + j, first[b], first[a] + j1]); continue; }
                // Each quad between two rings is split into two triangles that share the diagonal
                // from (a, j) to (b, j1).
                tris.AddRange([first[a] + j, first[b] + j, first[b] + j1]);
                tris.AddRange([first[a] + j, first[b] + j1, first[a] + j1]);
            }
        }

        int[] idx = [.. tris];
        // The winding depends on the meridian's direction, so all triangles are flipped when the
        // volume comes out negative. This makes the normals face outward.
        if (SignedVolume(positions, idx) < 0)
        {
            for (int i = 0; i < idx.Length; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
        }
        // Face cross products are summed unnormalised, so larger triangles weigh more in each
        // vertex normal.
        var normals = new CadVector3[positions.Count];
        for (int i = 0; i < idx.Length; i += 3)
        {
            var fn = Cross(Sub(positions[idx[i + 1]], positions[idx[i]]), Sub(positions[idx[i + 2]], positions[idx[i]]));
            for (int c = 0; c < 3; c++) normals[idx[i + c]] = Add(normals[idx[i + c]], fn);
        }
        var vertices = new CadMeshVertex[positions.Count];
        for (int i = 0; i < vertices.Length; i++)
        {
            var nv = normals[i];
            double len = Math.Sqrt((nv.X * nv.X) + (nv.Y * nv.Y) + (nv.Z * nv.Z));
            // A vertex with no usable normal gets +Z, and every texture coordinate is zero.
            vertices[i] = new CadMeshVertex(positions[i], len > 1e-15 ? new CadVector3(nv.X / len, nv.Y / len, nv.Z / len) : new CadVector3(0, 0, 1), new CadVector2(0, 0));
        }
        // The final normals come from the crease-angle rebuild, which runs on the outward-wound
        // mesh.
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(vertices, idx), CadMeshNormalBuilder.DefaultCreaseAngleDegrees, token);
    }

    /// <summary>
    /// Points match when their Z values, square flags, H and R agree within 1e-9, so separate
    /// profile objects with equal values count as the same point.
    /// </summary>
    private static bool Same((TubeCapProfile? P, double Z) a, (TubeCapProfile? P, double Z) b) =>
        Math.Abs(a.Z - b.Z) <= 1e-9 && (a.P is null ? b.P is null
            : b.P is not null && a.P.Square == b.P.Square && Math.Abs(a.P.H - b.P.H) <= 1e-9 && Math.Abs(a.P.R - b.P.R) <= 1e-9);

    /// <summary>
    /// Sums the signed volumes of the tetrahedra each triangle forms with the origin; the total is
    /// positive for an outward-wound closed mesh.
    /// </summary>
    private static double SignedVolume(List<CadVector3> p, int[] idx)
    {
        double v = 0;
        for (int i = 0; i < idx.Length; i += 3)
        {
            CadVector3 a = p[idx[i]], b = p[idx[i + 1]], c = p[idx[i + 2]];
            v += ((a.X * ((b.Y * c.Z) - (b.Z * c.Y))) - (a.Y * ((b.X * c.Z) - (b.Z * c.X))) + (a.Z * ((b.X * c.Y) - (b.Y * c.X)))) / 6.0;
        }
        return v;
    }

    private static CadVector3 Sub(CadVector3 a, CadVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static CadVector3 Add(CadVector3 a, CadVector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static CadVector3 Cross(CadVector3 a, CadVector3 b) => new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));
    /// <summary>
    /// A vector shorter than 1e-15 becomes +Z instead of being divided by zero.
    /// </summary>
    private static CadVector3 Unit(CadVector3 v)
    {
        double len = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        return len < 1e-15 ? new CadVector3(0, 0, 1) : new CadVector3(v.X / len, v.Y / len, v.Z / len);
    }
}
