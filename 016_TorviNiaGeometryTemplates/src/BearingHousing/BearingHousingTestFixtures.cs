/*
 * Supplies canned bearing-housing test data and builders for test inputs. Two JSON constants hold
 * fit-profile records and spec snapshots; J03, J03All and Spec parse them again on every call and
 * pick entries by an "id@ver" key. Inputs turns parameter values into BearingHousingInputs,
 * attaches the J03 profile and the FixtureService status, and turns fx.cov.* parameters into
 * coverage hooks. DropTriangles, DuplicateMember, DropMember and ThrowInEvaluation change the
 * evaluation hooks through With. Each of them sets its fields on a copy of the existing hooks, so
 * chaining two mesh helpers keeps only the last Mesh delegate. UseRules returns a disposable scope
 * that swaps the geometry rules.
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// K03: 开发与测试用夹具（不是真实 J03 配合试片生成器）。
/// </summary>
public static class BearingHousingTestFixtures
{
    // —— J03 夹具档位记录 —— //
    public const string J03Json =
        """[{"id": "J03-T01", "ver": 1, "n": "测试夹具 · T01（直径语义 ＋0.30，未实配）", "fixture": true, "trial": "J03 虚拟试片 TS-01 · 第 3 档（测试夹具，未生成真实试片）", "target": {"spec": "custom", "D": 20, "B": 7}, "sem": "dia", "val": 0.3, "gen": {"Dseat": 20.3}, "seat": {"form": "cyl", "L": 7.4}, "proc": {"mat": "PLA", "dev": "m100", "lh": 0.2, "dir": "H"}, "result": null, "at": "2026-11-09 09:00", "condV": 2, "cond": {"spec": "custom", "D": 20, "B": 7, "dD": 0.3, "form": "cyl", "L": 7.4, "sh": [8.2, 0.5, 2], "cr": ["demo", 8, 10, "forbid"], "cf": ["demo", 8, 10, "forbid"], "mode": "clear", "proc": ["PLA", "m100", 0.2], "dir": "H", "entry": [0.5, 0.5, 0], "front": ["none"]}}, """
        + """{"id": "J03-T02", "ver": 1, "n": "测试夹具 · T02（单边径向 ＋0.15 → 直径 ＋0.30；人工构造的已录入结果）", "fixture": true, "trial": "J03 虚拟试片 TS-02 · 第 2 档（测试夹具）", "target": {"spec": "custom", "D": 20, "B": 7}, "sem": "rad", "val": 0.15, "gen": {"Dseat": 20.3}, "seat": {"form": "cyl", "L": 7.4}, "proc": {"mat": "PLA", "dev": "m100", "lh": 0.2, "dir": "H"}, "result": {"st": "ok", "at": "2026-11-09 10:00", "cond": "人工构造的测试夹具记录：不是真实试配"}, "at": "2026-11-09 10:00", "condV": 2, "cond": {"spec": "custom", "D": 20, "B": 7, "dD": 0.3, "form": "cyl", "L": 7.4, "sh": [8.2, 0.5, 2], "cr": ["demo", 8, 10, "forbid"], "cf": ["demo", 8, 10, "forbid"], "mode": "clear", "proc": ["PLA", "m100", 0.2], "dir": "H", "entry": [0.5, 0.5, 0], "front": ["none"]}}, """
        + """{"id": "J03-T03", "ver": 1, "n": "测试夹具 · T03（材料 PETG：工艺不匹配）", "fixture": true, "trial": "J03 虚拟试片 TS-03（测试夹具）", "target": {"spec": "custom", "D": 20, "B": 7}, "sem": "dia", "val": 0.3, "gen": {"Dseat": 20.3}, "seat": {"form": "cyl", "L": 7.4}, "proc": {"mat": "PETG", "dev": "m100", "lh": 0.2, "dir": "H"}, "result": null, "at": "2026-11-09 11:00", "condV": 2, "cond": {"spec": "custom", "D": 20, "B": 7, "dD": 0.3, "form": "cyl", "L": 7.4, "sh": [8.2, 0.5, 2], "cr": ["demo", 8, 10, "forbid"], "cf": ["demo", 8, 10, "forbid"], "mode": "clear", "proc": ["PETG", "m100", 0.2], "dir": "H", "entry": [0.5, 0.5, 0], "front": ["none"]}}, """
        + """{"id": "J03-T04", "ver": 1, "n": "测试夹具 · T04（对象 D＝22：规格不匹配）", "fixture": true, "trial": "J03 虚拟试片 TS-04（测试夹具）", "target": {"spec": "DEMO-B22@1", "D": 22, "B": 7}, "sem": "dia", "val": 0.3, "gen": {"Dseat": 22.3}, "seat": {"form": "cyl", "L": 7.4}, "proc": {"mat": "PLA", "dev": "m100", "lh": 0.2, "dir": "H"}, "result": null, "at": "2026-11-09 11:30", "condV": 2, "cond": {"spec": "DEMO-B22@1", "D": 22, "B": 7, "dD": 0.3, "form": "cyl", "L": 7.4, "sh": [8.2, 0.5, 2], "cr": ["demo", 8.5, 11, "forbid"], "cf": ["demo", 8.5, 11, "forbid"], "mode": "clear", "proc": ["PLA", "m100", 0.2], "dir": "H", "entry": [0.5, 0.5, 0], "front": ["none"]}}, """
        + """{"id": "J03-T05", "ver": 1, "n": "测试夹具 · T05（旧格式记录：只存了对象、ΔD、座孔与工艺，缺止挡／接触／入口条件；人工构造的已录入结果）", "fixture": true, "trial": "J03 虚拟试片 TS-05（测试夹具）", "target": {"spec": "custom", "D": 20, "B": 7}, "sem": "dia", "val": 0.3, "gen": {"Dseat": 20.3}, "seat": {"form": "cyl", "L": 7.4}, "proc": {"mat": "PLA", "dev": "m100", "lh": 0.2, "dir": "H"}, "result": {"st": "ok", "at": "2026-11-09 12:00", "cond": "人工构造的测试夹具记录：不是真实试配"}, "at": "2026-11-09 12:00", "condV": 1, "cond": {"spec": "custom", "D": 20, "B": 7, "dD": 0.3, "form": "cyl", "L": 7.4, "proc": ["PLA", "m100", 0.2], "dir": "H"}}]""";

    // —— 测试用规格快照 —— //
    public const string SpecsJson =
        """[{"id": "DEMO-B20", "ver": 1, "n": "DEMO-B20 v1 · 虚拟轴承包络算例", "D": 20, "d": 8, "B": 7, "cf": {"ri": 8, "ro": 10, "out": "forbid"}, "cr": {"ri": 8, "ro": 10, "out": "forbid"}, "eD": null, "eB": null, "src": "本轮虚拟测试规格（不是实际型号；端面接触环带 8…10 是测试模型的一部分）", "at": "2026-11-09"}, """
        + """{"id": "DEMO-B20", "ver": 2, "n": "DEMO-B20 v2 · 虚拟测试规格（接触环带更新）", "D": 20, "d": 8, "B": 7, "cf": {"ri": 8.5, "ro": 10, "out": "forbid"}, "cr": {"ri": 8.5, "ro": 10, "out": "forbid"}, "eD": null, "eB": null, "src": "虚拟测试规格的新版本：只把端面允许接触内半径改为 8.5（演示“规格版本变更须显式预览确认”）", "at": "2026-11-09"}, """
        + """{"id": "DEMO-B22", "ver": 1, "n": "DEMO-B22 v1 · 虚拟测试规格", "D": 22, "d": 8, "B": 7, "cf": {"ri": 8.5, "ro": 11, "out": "forbid"}, "cr": {"ri": 8.5, "ro": 11, "out": "forbid"}, "eD": 0.01, "eB": 0.05, "src": "虚拟测试规格（演示换规格使配合档失效；带声明误差）", "at": "2026-11-09"}, """
        + """{"id": "X-UNRES", "ver": null, "n": "型号「X-608」（项目内无对应版本资料）", "unresolved": true, "src": "只知道型号字符串：规格未解析，不套用近似型号"}]""";

    /// <summary>测试默认参数：在 B 预设上改为 FXD 预设，并设置 fl.pat 与 fl.px。</summary>
    public static Dictionary<string, TemplateParameterValue> FixturePresetD()
    {
        // Starts from the full "B" preset and then overwrites three keys through the indexer,
        // which adds any key the preset lacks; all other preset values are left as they are.
        Dictionary<string, TemplateParameterValue> values =
            TorviNia.Core.Templates.BearingHousingTemplateDefinition.CreatePreset("B");
        values["preset"] = new TemplateTextValue("FXD");
        values["fl.pat"] = new TemplateEnumValue("2");
        values["fl.px"] = new TemplateNumberValue(11d);
        return values;
    }

    /// <summary>由永久 J03 指针解出档位记录（fixture helper）。</summary>
    public static BearingHousingFitProfile? J03(string? reference, Action<System.Text.Json.Nodes.JsonObject>? mutate = null)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }
        // Trimming lets a reference with surrounding spaces still match a record key.
        string want = reference!.Trim();
        foreach (System.Text.Json.Nodes.JsonNode? node in System.Text.Json.Nodes.JsonNode.Parse(J03Json)!.AsArray())
        {
            if (node is not System.Text.Json.Nodes.JsonObject obj)
            {
                continue;
            }
            // The key joins the id and the raw JSON text of "ver", e.g. "J03-T02" and 1 give
            // "J03-T02@1"; a missing "ver" leaves an empty suffix, as in "J03-T02@".
            string key = (string?)obj["id"] + "@" + obj["ver"]?.ToJsonString();
            if (key != want)
            {
                continue;
            }
            // The record is copied into its own object so mutate can edit or remove fields, such
            // as "cond" or "result", before FromJson reads it.
            System.Text.Json.Nodes.JsonObject copy = System.Text.Json.Nodes.JsonNode.Parse(obj.ToJsonString())!.AsObject();
            mutate?.Invoke(copy);
            using JsonDocument document = JsonDocument.Parse(copy.ToJsonString());
            // FromJson may return null, so a matching key can still produce no profile.
            return BearingHousingFitProfile.FromJson(document.RootElement);
        }
        // Reached when no record's key equals the reference.
        return null;
    }

    public static IReadOnlyList<BearingHousingFitProfile> J03All()
    {
        using JsonDocument document = JsonDocument.Parse(J03Json);
        var list = new List<BearingHousingFitProfile>();
        // OfType drops records for which FromJson returned null, so the list can be shorter than
        // the five entries in J03Json.
        list.AddRange(document.RootElement.EnumerateArray().Select(BearingHousingFitProfile.FromJson).OfType<BearingHousingFitProfile>());
        // The list is filled while the JsonDocument is still open and is returned read-only.
        return list.AsReadOnly();
    }

    public static BearingHousingSpecSnapshot? Spec(string key)
    {
        using JsonDocument document = JsonDocument.Parse(SpecsJson);
        foreach (JsonElement element in document.RootElement.EnumerateArray())
        {
            string id = element.GetProperty("id").GetString() ?? "";
            // A "ver" that is not a number, like the null on X-UNRES, becomes "?", so that entry
            // is found with the key "X-UNRES@?".
            string ver = element.TryGetProperty("ver", out JsonElement v) && v.ValueKind == JsonValueKind.Number
                ? v.GetRawText() : "?";
            // DEMO-B20 appears twice, so the version part of the key alone decides between
            // "DEMO-B20@1" and "DEMO-B20@2".
            if (id + "@" + ver != key)
            {
                continue;
            }
            // The snapshot is built while the document is still open, before the using scope
            // disposes it.
            return BearingHousingSpecSnapshot.FromJson(element);
        }
        return null;
    }

    /// <summary>测试设备。</summary>
    public static BearingHousingOutputDevice Device(string id)
    {
        // Known ids map to fixed build volumes; demoAsym passes a null second argument plus a
        // reason text, and any other id throws ArgumentException.
        return id switch
        {
            "m100" => new BearingHousingOutputDevice(
                new BearingHousingTargetDevice("m100", "m100", null), "当前机型 · 名义 100×100×100", 100, 100, 100),
            "demo94" => new BearingHousingOutputDevice(
                new BearingHousingTargetDevice("demo94", "demo94", null), "演示设备 · 有效 94×94×94", 94, 94, 94),
            "demo250" => new BearingHousingOutputDevice(
                new BearingHousingTargetDevice("demo250", "demo250", null), "演示设备 · 250×250×250", 250, 250, 250),
            "demoAsym" => new BearingHousingOutputDevice(
                new BearingHousingTargetDevice("demoAsym", null, "测试夹具设备只有空间信息"), "测试夹具设备 · 非对称 60×60×20", 60, 60, 20),
            _ => throw new ArgumentException("没有测试设备 " + id, nameof(id)),
        };
    }

    /// <summary>生成输入（fixture J03 + fixture 服务，默认连入；fx.cov.* 覆盖值写入求值钩子）。</summary>
    public static BearingHousingInputs Inputs(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        bool withJ03 = true)
    {
        ArgumentNullException.ThrowIfNull(values);
        BearingHousingInputs inputs = BearingHousingInputs.Of(values, raw);
        if (withJ03)
        {
            // The profile is resolved from the "j03.ref" parameter; a blank or unknown reference
            // gives a null FitProfile, but FitService is set to FixtureService either way.
            inputs = inputs with
            {
                FitProfile = J03(BearingHousingParameterResolver.T(values, "j03.ref")),
                FitService = FixtureService,
            };
        }

        // fx.cov.* 由 BearingHousingParameterResolver.FixtureParameters 读出。
        IReadOnlyDictionary<string, string> fx = BearingHousingParameterResolver.FixtureParameters(values);
        Dictionary<string, double> coverage = new(StringComparer.Ordinal);
        foreach ((string key, string text) in fx)
        {
            if (!key.StartsWith("fx.cov.", StringComparison.Ordinal))
            {
                continue;
            }
            // Text is parsed with the invariant culture so "0.5" reads the same on every machine;
            // text that does not parse is skipped without an error.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                // The prefix is removed for the coverage key, e.g. "fx.cov.seat" with text "0.8"
                // becomes seat → 0.8.
                coverage[key["fx.cov.".Length..]] = value;
            }
        }
        // Hooks are only written when at least one coverage value parsed, so "fx.note" alone
        // changes nothing. When they are written, a new hooks object replaces Hooks entirely.
        if (coverage.Count != 0)
        {
            inputs = inputs with
            {
                Hooks = new BearingHousingEvaluationHooks
                {
                    Coverage = coverage,
                    Note = fx.GetValueOrDefault("fx.note") ?? "",
                },
            };
        }
        return inputs;
    }

    // —— 为测试准备的人为构造 —— //

    /// <summary>去掉成员网格末尾的若干个三角形（顶点保留、索引丢失；role 为空时作用于所有成员）。</summary>
    public static BearingHousingInputs DropTriangles(BearingHousingInputs inputs, string? role = null, int count = 3)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Three indices make one triangle, so count 3 removes the last nine indices. Math.Max
        // stops the take length going below zero: a six-index mesh with count 3 becomes empty. A
        // null role applies the cut to every member.
        return With(inputs, h => h with
        {
            Mesh = (r, _, m) => role != null && r != role ? m : new CadMeshData(
                [.. m.Vertices], [.. m.TriangleIndices.Take(Math.Max(0, m.TriangleIndices.Length - 3 * count))]),
            Note = "人为构造：去掉三角形",
        });
    }

    /// <summary>把某成员的网格平移 dx 后再追加一份（两套等价几何）。</summary>
    public static BearingHousingInputs DuplicateMember(BearingHousingInputs inputs, string role, double dx = 500)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return With(inputs, h => h with
        {
            Mesh = (r, _, m) =>
            {
                // Members other than the given role pass through unchanged; roles are compared
                // with string equality.
                if (r != role)
                {
                    return m;
                }
                // n is the offset for the copy's indices: with four original vertices, index 2 in
                // the copy becomes 6 and points at the shifted twin of vertex 2.
                int n = m.Vertices.Length;
                // Only X moves, by dx (500 by default). Every other vertex field is carried over
                // by the record copy.
                CadMeshVertex[] vertices = [.. m.Vertices,
                    .. m.Vertices.Select(x => x with { Position = new CadVector3(x.Position.X + dx, x.Position.Y, x.Position.Z) })];
                int[] triangles = [.. m.TriangleIndices,
                    .. m.TriangleIndices.Select(i => i + n)];
                return new CadMeshData(vertices, triangles);
            },
            Note = "人为构造：平移复制一份",
        });
    }

    /// <summary>去掉某成员（缺模板）。</summary>
    public static BearingHousingInputs DropMember(BearingHousingInputs inputs, string role)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // DropMembers is replaced with a set holding only this role, so roles dropped by an
        // earlier call are no longer dropped.
        return With(inputs, h => h with { DropMembers = new HashSet<string>(StringComparer.Ordinal) { role }, Note = "人为构造：去掉成员" });
    }

    /// <summary>让求值抛出给定消息。</summary>
    public static BearingHousingInputs ThrowInEvaluation(BearingHousingInputs inputs, string message)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Throw stores the message that evaluation raises, and Note is overwritten with this
        // helper's label.
        return With(inputs, h => h with { Throw = message, Note = "人为构造：求值抛出" });
    }

    /// <summary>临时替换几何规则的当前值与已知值（用 using 归还）。</summary>
    public static IDisposable UseRules(int current, IReadOnlyList<int> known)
    {
        // The returned object must be disposed, usually with using, so the earlier rules come
        // back.
        return BearingHousingGeometryRules.UseForTests(current, known);
    }

    private static BearingHousingInputs With(BearingHousingInputs inputs, Func<BearingHousingEvaluationHooks, BearingHousingEvaluationHooks> change)
    {
        // Inputs without hooks start from a default BearingHousingEvaluationHooks, so change never
        // receives null.
        return inputs with { Hooks = change(inputs.Hooks ?? new BearingHousingEvaluationHooks()) };
    }

    /// <summary>测试专用：一个声明为夹具（非生产）且不可用的 J03 配合试片服务状态。</summary>
    public static BearingHousingFitServiceStatus FixtureService { get; } = new(
        Connected: false,
        FixtureOnly: true,
        Name: "J03 配合试片服务（K05a）",
        Why: "真实 J03 生成器、档位读写与试片尚未接入：当前版本只在测试中使用标明\u201c测试夹具\u201d的记录");
}
