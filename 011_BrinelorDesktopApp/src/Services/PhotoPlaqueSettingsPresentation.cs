/*
 * Builds one static description of the PhotoPlaque settings tabs, groups and fields, with Chinese
 * captions, which a generic shell renders. Small helper methods build the repeated pieces. Each of
 * the three tabs opens with the same three groups from Top. Optional measurements come as a
 * visible field plus a hidden companion field. The four record groups on the mounting tab are
 * filled from key lists held by PhotoPlaqueTemplateDefinition. The label dictionaries map stored
 * choice values to displayed captions and are read while Definition is initialised. TabOf and
 * GroupOf reduce a parameter id to its base with BaseOf, then ask Definition.Locate for the tab or
 * group that holds it, so any key placed in a field list here can be located through them.
 */
namespace Brinelor.Desktop.App.Services;

using TorviNia.Core.Templates;

/// <summary>PhotoPlaque's settings workbench presentation. The shell renders this generically;
/// nothing here is hard-coded into the window. Three consumer tabs (image &amp; size /
/// mapping &amp; thickness / mounting &amp; check), each headed by its issues, tips and
/// generation identity groups and closed by a summary group.</summary>
public static class PhotoPlaqueSettingsPresentation
{
    /// <summary>
    /// Yields a pair for one optional measurement: first the visible field with the default editor,
    /// then a hidden field keyed by PhotoPlaqueTemplateDefinition.SetId(key). The visible field's
    /// last argument is that same id, which links the two. Because the pair comes back in this
    /// order, the visible field always sits directly before its hidden companion in the group. The
    /// other positional values are passed as they stand.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => [
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, PhotoPlaqueTemplateDefinition.SetId(key)),
        new(PhotoPlaqueTemplateDefinition.SetId(key), IsHidden: true)];

    /// <summary>
    /// Flattens the pairs in argument order. For example, Optionals("sp.W", "sp.H", "sp.D") yields
    /// six fields: sp.W, its SetId field, sp.H, its SetId field, sp.D, its SetId field. With no
    /// keys it yields nothing, and the group simply has no optional fields at that spot.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optionals(params string[] keys) =>
        keys.SelectMany(Optional);

    // The record's state and its hidden suffixes are read-only.
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The state field comes first, keyed by the record kind plus ".st"; for kind "pr" that is
        // "pr.st".
        var hidden = new List<TemplateSettingsField> { new($"{kind}.st", IsHidden: true) };
        // Adds one more hidden field per entry of RecordHiddenSuffixes, in that collection's
        // order, each keyed as the kind, a dot and the suffix. An empty suffix list leaves only
        // the state field.
        hidden.AddRange(PhotoPlaqueTemplateDefinition.RecordHiddenSuffixes.Select(
            s => new TemplateSettingsField($"{kind}.{s}", IsHidden: true)));
        // Returned as a list so Record can append it with AddRange after its visible fields.
        return hidden;
    }

    /// <summary>
    /// Keys listed in RecordContentKeys get this multiline editor; every other record text key
    /// keeps the single-line default editor.
    /// </summary>
    private static TemplateSettingsField Multi(string key) =>
        new(key, TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Assembles one record group's fields in a fixed order: the optional material choice, then the
    /// visible text fields, then the hidden state and suffix fields from Hidden. The mounting tab
    /// calls it once for each of ck, pr, as and ev. Each result is spread into its group with
    /// [..Record(kind)], so this order becomes the group's field order.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var fields = new List<TemplateSettingsField>();

        // Only kinds listed in MaterialKinds get a material picker, keyed as the kind plus ".mat"
        // and offering the MaterialLabels choices. Other kinds start directly with their text
        // fields.
        if (PhotoPlaqueTemplateDefinition.MaterialKinds.Contains(kind))
            fields.Add(new($"{kind}.mat", ChoiceLabels: MaterialLabels));

        // Picks this kind's keys from the shared RecordTextKeys list by the prefix "kind." (the
        // kind plus a dot). The comparison is ordinal, so culture settings cannot change the
        // match. The dot keeps kind "pr" from claiming a key such as "prx.a" that merely starts
        // with the same letters. Keys keep the list's order. A key found in RecordContentKeys
        // becomes multiline; any other becomes a plain field.
        fields.AddRange(PhotoPlaqueTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith($"{kind}.", StringComparison.Ordinal))
            .Select(k => PhotoPlaqueTemplateDefinition.RecordContentKeys.Contains(k) ? Multi(k) : new TemplateSettingsField(k)));

        // The hidden fields are appended last, after every visible field of the record, including
        // the material picker when present.
        fields.AddRange(Hidden(kind));
        // A kind with no matching text keys and no material still returns its hidden state and
        // suffix fields, so its group is never without fields.
        return fields;
    }

    /// <summary>The issues, tips and generation identity groups that head every tab.</summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => [
        new TemplateSettingsGroup($"issues-{tab}", "需要处理", [], false, "issues", true),
        new TemplateSettingsGroup($"tips-{tab}", "提示（不阻止）", [], false, "tips", true),
        new TemplateSettingsGroup($"identity-{tab}", "生成身份", [], false, "identity", true)];

    /// <summary>
    /// Maps each stored mode value to its caption. As in every label table below, the keys are what
    /// the field stores and the values are only what the shell shows. These dictionaries must stay
    /// declared above Definition: static initializers run in textual order, so a table moved below
    /// it would still be null when Definition is built. Record also reads MaterialLabels during
    /// that build.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new()
    {
        ["R"] = "浮雕", ["L"] = "灯片",
    };

    /// <summary>How the image plaque mounts. Structural, so it selects, never nudges.</summary>
    private static readonly Dictionary<string, string> MountLabels = new()
    {
        ["N"] = "仅图像片", ["B"] = "直槽底座", ["U"] = "U 形框座",
    };

    /// <summary>Whether the image is placed whole inside the target or fills it and is cropped.</summary>
    private static readonly Dictionary<string, string> FitLabels = new()
    {
        ["contain"] = "完整放入",
        ["cover"] = "填满裁切",
    };

    /// <summary>The letterbox region's fill.</summary>
    private static readonly Dictionary<string, string> BackgroundLabels = new()
    {
        ["white"] = "白", ["black"] = "黑", ["gray"] = "中灰",
    };

    /// <summary>Planar quarter-turn of the source view.</summary>
    private static readonly Dictionary<string, string> RotationLabels = new()
    {
        ["0"] = "0°", ["90"] = "90°", ["180"] = "180°", ["270"] = "270°",
    };

    /// <summary>A reference object's provenance.</summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例", ["meas"] = "用户实测", ["unk"] = "存在但尺寸未知", ["unrec"] = "来源未记录／待确认"
    };

    /// <summary>Where the load figures come from.</summary>
    private static readonly Dictionary<string, string> LoadLabels = new()
    {
        ["model"] = "按模型估算", ["decl"] = "用户声明", ["unk"] = "未知", ["unrec"] = "来源未记录／待确认"
    };

    /// <summary>Which face lies on the build plate. Structural, so it selects rather than nudges.</summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["back"] = "背面贴床平放（推荐）", ["stand"] = "底边贴床立放"
    };

    /// <summary>Material families offered by the record groups.</summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他",
    };

    /// <summary>PhotoPlaque's settings workbench: three tabs (image &amp; size / mapping &amp;
    /// thickness / mounting &amp; check).</summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.PhotoPlaque",
    [
        // ── 图片与尺寸 ──
        new("img", "图片与尺寸",
        [
            ..Top("img"),
            new TemplateSettingsGroup("style", "代表款与结构",
            [
                new TemplateSettingsField("mode", ChoiceLabels: ModeLabels, CompactChoices: true),
                new TemplateSettingsField("mt", ChoiceLabels: MountLabels, CompactChoices: true),
            ], false, "preset", true),
            new TemplateSettingsGroup("src", "图片",
            [
                new TemplateSettingsField("im.keep"),
                new TemplateSettingsField("im.res", IsHidden: true),
                new TemplateSettingsField("im.cropRes", IsHidden: true),
                new TemplateSettingsField("im.fld", IsHidden: true),
                new TemplateSettingsField("im.adopt", IsHidden: true),
                new TemplateSettingsField("res.lost", IsHidden: true),
            ], false, "image-readout", false),
            new TemplateSettingsGroup("crop", "构图与裁切",
            [
                new TemplateSettingsField("im.fit", ChoiceLabels: FitLabels, CompactChoices: true),
                new TemplateSettingsField("im.bg", ChoiceLabels: BackgroundLabels, CompactChoices: true),
                new TemplateSettingsField("im.rot", ChoiceLabels: RotationLabels, CompactChoices: true),
                new TemplateSettingsField("im.mh"),
                new TemplateSettingsField("im.mv"),
                new TemplateSettingsField("im.cu"),
                new TemplateSettingsField("im.cv"),
                new TemplateSettingsField("im.cs")
            ], false, "crop-readout", true),
            new TemplateSettingsGroup("size", "图像区与边带",
            [
                new TemplateSettingsField("s.Wi"), new TemplateSettingsField("s.Hi"),
                new TemplateSettingsField("s.bs"), new TemplateSettingsField("s.bt"),
                new TemplateSettingsField("s.bb"), new TemplateSettingsField("s.ch")
            ], false, "size-readout", false),
            new TemplateSettingsGroup("tech", "解码、方向与资源详情（技术）", [], true, "tech-readout", false),
            new TemplateSettingsGroup("observe", "观察与参考", [], false, "observe", false),
            new TemplateSettingsGroup("summary-img", "成品摘要", [], false, "summary", true),
        ]),

        // ── 映射与厚度 ──
        new("map", "映射与厚度",
        [
            ..Top("map"),
            new TemplateSettingsGroup("tone", "色调与映射",
            [
                new TemplateSettingsField("im.inv"), new TemplateSettingsField("im.B"),
                new TemplateSettingsField("im.W"), new TemplateSettingsField("im.g")
            ], false, "map-readout", false),
            new TemplateSettingsGroup("relief", "浮雕厚度",
            [
                new TemplateSettingsField("r.tb"), new TemplateSettingsField("r.a"),
                new TemplateSettingsField("r.tmOn"), new TemplateSettingsField("r.tm")
            ], false, null, false),
            new TemplateSettingsGroup("litho", "灯片厚度",
            [
                new TemplateSettingsField("l.tmin"), new TemplateSettingsField("l.tmax"),
                new TemplateSettingsField("l.tmOn"), new TemplateSettingsField("l.tm")
            ], false, null, false),
            new TemplateSettingsGroup("smp", "采样",
            [new TemplateSettingsField("smp.d")], false, "sample-readout", false),
            new TemplateSettingsGroup("summary-map", "成品摘要", [], false, "summary", true),
        ]),

        // ── 安装与检查 ──
        new("mnt", "安装与检查",
        [
            ..Top("mnt"),
            new TemplateSettingsGroup("base", "直槽底座",
            [
                new TemplateSettingsField("b.ew"), new TemplateSettingsField("b.bd"),
                new TemplateSettingsField("b.bh"), new TemplateSettingsField("b.sd"),
                new TemplateSettingsField("b.cl"), new TemplateSettingsField("b.ct")
            ], false, null, false),
            new TemplateSettingsGroup("holder", "U 形框座",
            [
                new TemplateSettingsField("u.sw"), new TemplateSettingsField("u.lt"),
                new TemplateSettingsField("u.li"), new TemplateSettingsField("u.cl"),
                new TemplateSettingsField("u.ct"), new TemplateSettingsField("u.fo"),
                new TemplateSettingsField("u.fd"), new TemplateSettingsField("u.fh"),
                new TemplateSettingsField("u.sh"), new TemplateSettingsField("u.bl"),
                new TemplateSettingsField("u.te")
            ], false, null, false),
            new TemplateSettingsGroup("fit", "配合与接触", [], false, "fit-readout", false),
            new TemplateSettingsGroup("proc", "装入／取出过程（竖直放入／取出）",
            [
                new TemplateSettingsField("mv.auto"), new TemplateSettingsField("mv.lift"),
            ], false, "path-readout", false),
            new TemplateSettingsGroup("desk", "桌面（参考，不打印）",
            [
                new TemplateSettingsField("dk.use"), new TemplateSettingsField("dk.src", ChoiceLabels: SourceLabels),
                ..Optionals("dk.W", "dk.D"),
                new TemplateSettingsField("dk.x"), new TemplateSettingsField("dk.z"),
                new TemplateSettingsField("dk.ex"), new TemplateSettingsField("dk.ez"),
                new TemplateSettingsField("dk.er")
            ], false, "support-readout", false),
            new TemplateSettingsGroup("load", "合力投影",
            [
                new TemplateSettingsField("q.src", ChoiceLabels: LoadLabels), new TemplateSettingsField("q.x"),
                new TemplateSettingsField("q.z"), new TemplateSettingsField("q.e")
            ], true, null, false),
            new TemplateSettingsGroup("space", "安装空间（参考，不打印）",
            [
                new TemplateSettingsField("sp.use"), new TemplateSettingsField("sp.src", ChoiceLabels: SourceLabels),
                ..Optionals("sp.W", "sp.H", "sp.D"),
                new TemplateSettingsField("sp.x"), new TemplateSettingsField("sp.z"), new TemplateSettingsField("sp.eW"),
                new TemplateSettingsField("sp.eH"), new TemplateSettingsField("sp.eD"),
                new TemplateSettingsField("sp.ex"), new TemplateSettingsField("sp.ez"), new TemplateSettingsField("sp.er")
            ], false, "refs-readout", false),
            new TemplateSettingsGroup("obs", "已知障碍（参考，不打印）",
            [
                new TemplateSettingsField("ob.use"), new TemplateSettingsField("ob.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("ob.x"), new TemplateSettingsField("ob.y"), new TemplateSettingsField("ob.z"),
                ..Optionals("ob.w", "ob.h", "ob.d"),
                new TemplateSettingsField("ob.ex"), new TemplateSettingsField("ob.ey"), new TemplateSettingsField("ob.ez")
            ], true, null, false),
            new TemplateSettingsGroup("light", "光源占位（参考，不打印）",
            [
                new TemplateSettingsField("lt.use"), new TemplateSettingsField("lt.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("lt.x"), new TemplateSettingsField("lt.y"), new TemplateSettingsField("lt.z"),
                ..Optionals("lt.w", "lt.h", "lt.d"),
                new TemplateSettingsField("lt.e")
            ], true, null, false),
            new TemplateSettingsGroup("status", "软件几何检查（自动；九层分开报告，不合成总绿灯）",
            [new TemplateSettingsField("id.log", IsHidden: true)], false, "status-readout", false),
            new TemplateSettingsGroup("sec", "剖面（真实截面）", [], true, "section-readout", false),

            // ── 输出（打印）姿态与转角 ──
            new TemplateSettingsGroup("out", "输出（打印）姿态与转角",
            [new TemplateSettingsField("out.pose", ChoiceLabels: PoseLabels, CompactChoices: true),
             new TemplateSettingsField("out.rot")], true, "pose-readout", false),

            // 实物记录: 折叠在 检查 页。
            new TemplateSettingsGroup("ck", "软件检查记录（可选链接）", [..Record("ck")], true, "ck-record", false),
            new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", [..Record("pr")], true, "pr-record", false),
            new TemplateSettingsGroup("as", "更多：实物装配／放置／换片记录（可选链接）", [..Record("as")], true, "as-record", false),
            new TemplateSettingsGroup("ev", "更多：图像表现／透光／持续使用记录（可选链接）", [..Record("ev")], true, "ev-record", false),
            new TemplateSettingsGroup("summary-mnt", "成品摘要", [], false, "summary", true),
        ]),
    ]);

    /// <summary>The tab a whole parameter id belongs to.</summary>
    public static string TabOf(string parameterId) => Definition.Locate(PhotoPlaqueTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>The group a whole parameter id belongs to.</summary>
    public static string GroupOf(string parameterId) => Definition.Locate(PhotoPlaqueTemplateDefinition.BaseOf(parameterId)).Item2;
}
