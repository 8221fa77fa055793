/*
 * Turns a shim-wedge parameter request into a validated part-set instance. Generate resolves or
 * reuses the model, then builds the pose-free body under the current geometry rule. It gates that
 * mesh for topology and agreement with the analytic envelope, places and poses it, and records
 * diagnostics. It then derives a revision and, when migrating, appends a migration record before
 * assembling the instance. Other helpers reuse BuildBody and the placement: they draw diagnostic
 * meshes for invalid models, map scene meshes back to local space, cut sections through the
 * boolean kernel, and decide a stored instance's identity through a shared, bounded cache.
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

namespace TorviNia.Geometry.Templates.ShimWedge
{
    /// <summary>
    /// The kernel is the only instance state, and only BuildSection uses it; every other member is
    /// static.
    /// </summary>
    public sealed class ShimWedgeGenerator(DeskPlateBooleanKernel kernel)
    {
        private readonly DeskPlateBooleanKernel _booleanKernel = kernel;

        /// <summary>
        /// Allowed gap on each of the six bounding faces in Gate. For example, a mesh min X of
        /// 10.004 against an analytic 10.000 passes (0.004 ≤ 0.005), while 10.006 fails.
        /// </summary>
        public const double EnvelopeAgreement = 0.005;
        /// <summary>
        /// Process-wide cache shared by all callers of Identity. Ordinal keys match the
        /// concatenated fingerprint key exactly, and Identity empties it once it holds more than
        /// 512 entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ShimWedgeIdentityState>
            IdentityCache = new(StringComparer.Ordinal);

        public static CadPartSetTemplateInstance Generate(
            ShimWedgeGenerationRequest request,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            IReadOnlyDictionary<string, TemplateParameterValue> parameters = request.Parameters;
            // A model supplied on the request is used as is; otherwise the parameters are resolved
            // through the cached evaluator, which is also given the token.
            ShimWedgeModel model = request.Model
                ?? ShimWedgeParameterResolver.EvaluateCached(parameters, token);
            if (!model.IsValid)
            {
                // Only the first issue is surfaced, carrying its parameter id, code and message
                // into the exception.
                TemplateValidationIssue first = model.Issues[0];
                throw new ShimWedgeGenerationException(first.ParameterId, first.Code, first.Message);
            }

            token.ThrowIfCancellationRequested();
            // The rule is read once, so the body build, the "geometry.version" diagnostic and the
            // instance's generator version all agree even if Current changes meanwhile.
            int rule = ShimWedgeGeometryRules.Current;
            CadMeshData local = BuildBody(model, rule, token);
            // Gating runs on the local mesh before any transform, because Gate compares bounds
            // against model.Body, which is expressed in the local frame.
            Gate(model, local, token);
            // This fingerprint hashes pose-free geometry, so moving or re-posing the part leaves
            // it unchanged; Revision and the identity check depend on that.
            string localFingerprint = ShimWedgeGeometry.LocalFingerprint(local);
            string activePose = model.Pose;
            string printPose = ShimWedgeTemplateDefinition.PoseKey(activePose);
            var diagnostics = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["geometry.version"] = rule
            };
            CadRigidPose placement = model.Placement;
            // placed is the scene mesh; printed additionally applies the pose frame and is used
            // only for the print-orientation diagnostics below.
            CadMeshData placed = DeskPlateGeometryKit.Transform(local, placement);
            CadMeshData printed = DeskPlateGeometryKit.Transform(
                placed, ShimWedgeTemplateDefinition.PoseFrame(activePose));
            // Overhang is measured against straight down (-Z) in the printed frame, and the key is
            // suffixed with the pose key.
            diagnostics["body.overhang." + printPose] = ShimWedgePrintPose.Overhang(
                printed, new CadVector3(0, 0, -1));
            (CadVector3 min, CadVector3 max) =
                DeskPlateGeometryKit.Bounds(printed);
            // These extents come from the printed mesh, so they follow the print orientation,
            // while env.* below are copied from the model's envelope.
            diagnostics["body.x"] = max.X - min.X;
            diagnostics["body.y"] = max.Y - min.Y;
            diagnostics["body.z"] = max.Z - min.Z;
            double[] size = model.EnvelopeSize;
            diagnostics["env.x"] = size[0];
            diagnostics["env.y"] = size[1];
            diagnostics["env.z"] = size[2];
            // 兼容旧曲线尺寸 feature 的键名；dim.L/a/W 读 envelope.*。
            diagnostics["envelope.x"] = size[0];
            diagnostics["envelope.y"] = size[1];
            diagnostics["place.x"] = placement.Origin.X;
            diagnostics["place.y"] = placement.Origin.Y;
            diagnostics["place.z"] = placement.Origin.Z;
            diagnostics["volume"] = model.Body.Volume;
            diagnostics["h0"] = model.H0;
            diagnostics["h1"] = model.H1;
            ShimWedgeGrooveLayout layout = model.Layout;
            if (layout is not null)
            {
                diagnostics["groove.count"] = layout.Count;
                diagnostics["groove.minResidual"] = layout.MinResidual;
            }

            ShimWedgeContact contact = model.Contact;
            if (contact is not null)
            {
                diagnostics["contact.geometric"] = contact.Geometric;
                diagnostics["contact.overlap"] = contact.Overlap;
            }

            // Records 0 when the model has no path.
            diagnostics["path.samples"] = model.Path?.SampleCount ?? 0;
            // An empty Guid is rejected even though all geometry work above has already succeeded.
            if (request.ItemId == Guid.Empty)
            {
                // 身份字段：调用方须指定；否则同配方重建得同一 Output.Key，
                // 最终装配不可区分（评审 P1）。
                throw new InvalidOperationException("缺少物品身份。");
            }

            // Unlike the local fingerprint, this hash covers the placed mesh, so it changes
            // whenever the placement does.
            string meshFingerprint = CadTemplateInstance.Hash(placed);
            CadPartSetTemplateOutput previous = request.Previous?.Output("body");
            // FAV-20260718-01：迁移须由画布提供明确 How ——
            // 缺 How 的重生成与图纸编辑共用同一 Previous，据此识别会把
            // 错误形态染成"由它迁移"。Previous 与 How 同空保持旧调用形态。
            bool migrating = request.MigrationHow is not null
                && request.Previous is not null;
            // The revision is computed before the migration record is built, because the record
            // stores both the previous revision (1 when absent) and this new one.
            int revision = Revision(previous, localFingerprint, meshFingerprint, migrating);
            // ToDictionary creates a separate dictionary, so adding "id.log" below does not alter
            // the request's own parameter map.
            var attached = parameters.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (migrating)
            {
                CadPartSetTemplateInstance old = request.Previous;
                string oldFingerprint = previous?.GeometryFingerprint ?? "";
                // A caller-supplied timestamp wins; otherwise the current UTC time is written to
                // whole seconds with a literal Z suffix.
                string at = request.MigrationAt ??
                    DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                var how = request.MigrationHow;
                // A previous generator version of 0 or less is stored as null. The same-geometry
                // flag is true only when the old stored fingerprint equals the new local one.
                var migration = new ShimWedgeMigration(
                    at,
                    how,
                    old.GeneratorVersion > 0 ? old.GeneratorVersion : null,
                    rule,
                    oldFingerprint,
                    localFingerprint,
                    oldFingerprint == localFingerprint,
                    old.ResultVersion,
                    request.ResultVersion,
                    previous?.Revision ?? 1,
                    revision);
                attached["id.log"] = new TemplateTextValue(
                    ShimWedgeParameterResolver.AppendMigration(attached, migration));
            }

            // The output carries the placed mesh together with the pose frame, keyed "body" and
            // the caller's item id.
            var output = new CadPartSetTemplateOutput(
                "body",
                request.ItemId,
                request.Name,
                placed,
                ShimWedgeTemplateDefinition.PoseFrame(activePose),
                meshFingerprint)
            {
                PrintPose = printPose,
                GeometryFingerprint = localFingerprint,
                Revision = revision
            };
            // Three note codes are excluded, messages over 400 characters are dropped, duplicates
            // are removed and at most 8 remain. For example, ten distinct short notes yield the
            // first eight.
            var warnings = model.Notes.Where(n => n.Code is not (
                    "N-SHW-DEF90" or "N-SHW-DORMANT-FIELD" or "N-SHW-REAL-UNVERIFIED"))
                .Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
            // The input fingerprint is computed from the same attached map, so a migration's
            // "id.log" entry changes it. The text, vector and QR maps are empty both here and in
            // the fingerprint.
            var instance = new CadPartSetTemplateInstance(
                request.InstanceId,
                "home-hardware.shim-wedge",
                1,
                rule,
                1,
                attached,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                [output],
                request.Origin,
                diagnostics,
                warnings,
                request.SuiteName,
                CadPartSetTemplateInstance.ComputeInputFingerprint(
                    "home-hardware.shim-wedge",
                    attached,
                    new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                    new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                    new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                    [new ValueTuple<string, Guid>("body", request.ItemId)],
                    request.Origin,
                    1))
            {
                // C 路：落盘结果版本（评审 P1-7）。加载时 Migrate(_,1) 会把
                // 非 1 统一改成 1 并记一次"旧实体"迁移；与力度诊断并存同一键，
                // 由此写回恢复 BodyFrom != BodyTo。
                ResultVersion = request.ResultVersion
            };
            // Validation runs on the finished instance, and any exception it raises propagates to
            // the caller.
            instance.Validate();
            return instance;
        }

        /// <summary>
        /// 几何（局部层；不含任何位姿）；rule 非 null 时用历史版（重建锚点）。
        /// localFingerprint = Hash(BuildBody(null)) 必成立（评审 P2-9）。
        /// </summary>
        public static CadMeshData BuildBody(
            ShimWedgeModel model,
            int? rule = null,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(model);
            // A model without geometry or without a body cannot be meshed and is reported with the
            // generic mesh failure message.
            if (!model.HasGeometry || model.Body is null)
            {
                throw new ShimWedgeGenerationException("k.L",
                    "B-SHW-MESH", Fail());
            }

            token.ThrowIfCancellationRequested();
            // A null rule means Current. Identity passes historical rules here, so an older
            // variant can be rebuilt for fingerprint comparison.
            return ShimWedgeGeometryRules.Variant(rule ?? ShimWedgeGeometryRules.Current,
                ShimWedgeGeometry.Body(model.Body));
        }

        /// <summary>
        /// 失败语义的"诊断仍绘制"原料：准静态判据（模型非有效、仍可绘制、
        /// 有几何）；无几何的写错输入回 null（评审 P1-1）。绝不验证通过。
        /// </summary>
        public static CadMeshData BuildDiagnostic(
            ShimWedgeModel model,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(model);
            // Only an invalid model that is still drawable and has geometry, a body and a status
            // gets a mesh; every other case, including a valid model, returns null.
            if (model.IsValid || !model.Drawable || !model.HasGeometry
                || model.Body is null || model.Status is null)
            {
                return null;
            }

            token.ThrowIfCancellationRequested();
            // The diagnostic mesh is placed but never passed through Gate.
            return DeskPlateGeometryKit.Transform(
                ShimWedgeGeometry.Body(model.Body), model.Placement);
        }

        /// <summary>
        /// 场景坐标 → 实体局部坐标（穿模判定用）。把场景点旋转到局部再
        /// 套合同原距离原点，把变换内化（评审 P2-4/P2-5：公式保留做本模块
        /// 自检，不信姿态中自填的数）。
        /// </summary>
        public static CadMeshData ToUse(
            ShimWedgeModel model,
            CadMeshData templateMesh)
        {
            ArgumentNullException.ThrowIfNull(model);
            ArgumentNullException.ThrowIfNull(templateMesh);
            CadRigidPose placement = model.Placement;
            // Applying the inverse placement maps a scene-space mesh back into the body's local
            // frame.
            return DeskPlateGeometryKit.Transform(templateMesh, placement.Inverse());
        }

        public CadMeshData BuildSection(
            ShimWedgeModel model,
            ShimWedgeSectionPlane plane,
            CadMeshData mesh,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(model);
            ArgumentNullException.ThrowIfNull(plane);
            ArgumentNullException.ThrowIfNull(mesh);
            // 屏幕剖面平面跟随实体位姿：法向与点局部化后做半空间布尔差，
            // 盖子留在剖面一侧（评审 P2-6 单一真源）。
            CadRigidPose placement = model.Placement;
            // The plane's normal and its closest point to the origin (Normal × D) are both carried
            // through the placement before a cutter box is chosen.
            CadVector3 localNormal = placement.Direction(plane.Normal);
            CadVector3 localPoint =
                placement.Point(new CadVector3(plane.Normal.X * plane.D,
                    plane.Normal.Y * plane.D, plane.Normal.Z * plane.D));
            // If |X| of the local normal exceeds 0.9, the box extends 4000 units along X on the
            // normal's side; otherwise it is chosen by the sign of Y alone, so Z-dominant normals
            // also take a Y box. For example, normal (0,1,0) with point Y=5 gives a box spanning Y
            // 5 to 4005.
            CadMeshData cutter = System.Math.Abs(localNormal.X) > 0.9
                ? (localNormal.X > 0
                    ? ShimWedgeGeometry.Box(localPoint.X, localPoint.X + 4000,
                        -4000, 4000, -4000, 4000)
                    : ShimWedgeGeometry.Box(localPoint.X - 4000, localPoint.X,
                        -4000, 4000, -4000, 4000))
                : localNormal.Y > 0
                    ? ShimWedgeGeometry.Box(-4000, 4000, localPoint.Y,
                        localPoint.Y + 4000, -4000, 4000)
                    : ShimWedgeGeometry.Box(-4000, 4000,
                        localPoint.Y - 4000, localPoint.Y, -4000, 4000);
            try
            {
                // Subtracting the box removes the material on the normal's side; only the two
                // caught exception types are translated, and any other exception propagates.
                return _booleanKernel.Subtract(
                    mesh, [cutter], token);
            }
            catch (Exception ex) when (
                ex is InvalidDataException or InvalidOperationException)
            {
                throw new ShimWedgeGenerationException("k.L",
                    "B-SHW-BOOLEAN", Fail());
            }
        }

        private static void Gate(
            ShimWedgeModel model,
            CadMeshData mesh,
            CancellationToken token)
        {
            // The analysis is read-only and leaves the mesh untouched; its report supplies the
            // component count, watertightness and signed volume.
            StlMeshTopologyReport report =
                StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
            // 输出前枢纽（评审 P2-10）；解析包络核对吸收浮点
            bool export = true;
            // A validator rejection becomes a flag, so every mesh failure reaches the same
            // exception below.
            try
            {
                StlMeshValidator.Validate(mesh);
            }
            catch (InvalidDataException)
            {
                export = false;
            }

            // The mesh must be a single watertight component with positive signed volume and must
            // pass the validator.
            if (report.ConnectedComponentCount > 1
                || !export || !report.IsWatertight
                || report.SignedVolume <= 0)
            {
                // 输出前校验落地名（评审 P2-6）
                throw new ShimWedgeGenerationException("k.L",
                    "B-SHW-MESH", Fail());
            }

            (CadVector3 gmin, CadVector3 gmax) =
                DeskPlateGeometryKit.Bounds(mesh);
            ShimWedgeBody body = model.Body;
            // Each face of the mesh's bounds is checked separately against the analytic body
            // bounds, so a shift along any one axis is enough to fail.
            if (System.Math.Abs(gmin.X - body.Min.X) > EnvelopeAgreement
                || System.Math.Abs(gmax.X - body.Max.X) > EnvelopeAgreement
                || System.Math.Abs(gmin.Y - body.Min.Y) > EnvelopeAgreement
                || System.Math.Abs(gmax.Y - body.Max.Y) > EnvelopeAgreement
                || System.Math.Abs(gmin.Z - body.Min.Z) > EnvelopeAgreement
                || System.Math.Abs(gmax.Z - body.Max.Z) > EnvelopeAgreement)
            {
                throw new ShimWedgeGenerationException("k.L",
                    "B-SHW-OUTLINE", Outline());
            }
        }

        /// <summary>
        /// 修订化（评审 P2-7）：几何未变不 bump。收敛后首次深拷不恒变红。
        /// 裁决下沉 ShimWedgeParameterResolver.VersionPlan（单一计划器）。
        /// </summary>
        private static int Revision(
            CadPartSetTemplateOutput previous,
            string local,
            string mesh,
            bool identityConfirmed)
        {
            // With no previous output the revision starts at 1.
            if (previous is null)
            {
                return 1;
            }

            // The pose-free geometry fingerprint is preferred; only an output without one falls
            // back to the placed-mesh hash, which also changes with placement.
            bool same = previous.GeometryFingerprint is not null
                ? previous.GeometryFingerprint == local
                : previous.MeshFingerprint == mesh;
            // Only the BodyTo value of the plan is used, with the previous revision defaulting to
            // 1.
            return ShimWedgeParameterResolver.VersionPlan(1, previous.Revision ?? 1,
                false, !same, identityConfirmed).BodyTo;
        }

        /// <summary>
        /// 落盘实例的只读身份判定（画布/文件/选区三入口共用的同一次裁决）。
        /// 重新求值参数。
        /// </summary>
        public static ShimWedgeIdentityState Identity(CadPartSetTemplateInstance instance)
        {
            ArgumentNullException.ThrowIfNull(instance);
            // Streaming 命中窗口 = 输入指纹 × 输出几何 × 规则版 × 身份判定版。
            CadPartSetTemplateOutput output = instance.Output("body");
            // The key joins the input fingerprint, generator version, stored geometry fingerprint
            // (empty text when there is no output) and the rule epoch, so bumping Epoch makes
            // every old entry unreachable.
            string key = string.Concat(
                instance.InputFingerprint, "|",
                instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|",
                output?.GeometryFingerprint, "|",
                ShimWedgeGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture));
            if (IdentityCache.TryGetValue(key, out ShimWedgeIdentityState cached))
            {
                return cached;
            }

            // The model stays null only for the two caught exception types; any other exception
            // propagates out of Identity.
            ShimWedgeModel model = null;
            try
            {
                model = ShimWedgeParameterResolver.EvaluateCached(instance.Parameters, default);
            }
            catch (Exception ex) when (
                ex is InvalidCastException or System.Collections.Generic.KeyNotFoundException)
            {
                // 脏实例按钥匙证据不齐判定（评审 P1-5'）
            }

            // resolvable is false for a null model, an invalid one, or one without geometry.
            bool resolvable = model is not null && model.IsValid && model.HasGeometry;
            // 一切判定读路径（"geometry.version" 门、RuleApproximation、
            // MigrationSummary、宽高标注尺寸等）都承接这一份身份真源：
            // 仅有输出的外部产物按 unknown 而非 stored（P-7 方法 11）。
            ShimWedgeIdentityState state = output is null
                ? new ShimWedgeIdentityState("unknown", instance.GeneratorVersion,
                    "id.why.mismatch", !resolvable, null, null, null)
                : ShimWedgeParameterResolver.IdentityDecide(
                    instance.GeneratorVersion, resolvable, output.GeometryFingerprint,
                    rule =>
                    {
                        // For each candidate rule, this callback rebuilds the body and returns its
                        // local fingerprint, or null when the model is missing or the build
                        // throws.
                        if (model is null)
                        {
                            return null;
                        }

                        try
                        {
                            return ShimWedgeGeometry.LocalFingerprint(BuildBody(model, rule));
                        }
                        catch (ShimWedgeGenerationException)
                        {
                            return null;
                        }
                    });
            // 硬上限清表。
            if (IdentityCache.Count > 512)
            {
                IdentityCache.Clear();
            }

            IdentityCache[key] = state;
            return state;
        }

        /// <summary>
        /// Used as the message for the B-SHW-MESH and B-SHW-BOOLEAN failures.
        /// </summary>
        public static string Fail() =>
            "轻载垫块与找平楔实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

        /// <summary>
        /// Used as the message for the B-SHW-OUTLINE envelope mismatch in Gate.
        /// </summary>
        public static string Outline() =>
            "轻载垫块与找平楔实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";

        /// <summary>
        /// Formats with at most three decimals and invariant culture; for example {12, 3.5, 0.1234}
        /// becomes "12×3.5×0.123".
        /// </summary>
        public static string Size(IReadOnlyList<double> size) =>
            string.Join("×", size.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
    }
}
