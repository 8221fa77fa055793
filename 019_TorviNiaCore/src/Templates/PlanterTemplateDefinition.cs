/*
 * Holds the static catalogue for the garden.planter template: the Fields table of numeric
 * parameters, the choice lists, the evidence-record layout and the preset overrides. Parameters()
 * turns these into descriptors for Definition, and CreatePreset copies every descriptor default
 * into a new dictionary. SetOptional and FillMissingSources then edit such a dictionary in place.
 * Lookups such as FieldLabel, FieldRange, FieldPlace and FieldStyles read the same Fields table,
 * and most of them first map a ".set" companion id back to its base key. RecordConditions and
 * EvidenceRole sort every id into condition, record, excluded content or geometry for evidence
 * snapshots.
 */
using System.Collections;
using System.Numerics;
using System.Runtime.InteropServices;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates
{
    /// <summary>花盆与底托（garden.planter）模板定义：参数、代表款、输出姿态与证据记录字段。</summary>
    public static class PlanterTemplateDefinition
    {
        /// <summary>
        /// LayoutPolicyVersion is passed into Definition along with TemplateId and GeneratorId, so
        /// changing any of these changes what Definition reports.
        /// </summary>
        public const int LayoutPolicyVersion = 1;
        public const int GeometryVersion = 1;
        public const int EvidenceFormat = 1;
        public const int CheckRuleVersion = 1;
        public const string TemplateId = "garden.planter";
        public const string GeneratorId = "builtin.planter";
        /// <summary>
        /// PotRole and TrayRole are the role names used by Members, RoleName, PoseParameter and
        /// PosesFor. TrayRole is also the place text of the t.* fields and the value
        /// FieldDependency returns for t.* keys.
        /// </summary>
        public const string PotRole = "pot";
        public const string TrayRole = "tray";
        /// <summary>
        /// Appended by SetId to make the boolean companion of an optional field. IsSetId and BaseOf
        /// strip it back off, so a key must not already end with it.
        /// </summary>
        public const string SetSuffix = ".set";
        public const double DefaultEnvelopeMaximum = 90;
        public const double NumericEpsilon = 0.0000001;
        public const double NearTolerance = 0.01;
        public const double WallMinimum = 1.2;
        public const double BottomMinimum = 1.2;
        public const double WebMinimum = 1;
        public const double HoleMinimum = 2;
        public const double FootMinimum = 2;
        public const double GapTight = 0.5;
        public const double ExitMargin = 2;
        public const int CircleSegments = 96;
        public const int HoleSegments = 24;
        public const int CornerSegmentsPer90 = 12;
        public const int RingHoleMaximum = 24;
        public const int GridMaximum = 7;
        /// <summary>
        /// EvidenceTextMaximum caps each visible record text. EvidenceSnapshotMaximum caps the cond
        /// and prev hidden texts and id.log. EvidenceLinkMaximum caps the lk hidden text (see
        /// HiddenLimit).
        /// </summary>
        public const int EvidenceTextMaximum = 500;
        public const int EvidenceSnapshotMaximum = 8000;
        public const int EvidenceLinkMaximum = 1200;
        public const int IdentityLogMaximum = 8;
        // key, label, unit, default, minimum, maximum, default set-state, (step, group, place, fit styles, integer)
        private static readonly (string Id, string Label, string Unit, double Default, double Minimum, double Maximum, bool? SetDefault, (double Step, string Group, string Place, string FitStyles, bool Integer) Meta)[] Fields =
        {
            ("p.D", "内径", "mm", 58, 10, 600, null, (1, "shape", "main", "S01", false)),
            ("p.Dt", "口部内径", "mm", 64, 10, 600, null, (1, "shape", "main", "S02", false)),
            ("p.Db", "内底直径", "mm", 46, 5, 600, null, (1, "shape", "main", "S02", false)),
            ("p.L", "内长", "mm", 54, 10, 600, null, (1, "shape", "main", "S03", false)),
            ("p.W", "内宽", "mm", 54, 10, 600, null, (1, "shape", "main", "S03", false)),
            ("p.R", "内圆角", "mm", 3, 0, 300, null, (0.5, "shape", "main", "S03", false)),
            ("p.H", "内深 Hi", "mm", 60, 5, 600, null, (1, "shape", "main", "S01 S02 S03", false)),
            ("p.t", "壁厚", "mm", 2, 0.6, 20, null, (0.1, "shape", "main", "S01 S02 S03", false)),
            ("p.tb", "底厚 tb", "mm", 2.4, 0.6, 20, null, (0.1, "shape", "main", "S01 S02 S03", false)),
            ("f.e", "支脚高 e", "mm", 4, 0, 100, null, (1, "shape", "foot", "S01 S02 S03", false)),
            ("f.n", "支脚数", "只", 3, 3, 8, null, (1, "shape", "foot", "S01 S02", true)),
            ("f.a", "脚尺寸 a", "mm", 6, 1, 100, null, (1, "shape", "foot", "S01 S02 S03", false)),
            ("f.b", "脚尺寸 b", "mm", 6, 1, 100, null, (1, "shape", "foot", "S01 S02 S03", false)),
            ("f.in", "脚心内缩", "mm", 6, 0, 300, null, (1, "shape", "foot", "S01 S02 S03", false)),
            ("f.a0", "支脚起始角", "°", 0, -180, 180, null, (1, "shape", "foot", "S01 S02", false)),
            ("f.c", "脚底切角", "mm", 0, 0, 50, null, (0.1, "shape", "foot", "S01 S02 S03", false)),
            ("d.dh", "孔径", "mm", 4, 0.5, 100, null, (0.1, "drain", "hole", "S01 S02 S03", false)),
            ("d.N", "环孔数", "个", 6, 1, 24, null, (1, "drain", "hole", "S01 S02", true)),
            ("d.Rr", "环半径", "mm", 18, 0, 300, null, (1, "drain", "hole", "S01 S02", false)),
            ("d.a0", "环孔起始角 θ0", "°", 0, -180, 180, null, (1, "drain", "hole", "S01 S02", false)),
            ("d.nx", "列数 Nx", "列", 3, 1, 7, null, (1, "drain", "hole", "S03", true)),
            ("d.ny", "行数 Ny", "行", 3, 1, 7, null, (1, "drain", "hole", "S03", true)),
            ("d.px", "列距 px", "mm", 14, 0.5, 300, null, (1, "drain", "hole", "S03", false)),
            ("d.py", "行距 py", "mm", 14, 0.5, 300, null, (1, "drain", "hole", "S03", false)),
            ("t.g", "单侧间隙 g", "mm", 1.2, -5, 20, null, (0.1, "drain", TrayRole, "S01 S02 S03", false)),
            ("t.D", "托内径", "mm", 76, 10, 600, null, (1, "drain", TrayRole, "S04", false)),
            ("t.L", "托内长", "mm", 70, 10, 600, null, (1, "drain", TrayRole, "S04", false)),
            ("t.W", "托内宽", "mm", 60, 10, 600, null, (1, "drain", TrayRole, "S04", false)),
            ("t.R", "托内圆角", "mm", 6, 0, 300, null, (1, "drain", TrayRole, "S04", false)),
            ("t.Ht", "托内深 Ht", "mm", 10, 1, 300, null, (1, "drain", TrayRole, "S01 S02 S03 S04", false)),
            ("t.w", "托壁厚", "mm", 2, 0.6, 20, null, (0.1, "drain", TrayRole, "S01 S02 S03 S04", false)),
            ("t.tt", "托底厚 tt", "mm", 2.4, 0.6, 20, null, (0.1, "drain", TrayRole, "S01 S02 S03 S04", false)),
            ("w.h", "工作水位 h", "mm", 3, 0, 300, null, (0.1, "drain", "water", "S01 S02 S03 S04", false)),
            ("r.D", "目标外径", "mm", 70, 1, 600, null, (1, "drain", "ref", "S04", false)),
            ("r.L", "目标外长", "mm", 58, 1, 600, null, (1, "drain", "ref", "S04", false)),
            ("r.W", "目标外宽", "mm", 58, 1, 600, null, (1, "drain", "ref", "S04", false)),
            ("r.R", "目标外圆角", "mm", 0, 0, 300, null, (0.5, "drain", "ref", "S04", false)),
            ("r.hz", "轮廓有效高度", "mm", 12, 0, 600, false, (1, "drain", "ref", "S04", false))
        };
        /// <summary>
        /// Ordinal sets built once from the Fields table. In that table only f.n, d.N, d.nx and
        /// d.ny are flagged integer, and only r.hz has a non-null set-default, so OptionalSet holds
        /// r.hz alone.
        /// </summary>
        private static readonly HashSet<string> IntegerSet = new(Fields.Where(f => f.Meta.Integer).Select(f => f.Id), StringComparer.Ordinal);
        private static readonly HashSet<string> OptionalSet = new(Fields.Where(f => f.SetDefault is not null).Select(f => f.Id), StringComparer.Ordinal);
        public static IReadOnlyList<string> Styles  { get; } = new[] { "S01", "S02", "S03", "S04" };
        public static IReadOnlyList<string> RoundHoleArrays  { get; } = new[] { "center", "ring" };
        public static IReadOnlyList<string> SquareHoleArrays  { get; } = new[] { "center", "grid" };
        public static IReadOnlyList<string> TrayShapes  { get; } = new[] { "round", "rrect" };
        /// <summary>
        /// Sources includes unrec, which FillMissingSources writes for values that lack r.src.
        /// SelectableSources leaves unrec out, while the r.src choice in Parameters offers all
        /// four.
        /// </summary>
        public static IReadOnlyList<string> Sources  { get; } = new[] { "demo", "user", "meas", "unrec" };
        public static IReadOnlyList<string> SelectableSources  { get; } = new[] { "demo", "user", "meas" };
        public static IReadOnlyList<string> PotPoses  { get; } = new[] { "up", "up45" };
        public static IReadOnlyList<string> TrayPoses  { get; } = new[] { "down", "down45" };
        public static IReadOnlyList<string> EvidenceStates  { get; } = new[] { "none", "rec" };
        public static IReadOnlyList<string> EvidenceMaterials  { get; } = new[] { "PLA", "PETG", "ASA", "other" };
        /// <summary>
        /// The order here fixes the order of the evidence descriptors in Parameters. MaterialKinds
        /// leaves out ck, so the check record gets no material choice.
        /// </summary>
        public static IReadOnlyList<string> EvidenceKinds  { get; } = new[] { "ck", "pr", "as", "ev" };
        public static IReadOnlyList<string> MaterialKinds  { get; } = new[] { "pr", "as", "ev" };
        /// <summary>
        /// Every key is prefixed by its record kind, and Parameters assigns each one to a kind by
        /// matching that prefix.
        /// </summary>
        public static IReadOnlyList<string> RecordTextKeys { get; } = new[]
        {
            "ck.note",
            "pr.dev",
            "pr.proc",
            "pr.obs",
            "as.dev",
            "as.proc",
            "as.cnt",
            "as.obs",
            "as.lim",
            "ev.dev",
            "ev.proc",
            "ev.plant",
            "ev.place",
            "ev.test",
            "ev.when",
            "ev.drain",
            "ev.leak",
            "ev.obs",
            "ev.lim"
        };
        /// <summary>
        /// A subset of RecordTextKeys. EvidenceRole marks these keys Excluded unless they also
        /// appear in RecordConditions.
        /// </summary>
        public static IReadOnlyList<string> RecordContentKeys { get; } = new[]
        {
            "ck.note",
            "pr.obs",
            "as.cnt",
            "as.obs",
            "as.lim",
            "ev.when",
            "ev.drain",
            "ev.leak",
            "ev.obs",
            "ev.lim"
        };
        /// <summary>
        /// Parameters appends each suffix to every evidence kind, giving ids such as pr.fmt or
        /// ev.prev.
        /// </summary>
        public static IReadOnlyList<string> RecordHiddenSuffixes  { get; } = new[] { "fmt", "cond", "sig", "lk", "prev" };
        /// <summary>
        /// These three lists keep the row order of Fields.
        /// </summary>
        public static IReadOnlyList<string> NumberKeys  { get; } = [.. Fields.Select(f => f.Id)];
        public static IReadOnlyList<string> IntegerKeys  { get; } = [.. Fields.Where(f => f.Meta.Integer).Select(f => f.Id)];
        public static IReadOnlyList<string> OptionalKeys  { get; } = [.. Fields.Where(f => f.SetDefault is not null).Select(f => f.Id)];
        /// <summary>
        /// Lists the enum and boolean ids that Parameters emits first, in the same order. d.on,
        /// w.use and r.use are flags, not enums.
        /// </summary>
        public static IReadOnlyList<string> ChoiceKeys  { get; } = new[] { "style", "d.on", "d.pr", "d.ps", "t.sh", "w.use", "r.use", "r.sh", "r.src", "o.pp", "o.pt" };
        public static IReadOnlyList<string> RingKeys  { get; } = new[] { "d.N", "d.Rr", "d.a0" };
        public static IReadOnlyList<string> GridKeys  { get; } = new[] { "d.nx", "d.ny", "d.px", "d.py" };
        public static bool IsInteger(string key)  => IntegerSet.Contains(key);
        public static bool IsOptional(string key)  => OptionalSet.Contains(key);
        public static string SetId(string key)  => key + SetSuffix;
        /// <summary>
        /// Example: "r.hz.set" gives true. "p.D.set" gives false because p.D is not optional, and
        /// so BaseOf leaves it unchanged.
        /// </summary>
        public static bool IsSetId(string id)  => id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);
        public static string BaseOf(string id)  => IsSetId(id) ? id[..^SetSuffix.Length] : id;
        /// <summary>
        /// S04 is tray only; every other style string, including an unknown one, yields pot and
        /// tray.
        /// </summary>
        public static IReadOnlyList<string> Members(string style)  => style == "S04" ? new[] { TrayRole } : new[] { PotRole, TrayRole };
        /// <summary>
        /// Any role other than PotRole gets a tray name, and the tray is named as standalone only
        /// under S04.
        /// </summary>
        public static string RoleName(string role, string style)  => role == PotRole ? "花盆" : (style == "S04" ? "独立托盘" : "底托");
        /// <summary>
        /// Each of these style switches falls back to the S01 answer for any unlisted style.
        /// </summary>
        public static string StyleName(string style)  => style switch { "S02" => "锥形", "S03" => "方盆", "S04" => "独立托盘", _ => "直筒" };
        public static string StyleLabel(string style)  => style switch { "S02" => "锥形圆盆", "S03" => "圆角方盆", "S04" => "独立托盘", _ => "直筒圆盆" };
        public static string StyleUsage(string style)  => style switch { "S02" => "cone", "S03" => "square", "S04" => TrayRole, _ => "cylinder" };
        public static bool IsRound(string style)  => style is "S01" or "S02";
        /// <summary>
        /// Only up45 and down45 map to the diagonal key; any other pose, known or not, maps to
        /// base-down. Both results are listed in AllPoses.
        /// </summary>
        public static string PoseKey(string pose)  => pose is "up45" or "down45" ? "base-down-diag" : "base-down";
        public static IReadOnlyList<string> AllPoses  { get; } = new[] { "base-down", "base-down-diag" };
        /// <summary>
        /// Any role other than PotRole is treated as the tray.
        /// </summary>
        public static string PoseParameter(string role)  => role == PotRole ? "o.pp" : "o.pt";
        public static IReadOnlyList<string> PosesFor(string role)  => role == PotRole ? PotPoses : TrayPoses;
        /// <summary>输出姿态对应的刚体位姿：up45 / down45 绕 Z 轴旋转 45°，其余为恒等。</summary>
        public static CadRigidPose PoseFrame(string pose)  => pose is "up45" or "down45"
            ? new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(Math.Sqrt(0.5), Math.Sqrt(0.5), 0),
                new CadVector3(-Math.Sqrt(0.5), Math.Sqrt(0.5), 0),
                new CadVector3(0, 0, 1)
            )
            : CadRigidPose.Identity;
        public static IReadOnlyList<string> PresetIds  { get; } = new[] { "F22-A", "F22-B", "F22-C", "F22-D" };
        public static IReadOnlyList<string> FamilyAliases  { get; } = new[] { "花盆与底托", "花盆", "盆栽花盆", "花盆托盘", "接水托", "底托", "planter", PotRole, "saucer" };
        /// <summary>
        /// PresetName, PresetStyle and PresetAliases fall back to the F22-A answer for an unlisted
        /// id. PresetUsage chains through StyleUsage; for example, F22-D gives S04, which gives
        /// "tray".
        /// </summary>
        public static string PresetName(string presetId)  => presetId switch { "F22-B" => "F22-B 锥形圆盆", "F22-C" => "F22-C 圆角方盆", "F22-D" => "F22-D 独立圆托", _ => "F22-A 直筒圆盆" };
        public static string PresetStyle(string presetId)  => presetId switch { "F22-B" => "S02", "F22-C" => "S03", "F22-D" => "S04", _ => "S01" };
        public static string PresetUsage(string presetId)  => StyleUsage(PresetStyle(presetId));
        public static IReadOnlyList<string> PresetAliases(string presetId)  => presetId switch { "F22-B" => new[] { "锥形", "上大下小", "圆盆", PotRole }, "F22-C" => new[] { "方盆", "方形花盆", "圆角方盆" }, "F22-D" => new[] { "托盘", "接水托", "saucer", "花盆托盘" }, _ => new[] { "直筒", "圆盆", "盆栽花盆", "planter" } };
        /// <summary>
        /// Built during type initialisation, and the spread enumerates Parameters() at once. Every
        /// static list that Parameters reads (Fields, Styles, EvidenceKinds, RecordTextKeys,
        /// RecordHiddenSuffixes and the others) is declared above. Moving this property above any
        /// of them would hand Parameters a null list during initialisation.
        /// </summary>
        public static ParametricTemplateDefinition Definition  { get; } = new(
            "builtin", TemplateId, 1, GeneratorId, LayoutPolicyVersion, 1, "花盆与底托",
            "直筒、锥形、方盆与独立托盘四款同一参数体系；真实盆腔、贯通排水孔、与盆底真实求并的一体支脚，底托按托壁高度内最大真实截面偏置推导；落座接触、竖直放入路径、排水连通与集水容量按真实几何检查；配合放取、承托、排水、防漏与耐候未经实物验证",
            new[] { "garden", "lifestyle" }, new[] { "planter", PotRole, "saucer" },
            TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn, [.. Parameters()], "Pp.Brush.Brand.Surface", "template.planter", "Proprietary", null, null, true);
        /// <summary>
        /// FirstOrDefault on the tuple array returns a default tuple with a null Id when nothing
        /// matches, so the Id pattern detects a missing key. Choice and text ids therefore get a
        /// step of 1.
        /// </summary>
        public static double FieldStep(string key) => Fields.FirstOrDefault(f => f.Id == key) is { Id: not null } f ? f.Meta.Step : 1;
        /// <summary>
        /// Emits the descriptors in a fixed order. First come the eleven choice and flag
        /// parameters. Then each Fields row appears, followed at once by its ".set" flag if it has
        /// one. Then, for each evidence kind, come its state, its material, its text fields and its
        /// five hidden texts. The last descriptor is id.log.
        /// </summary>
        private static IEnumerable<TemplateParameterDescriptor> Parameters()
        {
            yield return Choice("style", "款式", "S01", Styles.ToArray());
            yield return Flag("d.on", "排水孔", true);
            yield return Choice("d.pr", "圆盆孔阵列", "ring", RoundHoleArrays.ToArray());
            yield return Choice("d.ps", "方盆孔阵列", "grid", SquareHoleArrays.ToArray());
            yield return Choice("t.sh", "托盘形状", "round", TrayShapes.ToArray());
            yield return Flag("w.use", "采用工作水位", true);
            yield return Flag("r.use", "采用目标花盆参考", false);
            yield return Choice("r.sh", "目标花盆轮廓", "round", TrayShapes.ToArray());
            yield return Choice("r.src", "目标花盆来源", "demo", Sources.ToArray());
            yield return Choice("o.pp", "花盆输出姿态", "up", PotPoses.ToArray());
            yield return Choice("o.pt", "底托输出姿态", "down", TrayPoses.ToArray());
            foreach (var f in Fields)
            {
                // Integer rows wrap the default cast to int. They differ from number rows only in
                // kind, value type and one positional argument that is 0 here and 4 for numbers.
                if (f.Meta.Integer)
                    yield return new TemplateParameterDescriptor(f.Id, TemplateParameterKind.WholeNumber, f.Label, f.Label,
                        new TemplateIntegerValue((int)f.Default), f.Unit, f.Minimum, f.Maximum, f.Meta.Step, 0, default, null, true, false, true, null, null, default, default, true, false);
                else
                    yield return new TemplateParameterDescriptor(f.Id, TemplateParameterKind.Number, f.Label, f.Label,
                        new TemplateNumberValue(f.Default), f.Unit, f.Minimum, f.Maximum, f.Meta.Step, 4, default, null, true, false, true, null, null, default, default, true, false);
                // The flag's default is the row's set-default. For r.hz that is false, so the
                // value starts as not entered.
                if (f.SetDefault is { } s)
                    yield return Flag(SetId(f.Id), f.Label + "（已输入）", s);
            }
            foreach (var kind in EvidenceKinds)
            {
                yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
                // Every material choice defaults to PETG, and the label is chosen by kind.
                if (MaterialKinds.Contains(kind)) yield return Choice(kind + ".mat", kind switch { "pr" => "打印材料", "as" => "配合件材料", _ => "用途件材料" }, "PETG", EvidenceMaterials.ToArray());
                // Example: kind "pr" picks pr.dev, pr.proc and pr.obs, while "ck" picks only
                // ck.note.
                foreach (var k in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))) yield return Text(k, RecordFieldLabel(k), EvidenceTextMaximum);
                // Limits come from HiddenLimit: fmt allows 8, sig 64, lk 1200, and cond and prev
                // 8000.
                foreach (var hid in RecordHiddenSuffixes) yield return Text(kind + "." + hid, HiddenLabel(RecordName(kind), hid), HiddenLimit(hid));
            }
            yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
        }
        /// <summary>
        /// Any kind other than ck, pr or as gets the usage-record name.
        /// </summary>
        public static string RecordName(string kind) => kind switch { "ck" => "软件检查记录", "pr" => "实际打印记录", "as" => "实物配合／放取记录", _ => "实物排水／防漏／用途记录" };
        /// <summary>
        /// The fallback label "限制" also covers ev.lim, which shares its text with as.lim.
        /// </summary>
        private static string RecordFieldLabel(string key) => key switch
        {
            "ck.note" => "检查说明",
            "pr.dev" => "打印设备",
            "pr.proc" => "打印工艺",
            "pr.obs" => "打印观察",
            "as.dev" => "配合件打印设备",
            "as.proc" => "配合件打印工艺",
            "as.cnt" => "放取次数",
            "as.obs" => "放取观察",
            "as.lim" => "限制",
            "ev.dev" => "用途件打印设备",
            "ev.proc" => "用途件打印工艺",
            "ev.plant" => "植物与土",
            "ev.place" => "摆放位置",
            "ev.test" => "浇水与测试条件",
            "ev.when" => "测试时间",
            "ev.drain" => "排水／积水观察",
            "ev.leak" => "防漏观察",
            "ev.obs" => "其它观察",
            _ => "限制"
        };
        /// <summary>
        /// The outer switch has only a discard arm, so the result is the record name followed by
        /// the inner suffix label. Any suffix other than the four listed, prev among them, gets the
        /// previous-link label.
        /// </summary>
        private static string HiddenLabel(string record, string suffix) => record + suffix switch { _ => suffix switch { "fmt" => "快照格式", "cond" => "链接时的条件快照", "sig" => "条件快照散列", "lk" => "链接信息", _ => "上一次链接的状态与原因" } };
        /// <summary>
        /// Suffixes other than fmt, sig and lk, that is cond and prev, get the snapshot limit.
        /// </summary>
        private static int HiddenLimit(string suffix) => suffix switch { "fmt" => 8, "sig" => 64, "lk" => EvidenceLinkMaximum, _ => EvidenceSnapshotMaximum };
        public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F22-A");
        /// <summary>
        /// Throws for an id not in PresetIds. Otherwise it returns a new dictionary holding every
        /// descriptor's default, with the preset's style and overrides applied. F22-A and F22-D
        /// differ from the plain defaults only in style.
        /// </summary>
        public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
        {
            if (!PresetIds.Contains(presetId)) throw new ArgumentException("未登记的 F22 代表款。", nameof(presetId));
            // ToDictionary throws on a repeated key, so descriptor ids must stay unique or every
            // preset call fails here.
            var defaults = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
            defaults["style"] = new TemplateEnumValue(PresetStyle(presetId));
            switch (presetId)
            {
                case "F22-B":
                    // F22-B only narrows the ring radius from 18 to 12. F22-C lowers the inner
                    // depth from 60 to 55 and moves the foot inset from 6 to 8.
                    defaults["d.Rr"] = new TemplateNumberValue(12);
                    break;
                case "F22-C":
                    defaults["p.H"] = new TemplateNumberValue(55);
                    defaults["f.in"] = new TemplateNumberValue(8);
                    break;
            }
            return defaults;
        }
        /// <summary>
        /// Only keys in OptionalSet are accepted. A non-null value writes the number and sets the
        /// ".set" flag true. A null value leaves any stored number as it is and only sets the flag
        /// false. The number is not checked against FieldRange.
        /// </summary>
        public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
            if (value is { } number) values[key] = new TemplateNumberValue(number);
            values[SetId(key)] = new TemplateBooleanValue(value is not null);
        }
        /// <summary>缺少 r.src 时补写为 unrec 并返回 true；已有时不改动并返回 false。</summary>
        public static bool FillMissingSources(IDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            // Only presence is tested, so any existing value, whatever its kind, is left as it is.
            if (values.ContainsKey("r.src")) return false;
            values["r.src"] = new TemplateEnumValue("unrec");
            return true;
        }
        /// <summary>
        /// The ".set" suffix is stripped first, so "r.hz.set" returns the r.hz field label rather
        /// than its "（已输入）" flag label. Non-field ids fall back to the descriptor's LabelKey and
        /// then to the base id itself.
        /// </summary>
        public static string FieldLabel(string id)  => Fields.FirstOrDefault(f => f.Id == BaseOf(id)).Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == BaseOf(id))?.LabelKey ?? BaseOf(id);
        /// <summary>
        /// No BaseOf here, so a ".set" id or a choice id returns an empty unit.
        /// </summary>
        public static string FieldUnit(string key) => Fields.FirstOrDefault(f => f.Id == key).Unit ?? "";
        /// <summary>
        /// Unknown keys, including ".set" ids because no suffix stripping happens here, return a
        /// NaN pair rather than throwing.
        /// </summary>
        public static (double Minimum, double Maximum) FieldRange(string key)
            => Fields.FirstOrDefault(x => x.Id == key) is var r && r.Id is not null ? (r.Minimum, r.Maximum) : (double.NaN, double.NaN);
        /// <summary>
        /// Example: "t.g" gives ("drain", "tray"). Non-field ids give null.
        /// </summary>
        public static (string Group, string Place)? FieldPlace(string key) => Fields.FirstOrDefault(x => x.Id == BaseOf(key)) is { Id: not null } r ? (r.Meta.Group, r.Meta.Place) : null;
        /// <summary>
        /// FitStyles is split on single spaces, so "S01 S02" gives two styles. Ids not in Fields,
        /// such as style or d.on, apply to all four styles.
        /// </summary>
        public static IReadOnlyList<string> FieldStyles(string key) => Fields.FirstOrDefault(x => x.Id == BaseOf(key)) is { Id: not null } r ? r.Meta.FitStyles.Split(' ') : Styles;
        /// <summary>
        /// Example: w.h gives water, r.hz gives refH, r.D gives ref, t.sh gives tray. Every other
        /// key, including choice ids such as style, d.on or o.pt, falls to pot.
        /// </summary>
        public static string FieldDependency(string key)
        {
            key = BaseOf(key);
            if (key == "w.h") return "water";
            if (key == "r.hz") return "refH";
            return key.StartsWith("r.", StringComparison.Ordinal) ? "ref" : key.StartsWith("t.", StringComparison.Ordinal) ? TrayRole : PotRole;
        }
        /// <summary>
        /// Each row's four flags say whether the check, print, fit and usage records snapshot that
        /// key. geo.pot, geo.tray and x.fit are not parameters of Definition. Some labels differ
        /// from the parameter labels; for example, d.nx is labelled without "Nx".
        /// </summary>
        public static IReadOnlyList<(string Key, string Label, string Group, bool InCheck, bool InPreview, bool InFit, bool InUsage)> RecordConditions { get; } = new (string Key, string Label, string Group, bool InCheck, bool InPreview, bool InFit, bool InUsage)[]
        {
            ("geo.pot", "花盆几何", "几何身份", true, true, false, true),
            ("geo.tray", "底托几何", "几何身份", true, true, true, true),
            ("style", "款式", "款式与尺寸", true, true, true, true),
            ("p.D", "内径", "花盆尺寸", true, true, true, true),
            ("p.Dt", "口部内径", "花盆尺寸", true, true, true, true),
            ("p.Db", "内底直径", "花盆尺寸", true, true, true, true),
            ("p.L", "内长", "花盆尺寸", true, true, true, true),
            ("p.W", "内宽", "花盆尺寸", true, true, true, true),
            ("p.R", "内圆角", "花盆尺寸", true, true, true, true),
            ("p.H", "内深 Hi", "花盆尺寸", true, true, false, true),
            ("p.t", "壁厚", "花盆尺寸", true, true, true, true),
            ("p.tb", "底厚 tb", "花盆尺寸", true, true, true, true),
            ("f.e", "支脚高 e", "支脚与放置基准", true, true, true, true),
            ("f.n", "支脚数", "支脚与放置基准", true, true, true, true),
            ("f.a", "脚尺寸 a", "支脚与放置基准", true, true, true, true),
            ("f.b", "脚尺寸 b", "支脚与放置基准", true, true, true, true),
            ("f.in", "脚心内缩", "支脚与放置基准", true, true, true, true),
            ("f.a0", "支脚起始角", "支脚与放置基准", true, true, true, true),
            ("f.c", "脚底切角", "支脚与放置基准", true, true, true, true),
            ("d.on", "排水孔", "孔与通道", true, true, false, true),
            ("d.pr", "圆盆孔阵列", "孔与通道", true, true, false, true),
            ("d.ps", "方盆孔阵列", "孔与通道", true, true, false, true),
            ("d.dh", "孔径", "孔与通道", true, true, false, true),
            ("d.N", "环孔数", "孔与通道", true, true, false, true),
            ("d.Rr", "环半径", "孔与通道", true, true, false, true),
            ("d.a0", "环孔起始角", "孔与通道", true, true, false, true),
            ("d.nx", "列数", "孔与通道", true, true, false, true),
            ("d.ny", "行数", "孔与通道", true, true, false, true),
            ("d.px", "列距", "孔与通道", true, true, false, true),
            ("d.py", "行距", "孔与通道", true, true, false, true),
            ("x.fit", "花盆配托外形摘要", "配合", true, false, true, true),
            ("t.g", "单侧间隙 g", "底托", true, true, true, true),
            ("t.sh", "托盘形状", "底托", true, true, true, true),
            ("t.D", "托内径", "底托", true, true, true, true),
            ("t.L", "托内长", "底托", true, true, true, true),
            ("t.W", "托内宽", "底托", true, true, true, true),
            ("t.R", "托内圆角", "底托", true, true, true, true),
            ("t.Ht", "托内深 Ht", "底托", true, true, true, true),
            ("t.w", "托壁厚", "底托", true, true, true, true),
            ("t.tt", "托底厚 tt", "底托", true, true, true, true),
            ("r.use", "采用目标花盆参考", "目标花盆", true, false, true, true),
            ("r.src", "目标花盆来源", "目标花盆", true, false, true, true),
            ("r.sh", "目标花盆轮廓", "目标花盆", true, false, true, true),
            ("r.D", "目标外径", "目标花盆", true, false, true, true),
            ("r.L", "目标外长", "目标花盆", true, false, true, true),
            ("r.W", "目标外宽", "目标花盆", true, false, true, true),
            ("r.R", "目标外圆角", "目标花盆", true, false, true, true),
            ("r.hz", "轮廓有效高度", "目标花盆", true, false, true, true),
            ("w.use", "采用工作水位", "水位", true, false, false, true),
            ("w.h", "工作水位 h", "水位", true, false, false, true),
            ("o.pp", "花盆输出姿态", "打印条件", true, true, false, true),
            ("o.pt", "底托输出姿态", "打印条件", true, true, false, true),
            ("pr.mat", "打印材料", "打印条件", false, true, false, false),
            ("pr.dev", "打印设备", "打印条件", false, true, false, false),
            ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", false, true, false, false),
            ("as.mat", "配合件材料", "配合条件", false, false, true, false),
            ("as.dev", "配合件打印设备", "配合条件", false, false, true, false),
            ("as.proc", "配合件打印工艺", "配合条件", false, false, true, false),
            ("ev.mat", "用途件材料", "使用条件", false, false, false, true),
            ("ev.dev", "用途件打印设备", "使用条件", false, false, false, true),
            ("ev.proc", "用途件打印工艺", "使用条件", false, false, false, true),
            ("ev.plant", "植物与土", "使用条件", false, false, false, true),
            ("ev.place", "摆放位置（室内／室外、台面）", "使用条件", false, false, false, true),
            ("ev.test", "浇水与测试条件", "使用条件", false, false, false, true)
        };
        /// <summary>
        /// Any kind other than ck, pr or as is read as usage.
        /// </summary>
        public static bool ConditionIn((string Key, string Label, string Group, bool InCheck, bool InPreview, bool InFit, bool InUsage) row, string kind) => kind switch { "ck" => row.InCheck, "pr" => row.InPreview, "as" => row.InFit, _ => row.InUsage };
        /// <summary>
        /// Keeps the row order of RecordConditions. Example: "as" includes geo.tray and x.fit but
        /// leaves out geo.pot, p.H, the hole keys and the water keys.
        /// </summary>
        public static IReadOnlyList<string> RecordKeys(string kind) { var keys = new List<string>(); keys.AddRange(RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Key)); return keys; }
        /// <summary>
        /// Both keys also appear as rows in RecordConditions.
        /// </summary>
        public static IReadOnlyList<string> LegacyMissingKeys { get; } = new[] { "w.h", "x.fit" };
        /// <summary>
        /// Conditions are tested first, so pr.dev, which is both a record text and a condition,
        /// counts as Condition. ck.note and pr.obs fall through to Excluded. The state ids, hidden
        /// ids and id.log count as Record. Checked against Definition, every descriptor id lands in
        /// one of the first three roles, so Geometry is left for ids outside it.
        /// </summary>
        public static PlanterEvidenceRole EvidenceRole(string id)
        {
            string key = BaseOf(id);
            if (RecordConditions.Any(c => c.Key == key)) return PlanterEvidenceRole.Condition;
            if (key == "id.log" || EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s))) return PlanterEvidenceRole.Record;
            return RecordContentKeys.Contains(key) ? PlanterEvidenceRole.Excluded : PlanterEvidenceRole.Geometry;
        }
        /// <summary>
        /// Choice and Flag share one argument layout; Choice places its choices array in the
        /// options slot.
        /// </summary>
        private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
            => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices, null, true, false, true, null, null, null, null, true, false);
        private static TemplateParameterDescriptor Flag(string id, string label, bool value)
            => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null, 1, null, null, true, false, true, null, null, null, null, true, false);
        /// <summary>
        /// Unlike Choice and Flag, Text passes max in the slot they leave null and passes false
        /// where they pass true for one flag argument.
        /// </summary>
        private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "")
            => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false, false, true, null, null, null, null, true, false);
    }
}
