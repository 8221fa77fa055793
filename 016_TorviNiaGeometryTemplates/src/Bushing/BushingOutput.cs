/*
 * Turns a pose choice into a 3×3 output rotation, places and rotates a bushing mesh with it,
 * checks the rotated size against product limits, ranks poses by downward-facing area, and builds
 * export file names. Transform, Of and the EditBy methods all return a BushingOutputTransform
 * whose matrix is null, with the reason in Why, whenever CheckMatrix rejects it. Place needs a
 * transform that has a matrix and returns the translation that Apply then uses, so the call order
 * is transform, Place, Apply. Place and Apply both throw on a null matrix, while ProductCheck
 * reports it as a failure instead. User-facing text comes from the Phrases table through T.
 */
namespace TorviNia.Geometry.Templates.Bushing;

public static partial class BushingOutput
{
    /// <summary>3×3 本 ×旋转ᵀ 与单位阵的元素容差 —— 同 BushingTestPoses.OrthonormalTolerance。</summary>
    public const double OrthonormalTolerance = 1e-9;

    /// <summary>DX-H-012-F9（parity）：转角文本显示截断长度 —— 同 BushingOutput.mjs。</summary>
    public const int AngleTextClip = 16;

    /// <summary>DX-H-030 §9.2（parity）：退化 3 角形面积 ≤ 它 → 不计支撑面（同 BushingOutput.mjs）。</summary>
    public const double AdviceDegenerateArea = 1e-12;

    /// <summary>DX-H-030 §9.2（parity）：落床容差 → 落床支撑积 = Z 下界 ≤ e 的面积（同 BushingOutput.mjs）。</summary>
    public const double AdviceBedWindow = 1e-6;

    /// <summary>DX-H-030 §9.2（parity）：支撑积打平容差 → 依次比落床面积（大者优先）、顺序小者（同 BushingOutput.mjs）。</summary>
    public const double AdviceTieTolerance = 1e-6;

    /// <summary>DX-H-014 §9.1 <c>over.toFixed(4)</c>（parity）：超限诊断的轴向超出量小数位（同 BushingOutput.mjs）。</summary>
    public const int OverDigits = 4;

    /// <summary>DX-H-030 §9.2 <c>det.toFixed(3)</c>（parity）：矩阵含镜像（行列式 &lt; 0）诊断的小数位（同 BushingOutput.mjs）。</summary>
    public const int DeterminantDigits = 3;

    /// <summary>DX-H-014 §9.1（parity）：模型名上限 —— 与页头/抬头/标签的截断同一口径（同 BushingOutput.mjs）。</summary>
    public const int SafeNameLength = 80;

    /// <summary>取文案表里的一条模板；<paramref name="args"/> 按占位顺序格式化。</summary>
    public static string T(string key, params object[] args)
    {
        // First throws if the key is not in Phrases. With no arguments the template is returned as
        // it is, so its braces are not processed. Otherwise the placeholders {0}, {1}, … are
        // filled with invariant-culture formatting, so numbers use a dot as the decimal separator
        // whatever the machine's locale.
        var template = Phrases.First(p => p.Key == key).Text;
        return args.Length == 0 ? template : string.Format(System.Globalization.CultureInfo.InvariantCulture, template, args);
    }

    /// <summary>
    /// 上传产品的推荐姿态 = E02 自动朝向这次算出的那条（入口计划 §11.2，与 E02 同 release）。
    /// </summary>
    public static TorviNia.Core.Templates.BushingPose RecommendedPose(TorviNia.Core.Templates.BushingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The pose is whatever PoseDef returns for the spec's pose value; its matrix is not
        // checked here, and Of does that check.
        return TorviNia.Core.Templates.BushingTemplateDefinition.PoseDef(spec.Pose);
    }

    /// <summary>
    /// 摆放命令的姿态 id：推荐姿态 = E02「上传产品」生产矩阵的 id；编辑摆放 = 字面 <c>edit</c>（同 BushingOutput.mjs）。
    /// </summary>
    public static string PoseId(TorviNia.Core.Templates.BushingSpec spec, BushingOutputMode mode) =>
        mode == BushingOutputMode.Recommended ? RecommendedPose(spec).Id : "edit";

