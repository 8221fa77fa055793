/*
 * Supplies the fixed phone-side presentation for the F09 device stand as a single static
 * CadMobileTemplatePresentation instance. It sorts parameter Ids into labelled sections, attaches
 * Chinese help text to each parameter and to selected choice values, and marks some parameters, Id
 * prefixes and choices as hidden. Help, choice-help and hidden lookups use ordinal comparison, so
 * Ids must match exactly, including case. Choice entries are keyed as "parameterId=value". The
 * instance is built once when the class initialises, and DeviceStandTemplateAdapter.Presentation
 * returns this same object to every caller.
 */
using TorviNia.Core.Templates;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>F09 手机端文案：参数使用能直接对应到支架的中文；字段 Id 一律不改。</summary>
public static class DeviceStandMobilePresentation
{
    /// <summary>
    /// The groups give the section order on the form, and the field Ids must stay equal to the
    /// definition's parameter Ids, because only the labels are localised here. Tablet usage is
    /// covered twice: the whole "usage" parameter is hidden and appears in no group, and the
    /// "usage=tablet" choice is hidden as well. Any Id under the "manual." prefix is listed as
    /// hidden. Per the angMode help, the two modes only change how the angle is described, and
    /// "ang" is always entered as α. For example, α = 60° reads as β = 30° in vert mode.
    /// </summary>
    public static CadMobileTemplatePresentation Value { get; } = new CadMobileTemplatePresentation
    {
        Groups =
        [
            new("参考设备（不打印）", ["dW", "dH", "dT", "dR", "dM"]),
            new("放置与角度", ["orient", "angMode", "ang"]),
            new("设备容纳", ["gap"]),
            new("有效屏幕区（选填）", ["scr.on", "scr.b", "scr.t", "scr.s"]),
            new("背面凸起（选填）", ["cam.on", "cam.x", "cam.y", "cam.w", "cam.h", "cam.p"]),
            new("结构与支承", ["struct", "sizing"]),
            new("底座", ["Ws", "cc", "ws2", "DbMode", "Db", "mr", "mf", "tb", "rb"]),
            new("承托、托台与前挡", ["Ls", "ts", "tl", "hl", "tlip", "liftMode", "lift"]),
            new("后撑与横梁", ["tr", "ra", "tx"]),
            new("插接（两片配合）", ["tp", "dj", "Lins", "eEnd", "wt", "ct", "dx", "wb", "bh"]),
            new("脚垫槽（选填）", ["pad.on", "pad.use", "pad.d", "pad.s", "pad.t", "pad.m"]),
            new("边充边用", ["chg.on", "chg.edge", "chg.pos", "chg.w", "chg.t", "chg.L", "chg.s", "chg.d",
                             "chg.bootOn", "chg.bL", "chg.bD", "chg.bR", "chg.exit", "chg.chc", "chg.desk"]),
        ],
        Help = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["orient"] = "手机竖着放还是横着放；设备尺寸始终按竖放时的宽 × 高填写。",
            ["struct"] = "支架的整体结构，均为一件打印。",
            ["sizing"] = "底座占地大小，影响底座宽度、支承间距等的默认取值。",
            ["angMode"] = "同一个角度的两种说法，切换不改变模型；下方角度始终按 α（屏幕与桌面夹角）填写。",
            ["dW"] = "手机竖放时的宽度（含手机壳），只用于计算支架尺寸，不会打印出来。",
            ["dH"] = "手机竖放时的高度（含手机壳）。",
            ["dT"] = "手机带壳后的厚度，决定卡槽宽度，请按实际测量填写。",
            ["ang"] = "屏幕与桌面的夹角，数值越小屏幕越往后仰。",
            ["dR"] = "手机外形四角的圆角半径，用于检查托台和前挡是否贴合。",
            ["dM"] = "手机质量，用于估算重心与稳定性；不知道时填 0。",
            ["gap"] = "卡槽比带壳厚度多留的总间隙，越大越容易放入，也越松。",
            ["scr.on"] = "开启后检查前挡是否挡住屏幕显示区域。",
            ["scr.b"] = "屏幕显示区到手机下边缘的距离（竖放时）。",
            ["scr.t"] = "屏幕显示区到手机上边缘的距离（竖放时）。",
            ["scr.s"] = "屏幕显示区到手机左右边缘的距离（竖放时）。",
            ["cam.on"] = "开启后检查摄像头等背面凸起会不会压在承托面上。",
            ["cam.x"] = "凸起中心到手机原左边的距离。",
            ["cam.y"] = "凸起中心到手机原顶边的距离。",
            ["cam.w"] = "凸起区域的宽度。",
            ["cam.h"] = "凸起区域的高度。",
            ["cam.p"] = "凸起高出手机壳背面的高度。",
            ["Ws"] = "一体结构时支架的整体宽度。",
            ["cc"] = "双侧支撑时左右两个支撑中心之间的距离。",
            ["ws2"] = "双侧支撑时每一侧支撑的宽度。",
            ["DbMode"] = "底座前后深度由软件自动计算，还是使用下方手动填写的值。",
            ["Db"] = "底座前后深度，“底座深方式”为手动时生效。",
            ["mr"] = "手机重心投影到底座后缘至少留出的距离，越大越不容易向后翻。",
            ["mf"] = "托台前方额外留出的底座长度。",
            ["tb"] = "底板厚度。",
            ["rb"] = "底座四角的圆角半径。",
            ["Ls"] = "后承托面沿倾斜方向的长度，越长对手机背面支撑越多。",
            ["ts"] = "后承托板的厚度。",
            ["tl"] = "托住手机下边缘的托台厚度。",
            ["hl"] = "前挡高度，防止手机滑出；过高会挡住屏幕下部。",
            ["tlip"] = "前挡的厚度。",
            ["liftMode"] = "手机下边缘是否需要额外抬高：自动时按充电接头所需空间计算。",
            ["lift"] = "在结构所需高度之上再把手机下边缘抬高的距离，“额外抬高方式”为手动时生效。",
            ["tr"] = "后撑的厚度。",
            ["ra"] = "后撑上端在承托板上的位置，按承托长度的百分比计。",
            ["tx"] = "双侧支撑后部连接横梁的厚度。",
            ["tp"] = "承托板插入底座那一段的厚度。",
            ["dj"] = "承托板与插槽之间的装配总间隙，越大越好插，也越松。",
            ["Lins"] = "承托板插入底座的深度。",
            ["eEnd"] = "插到底时槽底多留的余量。",
            ["wt"] = "插舌的宽度。",
            ["ct"] = "两个插舌中心之间的距离。",
            ["dx"] = "插舌左右方向的总间隙。",
            ["wb"] = "插槽后壁的厚度。",
            ["bh"] = "插槽底部剩余的实体厚度。",
            ["pad.on"] = "在底面预留圆形脚垫槽，可贴另购的防滑脚垫。",
            ["pad.use"] = "按已贴好另购脚垫的状态计算设备离桌面的高度。",
            ["pad.d"] = "脚垫槽直径，按脚垫尺寸填写。",
            ["pad.s"] = "脚垫槽深度。",
            ["pad.t"] = "实际脚垫的厚度。",
            ["pad.m"] = "脚垫槽中心到底座边缘的距离。",
            ["chg.on"] = "为充电线预留通道，可以一边充电一边使用。",
            ["chg.edge"] = "手机充电口所在的边（按竖放时）。",
            ["chg.pos"] = "充电口中心偏离这条边中点的距离，0 表示居中。",
            ["chg.w"] = "充电线插头外壳的宽度。",
            ["chg.t"] = "充电线插头外壳的厚度。",
            ["chg.L"] = "插头插好后露在手机外面的长度。",
            ["chg.s"] = "插拔时插头需要移动的距离。",
            ["chg.d"] = "充电线的直径。",
            ["chg.bootOn"] = "开启后额外检查线尾护套与线缆弯曲需要的空间。",
            ["chg.bL"] = "插头尾部护套的长度。",
            ["chg.bD"] = "护套的直径。",
            ["chg.bR"] = "线缆允许弯曲的最小半径。",
            ["chg.exit"] = "充电线从支架前方还是后方引出。",
            ["chg.chc"] = "线缆通道每一侧多留的空隙。",
            ["chg.desk"] = "线缆最低处到桌面至少留出的距离。",
        },
        ChoiceHelp = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["orient=portrait"] = "竖着放，原底边在下",
            ["orient=landscape"] = "逆时针转 90°，原底边到右侧",
            ["struct=S01"] = "一件打印：底座、承托、托台、前挡与后撑连成一体",
            ["struct=S02"] = "一件打印：左右两侧支撑，中间让出背面与接口",
            ["sizing=compact"] = "占地小，适合常见手机",
            ["sizing=wide"] = "底座更宽更深，稳定余量更大",
            ["angMode=desk"] = "按屏幕与桌面的夹角 α 描述",
            ["angMode=vert"] = "按相对竖直后仰的角度 β 描述（β = 90° − α）",
            ["DbMode=auto"] = "按重心与后余量自动计算",
            ["DbMode=manual"] = "使用“底座深（手动）”的值",
            ["liftMode=auto"] = "按充电通路所需自动抬高",
            ["liftMode=manual"] = "使用“设备下缘额外抬高（手动）”的值",
            ["chg.exit=front"] = "线从支架前方引出",
            ["chg.exit=back"] = "线从支架后方引出",
        },
        HiddenParameters = new HashSet<string>(StringComparer.Ordinal)
        {
            // 手机端只开放手机用途。
            "usage",
        },
        HiddenPrefixes = ["manual."],
        HiddenChoices = new HashSet<string>(StringComparer.Ordinal)
        {
            // S03 非一件打印，手机端不开放；平板用途随 usage 整体隐藏。
            "struct=S03", "usage=tablet",
        },
    };
}
