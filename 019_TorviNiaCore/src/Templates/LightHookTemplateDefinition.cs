/*
 * Builds the static catalogue for the light hook template: one numeric field table with labels,
 * units, defaults and ranges, plus the choice, flag and text parameters, three styles, three
 * presets and the entry poses with their frames. The field table drives the rest, since
 * NumberKeys, OptionalKeys and the parameter list are all built from it, and each optional
 * measurement gets a companion "{key}.set" boolean. Definition wraps that parameter list.
 * CreatePreset copies its defaults, overlays one preset's numbers and hands the map to
 * LightHookParameterResolver.SyncDerived. Lookup helpers map ids back to labels, units and ranges.
 */
using System.Collections;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 轻物挂钩模板 <c>home-hardware.light-hook</c> 的标识、参数规则、代表款与装配姿态。
/// </summary>
public static class LightHookTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "home-hardware.light-hook";
    public const string GeneratorId = "builtin.light-hook";
    public const string BodyRole = "body";
    public const string SetSuffix = ".set";
    /// <summary>
    /// Serves as the upper bound of both c.G and c.Tm in the field table.
    /// </summary>
    public const double DefaultEnvelopeMaximum = 90;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.005;
    public const double OverlapMinimum = 0.3;
    public const double Fuse = 0.3;
    public const double WallMinimum = 1.6;
    public const double HookThicknessMinimum = 2.0;
    public const double EdgeMinimum = 2.0;
    public const double HoleWeb = 2.0;
    public const double SeatMinimum = 0.5;
    public const double RootReserve = 0.8;
    public const double PassSnug = 0.5;
    public const double RetainMinimum = 2.0;
    public const double LiftClearance = 5.0;
    public const double ItemClearance = 2.0;
    public const double PathClose = 0.1;
    public const double GapSnug = 0.1;
    public const double GapLoose = 2.0;
    public const double ReturnMinimum = 6.0;
    public const double OverhangMinimum = 5.0;
    public const int PathSamples = 101;
    public const int BendSegments = 8;
    public const int TipSegments = 6;
    public const int CornerSegments = 8;
    public const int CircleSegments = 32;
    public const int EdgeRoundSegments = 8;
    public const int RingSamples = 72;
    /// <summary>
    /// Caps the five free-text evidence parameters; ev.sig and ev.geo use their own limits.
    /// </summary>
    public const int EvidenceTextMaximum = 500;

    // 数值字段：建模键、显示名、单位、默认值、最小、最大。
    private static readonly (string Key, string Label, string Unit, double Default, double Minimum, double Maximum, bool? Optional)[] Fields =
    [
        ("it.dc", "挂绳直径 d", "mm", 4.0, 0.5, 30.0, null),
        ("it.Di", "挂环净内径 Di", "mm", 16.0, 2.0, 200.0, null),
        ("it.dr", "环条截面直径 dr", "mm", 3.0, 0.5, 30.0, null),
        ("it.ws", "挂带宽 w（沿 Y）", "mm", 10.0, 1.0, 100.0, null),
        ("it.ts", "挂带厚 t（沿 Z）", "mm", 1.5, 0.1, 20.0, null),
        ("it.bw", "物品主体宽（X）", "mm", 10.0, 1.0, 600.0, false),
        ("it.bt", "物品主体厚（Y，离墙方向）", "mm", 2.0, 0.5, 600.0, false),
        ("it.bh", "承托处到主体顶的下垂距离", "mm", 60.0, 0.0, 1000.0, false),
        ("it.bH", "物品主体高", "mm", 20.0, 1.0, 1000.0, false),
        ("it.m", "物品重量（使用条件）", "g", 50.0, 0.0, 100000.0, false),
        ("e.it", "钩尖上方可用空间", "mm", 6.0, 1.0, 2000.0, false),
        ("h.b", "钩体左右宽", "mm", 12.0, 4.0, 80.0, null),
        ("h.t", "弯段法向实体厚", "mm", 4.0, 1.2, 20.0, null),
        ("h.o", "钩口净开口（钩尖内面→安装面前面）", "mm", 14.0, 2.0, 150.0, null),
        ("h.u", "钩尖上翘高度（钩底内面→钩尖顶）", "mm", 10.0, 2.0, 150.0, null),
        ("h.rb", "内弯半径", "mm", 3.0, 0.0, 60.0, null),
        ("h.rr", "根部内圆角", "mm", 1.5, 0.0, 20.0, null),
        ("h.rk", "根部加强（斜撑边长）", "mm", 5.0, 0.0, 60.0, null),
        ("h.re", "左右接触边圆润", "mm", 1.0, 0.0, 10.0, null),
        ("h.rt", "钩尖端部圆角", "mm", 2.0, 0.0, 10.0, null),
        ("h.z", "钩底高度（离背板下缘）", "mm", 12.0, 1.0, 300.0, null),
        ("p.w", "背板宽", "mm", 32.0, 8.0, 300.0, null),
        ("p.h", "背板高", "mm", 54.0, 8.0, 300.0, null),
        ("p.t", "背板厚", "mm", 3.2, 0.8, 20.0, null),
        ("p.rc", "背板正视圆角", "mm", 4.0, 0.0, 60.0, null),
        ("tp.w", "胶贴宽", "mm", 24.0, 2.0, 300.0, null),
        ("tp.h", "胶贴高", "mm", 42.0, 2.0, 300.0, null),
        ("tp.t", "胶贴厚", "mm", 1.0, 0.05, 10.0, null),
        ("tp.rc", "胶贴圆角", "mm", 0.0, 0.0, 50.0, null),
        ("tp.x", "胶贴中心左右偏移", "mm", 0.0, -150.0, 150.0, null),
        ("tp.z", "胶贴中心上下偏移", "mm", 0.0, -150.0, 150.0, null),
        ("s.d", "通孔直径", "mm", 4.5, 1.0, 30.0, null),
        ("s.p", "孔中心距", "mm", 24.0, 0.0, 300.0, null),
        ("s.e", "孔中心离侧边", "mm", 8.0, 1.0, 150.0, null),
        ("s.z", "孔中心离背板下缘", "mm", 48.0, 0.0, 300.0, null),
        ("s.hd", "螺钉头直径", "mm", 8.0, 1.0, 40.0, true),
        ("s.hh", "螺钉头高", "mm", 3.0, 0.2, 20.0, true),
        ("s.td", "工具外径", "mm", 10.0, 1.0, 60.0, true),
        ("c.T", "板厚 T", "mm", 18.0, 2.0, 80.0, null),
        ("c.d", "总装配余量 δ", "mm", 0.6, 0.0, 10.0, null),
        ("c.G", "挂口净距 G", "mm", 18.6, 2.0, DefaultEnvelopeMaximum, null),
        ("c.rt", "板顶边圆角（实测，0＝直角）", "mm", 0.0, 0.0, 20.0, null),
        ("c.Tm", "顶边局部最大厚度", "mm", 19.0, 2.0, DefaultEnvelopeMaximum, false),
        ("c.hm", "局部加厚段高度", "mm", 5.0, 0.5, 100.0, false),
        ("c.w", "挂片与跨桥宽", "mm", 20.0, 4.0, 200.0, null),
        ("c.tb", "跨桥厚", "mm", 4.0, 0.8, 20.0, null),
        ("c.tf", "挂片厚", "mm", 4.0, 0.8, 20.0, null),
        ("c.ta", "回折臂厚", "mm", 3.0, 0.8, 20.0, null),
        ("c.ra", "远侧回折深度", "mm", 18.0, 2.0, 200.0, null),
        ("c.ri", "挂口内角圆角", "mm", 0.0, 0.0, 10.0, null),
        ("c.hz", "钩底离板顶", "mm", 40.0, 5.0, 400.0, null),
        ("e.up", "板顶上方可用高度", "mm", 30.0, 1.0, 2000.0, false),
        ("e.bd", "远侧凸沿离板顶", "mm", 10.0, 0.0, 400.0, false),
        ("e.bp", "远侧凸沿伸出", "mm", 3.0, 0.1, 100.0, false),
        ("e.fd", "近侧凸沿离板顶", "mm", 30.0, 0.0, 400.0, false),
        ("e.fp", "近侧凸沿伸出", "mm", 5.0, 0.1, 100.0, false)
    ];

    /// <summary>
    /// One key per numeric field, in table order; these keys are used directly as parameter ids.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(field => field.Key)];

    /// <summary>
    /// Optional is three-state. Null marks a required field. True or false marks an optional
    /// measurement, and that value becomes the default of its ".set" flag. So the screw head and
    /// tool keys (true) and the item and envelope keys (false) all land here.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. Fields.Where(field => field.Optional.HasValue).Select(field => field.Key)];

    /// <summary>
    /// Must stay below OptionalKeys, because static initializers run in textual order and this set
    /// is filled from that list; lookups are ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> OptionalSet = new(
        OptionalKeys,
        StringComparer.Ordinal);

    /// <summary>键是否为可选测量（启用开关由参数 <c>{键}.set</c> 表达）。</summary>
    public static bool IsOptional(string key)
    {
        return OptionalSet.Contains(key);
    }

    /// <summary>可选测量键对应的启用开关参数 id。</summary>
    public static string SetId(string key)
    {
        return key + SetSuffix;
    }

    /// <summary>判定 id 是否为可选测量的启用开关（形如 <c>{可选键}.set</c>）。</summary>
    public static bool IsSetId(string id)
    {
        // Both the suffix and an optional base are required. For example, "s.hd.set" is true,
        // while "h.b.set" is false because h.b has a null Optional.
        return id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);
    }

    /// <summary>删除 <c>.set</c> 后缀得到基础键；不是 <c>.set</c> 形式时返回原值。</summary>
    public static string BaseOf(string id)
    {
        // Only real flag ids are stripped. For example, "s.hd.set" gives "s.hd", but "h.b.set"
        // comes back unchanged.
        return IsSetId(id) ? id[..^SetSuffix.Length] : id;
    }

    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];

    public static IReadOnlyList<string> ItemKinds { get; } = ["cord", "ring", "strap"];

    public static IReadOnlyList<string> HoleBases { get; } = ["fixed", "edge"];

    public static IReadOnlyList<string> SlotBases { get; } = ["margin", "net"];

    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];

    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "other"];

    public static IReadOnlyList<string> EvidenceDirections { get; } = ["pose", "back", "other"];

    public static IReadOnlyList<string> EvidenceTextKeys { get; } = ["ev.mnt", "ev.sub", "ev.load", "ev.obs", "ev.lim"];

    public static IReadOnlyList<string> EvidenceKeys { get; } = [
        "ev.st",
        "ev.mat",
        "ev.dir",
        "ev.mnt",
        "ev.sub",
        "ev.load",
        "ev.obs",
        "ev.lim",
        "ev.sig",
        "ev.geo"
    ];

    public static IReadOnlyList<string> ChoiceKeys { get; } = ["style", "it.use", "it.k", "tp.use", "s.by", "c.by"];

    public static IReadOnlyList<string> DerivedKeys { get; } = ["s.p", "s.e", "c.d", "c.G"];

    /// <summary>
    /// Every style yields the same single body role; the style argument is not read.
    /// </summary>
    public static IReadOnlyList<string> Members(string style)
    {
        return [BodyRole];
    }

    /// <summary>角色显示名（体积表、缩略图）。</summary>
    public static string RoleName(string role)
    {
        // Every role, known or not, gets the same display name.
        return role switch
        {
            _ => "挂钩"
        };
    }

    /// <summary>三种代表款的显示名（家族解析与体积表引用）。</summary>
    public static string StyleName(string style)
    {
        // Any style other than S02 or S03, including an unknown one, falls back to the
        // adhesive-base name.
        return style switch
        {
            "S02" => "螺钉固定款",
            "S03" => "板边挂钩款",
            _ => "粘贴底座款"
        };
    }

    /// <summary>三种代表款的用法键（与 PresetUsage 同一对应表）。</summary>
    public static string StyleUsage(string style)
    {
        // Uses the same fallback as StyleName, so unknown styles report "stick".
        return style switch
        {
            "S02" => "screw",
            "S03" => "edge",
            _ => "stick"
        };
    }

    /// <summary>款与入口方位的允许表。</summary>
    public static IReadOnlyList<string> PoseCandidates(string style)
    {
        // S03 excludes back-down and base-down. Every other style, including an unknown one,
        // allows back-down, side-down and base-down.
        return style switch
        {
            "S03" => ["side-down", "top-down"], _ => ["back-down", "side-down", "base-down"]
        };
    }

    public static IReadOnlyList<string> AllPoses { get; } = [
        "back-down",
        "side-down",
        "base-down",
        "top-down"
    ];

    /// <summary>挂点朝向模型自身 −Z 的本体姿态。</summary>
    public static CadVector3 PoseDown(string pose)
    {
        // base-down and any unrecognised pose fall to the default (0,0,-1).
        return pose switch
        {
            "back-down" => new CadVector3(0, -1, 0),
            "side-down" => new CadVector3(1, 0, 0),
            "top-down" => new CadVector3(0, 0, 1),
            _ => new CadVector3(0, 0, -1)
        };
    }

    /// <summary>本地坐标 C = X × 入口 −Z 的本体姿态矩阵，det＝+1。</summary>
    public static CadRigidPose PoseFrame(CadVector3 down)
    {
        // Branches are tested in this order and the first component beyond ±0.5 wins, so a mixed
        // vector like (0.6,0.7,0) takes the Y>0.5 branch. Each of the five matrices has
        // determinant +1. Traced poses: top-down (0,0,1) stops here, back-down (0,-1,0) at Y<-0.5,
        // side-down (1,0,0) at X>0.5.
        if (down.Z > 0.5)
        {
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(1, 0, 0),
                new CadVector3(0, -1, 0),
                new CadVector3(0, 0, -1));
        }

        if (down.Y < -0.5)
        {
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(1, 0, 0),
                new CadVector3(0, 0, 1),
                new CadVector3(0, -1, 0));
        }

        if (down.Y > 0.5)
        {
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(1, 0, 0),
                new CadVector3(0, 0, -1),
                new CadVector3(0, 1, 0));
        }

        if (down.X > 0.5)
        {
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(0, 0, -1),
                new CadVector3(0, 1, 0),
                new CadVector3(1, 0, 0));
        }

        if (down.X < -0.5)
        {
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(0, 0, 1),
                new CadVector3(0, 1, 0),
                new CadVector3(-1, 0, 0));
        }

        // Reached by base-down (0,0,-1), which matches no test, and by any vector with no
        // component beyond ±0.5, such as the zero vector.
        return CadRigidPose.Identity;
    }

    public static IReadOnlyList<string> PresetIds { get; } = ["F17-A", "F17-B", "F17-C"];

    public static IReadOnlyList<string> FamilyAliases { get; } = [
        "轻物挂钩",
        "小挂钩",
        "粘贴挂钩",
        "螺钉挂钩",
        "板边挂钩",
        "柜板挂钩",
        "挂绳收纳",
        "挂钩",
        "light hook",
        "adhesive hook",
        "screw hook"
    ];

    /// <summary>预设显示名（生命周期日志）。</summary>
    public static string PresetName(string presetId)
    {
        // An unknown id is returned as its own name, so the log still shows it.
        return presetId switch
        {
            "F17-A" => "F17-A 粘贴小挂钩",
            "F17-B" => "F17-B 两孔固定小挂钩",
            "F17-C" => "F17-C 直立板顶挂钩",
            _ => presetId
        };
    }

    /// <summary>代表款到 S 字段的枚举值（S01 粘贴 / S02 螺钉 / S03 板边）。</summary>
    public static string PresetStyle(string presetId)
    {
        // F17-A and any unknown id both map to S01.
        return presetId switch
        {
            "F17-B" => "S02",
            "F17-C" => "S03",
            _ => "S01"
        };
    }

    /// <summary>代表款的用法键（stick / screw / edge）。</summary>
    public static string PresetUsage(string presetId)
    {
        return StyleUsage(PresetStyle(presetId));
    }

    /// <summary>
    /// Parameters() is run once, here, during type initialization. The lists it reads (Fields,
    /// Styles, ItemKinds and others) sit above this line; moving Definition above them would run it
    /// while they are still null.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        LayoutPolicyVersion,
        GeometryVersion,
        "轻物挂钩",
        "粘贴底座、螺钉固定与板边挂钩三款同一参数体系；按挂物、胶贴、两孔或板材核对钩口、最窄通道、承托与完整取放路径，实际承载、粘接与紧固未验证",
        ["home-hardware", "lifestyle"],
        ["light-hook", "hook"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.light-hook",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>数值字段的 UI 单步长。</summary>
    private static double StepOf(string key)
    {
        // Any key not listed steps by 1.0. For example, tp.t steps by 0.1, h.t by 0.5 and h.b by
        // 1.0.
        return key switch
        {
            "tp.t" or "it.ts" or "c.d" or "c.G" => 0.1,
            "s.hd" or "s.hh" or "s.td" or "c.Tm" or "c.rt" or "c.ri" or "e.bp" or "e.fp" or "it.dc" or "it.dr" or "it.Di" or "it.ws" or "s.d" or "c.T" or "h.t" => 0.5,
            _ => 1.0
        };
    }

    /// <summary>
    /// 模板参数清单。数值字段的建模键直接作为参数 id；
    /// 每个选填数值另有其 <c>{键}.set</c> 开关参数。
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // The six choice and flag parameters come first, then the numeric fields, then the
        // evidence block.
        yield return Choice("style", "安装方式", "S01", [.. Styles]);
        yield return Flag("it.use", "采用挂物测量参与检查", true);
        yield return Choice("it.k", "挂物类型", "cord", [.. ItemKinds]);
        yield return Flag("tp.use", "采用胶贴测量参与检查", true);
        yield return Choice("s.by", "孔位依据", "fixed", [.. HoleBases]);
        yield return Choice("c.by", "挂口依据", "margin", [.. SlotBases]);
        foreach (var field in Fields)
        {
            // The label is passed both as the label key and as display text. Every number is shown
            // to three decimal places.
            yield return new TemplateParameterDescriptor(
                field.Key,
                TemplateParameterKind.Number,
                field.Label,
                field.Label,
                new TemplateNumberValue(field.Default),
                Unit: field.Unit,
                Minimum: field.Minimum,
                Maximum: field.Maximum,
                Step: StepOf(field.Key),
                DecimalPlaces: 3);

            // The flag is yielded right after its number and defaults to the table's Optional
            // value. So s.hd.set starts true and it.bw.set starts false.
            if (field.Optional is { } enabled)
            {
                yield return Flag(SetId(field.Key), field.Label + "（已输入）", enabled);
            }
        }

        // 加载条件只记录使用条件，不是结构尺寸或允许载荷。
        yield return Choice("ev.st", "验证记录", "none", [.. EvidenceStates]);
        // Evidence parameters default to "none" for the record state, PETG for material and "pose"
        // for direction.
        yield return Choice("ev.mat", "材料", "PETG", [.. EvidenceMaterials]);
        yield return Choice("ev.dir", "打印方向", "pose", [.. EvidenceDirections]);
        yield return Text("ev.mnt", "胶贴或五金或板材", EvidenceTextMaximum);
        yield return Text("ev.sub", "安装面或基材", EvidenceTextMaximum);
        yield return Text("ev.load", "加载条件（使用条件，不是允许载荷）", EvidenceTextMaximum);
        yield return Text("ev.obs", "观察", EvidenceTextMaximum);
        yield return Text("ev.lim", "限制", EvidenceTextMaximum);
        // The signature and snapshot texts get their own limits of 64 and 4000 instead of
        // EvidenceTextMaximum.
        yield return Text("ev.sig", "链接时的几何签名", 64);
        yield return Text("ev.geo", "链接时的条件快照", 4000);
    }

    /// <summary>粘贴底座款的默认参数集合（S01 ＋ 常用挂绳 d＝4 ＋ 胶贴已记录）作为新建模型的初始值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
    {
        // Builds a fresh dictionary on each call, so callers may mutate the result.
        return CreatePreset("F17-A");
    }

    /// <summary>
    /// F17 代表预设：在参数默认值上逐项覆盖该款数值，再同步派生参数。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Starts from every parameter's default, keyed ordinally. Keys a preset does not touch,
        // including the optional ".set" flags, keep their table defaults.
        var values = Definition.Parameters.ToDictionary(
            parameter => parameter.Id,
            parameter => parameter.DefaultValue,
            StringComparer.Ordinal);
        // Writes only numbers; enum and boolean entries are assigned directly in the cases below.
        void Num(string key, double value)
        {
            values[key] = new TemplateNumberValue(value);
        }

        switch (presetId)
        {
            // These numbers equal the table defaults, but writing them here keeps the preset fixed
            // even if a default changes.
            case "F17-A":
                values["style"] = new TemplateEnumValue("S01");
                values["it.k"] = new TemplateEnumValue("cord");
                Num("it.dc", 4);
                Num("h.b", 12);
                Num("h.t", 4);
                Num("h.o", 14);
                Num("h.u", 10);
                Num("h.z", 12);
                Num("p.w", 32);
                Num("p.h", 54);
                Num("p.t", 3.2);
                Num("p.rc", 4);
                values["tp.use"] = new TemplateBooleanValue(true);
                Num("tp.w", 24);
                Num("tp.h", 42);
                Num("tp.t", 1);
                Num("tp.rc", 0);
                Num("tp.x", 0);
                Num("tp.z", 0);
                break;

            // SetOptional writes each screw measurement and sets its ".set" flag to true.
            case "F17-B":
                values["style"] = new TemplateEnumValue("S02");
                values["it.k"] = new TemplateEnumValue("ring");
                Num("it.Di", 16);
                Num("it.dr", 3);
                Num("h.b", 12);
                Num("h.t", 4);
                Num("h.o", 16);
                Num("h.u", 12);
                Num("h.z", 14);
                Num("p.w", 40);
                Num("p.h", 62);
                Num("p.t", 4);
                Num("p.rc", 4);
                values["s.by"] = new TemplateEnumValue("fixed");
                Num("s.d", 4.5);
                Num("s.p", 24);
                Num("s.e", 8);
                Num("s.z", 48);
                SetOptional(values, "s.hd", 8);
                SetOptional(values, "s.hh", 3);
                SetOptional(values, "s.td", 10);
                break;

            // Sets c.d and c.G, which are listed in DerivedKeys, before the derived sync runs.
            case "F17-C":
                values["style"] = new TemplateEnumValue("S03");
                values["it.k"] = new TemplateEnumValue("strap");
                Num("it.ws", 10);
                Num("it.ts", 1.5);
                Num("h.b", 12);
                Num("h.t", 4);
                Num("h.o", 16);
                Num("h.u", 12);
                values["c.by"] = new TemplateEnumValue("margin");
                Num("c.T", 18);
                Num("c.d", 0.6);
                Num("c.G", 18.6);
                Num("c.rt", 0);
                Num("c.w", 20);
                Num("c.tb", 4);
                Num("c.tf", 4);
                Num("c.ta", 3);
                Num("c.ra", 18);
                Num("c.ri", 0);
                Num("c.hz", 40);
                break;

            default:
                // Unlike PresetStyle and PresetName, an unregistered id throws instead of falling
                // back.
                throw new ArgumentException("未登记的 F17 代表款。", nameof(presetId));
        }

        // The derived keys (s.p, s.e, c.d, c.G) are left to the resolver, and its result is
        // returned as is.
        return LightHookParameterResolver.SyncDerived(values);
    }

    /// <summary>设置可选测量：启用写入采用值并置开关，关闭只置开关假。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // A null dictionary throws before the key is checked.
        ArgumentNullException.ThrowIfNull(values);
        // Only keys whose table Optional is non-null are accepted; for example, h.b throws here.
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }

        // With a null value the stored number is left untouched, so re-enabling later brings back
        // the earlier measurement.
        if (value is { } enabled)
        {
            values[key] = new TemplateNumberValue(enabled);
        }

        // The flag always follows the argument. SetOptional(v, "s.hd", null) sets v["s.hd.set"] to
        // false and keeps v["s.hd"].
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>数值字段的中文显示名（测量与构建提示）。</summary>
    public static string FieldLabel(string id)
    {
        var key = BaseOf(id);
        // A ".set" id resolves to its field's label. If the key is not found, the default tuple
        // has a null Label, so choice, flag and text ids fall back to their parameter LabelKey,
        // for example "style" gives "安装方式". Anything else returns the id itself.
        return Fields.FirstOrDefault(f => f.Key == key).Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    /// <summary>数值字段的单位（全尺寸 JSON 报告）。</summary>
    public static string FieldUnit(string key)
    {
        // There is no BaseOf step here, so a ".set" id or unknown key yields an empty string.
        return Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";
    }

    /// <summary>数值字段的合法区间（构建边界记录）。</summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        // Linear scan with ordinal equality; the first match wins.
        foreach (var field in Fields)
        {
            if (field.Key == key)
            {
                return (field.Minimum, field.Maximum);
            }
        }

        // Non-numeric or unknown keys get a NaN pair, so callers must test for NaN rather than
        // compare directly.
        return (double.NaN, double.NaN);
    }

    private static TemplateParameterDescriptor Choice(
        string id,
        string label,
        string value,
        string[] choices)
    {
        // Builds an Enum descriptor whose default is value and whose AllowedValues are the given
        // choices; label serves as both label key and text.
        return new TemplateParameterDescriptor(
            id,
            TemplateParameterKind.Enum,
            label,
            label,
            new TemplateEnumValue(value),
            AllowedValues: choices);
    }

    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
    {
        // Builds a Boolean descriptor with no range, unit or step.
        return new TemplateParameterDescriptor(
            id,
            TemplateParameterKind.Boolean,
            label,
            label,
            new TemplateBooleanValue(value));
    }

    private static TemplateParameterDescriptor Text(string id, string label, int max)
    {
        // Text parameters start as an empty string, and max is passed in the length position after
        // the unused nulls.
        return new TemplateParameterDescriptor(
            id,
            TemplateParameterKind.Text,
            label,
            label,
            new TemplateTextValue(""),
            null,
            null,
            null,
            null,
            1,
            null,
            max,
            false);
    }
}
