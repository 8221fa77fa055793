namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
    /// <summary>Where an unsupported top feature leaves the lid solid, as the overhang message names it.</summary>
    private static string ZoneText(string where) => where switch
    {
        "notch" => "内塞盖提取缺口上方",
        "slot" => "滑盖推手槽上方",
        _ => "盖顶外轮廓以外",
    };
}
