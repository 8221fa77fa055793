/*
 * Holds the mobile card layout for one template and decides which parameters and discrete choices
 * the user may see. A parameter is offered unless its id is in HiddenParameters or starts,
 * ordinally, with any HiddenPrefixes entry. Choices are hidden and described through one composite
 * key, so ("shape", "heart") is checked and looked up as "shape=heart". Help lookups return null
 * when no text exists.
 */
namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>一个模板卡片面板的分组。</summary>
public sealed record CadMobileParameterGroup(string Title, IReadOnlyList<string> ParameterIds);

/// <summary>手机端的参数分组、帮助文本和隐藏规则。</summary>
public sealed class CadMobileTemplatePresentation
{
    /// <summary>卡片分组。</summary>
    public required IReadOnlyList<CadMobileParameterGroup> Groups { get; init; }
    /// <summary>当前视图应显示的参数帮助文本。</summary>
    public IReadOnlyDictionary<string, string> Help { get; init; } = Empty;
    /// <summary>当前视图应显示的离散取值帮助文本。</summary>
    public IReadOnlyDictionary<string, string> ChoiceHelp { get; init; } = Empty;
    /// <summary>进入构建器前删除的失效参数项。</summary>
    public IReadOnlySet<string> HiddenParameters { get; init; } = new HashSet<string>();
    /// <summary>以这些前缀开头的参数项不向用户展示。</summary>
    public IReadOnlyList<string> HiddenPrefixes { get; init; } = Array.Empty<string>();
    /// <summary>进入构建器前删除族边界上的可执行取值。</summary>
    public IReadOnlySet<string> HiddenChoices { get; init; } = new HashSet<string>();
    /// <summary>判断一个完整模板族参数是否应向用户展示。</summary>
    public bool IsOffered(string parameterId) => !HiddenParameters.Contains(parameterId) && !HiddenPrefixes.Any(prefix => parameterId.StartsWith(prefix, StringComparison.Ordinal));
    /// <summary>判断一个完整模板离散取值是否应向用户展示。</summary>
    public bool IsOffered(string parameterId, string value) => !HiddenChoices.Contains(ChoiceKey(parameterId, value));
    /// <summary>参数的帮助文本；缺失时为空。</summary>
    public string? ParameterHelp(string parameterId)
        => Help.GetValueOrDefault(parameterId);
    /// <summary>离散取值的说明；缺失时返回空。</summary>
    public string? ChoiceDescription(string parameterId, string value) => ChoiceHelp.GetValueOrDefault(ChoiceKey(parameterId, value));
    /// <summary>离散取值的稳定查询键。</summary>
    public static string ChoiceKey(string parameterId, string value) => parameterId + "=" + value;
    /// <summary>
    /// Static fields are initialized before any instance exists, so the Help and ChoiceHelp
    /// defaults above see this shared empty dictionary even though it is declared after them; every
    /// instance that keeps those defaults shares this one object.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();
}
