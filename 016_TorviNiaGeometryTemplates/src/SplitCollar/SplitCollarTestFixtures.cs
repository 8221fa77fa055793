/*
 * Test fixtures for split-collar geometry: fixed device records, rule doubles installed through
 * SplitCollarGeometryRules.UseForTests, mesh mutators that return new CadMeshData copies, JSON
 * readers that build prism obstacles, and helpers that layer evaluation hooks onto
 * SplitCollarInputs. Obstacles and ConstructedObstacles both build their blocks through Block, and
 * Block reads every numeric array through Doubles. Hooked can install the Tilt pose, and UsesTilt
 * detects the matching output.pose value. Frozen fingerprints a local mesh, builds a source
 * identity, projects the parameters against that identity, and returns the world-space mesh
 * together with its frozen metadata.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;
using Templates = TorviNia.Core.Templates;

/// <summary>
/// 测试用夹具：替身规则、测试设备、几何/JSON 探针助手与评估钩子装配。
/// </summary>
public static class SplitCollarTestFixtures
{
    // ---- 被规则替身的点 -------------------------------------------------

    /// <summary>规则 7：测试替身规则。</summary>
    public const int TwinRule = 7;

    /// <summary>规则 8：退化几何（删去一个顶面三角形），用于历史几何无效测试。</summary>
    public const int BrokenRule = 8;

    /// <summary>
    /// Display names paired with TwinRule and BrokenRule.
    /// </summary>
    public const string TwinRuleName = "测试替身规则 7（人工测试夹具）";
    public const string BrokenRuleName = "测试替身规则 8（人工测试夹具：历史几何无效）";

    /// <summary>测试局部变换 id。</summary>
    public const string TiltPoseId = "tilt";

    // ---- 设备夹具 -------------------------------------------------------

    public static IReadOnlyList<string> DeviceIds =>
        ["m100", "demoB", "demo94", "demo250"];

    /// <summary>
    /// 测试设备。m100/demoB 带工艺设备身份；
    /// demo94/demo250 只有空间信息（工艺身份为 null）。
    /// </summary>
    public static SplitCollarDevice Device(string id)
    {
        // Each id in DeviceIds has one case here, and any other id throws ArgumentException. The
        // two space-only devices pass null as the process identity, so demo94 yields 94 on every
        // axis with no identity.
        return id switch
        {
            "m100" => new SplitCollarDevice(
                "m100",
                "当前机型 · 名义 100×100×100",
                "PP-M100",
                "原型演示映射：设备目录 m100 → 工艺设备 PP-M100（实际映射由宿主设备服务提供）",
                100, 100, 100),
            "demoB" => new SplitCollarDevice(
                "demoB",
                "演示设备 B · 120×120×120",
                "PP-DEMO-B",
                "原型演示映射：设备目录 demoB → 工艺设备 PP-DEMO-B（另一已知工艺身份）",
                120, 120, 120),
            "demo94" => new SplitCollarDevice(
                "demo94",
                "演示设备 · 有效 94×94×94",
                null,
                "只有空间信息，工艺身份未知",
                94, 94, 94),
            "demo250" => new SplitCollarDevice(
                "demo250",
                "演示设备 · 250×250×250",
                null,
                "只有空间信息，工艺身份未知",
                250, 250, 250),
            _ => throw new ArgumentException("没有测试设备 " + id, nameof(id))
        };
    }

    /// <summary>把设备目录 token 映射为工艺设备身份；未知 token 原样返回。</summary>
    public static string ProcessDevice(string prototypeDevice) => prototypeDevice switch
    {
        "m100" => "PP-M100",
        "demoB" => "PP-DEMO-B",
        _ => prototypeDevice ?? ""
    };

    /// <summary>把参数中的 process.device 改写为工艺设备身份。</summary>
    public static Dictionary<string, Templates.TemplateParameterValue> WithNativeProcessDevice(
        IReadOnlyDictionary<string, Templates.TemplateParameterValue> values)
    {
        // The clone uses an ordinal comparer, so only the exact key "process.device" is rewritten,
        // and when that key is absent the result is a plain copy. The new value prefers the
        // non-empty text from SplitCollarParameterResolver.T and otherwise uses the stored value's
        // invariant string. Either way it goes through ProcessDevice, so "m100" becomes "PP-M100"
        // and any other token is kept as it is.
        ArgumentNullException.ThrowIfNull(values);
        var clone = new Dictionary<string, Templates.TemplateParameterValue>(values, StringComparer.Ordinal);
        if (clone.TryGetValue("process.device", out _))
            clone["process.device"] = new Templates.TemplateTextValue(
                ProcessDevice(Templates.SplitCollarParameterResolver.T(values, "process.device") is { Length: > 0 } d
                    ? d : clone["process.device"].ToInvariantString()));
        return clone;
    }

    // ---- 替身规则（过 SplitCollarGeometryRules.UseForTests，单测显式使用）--

    /// <summary>当前规则 + 已知规则 {1, 7, 8}；规则 8 的几何删去一个顶面三角形。</summary>
    public static IDisposable UseTestRules(int current = 1)
        => SplitCollarGeometryRules.UseForTests(
            current,
            new[] { 1, TwinRule, BrokenRule },
            new Dictionary<int, Func<CadMeshData, CadMeshData>>
            {
                [BrokenRule] = DropTopFaceTriangle
            });

    /// <summary>当前 = <paramref name="current"/>，已知集合 = <paramref name="known"/>。</summary>
    public static IDisposable UseRules(int current, IReadOnlyList<int> known)
        => SplitCollarGeometryRules.UseForTests(current, known);

    /// <summary>删除纯几何顶面最后一个三角形：保留顶点，只改变索引。</summary>
    public static CadMeshData DropTopFaceTriangle(CadMeshData m)
    {
        // When there are no triangles the result is a copy. Otherwise the search runs from the
        // last triangle backward, looking for one whose three vertices sit exactly at the global
        // maximum Z. If none does, target keeps tc - 1 and the last triangle overall is dropped.
        // Example: 12 indices give tc = 4, and if triangle 2 is the last top one, indices 0–5 and
        // 9–11 remain. All vertices are kept, so the removed triangle's vertices may end up
        // unreferenced.
        ArgumentNullException.ThrowIfNull(m);
        var tri = m.TriangleIndices;
        int tc = tri.Length / 3;
        if (tc == 0)
            return new CadMeshData(m.Vertices.ToArray(), tri.ToArray());
        // 找最后一个三个顶点都在"全局最大 Z"上的三角形（即末个顶面三角）
        double maxZ = m.Vertices.Max(v => v.Position.Z);
        int target = tc - 1;
        for (int i = tc - 1; i >= 0; i--)
        {
            if (m.Vertices[tri[i * 3]].Position.Z == maxZ
                && m.Vertices[tri[i * 3 + 1]].Position.Z == maxZ
                && m.Vertices[tri[i * 3 + 2]].Position.Z == maxZ)
            {
                target = i;
                break;
            }
        }
        var verts = m.Vertices.ToArray();
        var idx = new List<int>();
        idx.AddRange(tri.Take(target * 3));
        idx.AddRange(tri.Skip(target * 3 + 3));
        return new CadMeshData(verts, idx.ToArray());
    }

    // ---- 其它套件共用的几何/探针助手 -----------------------------------

    public static CadMeshData Duplicate(CadMeshData m, double dx = 500)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The copy is shifted by dx on X only, and its indices are offset by the original vertex
        // count n. With 8 vertices and the default dx of 500, triangle (0,1,2) gains a twin
        // (8,9,10) that lies 500 units along X.
        int n = m.Vertices.Length;
        var verts = m.Vertices.Concat(m.Vertices.Select(x =>
        {
            return x with { Position = new CadVector3(x.Position.X + dx, x.Position.Y, x.Position.Z) };
        })).ToArray();
        var idx = m.TriangleIndices.Concat(m.TriangleIndices.Select(i => i + n)).ToArray();
        return new CadMeshData(verts, idx);
    }

    /// <summary>把与第一个顶点同位的所有顶点的 Z 抬高 <paramref name="dz"/>。</summary>
    public static CadMeshData NudgeFirstVertexZ(CadMeshData m, double dz = 1e-6)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Every vertex that shares the first vertex's exact position moves together, so faces that
        // hold separate copies of that corner stay coincident with each other. An empty mesh comes
        // back as an empty copy.
        var verts = m.Vertices.ToArray();
        if (verts.Length > 0)
        {
            var p = verts[0].Position;
            for (int i = 0; i < verts.Length; i++)
            {
                var q = verts[i].Position;
                if (q.X.Equals(p.X) && q.Y.Equals(p.Y) && q.Z.Equals(p.Z))
                {
                    verts[i] = verts[i] with { Position = new CadVector3(q.X, q.Y, q.Z + dz) };
                }
            }
        }
        return new CadMeshData(verts, m.TriangleIndices.ToArray());
    }

    /// <summary>
    /// Reads a prism from JSON: "c" is the center, "poly" holds [x, y] pairs and "hl" is the half
    /// length, and all three are required. Optional "u", "e1" and "e2" default to the Z, X and Y
    /// unit axes. Extra array elements are ignored, while fewer than three coordinates throw.
    /// </summary>
    public static SplitCollarConvexBlock Block(JsonElement p, string name)
    {
        CadVector3 V(string k, CadVector3 dflt)
        {
            if (!p.TryGetProperty(k, out var el)) return dflt;
            var c = Doubles(el);
            return new CadVector3(c[0], c[1], c[2]);
        }
        // Doubles calls GetDouble on every element, so a non-numeric entry throws instead of being
        // skipped.
        var c0 = Doubles(p.GetProperty("c"));
        return new SplitCollarConvexBlock
        {
            Kind = SplitCollarConvexKind.Prism,
            Name = name,
            Center = new CadVector3(c0[0], c0[1], c0[2]),
            Axis = V("u", new CadVector3(0, 0, 1)),
            E1 = V("e1", new CadVector3(1, 0, 0)),
            E2 = V("e2", new CadVector3(0, 1, 0)),
            Polygon = [..
                p.GetProperty("poly").EnumerateArray().Select(q =>
                {
                    var c = Doubles(q);
                    return new CadVector2(c[0], c[1]);
                })],
            HalfLength = p.GetProperty("hl").GetDouble()
        };
    }

    public static IReadOnlyList<SplitCollarObstacle> Obstacles(JsonElement item)
    {
        // A missing or wrongly typed "fx" or "fx.obst" gives an empty list. Each element still
        // needs "n" and "P", and the name "n" labels both the obstacle and its block.
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("fx", out var fx)
            || fx.ValueKind != JsonValueKind.Object
            || !fx.TryGetProperty("obst", out var obArr)
            || obArr.ValueKind != JsonValueKind.Array)
            return System.Array.Empty<SplitCollarObstacle>();
        return [.. obArr.EnumerateArray().Select(o =>
            new SplitCollarObstacle(
                o.GetProperty("n").GetString(),
                Block(o.GetProperty("P"), o.GetProperty("n").GetString())))];
    }

    public static (string Pid, IReadOnlyList<SplitCollarObstacle> Obs) ConstructedObstacles(
        JsonElement entry)
    {
        // Unlike Obstacles there are no guards here: the "ob" array and "pid" are required, and
        // each element is itself the block JSON with an added "n".
        var ob = new List<SplitCollarObstacle>(entry.GetProperty("ob").EnumerateArray()
            .Select(o => new SplitCollarObstacle(
                o.GetProperty("n").GetString(), Block(o, o.GetProperty("n").GetString()))));
        return (entry.GetProperty("pid").GetString(), ob);
    }

    /// <summary>
    /// 把 head→ringUp 关系上的第一条 SEP 行改写为 Near（Lo = Hi = 0.025），
    /// 其余行保持不变。
    /// </summary>
    public static IReadOnlyList<SplitCollarRelationRow> NearHeadRingRewrite(
        IReadOnlyList<SplitCollarRelationRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var list = rows.ToList();
        // Only the first row that matches Forbid, Sep, head and ringUp is changed. Its nested
        // Relation is rebuilt as Near with Lo and Hi at 0.025. When no row matches, an unchanged
        // copy is returned, and the caller's list is never modified.
        int i = list.FindIndex(x => x.Kind == SplitCollarRelationKind.Forbid
            && x.Class == SplitCollarRelationClass.Sep
            && x.Part == "head" && x.PieceKey == "ringUp");
        if (i >= 0)
            list[i] = list[i] with
            {
                Relation = (list[i].Relation) with
                {
                    Class = SplitCollarRelationClass.Near,
                    Lo = 0.025,
                    Hi = 0.025
                }
            };
        return list;
    }

    /// <summary>
    /// 把测试钩子叠加到 inputs.Hooks 上：给出的值覆盖原钩子，未给出的沿用原值。
    /// </summary>
    public static SplitCollarInputs Hooked(
        SplitCollarInputs inputs,
        Func<string, CadMeshData, CadMeshData>? mesh = null,
        bool ignoreFieldRanges = false,
        string? throwMessage = null,
        bool tilt = false,
        IReadOnlyList<SplitCollarObstacle>? obstacles = null,
        Func<IReadOnlyList<SplitCollarRelationRow>, IReadOnlyList<SplitCollarRelationRow>>? statics = null,
        string note = "")
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Missing hooks start from a default SplitCollarEvaluationHooks. Mesh, Throw, Obstacles
        // and Statics override only when non-null, and IgnoreFieldRanges is ORed, so this helper
        // can turn it on but never off. tilt replaces TestPoses with just Tilt, and an empty note
        // keeps the previous note. The record with-expressions leave the given inputs untouched.
        var src = inputs.Hooks ?? new SplitCollarEvaluationHooks();
        var h = src with
        {
            Mesh = mesh ?? src.Mesh,
            IgnoreFieldRanges = ignoreFieldRanges || src.IgnoreFieldRanges,
            Throw = throwMessage ?? src.Throw,
            TestPoses = tilt
                ? [Tilt]
                : src.TestPoses,
            Obstacles = obstacles ?? src.Obstacles,
            Statics = statics ?? src.Statics,
            Note = note.Length > 0 ? note : src.Note
        };
        return inputs with { Hooks = h };
    }

    /// <summary>判断一组局部模板参数是否走测试局部变换 id。</summary>
    public static bool UsesTilt(IReadOnlyDictionary<string, Templates.TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The match is an exact string comparison of the parameter's invariant text with "tilt",
        // and a missing key counts as false.
        return values.TryGetValue("output.pose", out var p) && p.ToInvariantString() == TiltPoseId;
    }

    /// <summary>测试局部变换：绕 X 轴旋转 45°。</summary>
    public static SplitCollarTestPose Tilt { get; } = new SplitCollarTestPose(
        TiltPoseId, "倾斜 45°（测试姿态：验证先旋转真实顶点再取包络）",
        SplitCollarOutput.RotationX(45));

    /// <summary>
    /// 构造冻结源件：局部网格转到世界坐标，并附带源件身份与参数投影的冻结元数据。
    /// </summary>
    public static (CadMeshData World, CadFrozenTemplateInfo Meta) Frozen(
        CadMeshData localMesh,
        string role,
        IReadOnlyDictionary<string, Templates.TemplateParameterValue> parameters,
        string frame,
        string policy = "",
        string sourceInstance = "A",
        int? sourceVersion = 1)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        ArgumentNullException.ThrowIfNull(parameters);
        // The same local fingerprint goes into both the identity and the metadata, so both
        // describe the same local geometry. An empty policy falls back to
        // SplitCollarSourceScope.PolicyToken.
        string local = PlanterGeometry.LocalFingerprint(localMesh);
        var identity = new Templates.SplitCollarSourceIdentity(
            policy is { Length: 0 } ? SplitCollarSourceScope.PolicyToken : policy!,
            sourceInstance, sourceVersion, role,
            local,
            1,
            "engineering-parts.split-collar",
            1,
            frame);
        // The parameter projection depends on the identity built above, and its dictionary form
        // becomes the metadata's SourceConditions.
        var projection = Templates.SplitCollarSourceCondition.Project(parameters, identity);
        var meta = new CadFrozenTemplateInfo(
            "engineering-parts.split-collar", role, 1, local)
        {
            SourceConditions = projection.ToDictionary()
        };
        // Only the mesh is moved into world coordinates through the frame, while the fingerprint
        // stays computed from the local mesh.
        return (SplitCollarSourceScope.ToWorld(localMesh, frame), meta);
    }

    // ----

    private static double[] Doubles(JsonElement e) => e.EnumerateArray()
        .Select(x => x.GetDouble()).ToArray();
}

/// <summary>时间线上的位置。</summary>
public sealed record SplitCollarTimelinePosition(
    int StepIndex, int StepCount, double StepProgress,
    double Global, SplitCollarPathRow Row);

/// <summary>
/// Pairs a relation class with a distance, and as a readonly record struct it is copied by value
/// and compared on both fields.
/// </summary>
public readonly record struct SplitCollarTimelineReading(
    SplitCollarRelationClass Class, double Distance);
