/*
 * Builds test inputs for the bushing evaluation. It maps short device ids to fixed device volumes
 * and reads fit profiles from JSON. It then assembles BushingInputs from panel values, optionally
 * adding profiles, a device, coverage boundaries and a pose. Each hook-changing helper goes
 * through With, which starts from a fresh hook set when Hooks is null and copies the record,
 * replacing only the fields it sets. Chained calls therefore keep earlier fields unless a later
 * call writes the same one. UseTestRules and UseRules install a rule set for tests and return a
 * disposable.
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>衬套原型用 fixture。</summary>
public static class BushingTestFixtures
{
    /// <summary>问题库里“携带适用范围”的规则号 / 一条从未上过线的规则号。</summary>
    public const int TwinRule = 7, BrokenRule = 8;

    /// <summary>
    /// Matched against the output.pose parameter in Inputs; it is also the id of the Tilt pose.
    /// </summary>
    public const string TiltPoseId = "tilt";

    /// <summary>设计稿里出现过的四台测试设备。</summary>
    public static BushingDeviceVolume Device(string id) => id switch
    {
        "m100" => new(new("m100", "PP-M100", null, "当前机型 · 名义 100×100×100"),
            "当前机型 · 名义 100×100×100", 100, 100, 100),
        "demoB" => new(new("demoB", "PP-DEMO-B", null, "演示设备 B · 120×120×120"),
            "演示设备 B · 120×120×120", 120, 120, 120),
        "demo94" => new(new("demo94", null, "只有空间信息，工艺身份未知", "演示设备 · 有效 94×94×94"),
            "演示设备 · 有效 94×94×94", 94, 94, 94),
        "demo250" => new(new("demo250", null, "只有空间信息，工艺身份未知", "演示设备 · 250×250×250"),
            "演示设备 · 250×250×250", 250, 250, 250),
        _ => throw new ArgumentException("没有测试设备 " + id, nameof(id))
    };

    /// <summary>原型枚举用的简短名 → 工艺库身份。</summary>
    public static string ProcessDevice(string prototypeDevice) => prototypeDevice switch
    {
        "m100" => "PP-M100",
        "demoB" => "PP-DEMO-B",
        _ => prototypeDevice ?? ""
    };

    /// <summary>从 JSON 读出 fixture 档位：根对象带 <c>fixtures</c> 时取它，否则取根本身；不是数组则为空。</summary>
    public static IReadOnlyList<HoleShaftFitProfile> J01Profiles(JsonElement json)
    {
        // A root object without a fixtures property falls through as the root itself, which is not
        // an array, so the result is empty.
        var list = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("fixtures", out var inner) ? inner : json;
        if (list.ValueKind == JsonValueKind.Array)
            return [.. list.EnumerateArray().Select(e => HoleShaftFitProfile.FromJson(e, true)).OfType<HoleShaftFitProfile>()];
        return [];
    }

    /// <summary>同上，输入为 JSON 文本。</summary>
    public static IReadOnlyList<HoleShaftFitProfile> J01Profiles(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Malformed text makes Parse throw before any profile is read.
        using var document = JsonDocument.Parse(json);
        return J01Profiles(document.RootElement);
    }

    /// <summary>
    /// 按参数面板组装衬套输入；可附带 fixture 档位与测试设备，参数里的覆盖边界与测试姿态也会带上。
    /// </summary>
    /// <param name="profiles"><c>BushingTestFixtures.J01Profiles(string)</c> 的产物；null = 只看参数面板。</param>
    public static BushingInputs Inputs(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyList<HoleShaftFitProfile>? profiles = null, string? device = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Profiles and device are layered on by record copies; a null argument leaves the value
        // from Of as it is.
        var j01 = BushingInputs.Of(values, raw);
        if (profiles is not null)
            j01 = j01 with { FitProfiles = profiles, FitService = FixtureService };
        if (device is not null)
            j01 = j01 with { Device = Device(device) };

        var fx = BushingParameterResolver.FixtureParameters(values);
        var cov = new Dictionary<string, double>(StringComparer.Ordinal);
        // Only keys with the "fx.cov." prefix whose text parses as an invariant-culture float
        // become boundaries, keyed by the rest of the name. For example, "fx.cov.wall" with "0.4"
        // gives cov["wall"] = 0.4, while a non-numeric text is skipped silently.
        foreach (var (key, text) in fx)
            if (key.StartsWith("fx.cov.", StringComparison.Ordinal)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double boundary))
                cov[key["fx.cov.".Length..]] = boundary;
        // Coverage is replaced only when at least one boundary parsed; the note is empty when
        // "fx.note" is absent.
        if (cov.Count > 0)
            j01 = With(j01, h => h with { Coverage = cov, Note = fx.GetValueOrDefault("fx.note") ?? "" });
        // Any other pose value leaves the pose hook unchanged.
        if (BushingParameterResolver.T(values, "output.pose") == TiltPoseId)
            j01 = WithPose(j01, Tilt);
        return j01;
    }

    /// <summary>把姿态换成给定的。</summary>
    public static BushingInputs WithPose(BushingInputs inputs, BushingTestPose pose)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(pose);
        return With(inputs, h => h with { Pose = pose });
    }

    /// <summary>把路径覆盖换成给定边界。</summary>
    public static BushingInputs WithCoverage(BushingInputs inputs, IReadOnlyDictionary<string, double> coverage)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(coverage);
        return With(inputs, h => h with { Coverage = coverage, Note = "人为构造：路径覆盖不全" });
    }

    /// <summary>人为造一份双壳（平移复制）。</summary>
    public static BushingInputs DuplicateMesh(BushingInputs inputs, double dx = 500)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The mesh hook is a function, so the copy is made at evaluation time from whatever mesh
        // it receives.
        return With(inputs, h => h with { Mesh = m => Duplicate(m, dx), Note = "人为构造：平移复制一份" });
    }

    /// <summary>求值时抛出给定消息。</summary>
    public static BushingInputs ThrowInEvaluation(BushingInputs inputs, string message)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return With(inputs, h => h with { Throw = message, Note = "人为构造：求值抛出" });
    }

    /// <summary>问题库样板：当前规则 / 携带适用范围的规则 / 从未上过线的规则（后者删掉最后一个三角面）。</summary>
    public static IDisposable UseTestRules(int current = 1)
        => BushingGeometryRules.UseForTests(current, [1, TwinRule, BrokenRule],
            new Dictionary<int, Func<CadMeshData, CadMeshData>> { [BrokenRule] = DropLastTriangle });

    /// <summary>
    /// Same as UseTestRules but with caller-chosen rule numbers and no per-rule post-processor.
    /// </summary>
    public static IDisposable UseRules(int current, IReadOnlyList<int> known)
        => BushingGeometryRules.UseForTests(current, known, null);

    /// <summary>一个后处理器：只删最后一个三角面。</summary>
    public static CadMeshData DropLastTriangle(CadMeshData m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Keeps every vertex and drops the last three indices, for example 12 indices become 9.
        // With fewer than three indices, Math.Max makes the count 0, so no index is kept.
        return new([.. m.Vertices], [.. m.TriangleIndices.Take(Math.Max(0, m.TriangleIndices.Length - 3))]);
    }

    private static CadMeshData Duplicate(CadMeshData m, double dx)
    {
        // The second copy shifts every vertex by dx on x and offsets its indices by the original
        // vertex count n. With 8 vertices, triangle (0,1,2) gets a twin (8,9,10) that is 500 units
        // away by default.
        int n = m.Vertices.Length;
        var vertices = m.Vertices.Concat(m.Vertices.Select(x => x with
        { Position = new CadVector3(x.Position.X + dx, x.Position.Y, x.Position.Z) })).ToArray();
        var t = m.TriangleIndices.Concat(m.TriangleIndices.Select(i => i + n)).ToArray();
        return new(vertices, t);
    }

    private static BushingInputs With(BushingInputs inputs, Func<BushingEvaluationHooks, BushingEvaluationHooks> change)
        => inputs with { Hooks = change(inputs.Hooks ?? new BushingEvaluationHooks()) };

    /// <summary>fixture 档位附带的试片服务状态。</summary>
    public static HoleShaftFitServiceStatus FixtureService { get; } = new(false, true,
        "J01 孔轴配合试片服务（K05a）",
        "真实 J01 生成器、试片输出与档位读写尚未接入：原型只用标明“测试夹具”的记录，不显示“真实试片已打印”或“实物已验证”");

    /// <summary>测试用倾斜姿态：绕 x 轴旋转 45°。</summary>
    public static BushingTestPose Tilt { get; } = new(TiltPoseId,
        "倾斜 45°（测试姿态：验证先旋转真实顶点再取包络）",
        [1, 0, 0, 0, Math.Cos(Math.PI / 4), -Math.Sin(Math.PI / 4), 0, Math.Sin(Math.PI / 4), Math.Cos(Math.PI / 4)]);
}
