using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座模型的一条问题：用户问题清单（R16）与视口状态条（R12）都从它取文字，保证
/// 同一记录输出同一文字；它不是"角标列表"或"颜色列表"——定位由它的 Tab／Group 给出。
/// </summary>
/// <param name="Code">问题码，同时是 <see cref="BearingHousingIssueCodes"/> 的键。</param>
/// <param name="Level">"error"／"warn"／"info"——三种用户等级表示，按非颜色冗余编码。</param>
/// <param name="Message">完整缺陷内容（告知用户问题、禁止使用的行为与修正方向）。</param>
/// <param name="Field">就地修正的字段；没有就地修正字段的问题为 null。</param>
/// <param name="Layer">诊断层（默认 G；生成路线问题为 P）。</param>
/// <param name="Tab">问题所在的 Tab。</param>
/// <param name="Group">Tab 内的分组——同一关系的条目相邻，避免看完不知道问题与关系。</param>
public sealed record BearingHousingIssue(
    string Code,
    string Level,
    string Message,
    string? Field,
    string? Layer,
    string? Tab,
    string? Group)
{
    /// <summary>检查行的标识；S 层与生成路线问题为 null。</summary>
    public string? Check { get; init; }

    /// <summary>该条 Fail 来自须阻断的检查结论（问题清单的"数据有误"段）。</summary>
    public bool Hard { get; init; }

    /// <summary>该条 Fail 来自诊断级（只读、只反映，不作因果判断）。</summary>
    public bool Diagnostic { get; init; }

    /// <summary>该条 Fail 来自须阻断的门禁。</summary>
    public bool Gate { get; init; }

    /// <summary>该条问题是"计算未得出"而不是"尺寸不合适"。</summary>
    public bool Unknown { get; init; }

    /// <summary>问题的目标件；无则 null。</summary>
    public string? Target { get; init; }

    /// <summary>生成路线的步名（如"连接"）；非生成路线问题为 null。</summary>
    public string? Step { get; init; }

    /// <summary>参与问题的零件或子步（如 "hole[1]" "outerWall.outer"）；无则 null。</summary>
    public string? Subject { get; init; }

    /// <summary>涉及的轴（0=X、1=Y、2=Z）；不依赖轴的问题为 null。</summary>
    public int? Axis { get; init; }

    /// <summary>涉及的违规量（与 Message 中同一数值）；不依赖数值的问题为 null。</summary>
    public double? Value { get; init; }

    /// <summary>该问题来自的那一检查行；不来自检查行的问题为 null。</summary>
    public BearingHousingCheckRow? Row { get; init; }

    /// <summary>代码按钮显示的原生代码。</summary>
    public string NativeCode => BearingHousingIssueCodes.NativeCode(Code);

    /// <summary>
    /// Level is compared as an exact, case-sensitive string, so a level other than "error", "warn"
    /// or "info" makes all three of these flags false.
    /// </summary>
    public bool IsError => Level == "error";
    public bool IsWarning => Level == "warn";
    public bool IsInfo => Level == "info";

    /// <summary>位置 = Tab + Group（折叠到它的组标题显示——同一关系的条目相邻）。</summary>
    public (string? Tab, string? Group) Place => (Tab, Group);

    /// <summary>问题消息的头部（由参数解析器从消息中取出）。</summary>
    public string Head => BearingHousingParameterResolver.Head(Message);

    /// <summary>
    /// 问题的原型头——消息中第一个全角冒号之前的部分；没有冒号时为整条消息。
    /// </summary>
    public string PrototypeHead => BearingHousingIssueCodes.PrototypeHead(Message);

    /// <summary>视口状态条的短标签（R12）：受影响对象 + 修正方向的极短提示。</summary>
    public string Tag
    {
        get
        {
            // The full-width colon separates the target from the hint. An empty or null Target
            // adds no prefix, so the tag begins with the hint.
            var subject = Target is { Length: > 0 } t ? t + "：" : "";
            // Both a missing registry entry and an empty tag fall back to the fixed phrase, so the
            // status bar never shows an empty label.
            var hint = BearingHousingTemplateDefinition.Issue(Code)?.Tag;
            return subject + (hint is { Length: > 0 } ? hint : BearingHousingIssueCodes.T("bhi.tag.fallback"));
        }
    }
}
