/*
 * Defines the parameter set of a parametric multi-cell container template and builds preset value
 * maps from it. Parameters() yields descriptors in a fixed order, the static Definition captures
 * them once, and CreateDefaults turns that list into an id-to-default dictionary that CreatePreset
 * then edits. Per-cell and per-label ids are composed by Prefix, HeightId, LockOnId, LockId and
 * LabelId, so any code reading these values must build keys through the same helpers. The *Name
 * methods map choice codes to display strings, and the private builders wrap each descriptor kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// 笔筒 F07。
/// </summary>
public static class PenHolderTemplateDefinition
{
    /// <summary>
    /// Only TemplateId, used as the definition id, and LabelTextMaximum, used as the label text
    /// cap, are read inside this class; the rest are only exposed publicly.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const string TemplateId = "containers.pen-holder";
    public const string BodyRole = "body";
    public const double DefaultEnvelopeMaximum = 90;
    public const double MinimumCell = 15;
    public const double LengthTolerance = 0.0005;
    public const double Embed = 0.6;
    public const double RibGap = 1.2;
    public const double RibClearance = 1;
    public const double RibBottom = 1;
    public const double RibTopClearance = 1;
    public const double RibRimClearance = 0.8;
    public const double RibMinimumHeight = 3;
    public const double LabelMargin = 2;
    public const double PadMargin = 2.5;
    public const double PadThickness = 0.8;
    public const double PadSag = 3;
    public const double PadOverlap = 0.4;
    public const double LabelBottom = 4;
    public const double LabelTopClearance = 2;
    public const double LabelRimClearance = 1;
    public const double MinimumTextHeight = 4;
    public const double AutoTextMaximum = 10;
    public const int LabelTextMaximum = 10;
    public const double PatternRatio = 1.15;
    public const double NotchResidual = 4;
    public const double NotchRadius = 6;
    public const double MinimumCavity = 15;
    public const double EllipseCurvatureMargin = 0.3;

    /// <summary>
    /// The order of each list becomes the allowed-value order of the matching Choice descriptor in
    /// Parameters.
    /// </summary>
    public static IReadOnlyList<string> Structures { get; } = new[]
    {
        "S01", "S02", "S03", "S04"
    };

    public static IReadOnlyList<string> Shapes { get; } = new[]
    {
        "circle", "ellipse", "rrect", "hex"
    };

    public static IReadOnlyList<string> Bases { get; } = new[]
    {
        "outer", "inner"
    };

    public static IReadOnlyList<string> Surfaces { get; } = new[]
    {
        "smooth", "ribs"
    };

    public static IReadOnlyList<string> Rims { get; } = new[]
    {
        "none", "round"
    };

    public static IReadOnlyList<string> RowModes { get; } = new[]
    {
        "same", "each"
    };

    public static IReadOnlyList<string> DepthModes { get; } = new[]
    {
        "ratio", "front", "back"
    };

    public static IReadOnlyList<string> LabelModes { get; } = new[]
    {
        "none", "text", "pat", "textpat"
    };

    public static IReadOnlyList<string> LabelLayouts { get; } = new[]
    {
        "row", "col"
    };

    public static IReadOnlyList<string> ReferenceKinds { get; } = new[]
    {
        "none", "pens", "mix3", "step", "tray"
    };

    public static IReadOnlyList<string> PresetIds { get; } = new[]
    {
        "F07-A", "F07-B", "F07-C", "F07-D", "F07-E", "F07-F", "F07-G"
    };

    public static IReadOnlyList<string> PatternIds => TemplatePatternCatalog.Ids;

    /// <summary>
    /// Every target begins with a four-character structure code and dash, which TargetName relies
    /// on when it slices target[4..].
    /// </summary>
    public static IReadOnlyList<string> LabelTargets { get; } = new[]
    {
        "S01-front", "S02-A1", "S02-A2", "S02-A3", "S02-A4", "S02-all",
        "S03-A1", "S03-A2", "S03-A3", "S03-all", "S04-T1"
    };

    /// <summary>单个标识目标的字段顺序。</summary>
    public static IReadOnlyList<string> LabelFields { get; } = new[]
    {
        "mode", "text", "font", "pat", "lay", "hm", "th", "dx", "dz", "gap", "rel"
    };

    /// <summary>
    /// S01 and any unknown code map to an empty prefix, so an id built for them would start with a
    /// dot (HeightId("S01", "A1") gives ".h.A1"); Parameters never builds such ids.
    /// </summary>
    public static string Prefix(string structure) => structure switch
    {
        "S02" => "s2",
        "S03" => "s3",
        "S04" => "s4",
        _ => ""
    };

    /// <summary>
    /// Example: HeightId("S02", "A3") yields "s2.h.A3", the same key Parameters registers and
    /// CreatePreset writes.
    /// </summary>
    public static string HeightId(string structure, string cell) => Prefix(structure) + ".h." + cell;

    public static string LockOnId(string structure, string cell) => Prefix(structure) + ".lkOn." + cell;

    public static string LockId(string structure, string cell) => Prefix(structure) + ".lk." + cell;

    /// <summary>
    /// LabelId("S04-T1", "pat") gives "lab.S04-T1.pat"; the target itself contains a dash, so the
    /// dots keep target and field apart.
    /// </summary>
    public static string LabelId(string target, string field) => "lab." + target + "." + field;

    /// <summary>
    /// Any structure other than S01–S03, including unknown codes, falls through to the S04 list,
    /// whose T1 entry Parameters skips when adding width locks.
    /// </summary>
    public static IReadOnlyList<string> AllCells(string structure) => structure switch
    {
        "S01" => new[] { "A1" },
        "S02" => new[] { "A1", "A2", "A3", "A4" },
        "S03" => new[] { "A1", "A2", "A3", "B1", "B2", "B3" },
        _ => new[] { "B1", "B2", "B3", "T1" }
    };

    /// <summary>
    /// ellipse, rrect and any unknown shape share the "wd" group, while circle and hex each get
    /// their own.
    /// </summary>
    public static string SizeGroup(string shape) => shape switch
    {
        "circle" => "dm",
        "hex" => "s",
        _ => "wd"
    };

    public static string StructureName(string structure) => structure switch
    {
        "S01" => "单筒",
        "S02" => "并排多格",
        "S03" => "前低后高",
        _ => "后筒＋前托盘"
    };

    public static string ShapeName(string shape) => shape switch
    {
        "circle" => "圆形",
        "ellipse" => "椭圆",
        "rrect" => "圆角矩形",
        _ => "正六边形"
    };

    public static string BasisName(string basis) => basis == "inner" ? "按内尺寸" : "按外尺寸";

    /// <summary>
    /// Named targets match first; the rest drop the four-character structure code, so "S03-A2"
    /// becomes "前排 A2 前壁" and "S02-A1" becomes "A1 前壁".
    /// </summary>
    public static string TargetName(string target) => target switch
    {
        "S01-front" => "筒身前侧",
        "S04-T1" => "托盘前壁",
        "S02-all" => "整面前壁（跨格）",
        "S03-all" => "前排整面前壁（跨格）",
        _ when target.StartsWith("S03-", StringComparison.Ordinal) =>
            "前排 " + target[4..] + " 前壁",
        _ => target[4..] + " 前壁"
    };

    /// <summary>
    /// Any mode other than ratio or front, not only back, takes the last branch; structure only
    /// picks the wording.
    /// </summary>
    public static string DepthModeName(string mode, string structure) => mode switch
    {
        "ratio" => "按占比",
        "front" => structure == "S04" ? "锁定托盘净深" : "锁定前排净深",
        _ => structure == "S04" ? "锁定后筒净深" : "锁定后排净深"
    };

    /// <summary>
    /// Unregistered ids are returned unchanged rather than throwing, unlike CreatePreset.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F07-A" => "F07-A 个性圆笔筒",
        "F07-B" => "F07-B 三格分类筒",
        "F07-C" => "F07-C 阶梯文具架",
        "F07-D" => "F07-D 后筒＋前托盘",
        "F07-E" => "F07-E 椭圆竖筋筒",
        "F07-F" => "F07-F 圆角方筒",
        "F07-G" => "F07-G 六角笔筒",
        _ => presetId
    };

    /// <summary>
    /// Built once at type initialization; static initializers run in textual order, so the lists
    /// above are already assigned when Parameters() runs here, and moving this property above them
    /// would make Parameters call ToArray on null. ToList materializes the iterator into a fixed
    /// list.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        ProviderId: "builtin",
        Id: TemplateId,
        Version: 1,
        GeneratorId: "builtin.pen-holder",
        GeneratorVersion: 1,
        ParameterSchemaVersion: 1,
        DisplayNameKey: "笔筒与多格文具架",
        DescriptionKey: "单筒、并排多格、前低后高与后筒＋前托盘；逐格前缘高、共用墙取较高，竖筋、圆润口沿与平面标识区",
        CategoryIds: new[] { "containers", "lifestyle" },
        Tags: new[] { "pen-holder", "pencil-cup", "desk-organizer", "stationery" },
        ResultKind: TemplateResultKind.GeneratedMesh,
        LifecycleState: TemplateLifecycleState.Stable,
        Source: TemplateSourceKind.BuiltIn,
        Parameters: Parameters().ToList(),
        "Pp.Brush.Brand.Surface",
        "template.pen-holder",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// Yields every descriptor in the order the definition exposes them; each id must be unique
    /// because CreateDefaults keys a dictionary on it and would throw on a repeat.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("struct", "结构款式", "S02", Structures.ToArray());
        yield return Choice("shape", "单筒外形", "rrect", Shapes.ToArray());
        yield return Choice("basis", "尺寸依据", "outer", Bases.ToArray());
        yield return Number("W", "外宽", 86, 40, 240);
        yield return Number("D", "外深", 48, 35, 180);
        yield return Number("Dm", "外径 Ø", 65, 35, 140);
        yield return Number("S", "对边距离 S", 60, 35, 140);
        // Inner defaults equal outer defaults minus two default walls (tw 2.4): 86 − 4.8 = 81.2,
        // 48 − 4.8 = 43.2, 65 − 4.8 = 60.2, 60 − 4.8 = 55.2; inner maxima are outer maxima minus
        // two minimum walls, e.g. 240 − 3.2 = 236.8.
        yield return Number("Wi", "内宽", 81.2, 20, 236.8);
        yield return Number("Di", "内深", 43.2, 15, 176.8);
        yield return Number("Dmi", "内径", 60.2, 20, 136.8);
        yield return Number("Si", "内对边", 55.2, 20, 136.8);
        yield return Number("r", "外圆角 r", 8, 2, 40);
        // Default 5.6 is r 8 minus tw 2.4, the same rule CreatePreset applies.
        yield return Number("ri", "内圆角", 5.6, 0, 38);
        yield return Number("tw", "筒壁厚", 2.4, 1.6, 6, step: 0.1);
        yield return Number("tf", "底板厚", 2.4, 1.6, 6, step: 0.1);
        yield return Number("td", "隔板厚", 2, 1.6, 6, step: 0.1);
        yield return Number("H1", "筒高（前缘高）", 82, 20, 160);

        // The first string after the label is the default and the rest are the allowed values, so
        // "3" is both default and one of 2, 3, 4.
        yield return Choice("s2.n", "格数", "3", "2", "3", "4");
        yield return Choice("s2.hm", "高度设置", "each", RowModes.ToArray());
        yield return Number("s2.hs", "同排高度", 70, 20, 160);
        // 逐格前缘高：各格默认值互异（80/70/60/60）。
        foreach (var (cell, height) in new[] { ("A1", 80d), ("A2", 70d), ("A3", 60d), ("A4", 60d) })
        {
            // All four ids are registered regardless of s2.n, so the parameter set does not change
            // shape with the cell count.
            yield return Number(HeightId("S02", cell), cell + " 前缘高", height, 20, 160);
        }

        foreach (var cell in AllCells("S02"))
        {
            yield return Flag(LockOnId("S02", cell), "锁定 " + cell + " 净宽", false);
            // Each lock pairs a boolean switch with a width value; the width keeps three decimals
            // instead of the builder's default two.
            yield return Number(LockId("S02", cell), cell + " 锁定净宽", 25, 15, 230, decimals: 3);
        }

        yield return Choice("s3.nF", "前排格数", "2", "1", "2", "3");
        yield return Choice("s3.nB", "后排格数", "2", "1", "2", "3");
        yield return Choice("s3.hmF", "前排高度设置", "same", RowModes.ToArray());
        yield return Number("s3.hsF", "前排同排高度", 40, 20, 160);
        yield return Choice("s3.hmB", "后排高度设置", "same", RowModes.ToArray());
        yield return Number("s3.hsB", "后排同排高度", 82, 20, 160);
        foreach (var cell in AllCells("S03"))
        {
            // Front-row cells (A*) default to 40 and back-row cells (B*) to 82, matching the
            // s3.hsF and s3.hsB defaults.
            yield return Number(HeightId("S03", cell), cell + " 前缘高", cell[0] == 'A' ? 40 : 82, 20, 160);
        }

        foreach (var cell in AllCells("S03"))
        {
            yield return Flag(LockOnId("S03", cell), "锁定 " + cell + " 净宽", false);
            yield return Number(LockId("S03", cell), cell + " 锁定净宽", 25, 15, 230, decimals: 3);
        }

        yield return Choice("s3.dm", "两排净深的表达", "ratio", DepthModes.ToArray());
        // Percentage parameter: unit "%", step 1 and four decimals are passed positionally.
        yield return Number("s3.pd", "前排占比", 50, 1, 99, "%", 1, 4);
        yield return Number("s3.dl", "锁定净深", 37.6, 15, 170, decimals: 3);

        yield return Choice("s4.nB", "后筒格数", "2", "1", "2", "3");
        yield return Choice("s4.hmB", "后筒高度设置", "same", RowModes.ToArray());
        yield return Number("s4.hsB", "后筒同排高度", 82, 20, 160);
        foreach (var cell in AllCells("S04"))
        {
            // T1 defaults to 30, the B cells to 82 like s4.hsB.
            yield return Number(HeightId("S04", cell), cell + " 前缘高", cell == "T1" ? 30 : 82, 20, 160);
        }

        // T1 is excluded, so S04 gets width locks for B1–B3 only.
        foreach (var cell in AllCells("S04").Where(cell => cell != "T1"))
        {
            yield return Flag(LockOnId("S04", cell), "锁定 " + cell + " 净宽", false);
            yield return Number(LockId("S04", cell), cell + " 锁定净宽", 25, 15, 230, decimals: 3);
        }

        yield return Choice("s4.dm", "两排净深的表达", "back", DepthModes.ToArray());
        yield return Number("s4.pd", "托盘占比", 40.16, 1, 99, "%", 1, 4);
        yield return Number("s4.dl", "锁定净深", 45, 15, 170, decimals: 3);
        yield return Flag("s4.ntOn", "托盘取物缺口", false);
        yield return Number("s4.ntW", "缺口宽", 24, 10, 60);
        yield return Number("s4.ntD", "缺口深", 10, 3, 60);
        yield return Number("s4.ntOff", "缺口偏移", 0, -60, 60);

        yield return Choice("surf", "外表面", "smooth", Surfaces.ToArray());
        yield return Number("ribW", "竖筋宽", 2, 1.2, 4, step: 0.1);
        yield return Number("ribE", "竖筋凸起高度", 0.6, 0.4, 1.2, step: 0.1);
        yield return Number("ribP", "竖筋节距", 6, 4, 12);
        yield return Choice("rim", "口沿", "none", Rims.ToArray());
        yield return Number("rimK", "口沿加厚", 0.6, 0.4, 1.2, step: 0.1);

        // 标识按目标多条，每目标同一套字段；字段键名为 lab.<target>.<field>。
        foreach (var target in LabelTargets)
        {
            // Each of the 11 targets gets the same 11 fields, 121 label descriptors in all; the
            // field names are written out here in LabelFields order rather than read from it, so
            // both must be edited together.
            yield return Choice(LabelId(target, "mode"), "标识内容", "none", LabelModes.ToArray());
            yield return Text(LabelId(target, "text"), "标识文字", "", maximumCharacters: LabelTextMaximum);
            yield return Font(LabelId(target, "font"), "标识字体");
            // "none" is prepended to the catalog ids; the default "star" is only a valid choice if
            // the catalog contains it.
            yield return Choice(LabelId(target, "pat"), "标识图案", "star",
                new[] { "none" }.Concat(PatternIds).ToArray());
            yield return Choice(LabelId(target, "lay"), "图文布局", "row", LabelLayouts.ToArray());
            // Default "auto", allowed values auto and custom.
            yield return Choice(LabelId(target, "hm"), "字高", "auto", "auto", "custom");
            yield return Number(LabelId(target, "th"), "指定字高", 8, 4, 30);
            yield return Number(LabelId(target, "dx"), "水平偏移", 0, -60, 60);
            yield return Number(LabelId(target, "dz"), "竖直偏移", 0, -60, 60);
            yield return Number(LabelId(target, "gap"), "图文间距", 1.5, 0, 10);
            yield return Number(LabelId(target, "rel"), "文字/图案凸起高度", 0.8, 0.4, 1.6, step: 0.1);
        }

        yield return Flag("fitOn", "放入空间检查", false);
        yield return Number("fitW", "空间宽", 100, 20, 400);
        yield return Number("fitD", "空间深", 100, 20, 400);
        yield return Number("fitH", "空间高", 100, 20, 400);
        yield return Choice("refKind", "参考文具", "none", ReferenceKinds.ToArray());
    }

    /// <summary>
    /// Returns a fresh ordinal-keyed dictionary per call, so CreatePreset can replace entries
    /// without touching Definition's descriptor list; ToDictionary throws if two descriptors share
    /// an id.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// F07 代表款：在默认值上只设代表款改动的参数，并派生 S01 单格净尺寸。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = CreateDefaults();
        // These local helpers replace whole entries in values and, inside this method, shadow the
        // class's descriptor builders of the same names.
        void Number(string id, double value) => values[id] = new TemplateNumberValue(value);
        void Enum(string id, string value) => values[id] = new TemplateEnumValue(value);
        void Text(string id, string value) => values[id] = new TemplateTextValue(value);

        // Get casts unchecked, so it may only be called on ids whose entry is a number value; all
        // five derivations below meet that.
        double Get(string id) => ((TemplateNumberValue)values[id]).Value;

        // Each case overrides only what differs from the defaults; parameters of other structures
        // keep their default values.
        switch (presetId)
        {
            case "F07-A": // 单筒圆笔筒：圆口、光身、一面标识与笔筒参考
                Enum("struct", "S01");
                Enum("shape", "circle");
                Number("Dm", 65);
                Number("H1", 82);
                Enum("rim", "round");
                Number("rimK", 0.6);
                Enum("surf", "smooth");
                Enum(LabelId("S01-front", "mode"), "text");
                Text(LabelId("S01-front", "text"), "MIA");
                Enum("refKind", "pens");
                break;
            case "F07-B": // 三格分类筒：前缘高 80/70/60
                Enum("struct", "S02");
                Number("W", 86);
                Number("D", 48);
                Number("r", 8);
                Enum("s2.n", "3");
                Enum("s2.hm", "each");
                Number(HeightId("S02", "A1"), 80);
                Number(HeightId("S02", "A2"), 70);
                Number(HeightId("S02", "A3"), 60);
                Enum("rim", "none");
                Enum("surf", "smooth");
                Enum("refKind", "mix3");
                break;
            case "F07-C": // 前低后高：前排 40、后排 82
                Enum("struct", "S03");
                Number("W", 86);
                Number("D", 82);
                Number("r", 8);
                Enum("s3.nF", "2");
                Enum("s3.nB", "2");
                Enum("s3.hmF", "same");
                Number("s3.hsF", 40);
                Enum("s3.hmB", "same");
                Number("s3.hsB", 82);
                Enum("s3.dm", "ratio");
                Number("s3.pd", 50);
                Enum("rim", "none");
                Enum("surf", "smooth");
                Enum("refKind", "step");
                break;
            case "F07-D": // 后筒＋前托盘
                Enum("struct", "S04");
                Number("W", 86);
                Number("D", 82);
                Number("r", 8);
                Enum("s4.nB", "2");
                Enum("s4.hmB", "same");
                Number("s4.hsB", 82);
                Number(HeightId("S04", "T1"), 30);
                Enum("s4.dm", "back");
                Number("s4.dl", 45);
                Enum("rim", "none");
                Enum("surf", "smooth");
                Enum(LabelId("S04-T1", "mode"), "textpat");
                Text(LabelId("S04-T1", "text"), "文具");
                Enum(LabelId("S04-T1", "pat"), "tools");
                Enum("refKind", "tray");
                break;
            case "F07-E": // 椭圆竖筋筒
                Enum("struct", "S01");
                Enum("shape", "ellipse");
                Number("W", 78);
                Number("D", 56);
                Number("H1", 80);
                Enum("surf", "ribs");
                Enum("rim", "none");
                Enum(LabelId("S01-front", "mode"), "pat");
                Enum(LabelId("S01-front", "pat"), "flower");
                Text(LabelId("S01-front", "text"), "ART");
                Enum("refKind", "pens");
                break;
            case "F07-F": // 圆角方筒
                Enum("struct", "S01");
                Enum("shape", "rrect");
                Number("W", 64);
                Number("D", 64);
                Number("r", 10);
                Number("H1", 84);
                Enum("surf", "ribs");
                Enum("rim", "round");
                Enum("refKind", "pens");
                break;
            case "F07-G": // 六角笔筒
                Enum("struct", "S01");
                Enum("shape", "hex");
                Number("S", 60);
                Number("H1", 80);
                Enum("surf", "smooth");
                Enum("rim", "none");
                Enum(LabelId("S01-front", "mode"), "text");
                Text(LabelId("S01-front", "text"), "ART");
                Enum("refKind", "pens");
                break;
            // Unknown ids throw here, before any derivation, so no partial map is returned.
            default:
                throw new ArgumentException("未登记的 F07 代表款。", nameof(presetId));
        }

        // S01 单格净尺寸派生。
        var wall = ((TemplateNumberValue)values["tw"]).Value;
        // Derivation runs for every preset, not only S01 ones, using tw from the map: F07-F's W 64
        // gives Wi 64 − 4.8 = 59.2. Round6 keeps binary residue from the subtraction out of the
        // stored value.
        Number("Wi", Round6(Get("W") - 2 * wall));
        Number("Di", Round6(Get("D") - 2 * wall));
        Number("Dmi", Round6(Get("Dm") - 2 * wall));
        Number("Si", Round6(Get("S") - 2 * wall));
        // Clamped at zero, so a corner radius below the wall gives ri 0; F07-F's r 10 gives 10 −
        // 2.4 = 7.6.
        Number("ri", Round6(Math.Max(0, Get("r") - wall)));

        return values;
    }

    /// <summary>
    /// AwayFromZero only changes results at an exact midpoint in the seventh decimal; otherwise
    /// this is plain rounding to six places.
    /// </summary>
    private static double Round6(double value) => Math.Round(value, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The label fills both text slots; unit "mm", step 1 and two decimals apply unless a caller
    /// overrides them.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double min,
        double max,
        string unit = "mm",
        double step = 1,
        int decimals = 2) => new(
            id,
            TemplateParameterKind.Number,
            label,
            label,
            new TemplateNumberValue(value),
            unit,
            min,
            max,
            step,
            decimals);

    private static TemplateParameterDescriptor Choice(string id, string label, string value, params string[] choices)
        => new(
            id,
            TemplateParameterKind.Enum,
            label,
            label,
            new TemplateEnumValue(value),
            AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(
            id,
            TemplateParameterKind.Boolean,
            label,
            label,
            new TemplateBooleanValue(value));

    /// <summary>
    /// Default value and character limit vary per call; the other positional arguments are
    /// constants shared with Font except the final flag, which is true here.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int maximumCharacters)
        => new(
            id,
            TemplateParameterKind.Text,
            label,
            label,
            new TemplateTextValue(value),
            null,
            null,
            null,
            null,
            1,
            null,
            maximumCharacters,
            false,
            false,
            true,
            null,
            null,
            null,
            null,
            true,
            true);

    /// <summary>
    /// Same argument layout as Text, but with a fixed empty default, a 512-character limit, its own
    /// second text instead of the label, and the final flag false.
    /// </summary>
    private static TemplateParameterDescriptor Font(string id, string label)
        => new(
            id,
            TemplateParameterKind.Text,
            label,
            "由宿主解析真实字体字面",
            new TemplateTextValue(""),
            null,
            null,
            null,
            null,
            1,
            null,
            512,
            false,
            false,
            true,
            null,
            null,
            null,
            null,
            true,
            false);
}
