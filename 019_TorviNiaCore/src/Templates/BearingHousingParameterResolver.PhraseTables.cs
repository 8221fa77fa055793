/*
 * Holds the shared text helpers and the built-in phrase table of the bearing-housing resolver.
 * `BasePhrases` pairs each dotted key with a Chinese default template whose `{n}` slots are filled
 * by `Phrase`. `LazyPhrases` and `LazyResources` are built on first use and never rebuilt. `Head`
 * shortens a finished message to the part before its first top-level separator, and
 * `PlaceholderCount` counts a template's distinct slots. `EvidenceChangeText` and the three
 * `Read*` helpers turn stored record data into display text or raw values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver
{
    /// <summary>
    /// 取一条理由的“短头”：在括号或引号之外遇到全角冒号（：）或连续两个破折号（——）时，
    /// 就地截断。只截不补；找不到分隔符就原样返回。
    /// </summary>
    public static string Head(string message)
    {
        // A null message throws here. An empty message skips the loop and comes back unchanged.
        ArgumentNullException.ThrowIfNull(message);
        // Counts how far the scan is inside brackets or quotes. Any of the four openers raises the
        // count and any of the four closers lowers it, without matching kinds, so a '(' closed by
        // '）' still returns to zero.
        var depth = 0;
        for (var index = 0; index < message.Length; index += 1)
        {
            char ch = message[index];
            if (ch is '(' or '「' or '“' or '（')
            {
                depth += 1;
            }
            else
            {
                switch (ch)
                {
                    case ')' or '」' or '”' or '）':
                        // Clamping at zero means a stray closer before any opener cannot push the
                        // count negative. A negative count would hide every later separator until
                        // enough openers arrived.
                        depth = Math.Max(0, depth - 1);
                        break;
                    default:
                        // A cut happens only at depth zero, on a full-width colon or on two
                        // adjacent U+2014 dashes; a single dash is kept. The bounds check stops a
                        // trailing lone dash from reading past the end. Example: "依赖字段无效（x）：本项未确认"
                        // passes the colon inside nothing, because the brackets closed first, so
                        // the head is "依赖字段无效（x）".
                        if (depth == 0 && (ch == '：' || (ch == 0x2014 && index + 1 < message.Length && message[index + 1] == 0x2014)))
                        {
                            // Returns the prefix before the separator; the separator itself and
                            // everything after it are dropped.
                            return message[..index];
                        }
                        break;
                }
            }
        }
        // No top-level separator was found, which includes text whose brackets never close, so the
        // original string is returned as is.
        return message;
    }

    /// <summary>
    /// A null pattern counts as empty and gives 0. Slots are counted by distinct digit text
    /// compared ordinally, so a repeated "{0}" counts once. "{0}" and "{00}" count as two. "{2}"
    /// alone gives 1, not 3. Example: "{0}…{1} {2}（{3}）" gives 4.
    /// </summary>
    public static int PlaceholderCount(string pattern) =>
        Regex.Matches(pattern ?? "", "\\{(\\d+)\\}")
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .Count();

    private static readonly JsonSerializerOptions RecordJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Default phrase templates keyed by ordinal, case-sensitive strings; the list order does not
    /// affect lookup. Keys must be unique, because a repeated key makes the dictionary build in
    /// `LazyPhrases` throw when it is first read. Many templates contain the colons, double dashes
    /// and brackets that `Head` relies on when shortening messages.
    /// </summary>
    private static readonly (string Key, string Default)[] BasePhrases =
    [
        ("field.blank", "暂空：请输入（原文保留，不按 0 或旧值计算）"),
        ("field.format", "「{0}」不是有限数值（原文保留）"),
        ("field.range", "超出本轮支持域 {0}…{1} {2}（{3}）"),
        ("range", "{0}：{1}"),
        ("dormant", "{0}（休眠，不参与当前生成）：{1}"),
        ("depBad", "依赖字段无效（{0}）：本项未确认"),
        ("struct.bad", "结构「{0}」不属于本轮支持的 S01／S02／S03"),
        ("struct.shoulderOff", "后肩被关闭（rearShoulder.enabled＝false）：不属于本轮支持构型——不静默补肩，也不宣称后止挡成立"),
        ("struct.s03ret", "S03 不叠加第三个轴向限位盖：fr.mode＝ret 在 S03 休眠"),
        ("brg.label.demo", "DEMO-B20 虚拟轴承包络算例（自定义尺寸）"),
        ("brg.label.meas", "自定义尺寸（用户测量）"),
        ("brg.label.unk", "自定义尺寸（来源未知）"),
        ("brg.label.unres", "规格未解析"),
        ("brg.why.unres", "规格「{0}」没有可用的版本资料（未解析）"),
        ("brg.why.noSpec", "未选择规格"),
        ("brg.why.unk", "轴承尺寸来源未知"),
        ("scope.printed", "打印件恒计入成品"),
        ("scope.purchased", "另备件（轴承、盖件与上盖紧固件）恒计入成品；DEMO 虚拟数据"),
        ("scope.mountIn", "安装紧固件默认计入成品"),
        ("scope.mountOut", "声明“随外部工件”，不计入成品（依据：{0}）——写明依据不等于已证明真实产品范围"),
        ("scope.basisMissing", "依据为空——成品范围未确认"),
        ("scope.shaftProd", "轴段声明为成品组件：计入成品尺寸"),
        ("scope.shaftRef", "轴段只作环境参考：不计入成品"),
        ("switch.members", "成员：{0} → {1}"),
        ("switch.added", "（新增 {0}：新编号）"),
        ("switch.retired", "（退役 {0}：编号不复用；退役的轴向限位盖不会被改名冒充分体上盖）"),
        ("switch.keep", "保留：轴承来源与尺寸、座孔配合、后肩、座孔长度与壁厚、紧固件选择、成品范围、记录（按新几何重判）"),
        ("switch.dormant.S01", "休眠（值保留，恢复启用时重新校验）：法兰尺寸与孔型、分体合缝与连接、前半肩"),
        ("switch.dormant.S02", "休眠（值保留，恢复启用时重新校验）：中心高、底脚、腹板与底脚孔、分体合缝与连接、前半肩"),
        ("switch.dormant.S03", "休眠（值保留，恢复启用时重新校验）：入口倒角与卡边、轴向限位盖（S03 不叠加第三个盖）、法兰"),
        ("switch.hcBack", "中心高 Hc 恢复参与生成（法兰款中休眠）"),
        ("switch.flangeBase", "法兰的轴向安装基准与厚度单独定义，不混用中心高"),
        ("switch.pose", "座体输出姿态 → {0}（原选择休眠保留）"),
        ("switch.structure.title", "切换结构：{0} → {1}"),
        ("switch.ret.on.title", "开启轴向限位盖（新增独立打印成员）"),
        ("switch.ret.off.title", "关闭轴向限位盖（成员退役）"),
        ("switch.ret.on", "新增成员“轴向限位盖”（新编号）与 2 颗盖螺钉、2 个螺母（另备件）；后肩与前盖共同形成双向轴向限位"),
        ("switch.ret.off", "退役“轴向限位盖”（编号不复用）；只保留后肩：不显示“轴向双向固定已成立”"),
        ("switch.ret.keep", "盖的参数原样保留为休眠，重新开启时再校验"),
        ("switch.spec.on.title", "轴承来源改为“已有规格快照”"),
        ("switch.spec.off.title", "轴承来源改为“自定义尺寸”"),
        ("switch.spec.on", "尺寸读取所选规格的快照（身份、版本、出处、关键尺寸）；自定义值休眠保留"),
        ("switch.spec.off", "使用自定义 D、d、B 与接触资料；规格快照保留为休眠"),
        ("switch.specRef.title", "选择规格：{0}"),
        ("switch.specRef.unres", "该型号没有对应版本资料：规格未解析，不套用近似型号"),
        ("switch.specRef.snap", "快照：D {0}、d {1}、B {2} · 端面环带 {3}…{4} · {5}"),
        ("switch.specRef.changed", "规格身份或版本改变：J03 配合档与配合相关记录按新条件重新判断（不自动改其它实例）"),
        ("switch.fitMode.title", "配合方式 → {0}"),
        ("switch.fitMode", "ΔD 原值保留，不自动改符号；与方式不符时报错"),
        ("switch.pattern.title", "孔型 → {0} 孔"),
        ("switch.pattern", "安装紧固件按稳定位置键增减；孔距原值保留"),
        ("switch.lip.on.title", "开启入口卡边（候选）"),
        ("switch.lip.off.title", "关闭入口卡边"),
        ("switch.lip.on", "卡边内径小于轴承外径：到位时与卡边端面接触，但装入途中会被挡住（弹性卡入本轮不支持）"),
        ("switch.lip.off", "座孔入口恢复为倒角"),
        ("switch.mount.out.title", "安装紧固件声明为“随外部工件”（不计入成品）"),
        ("switch.mount.in.title", "安装紧固件计入成品"),
        ("switch.mount", "这改变成品范围的定义（不是改角色或隐藏）：依据写入存档与输出摘要"),
        ("switch.tool.title", "工具资料 → {0}"),
        ("switch.tool.unk", "未知"),
        ("switch.tool.demo", "DEMO-T 虚拟包络"),
        ("switch.tool.unkLine", "工具接近检查变为未确认（不填一个很小的工具）"),
        ("switch.tool.demoLine", "按虚拟包络 ⌀7×40 检查工具接近"),
        ("switch.j03.title", "关联 J03 配合档：{0}"),
        ("switch.j03.off.title", "解除 J03 配合档关联"),
        ("switch.j03.rad", "档位语义：单边径向 ＋{0} → 直径总量 ＋{1}（换算一次）"),
        ("switch.j03.dia", "档位语义：直径 ＋{0}"),
        ("switch.j03.now", "当前 ΔD {0}"),
        ("switch.j03.differs", "：与档位总量不一致——关联后显示“几何不匹配”，可另行明确采用档位值"),
        ("switch.j03.same", "：与档位总量一致（不重复叠加补偿）"),
        ("switch.j03.fixture", "测试夹具：真实 J03 服务未接入；不能当作真实试配"),
        ("switch.j03.unread", "档位记录暂时读不到（依赖服务尚未接入或记录缺失）：关联后保留引用原文，不显示匹配"),
        ("switch.envelope", "成品包络 {0} → {1} mm"),
        ("switch.errors", "切换后有 {0} 个问题（草稿保留，可修正或撤销）"),
        ("switch.noErrors", "切换后没有阻止完成的问题"),
        ("switch.dropRaw", "未处理的输入不带入：{0}（切换后这些字段休眠，确认后放弃原文）"),
        ("switch.preset.title", "换候选预设：{0}"),
        ("switch.scene.title", "换为场景：{0}（场景不是预设）"),
        ("switch.preset.line", "候选预设：{0} → {1}（本轮设计候选）"),
        ("switch.preset.custom", "自定义"),
        ("switch.preset.structure", "结构：{0} → {1}"),
        ("switch.preset.added", "（新增成员分配新编号）"),
        ("switch.preset.retired", "（退役成员编号不复用）"),
        ("switch.preset.keepBearing", "保留：你的轴承来源与尺寸（不是虚拟算例）"),
        ("switch.preset.demoBearing", "轴承：DEMO-B20 虚拟算例（预设默认）"),
        ("switch.preset.keep", "保留：J03 关联、工艺条件、四类记录的填写（按新几何重新判断，不自动重新链接）"),
        ("use.shaft.title.on", "采用轴段参考"),
        ("use.shaft.title.off", "不采用轴段参考"),
        ("use.shaft.on", "采用轴段参考：开口避让立即重新检查"),
        ("use.shaft.off", "不采用轴段参考：原值休眠；开口对轴的避让变为未核对（不是通过）"),
        ("use.prod.title.on", "轴段声明为成品组件"),
        ("use.prod.title.off", "轴段只作环境参考"),
        ("use.prod.on", "轴段声明为成品组件：计入成品尺寸"),
        ("use.prod.off", "轴段只作环境参考：不计入成品"),
        ("adopt.title", "采用 J03 档位总量：{0}"),
        ("adopt.rad", "档位语义：单边径向 ＋{0} → 直径总量 ＋{1}（换算一次，不重复叠加）"),
        ("adopt.dia", "档位语义：直径 ＋{0}（总量原样）"),
        ("adopt.change", "座孔直径总修正 ΔD {0} → {1}（只改这一项；先预览，确认后写入草稿，可撤销）"),
        ("adopt.keep", "采用档位总量不等于已试配：适用性仍按档位保存的条件快照逐项比对"),
        ("adopt.fixture", "测试夹具：真实 J03 服务未接入；不能当作真实试配"),
        ("j03.st.none", "未选择／没有记录"),
        ("j03.st.unfit", "记录可读但未实配"),
        ("j03.st.match", "当前匹配"),
        ("j03.st.geo", "规格或几何不匹配"),
        ("j03.st.proc", "工艺／方向不匹配"),
        ("j03.st.cond", "条件不完整／未确认"),
        ("j03.st.missing", "记录缺失／无法识别"),
        ("j03.st.svc", "依赖服务尚未接入"),
        ("j03.why.none", "未选择 J03 配合档：ΔD 是手动候选，用途未验证（未试配）"),
        ("j03.why.missing", "关联的档位「{0}」在当前档位库中找不到或无法识别：保留引用原文，不自动重新链接"),
        ("j03.why.svc", "{0}：关联的档位「{1}」暂时无法读取——保留引用原文，不自动重新链接，不显示匹配"),
        ("j03.why.noCond", "档位没有保存配合条件快照（旧记录）：适用性未确认，不默认一致——不倒填当前值"),
        ("j03.fmt.quoted", "「{0}」"),
        ("j03.fmt.unrecorded", "未记录"),
        ("j03.why.format", "条件格式 {0} 无法确认／当前版本不支持（支持的格式：1、2）：保留档位身份、版本、引用与快照原文，不按当前格式解读——适用性未确认"),
        ("j03.procPartial", "工艺（只含材料、层高）"),
        ("j03.procMat", "材料 {0} → {1}"),
        ("j03.procLh", "层高 {0} → {1}"),
        ("j03.procDiff", "工艺 {0}"),
        ("j03.devUnchecked", "工艺设备（档位记录 {0}；{1}）"),
        ("j03.totalHead", "档位最终总量"),
        ("j03.totalDiff", "档位最终总量 ΔD {0} ≠ 当前 {1}"),
        ("j03.label.fixture", "{0}（测试夹具）"),
        ("j03.totalDiff.rad", "档位最终总量 ΔD {0}（单边 {1} ×2，换算一次） ≠ 当前 {2}"),
        ("j03.diff", "{0} {1} → {2}"),
        ("j03.specNote", "（相同尺寸换成不同规格身份也要显示差异）"),
        ("j03.inconsistent", "档位记录内部不一致：最终总量 {0} 与条件快照 ΔD {1} 不同"),
        ("j03.alsoMissing", "；另：档位缺少 {0}"),
        ("j03.alsoUnchecked", "；另：未核对 {0}"),
        ("j03.alsoProc", "；工艺／方向也不同：{0}"),
        ("j03.why.geo", "规格或几何不匹配：{0}"),
        ("j03.geoTail", "（旧记录保持原文，适用性另算；不自动重新链接）"),
        ("j03.why.proc", "工艺／方向不匹配：{0}"),
        ("j03.why.devUnk", "本次目标设备的试配适用性未确认／尚未核对：{0}，不回退到工程配置的工艺设备 {1}。已核对 {2} 项（工艺只含材料、层高），均一致；未核对：工艺设备"),
        ("j03.devUnkTail", "——不能称本次条件匹配"),
        ("j03.unrecorded", "（未记录）"),
        ("j03.why.incomplete", "档位条件不完整：记录（条件格式 {0}）没有保存 {1}——已保存的条件一致，但缺的条件不默认一致，适用性未确认"),
        ("j03.currentNeeds", "当前格式要求的条件"),
        ("j03.why.unfit", "档位「{0}」与当前全部配合条件一致，但没有实际试配结果：不能变为已验证"),
        ("j03.why.match", "档位与当前全部配合条件一致（{0} 项）"),
        ("j03.fixtureTail", "；结果是{0}——虚拟夹具不能标为真实已验证"),
        ("fit.none", "（无）"),
        ("fit.sh", "开口 ⌀{0}、倒角 {1}、厚 {2}"),
        ("fit.face", "来源 {0}、环带 {1}…{2}、带外 {3}"),
        ("fit.forbid", "禁止"),
        ("fit.unk", "未说明"),
        ("fit.entry", "倒角 {0}×{1}"),
        ("fit.lip", "、卡边 {0}"),
        ("fit.noLip", "、无卡边"),
        ("fit.front.none", "无前限位"),
        ("fit.front.ret", "轴向限位盖（开口 ⌀{0}、倒角 {1}、gFace {2}、盖鼻 {3}）"),
        ("fit.front.half", "两端半肩（开口 ⌀{0}、倒角 {1}、厚 {2}、gSplit {3}）"),
        ("dev.none", "没有本次目标设备"),
        ("dev.space", "本次目标设备 {0}只有空间信息，没有可确认的工艺设备身份"),
        ("dev.space.why", "本次目标设备 {0}（{1}），没有可确认的工艺设备身份"),
        ("dev.same", "本次目标设备 {0} → 工艺设备 {1}（与“工艺设备”下拉共用设备目录，同一 id 一对一）"),
        ("dev.map", "本次目标设备 {0} → 工艺设备 {1}（设备目录中的明确映射）"),
        ("dev.unset", "工艺设备未选择（J03 工艺条件未确认）"),
        ("dev.unlisted", "设备「{0}」未在当前配置列表中（未确认）"),
        ("cmp.none", "未选择 J03 配合档：没有可比较的档位"),
        ("cmp.missing", "档位缺失或无法识别：未比较任何条件"),
        ("cmp.svc", "依赖服务尚未接入：未比较任何条件（保留引用原文）"),
        ("cmp.format", "条件格式无法确认：未比较任何条件（保留档位原文）"),
        ("cmp.noCond", "档位没有条件快照：未比较任何条件"),
        ("cmp.checked", "已比较 {0} 项：{1}"),
        ("cmp.unchecked", "；未核对：工艺设备（身份未确认）"),
        ("cmp.lacking", "；档位缺少：{0}"),
        ("out.dev", "工艺设备 {0}"),
        ("out.devUnk", "未确认"),
        ("out.devUnk.paren", "（未确认）"),
        ("out.note.unk", "本次试配条件：{0}——本次目标设备的试配适用性未确认／尚未核对（不回退到工程配置的工艺设备 {1}）；材料、层高继承工程配置；方向按本次姿态。工程配置条件下的 J03 结果仍可查看，但不代表本次。"),
        ("out.note", "本次试配条件：{0}；材料 {1}、层高 {2} 继承工程配置（本版本没有一次性覆盖入口）；方向按本次姿态（{3}）。"),
        ("out.note.differs", "与工程配置的工艺设备 {0} 不同：J03 按本次工艺设备比较，不改工程参数、档位原文或历史记录。"),
        ("ev.unreadable", "记录没有可读的条件快照"),
        ("ev.format", "记录格式 {0} 无法识别（保留记录，不按当前规则猜测）"),
        ("ev.hashMismatch", "记录快照校验不符"),
        ("ev.unk", "未输入"),
        ("ev.raw", "「{0}」（无效原文）"),
        ("ev.notApplicable", "不适用／未采用"),
        ("ev.subDiff", "{0} {1} → {2}"),
        ("ev.notSaved", "（旧记录未保存）"),
        ("ev.noGeo", "无有效几何"),
        ("ev.digest", "摘要 {0}"),
        ("ev.oldRule", "旧检查口径：当时结论保留原文；当前结果另算"),
        ("ev.detail", "{0}：{1}"),
        ("ev.changed", "{0}已变化"),
        ("ev.change", "{0} {1} → {2}"),
        ("ev.group", "{0}：{1}"),
        ("ev.changes", "记录时 → 当前：{0}"),
        ("ev.missingAlso", "；另：记录缺少 {0}"),
        ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"),
        ("ev.formatName", "记录格式 {0}"),
        ("ev.items", "{0} 项"),
        ("ev.noContent", "（没有填写内容）"),
        ("ev.noLink", "没有链接信息"),
        ("ev.linkedAt", "链接于 {0}"),
        ("ev.noTime", "（未记时间）"),
        ("ev.revisedAt", "内容修订于 {0}"),
        ("ev.endedAt", "结束于 {0}"),
        ("ev.stateAtEnd", "当时状态 {0}"),
        ("ev.summaryAt", "当时结论 {0}"),
        ("ev.linkContent", "链接时内容 {0}"),
        ("ev.versionContent", "版本内容 {0}"),
        ("ev.conditionAt", "条件 {0}"),
        ("ev.historyTitle", "v{0} · {1}"),
        ("ev.historyUnreadable", "记录历史无法读取：保留原文，不改写、不追加"),
        ("rec.ck.unverified", "无软件检查记录"),
        ("rec.ck.record", "软件检查记录适用于当前条件"),
        ("rec.ck.oldrule", "软件检查记录为旧检查口径"),
        ("rec.ck.stale", "软件检查记录已失效"),
        ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
        ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"),
        ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"),
        ("rec.pr.oldrule", "实际打印记录为旧检查口径"),
        ("rec.pr.stale", "实际打印记录不适用于当前条件"),
        ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
        ("rec.pr.na", "不适用"),
        ("rec.as.unverified", "待实物验证（无实际装配／试配记录）"),
        ("rec.as.record", "实际装配／试配记录适用于当前几何与配合条件"),
        ("rec.as.oldrule", "实际装配／试配记录为旧检查口径"),
        ("rec.as.stale", "实际装配／试配记录已失效／不适用"),
        ("rec.as.incomplete", "实际装配记录历史条件不完整／待确认"),
        ("rec.as.na", "不适用"),
        ("rec.us.unverified", "无使用／转动／保持记录"),
        ("rec.us.record", "使用记录适用于当前几何与配合"),
        ("rec.us.oldrule", "使用记录为旧检查口径"),
        ("rec.us.stale", "使用记录已失效／不适用"),
        ("rec.us.incomplete", "历史条件不完整／待确认"),
        ("rec.us.na", "不适用"),
        ("id.state.normal", "正常"),
        ("id.state.pending", "几何待迁移"),
        ("id.state.unknown", "几何身份无法确定"),
        ("id.state.invalid", "结构无效"),
        ("id.why.missing", "几何身份无法确定：生成规则未记录（不按当前规则猜测、不静默填默认）"),
        ("id.why.unknownRule", "几何身份无法确定：{0}（不按当前规则猜测、不重建）"),
        ("id.why.sig.missing", "几何身份无法确定：{0}的保存签名缺失（不以当前规则重算的签名补上）"),
        ("id.why.sig.null", "几何身份无法确定：{0}的保存签名为 null（不以当前规则重算的签名补上）"),
        ("id.why.sig.empty", "几何身份无法确定：{0}的保存签名为空字符串（不以当前规则重算的签名补上）"),
        ("id.why.sig.invalid", "几何身份无法确定：{0}的保存签名格式无效「{1}」（不以当前规则重算的签名补上）"),
        ("id.why.invalid", "结构无效：当前检查下结构不成立（保留编号、版本、签名与旧记录，不能输出）"),
        ("id.why.mismatch", "几何身份无法确定：{0}的保存签名 {1} 与按记录规则重建的 {2} 不符（不回填；只限制这一实例的输出，明确迁移才按当前规则重建）"),
        ("id.why.pending", "几何待迁移：{0}（需要显式确认迁移，不自动迁移）"),
    ];

    /// <summary>
    /// Built once, on the first read of Value, with the default thread-safe Lazy mode. If the build
    /// throws, that exception is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(() => BasePhrases.ToDictionary(p => p.Key, p => p.Default, StringComparer.Ordinal));

    /// <summary>
    /// Defers `BuildResources` until the first read of Value. It then runs at most once, with the
    /// same caching of the result, or of an exception, as `LazyPhrases`.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyResources = new(BuildResources);

    /// <summary>
    /// Picks one of three texts in a fixed order. A non-empty `Detail` wins, and a null or empty
    /// `Detail` falls through. Next, keys starting with "geo." or "x." (ordinal, so "Geo." does not
    /// match) only report that the named item changed, with no values. Any other key shows its old
    /// and new values, each formatted by `RecordShow` with the key. Example: Key "geo.bore" with
    /// empty `Detail` yields the `ev.changed` template filled with `Name`.
    /// </summary>
    internal static string EvidenceChangeText(BearingHousingEvidenceChange change) =>
        change.Detail is { Length: > 0 } det
            ? Phrase("ev.detail", change.Name, det)
            : change.Key.StartsWith("geo.", StringComparison.Ordinal) || change.Key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.changed", change.Name)
                : Phrase("ev.change", change.Name, RecordShow(change.Key, change.From), RecordShow(change.Key, change.To));

    /// <summary>
    /// Returns "" both when the property is missing and when it is present but not a JSON string,
    /// such as a number, object or JSON null. Callers cannot tell absence from an empty string;
    /// `ReadOptionalString` keeps that difference.
    /// </summary>
    private static string ReadString(string name, ref ia record) => record.e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Returns null for a missing property, a JSON null and any non-string kind. Otherwise it
    /// returns the string value.
    /// </summary>
    private static string? ReadOptionalString(string name, ref ia record) => record.e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Returns the object or array exactly as written in the source JSON, formatting included,
    /// through `GetRawText`. Strings, numbers, booleans, JSON null and a missing property all give
    /// null.
    /// </summary>
    private static string? ReadRawJson(string name, ref ia record) => record.e.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? value.GetRawText() : null;
}