    /// <summary>
    /// 按姿态 id 取变换：<c>edit</c> → 编辑摆放（绕 X·0°）；
    /// 其余（含产品推荐姿态）查生产姿态表；表里没有就抛错，绝不回退推荐。
    /// </summary>
    public static BushingOutputTransform Transform(string poseId)
    {
        ArgumentNullException.ThrowIfNull(poseId);

        // The literal "edit" is matched before the table lookup, so it yields the 0° edit
        // transform with the identity matrix, even if the table held a pose with that id.
        if (poseId == "edit")
        {
            return EditByAngle(null);
        }

        // An unknown id throws instead of falling back to the recommended pose. A found pose still
        // goes through Of, so a table entry with a bad matrix gives a transform without a matrix
        // rather than an exception.
        return Of(TorviNia.Core.Templates.BushingTemplateDefinition.Poses.FirstOrDefault(p => p.Id == poseId)
            ?? throw new ArgumentException("姿态「" + poseId + "」不在 E02 生产姿态表里：不回退到推荐姿态。", nameof(poseId)));
    }

    /// <summary>把试验姿态包成姿态后取变换（与 BushingOutput.mjs Of 同口径）。</summary>
    public static BushingOutputTransform Of(BushingTestPose pose)
    {
        ArgumentNullException.ThrowIfNull(pose);

        // The wrapped pose is marked as not recommended and then takes the same checked path as a
        // production pose.
        return Of(new TorviNia.Core.Templates.BushingPose(pose.Id, pose.Name, pose.Matrix, Recommended: false));
    }

    /// <summary>取姿态的变换：矩阵不合规时不给矩阵并带上原因，转角记 0；没有补计算。</summary>
    public static BushingOutputTransform Of(TorviNia.Core.Templates.BushingPose pose)
    {
        ArgumentNullException.ThrowIfNull(pose);

        var check = CheckMatrix(pose.Matrix);
        // On success the nine entries are spread into a new collection. The angle is 0 in both
        // outcomes because this matrix is not derived from an angle.
        return new(pose.Id, pose.Name, check.Ok ? [.. pose.Matrix] : null, 0, check.Why);
    }

    /// <summary>
    /// 按摆放模式取变换：<c>Recommended</c> = 该姿态的那 9 项（E02 自动朝向的那条）；<c>Edit</c> =
    /// 绕 X 转 <paramref name="editAngle"/> 度（为空即 0°）。两条路径都没有补计算（同 BushingOutput.mjs）。
    /// </summary>
    public static BushingOutputTransform Transform(TorviNia.Core.Templates.BushingSpec spec, BushingOutputMode mode, double? editAngle = null)
    {
        ArgumentNullException.ThrowIfNull(spec);

        return mode == BushingOutputMode.Recommended ? Of(RecommendedPose(spec)) : EditByAngle(editAngle);
    }

    /// <summary>
    /// 绕 X 轴转 <paramref name="degrees"/> 度：
    /// <code>
    /// R = [[1, 0, 0], [0, cos θ, −sin θ], [0, sin θ, cos θ]], θ = 转角 × π/180
    /// </code>
    /// 转角非有限 → 不给矩阵并返回「不是有限数值」；矩阵未通过 <see cref="CheckMatrix"/> 时同样不给矩阵与转角（同 BushingOutput.mjs）。
    /// </summary>
    public static BushingOutputTransform EditByAngle(double? degrees)
    {
        // A null angle means 0°, which gives the identity matrix [1,0,0, 0,1,0, 0,0,1].
        var angle = degrees ?? 0;
        var angleText = TorviNia.Core.Templates.BushingParameterResolver.JsNumber(angle);
        // NaN and ±infinity end here with neither a matrix nor an angle. Only the reason text is
        // clipped to AngleTextClip characters; the label keeps the full text.
        if (!double.IsFinite(angle))
        {
            return new(
                "edit",
                T("bso.edit.angle", angleText),
                null,
                null,
                T("bso.angle.bad", Clip(angleText)));
        }

        // A finite angle still goes through CheckMatrix. On failure both the matrix and the angle
        // are withheld, so callers never get one without the other.
        var matrix = RotationX(angle);
        var check = CheckMatrix(matrix);
        return new(
            "edit",
            T("bso.edit.angle", angleText),
            check.Ok ? matrix : null,
            check.Ok ? angle : null,
            check.Why);
    }

