/*
 * Holds the fixed mobile presentation data for the pattern coaster template. It sorts parameter
 * ids into five display groups and gives help text for each parameter. It also gives help for each
 * choice, keyed as "parameterId=value", and it hides some parameters, whole id families by prefix,
 * and single choices. PatternCoasterTemplateAdapter returns this value from its Presentation
 * property.
 */
namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>手机端杯垫参数说明与分组。</summary>
public static class PatternCoasterMobilePresentation
{
    /// <summary>
    /// Built once when the class is first used and shared by every caller. HiddenChoices uses the
    /// same "id=value" key form as ChoiceHelp. Hiding "pt.src=svg" and the "cu." family matches
    /// Build in PatternCoasterTemplateAdapter, which rejects an SVG pattern source and an enabled
    /// cup reference, and CreatePreset, which sets cu.use to false.
    /// </summary>
    public static CadMobileTemplatePresentation Value { get; } = new()
    {
        Groups =
        [
            new("外形与尺寸", ["sh", "sec", "b.lock", "b.D", "b.W", "b.L", "b.Ro", "b.T", "b.bw", "b.H"]),
            new("图案", ["pt.mode", "pt.pos", "pt.src", "pt.e", "pt.h", "pt.x", "pt.y", "pt.rot", "pt.s"]),
            new("同心水波", ["wv.n", "wv.r0", "wv.w", "wv.p"]),
            new("珠纹", ["dt.path", "dt.n", "dt.rd", "dt.rc", "dt.a0"]),
            new("打印摆放", ["out.pose", "out.rot"])
        ],
        Help = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // 外形与尺寸
            ["sh"] = "杯垫外形。",
            ["sec"] = "整块平面，或四周有凸边、中间浅槽。",
            ["b.lock"] = "开启后长宽保持相等（方形）。",
            ["b.D"] = "圆形杯垫的外径。",
            ["b.W"] = "圆角矩形杯垫的外宽。",
            ["b.L"] = "圆角矩形杯垫的外长；长宽锁定时与外宽相同。",
            ["b.Ro"] = "圆角矩形四角的圆角半径。",
            ["b.T"] = "杯垫底板厚度。",
            ["b.bw"] = "外圈边框带的宽度：浅槽款为凸边宽度，图案放在边框时为图案带宽。",
            ["b.H"] = "浅槽款四周凸边高出底面的高度。",
            // 图案
            ["pt.mode"] = "图案刻进表面、凸出表面，或不加图案。",
            ["pt.pos"] = "图案放在中间区域还是外圈边框带上。",
            ["pt.src"] = "选择内置图案。",
            ["pt.e"] = "图案凹刻的深度，需小于底厚。",
            ["pt.h"] = "图案凸起的高度。",
            ["pt.x"] = "图案中心相对杯垫中心的左右偏移。",
            ["pt.y"] = "图案中心相对杯垫中心的前后偏移。",
            ["pt.rot"] = "图案的旋转角度。",
            ["pt.s"] = "图案长边的尺寸。",
            // 水波
            ["wv.n"] = "同心圆环的圈数。",
            ["wv.r0"] = "最内圈圆环的半径。",
            ["wv.w"] = "每一圈圆环的线宽。",
            ["wv.p"] = "相邻两圈圆环的间距。",
            // 珠纹
            ["dt.path"] = "圆珠沿哪条路径排列。",
            ["dt.n"] = "圆珠的个数。",
            ["dt.rd"] = "每颗圆珠的半径。",
            ["dt.rc"] = "圆珠所在圆的半径。",
            ["dt.a0"] = "第一颗圆珠的起始角度。",
            // 摆放
            ["out.pose"] = "导出时杯垫在打印平台上的朝向。",
            ["out.rot"] = "导出时绕竖直方向旋转的角度。"
        },
        ChoiceHelp = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sec=flat"] = "整块平面",
            ["sec=groove"] = "四周凸边、中间浅槽，可接住水滴",
            ["pt.mode=none"] = "不加图案",
            ["pt.mode=engrave"] = "图案刻进表面",
            ["pt.mode=emboss"] = "图案凸出表面",
            ["pt.pos=inner"] = "图案在中间区域",
            ["pt.pos=border"] = "图案沿外圈边框带",
            ["pt.src=waves"] = "一圈圈同心圆环",
            ["pt.src=dots"] = "沿圆周排列的圆珠",
            ["pt.src=flower"] = "四瓣花图案",
            ["dt.path=circle"] = "沿指定半径的圆排列",
            ["dt.path=mid"] = "沿边框带中线排列",
            ["out.pose=flat"] = "底面贴打印平台",
            ["out.pose=flip"] = "翻转，顶面贴打印平台"
        },
        HiddenParameters = new HashSet<string>(StringComparer.Ordinal) { "pt.unit", "pt.res", "mv.lift" },
        HiddenPrefixes = ["cu.", "q.", "ck.", "pr.", "as.", "ev.", "id."],
        // 手机端本期不开放外部 SVG 图案。
        HiddenChoices = new HashSet<string>(StringComparer.Ordinal) { "pt.src=svg" }
    };
}
