/*
 * Holds the View table. Its texts cover viewport view modes and notes, section-plane kinds,
 * positions and titles, insertion-path readouts and captions, and the dimension labels and
 * banners. Several families of keys differ only in a lower-case suffix token: whole, apart, axial,
 * radial, path, print and solo for Mode and View.Note; yS, yF, x0, xh, xr and xe for Section
 * positions; ok, near, bad and unk for Dim.Tool. Because keys compare ordinally, the token's case
 * must match exactly; "Mode.Axial" would not find "Mode.axial". The merged catalog reads this
 * table first among the extra tables, so Output or Lock entries with equal keys replace the texts
 * here.
 */
using System;
using System.Collections.Generic;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// BL-06 E01 轴承座宿主文本：视口标注（View.*）、剖面（Section.*）与装入路径
/// （Path.*）目录。装入路径按“当前时刻”与“全程结论”分开写：
/// 全程结论来自解析区间，不由采样帧代表整段路径——端点通过或少量帧通过都不能写成全路径无干涉。
/// </summary>
internal static partial class BearingHousingHostStrings
{
    /// <summary>
    /// Section titles take a coordinate and a position name. With 12.5 and the yS text,
    /// Section.Title.axial reads "真实剖面 Y＝12.5（座孔中段，XZ 面）…". PartsMore, RunMore, NarrowMore and
    /// Dim.Tool start with a space and read as suffixes for another string, so trimming them would
    /// join words together. Path.Run writes a full-width "％" while ProgressHead uses an ASCII "%";
    /// both are literal text to the formatter. CoverageFull and CoveragePart are two readings of
    /// the same coverage figure, and the second says that a value below 1 means only part of the
    /// path was checked.
    /// </summary>
    private static readonly Dictionary<string, string> View = new(StringComparer.Ordinal)
    {
        ["Design.BearingHousing.Mode.whole"] = "整体",
        ["Design.BearingHousing.Mode.apart"] = "拆分",
        ["Design.BearingHousing.Mode.axial"] = "垂直于轴线（Y＝…）",
        ["Design.BearingHousing.Mode.radial"] = "过轴线（X＝…）",
        ["Design.BearingHousing.Mode.path"] = "装入过程",
        ["Design.BearingHousing.Mode.print"] = "输出姿态",
        ["Design.BearingHousing.Mode.solo"] = "只看所选",
        ["Design.BearingHousing.View.Current"] = "当前观察",
        ["Design.BearingHousing.View.Back3D"] = "返回 3D",
        ["Design.BearingHousing.View.Note.whole"] = "整体（正常装配）：X 横向、Y 轴线（前 ＋Y）、Z 高；打印成员是实体，轴承、螺钉、螺母（另备件）与安装基面、轴段、工具接近包络（参考）是线框，不打印、不进入输出",
        ["Design.BearingHousing.View.Note.apart"] = "拆分：盖、上盖、轴承与紧固件按显示位移拉开——只改观察，不写回 gFace／gSplit；成品尺寸与检查基准仍按正常装配",
        ["Design.BearingHousing.View.Note.axial"] = "垂直于轴线剖面（Y＝定值，XZ 面；位置：座孔中段、法兰层）：各成员与另备件的分层截面与剖切平面的实际交集（与网格同源，不是网格切片）；只改观察",
        ["Design.BearingHousing.View.Note.radial"] = "过轴线剖面（X＝定值，YZ 面；位置：过轴线、过安装孔、过盖连接孔、过分体连接孔）：各成员与另备件的分层截面与剖切平面的实际交集（与网格同源，不是网格切片）；只改观察",
        ["Design.BearingHousing.View.Note.path"] = "装入过程（{0}%）：每步沿轴直线平移，当前位置来自同一份路径解析；只改观察，不进入输出",
        ["Design.BearingHousing.View.Note.print"] = "输出姿态：{0}（先旋转后落床，X 方向并排间隔 8 mm；另备件与参考不输出；不改工程中的装配摆放）",
        ["Design.BearingHousing.View.PrintMember"] = "{0} {1} → {2}",
        ["Design.BearingHousing.View.Source.Draft"] = "当前草稿／未应用：视口显示当前输入的诊断几何（不提交、不进入输出）",
        ["Design.BearingHousing.View.Source.Await"] = "当前草稿／未应用：生成身份待确认，视口显示按当前规则生成的几何（不进入输出）",
        ["Design.BearingHousing.View.Source.LastValid"] = "上次有效结果 v{0}：当前输入未生成，视口仍显示上次有效结果",
        ["Design.BearingHousing.View.Source.NoResult"] = "当前输入未生成：还没有有效结果",
        ["Design.BearingHousing.Section.Kind.axial"] = "垂直于轴线（Y＝…）",
        ["Design.BearingHousing.Section.Kind.radial"] = "过轴线（X＝…）",
        ["Design.BearingHousing.Section.yS"] = "座孔中段",
        ["Design.BearingHousing.Section.yF"] = "法兰层",
        ["Design.BearingHousing.Section.x0"] = "过轴线",
        ["Design.BearingHousing.Section.xh"] = "过安装孔",
        ["Design.BearingHousing.Section.xr"] = "过盖连接孔",
        ["Design.BearingHousing.Section.xe"] = "过分体连接孔",
        ["Design.BearingHousing.Section.Title.axial"] = "真实剖面 Y＝{0}（{1}，XZ 面）：横轴 X、竖轴 Z；等比例 · 单位 mm",
        ["Design.BearingHousing.Section.Title.radial"] = "真实剖面 X＝{0}（{1}，YZ 面）：横轴 Y、竖轴 Z；等比例 · 单位 mm",
        ["Design.BearingHousing.Section.SeatWall"] = "Dseat {0} · 壁厚 {1}",
        ["Design.BearingHousing.Section.Split"] = "合缝 {0}",
        ["Design.BearingHousing.Section.Seat"] = "Dseat {0} · Lseat {1}（Y＝0 → Lseat）",
        ["Design.BearingHousing.Section.GAxial"] = "gAxial {0}（Lstop {1}）",
        ["Design.BearingHousing.Section.Room"] = "前端容纳余量 {0}（无前限位）",
        ["Design.BearingHousing.Section.Contact"] = "后肩真实名义接触 {0} mm²（允许环带内 {1}，环带外 {2}）",
        ["Design.BearingHousing.Section.Parts"] = "切到：{0}",
        ["Design.BearingHousing.Section.PartsMore"] = " 等 {0} 件",
        ["Design.BearingHousing.Section.Empty"] = "该平面没有切到材料",
        ["Design.BearingHousing.Section.Foot"] = "读同一份分层截面（与网格、接触、路径同源）；浅色是另备件（不打印）；只改观察",
        ["Design.BearingHousing.Path.Whole"] = "全程结论",
        ["Design.BearingHousing.Path.WholeValue"] = "全程：{0}",
        ["Design.BearingHousing.Path.NowLabel"] = "当前时刻（{0}%）",
        ["Design.BearingHousing.Path.ProgressHead"] = "{0}% · {1}",
        ["Design.BearingHousing.Path.ProgressLabel"] = "装入进度 {0}%（只改观察）",
        ["Design.BearingHousing.Path.Coverage"] = "检查覆盖",
        ["Design.BearingHousing.Path.CoverageFull"] = "全部步骤 {0}（检查了到位前的全程）",
        ["Design.BearingHousing.Path.CoveragePart"] = "最低 {0}（小于 1 为部分检查：完整路径未确认）",
        ["Design.BearingHousing.Path.RowLabel"] = "{0} {1}",
        ["Design.BearingHousing.Path.RowValue"] = "本步全程：{0} · 覆盖 {1} · 行程 {2} mm · {3}",
        ["Design.BearingHousing.Path.Run"] = "步内 {0}％～{1}％ {2}",
        ["Design.BearingHousing.Path.RunMore"] = " 等 {0} 段",
        ["Design.BearingHousing.Path.Narrow"] = "窄区间（图中加宽）",
        ["Design.BearingHousing.Path.NarrowItem"] = "{0} {1}：步内 {2}％～{3}％（全程 {4}％～{5}％）",
        ["Design.BearingHousing.Path.NarrowMore"] = " 等 {0} 段",
        ["Design.BearingHousing.Path.FigureCaption"] = "时间轴（危险色＝确定干涉、提醒色＝接近未确认或部分检查、提示色＝预期过盈区与名义接触、细线＝分离；窄于 3 像素的非分离区间加宽显示，真实进度范围见读数；末行放大当前步）",
        ["Design.BearingHousing.Path.NoSteps"] = "没有可检查的装入步骤",
        ["Design.BearingHousing.Path.NotGenerated"] = "实体未生成：装入路径未检查（不按旧值计算）",
        ["Design.BearingHousing.Path.Separate"] = "当前时刻只说明这一刻；全程结论来自解析区间，不是动画帧——端点通过或少量帧通过不能写成全路径无干涉；资料未知的项保持未确认，已知范围内的确定干涉不被其它未知项降级",
        ["Design.BearingHousing.Path.ShowPath"] = "在视口看装入过程",
        ["Design.BearingHousing.Path.ShowApart"] = "拆分观察",
        ["Design.BearingHousing.Card.Now"] = "当前时刻（{0}%）",
        ["Design.BearingHousing.Dim.Group.env"] = "成品包络",
        ["Design.BearingHousing.Dim.Group.bore"] = "座孔与轴向",
        ["Design.BearingHousing.Dim.Group.mount"] = "安装与紧固",
        ["Design.BearingHousing.Dim.Group.out"] = "输出包络",
        ["Design.BearingHousing.Dim.Group.Path"] = "当前读数",
        ["Design.BearingHousing.Dim.Value"] = "{0} {1}",
        ["Design.BearingHousing.Dim.EnvelopeX"] = "成品 X",
        ["Design.BearingHousing.Dim.EnvelopeY"] = "成品 Y",
        ["Design.BearingHousing.Dim.EnvelopeZ"] = "成品 Z（含计入的另备件）",
        ["Design.BearingHousing.Dim.Seat"] = "Dseat {0}＝D {1}＋ΔD {2} · 单边 {3}",
        ["Design.BearingHousing.Dim.Shoulder"] = "后肩 Y＝0 · 开口 ⌀{0} · 厚 {1}",
        ["Design.BearingHousing.Dim.Axial"] = "Lstop {0} · gAxial {1}",
        ["Design.BearingHousing.Dim.Room"] = "前端容纳余量 {0}（无前限位）",
        ["Design.BearingHousing.Dim.Hc"] = "Hc {0}（Z＝0 → 轴心）",
        ["Design.BearingHousing.Dim.Screw"] = "{0} · L{1}",
        ["Design.BearingHousing.Dim.Tool"] = " · 工具 {0}",
        ["Design.BearingHousing.Dim.Tool.ok"] = "可达",
        ["Design.BearingHousing.Dim.Tool.near"] = "接近（未确认）",
        ["Design.BearingHousing.Dim.Tool.bad"] = "受阻",
        ["Design.BearingHousing.Dim.Tool.unk"] = "未确认",
        ["Design.BearingHousing.Dim.OutValue"] = "{0} 输出 {1}",
        ["Design.BearingHousing.Dim.PrintValue"] = "{0} · {1} · {2}",
        ["Design.BearingHousing.Dim.NowSuffix"] = "（当前时刻；全程结论见右栏）",
        ["Design.BearingHousing.Dim.ApartNote"] = "拆分观察：位移只是显示，不写回 gFace／gSplit，不改检查基准",
        ["Design.BearingHousing.Dim.Banner.Await"] = "生成身份待确认：标注为按当前规则生成的草稿几何（不进入输出）",
        ["Design.BearingHousing.Dim.Banner.Conflict"] = "当前草稿／未应用：标注为当前输入的诊断几何",
        ["Design.BearingHousing.Dim.Banner.Building"] = "正在生成：标注为上次有效结果",
        ["Design.BearingHousing.Dim.Banner.Committed"] = "当前输入未生成，标注为上次有效结果 v{0}",
        ["Design.BearingHousing.Dim.Banner.Preview"] = "当前输入未生成，标注为上次有效预览",
    };
}
