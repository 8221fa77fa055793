/*
 * Holds the Output table of ordinal-keyed Chinese texts. It covers the output envelope, fit on the
 * target device, parts-list lines and the per-member export manifest. The class's merged catalog
 * reads this table after View and before Lock, so a Lock entry with the same key would replace the
 * text here.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// BL-06 E01 轴承座宿主文本：输出包络（Output.*）与逐件清单（Manifest.*）目录。
/// </summary>
internal static partial class BearingHousingHostStrings
{
    /// <summary>
    /// Keys match exactly and are case-sensitive because the comparer is ordinal. Values are
    /// composite format strings whose {n} slots are filled by position. For example, SizeBlock
    /// takes three arguments: "60×40×104", "Z" and "104" give "本次实际输出包络 60×40×104，Z 向 104 mm 超出…".
    /// SizeBlockDetail starts with a full-width "；", so it reads as a continuation clause, not a
    /// standalone sentence.
    /// </summary>
    private static readonly Dictionary<string, string> Output = new(StringComparer.Ordinal)
    {
        ["Design.BearingHousing.Output.ThisCondition"] = "本次目标设备 {0} · 本次工艺设备 {1} · 方向 {2}",
        ["Design.BearingHousing.Output.FitUse"] = "本次试配适用性：{0}",
        ["Design.BearingHousing.Output.TargetMfg"] = "本次目标制造：{0}",
        ["Design.BearingHousing.Output.TargetPending"] = "预检后按本次实际输出网格判定",
        ["Design.BearingHousing.Output.TargetFits"] = "放得下",
        ["Design.BearingHousing.Output.TargetOutSlice"] = "放不下（制造限制：{0}）· 不能按此设备切片",
        ["Design.BearingHousing.Output.TargetOutExport"] = "放不下（制造限制：{0}）· 可导出模型，但该设备放不下",
        ["Design.BearingHousing.Output.TargetSizeOver"] = "超过 E/J 产品硬上限 100（本次实际输出 {0}）· 不能输出",
        ["Design.BearingHousing.Output.SizeBlock"] = "本次实际输出包络 {0}，{1} 向 {2} mm 超出 E/J 产品硬上限（各轴 0＜尺寸≤100 mm）",
        ["Design.BearingHousing.Output.SizeBlockDetail"] = "；按本次输出姿态的实际网格判定，与设备是否放得下无关：换大设备、改用编辑摆放或复制为独立几何副本都不能绕过，不会自动缩放；本批不输出、不写记录。",
        ["Design.BearingHousing.Output.BomPurchased"] = "另备件：{0}",
        ["Design.BearingHousing.Output.BomProduct"] = "产品尺寸：{0}",
        ["Design.BearingHousing.Output.BomLimits"] = "限制：{0}",
        ["Design.BearingHousing.Output.ConditionPending"] = "「{0}」的 J03 档位还没读回，本次输出条件不完整：本次确认已失效，请重新预检（未输出、未写记录）",
        ["Design.BearingHousing.Manifest.Note"] = "逐件清单：与输出预览同一最终结果与姿态；工程中记录了每件的输出版本、签名、姿态与设备",
        ["Design.BearingHousing.Manifest.Action.Stl"] = "导出 STL",
        ["Design.BearingHousing.Manifest.Action.3mf"] = "导出 3MF（制造）",
        ["Design.BearingHousing.Manifest.Action.Slice"] = "发送到切片 · {0}",
        ["Design.BearingHousing.Manifest.Pose.Recommended"] = "逐成员输出姿态（本次输出覆盖，不改工程中的装配摆放）",
        ["Design.BearingHousing.Manifest.Pose.Edit"] = "编辑摆放",
        ["Design.BearingHousing.Manifest.Layout.Separate"] = "每个打印成员独立一件、逐件一个文件（不融合为一个物品）",
        ["Design.BearingHousing.Manifest.Layout.Merged"] = "所选打印成员写进同一个文件，各件仍是独立的三角面组（不融合为一个物品）",
        ["Design.BearingHousing.Manifest.Layout.3mf"] = "每个打印成员是 3MF 里的一个独立对象（不融合为一个物品）",
        ["Design.BearingHousing.Manifest.Excluded"] = "轴承、螺钉、螺母（另备件）与安装基面、轴段、工具包络、尺寸线、剖面与过程轨迹（参考／观察）零混入 STL／制造 3MF／切片；STL 不保存参数或重编辑能力",
        ["Design.BearingHousing.Manifest.NotExported"] = "{0}（本次未勾选）",
        ["Design.BearingHousing.Manifest.File.Merged"] = "{0}（合并文件）",
        ["Design.BearingHousing.Manifest.File.3mf"] = "{0} · 对象「{1}」",
        ["Design.BearingHousing.Manifest.File.Slice"] = "切片交接文件（应用私有目录，不写用户文件）",
    };
}
