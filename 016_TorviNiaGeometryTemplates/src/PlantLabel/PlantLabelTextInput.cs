using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// 식물표찰의 문구·폰트 입력 묶음입니다. 문구가 없으면 각 값이 null입니다.
/// Main·Sub 문구의 문제는 <see cref="MainProblem"/>·<see cref="SubProblem"/>에 담기고,
/// <see cref="Key"/>는 입력 전체를 한 문자열로 나타냅니다.
/// </summary>
public sealed record PlantLabelTextInput(
    TemplateTextOutline? Main, TemplateTextOutline? Sub,
    TemplateTextOutline? Han, TemplateTextOutline? Latin,
    string FontName, bool FontSaved)
{
    /// <summary>문구가 하나도 없는 빈 입력입니다.</summary>
    public static PlantLabelTextInput None { get; } =
        new(null, null, null, null, "", false);

    /// <summary>Main 문구의 문제(없으면 null).</summary>
    public PlantLabelTextProblem? MainProblem { get; init; }

    /// <summary>Sub 문구의 문제(없으면 null).</summary>
    public PlantLabelTextProblem? SubProblem { get; init; }

    /// <summary>
    /// 문구 네 개(폰트 키·글자·클러스터 해시, 없으면 "-"), 폰트 이름, 저장 여부, 두 문제를 "|"로 이은 키입니다.
    /// </summary>
    public string Key =>
        string.Join("|", new[] { Main, Sub, Han, Latin }.Select(
            o => o is null ? "-" : o.Font.Key + ":" + o.Text + ":" + CadTemplateInstance.Hash(o.Clusters)))
        + "|" + FontName + "|" + FontSaved.ToString()
        + "|" + Describe(MainProblem) + "|" + Describe(SubProblem);

    /// <summary>
    /// Turns a problem into one Key field. A missing problem gives "-", the same marker used for a
    /// missing outline, so Key always has the same number of "|" fields.
    /// </summary>
    private static string Describe(PlantLabelTextProblem? p)
    {
        if (p is not null)
        {
            // Characters are joined with "," and the parts with ":". Two problems produce
            // different keys only when their kind, characters or detail differ.
            return p.Kind + ":" + string.Join(",", p.Characters) + ":" + p.Detail;
        }
        return "-";
    }
}
