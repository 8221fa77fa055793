/*
 * Defines a parametric template for round and square tube end caps and plugs, from its constants,
 * option lists and numeric field table through to ready-made parameter sets. The private Fields
 * table is the single source for the numeric parameters: NumberKeys, OptionalKeys, FieldStep,
 * FieldLabel, FieldUnit and FieldRange all read it, and Parameters() turns it into descriptors for
 * Definition. Each optional tube measurement is paired with a boolean companion id ending in
 * ".set"; SetOptional, IsSetId and BaseOf keep the two in step. RecordConditions lists the inputs
 * that trial-fit and usage records depend on, and RecordKeys and EvidenceRole classify parameter
 * ids from it.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// F19 圆管／方管端盖与保护帽参数化模板。
/// </summary>
public static class TubeCapTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int EvidenceFormat = 1;
    public const string TemplateId = "home-hardware.tube-end-cap";
    public const string GeneratorId = "builtin.tube-end-cap";
    public const string BodyRole = "body";
    /// <summary>
    /// Appended to an optional key to form its companion flag id, so "t.D" becomes "t.D.set".
    /// </summary>
    public const string SetSuffix = ".set";
    public const double DefaultEnvelopeMaximum = 90.0;

    /// <summary>
    /// Per StyleName and IsCap/IsSquare, S01 is a round cap, S02 a round plug, S03 a square cap and
    /// S04 a square plug.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03", "S04"];
    public static IReadOnlyList<string> FitBases { get; } = ["der", "free"];
    public static IReadOnlyList<string> PlateBases { get; } = ["ext", "fix"];
    public static IReadOnlyList<string> Sources { get; } = ["demo", "user", "meas", "unrec"];
    /// <summary>
    /// Omits "unrec", which FillMissingSources writes only when a parameter set has no "t.src"
    /// entry at all.
    /// </summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "user", "meas"];
    public static IReadOnlyList<string> StraightEnds { get; } = ["unk", "stop", "neck", "weld"];
    public static IReadOnlyList<string> TubeEnds { get; } = ["flat", "unk", "burr", "bevel"];
    public static IReadOnlyList<string> TrialCounts { get; } = ["1", "3"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> TrialResults { get; } = ["none", "loose", "ok", "tight", "no"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    public static IReadOnlyList<string> EvidenceDirections { get; } = ["pose", "side", "other"];
    /// <summary>
    /// Matches the "ft." ids emitted by Parameters(), including the five ids built from
    /// RecordHiddenSuffixes.
    /// </summary>
    public static IReadOnlyList<string> TrialRecordKeys { get; } = [
        "ft.st", "ft.trial", "ft.res", "ft.mat", "ft.dir", "ft.obs",
        "ft.fmt", "ft.cond", "ft.sig", "ft.lk", "ft.prev",
    ];
    /// <summary>
    /// Matches the "ev." ids emitted by Parameters(), including the five ids built from
    /// RecordHiddenSuffixes.
    /// </summary>
    public static IReadOnlyList<string> UseRecordKeys { get; } = [
        "ev.st", "ev.mat", "ev.dir", "ev.tube", "ev.use", "ev.cyc",
        "ev.obs", "ev.lim", "ev.fmt", "ev.cond", "ev.sig", "ev.lk", "ev.prev",
    ];
    /// <summary>
    /// Each suffix produces one text parameter under the "ft." prefix and one under "ev.", labelled
    /// by HiddenLabel and capped by HiddenLimit.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.005;
    public const double WallMinimum = 1.2;
    public const double EndMinimum = 1.2;
    public const double LeadMinimum = 0.8;
    public const double ClearanceClose = 0.1;
    public const double ClearanceLoose = 1.0;
    public const double RingMinimum = 0.5;
    public const double SeatHint = 0.5;
    public const double OverlapMinimum = 0.3;
    public const double Fuse = 0.3;
    public const double TrialStep = 0.1;
    public const double TrialLeadMargin = 0.5;
    public const double PathEpsilon = 0.01;
    public const double PathStart = 8.0;
    public const int CircleSegments = 192;
    public const int CornerSegments = 16;
    public const int ArcSegments = 8;
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 4000;
    public const int IdentityLogMaximum = 8;

    /// <summary>
    /// A null Specified marks a plain numeric parameter; a non-null value marks an optional tube
    /// measurement and is the default of its ".set" flag. The seven "t." entries are the optional
    /// ones, all defaulting to true. Table order is the order in which Parameters() emits the
    /// numbers.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Default,
        double Minimum, double Maximum, bool? Specified, double Step)[] Fields =
    [
        ("k.c", "单边配合余量 c", "mm", 0.25, -5.0, 5.0, null, 0.05),
        ("k.L", "套入／插入深度 L", "mm", 16.0, 1.0, 400.0, null, 1.0),
        ("k.w", "侧壁厚", "mm", 2.0, 0.2, 60.0, null, 0.1),
        ("k.tb", "封闭端面厚 t_b", "mm", 2.0, 0.2, 60.0, null, 0.1),
        ("fc.D", "帽内腔直径（自由）", "mm", 25.5, 0.5, 600.0, null, 0.1),
        ("fc.A", "帽内腔边长（自由）", "mm", 25.5, 0.5, 600.0, null, 0.1),
        ("fc.R", "帽内腔圆角（自由）", "mm", 4.25, 0.0, 300.0, null, 0.05),
        ("fp.d", "插入段外径（自由）", "mm", 21.5, 0.5, 600.0, null, 0.1),
        ("fp.a", "插入段边长（自由）", "mm", 21.5, 0.5, 600.0, null, 0.1),
        ("fp.r", "插入段圆角（自由）", "mm", 2.25, 0.0, 300.0, null, 0.05),
        ("pl.e", "盖面外扩 e（相对管外轮廓）", "mm", 1.0, -50.0, 50.0, null, 0.1),
        ("pl.D", "固定盖面直径", "mm", 27.0, 0.5, 600.0, null, 1.0),
        ("pl.A", "固定盖面边长", "mm", 27.0, 0.5, 600.0, null, 1.0),
        ("pl.R", "固定盖面圆角", "mm", 5.0, 0.0, 300.0, null, 0.1),
        ("ld.a", "导入段轴向长度", "mm", 1.0, 0.05, 30.0, null, 0.1),
        ("ld.r", "导入段径向退让", "mm", 0.5, 0.02, 10.0, null, 0.05),
        ("k.er", "外缘圆润", "mm", 0.5, 0.0, 30.0, null, 0.1),
        ("pl.ch", "止肩下缘倒角", "mm", 0.0, 0.0, 30.0, null, 0.1),
        ("t.D", "管外径", "mm", 25.0, 0.5, 600.0, true, 0.1),
        ("t.d", "管内径", "mm", 22.0, 0.5, 600.0, true, 0.1),
        ("t.A", "方管外边长", "mm", 25.0, 0.5, 600.0, true, 0.1),
        ("t.RA", "方管外圆角", "mm", 4.0, 0.0, 300.0, true, 0.1),
        ("t.a", "方管内边长", "mm", 22.0, 0.5, 600.0, true, 0.1),
        ("t.ra", "方管内圆角", "mm", 2.5, 0.0, 300.0, true, 0.1),
        ("t.ls", "可用直段长度", "mm", 30.0, 0.1, 5000.0, true, 0.1),
        ("k.ax", "轴向留量", "mm", 0.5, 0.0, 50.0, null, 0.05),
        ("tr.L", "试片轴向段长", "mm", 5.0, 1.0, 60.0, null, 1.0),
        ("tr.t", "取出挡边／标识耳厚", "mm", 1.2, 0.4, 10.0, null, 0.1),
    ];

    /// <summary>
    /// Keeps the Fields table order.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        [.. Fields.Select(f => f.Key)];

    /// <summary>
    /// Holds the seven "t." measurement keys, the only entries with a non-null Specified.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        [.. Fields.Where(f => f.Specified is not null).Select(f => f.Key)];

    private static readonly HashSet<string> OptionalSet = new(
        OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// Lists the enum and boolean ids that Parameters() emits before the numbers, in the same
    /// order.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
    [
        "style", "fit.by", "pl.by", "ld.on", "t.use", "t.src",
        "t.lsEnd", "t.sec", "t.end", "tr.n",
    ];

    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// Both conditions are required: "t.D.set" passes, but "k.c.set" fails because "k.c" is not
    /// optional.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Strips the suffix only from genuine companion ids, so "t.D.set" gives "t.D" while "k.c.set"
    /// is returned unchanged.
    /// </summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;

    public static bool IsCap(string style) => style is "S01" or "S03";

    public static bool IsSquare(string style) => style is "S03" or "S04";

    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    /// <summary>
    /// The label depends only on style; the role argument is not read.
    /// </summary>
    public static string RoleName(string role, string style) =>
        IsCap(style) ? "帽本体" : "盖本体";

    public static string StyleName(string style) => style switch
    {
        "S02" => "圆管内塞盖",
        "S03" => "方管外套帽",
        "S04" => "方管内塞盖",
        _ => "圆管外套帽",
    };

    public static string StyleUsage(string style) =>
        IsCap(style) ? "cap" : "plug";

    /// <summary>
    /// Caps use the tube's outer section and plugs its inner one: S01 reads t.D, S02 t.d, S03 t.A
    /// and t.RA, and S04 t.a and t.ra.
    /// </summary>
    public static IReadOnlyList<string> MatingKeys(string style) => style switch
    {
        "S02" => ["t.d"],
        "S03" => ["t.A", "t.RA"],
        "S04" => ["t.a", "t.ra"],
        _ => ["t.D"],
    };

    public static IReadOnlyList<string> TubeKeys(string style) =>
        IsSquare(style) ? ["t.A", "t.RA", "t.a", "t.ra"] : ["t.D", "t.d"];

    /// <summary>
    /// Caps take the free cavity fields (fc.*) and plugs the free insert fields (fp.*), in round or
    /// square form to match the style.
    /// </summary>
    public static IReadOnlyList<string> FreeKeys(string style) => style switch
    {
        "S02" => ["fp.d"],
        "S03" => ["fc.A", "fc.R"],
        "S04" => ["fp.a", "fp.r"],
        _ => ["fc.D"],
    };

    public static IReadOnlyList<string> FixedPlateKeys(string style) =>
        IsSquare(style) ? ["pl.A", "pl.R"] : ["pl.D"];

    public static IReadOnlyList<string> PoseCandidates(string style) => ["top-down"];

    public static IReadOnlyList<string> AllPoses { get; } = ["top-down"];

    /// <summary>
    /// Returns +Z whatever pose is passed, matching the single "top-down" pose listed above.
    /// </summary>
    public static CadVector3 PoseDown(string pose) => new(0.0, 0.0, 1.0);

    /// <summary>
    /// Z above 0.5 selects a frame built from the zero origin and the vectors (1,0,0), (0,-1,0),
    /// (0,0,-1). Because PoseDown gives Z = 1, every listed pose takes that branch; other
    /// directions get the identity.
    /// </summary>
    public static CadRigidPose PoseFrame(CadVector3 down) =>
        down.Z > 0.5
            ? new CadRigidPose(CadVector3.Zero, new CadVector3(1.0, 0.0, 0.0),
                new CadVector3(0.0, -1.0, 0.0), new CadVector3(0.0, 0.0, -1.0))
            : CadRigidPose.Identity;

    public static IReadOnlyList<string> PresetIds { get; } =
        ["F19-A", "F19-B", "F19-C", "F19-D"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
    [
        "端盖与保护帽", "端盖", "保护帽", "管帽", "管塞",
        "圆管端盖", "方管端盖", "外套帽", "内塞盖", "堵头",
        "tube cap", "tube plug", "end cap",
    ];

    public static string PresetName(string presetId) => presetId switch
    {
        "F19-B" => "F19-B 圆管内塞盖",
        "F19-C" => "F19-C 方管外套帽",
        "F19-D" => "F19-D 方管内塞盖",
        _ => "F19-A 圆管外套帽",
    };

    /// <summary>
    /// Unknown ids fall back to S01, but CreatePreset rejects them before this mapping is used.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F19-B" => "S02",
        "F19-C" => "S03",
        "F19-D" => "S04",
        _ => "S01",
    };

    public static string PresetUsage(string presetId) =>
        StyleUsage(PresetStyle(presetId));

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F19-B" => ["圆管内塞盖", "圆管端盖", "管塞", "内塞盖", "堵头"],
        "F19-C" => ["方管外套帽", "方管端盖", "管帽", "保护帽", "外套帽"],
        "F19-D" => ["方管内塞盖", "方管端盖", "管塞", "内塞盖", "堵头"],
        _ => ["圆管外套帽", "圆管端盖", "管帽", "保护帽", "外套帽"],
    };

    /// <summary>
    /// Built once, when the type is first used, by running Parameters(). It must stay below Fields,
    /// the option lists and RecordHiddenSuffixes, because static initializers run in textual order
    /// and Parameters() reads all of them.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        ProviderId: "builtin",
        Id: TemplateId,
        Version: 1,
        GeneratorId: GeneratorId,
        GeneratorVersion: 1,
        ParameterSchemaVersion: 1,
        DisplayNameKey: "端盖与保护帽",
        DescriptionKey: "圆管、方管、外套式、内塞式四款同一参数体系；管件测量与设计参数分开，"
            + "按真实轮廓核对净距、承托、到位与插拔过程，另有短试配片；"
            + "实物保持与密封未验证",
        CategoryIds: ["home-hardware", "lifestyle"],
        Tags: ["tube-end-cap", "cap", "plug"],
        ResultKind: TemplateResultKind.GeneratedMesh,
        LifecycleState: TemplateLifecycleState.Stable,
        Source: TemplateSourceKind.BuiltIn,
        Parameters: [.. Parameters()],
        AccentToken: "Pp.Brush.Brand.Surface",
        IconKey: "template.tube-end-cap",
        License: "Proprietary");

    /// <summary>
    /// A missing key yields the default tuple, whose Key is null, so unknown keys get 1.0; "k.c",
    /// for example, gives 0.05.
    /// </summary>
    public static double FieldStep(string key) =>
        Fields.FirstOrDefault(f => f.Key == key).Key is null
            ? 1.0
            : Fields.First(f => f.Key == key).Step;

    /// <summary>
    /// Emission order: ten choices and flags, then each number followed directly by its ".set" flag
    /// when optional, then the trial-record fields, the use-record fields, and finally id.log.
    /// Every id must be unique, because CreatePreset builds a dictionary keyed by id.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S01", [.. Styles]);
        yield return Choice("fit.by", "配合依据", "der", [.. FitBases]);
        yield return Choice("pl.by", "盖面依据", "ext", [.. PlateBases]);
        yield return Flag("ld.on", "启用导入段", true);
        yield return Flag("t.use", "采用管件测量参与检查", true);
        yield return Choice("t.src", "管件数据来源", "demo", [.. Sources]);
        yield return Choice("t.lsEnd", "可用直段之后", "unk", [.. StraightEnds]);
        yield return Flag("t.sec", "有效段截面已确认（与管口测量一致）", true);
        yield return Choice("t.end", "管口端面条件", "flat", [.. TubeEnds]);
        yield return Choice("tr.n", "试配片数量", "3", [.. TrialCounts]);
        foreach (var (key, label, unit, def, min, max, optional, step) in Fields)
        {
            yield return new TemplateParameterDescriptor(
                key, TemplateParameterKind.Number, label, label,
                new TemplateNumberValue(def), unit,
                min, max, step,
                3);
            // For "t.D" this yields "t.D" as a number and then "t.D.set" as a flag, defaulting to
            // true and labelled with the number's label plus a suffix.
            if (optional is { } specified)
            {
                yield return Flag(SetId(key), label + "（已输入）", specified);
            }
        }
        yield return Choice("ft.st", "截面试配记录", "none", [.. EvidenceStates]);
        yield return Text("ft.trial", "链接的试配片", 64);
        yield return Choice("ft.res", "试配结果", "none", [.. TrialResults]);
        yield return Choice("ft.mat", "试片材料", "PETG", [.. EvidenceMaterials]);
        yield return Choice("ft.dir", "试片打印方向", "pose", [.. EvidenceDirections]);
        yield return Text("ft.obs", "试配观察", EvidenceTextMaximum);
        // Produces ft.fmt, ft.cond, ft.sig, ft.lk and ft.prev, with caps of 8, 4000, 64, 400 and
        // 4000.
        foreach (var hidden in RecordHiddenSuffixes)
        {
            yield return Text("ft." + hidden,
                HiddenLabel("截面试配记录", hidden), HiddenLimit(hidden));
        }

        yield return Choice("ev.st", "完整用途记录", "none", [.. EvidenceStates]);
        yield return Choice("ev.mat", "材料", "PETG", [.. EvidenceMaterials]);
        yield return Choice("ev.dir", "打印方向", "pose", [.. EvidenceDirections]);
        yield return Text("ev.tube", "实际管件（记录描述）", EvidenceTextMaximum);
        yield return Text("ev.use", "使用方式", EvidenceTextMaximum);
        yield return Text("ev.cyc", "反复取下次数", EvidenceTextMaximum);
        yield return Text("ev.obs", "观察", EvidenceTextMaximum);
        yield return Text("ev.lim", "限制", EvidenceTextMaximum);
        foreach (var hidden in RecordHiddenSuffixes)
        {
            yield return Text("ev." + hidden,
                HiddenLabel("完整用途记录", hidden), HiddenLimit(hidden));
        }
        // Uses the 4000 snapshot cap rather than the 500 text cap.
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// The switch binds tighter than +, so the result is the record name followed by the suffix's
    /// own label. "prev" and any unlisted suffix fall to the last arm.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因",
    };

    /// <summary>
    /// "cond", "prev" and any unlisted suffix get EvidenceSnapshotMaximum (4000).
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => 400,
        _ => EvidenceSnapshotMaximum,
    };

    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset("F19-A");

    /// <summary>
    /// Returns a new dictionary on each call, containing every descriptor's default. Presets differ
    /// only in "style", so F19-C, for example, carries the same round and square measurement
    /// defaults as F19-A, with style S03.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 F19 代表款。", nameof(presetId));
        }
        // Uses ordinal key comparison; ToDictionary throws if two descriptors share an id.
        var values = Definition.Parameters
            .ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        values["style"] = new TemplateEnumValue(PresetStyle(presetId));
        return values;
    }

    /// <summary>
    /// Non-optional keys throw before anything is written. Passing 25.4 for "t.D" stores t.D = 25.4
    /// and t.D.set = true. Passing null leaves any existing t.D number in place and only writes
    /// t.D.set = false.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values,
        string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }
        if (value is { } number)
        {
            values[key] = new TemplateNumberValue(number);
        }
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>
    /// Returns true only when "unrec" was added; an existing "t.src" entry is left as it is,
    /// whatever its value.
    /// </summary>
    public static bool FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.ContainsKey("t.src"))
        {
            return false;
        }
        values["t.src"] = new TemplateEnumValue("unrec");
        return true;
    }

    /// <summary>
    /// Strips ".set" first, so "t.D.set" gets the measurement's label rather than the flag's. The
    /// lookup falls back to a descriptor's LabelKey for non-numeric ids, then to the id itself.
    /// </summary>
    public static string FieldLabel(string id)
    {
        var key = BaseOf(id);
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    /// <summary>
    /// Non-numeric or unknown keys get an empty string, because the default tuple's Unit is null.
    /// </summary>
    public static string FieldUnit(string key) =>
        Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";

    /// <summary>
    /// Unknown keys return (NaN, NaN); any comparison against NaN is false, so callers cannot treat
    /// it as a usable range.
    /// </summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        var field = Fields.FirstOrDefault(x => x.Key == key);
        return field.Key is null
            ? (double.NaN, double.NaN)
            : (field.Minimum, field.Maximum);
    }

    /// <summary>
    /// Limit is "all" for every style, a style code for that style only, or empty; RecordKeys uses
    /// it to select trial-record conditions. ViaSnapshot is false only for ft.mat and ft.dir. Keys
    /// starting with "geo" or "x." are not parameters in Definition.
    /// </summary>
    public static IReadOnlyList<(string Key, string Group, string Record, string Limit, bool ViaSnapshot)> RecordConditions { get; } = [
        ("geo", "本体几何（制造指纹）", "几何身份", "", true),
        ("style", "款式（截面＋安装方式）", "款式与依据", "all", true),
        ("fit.by", "配合依据", "款式与依据", "all", true),
        ("x.fit", "实际配合轮廓（内腔或插入段）", "配合轮廓", "all", true),
        ("k.c", "单边配合余量 c", "配合轮廓", "all", true),
        ("x.clr", "实际最小单边净距（对已采用管件）", "配合轮廓", "all", true),
        ("k.w", "侧壁厚", "配合轮廓", "all", true),
        ("ld.on", "启用导入段", "配合轮廓", "all", true),
        ("ld.a", "导入段轴向长度", "配合轮廓", "all", true),
        ("ld.r", "导入段径向退让", "配合轮廓", "all", true),
        ("t.use", "采用管件测量", "管件采用与来源", "all", true),
        ("t.src", "管件数据来源", "管件采用与来源", "all", true),
        ("t.D", "管外径", "管件截面", "S01", true),
        ("t.d", "管内径", "管件截面", "S02", true),
        ("t.A", "方管外边长", "管件截面", "S03", true),
        ("t.RA", "方管外圆角", "管件截面", "S03", true),
        ("t.a", "方管内边长", "管件截面", "S04", true),
        ("t.ra", "方管内圆角", "管件截面", "S04", true),
        ("k.L", "套入／插入深度 L", "深度、障碍与端面", "", true),
        ("t.ls", "可用直段长度", "深度、障碍与端面", "", true),
        ("t.lsEnd", "可用直段之后", "深度、障碍与端面", "", true),
        ("t.sec", "有效段截面已确认", "深度、障碍与端面", "", true),
        ("t.end", "管口端面条件", "深度、障碍与端面", "", true),
        ("k.ax", "轴向留量", "深度、障碍与端面", "", true),
        ("k.tb", "封闭端面厚 t_b", "端面、盖面与落座", "", true),
        ("k.er", "外缘圆润", "端面、盖面与落座", "", true),
        ("pl.by", "盖面依据", "端面、盖面与落座", "", true),
        ("pl.e", "盖面外扩 e", "端面、盖面与落座", "", true),
        ("pl.D", "固定盖面直径", "端面、盖面与落座", "", true),
        ("pl.A", "固定盖面边长", "端面、盖面与落座", "", true),
        ("pl.R", "固定盖面圆角", "端面、盖面与落座", "", true),
        ("pl.ch", "止肩下缘倒角", "端面、盖面与落座", "", true),
        ("x.plate", "实际盖面轮廓", "端面、盖面与落座", "", true),
        ("ft.mat", "试片材料", "试配条件", "all", false),
        ("ft.dir", "试片打印方向", "试配条件", "all", false),
        ("ev.mat", "材料", "使用条件", "", true),
        ("ev.dir", "打印方向", "使用条件", "", true),
        ("ev.tube", "实际管件（记录描述）", "使用条件", "", true),
        ("ev.use", "使用方式", "使用条件", "", true),
        ("ev.cyc", "反复取下次数", "使用条件", "", true),
    ];

    /// <summary>
    /// "ft" selects the 19 entries with a non-empty Limit, from style through the six section keys
    /// to ft.mat and ft.dir, leaving out depth and plate inputs such as k.L and t.ls. Any other
    /// kind returns the 38 entries with ViaSnapshot set.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        if (kind == "ft")
        {
            return [.. RecordConditions
                .Where(c => c.Limit.Length > 0)
                .Select(c => c.Key)];
        }

        return [.. RecordConditions
            .Where(c => c.ViaSnapshot)
            .Select(c => c.Key)];
    }

    public static IReadOnlyList<string> LegacyMissingKeys { get; } = [
        "ld.on", "ld.a", "ld.r", "t.lsEnd", "t.sec", "t.end", "k.ax",
    ];

    /// <summary>
    /// Checks run in order, so a condition key always wins. "t.D.set" reduces to "t.D" and is a
    /// Condition, "ft.sig" is a Record, "tr.n" is Excluded, and an unlisted key such as "fc.D"
    /// falls through to Geometry.
    /// </summary>
    public static TubeCapEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        if (RecordConditions.Any(c => c.Key == key))
        {
            return TubeCapEvidenceRole.Condition;
        }
        if (key is "ft.st" or "ev.st" or "id.log"
            || RecordHiddenSuffixes.Any(s => key == "ft." + s || key == "ev." + s))
        {
            return TubeCapEvidenceRole.Record;
        }
        if (key is "ft.obs" or "ft.res" or "ft.trial" or "ev.obs" or "ev.lim"
            || key.StartsWith("tr.", StringComparison.Ordinal))
        {
            return TubeCapEvidenceRole.Excluded;
        }
        return TubeCapEvidenceRole.Geometry;
    }

    /// <summary>
    /// The label fills both text slots of the descriptor, and the allowed values are passed by
    /// name.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label,
        string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label,
            new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label,
            new TemplateBooleanValue(value));

    /// <summary>
    /// Callers supply max from EvidenceTextMaximum, HiddenLimit or an explicit 64; the value
    /// defaults to empty text.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max,
        string value = "") =>
        new(id, TemplateParameterKind.Text, label, label,
            new TemplateTextValue(value), null, null, null, null, 1, null, max, false);
}
