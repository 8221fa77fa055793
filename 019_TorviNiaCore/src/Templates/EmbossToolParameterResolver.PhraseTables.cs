/*
 * Holds the zh-CN wording and key vocabulary for the emboss tool parameter resolver as static
 * read-only data. Short private key arrays group draft parameter names by their prefix. Public
 * lists name the check layers, layer states, process phases, adoption switches and structural
 * toggles. Five key-to-text tables hold general wording, issue messages, status words, relation
 * readings and result summaries. Each public list holds bare ids whose display text sits in a
 * table under a prefixed key, so the layer id "spin" is shown through "lay.spin" or
 * "lay.short.spin", and the phase id "put" through "phase.put" and "mover.put". Two Lazy fields
 * defer calling BuildPhrases and BuildResources until their Value is first read.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// F32 参数表的 zh-CN 专用规范显示入口。草稿中的复合表达式由这里统一
    /// 取值；原字符串、模板默认值与生成库默认值不隐式等同。
    /// </summary>
    public static partial class EmbossToolParameterResolver
    {
        /// <summary>
        /// Three kinds of physical evidence record. The tables below hold rows for each of the
        /// three ids: a name under real.&lt;id&gt;; five record-state texts under
        /// rec.&lt;id&gt;.unverified, record, stale, incomplete and na; and short condition labels
        /// under ev.short.&lt;id&gt;.*. For example, "fit" reads 实物装配／转动 through real.fit. "real"
        /// is also the last entry of Layers.
        /// </summary>
        private static readonly string[] RealKinds =
            { "pr", "fit", "us" };
        /// <summary>
        /// Roller body radius R0, length B and bore db. All three also appear in RollerKeys, and
        /// their suffixes match the labels evsub.tool.R0, evsub.tool.B and evsub.tool.db.
        /// label.outerRoller prints R0 and B as its two slots.
        /// </summary>
        private static readonly string[] RollerToolKeys =
            { "r.R0", "r.B", "r.db" };
        /// <summary>
        /// Circumferential repeat fields. The same four keys, in the same order, open CycleKeys,
        /// which adds only cy.tpu. Each suffix has a label under evsub.rep (nx, nth, px, ox), so
        /// nth reads 周向重复数.
        /// </summary>
        private static readonly string[] CycleRepKeys =
            { "cy.nx", "cy.nth", "cy.px", "cy.ox" };
        /// <summary>
        /// Plate safety margin m and minimum residual thickness rmin. They are also the last two
        /// entries of PlateBodyKeys. They are labelled by evsub.chk.m and evsub.chk.rmin rather
        /// than by a plate-specific group.
        /// </summary>
        private static readonly string[] PlateCheckKeys =
            { "k.m", "k.rmin" };
        /// <summary>
        /// Content placement: offsets dx and dy, scale sc, rotation rot, and the line width k.w,
        /// which sits under the k prefix rather than i. Every suffix has a label under
        /// evsub.content. The wording of switch.fit.scale and fix.art.scale treats line width as
        /// not following the scale, so sc and k.w stay independent values.
        /// </summary>
        private static readonly string[] ArtTransformKeys =
            { "i.dx", "i.dy", "i.sc", "i.rot", "k.w" };
        /// <summary>
        /// Planar array fields: counts nx and ny, pitches px and py, and centre ox and oy. Every
        /// suffix is labelled under evsub.rep. The fix.array.nx, fix.array.ny and fix.array.px
        /// texts each change one of these while saying the paired value stays as it is; for
        /// example, the column count changes while the pitch is kept.
        /// </summary>
        private static readonly string[] ArrayKeys =
            { "ar.nx", "ar.ny", "ar.px", "ar.py", "ar.ox", "ar.oy" };
        /// <summary>
        /// CycleRepKeys plus cy.tpu. The label for cy.tpu is evsub.chk.tpu, 目标节距, not an evsub.rep
        /// entry. The pitchTarget issue compares that target with the actual pitch from R0 and the
        /// repeat count. It offers two explicit choices rather than changing either value.
        /// </summary>
        private static readonly string[] CycleKeys =
            { "cy.nx", "cy.nth", "cy.px", "cy.ox", "cy.tpu" };
        /// <summary>
        /// All roller-style fields. It starts with the shared depth k.a and the roller body, band,
        /// bore, radial material, phase and seam keys. It ends with the nine yoke keys in exactly
        /// the order of YokeKeys, so it overlaps RollerToolKeys on three entries and YokeKeys on
        /// nine. Each array is its own literal, so a key added to YokeKeys is not added here. The
        /// band and mw suffixes are labelled under evsub.chk, while ph and seam are labelled under
        /// evsub.rep.
        /// </summary>
        private static readonly string[] RollerKeys =
            { "k.a", "r.R0", "r.B", "r.band", "r.db", "r.mw", "r.ph", "r.seam",
              "y.ga", "y.tf", "y.gr", "y.df", "y.bd", "y.zh", "y.yf", "y.hw", "y.hl" };
        /// <summary>
        /// Yoke geometry, labelled under evsub.yoke: axial gap ga, arm thickness tf, radial margin
        /// gr, arm hole df, beam depth bd, half thickness zh, forward reach yf, handle half width
        /// hw and handle length hl. The part before the dot picks the group, so y.hw is the handle
        /// half width and not one of the hw.* hardware keys.
        /// </summary>
        private static readonly string[] YokeKeys =
            { "y.ga", "y.tf", "y.gr", "y.df", "y.bd", "y.zh", "y.yf", "y.hw", "y.hl" };
        /// <summary>
        /// Plate body: thickness k.t and depth k.a, then the two PlateCheckKeys entries. k.a also
        /// appears in RollerKeys, so the depth field belongs to both body groups, with the label
        /// evsub.tool.a.
        /// </summary>
        private static readonly string[] PlateBodyKeys =
            { "k.t", "k.a", "k.m", "k.rmin" };
        /// <summary>
        /// Spare shaft set, labelled under evsub.hw. The entries are shank diameter ds, length
        /// under head L, smooth length Ls, head diameter dh and thickness th, washer outer diameter
        /// wd, inner hole wi and thickness wt, nut thickness nt and across-flats nf, and diameter
        /// tolerance ed. The adoption flag hw.use sits in UseSwitchKeys, and the axial pair sits in
        /// AxisKeys, although all of these share the hw prefix.
        /// </summary>
        private static readonly string[] HardwareKeys =
            { "hw.ds", "hw.L", "hw.Ls", "hw.dh", "hw.th", "hw.wd", "hw.wi", "hw.wt",
              "hw.nt", "hw.nf", "hw.ed" };
        /// <summary>
        /// Axial diagnosis pair: displacement hw.ax and its tolerance hw.ea. They are kept apart
        /// from HardwareKeys although they share its prefix. Their labels are evsub.ax.ax and
        /// evsub.ax.ea, and ev.short.x.ax names the group as 轴向诊断.
        /// </summary>
        private static readonly string[] AxisKeys =
            { "hw.ax", "hw.ea" };
        /// <summary>
        /// Material coupon: centre cx and cy, width w, depth d and thickness D. mt.d and mt.D
        /// differ only by letter case, so they stay two keys only under a case-sensitive comparison
        /// such as the ordinal one NoRaw uses.
        /// </summary>
        private static readonly string[] MaterialKeys =
            { "mt.cx", "mt.cy", "mt.w", "mt.d", "mt.D" };
        /// <summary>
        /// Rigid support block: centre cx and cy, width w, depth d, height z and its tolerance ez.
        /// Every suffix has a matching evsub.sp label.
        /// </summary>
        private static readonly string[] SupportKeys =
            { "sp.cx", "sp.cy", "sp.w", "sp.d", "sp.z", "sp.ez" };
        /// <summary>
        /// Reference obstacle: position x, y and z, size w, h and d, and per-axis tolerances ex, ey
        /// and ez. Every suffix has an evsub.ob label. In those labels h is shown as 深 and d as 高.
        /// </summary>
        private static readonly string[] ObstacleKeys =
            { "ob.x", "ob.y", "ob.z", "ob.w", "ob.h", "ob.d", "ob.ex", "ob.ey", "ob.ez" };
        /// <summary>
        /// One shared empty map whose keys compare ordinally, by exact code units and independent
        /// of culture. The field is static readonly and typed as IReadOnlyDictionary, so every read
        /// yields this same instance and no entry can be added through it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoRaw =
            new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// The nine check layers in display order. Each id has a numbered title lay.&lt;id&gt; and
        /// a short title lay.short.&lt;id&gt; in StatusPhrases; for example, "spin" reads 4 旋转路径
        /// and 旋转路径. As a get-only property with an initializer, the list is created once at type
        /// initialization, and every read returns it.
        /// </summary>
        public static IReadOnlyList<string> Layers { get; } =
            ["geom", "tex", "fit", "spin", "press", "rigid", "mfg", "ck", "real"];
        /// <summary>
        /// The first six Layers entries in the same order. It leaves out mfg, ck and real.
        /// </summary>
        public static IReadOnlyList<string> StatusLineLayers { get; } =
            ["geom", "tex", "fit", "spin", "press", "rigid"];
        /// <summary>
        /// The first seven Layers entries in the same order. Compared with StatusLineLayers it adds
        /// mfg, and it also leaves out the two record layers ck and real.
        /// </summary>
        public static IReadOnlyList<string> CheckSummaryLayers { get; } =
            ["geom", "tex", "fit", "spin", "press", "rigid", "mfg"];
        /// <summary>
        /// Eleven layer state ids. Each has a display word st.&lt;id&gt; in StatusPhrases; for
        /// example, "off" reads 未采用（未核对）, so an unadopted item reads as unchecked, not as passed.
        /// st.itemSep in BasePhrases shares the st. prefix but is a list separator, not a state.
        /// </summary>
        public static IReadOnlyList<string> StateValues { get; } =
            ["ok", "partial", "bad", "unknown", "off", "na", "unverified", "record",
                "out", "pend", "none"];
        /// <summary>
        /// Twelve process phases. app, hold and lift cover pressing with the plate; put, shaft,
        /// lock and seat assemble the roller into the yoke; unlock, unshaft and unput take it
        /// apart; turn and roll follow. Each id has a name under phase.&lt;id&gt; and a note on
        /// what moves and what stays fixed under mover.&lt;id&gt; in StatusPhrases.
        /// </summary>
        public static IReadOnlyList<string> Phases { get; } =
            ["app", "hold", "lift", "put", "shaft", "lock", "seat", "unlock",
                "unshaft", "unput", "turn", "roll"];
        /// <summary>
        /// Adoption switches for the five reference groups. Each prefix has a name
        /// ref.&lt;prefix&gt; and a scope ref.&lt;prefix&gt;.what in BasePhrases; for example, tr
        /// reads 描摹参考图, and its scope says it stays out of manufactured geometry. switch.use.on and
        /// switch.use.off word the change, and both keep the stored values.
        /// </summary>
        public static IReadOnlyList<string> UseSwitchKeys { get; } =
            ["hw.use", "mt.use", "sp.use", "ob.use", "tr.use"];
        /// <summary>
        /// Eleven draft keys for structural choices and on/off toggles. They share prefixes with
        /// the numeric groups: k.pol sits beside the k fields, i.on beside the i placement keys,
        /// and ar.on and cy.on beside ArrayKeys and CycleKeys. The switch.* texts in BasePhrases
        /// carry the confirmation wording for such changes; for example, switch.style.title has
        /// separate toS01 and toS02 detail lines.
        /// </summary>
        public static IReadOnlyList<string> DimensionKeys { get; } =
            ["style", "k.pol", "o.src", "o.lib", "i.src", "i.lib", "i.on",
                "t1.on", "t2.on", "ar.on", "cy.on"];

        /// <summary>
        /// General wording as key and text pairs, grouped under the Chinese section comments. Texts
        /// use numbered placeholders in composite-format style. For example, field.range given 20,
        /// 150 and a unit string reads 超出本轮候选支持域 20…150 followed by the unit and the fixed tail.
        /// Anything filling them with composite formatting must pass at least the highest index
        /// plus one argument, or a FormatException follows. Some entries only join pieces:
        /// st.itemSep is a bare separator, and status.item, ev.group and ev.detail combine two
        /// values. As an array, this table keeps declaration order and does not itself reject a
        /// repeated key.
        /// </summary>
        private static readonly (string Key, string Text)[] BasePhrases =
        {
            // 字段与共同文本 token。
            ("field.required", "请输入数值（必填）"),
            ("field.format", "格式错误：「{0}」不是有限数字（原文保留，不改成 0 或旧值）"),
            ("field.int", "请输入整数（原文「{0}」保留，不四舍五入）"),
            ("field.range", "超出本轮候选支持域 {0}…{1}{2}（原值保留，不夹成合法值；90 mm 只是默认推荐）"),
            ("dormant", "{0}（休眠，不参与当前生成）：{1}"),
            ("content.unreadable", "{0}的内容无法读取（原文保留，不当作空内容）"),
            ("content.unreadableItems", "纹理条目无法读取（原文保留，不当作没有图案）"),
            ("pol.pos", "工具凸纹"), ("pol.neg", "工具凹纹"),
            ("src.lib", "参数化外形"), ("src.svg", "导入 SVG"), ("src.draw", "自绘"),
            ("isrc.lib", "基础图案"), ("isrc.draw", "自绘"), ("isrc.svg", "导入 SVG"),
            ("font.sans", "内置黑体"), ("font.serif", "内置宋体"),
            ("align.l", "左"), ("align.c", "中"), ("align.r", "右"),
            ("clip.keep", "保留完整单元"), ("clip.clip", "裁切到工作区"),
            ("dir.tail", "轴端先入"), ("dir.head", "轴头先入"),
            ("rkm.auto", "取最大工作半径"), ("rkm.manual", "手动"),
            ("rep.array", "平面阵列"), ("rep.cycle", "圆周周期阵列"),
            ("view.src", "源图（期望图案；平板从材料上方看）"),
            ("view.tool", "工具工作面（平板 x 取反一次；滚轮是外表面展开）"),
            ("view.unroll", "展开稿与接缝（周期域；0／C0 是同一条边）"),
            ("view.print", "理想印迹（只含本模型能依据几何给出的结果）"),
            ("refsrc.demo", "示例"), ("refsrc.meas", "用户提供／测量"),
            ("refsrc.conf", "已确认测量"), ("refsrc.unk", "存在但尺寸未知"),
            ("refsrc.unrec", "来源未记录／待确认"),
            ("ref.hw", "另备轴紧固组"), ("ref.mt", "材料试片"),
            ("ref.sp", "刚性支承"), ("ref.ob", "参考障碍"),
            ("ref.tr", "描摹参考图"), ("ref.hw.what", "装配配合"),
            ("ref.mt.what", "材料压纹范围"), ("ref.sp.what", "支承关系"),
            ("ref.ob.what", "障碍关系"), ("ref.tr.what", "（只作描摹，不进入制造几何）"),
            ("evmat.other", "其他"),
            ("trace.note", "描摹参考图只作参考，不进入制造路径"),
            ("trace.keep", "将描摹参考图保存到本工程（仅本地，不上传）"),
            ("svg.keep", "将原始 SVG 保存到本工程（仅本地，不上传）"),
            // 资源、素材与导入。
            ("res.active", "活动原始素材缺失（不能重新处理源素材）：{0}"),
            ("res.dormant", "休眠素材缺失（不阻断当前几何）：{0}"),
            ("snap.missing", "最终几何快照缺失"),
            ("snap.struct", "二进制结构不合法：{0}"), ("snap.sig", "快照内容签名 {0} 与记录 {1} 不符"),
            ("snap.mesh", "快照网格自检不通过：{0}"),
            ("svg.loss.text", "文字未转曲（不进入模型）"),
            ("svg.loss.image", "位图图像（不进入模型；描摹参考请用“描摹参考图”）"),
            ("svg.loss.badNumber", "坐标无效"), ("svg.loss.nestedSvg", "嵌套的 <svg>"),
            ("svg.loss.use", "引用元素未展开"), ("svg.loss.unknownEl", "未识别的元素"),
            ("svg.loss.foreignObject", "外来对象"),
            ("svg.loss.css", "样式表未解析（填充或描边可能不同）"),
            ("svg.loss.external", "外部资源未追取"), ("svg.loss.script", "脚本未执行"),
            ("svg.loss.switch", "条件选择只取一个子元素"), ("svg.loss.clip", "裁切未执行（可见范围可能更小）"),
            ("svg.loss.mask", "遮罩未执行"), ("svg.loss.filter", "滤镜未执行"),
            ("svg.loss.openFill", "开放路径的填充（SVG 会隐式闭合；本轮不自动闭合，未计入）"),
            ("svg.loss.capJoin", "描边端点／转角不是圆端圆角（按圆端圆角扩宽，边缘形状会变）"),
            ("svg.keepFill", "{0} 填充"),
            ("svg.keepStroke", "{0} 描边（线条图案，宽 {1} 用户单位）"),
            ("svg.openFill", "开放子路径 {0} 条的填充未计入"),
            ("svg.openFillDiag", "开放子路径的填充不自动闭合、未计入"),
            ("svg.strokeLine", "描边按线条图案扩宽（圆端圆角；开放路径不首尾相连）"),
            ("svg.capJoin", "端点 {0}／转角 {1} 按圆端圆角扩宽"),
            ("svg.capJoinDiag", "描边端点／转角按圆端圆角扩宽"),
            ("svg.noPaint", "开放路径既无填充也无描边：不可见，未计入"),
            ("svg.fileEl", "（文件）"),
            ("svg.none.outer", "没有可制造的内容（板外形需要至少一个闭合填充或闭合描边路径）：不采用"),
            ("svg.none.inner", "没有可制造的内容（没有受支持的填充或描边）：不采用"),
            ("svg.needUnit", "SVG 根元素没有绝对单位：请在采用前选择单位，或明确“按允许域放下”（不按屏幕像素猜测）"),
            ("svg.adoptLine", "只采用 {0}；{1} 不进入模型"),
            ("svg.unit", "{0}（1 单位＝{1} mm）"),
            ("svg.role.outer", "板外形"), ("svg.role.inner", "纹理"),
            // 切换、确认与撤销。
            ("switch.style.title", "切换结构：{0} → {1}"),
            ("switch.style.toS02.members", "退休成员 plate；新增成员 roller、yoke（新编号；撤销恢复原编号）"),
            ("switch.style.toS02.keep", "板外形、板厚、外圆角休眠保留；滚轮基体、叉架与另备件按当前字段生效"),
            ("switch.style.toS02.content",
                "纹理内容保持实际尺寸，放到展开稿圆周中部（u＋{0}）；平面阵列休眠，圆周周期按自身字段"),
            ("switch.style.toS01.members", "退休成员 roller、yoke；新增成员 plate（新编号；撤销恢复原编号）"),
            ("switch.style.toS01.keep", "滚轮基体、叉架与另备件休眠保留；板外形与板厚按当前字段生效"),
            ("switch.style.toS01.content",
                "纹理内容保持实际尺寸，回到板面中心（Y−{0}）；圆周周期休眠，平面阵列按自身字段"),
            ("switch.pol.title", "切换工具极性：{0} → {1}"),
            ("switch.pol.neg", "工作面切入空区，预期形成相反的凸纹趋势；凹槽可能未被材料填满"),
            ("switch.pol.pos", "材料向工作侧伸出，预期在可变形材料上形成凹纹"),
            ("switch.pol.keep", "只改纹理材料；保底板、轴孔、叉架与握柄保持各自结构角色"),
            ("switch.src.title", "切换板外形来源：{0} → {1}"),
            ("switch.src.line", "另一来源的数据休眠保留；内容保持实际尺寸与位置（不自动适配）"),
            ("switch.lib.title", "换板外形：{0} → {1}"),
            ("switch.lib.size", "尺寸字段原值保留（圆形用宽作直径）；内容保持实际尺寸与位置（不压扁、不静默裁切）"),
            ("switch.isrc.title", "切换图案来源：{0} → {1}"),
            ("switch.isrc.line", "当前条目休眠保留在原命名空间；新来源的条目各有自己的身份（同名“路径1”不改绑）"),
            ("switch.graphic.title", "换基础图案：{0} → {1}"),
            ("switch.graphic.line", "新图案等比适配（只缩放，不压扁）；条目在 {0} 命名空间，旧图案条目不改绑"),
            ("switch.graphic.keepDraw", "你自绘的 {0} 条保留"),
            ("switch.graphic.missing",
                "基础图案「{0}」的资源不可用（文件缺失或校验不符）：不改用别的图案，草稿只记下所选图案"),
            ("switch.ion.on.title", "启用图案层"), ("switch.ion.off.title", "关闭图案层"),
            ("switch.ion.on", "图案条目恢复生效（{0} 条）"),
            ("switch.ion.off", "图案条目、填充规则与身份休眠保留（{0} 条）"),
            ("switch.line.on.title", "启用{0}"), ("switch.line.off.title", "关闭{0}"),
            ("switch.line.on", "原文、字体与排版参数恢复生效"),
            ("switch.line.off", "原文「{0}」、字体与排版参数休眠保留（不删除）"),
            ("switch.rep.on.title", "启用{0}"), ("switch.rep.off.title", "关闭{0}"),
            ("switch.rep.on", "条目按单元局部坐标重复；数量与节距是权威"),
            ("switch.rep.off", "数量与节距休眠保留；条目恢复单次放置"),
            ("switch.records", "已链接记录（{0}）按各自条件重新判断（原记录保留）"),
            ("switch.envelope", "打印包络：{0} → {1}"),
            ("switch.after.ok", "切换后几何可生成（检查结论以切换后的读数为准）"),
            ("switch.after.errors", "切换后需处理：{0}"),
            ("switch.confirm", "确认切换"),
            ("switch.fit.title", "等比适配到内容允许域（预览）"),
            ("switch.fit.scale", "整体缩放：{0}% → {1}%（等比；线宽 w 不随缩放）"),
            ("switch.fit.place", "整体位置：({0}, {1}) → ({2}, {3})（允许域最大内切圆心）"),
            ("switch.fit.keep", "文字、外形和基体不变；确认后一步写入草稿，可撤销"),
            ("switch.clip.title", "裁切到工作区（预览）"),
            ("switch.clip.area", "将切掉越界纹理 {0} mm²（当前 {1} 个单元，行列数与源对象保留）"),
            ("switch.clip.keep", "只改变打印结果：最后一列不会被静默删除，切掉的部分在面板与视口都能看到"),
            ("switch.clip.cancel", "取消后原工程不变"),
            ("switch.preset.title", "换候选预设：{0} {1}"),
            ("switch.preset.confirm", "确认换为 {0}"),
            ("switch.preset.custom", "自定义"),
            ("switch.preset.line", "候选预设：{0} → {1} {2}（本模板候选）"),
            ("switch.preset.body", "结构：{0} → {1}"), ("switch.preset.sameMembers", "（成员与编号不变）"),
            ("switch.preset.newMembers",
                "（成员变化在“完成编辑”时一次原子提交：退休成员、新成员获得新编号，撤销恢复原编号）"),
            ("switch.preset.outer", "外形：{0} → {1}"), ("switch.preset.art", "纹理：{0} → {1}"),
            ("switch.preset.keepDraw", "（你自绘的 {0} 条自绘内容保留）"),
            ("switch.preset.keep", "保留：已采用或实测的参考（另备件、材料、支承、障碍）、输出姿态、四类记录的填写（记录按新几何重新判断，不自动重新链接）"),
            ("switch.preset.import", "正在进行的素材导入将作废（不写入资源表与草稿）"),
            ("switch.preset.edit2d", "二维内容会话里尚未采用的内容不受影响（换预设前请先采用或放弃）"),
            ("switch.use.on", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
            ("switch.use.off", "{0}原值保留；{1}变为“未采用（未核对）”（不是通过）；相关记录按条件重新判断（不自动重新链接）"),
            ("switch.show.on", "{0}显示开启：只控制观察，隐藏不关闭检查"),
            ("switch.show.off", "{0}显示关闭：只控制观察，隐藏不关闭检查"),
            ("label.outerRoller", "滚轮 R0 {0}·B {1}"),
            ("label.outerSvg", "SVG「{0}」"),
            ("label.outerDraw", "自绘外形"),
            ("label.graphic", "图案「{0}」"),
            ("label.items", "{0} 条图案"),
            ("label.text", "「{0}」"),
            ("label.artNone", "无纹理"),
            ("label.units", "重复 {0} 个单元"),
            // 几何身份、结论与签名语义。
            ("id.why.missing", "存档未记录生成规则（不按当前规则猜测）"),
            ("id.why.unknownRule", "记录为未知生成规则 {0}（不按当前或旧规则猜测覆盖）"),
            ("id.why.sig.missing", "保存签名缺失：不以重算签名补上、不重签历史"),
            ("id.why.sig.null", "保存签名为 null：不以重算签名补上、不重签历史"),
            ("id.why.sig.empty", "保存签名为空字符串：不以重算签名补上、不重签历史"),
            ("id.why.sig.invalid", "保存签名格式无效（「{0}」）：不以重算签名补上、不重签历史"),
            ("id.why.mismatch", "签名不符：保存签名 {0} 不能由记录的生成规则按保存的参数重建（重建得到 {1}；不以重算签名覆盖保存签名）——原参数、历史与记录保留，只限制这一实例的输出"),
            ("id.why.invalid", "当前检查下结构无效"),
            ("id.why.resource", "活动原始素材缺失：{0}（不能依源重建、不补造签名；保存的成员网格仍可显式使用）"),
            ("id.why.pending", "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"),
            ("id.idOnly", "只确认生成身份（几何与签名不变）"),
            ("id.preview", "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"),
            ("id.state.normal", "生成身份正常"), ("id.state.pending", "几何待迁移"),
            ("id.state.unknown", "几何身份无法确定"), ("id.state.invalid", "结构无效"),
            // 共享状态词、校验详情与产物状态文本。
            ("st.itemSep", "，"),
            ("status.item", "{0} {1}"),
            ("ev.na", "不适用／未采用"), ("ev.unk", "未输入"), ("ev.noGeo", "无有效几何"),
            ("ev.notSaved", "（旧记录未保存）"), ("ev.raw", "「{0}」（无效原文）"),
            ("ev.yes", "是"), ("ev.no", "否"), ("ev.deg", "{0}°"),
            ("ev.group", "{0}：{1}"), ("ev.change", "{0} {1} → {2}"),
            ("ev.changes", "记录时 → 当前：{0}"),
            ("ev.detail", "{0}：{1}"), ("ev.digest", "摘要 {0}"),
            ("ev.geoChanged", "{0}已变化（技术详情：签名 {1} → {2}）"),
            ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"),
            ("ev.missingAlso", "另：记录缺少 {0}"), ("ev.unreadable", "记录没有可读的条件快照"),
            ("ev.hashMismatch", "记录快照校验不符"),
            ("ev.format", "记录格式 {0} 无法识别（未知或更新的格式：保留记录，不按当前规则猜测）"),
            ("ev.labelWhy", "{0}（{1}）"), ("ev.noSnapshot", "（没有可读的条件快照）"),
            ("ev.condText", "记录格式 1 · {0} 项 · {1}"),
            ("ev.oldRule", "旧检查口径（{0}）：当时结论保留原文；当前结果按{1}另算，不自动重签"),
            ("ev.ruleName", "F32 检查口径 {0}"), ("ev.ckRuleMissing", "检查口径未记录"),
            ("ev.ckRuleNote", "（{0}；当时结论保留原文，不自动重签）"),
            ("ev.software", "软件检查记录只说明链接时软件检查的条件与结论；不是实物证据，不计入实物通过"),
            ("evsub.diff", "{0} {1} → {2}"), ("evsub.item", "{0} {1}"),
            ("evsub.tool.pol", "极性"), ("evsub.tool.a", "深度"),
            ("evsub.tool.R0", "基体半径"), ("evsub.tool.B", "基体全长"), ("evsub.tool.db", "轴孔"),
            ("evsub.tool.src", "来源"), ("evsub.tool.W", "宽"), ("evsub.tool.H", "高"),
            ("evsub.tool.rc", "外圆角"), ("evsub.tool.L", "长边"), ("evsub.tool.rot", "旋转"),
            ("evsub.tool.t", "板厚"),
            ("evsub.content.items", "图案条目（内容摘要）"), ("evsub.content.n", "条目数"),
            ("evsub.content.dx", "位置 X"), ("evsub.content.dy", "位置 Y"),
            ("evsub.content.sc", "缩放"), ("evsub.content.rot", "旋转"),
            ("evsub.content.w", "线宽"), ("evsub.content.text1", "主行"),
            ("evsub.content.font1", "主行字体"), ("evsub.content.al1", "主行对齐"),
            ("evsub.content.h1", "主行字高"), ("evsub.content.x1", "主行 X"),
            ("evsub.content.y1", "主行 Y"), ("evsub.content.rot1", "主行旋转"),
            ("evsub.content.sp1", "主行字距"), ("evsub.content.text2", "副行"),
            ("evsub.content.font2", "副行字体"), ("evsub.content.al2", "副行对齐"),
            ("evsub.content.h2", "副行字高"), ("evsub.content.x2", "副行 X"),
            ("evsub.content.y2", "副行 Y"), ("evsub.content.rot2", "副行旋转"),
            ("evsub.content.sp2", "副行字距"),
            ("evsub.rep.nx", "列数"), ("evsub.rep.ny", "行数"), ("evsub.rep.px", "节距 X"),
            ("evsub.rep.py", "节距 Y"), ("evsub.rep.ox", "中心 X"), ("evsub.rep.oy", "中心 Y"),
            ("evsub.rep.clip", "越界策略"), ("evsub.rep.nth", "周向重复数"),
            ("evsub.rep.ph", "相位"), ("evsub.rep.seam", "空白接缝带"),
            ("evsub.yoke.ga", "轴向净距"), ("evsub.yoke.tf", "叉臂厚"),
            ("evsub.yoke.gr", "径向余量"), ("evsub.yoke.df", "叉臂孔"),
            ("evsub.yoke.bd", "梁深"), ("evsub.yoke.zh", "半厚"),
            ("evsub.yoke.yf", "前伸"), ("evsub.yoke.hw", "握柄半宽"),
            ("evsub.yoke.hl", "握柄长"),
            ("evsub.chk.m", "安全边距"), ("evsub.chk.rmin", "最小残厚"),
            ("evsub.chk.band", "边带"), ("evsub.chk.mw", "最小径向材料"),
            ("evsub.chk.tpu", "目标节距"),
            ("evsub.hw.ds", "光杆直径"), ("evsub.hw.L", "头下总长"),
            ("evsub.hw.Ls", "光滑段"), ("evsub.hw.dh", "轴头外径"),
            ("evsub.hw.th", "轴头厚"), ("evsub.hw.wd", "垫片外径"),
            ("evsub.hw.wi", "垫片内孔"), ("evsub.hw.wt", "垫片厚"),
            ("evsub.hw.nt", "螺母厚"), ("evsub.hw.nf", "螺母对边"),
            ("evsub.hw.ed", "直径误差"), ("evsub.hw.dir", "穿轴方向"),
            ("evsub.ax.ax", "轴向位移"), ("evsub.ax.ea", "轴向误差"),
            ("evsub.mt.cx", "中心 X"), ("evsub.mt.cy", "中心 Y"),
            ("evsub.mt.w", "宽"), ("evsub.mt.d", "深"), ("evsub.mt.Thick", "材料厚"),
            ("evsub.sp.cx", "中心 X"), ("evsub.sp.cy", "中心 Y"), ("evsub.sp.w", "宽"),
            ("evsub.sp.d", "深"), ("evsub.sp.z", "Z"), ("evsub.sp.ez", "Z 误差"),
            ("evsub.ob.x", "X"), ("evsub.ob.y", "Y"), ("evsub.ob.z", "Z"),
            ("evsub.ob.w", "宽"), ("evsub.ob.h", "深"), ("evsub.ob.d", "高"),
            ("evsub.ob.ex", "X 误差"), ("evsub.ob.ey", "Y 误差"), ("evsub.ob.ez", "Z 误差"),
            ("evsub.mv.proc", "过程"), ("evsub.mv.rkm", "运动半径模式"),
            ("evsub.mv.p", "压入量"), ("evsub.mv.d0", "接近高度"),
            ("evsub.mv.y0", "起点 Y"), ("evsub.mv.n", "圈数"), ("evsub.mv.rk", "手动 Rk"),
            ("evsub.out.pose", "姿态"), ("evsub.out.rot", "转角"),
            ("ev.short.geo.plate", "压纹板签名"), ("ev.short.geo.roller", "滚筒签名"),
            ("ev.short.geo.yoke", "叉架签名"),
            ("ev.short.x.tool", "工具"), ("ev.short.x.content", "纹理"),
            ("ev.short.x.rep", "重复与接缝"), ("ev.short.x.yoke", "叉架"),
            ("ev.short.x.chk", "检查条件"), ("ev.short.hw.use", "采用另备件"),
            ("ev.short.hw.src", "另备件来源"), ("ev.short.x.hw", "另备件"),
            ("ev.short.x.ax", "轴向诊断"), ("ev.short.mt.use", "采用材料"),
            ("ev.short.mt.src", "材料来源"), ("ev.short.x.mt", "材料"),
            ("ev.short.sp.use", "采用支承"), ("ev.short.sp.src", "支承来源"),
            ("ev.short.x.sp", "支承"), ("ev.short.ob.use", "采用障碍"),
            ("ev.short.ob.src", "障碍来源"), ("ev.short.x.ob", "障碍"),
            ("ev.short.x.mv", "过程"), ("ev.short.x.fx", "夹具"), ("ev.short.x.out", "输出"),
            ("ev.short.pr.mat", "打印材料"), ("ev.short.pr.dev", "打印设备"),
            ("ev.short.pr.proc", "打印工艺"),
            ("ev.short.fit.hw", "实际轴件"), ("ev.short.fit.how", "安装与锁紧"),
            ("ev.short.us.mat", "实际材料"), ("ev.short.us.how", "压入与滚动"),
            ("ev.short.us.clean", "脱模与清洁"),
            ("rec.ck.unverified", "无软件检查记录"),
            ("rec.ck.record", "软件检查记录适用于当前条件"),
            ("rec.ck.oldrule", "软件检查记录为旧检查口径（条件未变；当前结果另算）"),
            ("rec.ck.stale", "软件检查记录已失效"),
            ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
            ("rec.ck.na", "不适用"),
            ("rec.pr.unverified", "无实际打印记录"),
            ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"),
            ("rec.pr.stale", "实际打印记录不适用于当前条件"),
            ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
            ("rec.pr.na", "不适用"),
            ("rec.fit.unverified", "待实物验证（无实物装配／转动记录）"),
            ("rec.fit.record", "实物装配／转动记录适用于当前几何与硬件条件"),
            ("rec.fit.stale", "实物装配／转动记录已失效／不适用于当前条件"),
            ("rec.fit.incomplete", "实物装配记录历史条件不完整／待确认"),
            ("rec.fit.na", "不适用"),
            ("rec.us.unverified", "无实物压纹／脱模／持续使用记录"),
            ("rec.us.record", "实物压纹记录适用于当前工具与材料条件"),
            ("rec.us.stale", "实物压纹记录已失效／不适用于当前条件"),
            ("rec.us.incomplete", "历史条件不完整／当前适用性待确认"),
            ("rec.us.na", "不适用"),
            ("rec.hint.record", "适用"), ("rec.hint.stale", "已失效"),
            ("rec.hint.incomplete", "待确认"), ("rec.hint.unverified", "无记录"),
            ("rec.hint.na", "不适用"), ("rec.hint.oldrule", "旧口径"),
            ("real.pr", "实际打印"), ("real.fit", "实物装配／转动"), ("real.us", "实物压纹／脱模／持续使用"),
            ("real.has", "有记录：{0}"), ("real.pending", "（{0}待验证）"),
            ("real.staleAlso", "{0}记录失效或待确认"), ("real.staleOnly", "{0}记录失效或待确认"),
        };

        /// <summary>
        /// Phrase lookup produced by BuildPhrases on the first read of Value. A Lazy&lt;T&gt; built
        /// from a factory alone uses thread-safe execution-and-publication mode, so concurrent
        /// first reads run the factory once and share its dictionary. If the factory throws, that
        /// exception is cached and rethrown on every later read. Construction runs none of the
        /// factory, so the tables declared below are already initialized when it runs, provided
        /// Value is not read during type initialization.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> LazyPhrases
            = new(BuildPhrases);
        /// <summary>
        /// Resource map from BuildResources, deferred the same way: the first Value read calls the
        /// builder once, and every later read returns the same map. A thrown exception is likewise
        /// cached, because this field also uses a factory-only constructor.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyResources
            = new(() => BuildResources());

        /// <summary>
        /// Issue messages keyed by bare ids, with dot-suffixed keys for wording read together with
        /// a parent. For example, hw.why.unk and hw.why.bad sit beside hwUnk, whose {0} follows the
        /// group name directly. array.more, spinBlock.more and progress.more begin with a space, so
        /// they read correctly only when appended to other text. pitchTarget takes eight values,
        /// {0} to {7}. supHit and obHit, supPoss and obPoss, and supUnk and refUnk carry identical
        /// wording under separate keys, so editing one leaves the other unchanged.
        /// </summary>
        private static readonly (string Key, string Text)[] IssuePhrases =
        {
            ("outerSelfX", "板外形自交 {0} 处（首处约 ({1}, {2}) mm）：不是单一闭合、无自交外环；原路径保留，请回到外形编辑修正"),
            ("outerMulti", "板外形有 {0} 个分离外环：本轮只支持一块连续板——请合并重叠外环、删除多余的环或另建实例（不自动取第一个或最大的环，不拆成多件）"),
            ("outerOverlap", "自绘外形的外环 {0} 与 {1} 相互重叠（约 {2} mm²）{3}：不自动并成一个外形——请在“板外形（2D）”里删除多余的环，或选中后明确“合并重叠外环”"),
            ("outerOverlap.inside", "自绘外形的外环 {0} 与 {1} 一个套在另一个里{2}：不自动并成一个外形——请在“板外形（2D）”里删除多余的环，或选中后明确“合并重叠外环”"),
            ("outerOverlap.count", "（共 {0} 处）"),
            ("outerNone", "没有可用的板外形"), ("outerNone.src", "没有板外形来源"),
            ("libMissing", "参数化外形「{0}」不在本模板的外形表中：不改用别的外形、不静默换形"),
            ("libMissing.graphic", "基础图案「{0}」的资源文件缺失或校验不符：不改用别的图案、不静默换图"),
            ("srcMissing", "板外形来自 SVG，但规范化路径缺失（原输入保留；重新导入同一文件可恢复）"),
            ("svgAdopt", "SVG 有不支持或会改变外观的内容：请先看接受与舍弃清单，再明确“只采用受支持部分”"),
            ("outerHoles", "板外形含内孔：板外形是单一闭合外环（不把外形内孔当成纹理或填平）"),
            ("spike", "板外形在 ({0}, {1}) 有 {2}° 的极短回折（边长 {3} mm）：可能是意外毛刺；本软件不改你的源轮廓"),
            ("edgeBudget", "外形与纹理展开后共 {0} 条边，超过本轮预算 {1}：不偷偷降低精度（请简化路径；保留草稿与上次有效结果）"),
            ("edgeBudget.units", "重复单元 {0} 个，超过本轮预算 {1}：不偷偷减少行列或降低精度（请减少重复或简化路径；保留草稿与上次有效结果）"),
            ("glyphMissing", "{0}「{1}」中 {2}：不生成方框或替代字形、不静默换字体；原文保留"),
            ("glyphMissing.item", "“{0}”（{1}）（{2}）"),
            ("glyphMissing.missing", "字体缺字"), ("glyphMissing.noref", "缺参考字形"),
            ("glyphMissing.unavailable", "字体不可用"), ("glyph.space", "空格"),
            ("txtLong", "{0}「{1}」有 {2} 个 Unicode 标量，超过每行上限 {3}：原文保留，不截字、不自动换行"),
            ("textEmpty", "{0}已启用但文字为空：这一行不生成纹理（启用状态与字体保留）"),
            ("artOverlap", "纹理有重叠：按实际布尔并集生成（并集 {0} mm²，各部分面积和 {1} mm²）；源对象与单元身份都保留，不因合并丢引用"),
            ("unitOverlap", "相邻重复单元有重叠：按实际布尔并集生成（并集 {0} mm²，各部分面积和 {1} mm²）；源对象与单元身份都保留，不因合并丢引用"),
            ("noTexture", "还没有任何纹理：现在只是光板／光辊（不能当作压纹工具已成立；草稿保留）"),
            ("contentOut", "纹理越出板外轮廓 {0} mm²（在 ({1}, {2}) 附近）：不静默删掉最后一列、压扁图案或减少副本；请移动、缩小内容或加大板"),
            ("contentOut.roller", "纹理越出滚筒端面 {0} mm（X 范围 {1}…{2}，基体 ±{3}）：不静默裁掉；请移动、缩小内容或加长基体"),
            ("marginAll", "安全边距 m＝{0} mm 时 O⊖m 为空（板太小）：全部纹理都在边距带内（候选提示）"),
            ("marginIn", "纹理有 {0} mm² 进入外缘安全边距带（m＝{1}，按真实圆角计算）：候选提示"),
            ("lineThin", "线条「{0}」线宽 {1} mm 细于常用下限 {2} mm{3}：打印可能不清——不自动加粗；可明确加粗（先看旧值、新值与影响，可撤销）"),
            ("lineThin.src", "（源文件线宽 {0} mm，导入时如实保留）"),
            ("residNone", "凹深 {0} mm ≥ 板底厚 {1} mm：槽底穿透或残厚为 0——这是实体错误，不是“待实物验证”的普通提示；请减小凹深或加厚"),
            ("residThin", "名义残厚 {0} mm 低于候选下限 {1} mm（候选，不是强度认证）"),
            ("grooveIsland", "凹槽里有 {0} 块被围住的工作面材料：它们经保底板连在同一实体上（二维分离不等于会掉落）"),
            ("boreBig", "轴孔 ⌀{0} 不小于基体直径 ⌀{1}：无法形成滚筒"),
            ("boreCut", "凹纹沟底半径 {0} mm 已到轴孔半径 {1} mm：纹理切到轴孔——不能覆盖正式结果；请减小凹深或轴孔"),
            ("wallThin", "沟底到轴孔的名义径向材料 {0} mm 低于候选下限 {1} mm（候选，局部边缘另查）"),
            ("bandIn", "纹理进入两端 {0} mm 无纹理边带 {1} mm：候选提示"),
            ("arrayOut", "阵列有单元越出板外轮廓 {0} mm²（{1}；在 ({2}, {3}) 附近）：不静默删掉最后一列、压扁图案或减少副本；可改数量／节距，或明确选“裁切到工作区”（先预览）"),
            ("arrayClip", "已按明确采用的“裁切到工作区”切掉 {0} mm² 越界纹理（{1}）；源单元与行列数保留"),
            ("array.units", "单元中心已在板外：{0}{1}"), ("array.more", " 等 {0} 个"),
            ("array.edge", "边缘单元部分越界"),
            ("seamOverlap", "周期边界处有 {0} mm² 纹理与自身另一端重叠{1}：按真实布尔并集合并，不重复加深；相邻关系跨过 0／C0 也要算，请确认是否需要调整"),
            ("seamOverlap.at", "（u≈{0}）"),
            ("seamBlank", "已留出总宽 {0} mm 的空白接缝带（真实无纹理区域，切掉纹理 {1} mm²）：印迹在此有缺口，不写“连续无缝”"),
            ("seamBreak", "周期边界两侧的纹理没有对上（u＝0 与 u＝C0 的截线不同）：这里有高度台阶，不用贴图平滑掩盖"),
            ("pitchTarget", "目标周向节距 {0} mm 与当前组合不符：R0 {1}、Nθ {2} 的实际节距是 {3} mm（偏差 {4}）。不暗改半径、重复数或压缩图案：可明确选“调半径到 {5} mm”，或“保留半径、重复数改 {6}（节距 {7}）”"),
            ("yokeBad", "叉臂孔 ⌀{0} 已切穿叉臂（孔周材料 {1} mm）"),
            ("yokeBad.handle", "握柄半宽 {0} 不小于内净距一半 {1}：握柄会并到叉臂，超出本轮支持"),
            ("yokeBad.beam", "连接梁前表面 Y＝{0} 侵入叉臂孔区：叉架无法成立"),
            ("yokeThin", "叉臂孔周最薄材料 {0} mm 低于候选 {1} mm（候选，不是强度认证）"),
            ("hwOff", "另备轴紧固组未采用：打印零件已设计，但装配配合“未核对”——不能说完整工具已经装好或可靠转动"),
            ("hwUnk", "另备轴紧固组{0}：依赖它的配合未确认（不从“M4”一类标签补尺寸，不用休眠旧值）；其它已知检查照常"),
            ("hw.why.unk", "已采用但尺寸未知"), ("hw.why.bad", "已采用但数值无效"),
            ("demoHw", "轴紧固组是示例占位（非指定标准件）：只说明一个闭合的几何例子，实际规格、螺纹与防松须样品确认"),
            ("fit.radial", "单边径向留量"), ("fit.axial", "轴向净距"),
            ("fitHit", "{0}：确定穿插——完成、保存后的输出与切片按当前条件拦下；不自动改孔径、轴径或叉距"),
            ("fitPoss", "{0}：可能穿插（未确认）"),
            ("fitPTouch", "{0}：可能接触（未确认）"),
            ("fitTouch", "{0}：名义接触（零间隙；不代表能顺滑转动）"),
            ("axHit", "{0}：确定穿插（真实端面材料交集非空）——完成、保存后的输出与切片按当前条件拦下；不自动改孔径、轴径或叉距"),
            ("axPoss", "{0}：可能穿插（未确认）"),
            ("axPTouch", "{0}：可能接触（未确认）"),
            ("axTouch", "{0}：名义接触（端面实际材料交集 {1} mm²；不代表能顺滑转动）"),
            ("axFace", "{0}：{1}（不是承压接触）"), ("axFace.edge", "端面与叉臂面共高，边界相切、接触面积为 0"),
            ("axFace.clear", "端面完全落在叉臂孔内，共高但没有材料交集"), ("ax.bad", "轴向位移输入无效"),
            ("smoothShort", "光滑段终点 X＝{0} 没有覆盖滚筒轴承工作区（到 X＝{1}）：滚筒有一段在螺纹占位区上，不能声称顺滑转动"),
            ("threadShort", "螺母占位只有 {0} mm 落在螺纹区（螺母厚 {1}，余长 {2}）：几何占位不足；这里只核对尺寸链，不是螺纹强度"),
            ("shaftShort", "轴端 X＝{0}、螺纹区 [{1}, {2}] 与螺母占位 [{3}, {4}] 没有接合：轴向保持不成立"),
            ("seatNone", "垫片 ⌀{0}／内孔 ⌀{1} 与叉臂外侧面没有有效承压材料（{2}）"),
            ("seatNone.edge", "边界相切、面积为 0"), ("seatNone.clear", "完全落在孔内"),
            ("seat.none", "{0}实际承托面积 0{1}"), ("seat.none.edge", "（对角恰与垫片内孔相切）"),
            ("seat.corner", "{0}只有角部压在垫片上（交集 {1} mm²，不是整圈承压）"),
            ("seat.gap", "{0}尚未抵达叉臂，轴向间隙 {1} mm；{2}，当前与叉臂接触面积 0（若到达叉臂平面，潜在投影交集 {3} mm²{4}，这不是当前接触）"),
            ("seat.gap.onWasher", "端面贴着垫片，但垫片与叉臂外侧面没有材料交集"),
            ("seat.gap.noWasher", "与垫片无承托"), ("seat.gap.corner", "，只有角部"),
            ("seat.ring", "{0}经垫片整圈承托（端面交集 {1} mm²、垫片压叉臂 {2} mm²）"),
            ("seat.head", "轴头 ⌀{0} "), ("seat.nut", "螺母（对边 {0}、对角 ⌀{1}）"),
            ("headThrough", "轴头 ⌀{0} 挡不住：与垫片内孔 ⌀{1}、叉臂孔 ⌀{2} 的实际端面交集都是 0，左侧轴向保持不成立"),
            ("headGap", "{0}——左侧轴向保持未成立：这是当前位置的确定几何，不是可靠性待测；这组硬件不能作为合格方案完成或输出，不自动改位置、不取消采用"),
            ("nutThrough", "{0} 挡不住：{1}实际承托面积 0——右侧轴向保持不成立（这是确定的名义几何，不是螺纹强度或实物结论）；当前采用的这组硬件不能作为合格方案完成或输出，不自动取消采用"),
            ("nutThrough.edge", "对角恰与垫片内孔 ⌀{0} 相切，"),
            ("nutThrough.clear", "端面全部落在垫片内孔 ⌀{0} 与叉臂孔 ⌀{1} 之内，"),
            ("nutCorner", "{0}：垫片内孔 ⌀{1} 大于对边，局部接触不等于全端面可靠承压"),
            ("nutGap", "{0}——右侧轴向保持未成立：这是当前位置的确定几何，不是可靠性待测；这组硬件不能作为合格方案完成或输出，不自动改位置、不取消采用"),
            ("headBlock", "轴头先入要让轴头 ⌀{0} 穿过{1} ⌀{2}：单边径向 {3} mm，确定穿插——此顺序走不通（不瞬移）；可改为轴端先入，或改孔径、轴头后重新检查{4}"),
            ("headBlock.runs", "（穿入段进度 {0}；终点不在孔内不抵消途中穿插）"),
            ("headTouch", "轴头 ⌀{0} 与{1} ⌀{2} 零间隙：名义接触，不代表能顺滑穿过"),
            ("hole.right", "右叉臂孔"), ("hole.bore", "滚筒轴孔"), ("hole.left", "左叉臂孔"),
            ("spinBlock", "全周转动受阻：纹理转到连接梁时确定穿插（转角 {0}，共 {1}°）；当前安全角度仍显示局部分离。叉梁前表面 Y＝{2}、纹理顶半径 {3} mm"),
            ("spinBlock.all", "基体半径 {0} mm 已越过连接梁前表面 Y＝{1}：任何转角都确定受阻——请加大径向余量 gr 或减小基体；不把叉架跟着滚筒转来掩盖"),
            ("spinBlock.range", "{0}°～{1}°"), ("spinBlock.more", " 等 {0} 段"),
            ("spinTouch", "纹理顶恰与连接梁前表面相切（余量 0）：名义接触，不代表能顺滑转动"),
            ("mat.target", "目标压入量 {0} mm 已保留，尚未核验"), ("mat.noTarget", "目标未核验"),
            ("matOff", "材料试片未采用：工具自身照常检查；材料压纹范围“未核对”{0}"),
            ("matOff.target", "（{0}）"),
            ("matUnk", "材料试片已采用但尺寸未知：{0}（不补成 4，不把材料以外空间外推）"),
            ("matOut", "滚动路径有部分超出已知材料范围（{0}）：完整路径未确认（不静默扩展示例材料）"),
            ("matOut.press", "工作面有部分不在已知材料范围内：范围外的压入未核对（不向外推）"),
            ("demoMat", "材料是示例：只支持“在此示例条件下”的几何结论"),
            ("pBg", "计划压入 p＝{0} mm ＞ 基体到最高工作面的距离 {1} mm：基体背景也进入材料——不再是“只压纹理”；不自动减小 p（这是用途条件，不是刚体错误）"),
            ("pFlush", "计划压入 p＝{0} mm：基体恰与材料顶面共高，是否接触按有限材料域实际交集（可能接触）"),
            ("pThrough", "计划压入 p＝{0} mm 超过采用的材料厚度 {1} mm：工具已到材料之外（p 不是实物压痕深度）"),
            ("ref.why.unk", "已采用但尺寸未知"), ("ref.why.bad", "已采用但数值无效"),
            ("ref.why.size", "已采用但尺寸未输入"),
            ("supUnk", "{0}{1}：关系未核对（明确存在但尺寸未知不等于不存在；不用旧值）"),
            ("refUnk", "{0}{1}：关系未核对（明确存在但尺寸未知不等于不存在；不用旧值）"),
            ("supHit", "{0}{1}确定穿插{2}：进度 {3}{4}（依据：{5}）——不能用“材料可变形”豁免；完成、保存后的输出与切片按当前条件拦下"),
            ("supHit.noIv", "{0}：已确认存在干涉，区间端点未求（{1}）——不把过程写成全绿，也不把整段涂成已精确求出的干涉"),
            ("supPoss", "{0}可能穿插（未确认）：进度 {1}（依据：{2}）"),
            ("supPTouch", "{0}可能接触（未确认）：进度 {1}"),
            ("supTouch", "{0}名义接触：进度 {1}"),
            ("supOut", "{0}：进度 {1} 在已知支承范围内没有这个对象的材料——已知范围内未相遇，范围外未核对（不按同一个 Z 值报穿插，也不当安全空区）"),
            ("supOut.ext", "{0}：进度 {1} 到达支承面高度的部分有的落在已知范围之外——范围内已核对，范围外未核对"),
            ("obHit", "{0}{1}确定穿插{2}：进度 {3}{4}（依据：{5}）——不能用“材料可变形”豁免；完成、保存后的输出与切片按当前条件拦下"),
            ("obHit.noIv", "{0}：已确认存在干涉，区间端点未求（{1}）——不把过程写成全绿，也不把整段涂成已精确求出的干涉"),
            ("obPoss", "{0}可能穿插（未确认）：进度 {1}（依据：{2}）"),
            ("obPTouch", "{0}可能接触（未确认）：进度 {1}"),
            ("obTouch", "{0}名义接触：进度 {1}"),
            ("hit.joint", "（全误差域依据·连续材料跨层覆盖：{0}）"),
            ("progress.span", "{0}％～{1}％"), ("progress.point", "{0}％"),
            ("progress.more", " 等 {0} 段"),
            ("procInput", "过程输入无效（{0}）：过程关系未确认——原文保留，不按 0 或旧值计算"),
            ("def90", "{0} {1} mm 超过默认推荐 90：合法自定义照常完成、保存与普通导出；不缩回 90/100、不分割；当前设备资格按本次输出姿态另判"),
            ("def90.kit", "正常套件"), ("def90.part", "完整打印件"),
            ("realUnverified", "实物待验证：压痕深度、无滑移、纹理转印、粘附脱模、转动顺滑、叉架变形、螺纹锁紧与耐久都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
            ("geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
            ("meshInvalid", "{0}网格自检不通过：{1}"),
            ("island", "{0}网格有 {1} 个分离实体（一个打印成员必须是一个实体；不填缝、不删小块）"),
            ("memberMissing", "结构要求的成员 {0} 没有生成：不能把其余件当整套完成"),
            ("internal", "内部错误：{0}（请报告此组合）"),
            ("range", "{0}：{1}"),
            ("block.edit2d", "二维内容还有未采用的修改或未结束的笔画：请先在二维编辑里采用、放弃或结束笔画（不写盘、不改勾选）"),
            ("block.import", "素材导入还没有结束：请等待导入结束或取消导入后再继续"),
            ("block.busy", "压纹工具仍在生成：请等待本次生成结束后再继续"),
            ("block.draft", "模板草稿有未完成的修改或问题：请先完成编辑或放弃修改"),
            ("block.stale", "检查结果已过期（重新检查中）：请等待重新检查结束后再确认"),
            ("block.member", "{0}：当前检查下不能作为有效结果输出（{1}）"),
            ("block.identity", "{0}：生成身份不正常（{1}），不能输出——确认迁移后才成为正式结果"),
            ("block.device", "{0}：本次输出姿态 {1} mm 放不下当前设备 {2}——只限制该设备的切片与发送"),
            ("block.mesh", "成员网格未通过闭合与单连通检查：本次未更新，保持上次有效结果"),
            ("block.boolean", "成员布尔运算失败：本次未更新，保持上次有效结果"),
        };

        /// <summary>
        /// Display words for the ids in Layers, StateValues and Phases, plus the cls.*
        /// classification words. The tuple field is named Id rather than Key, but each entry is
        /// still a prefixed key such as lay.geom. The cls.* words run from 确定分离 through 名义接触 and
        /// the two unconfirmed cases to 确定穿插. An unconfirmed result therefore keeps its own word
        /// and is not folded into separation or contact. status.line and status.lim each join two
        /// values.
        /// </summary>
        private static readonly (string Id, string Text)[] StatusPhrases =
        {
            ("lay.geom", "1 制造几何"), ("lay.tex", "2 纹理与接缝"), ("lay.fit", "3 装配配合"),
            ("lay.spin", "4 旋转路径"), ("lay.press", "5 材料压纹范围"),
            ("lay.rigid", "6 刚性支承与障碍"), ("lay.mfg", "7 默认尺寸与当前设备资格"),
            ("lay.ck", "8 软件检查记录"), ("lay.real", "8 实际打印与实物记录"),
            ("lay.short.geom", "制造几何"), ("lay.short.tex", "纹理与接缝"),
            ("lay.short.fit", "装配配合"), ("lay.short.spin", "旋转路径"),
            ("lay.short.press", "材料压纹范围"), ("lay.short.rigid", "刚性支承与障碍"),
            ("lay.short.mfg", "默认尺寸与当前设备资格"), ("lay.short.ck", "软件检查记录"),
            ("lay.short.real", "实际打印与实物记录"),
            ("st.ok", "成立"), ("st.partial", "部分（有未确认或提示）"), ("st.bad", "不成立"),
            ("st.unknown", "未确认"), ("st.off", "未采用（未核对）"), ("st.na", "不适用"),
            ("st.unverified", "待实物验证"), ("st.record", "有记录"), ("st.out", "放不下"),
            ("st.pend", "处理中（结果过期）"), ("st.none", "无记录"),
            ("status.line", "{0} {1}"), ("status.lim", "{0}（{1}）"),
            ("cls.sep", "确定分离"), ("cls.touch", "名义接触"), ("cls.possTouch", "可能接触（未确认）"),
            ("cls.unconf", "可能穿插（未确认）"), ("cls.pen", "确定穿插"), ("cls.unk", "未确认（数据不足）"),
            ("cls.off", "未核对"), ("cls.idle", "不在本阶段"), ("cls.free", "未进入材料"),
            ("cls.press", "纹理按计划进入材料"), ("cls.flush", "基体共高（是否接触按有限材料交集）"),
            ("cls.bg", "背景也进入材料"), ("cls.out", "已知范围内未相遇（范围外未核对）"),
            ("cls.noHold", "轴向保持不成立"), ("cls.held", "名义承托成立"), ("cls.heldPart", "只有局部承托（未确认可靠）"),
            ("phase.app", "接近材料"), ("phase.hold", "压入保持"), ("phase.lift", "抬起"),
            ("phase.put", "放入滚筒"), ("phase.shaft", "穿轴"), ("phase.lock", "装垫片与锁紧件"),
            ("phase.seat", "装配保持"), ("phase.unlock", "解除锁紧"), ("phase.unshaft", "抽轴"),
            ("phase.unput", "取出滚筒"), ("phase.turn", "转动"), ("phase.roll", "滚压"),
            ("mover.app", "工具下降接近材料（材料固定）"),
            ("mover.hold", "平板保持在压入位姿"), ("mover.lift", "工具抬起（材料固定）"),
            ("mover.put", "roller 从叉架前方移入（叉架固定）"),
            ("mover.shaft", "轴与轴头移入（roller、叉架固定）"),
            ("mover.lock", "垫片与锁紧件就位（轴、叉架固定）"), ("mover.seat", "无运动（核对轴向保持）"),
            ("mover.unlock", "解除锁紧件"), ("mover.unshaft", "轴与轴头抽出"),
            ("mover.unput", "roller 移出（叉架固定）"), ("mover.turn", "roller 绕 X 转（叉架与轴固定）"),
            ("mover.roll", "整套沿 +Y 走，roller 同步绕 X 转"),
        };

        /// <summary>
        /// Names and readings for the interference report. The rel.&lt;pair&gt; keys name the two
        /// bodies checked against each other, and the rel.basis.* keys state how a result was
        /// obtained. rel.read.*, rel.proc.* and rel.box.* build the reading shown for a pair.
        /// rel.basis.step, rel.basis.mat and rel.basis.sp take the angular step in degrees as {0},
        /// while rel.basis.travel writes its 0.05 mm travel step into the wording, so that number
        /// never follows a passed value. rel.seat.detail needs eight values and rel.joint.text
        /// needs five.
        /// </summary>
        private static readonly (string Key, string Text)[] RelationTable =
        {
            ("rel.end.R", "滚筒右端面 · 右叉臂"), ("rel.end.L", "滚筒左端面 · 左叉臂"),
            ("rel.bore", "光杆 · 滚筒轴孔"), ("rel.forkL", "轴 · 左叉臂孔"), ("rel.forkR", "轴 · 右叉臂孔"),
            ("rel.wash", "轴 · 垫片内孔"), ("rel.hR", "轴头 · 右叉臂孔"), ("rel.hB", "轴头 · 滚筒轴孔"),
            ("rel.hL", "轴头 · 左叉臂孔"), ("rel.put", "滚筒 · 叉臂（放入路径）"),
            ("rel.putb", "滚筒外包络 · 连接梁"), ("rel.shaft", "光杆 · 孔（滚筒与叉臂）"),
            ("rel.shaft.bare", "轴 · 孔（滚筒与叉臂）"), ("rel.nut", "螺母 · 垫片／叉臂（到位与承托）"),
            ("rel.seatL", "轴头 · 垫片／叉臂（承托）"), ("rel.beam", "滚筒纹理 · 连接梁"), ("rel.mat", "工作面 · 材料"),
            ("rel.sp", "滚筒 · 刚性支承"), ("rel.sp.plate", "工具 · 刚性支承"),
            ("rel.ysp", "叉架 · 刚性支承"), ("rel.hsp", "另备件占位 · 刚性支承"),
            ("rel.ob", "工具 · 参考障碍"), ("rel.obh", "另备件占位 · 参考障碍"),
            ("rel.basis.exact", "解析"), ("rel.basis.unknown", "未知"), ("rel.basis.off", "未采用"),
            ("rel.basis.solid", "可靠实体（分层）"),
            ("rel.basis.noIv", "可靠实体（当前位姿）；离散扫掠未给出区间"),
            ("rel.basis.coax", "解析（同轴圆柱；按实际 xo 的轴向重叠）"),
            ("rel.basis.nut", "解析（实际端面交集与尺寸链占位，不是螺纹强度）"),
            ("rel.basis.seat", "解析（实际端面交集，不是强度）"),
            ("rel.basis.step", "有限角步长 {0}°＋二分"),
            ("rel.basis.travel", "有限行程步长 0.05 mm＋二分；各阶段按在场对象求值"),
            ("rel.basis.mat", "解析（实际转角与已知范围内的实际材料；有限角步长 {0}°＋二分）"),
            ("rel.basis.sp", "解析（已知范围内的实际材料与转角；有限角步长 {0}°＋二分）"),
            ("rel.basis.ysp", "解析（已知范围内的实际部位）"),
            ("rel.basis.hsp", "解析（已知范围内的实际占位）"),
            ("rel.axial.none", "轴向未相遇"), ("rel.axial.gap", "轴向未相遇（净距 {0} mm）"),
            ("rel.hole.gap", "轴头 ⌀{0}、{1} ⌀{2}，单边径向 {3} mm"),
            ("rel.hole.touch", "轴头端面恰到{0}端面"),
            ("rel.thread", "；螺纹占位 {0} mm"),
            ("rel.hw.off", "另备件未采用（配合未核对）"), ("rel.hw.prefix", "另备件{0}"),
            ("rel.noIv", "已确认存在干涉，区间端点未求"), ("rel.input", "过程输入无效"),
            ("rel.box.axial", "轴向在滚筒之外"), ("rel.box.envelope", "在外包络之外"),
            ("rel.box.bore", "在贯通轴孔空区内"), ("rel.box.boreWall", "贴孔壁"),
            ("rel.box.end", "贴端面"), ("rel.box.inside", "被滚筒实体材料完全包含"),
            ("rel.box.base", "与滚筒基体材料正体积相交"),
            ("rel.box.baseTouch", "贴基体外表面"), ("rel.box.outBase", "在基体之外"),
            ("rel.box.top", "贴纹理顶面"),
            ("rel.box.relief.pos", "与凸纹材料相交"), ("rel.box.relief.neg", "与凹槽之外的实体材料相交"),
            ("rel.box.gap.pos", "在纹理之间的空区"), ("rel.box.gap.neg", "在凹槽空区内"),
            ("rel.box.all", "{0}（全部允许位置）"), ("rel.box.some", "{0}（部分允许位置）"),
            ("rel.box.cover", "全部允许位置的中心都在连续实体材料内"),
            ("rel.who.roller", "滚筒"), ("rel.who.yoke", "叉架"), ("rel.who.hw", "另备件"),
            ("rel.who.tex", "纹理"), ("rel.who.base", "基体"),
            ("rel.part.shaft", "轴"), ("rel.part.head", "轴头"), ("rel.part.wL", "左垫片"),
            ("rel.part.wR", "右垫片"), ("rel.part.nut", "螺母"),
            ("rel.read.none", "过程未确认（输入无效）"),
            ("rel.read.gap", "（间隙 {0} mm）"), ("rel.read.low", "（最低点 Z {0}）"),
            ("rel.read.why", "（{0}）"), ("rel.read.y", "轴心 Y {0}"), ("rel.read.yr", "滚筒 Y {0}"),
            ("rel.read.z", "Z {0}"), ("rel.read.al", "转角 {0}°"), ("rel.read.xo", "轴偏移 X {0}"),
            ("rel.read.selfOnly", "仅检查了工具自身；材料／用途关系未核对"),
            ("rel.read.allOk", "各项关系正常（明细见右栏）"),
            ("rel.read.rest", "；其余 {0} 项正常"), ("rel.read.away", "；全程另有{0}"),
            ("rel.read.away.hit", "{0}确定干涉"), ("rel.read.away.hold", "{0}轴向保持不成立"),
            ("rel.read.away.noIv", "{0}已确认存在干涉，区间端点未求"),
            ("rel.proc.bad", "不成立（{0}）"), ("rel.proc.item", "{0} {1}"),
            ("rel.proc.itemWho", "{0}：{1} {2}"),
            ("rel.proc.unk", "；未确认：{0}"),
            ("rel.proc.out", "；{0}有部分进度在已知范围之外（未核对）"),
            ("rel.ob.off", "未采用（未核对）"), ("rel.ob.unk", "未确认（{0}）"),
            ("rel.ob.joint", "（{0}）"), ("rel.ob.line", "{0}{1} · {2}"),
            ("rel.seat.detail", "端面 X {0} · 距垫片 {1}、距叉臂 {2} mm · 投影交集：垫片 {3}、叉臂 {4} mm² · 当前接触：{5} · 止挡：{6} · 名义承托：{7} · 预紧与实物保持：未验证"),
            ("rel.seat.onWasher", "垫片 {0} mm²"),
            ("rel.seat.noContact", "无（0 mm²）"), ("rel.seat.reached", "已到位"),
            ("rel.seat.notReached", "既定动作到此结束，未到达止挡"), ("rel.seat.ring", "整圈"),
            ("rel.seat.corner", "只有角部"), ("rel.seat.noNominal", "无"),
            ("rel.joint.name", "连续实体：{0}"), ("rel.joint.sep", "＋"), ("rel.joint.and", "与"),
            ("rel.layer.lower", "{0}（下层计算切片）"), ("rel.layer.upper", "{0}（上层计算切片）"),
            ("rel.joint.text", "{0}在障碍的全部允许 XY 占位上都有实际材料截面，沿 Z 连成一段连续材料；障碍中心 Z∈[{1}, {2}]、全部允许位置占位 Z∈[{3}, {4}]：每个允许位置都至少与其中一层正体积相交（不表示每个位置都同时穿入每一层）"),
        };

        /// <summary>
        /// Layer summary wording under status.&lt;layer&gt;.*, mesh check reasons under
        /// meshInvalid.*, proposed change texts under fix.*, section captions under sec.*, and
        /// output and part labels. Several fix.* texts write their side clearance into the wording,
        /// 0.3 in fix.fit.bore and 0.2 in fix.fit.fork, and take only the new diameter as {0}. A
        /// single-side clearance of 0.3 around a 4 mm shank is a 4.6 mm bore. fix.seam.blank
        /// likewise fixes its 2 mm band in the text. status.fit.why takes nine values, {0} to {8}.
        /// </summary>
        private static readonly (string Key, string Text)[] ResultPhrases =
        {
            ("status.partial", "部分（{0}）"), ("status.noSolid", "实体未生成"),
            ("status.geom.word", "部分（{0}提示）"),
            ("status.geom.member", "{0} {1} mm、体积 {2} mm³"),
            ("status.geom.why", "{0}（各自一个封闭实体、面合法{1}）"),
            ("status.geom.roller", "；0／2π 是同一周期边，无重复面或端盖；轴孔贯通"),
            ("status.tex.noTexture", "部分（还没有纹理）"),
            ("status.tex.why", "内容：{0}{1}{2}；极性：{3}{4}"), ("status.tex.items", "图案 {0} 条"),
            ("status.tex.noItems", "无图案"), ("status.tex.line", "＋{0}「{1}」"),
            ("status.tex.units", "；{0} 个语义单元"),
            ("status.tex.roller", "；几何周期闭合：{0}；纹理连续：{1}；印迹周期：在选定运动假设下可解释，不保证软材料无接痕"),
            ("status.tex.closed", "成立（网格在 0／2π 闭合）"), ("status.tex.notBuilt", "未生成"),
            ("status.tex.seam.blank", "有空白接缝带（不是连续无缝）"),
            ("status.tex.seam.mismatch", "接缝两侧不一致"),
            ("status.tex.seam.cross", "跨缝对象按整周延续"), ("status.tex.seam.none", "没有纹理跨缝"),
            ("status.fit.plate", "不适用（平板没有轴与叉架）"),
            ("status.fit.off", "另备件未采用（配合未核对）"), ("status.fit.off.why", "打印零件已设计；未准备轴／紧固件时不能说完整工具已装好"),
            ("status.fit.unknown", "未确认（另备件{0}）"),
            ("status.fit.unknown.why", "轴向留量照常：{0} mm 总自由量"),
            ("status.fit.why", "单边径向留量：轴孔 {0}、叉臂孔 {1}；总轴向自由量 {2}；光滑段到 X＝{3}、螺母 {4}…{5}、余长 {6}；{7}；{8}"),
            ("status.fit.head", "轴头"), ("status.fit.nut", "螺母"),
            ("status.fit.lim", "刚性名义尺寸链；不证明不晃、摩擦小或拧紧后不夹死"),
            ("status.fit.demo", "成立（示例占位尺寸链，不是紧固结论）"),
            ("status.spin.plate", "不适用"), ("status.spin.bad", "全周受阻"),
            ("status.spin.touch", "部分（纹理与连接梁相切）"),
            ("status.spin.touch.why", "叉梁径向余量 0"),
            ("status.spin.why", "全周按纹理实际角域解析：叉梁径向余量 {0} mm（固定叉架、roller 绕 X 转）"),
            ("status.spin.lim", "几何转动路径，不评价阻力或寿命"),
            ("status.press.off", "材料未采用（未核对）"),
            ("status.press.target", "目标压入量已保留，尚未核验"),
            ("status.press.absent", "本过程没有材料（未核对）"),
            ("status.press.absent.why", "{0}发生在台面之外，材料不在场：这里没有执行压纹范围检查（目标压入量已保留）"),
            ("status.press.unknown", "未确认（材料尺寸未知）"), ("status.press.input", "未确认（过程输入无效）"),
            ("status.press.why", "计划压入 p＝{0} mm（不等于实物压痕）；材料 {1}×{2}×{3}（{4}）"),
            ("status.press.lim", "理想几何，不求解回弹、填充、粘附或实际压深"),
            ("status.press.demo", "成立（只在示例材料条件下）"),
            ("status.rigid.hit", "确定穿插"), ("status.rigid.unknown", "未确认"),
            ("status.rigid.off", "支承与障碍未采用（未核对）"), ("status.rigid.off.why", "没有已采用的刚性参考：不由空列表推出分离"),
            ("status.rigid.absent", "本过程没有在场的刚性参考（未核对）"),
            ("status.rigid.absent.why", "支承不在本过程（{0}发生在台面之外，未核对）"),
            ("status.rigid.none", "未核对"), ("status.rigid.none.why", "本过程没有执行刚性参考检查"),
            ("status.rigid.allOut", "部分（已知范围内未相遇，范围外未核对）"),
            ("status.rigid.someOut", "部分（支承已知范围外未核对）"), ("status.rigid.sp.allOut", "支承：全程在已知范围内未相遇（范围外未核对）"),
            ("status.rigid.sp.someOut", "支承：已知范围内已检查，范围外未核对"), ("status.rigid.sp", "支承已检查"),
            ("status.rigid.ob", "障碍已检查（{0}）"),
            ("status.mfg.device", "当前机型 · 名义 {0}"), ("status.mfg.member", "{0}（{1}）{2}"),
            ("status.mfg.why", "{0}：{1}{2}"), ("status.mfg.fit", " 各自可放（空间可放不代表工艺或压纹通过）"),
            ("status.mfg.out", " 有放不下的——只限制该设备切片／发送，不阻止保存与普通导出"),
            ("status.ck.none", "无软件检查记录"), ("status.ck.why", "{0}（软件记录不计为实物验证）"),
            ("status.real.none", "待实物验证（无实物记录）"), ("status.real.line", "{0}：{1}"),
            ("status.real.tail", "。压痕、转印、粘附脱模、转动、叉架变形与耐久都待实物验证"),
            ("meshInvalid.open", "{0} 条未成对边（不封闭）"),
            ("meshInvalid.touch", "纹理或孔在一点上相接（不是合法实体，不填缝）"), ("meshInvalid.self", "环自身相碰"),
            ("meshInvalid.cross", "环相交"), ("meshInvalid.triangulate", "面三角化失败"),
            ("meshInvalid.components", "不是一个连通实体"), ("meshInvalid.export", "未通过导出级校验"),
            ("meshInvalid.volume", "体积不为正"), ("meshInvalid.empty", "没有可生成的材料"),
            ("meshInvalid.more", "{0} 等 {1} 项"),
            ("fix.verified", "已按完整组合复核"), ("fix.rest", "已消除此项；仍有 {0} 项需另处理"),
            ("fix.envelope", "；包络 {0} → {1}{2}"), ("fix.envelope.def90", "（超默认推荐 90，不是限制）"),
            ("fix.array.clip", "明确裁切到工作区（先预览将删除的部分；源单元与行列数保留）"),
            ("fix.array.nx", "列数改为 {0}（节距不变；不是悄悄删除）"),
            ("fix.array.ny", "行数改为 {0}（节距不变）"), ("fix.array.px", "X 节距改为 {0} mm（数量不变）"),
            ("fix.art.scale", "图案整体缩放改为 {0}%（等比；线宽与深度不变）"),
            ("fix.cycle.px", "轴向节距改为 {0} mm（数量不变）"),
            ("fix.line.height", "{0}字高改为 {1} mm（实际墨迹高）"),
            ("fix.resid.depth", "凹深改为 {0} mm（残厚＝候选下限 {1}）"),
            ("fix.resid.base", "板底厚改为 {0} mm（凹深不变）"),
            ("fix.wall.depth", "凹深改为 {0} mm（保留最小径向材料 {1}）"),
            ("fix.pitch.radius", "调半径：R0 改为 {0} mm（实际节距＝目标；展开周长与整体尺寸都会变，先看变化）"),
            ("fix.pitch.count", "保留半径：周向重复数改为 {0}（实际节距 {1}，并清除目标值）"),
            ("fix.seam.blank", "留出 2 mm 空白接缝带（真实无纹理区域，先预览）"),
            ("fix.spin.gap", "径向余量 gr 改为 {0} mm（梁前表面 Y＝Rmax＋{0}；叉架与握柄位置随之改变）"),
            ("fix.ax.center", "诊断位移 aₓ 回到居中（只是装配诊断）"),
            ("fix.ax.gap", "轴向净距 ga 改为 {0} mm（叉距随之变）"),
            ("fix.fit.bore", "滚筒轴孔改为 {0} mm（单边 0.3；只改打印件，不改实测硬件）"),
            ("fix.fit.fork", "叉臂孔改为 {0} mm（单边 0.2；只改打印件，不改实测硬件）"),
            ("fix.head.dir", "穿轴方向改为轴端先入（轴头留在外侧）"),
            ("fix.head.bore", "滚筒轴孔改为 {0} mm（单边 0.2；只改打印件，不改实测硬件）"),
            ("fix.head.fork", "叉臂孔改为 {0} mm（单边 0.2；只改打印件，不改实测硬件）"),
            ("fix.hw.nut", "螺母对边改为 {0} mm（须真实更换这件硬件）"),
            ("fix.hw.head", "轴头外径改为 {0} mm（须真实更换这件硬件）"),
            ("fix.hw.washer", "垫片内孔改为 {0} mm（须真实更换这件硬件）"),
            ("fix.hw.off", "明确不采用这组另备件（按裸件继续；配合写“未核对”，不是通过）"),
            ("fix.sup.press", "计划压入量改为 {0} mm（不改材料与支承实测）"),
            ("fix.sup.off", "明确取消采用刚性支承（原值保留；取消后是“未核对”，不是通过）"),
            ("fix.ob.off", "明确不采用参考障碍（原测量保留；不是通过）"),
            ("fix.lineThin.up", "把「{0}」线宽 {1} → {2} mm…"), ("fix.lineThin.global", "「{0}」改用全局线宽 {1} mm…"),
            ("sec.axial", "真实剖面 · 过轴线的 Z＝0 平面（从 +Z 向 −Z 看 X–Y；+Y 侧取 θ＝90° 母线、−Y 侧取 θ＝270°；等比例）"),
            ("sec.axialT", "真实剖面 · 过轴线、θ＝{0}° 与 {1}° 两条母线（只画滚筒；等比例）"),
            ("sec.cross", "真实剖面 · 垂直轴线 x＝{0}（从 +X 向 −X 看 Y–Z；等比例）"),
            ("sec.yTex", "真实剖面 · y＝{0} mm 过首个纹理（局部 x {1}…{2}；竖直面，X–Z；制造局部坐标，工作侧向上；等比例）"),
            ("sec.yMid", "真实剖面 · y＝{0} mm（竖直面，X–Z；制造局部坐标，工作侧向上；等比例）"),
            ("sec.xMid", "真实剖面 · x＝{0} mm（竖直面，Y–Z；制造局部坐标，工作侧向上；等比例）"),
            ("sec.part.base", "基体"), ("sec.part.tex", "纹理"),
            ("out.member", "{0}（{1}）{2} mm"), ("out.partial", "本次只补打：{0}"),
            ("out.hardware", "需另备轴、垫片与锁紧件（不打印；示例占位不是指定标准件）"),
            ("out.advice", "推荐候选：{0}（待切片确认；只说明几何支撑影响）"),
            ("part.unit", "{0}（单元 {1}）"), ("part.glyph", "{0}「{1}」（第 {2} 字）"),
            ("layer.base", "保底板"), ("layer.work", "工作面（凹纹之间的背景）"),
            ("layer.face", "工作面"), ("layer.relief", "凸纹"), ("yoke.armL", "左叉臂"),
            ("yoke.armR", "右叉臂"), ("yoke.beam", "连接梁"), ("yoke.handle", "握柄"),
            ("yoke.beamL", "连接梁（左段）"), ("yoke.beamR", "连接梁（右段）"),
            ("yoke.middle", "连接梁＋握柄"),
        };
    }
}
