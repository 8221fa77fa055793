/*
 * Declares, entirely as static data, the parameter set of a parametric flower-frog template. It
 * holds a table of numeric fields with units, ranges, edit steps and applicable styles, plus
 * choice, flag and text parameters for the vase, stem, in-vase obstacle, output pose and evidence
 * records. Static initializers derive key lists and ordinal lookup sets from that table, and
 * Definition is built during type initialization by enumerating Parameters. Presets copy
 * Definition's defaults and override only shape, layout, vase shape and target hole. A second
 * table decides which ids each evidence record kind treats as conditions, and EvidenceRole uses it
 * to sort any parameter id.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class FlowerFrogTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int EvidenceFormat = 1;
    public const int CheckRuleVersion = 1;
    public const string TemplateId = "garden.flower-frog";
    public const string GeneratorId = "builtin.flower-frog";
    public const string BodyRole = "body";
    public const string SetSuffix = ".set";
    public const double DefaultEnvelopeMaximum = 90;
    public const double NumericEpsilon = 0.0000001d;
    public const double NearTolerance = 0.01d;
    public const double AreaTolerance = 0.01d;
    public const double WebMinimum = 2;
    public const double SupportMinimum = 2;
    public const double RingMinimum = 1.2;
    public const double ThicknessMinimum = 1.2;
    /// <summary>
    /// Used below as the edit step of most diameter, wall, height and offset fields, so those
    /// fields step by 0.1 mm.
    /// </summary>
    public const double FitTight = 0.1;
    public const double ExitMargin = 2;
    public const double SuggestGap = 0.4;
    public const double SuggestRim = 5;
    public const int CircleSegments = 96;
    public const int CornerSegmentsPer90 = 12;
    /// <summary>
    /// These four limits become MaxLength values: record text fields, hidden snapshot fields and
    /// id.log, link info, and the hole key and signature fields. HiddenLimit picks among them per
    /// suffix.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int EvidenceLinkMaximum = 1600;
    public const int HoleKeyMaximum = 64;
    public const int IdentityLogMaximum = 8;

    public static IReadOnlyList<string> Shapes { get; } = ["round", "square"];
    public static IReadOnlyList<string> Layouts { get; } = ["uni", "zone"];
    /// <summary>
    /// Each code is a shape letter (R round, S square) followed by a layout letter (U uni, Z zone),
    /// as StyleOf builds and ShapeOf and LayoutOf read back. Each row's Edit.Styles in Fields is a
    /// space-separated subset of these codes.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["RU", "RZ", "SU", "SZ"];
    // unrec 只表示旧记录缺字段后的迁移状态，不能再通过工作台选入新输入。
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    /// <summary>
    /// Parameters lists the full Sources, unrec included, as the allowed values of v.src and s.src,
    /// so a migrated unrec stays a listed value while this narrower list leaves it out.
    /// </summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    public static IReadOnlyList<string> VaseShapes { get; } = ["round", "square"];
    public static IReadOnlyList<string> Nodes { get; } = ["none", "known", "unk"];
    public static IReadOnlyList<string> Poses { get; } = ["top", "bottom"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "as", "ev"];
    public static IReadOnlyList<string> MaterialKinds { get; } = ["pr", "as", "ev"];
    public static IReadOnlyList<string> RecordTextKeys { get; } = [
        "ck.note",
        "pr.dev", "pr.proc", "pr.obs",
        "as.dev", "as.proc", "as.vase", "as.cnt", "as.obs", "as.lim",
        "ev.dev", "ev.proc", "ev.flower", "ev.place", "ev.test", "ev.when", "ev.wobble", "ev.obs", "ev.lim"];
    // 条件快照不能反向影响自身；只有无需链接信息的记录说明参与。
    public static IReadOnlyList<string> RecordContentKeys { get; } = [
        "ck.note", "pr.obs", "as.cnt", "as.obs", "as.lim",
        "ev.when", "ev.wobble", "ev.obs", "ev.lim"];
    /// <summary>
    /// Every record kind gets one hidden text field per suffix, such as pr.fmt through pr.prev,
    /// each capped by HiddenLimit.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>
    /// Master table of numeric parameters: id, label, unit, default, minimum, maximum, an Optional
    /// marker and edit hints (integer-only, step, page, group, space-separated style codes). A
    /// non-null Optional gives the field a companion .set flag defaulting to that value, but only
    /// true puts it in OptionalKeys; v.Lk is the one non-null row. Row order sets NumberKeys and
    /// the order of number descriptors, and this initializer must stay above the ones that read it,
    /// since static initializers run in textual order.
    /// </summary>
    private static readonly (string Id, string Label, string Unit, double Default, double Minimum, double Maximum, bool? Optional, (bool Integer, double Step, string Page, string Group, string Styles) Edit)[] Fields =
    [
        ("p.D", "盘体外径／边长 D", "mm", 76, 10, 400, null, (false, 1, "shape", "main", "RU RZ SU SZ")),
        ("p.t", "盘体厚度 t", "mm", 3, 0.6, 30, null, (false, FitTight, "shape", "main", "RU RZ SU SZ")),
        ("p.R", "方盘外轮廓圆角 R", "mm", 4, 0, 100, null, (false, 0.5, "shape", "main", "SU SZ")),
        ("g.D", "定位圈外径", "mm", 59.2, 2, 400, null, (false, FitTight, "shape", "ring", "RU RZ")),
        ("g.L", "定位圈外边长", "mm", 59.2, 2, 400, null, (false, FitTight, "shape", "ring", "SU SZ")),
        ("g.R", "定位圈外圆角", "mm", 5.6, 0, 100, null, (false, FitTight, "shape", "ring", "SU SZ")),
        ("g.w", "定位圈壁厚", "mm", 1.6, 0.3, 20, null, (false, FitTight, "shape", "ring", "RU RZ SU SZ")),
        ("g.h", "定位圈向下高度", "mm", 4, 0.3, 60, null, (false, FitTight, "shape", "ring", "RU RZ SU SZ")),
        ("c.c", "孔口倒角（45°）", "mm", 0.3, 0.05, 5, null, (false, 0.05, "shape", "holes", "RU RZ SU SZ")),
        ("u.d", "孔径", "mm", 6, 0.5, 60, null, (false, FitTight, "shape", "holes", "RU")),
        ("u.n", "圆周孔数", "个", 6, 0, 72, null, (true, 1, "shape", "holes", "RU")),
        ("u.R", "圆周半径", "mm", 18, 0, 200, null, (false, 1, "shape", "holes", "RU")),
        ("u.a", "起始角", "°", 0, -360, 360, null, (false, 1, "shape", "holes", "RU")),
        ("zc.d", "中心区孔径", "mm", 10, 0.5, 60, null, (false, FitTight, "shape", "zones", "RZ")),
        ("zc.n", "中心区孔数", "个", 1, 0, 12, null, (true, 1, "shape", "zones", "RZ")),
        ("zc.r", "中心区孔圆半径", "mm", 0, 0, 200, null, (false, 1, "shape", "zones", "RZ")),
        ("zo.d", "外围区孔径", "mm", 6, 0.5, 60, null, (false, FitTight, "shape", "zones", "RZ")),
        ("zo.n", "外围区孔数", "个", 6, 0, 72, null, (true, 1, "shape", "zones", "RZ")),
        ("zo.r", "外围区圆周半径", "mm", 18, 0, 200, null, (false, 1, "shape", "zones", "RZ")),
        ("zo.a", "外围区起始角", "°", 0, -360, 360, null, (false, 1, "shape", "zones", "RZ")),
        ("zz.r", "分区边界半径", "mm", 11, 0.5, 200, null, (false, 0.5, "shape", "zones", "RZ")),
        ("q.d", "孔径", "mm", 6, 0.5, 60, null, (false, FitTight, "shape", "holes", "SU")),
        ("q.nx", "列数", "个", 3, 0, 30, null, (true, 1, "shape", "holes", "SU")),
        ("q.ny", "行数", "个", 3, 0, 30, null, (true, 1, "shape", "holes", "SU")),
        ("q.px", "X 孔中心距", "mm", 18, 0, 200, null, (false, 1, "shape", "holes", "SU")),
        ("q.py", "Y 孔中心距", "mm", 18, 0, 200, null, (false, 1, "shape", "holes", "SU")),
        ("zl.d", "左区孔径", "mm", 8, 0.5, 60, null, (false, FitTight, "shape", "zones", "SZ")),
        ("zl.nx", "左区列数", "个", 2, 0, 20, null, (true, 1, "shape", "zones", "SZ")),
        ("zl.ny", "左区行数", "个", 2, 0, 20, null, (true, 1, "shape", "zones", "SZ")),
        ("zl.px", "左区 X 中心距", "mm", 12, 0, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zl.py", "左区 Y 中心距", "mm", 24, 0, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zl.cx", "左区中心 X", "mm", -12, -200, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zl.cy", "左区中心 Y", "mm", 0, -200, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zr.d", "右区孔径", "mm", 5, 0.5, 60, null, (false, FitTight, "shape", "zones", "SZ")),
        ("zr.nx", "右区列数", "个", 2, 0, 20, null, (true, 1, "shape", "zones", "SZ")),
        ("zr.ny", "右区行数", "个", 2, 0, 20, null, (true, 1, "shape", "zones", "SZ")),
        ("zr.px", "右区 X 中心距", "mm", 12, 0, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zr.py", "右区 Y 中心距", "mm", 24, 0, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zr.cx", "右区中心 X", "mm", 12, -200, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zr.cy", "右区中心 Y", "mm", 0, -200, 200, null, (false, 1, "shape", "zones", "SZ")),
        ("zz.x", "分区线 X", "mm", 0, -200, 200, null, (false, 0.5, "shape", "zones", "SZ")),
        ("v.Di", "瓶口内径", "mm", 60, 1, 400, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Do", "瓶口外径", "mm", 66, 1, 400, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Li", "瓶口内边长", "mm", 60, 1, 400, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Lo", "瓶口外边长", "mm", 66, 1, 400, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Ri", "瓶口内圆角", "mm", 6, 0, 200, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Ro", "瓶口外圆角", "mm", 9, 0, 200, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.Lk", "瓶颈已知深度", "mm", 30, 0, 1000, true, (false, 1, "mount", "vase", "RU RZ SU SZ")),
        ("v.dx", "瓶口偏移 X", "mm", 0, -300, 300, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.dy", "瓶口偏移 Y", "mm", 0, -300, 300, null, (false, FitTight, "mount", "vase", "RU RZ SU SZ")),
        ("v.rot", "瓶口转角", "°", 0, -180, 180, null, (false, 1, "mount", "vase", "RU RZ SU SZ")),
        ("s.d", "花茎直径", "mm", 4, 0.2, 60, null, (false, FitTight, "mount", "stem", "RU RZ SU SZ")),
        ("s.ox", "茎轴偏移 X", "mm", 0, -50, 50, null, (false, FitTight, "mount", "stem", "RU RZ SU SZ")),
        ("s.oy", "茎轴偏移 Y", "mm", 0, -50, 50, null, (false, FitTight, "mount", "stem", "RU RZ SU SZ")),
        ("s.dep", "盘下插入深度", "mm", 20, 0, 1000, null, (false, 1, "mount", "stem", "RU RZ SU SZ")),
        ("s.L", "花茎已知长度", "mm", 80, 1, 2000, null, (false, 1, "mount", "stem", "RU RZ SU SZ")),
        ("s.Dn", "加粗段直径", "mm", 7, 0.2, 80, null, (false, FitTight, "mount", "stem", "RU RZ SU SZ")),
        ("s.u0", "加粗段起（距茎端）", "mm", 30, 0, 2000, null, (false, 1, "mount", "stem", "RU RZ SU SZ")),
        ("s.u1", "加粗段止（距茎端）", "mm", 36, 0, 2000, null, (false, 1, "mount", "stem", "RU RZ SU SZ")),
        ("ob.x0", "障碍 X 起", "mm", -6, -300, 300, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.x1", "障碍 X 止", "mm", 6, -300, 300, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.y0", "障碍 Y 起", "mm", 10, -300, 300, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.y1", "障碍 Y 止", "mm", 14, -300, 300, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.z0", "障碍 Z 起", "mm", -26, -1000, 0, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.z1", "障碍 Z 止", "mm", -16, -1000, 0, null, (false, 1, "mount", "obst", "RU RZ SU SZ")),
        ("ob.e", "障碍测量网格偏差", "mm", 0.05, 0, 5, null, (false, 0.01, "mount", "obst", "RU RZ SU SZ")),
        ("o.rot", "输出转角", "°", 0, -180, 180, null, (false, 1, "check", "out", "RU RZ SU SZ")),
    ];
    /// <summary>
    /// Derived from Fields in table order; the sets use ordinal comparison, so IsNumber, IsOptional
    /// and IsInteger are case-sensitive.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = Fields.Select(f => f.Id).ToList();
    private static readonly HashSet<string> NumberSet = new(NumberKeys, StringComparer.Ordinal);
    /// <summary>
    /// Holds only v.Lk, the one row whose Optional is true.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = Fields.Where(f => f.Optional ?? false).Select(f => f.Id).ToList();
    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);
    public static IReadOnlyList<string> IntegerKeys { get; } = Fields.Where(f => f.Edit.Integer).Select(f => f.Id).ToList();
    private static readonly HashSet<string> IntegerSet = new(IntegerKeys, StringComparer.Ordinal);
    /// <summary>
    /// Matches, in the same order, the non-number ids Parameters yields first; besides enums it
    /// includes the boolean flags and the s.hole text.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = ["sh", "lay", "g.on", "u.c", "c.on", "v.use", "v.src", "v.sh", "s.use", "s.src", "s.hole", "s.nn", "ob.use", "o.pose"];

    public static bool IsNumber(string key) => NumberSet.Contains(key);
    public static bool IsOptional(string key) => OptionalSet.Contains(key);
    public static bool IsInteger(string key) => IntegerSet.Contains(key);

    public static string SetId(string key) => key + SetSuffix;
    /// <summary>
    /// Needs both the suffix and an optional base: "v.Lk.set" is a set id, "p.D.set" is not because
    /// p.D is not optional. SetId itself appends the suffix without checking.
    /// </summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalSet.Contains(id[..^SetSuffix.Length]);
    /// <summary>
    /// Strips .set only when IsSetId holds, so the Field* helpers that call it treat v.Lk.set like
    /// v.Lk, while any other id comes back unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;
    /// <summary>
    /// Anything but "square" counts as round and anything but "zone" as uni: ("square","zone")
    /// gives SZ, an unknown pair gives RU.
    /// </summary>
    public static string StyleOf(string shape, string layout) => (shape == "square" ? "S" : "R") + (layout == "zone" ? "Z" : "U");
    /// <summary>
    /// Only the first letter decides the shape and LayoutOf reads only the last, so the four style
    /// codes round-trip through StyleOf.
    /// </summary>
    public static string ShapeOf(string style) => style.StartsWith('S') ? "square" : "round";
    public static string LayoutOf(string style) => style.EndsWith('Z') ? "zone" : "uni";
    public static IReadOnlyList<string> Members(string style) => [BodyRole];
    public static string RoleName(string role, string style) => "定位盘";
    public static string ShapeName(string shape) => shape == "square" ? "方形" : "圆形";
    public static string LayoutName(string layout) => layout == "zone" ? "分区孔" : "均布孔";
    public static string StyleName(string style) => ShapeName(ShapeOf(style)) + " · " + LayoutName(LayoutOf(style));
    public static string StyleUsage(string style) => ShapeOf(style);

    /// <summary>
    /// Only "bottom" maps to base-down; "top" and any other value give top-down, the two entries of
    /// AllPoses.
    /// </summary>
    public static string PoseKey(string pose) => pose == "bottom" ? "base-down" : "top-down";
    public static IReadOnlyList<string> AllPoses { get; } = ["top-down", "base-down"];

    /// <summary>
    /// Returns a pose at the zero origin whose three direction vectors describe a turn of
    /// rotationDegrees about Z, with a NaN or infinite angle treated as 0. For "bottom" they are
    /// (cos, sin, 0), (-sin, cos, 0) and +Z; for any other pose the second and third are negated, a
    /// half-turn about the first vector that keeps the set right-handed. At 90° bottom gives about
    /// (0,1,0), (-1,0,0), (0,0,1), and top gives (0,1,0), (1,0,0), (0,0,-1).
    /// </summary>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        var radians = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180 : 0;
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        return pose == "bottom"
            ? new CadRigidPose(CadVector3.Zero, new CadVector3(cosine, sine, 0), new CadVector3(-sine, cosine, 0), new CadVector3(0, 0, 1))
            : new CadRigidPose(CadVector3.Zero, new CadVector3(cosine, sine, 0), new CadVector3(sine, -cosine, 0), new CadVector3(0, 0, -1));
    }
    /// <summary>
    /// One preset per style: A is RU, B RZ, C SU, D SZ. The switch helpers below give any id other
    /// than B, C or D the A values, so CreatePreset is the one place that rejects unknown ids.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F24-A", "F24-B", "F24-C", "F24-D"];
    public static IReadOnlyList<string> FamilyAliases { get; } = ["插花定位盘", "插花盘", "插花", "花艺定位盘", "瓶口插花盘", "插花网格", "flower frog", "flower grid lid"];
    public static string PresetName(string presetId) => presetId switch { "F24-B" => "圆形分区", "F24-C" => "方形均布", "F24-D" => "方形分区", _ => "圆形均布" };
    public static string PresetStyle(string presetId) => presetId switch { "F24-B" => "RZ", "F24-C" => "SU", "F24-D" => "SZ", _ => "RU" };
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F24-B" => ["圆形", "分区", "中心大孔"],
        "F24-C" => ["方形", "均布", "九孔"],
        "F24-D" => ["方形", "分区", "大小孔"],
        _ => ["圆形", "均布", "七孔"],
    };
    /// <summary>
    /// Each hole key begins with its preset's style code and a colon; F24-A's RU:C is also the
    /// s.hole default.
    /// </summary>
    public static string PresetHole(string presetId) => presetId switch { "F24-B" => "RZ:Zc", "F24-C" => "SU:r2c2", "F24-D" => "SZ:L-r1c2", _ => "RU:C" };
    public static IReadOnlyList<double> StyleBudget(string style) => [DefaultEnvelopeMaximum, DefaultEnvelopeMaximum, DefaultEnvelopeMaximum];

    /// <summary>
    /// Materializes Parameters into an array during type initialization, reading Fields and the
    /// record key lists declared above. CreatePreset copies defaults from the resulting descriptor
    /// list, and FieldLabel falls back to it.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "插花定位盘",
        "圆形 / 方形 × 均布孔 / 分区孔同一参数体系；带孔盘体承放在瓶口上，可选一体下定位圈限制横向移动，可选孔口 45° 倒角；瓶口支撑、定位圈配合、花茎穿入与安装／取出全过程按理想几何检查；承载、抗倾覆、抗滑、花茎保护与耐水未经实物验证",
        ["garden", "lifestyle"],
        ["flower frog", "flower grid lid"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.flower-frog",
        "Proprietary");

    /// <summary>
    /// Misses return a default tuple whose Id is null, so unknown keys get step 1; .set ids count
    /// as unknown here, since nothing is stripped.
    /// </summary>
    public static double FieldStep(string key)
    {
        var field = Fields.FirstOrDefault(x => x.Id == key);
        return field.Id is null ? 1 : field.Edit.Step;
    }

    /// <summary>
    /// Yields descriptors in a fixed order: the fourteen ChoiceKeys parameters, then each Fields
    /// row as a number followed by its .set flag when Optional is non-null. After that comes, per
    /// record kind, its .st state, a .mat choice defaulting to PETG for pr, as and ev, that kind's
    /// text keys and its hidden fields, and last id.log. For ck that is ck.st, ck.note, ck.fmt,
    /// ck.cond, ck.sig, ck.lk, ck.prev.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("sh", "外形", "round", Shapes.ToArray());
        yield return Choice("lay", "孔位布局", "uni", Layouts.ToArray());
        yield return Flag("g.on", "一体下定位圈", true);
        yield return Flag("u.c", "中心孔（圆形均布）", true);
        yield return Flag("c.on", "孔口倒角", false);
        yield return Flag("v.use", "采用瓶口参考", true);
        yield return Choice("v.src", "瓶口来源", "demo", Sources.ToArray());
        yield return Choice("v.sh", "瓶口形状", "round", VaseShapes.ToArray());
        yield return Flag("s.use", "采用花茎参考", true);
        yield return Choice("s.src", "花茎来源", "demo", Sources.ToArray());
        yield return Text("s.hole", "目标孔", HoleKeyMaximum, "RU:C");
        yield return Choice("s.nn", "加粗段", "none", Nodes.ToArray());
        yield return Flag("ob.use", "采用瓶内障碍", false);
        yield return Choice("o.pose", "输出姿态", "top", Poses.ToArray());
        foreach (var f in Fields)
        {
            // Default, unit, range and step come straight from the row; the Integer and Styles
            // hints are not passed and are read through IsInteger and FieldStyles instead.
            yield return new TemplateParameterDescriptor(
                f.Id, TemplateParameterKind.Number, f.Label, f.Label, new TemplateNumberValue(f.Default),
                f.Unit, f.Minimum, f.Maximum, f.Edit.Step, 4);
            // Matches false as well as true, so any non-null Optional yields a flag right after
            // its number, e.g. v.Lk then v.Lk.set defaulting to true.
            if (f.Optional is { } optionalDefault)
                yield return Flag(SetId(f.Id), f.Label + "（已输入）", optionalDefault);
        }
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            if (MaterialKinds.Contains(kind)) yield return Choice(kind + ".mat", MaterialLabel(kind), "PETG", EvidenceMaterials.ToArray());
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
        }
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    public static string RecordName(string kind) => kind switch { "ck" => "软件检查记录", "pr" => "实际打印记录", "as" => "实物落位／插取记录", _ => "实物使用记录" };
    public static string MaterialLabel(string kind) => kind switch { "pr" => "打印材料", "as" => "落位件材料", _ => "使用件材料" };
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "落位件打印设备",
        "as.proc" => "落位件打印工艺",
        "as.vase" => "花瓶与花茎（型号、状态）",
        "as.cnt" => "落位与插取次数",
        "as.obs" => "落位／插取观察",
        "as.lim" => "限制",
        "ev.dev" => "使用件打印设备",
        "ev.proc" => "使用件打印工艺",
        "ev.flower" => "花材（品种、数量、重量）",
        "ev.place" => "位置（室内／室外、水位）",
        "ev.test" => "测试条件与时长",
        "ev.when" => "测试时间",
        "ev.wobble" => "晃动／倾覆观察",
        "ev.obs" => "其它观察",
        _ => "限制",
    };
    /// <summary>
    /// The switch binds tighter than +, so the record name is followed by the suffix label; the
    /// default arm covers prev.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因",
    };
    private static int HiddenLimit(string suffix) => suffix switch { "fmt" => 8, "sig" => HoleKeyMaximum, "lk" => EvidenceLinkMaximum, _ => EvidenceSnapshotMaximum };

    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F24-A");

    /// <summary>
    /// Each call builds a fresh ordinal-keyed dictionary from every descriptor's default, then
    /// overrides sh, lay, v.sh and s.hole from the preset's style; numeric fields keep their table
    /// defaults whichever preset is chosen. For F24-D (SZ) that gives sh=square, lay=zone,
    /// v.sh=square and s.hole SZ:L-r1c2.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!PresetIds.Contains(presetId)) throw new ArgumentException("未登记的 F24 预设。", nameof(presetId));
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        var style = PresetStyle(presetId);
        values["sh"] = new TemplateEnumValue(ShapeOf(style));
        values["lay"] = new TemplateEnumValue(LayoutOf(style));
        values["v.sh"] = new TemplateEnumValue(ShapeOf(style));
        values["s.hole"] = new TemplateTextValue(PresetHole(presetId));
        return values;
    }

    /// <summary>
    /// Writes the number only for a non-null value but always writes the .set flag, so null marks
    /// the field unset and leaves any earlier number in place: SetOptional(values, "v.Lk", null)
    /// sets only v.Lk.set to false. A key outside OptionalKeys throws before anything is written.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        if (value is { } present) values[key] = new TemplateNumberValue(present);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>
    /// Adds unrec for v.src or s.src only when that key is absent, never replacing a stored value,
    /// and returns the keys it added in that order; an empty list means both were already present.
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        foreach (var key in new[] { "v.src", "s.src" })
            if (!values.ContainsKey(key))
            {
                values[key] = new TemplateEnumValue("unrec");
                filled.Add(key);
            }
        return filled;
    }

    /// <summary>
    /// Falls back in three steps on the base id: the Fields label, then the matching descriptor's
    /// LabelKey (for choices, flags and record fields), then the id itself. So v.Lk.set shows the
    /// v.Lk label, and an unknown id shows itself.
    /// </summary>
    public static string FieldLabel(string id) => Fields.FirstOrDefault(f => f.Id == BaseOf(id)).Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == BaseOf(id))?.LabelKey ?? BaseOf(id);
    public static string FieldUnit(string key) => Fields.FirstOrDefault(f => f.Id == key).Unit ?? "";
    /// <summary>
    /// Like FieldStep this does not strip .set; an unknown key yields NaN bounds, and FieldDefault
    /// below likewise returns NaN, which double.IsNaN detects.
    /// </summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        var field = Fields.FirstOrDefault(x => x.Id == key);
        return field.Id is null ? (double.NaN, double.NaN) : (field.Minimum, field.Maximum);
    }
    public static double FieldDefault(string key)
    {
        var field = Fields.FirstOrDefault(x => x.Id == key);
        return field.Id is null ? double.NaN : field.Default;
    }
    /// <summary>
    /// Strips .set; the first element carries the row's page (shape, mount or check) and the second
    /// its group, and non-number keys get null.
    /// </summary>
    public static (string Step, string Page)? FieldPlace(string key)
    {
        var field = Fields.FirstOrDefault(x => x.Id == BaseOf(key));
        return field.Id is null ? null : (field.Edit.Page, field.Edit.Group);
    }
    /// <summary>
    /// A miss yields a default tuple with null Styles, so choice and record keys apply to every
    /// style; p.R gives SU and SZ.
    /// </summary>
    public static IReadOnlyList<string> FieldStyles(string key) => Fields.FirstOrDefault(x => x.Id == BaseOf(key)).Edit.Styles?.Split(' ') ?? Styles;
    /// <summary>
    /// Strips .set and groups by the text before the first dot: zz.r gives zone, zl.cx geo,
    /// v.Lk.set vase. Keys without a dot such as sh or lay, a leading dot, and unlisted prefixes
    /// like ck all fall to geo.
    /// </summary>
    public static string FieldDependency(string key)
    {
        key = BaseOf(key);
        var family = key.IndexOf('.');
        var head = family > 0 ? key[..family] : key;
        return head switch
        {
            "p" or "g" or "c" or "u" or "zc" or "zo" or "q" or "zl" or "zr" => "geo",
            "zz" => "zone",
            "v" => "vase",
            "s" => "stem",
            "ob" => "obst",
            "o" => "out",
            _ => "geo",
        };
    }

    /// <summary>
    /// Each row gives a condition id, display name and group, then whether the software check
    /// (All), print (Real), placement (Place) and usage (Use) records include it, as ConditionIn
    /// maps kinds to columns. geo.body and the x.* ids are not parameter ids declared in this
    /// class; the other ids match parameters or record fields, which is what lets EvidenceRole
    /// classify them as conditions.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name, string Group, bool All, bool Real, bool Place, bool Use)> RecordConditions { get; } =
    [
        ("geo.body", "定位盘几何", "几何身份", true, true, true, true),
        ("sh", "外形", "外形与孔位", true, true, true, true),
        ("lay", "孔位布局", "外形与孔位", true, true, true, true),
        ("x.holes", "孔位与孔径", "外形与孔位", true, false, true, true),
        ("x.zone", "分区边界", "外形与孔位", true, false, false, false),
        ("p.D", "盘体外径／边长", "盘体与定位圈", true, false, true, true),
        ("p.t", "盘体厚度", "盘体与定位圈", true, false, true, true),
        ("p.R", "方盘外圆角", "盘体与定位圈", true, false, true, true),
        ("g.on", "一体下定位圈", "盘体与定位圈", true, false, true, true),
        ("x.ring", "定位圈外形", "盘体与定位圈", true, false, true, true),
        ("c.on", "孔口倒角", "盘体与定位圈", true, false, true, true),
        ("c.c", "倒角深度", "盘体与定位圈", true, false, true, true),
        ("v.use", "采用瓶口参考", "瓶口", true, false, true, true),
        ("v.src", "瓶口来源", "瓶口", true, false, true, true),
        ("v.sh", "瓶口形状", "瓶口", true, false, true, true),
        ("x.vase", "瓶口尺寸", "瓶口", true, false, true, true),
        ("v.Lk", "瓶颈已知深度", "瓶口", true, false, true, true),
        ("v.dx", "瓶口偏移 X", "瓶口", true, false, true, true),
        ("v.dy", "瓶口偏移 Y", "瓶口", true, false, true, true),
        ("v.rot", "瓶口转角", "瓶口", true, false, true, true),
        ("s.use", "采用花茎参考", "花茎", true, false, true, true),
        ("s.src", "花茎来源", "花茎", true, false, true, true),
        ("s.hole", "目标孔", "花茎", true, false, true, true),
        ("s.d", "花茎直径", "花茎", true, false, true, true),
        ("s.ox", "茎轴偏移 X", "花茎", true, false, true, true),
        ("s.oy", "茎轴偏移 Y", "花茎", true, false, true, true),
        ("s.dep", "盘下插入深度", "花茎", true, false, true, true),
        ("s.L", "花茎已知长度", "花茎", true, false, true, true),
        ("s.nn", "加粗段", "花茎", true, false, true, true),
        ("s.Dn", "加粗段直径", "花茎", true, false, true, true),
        ("s.u0", "加粗段起", "花茎", true, false, true, true),
        ("s.u1", "加粗段止", "花茎", true, false, true, true),
        ("ob.use", "采用瓶内障碍", "瓶内障碍", true, false, true, false),
        ("x.ob", "瓶内障碍范围与偏差", "瓶内障碍", true, false, true, false),
        ("o.pose", "输出姿态", "打印条件", true, true, false, false),
        ("o.rot", "输出转角", "打印条件", true, true, false, false),
        ("pr.mat", "打印材料", "打印条件", false, true, false, false),
        ("pr.dev", "打印设备", "打印条件", false, true, false, false),
        ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", false, true, false, false),
        ("as.mat", "落位件材料", "落位条件", false, false, true, false),
        ("as.dev", "落位件打印设备", "落位条件", false, false, true, false),
        ("as.proc", "落位件打印工艺", "落位条件", false, false, true, false),
        ("as.vase", "花瓶与花茎（型号、状态）", "落位条件", false, false, true, false),
        ("ev.mat", "使用件材料", "使用条件", false, false, false, true),
        ("ev.dev", "使用件打印设备", "使用条件", false, false, false, true),
        ("ev.proc", "使用件打印工艺", "使用条件", false, false, false, true),
        ("ev.flower", "花材（品种、数量、重量）", "使用条件", false, false, false, true),
        ("ev.place", "位置（室内／室外、水位）", "使用条件", false, false, false, true),
        ("ev.test", "测试条件与时长", "使用条件", false, false, false, true),
    ];
    public static bool ConditionIn((string Id, string Name, string Group, bool All, bool Real, bool Place, bool Use) row, string kind) =>
        kind switch { "ck" => row.All, "pr" => row.Real, "as" => row.Place, _ => row.Use };
    /// <summary>
    /// Keeps table order: for pr this is geo.body, sh, lay, o.pose, o.rot, pr.mat, pr.dev, pr.proc.
    /// Any kind other than ck, pr or as reads the Use column via ConditionIn.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        [.. RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Id)];
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["p.t"];

    /// <summary>
    /// Strips .set, then tests in order: condition rows, bookkeeping ids (id.log and each kind's
    /// .st and hidden fields) as Record, RecordContentKeys as Excluded, and anything else as
    /// Geometry. Order matters: pr.dev or ev.flower are record text but also condition rows, so
    /// they come out Condition. ck.note or ev.wobble come out Excluded, and u.d and g.D, with no
    /// row, come out Geometry, as does any unknown id.
    /// </summary>
    public static FlowerFrogEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id);
        if (RecordConditions.Any(c => c.Id == key)) return FlowerFrogEvidenceRole.Condition;
        if (key == "id.log" || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(suffix => key == k + "." + suffix)))
            return FlowerFrogEvidenceRole.Record;
        if (RecordContentKeys.Contains(key)) return FlowerFrogEvidenceRole.Excluded;
        return FlowerFrogEvidenceRole.Geometry;
    }

    /// <summary>
    /// Choice, Flag and Text pass the label into both label positions, so whichever one FieldLabel
    /// reads as LabelKey holds the display text; Text defaults to an empty string, which every
    /// record and hidden field keeps.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), MaxLength: max);
}