    /// <summary>编辑摆放·转角的文本（DX-H-012-F9）：界面会把任意串交过来，徽标/状态/错误里残留它前先按 16 截断，与 JS 同口径；非空文本一律走「不是有限数值」。</summary>
    public static BushingOutputTransform EditByAngleText(string text)
    {
        // A null text is treated like no angle and gives the 0° transform.
        if (text is null)
        {
            return EditByAngle(null);
        }

        // Any non-null text, even one that reads as a number, is not parsed and always yields the
        // not-finite failure with no matrix. The label shows the full text; the reason shows only
        // the first 16 characters.
        return new(
            "edit",
            T("bso.edit.angle", text),
            null,
            null,
            T("bso.angle.bad", Clip(text)));
    }

    /// <summary>
    /// 六按钮直通输出：直接拿那 9 项当输出矩阵 —— 不绕 X 转、不取「最佳姿态」。
    /// 带「编辑」标签，没有转角；矩阵不合规时不给矩阵。
    /// </summary>
    public static BushingOutputTransform EditByMatrix(IReadOnlyList<double>? matrix)
    {
        // A null matrix falls back to the 0° edit transform, which carries the angle label and
        // angle 0, unlike the plain edit label used below.
        if (matrix is null)
        {
            return EditByAngle(null);
        }

        // The given entries are used as they are, with no rotation applied. The result carries the
        // plain edit label and no angle, and the matrix is dropped when CheckMatrix rejects it.
        var check = CheckMatrix(matrix);
        return new(
            "edit",
            T("bso.edit"),
            check.Ok ? [.. matrix] : null,
            null,
            check.Why);
    }

    /// <summary>
    /// 正在编辑的显示位姿 → 输出矩阵（同 BushingOutput.mjs editMatrixOf）：按行排列世界轴 X/Y/Z 的各分量，共 9 项。
    /// </summary>
    public static IReadOnlyList<double> EditMatrixOf(TorviNia.Core.Models.CadRigidPose toWorld)
    {
        ArgumentNullException.ThrowIfNull(toWorld);

        // Row r holds the r-th component of the X, Y and Z axes, so the axis vectors become the
        // matrix columns. For example, an identity pose gives [1,0,0, 0,1,0, 0,0,1].
        return new double[]
        {
            toWorld.X.X, toWorld.Y.X, toWorld.Z.X,
            toWorld.X.Y, toWorld.Y.Y, toWorld.Z.Y,
            toWorld.X.Z, toWorld.Y.Z, toWorld.Z.Z,
        };
    }

    /// <summary>绕 X 轴转 <paramref name="degrees"/> 度的 3×3 矩阵 —— 公式见 <see cref="EditByAngle"/>（同 BushingOutput.mjs）。</summary>
    public static IReadOnlyList<double> RotationX(double degrees)
    {
        // Example: 90° gives c ≈ 6e-17 and s = 1, so the matrix is about [1,0,0, 0,0,−1, 0,1,0].
        // The rounding residue stays within OrthonormalTolerance.
        var radians = degrees * Math.PI / 180;
        var c = Math.Cos(radians);
        var s = Math.Sin(radians);
        return [1d, 0d, 0d, 0d, c, -s, 0d, s, c];
    }

