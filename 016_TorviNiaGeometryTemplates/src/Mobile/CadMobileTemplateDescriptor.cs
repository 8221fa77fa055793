/*
 * Describes one built-in template entry offered on mobile, resolving preset titles by calling the
 * supplied PresetName and then removing any leading code prefix. Description maps four fixed codes
 * to summary text and returns an empty string for any other code.
 */
using System.Text.RegularExpressions;

namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>描述一个手机端可发现的内置模板入口。</summary>
/// <param name="Code">模板及其预设方案共用的公开编码。</param>
/// <param name="TemplateId">在可见模板注册表中的唯一编号。</param>
/// <param name="DisplayName">不含编码前缀的中文模板名称。</param>
/// <param name="PresetIds">同时显示在模板页中的预设方案编号。</param>
/// <param name="PresetName">读取预设方案显示名的只读策略。</param>
public sealed record CadMobileTemplateDescriptor(
    string Code,
    string TemplateId,
    string DisplayName,
    IReadOnlyList<string> PresetIds,
    Func<string, string> PresetName)
{
    /// <summary>
    /// The prefix is anchored at the start and needs one or two uppercase letters, two digits, an
    /// optional hyphenated suffix, then at least one whitespace: "F05-B2 三格" becomes "三格", while
    /// "F05三格" stays unchanged because it has no space.
    /// </summary>
    private static readonly Regex PresetCodePrefix = new(
        @"^[A-Z]{1,2}\d{2}(?:-[A-Za-z0-9]+)?\s+",
        RegexOptions.CultureInvariant);

    /// <summary>按编号返回不含开发编码的预设方案名称。</summary>
    public string PresetTitle(string presetId)
        => StripPresetCode(PresetName(presetId));

    /// <summary>仅此类模板当前提供的外观参与范围说明。</summary>
    public string Description => Code switch
    {
        "F01" => "钥匙牌、宠物牌、行李牌、心形挂牌，文字与图案凸起",
        "F05" => "六种分格布局，按外尺寸、内腔或放置空间给定",
        "F09" => "一体、双侧两种单件结构，支持边充边用",
        "F27" => "圆形或圆角方形，平面或浅槽，可选内置图案",
        _ => string.Empty,
    };

    /// <summary>除去预设方案展示名前已由入口展示的“编码 + 空白”。</summary>
    public static string StripPresetCode(string name)
        => PresetCodePrefix.Replace(name, string.Empty);
}
