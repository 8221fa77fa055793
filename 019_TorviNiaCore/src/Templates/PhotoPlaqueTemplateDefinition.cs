/*
 * Defines a fixed parametric template for photo relief plaques and flat lithophanes. It sets the
 * allowed choice codes, numeric constants and a Fields table in which each numeric field has a
 * label, unit, default, range, optional flag, step and tab/group. Parameters() turns these lists
 * and the Fields table into the ordered descriptor list held by Definition. CreatePreset copies
 * those descriptor defaults into a dictionary and then overrides mode, mount and both image
 * resource ids. Lookup helpers map companion ".set" ids back to their base key. EvidenceRole and
 * RecordConditions sort every parameter id into condition, record, excluded or geometry roles.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class PhotoPlaqueTemplateDefinition
{
    /// <summary>
    /// LayoutPolicyVersion, GeometryVersion, ImageRule, TemplateId and GeneratorId are passed
    /// positionally into the Definition constructor below.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int ImageRule = 1;
    public const int EvidenceFormat = 1;
    public const int CheckRuleVersion = 1;
    public const string TemplateId = "decor.photo-plaque";
    public const string GeneratorId = "builtin.photo-plaque";

    /// <summary>
    /// The role strings are shared by MembersOf, RoleName, AllRoles, PoseKey and PoseFrame.
    /// BaseRole and HolderRole also serve as the Group names of the b.* and u.* rows in Fields, so
    /// renaming one also renames that group.
    /// </summary>
    public const string PanelRole = "panel";
    public const string BaseRole = "base";
    public const string HolderRole = "holder";
    public const string StyleId = "P";
    /// <summary>
    /// SetSuffix forms the companion boolean id of an optional numeric field, e.g. "sp.W" becomes
    /// "sp.W.set". IsSetId and BaseOf strip it off again.
    /// </summary>
    public const string SetSuffix = ".set";

    /// <summary>
    /// Modes and Mounts supply the choice arrays for "mode" and "mt". Their defaults ("R" and "N")
    /// are passed explicitly in Parameters rather than taken from the first entry.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } = new[] { "R", "L" };
    public static IReadOnlyList<string> Mounts { get; } = new[] { "N", "B", "U" };
    /// <summary>
    /// Fits, Backgrounds and Rotations become the choice lists of im.fit, im.bg and im.rot.
    /// Rotations are strings, so they are stored as enum values, not numbers.
    /// </summary>
    public static IReadOnlyList<string> Fits { get; } = new[] { "contain", "cover" };
    public static IReadOnlyList<string> Backgrounds { get; } = new[] { "white", "black", "gray" };
    public static IReadOnlyList<string> Rotations { get; } = new[] { "0", "90", "180", "270" };

    /// <summary>
    /// Sources includes "unrec", which every reference .src choice offers and which
    /// FillMissingSources writes into absent .src entries. SelectableSources is the same list
    /// without it.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = new[]
    {
        "demo", "meas", "unk", "unrec"
    };

    public static IReadOnlyList<string> SelectableSources { get; } = new[]
    {
        "demo", "meas", "unk"
    };

    /// <summary>
    /// LoadSources lacks "unrec". Parameters appends it when building the q.src choices, giving
    /// model, decl, unk, unrec, with "model" as the default.
    /// </summary>
    public static IReadOnlyList<string> LoadSources { get; } = new[]
    {
        "model", "decl", "unk"
    };
    /// <summary>
    /// Poses are the input values of out.pose. The output keys those inputs map to through PoseKey
    /// are listed in AllPoses.
    /// </summary>
    public static IReadOnlyList<string> Poses { get; } = new[] { "back", "stand" };
    /// <summary>
    /// ReferenceKeys drives the per-reference .use and .src parameters and the sources
    /// FillMissingSources fills. FieldDependency treats the same two-letter prefixes as reference
    /// fields.
    /// </summary>
    public static IReadOnlyList<string> ReferenceKeys { get; } = new[] { "dk", "sp", "ob", "lt" };
    public static IReadOnlyList<string> EvidenceStates { get; } = new[] { "none", "rec" };
    public static IReadOnlyList<string> EvidenceMaterials { get; } = new[]
    {
        "PLA", "PETG", "ASA", "TPU", "other"
    };
    /// <summary>
    /// Parameters emits one group of record parameters per entry in EvidenceKinds. MaterialKinds
    /// omits "ck", so only pr, as and ev get a .mat choice.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = new[] { "ck", "pr", "as", "ev" };
    public static IReadOnlyList<string> MaterialKinds { get; } = new[] { "pr", "as", "ev" };
    /// <summary>
    /// Parameters emits each of these keys under the kind whose prefix it starts with, capped at
    /// EvidenceTextMaximum characters. Some, such as pr.dev and ev.col, are also RecordConditions
    /// families, so EvidenceRole classifies them as conditions.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = new[]
    {
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "as.dev", "as.proc", "as.how", "as.surf",
        "as.obs", "as.lim", "ev.col", "ev.dir", "ev.lh", "ev.light", "ev.view", "ev.obs", "ev.lim"
    };
    /// <summary>
    /// EvidenceRole reports these keys as Excluded. None of them is a RecordConditions family, so
    /// the earlier Condition check never catches them.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = new[]
    {
        "ck.note", "pr.obs", "as.obs", "as.lim", "ev.obs", "ev.lim"
    };
    /// <summary>
    /// Each suffix adds one text parameter per evidence kind (e.g. "pr.sig"). HiddenLimit sets its
    /// length limit, and EvidenceRole classifies it as Record.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = new[] { "fmt", "cond", "sig", "lk", "prev" };
    /// <summary>
    /// These four image text parameters are created in Parameters with an 8000-character limit.
    /// </summary>
    public static IReadOnlyList<string> ImageTextKeys { get; } = new[] { "im.res", "im.cropRes", "im.fld", "im.adopt" };

    // F28 名义预设
    public static IReadOnlyList<string> PresetIds { get; } = new[] { "F28-A", "F28-B", "F28-C", "F28-D" };

    public static IReadOnlyList<string> FamilyAliases { get; } = new[]
    {
        "照片纪念牌与灯片", "照片纪念牌", "纪念牌", "照片浮雕", "浮雕牌", "照片灯片", "灯片", "lithophane", "photo relief"
    };

    /// <summary>
    /// DefaultEnvelopeMaximum is also the default of sp.W and fills all three StyleBudget entries.
    /// </summary>
    public const double DefaultEnvelopeMaximum = 90;
    public const double NumericEpsilon = 1e-7;
    public const double AreaEpsilon = 1e-6;
    public const double ThinMinimum = 0.6;
    public const double BandHint = 1.5;
    public const double WallMinimum = 1.2;
    public const double ProxyPitch = 1.2;
    public const long FileBudget = 25_000_000;
    public const long PixelBudget = 24_000_000;
    public const long NodeBudget = 500_000;
    /// <summary>
    /// NominalDevice serves as the default of sp.H and as the upper bound of many band, slot, foot
    /// and error fields in Fields.
    /// </summary>
    public const double NominalDevice = 100;
    public const double OutputGap = 10;
    public const double BacklightK = 1.6;
    /// <summary>
    /// CreatePreset writes this id into both im.res and im.cropRes for every preset.
    /// </summary>
    public const string DemoImageId = "img-c942a3872c95703e";
    /// <summary>
    /// These limits go to Text descriptors: record text fields use EvidenceTextMaximum, id.log uses
    /// EvidenceSnapshotMaximum, .lk uses EvidenceLinkMaximum and res.lost uses ResourceKeyMaximum.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8_000;
    public const int EvidenceLinkMaximum = 1_600;
    public const int ResourceKeyMaximum = 8_000;
    public const int IdentityLogMaximum = 8;

    /// <summary>
    /// Each row is key, label, unit, default, minimum, maximum, Optional, then step and tab/group.
    /// Optional null means no .set flag; true means a .set flag is emitted with default true. Row
    /// order sets the order of NumberKeys and of the numeric descriptors. Lookups scan this array
    /// linearly by key.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Default, double Minimum, double Maximum, bool? Optional, (bool Integer, double Step, string Tab, string Group) Family)[] Fields =
    {
        ("s.Wi","图像区宽 Wi","mm",60,5,400,null,(false,1,"img","size")),
        ("s.Hi","图像区高 Hi","mm",68,5,400,null,(false,1,"img","size")),
        ("s.bs","左右边带 bs","mm",3,0,NominalDevice,null,(false,0.1,"img","size")),
        ("s.bt","上边带 bt","mm",3,0,NominalDevice,null,(false,0.1,"img","size")),
        ("s.bb","下安装边带 bb","mm",5,0,NominalDevice,null,(false,0.1,"img","size")),
        ("s.ch","外角倒角 c","mm",0,0,50,null,(false,0.1,"img","size")),
        ("im.cu","裁切中心 u","比例",0.5,0,1,null,(false,0.01,"img","crop")),
        ("im.cv","裁切中心 v","比例",0.5,0,1,null,(false,0.01,"img","crop")),
        ("im.cs","裁切比例","比例",1,0.02,1,null,(false,0.01,"img","crop")),
        ("r.tb","底板厚度 tb","mm",2,0.1,30,null,(false,0.1,"map","relief")),
        ("r.a","浮雕幅度 a","mm",1.2,0,30,null,(false,0.1,"map","relief")),
        ("r.tm","边带厚度 tm（浮雕，手动）","mm",3.2,0.1,30,null,(false,0.1,"map","relief")),
        ("l.tmin","最薄厚度 tmin","mm",0.8,0.1,30,null,(false,0.1,"map","litho")),
        ("l.tmax","最厚厚度 tmax","mm",2.4,0.1,30,null,(false,0.1,"map","litho")),
        ("l.tm","边带厚度 tm（灯片，手动）","mm",2.4,0.1,30,null,(false,0.1,"map","litho")),
        ("im.B","黑点 B","信号",0,0,1,null,(false,0.01,"map","tone")),
        ("im.W","白点 W","信号",1,0,1,null,(false,0.01,"map","tone")),
        ("im.g","曲线指数 γ","",1,0.1,OutputGap,null,(false,0.1,"map","tone")),
        ("smp.d","采样目标节距 Δ","mm",0.3,0.05,OutputGap,null,(false,0.05,"map","smp")),
        ("b.ew","端壁厚","mm",2.8,0.1,50,null,(false,0.1,"mnt",BaseRole)),
        ("b.bd","底座深 D","mm",22,1,300,null,(false,1,"mnt",BaseRole)),
        ("b.bh","底座高","mm",8,1,200,null,(false,1,"mnt",BaseRole)),
        ("b.sd","槽深","mm",4,0.1,NominalDevice,null,(false,0.1,"mnt",BaseRole)),
        ("b.cl","槽长度间隙（每侧）","mm",0.2,-2,5,null,(false,0.01,"mnt",BaseRole)),
        ("b.ct","槽厚度间隙（每侧）","mm",0.2,-2,5,null,(false,0.01,"mnt",BaseRole)),
        ("u.sw","侧壁厚","mm",3,0.1,50,null,(false,0.1,"mnt",HolderRole)),
        ("u.lt","压边厚","mm",BacklightK,0.1,20,null,(false,0.1,"mnt",HolderRole)),
        ("u.li","压边伸入","mm",BandHint,0,50,null,(false,0.1,"mnt",HolderRole)),
        ("u.cl","导向宽度间隙（每侧）","mm",0.2,-2,5,null,(false,0.01,"mnt",HolderRole)),
        ("u.ct","导向厚度间隙（每侧）","mm",0.2,-2,5,null,(false,0.01,"mnt",HolderRole)),
        ("u.fo","底脚外伸（每侧）","mm",2,0,NominalDevice,null,(false,0.1,"mnt",HolderRole)),
        ("u.fd","底脚深","mm",26,1,300,null,(false,1,"mnt",HolderRole)),
        ("u.fh","底脚高","mm",6,0.5,NominalDevice,null,(false,1,"mnt",HolderRole)),
        ("u.sh","底横梁／止挡高","mm",3,0.1,NominalDevice,null,(false,0.1,"mnt",HolderRole)),
        ("u.bl","底部压边高","mm",2,0,NominalDevice,null,(false,0.1,"mnt",HolderRole)),
        ("u.te","顶部露出","mm",1,0,300,null,(false,0.1,"mnt",HolderRole)),
        ("mv.lift","退出起点上移量","mm",6,0.1,400,null,(false,1,"mnt","proc")),
        ("dk.W","桌面已知宽","mm",200,1,5000,true,(false,1,"mnt","desk")),
        ("dk.D","桌面已知深","mm",200,1,5000,true,(false,1,"mnt","desk")),
        ("dk.x","桌面范围中心 X","mm",0,-5000,5000,null,(false,0.1,"mnt","desk")),
        ("dk.z","桌面范围中心 Z","mm",0,-5000,5000,null,(false,0.1,"mnt","desk")),
        ("dk.ex","桌面位置误差 X","mm",0,0,500,null,(false,0.01,"mnt","desk")),
        ("dk.ez","桌面位置误差 Z","mm",0,0,500,null,(false,0.01,"mnt","desk")),
        ("dk.er","桌面范围转角误差","°",0,0,45,null,(false,0.1,"mnt","desk")),
        ("sp.W","空间宽","mm",DefaultEnvelopeMaximum,1,5000,true,(false,1,"mnt","space")),
        ("sp.H","空间高","mm",NominalDevice,1,5000,true,(false,1,"mnt","space")),
        ("sp.D","空间深","mm",40,1,5000,true,(false,1,"mnt","space")),
        ("sp.x","空间中心 X","mm",0,-5000,5000,null,(false,0.1,"mnt","space")),
        ("sp.z","空间中心 Z","mm",0,-5000,5000,null,(false,0.1,"mnt","space")),
        ("sp.eW","空间宽误差","mm",0,0,NominalDevice,null,(false,0.01,"mnt","space")),
        ("sp.eH","空间高误差","mm",0,0,NominalDevice,null,(false,0.01,"mnt","space")),
        ("sp.eD","空间深误差","mm",0,0,NominalDevice,null,(false,0.01,"mnt","space")),
        ("sp.ex","空间位置误差 X","mm",0,0,NominalDevice,null,(false,0.01,"mnt","space")),
        ("sp.ez","空间位置误差 Z","mm",0,0,NominalDevice,null,(false,0.01,"mnt","space")),
        ("sp.er","空间转角误差","°",0,0,45,null,(false,0.1,"mnt","space")),
        ("ob.x","障碍中心 X","mm",0,-5000,5000,null,(false,0.1,"mnt","obs")),
        ("ob.y","障碍中心 Y","mm",95,-5000,5000,null,(false,0.1,"mnt","obs")),
        ("ob.z","障碍中心 Z","mm",0,-5000,5000,null,(false,0.1,"mnt","obs")),
        ("ob.w","障碍宽","mm",20,0.01,5000,true,(false,0.1,"mnt","obs")),
        ("ob.h","障碍高","mm",2,0.01,5000,true,(false,0.1,"mnt","obs")),
        ("ob.d","障碍深","mm",2,0.01,5000,true,(false,0.1,"mnt","obs")),
        ("ob.ex","障碍位置误差 X","mm",0,0,NominalDevice,null,(false,0.01,"mnt","obs")),
        ("ob.ey","障碍位置误差 Y","mm",0,0,NominalDevice,null,(false,0.01,"mnt","obs")),
        ("ob.ez","障碍位置误差 Z","mm",0,0,NominalDevice,null,(false,0.01,"mnt","obs")),
        ("lt.x","光源中心 X","mm",0,-5000,5000,null,(false,0.1,"mnt","light")),
        ("lt.y","光源中心 Y","mm",40,-5000,5000,null,(false,0.1,"mnt","light")),
        ("lt.z","光源中心 Z","mm",-12,-5000,5000,null,(false,0.1,"mnt","light")),
        ("lt.w","光源宽","mm",40,0.01,5000,true,(false,0.1,"mnt","light")),
        ("lt.h","光源高","mm",30,0.01,5000,true,(false,0.1,"mnt","light")),
        ("lt.d","光源深","mm",8,0.01,5000,true,(false,0.1,"mnt","light")),
        ("lt.e","光源位置误差","mm",0,0,NominalDevice,null,(false,0.01,"mnt","light")),
        ("q.x","合力投影 X","mm",0,-5000,5000,null,(false,0.01,"mnt","load")),
        ("q.z","合力投影 Z","mm",0,-5000,5000,null,(false,0.01,"mnt","load")),
        ("q.e","合力投影误差","mm",0,0,500,null,(false,0.01,"mnt","load")),
        ("out.rot","输出转角","°",0,-180,180,null,(false,1,"mnt","out"))
    };
    /// <summary>
    /// Keeps Fields declaration order, which matches the order of the numeric descriptors in
    /// Definition.Parameters.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        Fields.Select(f => f.Key).ToList();

    /// <summary>
    /// Static initializers run in textual order, so NumberSet and OptionalSet must stay below
    /// Fields and the key lists they copy. If placed above them, they would read null and make type
    /// initialization throw.
    /// </summary>
    private static readonly HashSet<string> NumberSet =
        new(NumberKeys, StringComparer.Ordinal);

    /// <summary>
    /// Selects the 11 rows whose Optional is true: dk.W, dk.D, the three sp sizes, and the three ob
    /// and three lt sizes.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        Fields.Where(f => f.Optional == true).Select(f => f.Key).ToList();

    private static readonly HashSet<string> OptionalSet =
        new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// Lists the enum and boolean ids that Parameters creates before the numeric fields. It
    /// excludes the .set flags and the per-kind .st and .mat choices.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = new[]
    {
        "mode", "mt", "im.keep", "im.fit", "im.bg", "im.rot", "im.mh", "im.mv", "im.inv",
        "r.tmOn", "l.tmOn", "mv.auto", "dk.use", "dk.src", "sp.use", "sp.src", "ob.use",
        "ob.src", "lt.use", "lt.src", "q.src", "out.pose"
    };

    public static IReadOnlyList<string> AllRoles { get; } = new[] { PanelRole, BaseRole, HolderRole };
    public static IReadOnlyList<string> AllPoses { get; } = new[] { "back-down", "base-down" };

    /// <summary>
    /// IsNumber and IsOptional expect base keys; "sp.W.set" returns false from both, so pass ids
    /// that may carry the suffix through BaseOf first.
    /// </summary>
    public static bool IsNumber(string key) => NumberSet.Contains(key);

    public static bool IsOptional(string key) => OptionalSet.Contains(key);
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>
    /// "sp.W.set" qualifies. "s.Wi.set" does not, because s.Wi is not optional, so BaseOf returns
    /// such ids unchanged.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);

    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// "N" and any unrecognised mount code fall to the last arm and yield only the panel.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(string mount) => mount switch
    {
        "B" => new[] { PanelRole, BaseRole },
        "U" => new[] { PanelRole, HolderRole },
        _ => new[] { PanelRole }
    };

    /// <summary>
    /// Only base and holder are matched; the panel role and any other string get the image-piece
    /// label.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        BaseRole => "直槽底座",
        HolderRole => "U 形框座",
        _ => "图像片"
    };

    public static string StyleName(string style) => "照片纪念牌与灯片";
    public static string StyleUsage(string style) => "all";

    /// <summary>
    /// Any value other than "L", including unknown codes, gets the relief label.
    /// </summary>
    public static string ModeName(string mode) => mode == "L" ? "平面灯片" : "浮雕牌";

    public static string MountName(string mount) => mount switch
    {
        "B" => "直槽底座",
        "U" => "开放 U 形框座",
        _ => "无安装件"
    };

    /// <summary>
    /// Only dk, sp and ob are matched. lt and any other string get the light-source label, which
    /// Parameters also uses to build the .use and .src labels.
    /// </summary>
    public static string ReferenceName(string reference) => reference switch
    {
        "dk" => "桌面",
        "sp" => "安装空间",
        "ob" => "已知障碍",
        _ => "光源占位"
    };

    /// <summary>
    /// "unrec" and any unrecognised code fall to the last arm.
    /// </summary>
    public static string SourceName(string source) => source switch
    {
        "demo" => "示例",
        "meas" => "用户实测",
        "unk" => "存在但尺寸未知",
        _ => "来源未记录／待确认"
    };

    /// <summary>
    /// "model" has no arm of its own. It and every unknown value, including "unrec", get the
    /// model-estimate label.
    /// </summary>
    public static string LoadSourceName(string source) => source switch
    {
        "decl" => "用户声明",
        "unk" => "未知",
        _ => "模型估算（均匀材料假设）"
    };

    public static string PoseName(string pose) => pose == "stand" ? "底边贴床立放" : "背面贴床平放";
    /// <summary>
    /// Uses the same condition as PoseFrame: a panel not posed "stand" is "back-down". Base and
    /// holder roles are always "base-down" whatever the pose.
    /// </summary>
    public static string PoseKey(string role, string pose) =>
        role == PanelRole && pose != "stand" ? "back-down" : "base-down";

    /// <summary>
    /// Builds a rigid pose at the origin from three vectors that depend on the rotation angle about
    /// the output axis.
    /// </summary>
    public static CadRigidPose PoseFrame(string role, string pose, double rotationDegrees)
    {
        // A NaN or infinite angle falls back to 0 instead of spreading NaN into every vector.
        var theta = double.IsFinite(rotationDegrees)
            ? rotationDegrees * System.Math.PI / 180
            : 0;
        var cos = System.Math.Cos(theta);
        var sin = System.Math.Sin(theta);
        // For the standing panel and both support roles, the vectors form a plain rotation in the
        // XY plane with Z unchanged.
        if (!(role == PanelRole && pose != "stand"))
            return new CadRigidPose(
                CadVector3.Zero,
                new CadVector3(cos, sin, 0),
                new CadVector3(-sin, cos, 0),
                new CadVector3(0, 0, 1));

        // For a panel lying on its back, the second vector becomes (0,0,-1) and the rotated one
        // moves to third place. At 90° this gives (≈0,1,0), (0,0,-1), (-1,≈0,0), since
        // Math.Cos(π/2) returns about 6e-17 rather than exactly 0.
        return new CadRigidPose(
            CadVector3.Zero,
            new CadVector3(cos, sin, 0),
            new CadVector3(0, 0, -1),
            new CadVector3(-sin, cos, 0));
    }

    /// <summary>
    /// Unknown preset ids fall back to F28-A's name. PresetDimensions and PresetAliases fall back
    /// to F28-A's values the same way.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F28-B" => "平面照片灯片",
        "F28-C" => "桌面浮雕纪念牌",
        "F28-D" => "开放框座灯片",
        _ => "浮雕纪念牌"
    };

    public static string PresetStyle(string presetId) => "P";
    public static string PresetUsage(string presetId) => StyleUsage("P");

    /// <summary>
    /// Example: "F28-C" gives ("R","B"), so CreatePreset sets mode to relief with the slot base
    /// mount.
    /// </summary>
    public static (string Mode, string Mount) PresetDimensions(string presetId) => presetId switch
    {
        "F28-B" => ("L", "N"),
        "F28-C" => ("R", "B"),
        "F28-D" => ("L", "U"),
        _ => ("R", "N")
    };

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F28-B" => new[] { "灯片", "照片灯片", "lithophane", "透光" },
        "F28-C" => new[] { "桌面", "底座", "摆台", "浮雕" },
        "F28-D" => new[] { "框座", "灯片", "U 框", "开窗", "背光" },
        _ => new[] { "浮雕", "纪念牌", "照片浮雕", "牌" }
    };

    /// <summary>
    /// Returns a new three-element array on each call, all 90.
    /// </summary>
    public static IReadOnlyList<double> StyleBudget(string style) =>
        new[] { DefaultEnvelopeMaximum, DefaultEnvelopeMaximum, DefaultEnvelopeMaximum };

    /// <summary>
    /// Parameters() is enumerated once here, during type initialization. Every static member it
    /// reads (Modes through RecordHiddenSuffixes, and Fields) is declared above, as the textual
    /// initialization order requires.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } =
        new(
            "builtin",
            TemplateId,
            LayoutPolicyVersion,
            GeneratorId,
            GeometryVersion,
            ImageRule,
            "照片纪念牌与灯片",
            "从本地 PNG／JPEG 图片生成可打印的灰度高度／厚度实体：浮雕牌（亮高暗低）或平面灯片（暗厚亮薄），可选直槽底座或开放 U 形框座；图片只在本机读取、按内容身份保存到工程，不上传、不做 AI 识别；落座、配合、装入／取出过程、参考误差域与名义支承按理想几何解析；图像层次、透光表现、保持力与持续使用未经实物验证",
            new[] { "decor", "lifestyle" },
            new[] { "photo-plaque" },
            TemplateResultKind.GeneratedMesh,
            TemplateLifecycleState.Experimental,
            TemplateSourceKind.BuiltIn,
            Parameters().ToList(),
            "Pp.Brush.Brand.Surface",
            "template.photo-plaque",
            "Proprietary",
            null,
            null,
            true);

    public static double FieldStep(string key)
    {
        // BaseOf lets a .set id report its field's step. An unknown key finds the default tuple,
        // whose Key is null, and gets a step of 1.
        var f = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        return f.Key == null ? 1 : f.Family.Step;
    }

    /// <summary>
    /// Yields, in order: mode and mount, image texts and flags, reference .use/.src pairs, q.src
    /// and out.pose, each numeric field followed by its .set flag, the evidence groups per kind,
    /// and finally res.lost and id.log.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("mode", "生成方式", "R", Modes.ToArray());
        yield return Choice("mt", "安装方式", "N", Mounts.ToArray());
        yield return Text("im.res", "图片资源", 8000, "");
        yield return Text("im.cropRes", "裁切所绑定的源图", 8000, "");
        yield return Text("im.fld", "保存的有效信号场", 8000, "");
        yield return Text("im.adopt", "受限采用决定", 8000, "");
        yield return Flag("im.keep", "将原图保存到本工程（仅本地，不上传）", true);
        yield return Choice("im.fit", "适配方式", "contain", Fits.ToArray());
        yield return Choice("im.bg", "背景", "white", Backgrounds.ToArray());
        yield return Choice("im.rot", "旋转", "0", Rotations.ToArray());
        yield return Flag("im.mh", "水平镜像", false);
        yield return Flag("im.mv", "垂直镜像", false);
        yield return Flag("im.inv", "反相", false);
        yield return Flag("r.tmOn", "手动边带厚度（浮雕）", false);
        yield return Flag("l.tmOn", "手动边带厚度（灯片）", false);
        yield return Flag("mv.auto", "退出起点按结构推导", true);
        // Only dk is adopted by default; every reference source starts as "demo".
        foreach (var reference in ReferenceKeys)
        {
            yield return Flag(reference + ".use", "采用" + ReferenceName(reference), reference == "dk");
            yield return Choice(reference + ".src", ReferenceName(reference) + "来源", "demo", Sources.ToArray());
        }

        yield return Choice("q.src", "合力投影来源", "model", LoadSources.Concat(new[] { "unrec" }).ToArray());
        yield return Choice("out.pose", "panel 输出姿态", "back", Poses.ToArray());
        foreach (var f in Fields)
        {
            // The Fields label fills both label arguments, and the default is wrapped as a number
            // value with the row's unit, range and step. The remaining positional arguments are
            // the same for every field.
            yield return new TemplateParameterDescriptor(
                f.Key,
                TemplateParameterKind.Number,
                f.Label,
                f.Label,
                new TemplateNumberValue(f.Default),
                f.Unit,
                f.Minimum,
                f.Maximum,
                f.Family.Step,
                4,
                null,
                null,
                true,
                false,
                true,
                null,
                null,
                null,
                null,
                true,
                false);
            // The flag comes directly after its field, and its default is the row's Optional
            // value.
            if (f.Optional is { } selected)
                yield return Flag(SetId(f.Key), f.Label + "（已输入）", selected);
        }
        // For "pr" this yields pr.st, pr.mat, pr.dev, pr.proc, pr.obs, then pr.fmt, pr.cond,
        // pr.sig, pr.lk and pr.prev.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            if (MaterialKinds.Contains(kind)) yield return Choice(kind + ".mat", MaterialLabel(kind), "PLA", EvidenceMaterials.ToArray());
            // The trailing dot limits the prefix match to keys of exactly this kind.
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
        }

        yield return Text("res.lost", "保存前已缺失的资源", ResourceKeyMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// "ev" and any unknown kind fall to the last arm.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实物装配／放置／换片记录",
        _ => "图像表现／透光／持续使用记录"
    };

    public static string MaterialLabel(string kind) => kind switch
    {
        "pr" => "打印材料",
        "as" => "装配件材料",
        _ => "材料"
    };

    /// <summary>
    /// "ev.lim" and any unlisted key fall to the same limit label that "as.lim" gets explicitly.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "装配件打印设备",
        "as.proc" => "装配件打印工艺",
        "as.how" => "装配方式",
        "as.surf" => "放置面",
        "as.obs" => "装配观察",
        "as.lim" => "限制",
        "ev.col" => "颜色",
        "ev.dir" => "打印方向",
        "ev.lh" => "层高",
        "ev.light" => "实际光源",
        "ev.view" => "观察条件",
        "ev.obs" => "观察",
        _ => "限制"
    };

    /// <summary>
    /// The switch expression binds tighter than +, so the suffix text is appended to the record
    /// name. For example, "cond" under the pr record name gives that name followed by the
    /// condition-snapshot label.
    /// </summary>
    private static string HiddenLabel(string recordName, string suffix) =>
        recordName + suffix switch
        {
            "fmt" => "快照格式",
            "cond" => "链接时的条件快照",
            "sig" => "条件快照散列",
            "lk" => "链接信息",
            _ => "上一次链接的状态与原因"
        };

    /// <summary>
    /// "cond", "prev" and any unlisted suffix get 8000 characters.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => 8_000
    };

    /// <summary>
    /// Defaults are the F28-A preset: relief mode, no mount and the demo image.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset("F28-A");

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // An id not listed in PresetIds throws before any values are built.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F28 预设。", nameof(presetId));
        // Starts from every descriptor default. Descriptor ids must be unique, because
        // ToDictionary throws ArgumentException on a duplicate key.
        var values = Definition.Parameters.ToDictionary(
            p => p.Id,
            p => (TemplateParameterValue)p.DefaultValue,
            StringComparer.Ordinal);
        // Only mode, mount and the two image resource ids differ between presets; every other
        // value stays at its descriptor default.
        var (mode, mount) = PresetDimensions(presetId);
        values["mode"] = new TemplateEnumValue(mode);
        values["mt"] = new TemplateEnumValue(mount);
        values["im.res"] = new TemplateTextValue(DemoImageId);
        values["im.cropRes"] = new TemplateTextValue(DemoImageId);
        return values;
    }

    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only the 11 optional keys are accepted; a .set id itself is rejected, since it is not in
        // OptionalSet.
        if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        // A null value leaves any stored number untouched and only turns the .set flag off, so the
        // previous number survives for later reuse.
        if (value is { } selected) values[key] = new TemplateNumberValue(selected);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    public static IReadOnlyList<string> FillMissingSources(
        IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        foreach (var reference in ReferenceKeys)
        {
            var key = reference + ".src";
            // Keys already present are kept whatever their value; only missing .src entries are
            // set to "unrec".
            if (values.ContainsKey(key)) continue;
            values[key] = new TemplateEnumValue("unrec");
            filled.Add(key);
        }

        // Returns the keys that were added, in ReferenceKeys order, or an empty list if nothing
        // was missing.
        return filled;
    }

    public static string FieldLabel(string id)
    {
        var key = BaseOf(id);
        // A miss in Fields yields a null Label, so the lookup falls back to the descriptor's
        // LabelKey and then to the key itself.
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }

    public static string FieldUnit(string key)
    {
        // Unknown keys and dimensionless fields such as im.g both return "".
        return Fields.FirstOrDefault(f => f.Key == BaseOf(key)).Unit ?? "";
    }

    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        var f = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // Unknown keys return NaN bounds instead of throwing, so callers must test for NaN.
        return f.Key != null ? (f.Minimum, f.Maximum) : (double.NaN, double.NaN);
    }

    public static double FieldDefault(string key)
    {
        var f = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // Unknown keys return NaN.
        return f.Key != null ? f.Default : double.NaN;
    }

    public static (string Tab, string Group)? FieldPlace(string key)
    {
        var f = Fields.FirstOrDefault(f => f.Key == BaseOf(key));
        // Unknown keys return null rather than a default tab and group.
        return f.Key != null ? (f.Family.Tab, f.Family.Group) : null;
    }

    public static string FieldDependency(string key)
    {
        key = BaseOf(key);
        // Example: "dk.W" has length 4 and a dot at index 2 with prefix "dk", so it returns "ref".
        // The check also covers choice ids like "sp.use".
        if (key.Length > 3 && key[2] == '.' && key[..2] is "dk" or "sp" or "ob" or "lt") return "ref";
        if (key.StartsWith("q.", StringComparison.Ordinal)) return "ref";
        // Everything else, including "mode" and the image and mount fields, counts as "geo".
        return key is "mv.lift" ? "view" : key is "out.rot" ? "out" : "geo";
    }

    /// <summary>
    /// Each row is a condition family with a label and display group, plus flags for whether ck,
    /// pr, as and ev records include it, in that order.
    /// </summary>
    public static IReadOnlyList<(string Family, string Label, string Group, bool Ck, bool Pr, bool As, bool Ev)> RecordConditions { get; } =
    [
        ("geo.panel", "图像片几何（制造签名）", "几何身份", true, true, false, true),
        ("geo.sup", "底座／框座几何（制造签名）", "几何身份", true, true, true, false),
        ("x.mode", "生成方式与厚度映射（tb、a 或 tmin、tmax；边带厚度）", "映射", true, true, false, true),
        ("x.img", "图片来源与处理（内容身份、采用决定、构图、背景、黑白点、曲线、反相、节距）", "图片", true, true, false, true),
        ("x.iface", "安装接口（图像区与边带尺寸、外角倒角、边带厚度 tm）", "安装接口", true, false, true, false),
        ("x.mount", "安装方式与支撑尺寸（槽／导轨、间隙、壁厚、底脚）", "安装结构", true, false, true, false),
        ("dk.use", "采用桌面参考", "参考", true, false, true, false),
        ("dk.src", "桌面来源", "参考", true, false, true, false),
        ("x.dk", "桌面已知范围、位置与误差（X、Z、转角）", "参考", true, false, true, false),
        ("sp.use", "采用安装空间", "参考", true, false, true, false),
        ("sp.src", "安装空间来源", "参考", true, false, true, false),
        ("x.sp", "安装空间尺寸、位置与误差（宽、高、深、X、Z、转角）", "参考", true, false, true, false),
        ("ob.use", "采用已知障碍", "参考", true, false, true, false),
        ("ob.src", "已知障碍来源", "参考", true, false, true, false),
        ("x.ob", "已知障碍位置、尺寸与误差（X、Y、Z）", "参考", true, false, true, false),
        ("lt.use", "采用光源占位", "参考", true, false, true, true),
        ("lt.src", "光源占位来源", "参考", true, false, true, true),
        ("x.lt", "光源占位位置、尺寸与误差", "参考", true, false, true, true),
        ("q.src", "合力投影来源", "合力投影", true, false, true, false),
        ("x.q", "声明的合力投影与误差", "合力投影", true, false, true, false),
        ("x.qv", "模型估算的合力投影（随当前体积分布）", "合力投影", true, false, true, false),
        ("x.proc", "支持的装入／取出过程", "过程", true, false, true, false),
        ("out.pose", "panel 输出姿态", "打印条件", true, true, false, false),
        ("out.rot", "输出转角", "打印条件", true, true, false, false),
        ("pr.mat", "打印材料", "打印条件", false, true, false, false),
        ("pr.dev", "打印设备", "打印条件", false, true, false, false),
        ("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充）", "打印条件", false, true, false, false),
        ("as.mat", "装配件材料", "装配条件", false, false, true, false),
        ("as.dev", "装配件打印设备", "装配条件", false, false, true, false),
        ("as.proc", "装配件打印工艺", "装配条件", false, false, true, false),
        ("as.how", "装配方式（插入、取出、换片次数）", "装配条件", false, false, true, false),
        ("as.surf", "放置面（桌面材质、是否水平）", "装配条件", false, false, true, false),
        ("ev.mat", "材料", "图像／透光条件", false, false, false, true),
        ("ev.col", "颜色", "图像／透光条件", false, false, false, true),
        ("ev.dir", "打印方向", "图像／透光条件", false, false, false, true),
        ("ev.lh", "层高", "图像／透光条件", false, false, false, true),
        ("ev.light", "实际光源（类型、距离、亮度）", "图像／透光条件", false, false, false, true),
        ("ev.view", "观察条件（正面／背光、环境光）", "图像／透光条件", false, false, false, true),
    ];

    /// <summary>
    /// Example: "pr" returns nine families: geo.panel, geo.sup, x.mode, x.img, out.pose, out.rot,
    /// pr.mat, pr.dev and pr.proc.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Family).ToList();

    public static IReadOnlyList<string> LegacyMissingKeys { get; } = new[] { "x.iface" };

    /// <summary>
    /// Any kind other than ck, pr or as reads the Ev column.
    /// </summary>
    public static bool ConditionIn(
        (string Family, string Label, string Group, bool Ck, bool Pr, bool As, bool Ev) row,
        string kind) => kind switch
    {
        "ck" => row.Ck,
        "pr" => row.Pr,
        "as" => row.As,
        _ => row.Ev
    };

    public static PhotoPlaqueEvidenceRole EvidenceRole(string id)
    {
        // Stripping .set makes a companion flag share its field's role, e.g. "sp.W.set" is
        // Geometry like "sp.W".
        var key = BaseOf(id);
        // The Condition check comes first, so record text keys that are also condition families,
        // such as pr.dev, never reach the Record or Excluded checks.
        if (RecordConditions.Any(c => c.Family == key)) return PhotoPlaqueEvidenceRole.Condition;
        if (key is "id.log" or "res.lost" ||
            EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
            return PhotoPlaqueEvidenceRole.Record;
        // Record content text and both mv.* keys are Excluded. Any id not matched so far,
        // including unknown ids, falls through to Geometry.
        if (RecordContentKeys.Contains(key) || key is "mv.auto" or "mv.lift")
            return PhotoPlaqueEvidenceRole.Excluded;
        return PhotoPlaqueEvidenceRole.Geometry;
    }

    /// <summary>
    /// Choice, Flag and Text share the positional layout of the numeric descriptor in Parameters.
    /// They differ in kind, value wrapper, the choice array, and, for Text, the length limit and
    /// one boolean passed as false.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(
            id,
            TemplateParameterKind.Enum,
            label,
            label,
            new TemplateEnumValue(value),
            null,
            null,
            null,
            null,
            1,
            choices,
            null,
            true,
            false,
            true,
            null,
            null,
            null,
            null,
            true,
            false);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(
            id,
            TemplateParameterKind.Boolean,
            label,
            label,
            new TemplateBooleanValue(value),
            null,
            null,
            null,
            null,
            1,
            null,
            null,
            true,
            false,
            true,
            null,
            null,
            null,
            null,
            true,
            false);

    /// <summary>
    /// Text parameters default to an empty string unless a value is given, as it is only for the
    /// four image text keys.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(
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
            max,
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