    /// <summary>
    /// 输出矩阵合规检查（同 BushingOutput.mjs checkMatrix）：9 项有限数值；R·Rᵀ 与单位阵的元素容差
    /// OrthonormalTolerance。非 3×3 或数学上非旋转的矩阵直接不放行，行列式 &lt; 0（镜像）也不放行。
    /// </summary>
    public static BushingMatrixCheck CheckMatrix(IReadOnlyList<double>? matrix)
    {
        // The shape and finiteness test runs first, so the index arithmetic below only ever sees
        // nine finite values.
        if (matrix is null || matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v)))
        {
            return new(false, T("bso.mat.bad"));
        }

        for (var a = 0; a < 3; a++)
        {
            for (var b = 0; b < 3; b++)
            {
                // dot is the product of rows a and b. All nine pairs are tested, so R·Rᵀ must
                // match the identity entry by entry within 1e-9. Example: a row scaled by 2 has a
                // self-product of 4 and fails as not a rotation.
                var dot = (matrix[(a * 3) + 0] * matrix[(b * 3) + 0])
                    + (matrix[(a * 3) + 1] * matrix[(b * 3) + 1])
                    + (matrix[(a * 3) + 2] * matrix[(b * 3) + 2]);
                if (Math.Abs(dot - (a == b ? 1 : 0)) > OrthonormalTolerance)
                {
                    return new(false, T("bso.mat.notRot"));
                }
            }
        }

        // Orthonormal rows still allow a reflection, so the determinant, expanded along the first
        // row, tells +1 from −1. Example: diag(1, 1, −1) passes the row test but has det −1, so it
        // is rejected as mirrored, with det shown to 3 decimals.
        var det = (matrix[0] * ((matrix[4] * matrix[8]) - (matrix[5] * matrix[7])))
            - (matrix[1] * ((matrix[3] * matrix[8]) - (matrix[5] * matrix[6])))
            + (matrix[2] * ((matrix[3] * matrix[7]) - (matrix[4] * matrix[6])));
        // A passing check returns an empty reason, and callers carry that through to Why.
        return det < 0
            ? new(false, T("bso.mat.mirror", TorviNia.Core.Templates.BushingParameterResolver.R(det, DeterminantDigits)))
            : new(true, string.Empty);
    }

    /// <summary>
    /// 按旋转后的包络算落位平移：下表面落 Z = 0、包围盒 X/Y 中心落原点 —— 纯平移，不改网格；
    /// <see cref="BushingOutputTransform.Matrix"/> 为空（不支持姿态）时响亮失败。
    /// </summary>
    public static BushingOutputPlacement Place(TorviNia.Core.Models.CadMeshData mesh, BushingOutputTransform transform)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(transform);
        // Unlike ProductCheck, a missing matrix throws here, and the message includes the
        // transform's reason.
        if (transform.Matrix is null)
        {
            throw new ArgumentException("不支持本次姿态（" + transform.Why + "）：不能取包络或落床。", nameof(transform));
        }

        var box = BushingEnvelope.Box(mesh, transform.Matrix);
        // The translation moves the box's X/Y centre to the origin and its lower Z bound to 0.
        // Example: X from 2 to 6, Y from −1 to 3 and Z from −3 to 5 give (−4, −1, 3).
        return new(transform, box, new(-((box.X0 + box.X1) / 2), -((box.Y0 + box.Y1) / 2), -box.Z0));
    }

    /// <summary>
    /// 按落位把网格真实旋转并平移一次：顶点按摆放矩阵转后加平移、法线按摆放矩阵转；三角序原样保留
    /// （DX-H-012-F8-net-step2；契约 §4.3 / §7 AT-03）。<see cref="BushingOutputTransform.Matrix"/> 为空
    /// （不支持姿态）时响亮失败。
    /// </summary>
    public static TorviNia.Core.Models.CadMeshData Apply(TorviNia.Core.Models.CadMeshData mesh, BushingOutputPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(placement);
        var matrix = placement.Transform.Matrix
            ?? throw new ArgumentException("不支持本次姿态：不能生成输出网格。", nameof(placement));
        var t = placement.Translation;
        // A new vertex array is filled, so the input mesh's vertex array is never written to. The
        // with expression keeps every other vertex field.
        var vertices = new TorviNia.Core.Models.CadMeshVertex[mesh.Vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var v = mesh.Vertices[i];
            // Positions are rotated and then translated, while normals are only rotated, because a
            // translation does not change a direction.
            var p = BushingEnvelope.Rotate(matrix, v.Position);
            vertices[i] = v with
            {
                Position = new(p.X + t.X, p.Y + t.Y, p.Z + t.Z),
                Normal = BushingEnvelope.Rotate(matrix, v.Normal),
            };
        }

        // The triangle indices go into a new collection in the same order, so winding and vertex
        // references still match the new vertex array.
        return mesh with { Vertices = vertices, TriangleIndices = [.. mesh.TriangleIndices] };
    }

    /// <summary>
    /// 生产检查包（DX-H-012 F1–F8.5 + DX-H-012-F8-net）：按姿态矩阵旋转后的 3D 包盒尺寸，对照 <c>bushing</c>
    /// 合同的产品硬限制（同 BushingOutput.mjs productCheck）。矩阵缺失或包络非有限 ⇒ 被迫失败
    /// （<see cref="BushingOutputTransform.Why"/>）；合同没落地 ⇒ 不做判定，也不回退用户尺寸。
    /// 超限或非正的轴按轴序列出。
    /// </summary>
    public static BushingProductCheck ProductCheck(TorviNia.Core.Models.CadMeshData mesh, BushingOutputTransform transform)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(transform);
        if (transform.Matrix is null)
        {
            // These early returns pass true as the second argument, with no size or verdict, and
            // reuse the transform's reason. Only the final return passes false.
            return new(transform, true, null, null, [], transform.Why);
        }

        var size = BushingEnvelope.Box(mesh, transform.Matrix).Size;
        // A NaN or infinite extent in the rotated box fails with its own reason.
        if (size.Any(v => !double.IsFinite(v)))
        {
            return new(transform, true, null, null, [], T("bso.env.bad"));
        }

        // When the policy does not cover the bushing contract, verdict stays null, the axis list
        // stays empty and the reason is empty. No judgement is made, and no user dimension is used
        // in its place.
        var verdict = TorviNia.Core.Templates.Engineering.EngineeringSizePolicy.AppliesTo("engineering-parts.bushing")
            ? TorviNia.Core.Templates.Engineering.EngineeringSizePolicy.Check(
                TorviNia.Core.Templates.Engineering.EngineeringSizeScope.Pose, transform.PoseId, size)
            : null; // 合同没落地：不臆造合同数值，也不回退用户尺寸
        // Over-limit and non-positive axes are merged and sorted by axis. OrderBy is stable, so an
        // axis that appears in both lists keeps its over-limit entry first.
        var over = verdict is null ? System.Array.Empty<TorviNia.Core.Templates.Engineering.EngineeringAxisExtent>()
            : [.. verdict.Over.Concat(verdict.NonPositive).OrderBy(a => a.Axis)];
        // An empty list leaves the reason empty. Otherwise each axis becomes "name 向 value", with
        // the value at OverDigits decimals; the entries are joined with "、" and put into the
        // bso.prod.over template with the pose name.
        var why = over.Length == 0 ? string.Empty
            : T("bso.prod.over", transform.PoseName,
                string.Join("、", over.Select(a => T("bso.prod.axis", a.AxisName,
                    TorviNia.Core.Templates.BushingParameterResolver.R(a.Value, OverDigits)))),
                TorviNia.Core.Templates.BushingParameterResolver.JsNumber(100));
        return new(transform, false, size, verdict, over, why);
    }

    /// <summary>
    /// 底面支撑顾问（DX-H-012-F5 + DX-H-030 §9.2）：每个姿态按其矩阵旋转后，朝下（法线与 −Z 夹角小于 45°）
    /// 的面面积：贴床（Z 下界容差内）计入落床面积，其余计入支撑积；跳过退化面。
    /// 候选 = 生产姿态 + 传入的试验姿态（入口计划 §10.3 顾问那一行）。
    /// </summary>
    public static IReadOnlyList<BushingPoseAdvice> Advice(TorviNia.Core.Models.CadMeshData mesh, IEnumerable<BushingTestPose> testPoses)
    {
        ArgumentNullException.ThrowIfNull(testPoses);

        // The sequence is materialized once because it is read twice: for the candidate list and
        // for the id set. Production poses come first, then test poses in their given order.
        // Membership is by id, so a production pose that shares an id with a test pose is also
        // left out of the ranking.
        var tests = testPoses.ToList();
        return Advice(
            mesh,
            [.. TorviNia.Core.Templates.BushingTemplateDefinition.Poses, .. tests.Select(t => new TorviNia.Core.Templates.BushingPose(t.Id, t.Name, t.Matrix, Recommended: false))],
            new HashSet<string>(tests.Select(t => t.Id), StringComparer.Ordinal));
    }

    /// <summary>生产路径的顾问：没有试验姿态，所有生产姿态都参与排名。</summary>
    public static IReadOnlyList<BushingPoseAdvice> Advice(TorviNia.Core.Models.CadMeshData mesh) =>
        Advice(mesh, TorviNia.Core.Templates.BushingTemplateDefinition.Poses, new HashSet<string>(StringComparer.Ordinal));

    /// <summary>通用核心：逐姿态遍历网格三角形（同 BushingOutput.mjs），试验姿态只列出、不参与排名。</summary>
    public static IReadOnlyList<BushingPoseAdvice> Advice(
        TorviNia.Core.Models.CadMeshData mesh,
        IReadOnlyList<TorviNia.Core.Templates.BushingPose> poses,
        IReadOnlySet<string> testPoses)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(poses);
        ArgumentNullException.ThrowIfNull(testPoses);

        // cos 45° ≈ 0.7071 is the threshold for a face to count as facing down.
        var cosine45 = Math.Cos(Math.PI / 4);
        var rows = new List<(TorviNia.Core.Templates.BushingPose Pose, double Support, double BedArea, int Order, bool InUserSet)>();
        for (var o = 0; o < poses.Count; o++)
        {
            var matrix = poses[o].Matrix;
            var rotated = new TorviNia.Core.Models.CadVector3[mesh.Vertices.Length];
            // bed starts at +∞ and ends as the lowest rotated vertex Z, which every face of this
            // pose is then measured against.
            var bed = double.PositiveInfinity;
            for (var i = 0; i < rotated.Length; i++)
            {
                rotated[i] = BushingEnvelope.Rotate(matrix, mesh.Vertices[i].Position);
                bed = Math.Min(bed, rotated[i].Z);
            }

            double support = 0, bedArea = 0;
            var tri = mesh.TriangleIndices;
            // Indices are read in threes; a trailing group of fewer than three is ignored.
            for (var i = 0; i + 2 < tri.Length; i += 3)
            {
                var p = rotated[tri[i]];
                var q = rotated[tri[i + 1]];
                var r = rotated[tri[i + 2]];
                double ux = q.X - p.X, uy = q.Y - p.Y, uz = q.Z - p.Z;
                double vx = r.X - p.X, vy = r.Y - p.Y, vz = r.Z - p.Z;
                // n = (q − p) × (r − p). Its direction follows the triangle's winding, and its
                // length is twice the face area.
                double nx = (uy * vz) - (uz * vy), ny = (uz * vx) - (ux * vz), nz = (ux * vy) - (uy * vx);
                var nLen = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
                var area = nLen / 2; // DX-H-012-F5：0.5 · ‖e1 × e2‖
                if (area < AdviceDegenerateArea)
                {
                    continue; // 退化面
                }

                // nz / (2·area) equals nz / |n|, the cosine between the face normal and +Z.
                // Example: a face flat on the bed with normal (0,0,−1) gives −1 and counts. A
                // vertical wall gives 0 and is skipped. A face tilted exactly 45° gives −0.7071
                // and is also skipped, because the test uses ≥.
                if (nz / (2 * area) >= -cosine45) // DX-H-012-F5：cosθ ≥ −cos45° → 不朝下
                {
                    continue;
                }

                // The highest of the three vertices is used, so the whole face must lie within
                // AdviceBedWindow of the lowest point to count as bed area. A face that reaches
                // any higher adds to support instead.
                var zMax = Math.Max(p.Z, Math.Max(q.Z, r.Z));
                if (zMax - bed < AdviceBedWindow)
                {
                    bedArea += area; // DX-H-012-F5：落床支撑积（落床 ≤ 设计床面 1e-6）
                    continue;
                }

                support += area;
            }

            // Order is the pose's position in the candidate list and breaks the final ties.
            rows.Add((poses[o], support, bedArea, o, testPoses.Contains(poses[o].Id)));
        }

        int Compare((TorviNia.Core.Templates.BushingPose Pose, double Support, double BedArea, int Order, bool InUserSet) a, (TorviNia.Core.Templates.BushingPose Pose, double Support, double BedArea, int Order, bool InUserSet) b)
        {
            // Lower support ranks first, and supports within 1e-6 count as equal. Ties then go to
            // the larger bed area, and then to the smaller Order. Example: supports 5.0000001 and
            // 5.0 tie, so bed areas of 3 and 4 put the second pose first.
            if (Math.Abs(a.Support - b.Support) > AdviceTieTolerance)
            {
                return a.Support.CompareTo(b.Support); // DX-H-012-F5：支撑积升序
            }

            return Math.Abs(a.BedArea - b.BedArea) > AdviceTieTolerance
                ? b.BedArea.CompareTo(a.BedArea) // DX-H-012-F5：打平 → 落床支撑积降序
                : a.Order.CompareTo(b.Order); // DX-H-012-F5：打平 → 顶点序小者
        }

        // Poses with a bed area of at most 1e-9, and all test poses, are dropped before sorting,
        // so best is null when none remain.
        var ranked = rows.Where(r => r.BedArea > OrthonormalTolerance && !r.InUserSet).ToList(); // DX-H-012-F5 排去名单
        ranked.Sort(Comparer<(TorviNia.Core.Templates.BushingPose Pose, double Support, double BedArea, int Order, bool InUserSet)>.Create(Compare));
        var best = ranked.Count > 0 ? ranked[0].Pose.Id : null; // DX-H-012-F5：排名第一 → 最佳
        // The result lists every candidate in candidate order, not in ranked order. The floating
        // flag is set when bed area is at most 1e-9. The best flag compares ids, so any row that
        // shares the winning id is flagged too.
        return rows
            .Select(r => new BushingPoseAdvice(
                r.Pose.Id,
                r.Pose.Name,
                TorviNia.Core.Templates.BushingTemplateDefinition.DirectionOf(r.Pose.Matrix),
                r.Support,
                r.BedArea,
                r.Order,
                r.InUserSet,
                r.BedArea <= OrthonormalTolerance, // DX-H-012-F5：落床支撑积 = 0 → 顶点悬空
                r.Pose.Id == best)) // DX-H-012-F5：最佳姿态
            .ToArray();
    }

    /// <summary>
    /// 导出文件名安全化（DX-H-012-F6，同 BushingOutput.mjs safeName）：Windows 非法字符
    /// <c>\ / : * ? " &lt; &gt; |</c> 与控制符 0x00–0x1f 替换为 <c>_</c>、折叠空白、去尾点/尾空格；折叠后为空则用「轴套」；
    /// 保留名（CON/PRN/AUX/NUL/COM1–9/LPT1–9，大小写不敏感）前置 <c>_</c>；最后截到 <see cref="SafeNameLength"/> 字符。
    /// </summary>
    public static string SafeName(string name)
    {
        // A null name is treated as empty. Unsafe characters become "_" before whitespace is
        // collapsed, so tab, CR and LF, being control characters, are already "_" and never become
        // spaces.
        var value = UnsafeName().Replace(name ?? string.Empty, "_");
        value = Spaces().Replace(value, " ").Trim();
        // Example: "  a:b.. " becomes "a_b.. " after the replacement, "a_b.." after collapsing and
        // trimming, and "a_b" here.
        value = TrailingDotSpace().Replace(value, string.Empty);
        // If nothing is left, as for "..." or null, the fallback name from the phrase table is
        // used.
        if (value.Length == 0)
        {
            value = T("bso.safeName.empty");
        }

        // Only the part before the first dot is tested, so "con.txt" becomes "_con.txt", while
        // "com10" and "console" are left unchanged.
        if (ReservedName().IsMatch(value.Split('.')[0])) // 扩展名前的段
        {
            value = "_" + value;
        }

        // The length cut comes last, so a prefixed "_" counts toward the 80 characters; length is
        // counted in UTF-16 code units.
        return value.Length <= SafeNameLength ? value : value[..SafeNameLength];
    }

    /// <summary>
    /// 「同一次会话内两份文件不同名」（DX-H-012-F6-F10，契约 §8.3）：
    /// 同名则末尾追加 ` (k)`（k = 2, 3, …）。
    /// 大小写不敏感比较（Windows 文件系统本就不分大小写）；顺序与 <paramref name="bases"/> 一致。
    /// </summary>
    public static IReadOnlyList<string> UniqueFileNames(IEnumerable<string> bases, string extension = ".stl")
    {
        ArgumentNullException.ThrowIfNull(bases);

        // The set ignores case and holds every name produced so far, including the suffixed ones.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        foreach (var stem in bases)
        {
            var candidate = stem + extension;
            // Add returns false for a name already taken, so counters 2, 3, … are tried until one
            // is free. Example: stems "a", "A", "a" give "a.stl", "A (2).stl" and "a (3).stl".
            // Stems are used as given, without going through SafeName.
            for (var counter = 2; !used.Add(candidate); counter++)
            {
                candidate = stem + " (" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + extension;
            }

            output.Add(candidate);
        }

        return output;
    }

    /// <summary>转角文本截断（DX-H-012-F9，同 BushingOutput.mjs Clip）：超过 <see cref="AngleTextClip"/> 字符按 16 截断，残留它进诊断前先经它。</summary>
    private static string Clip(string text) => text.Length <= AngleTextClip ? text : text[..AngleTextClip];

    /// <summary>
    /// Matches backslash, slash, colon, asterisk, question mark, double quote, angle brackets,
    /// pipe, and U+0000 to U+001F.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[\\\\/:*?\"<>|\\u0000-\\u001f]")]
    private static partial System.Text.RegularExpressions.Regex UnsafeName();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    /// <summary>
    /// Anchored at the end, so only the trailing run of dots and spaces is removed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[. ]+$")]
    private static partial System.Text.RegularExpressions.Regex TrailingDotSpace();

    /// <summary>
    /// Anchored at both ends and case-insensitive, so only a whole segment such as "Nul" or "LPT3"
    /// matches.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ReservedName();

    /// <summary>DX-H-012 文案表（同 BushingOutput.mjs 的 bso.* 段）：键 + {编号} 模板。</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } =
    [
        ("bso.edit", "编辑摆放"),
        ("bso.edit.angle", "编辑摆放（编辑转角 {0}°）"),
        ("bso.angle.bad", "编辑转角「{0}」不是有限数值"), // DX-H-012-F9
        ("bso.mat.bad", "输出矩阵不是有限的 3×3 数值矩阵"),
        ("bso.mat.notRot", "输出矩阵不是纯旋转（含缩放或剪切）"), // DX-H-012-F3
        ("bso.mat.mirror", "输出矩阵含镜像（行列式 {0}）"), // DX-H-012-F3
        ("bso.env.bad", "本次姿态的包络不是有限数值"),
        ("bso.prod.over", "E02 产品硬限制：本次输出姿态“{0}”真实旋转后 {1} mm 超过 {2}"), // DX-H-014 §9.1
        ("bso.prod.axis", "{0} 向 {1}"),
        ("bso.safeName.empty", "轴套"),
    ];
}
