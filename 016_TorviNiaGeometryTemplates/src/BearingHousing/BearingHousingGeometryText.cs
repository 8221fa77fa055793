/*
 * Holds the bearing-housing report phrases as key-to-template pairs and hands them out through
 * `T`, which formats any arguments with the invariant culture. The `Base` array is the main table.
 * On first use, `Build` copies it, appends a few fixed entries and derives extra ".head" entries.
 * Two lazily created static fields cache the work. `LazyPhrases` keeps the ordered list exposed by
 * `Phrases`. `LazyIndex` builds an ordinal dictionary from that list, and every `T` call reads
 * from it. Neither `Build` nor the dictionary runs until `Phrases` or `T` is first touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座模板的报告文字库：几何、配合、装入与图元提示的词条（键 → 文本模板）。
/// </summary>
public static class BearingHousingGeometryText
{
    /// <summary>
    /// Each key maps to a composite-format template in the `English` field, and its {n}
    /// placeholders are filled by `T`. The number of arguments a caller passes must cover the
    /// highest placeholder index. For example, "bhk.dia" uses {0} through {4}, so it needs five
    /// arguments, or `string.Format` throws `FormatException`. Keys must stay unique, including
    /// against the ".head" keys that `Build` derives, because `ToDictionary` in `LazyIndex` throws
    /// on a repeated key.
    /// </summary>
    private static readonly (string Id, string English)[] Base =
    {
        ("bhk.scope.noWhy","成品范围未确认：安装紧固件声明“随外部工件”，但依据为空——不能按已确定范围放行；写明依据（例如“安装螺钉由客户机架提供”），或改回“计入成品”"),
        ("bhk.scope.out","安装紧固件按声明“随外部工件”不计入成品（依据：{0}）：这是成品范围的定义，随存档与输出摘要保留——写明依据不等于已证明真实产品范围"),
        ("bhk.brg.unresolved","轴承规格未解析：{0}——可改用“自定义尺寸”并写明来源（不套用近似型号）"),
        ("bhk.brg.unknown","轴承尺寸来源未知：轴承包络与全部配合检查未确认（不当已知）"),
        ("bhk.depBad","依赖字段无效（{0}）：本项未确认"),
        ("bhk.internal","内部错误：{0}"),
        ("bhk.brgDim","轴承外径 D 必须大于内径 d（D {0}、d {1}）"),
        ("bhk.dsNeg","座孔直径 D＋ΔD 必须为正（{0}）"),
        ("bhk.dia","座孔 Dseat＝D＋ΔD＝{0}＋{1}＝{2} mm · 名义直径差 {3} · 单边径向差 {4}（直径语义；不重复乘二或除二）"),
        ("bhk.fitMode","配合方式“间隙候选”要求 ΔD＞0（当前 {0}）：保留原值，改配合方式或 ΔD"),
        ("bhk.fitMode.2","配合方式“名义接触”要求 ΔD＝0（当前 {0}）"),
        ("bhk.fitZero","名义接触：零名义直径差——不承诺真实无预紧或无摩擦"),
        ("bhk.fitMode.3","配合方式“过盈候选”要求 ΔD＜0（当前 {0}）"),
        ("bhk.pressOut","过盈 ΔD {0} 超出本轮候选支持域（{1}≤ΔD＜0）：保留原值，不改成正数"),
        ("bhk.pressCand","过盈候选 ΔD {0}：名义过盈 {1} mm——不是自由装入；压装工艺与试片依据未定义，不显示已完成压装／保持验证"),
        ("bhk.fitMode.4","ΔD 为负（{0}）但过盈模式未启用：保留原值并报错（不自动改成正数）"),
        ("bhk.axialConflict","轴向确定冲突：两端半肩工作面相距 Lstop {0}，轴承宽 {1}，gAxial＝{2} mm（本轮不支持靠弹性压缩消化负余隙）"),
        ("bhk.axialZero","gAxial＝0：两端名义端面接触（不是自动非法，也不表示没有实物预紧）"),
        ("bhk.axialOk","两端半肩 Lstop {0} · gAxial＝{1} mm（靠后肩时前侧净距）"),
        ("bhk.seatShort","轴承宽 {0} 超出座孔有效长度 {1}（前端悬出 {2} mm）：未声明的悬出构型不支持，不偷偷加深"),
        ("bhk.frontOpen","只有后肩：前端容纳余量 Lseat−B＝{0} mm（不是双向止挡余隙；前向保持未建立）"),
        ("bhk.axialConflict.2","轴向确定冲突：Lstop＝Lseat＋gFace−pNose＝{0}＋{1}−{2}＝{3}，B＝{4}，gAxial＝{5} mm（不自动改 Lseat、肩位或盖位）"),
        ("bhk.axialZero.2","gAxial＝0：名义端面接触（不自动宣称实物无预紧）"),
        ("bhk.axialOk.2","Lstop＝{0} · gAxial＝{1} mm（后肩与前盖之间的名义轴向余隙）"),
        ("bhk.faceOverlap","gFace＝{0}＜0：盖安装面与座体前安装面重叠 {1} mm（保留输入，不静默归零）"),
        ("bhk.gFaceUndef","gFace＝{0}＞0：本轮没有定义保持该间距的定位台或间隔结构——只能保留诊断草稿，不能平移盖再用螺钉宣称连接成立"),
        ("bhk.faceOk","gFace＝0：盖与座体前安装面正常面接触"),
        ("bhk.retThin","限位盖厚 {0} 低于候选下限 {1}"),
        ("bhk.noseThin","盖鼻外径须大于开口直径（盖鼻 {0}、开口 {1}）"),
        ("bhk.noseOut","盖鼻没有伸入座孔（实际伸入 {0}）"),
        ("bhk.noseHit","盖鼻外径 {0} ≥ 伸入段座孔直径 {1}：盖鼻撞座孔（实际伸入 {2} mm）"),
        ("bhk.noseOk","盖鼻伸入 {0} mm，径向余量 {1}"),
        ("bhk.side.rear","后肩"),
        ("bhk.shThin","后肩轴向厚 {0} 低于候选下限 {1}"),
        ("bhk.chOver","后肩开口倒角 {0} 不小于后肩厚 {1}（不截小）"),
        ("bhk.side.ret","前盖"),
        ("bhk.side.front","前半肩"),
        ("bhk.shThin.2","前半肩厚 {0} 低于候选下限 {1}"),
        ("bhk.chOver.2","前半肩倒角不小于前半肩厚（不截小）"),
        ("bhk.chOver.3","盖开口倒角不小于盖工作段长度（不截小）"),
        ("bhk.noStop","{0}开口半径 {1} 不小于轴承外半径 {2}：不能止挡"),
        ("bhk.contactUnk","{0}接触区域未确认：只有 D/d/B 时不能确认肩／盖只接触预期外圈（不显示绿色通过）——补齐有来源的端面接触资料后重新判断"),
        ("bhk.bandBad","{0}端面允许接触环带 {1}…{2} 与轴承真实端面 {3}…{4}（d/2…D/2）不相容：环带须落在真实端面内且内半径小于外半径——核对资料（不裁成合法部分）"),
        ("bhk.noStop.2","{0}工作面与轴承端面没有名义接触（{1}…{2}）：不能止挡"),
        ("bhk.stop.none","没有接触"),
        ("bhk.stop.head","{0}真实名义接触 {1}（{2} mm²）；允许环带 {3} 内 {4}"),
        ("bhk.stop.inner","{0}（内侧）"),
        ("bhk.stop.outer","{0}（外侧）"),
        ("bhk.contactForbidden","{0}；环带外 {1}（{2} mm²）——资料写明带外禁止接触：不成立（不被其它未知项降级；不裁掉显示面积、不关闭功能）"),
        ("bhk.contactOutUnk","{0}；环带外 {1}（{2} mm²）——资料没有说明带外能否接触：带外接触未确认（已启用功能的条件项，按门禁处理）"),
        ("bhk.overlapLow","{0}允许环带内的有效径向重叠 {1} mm 低于候选下限 {2}"),
        ("bhk.stopOk","{0}止挡：真实名义接触 {1} 全部在允许环带 {2} 内（径向重叠 {3} mm，{4} mm²）"),
        ("bhk.tolD","外径误差 ±{0}：名义直径差区间 [{1}, {2}]（座孔实际打印尺寸区间未知，不当 0 误差）"),
        ("bhk.axialMaybe","宽度误差 ±{0}：gAxial 区间 [{1}, {2}]——可能轴向冲突（未确认）"),
        ("bhk.tolB","宽度误差 ±{0}：gAxial 区间 [{1}, {2}]"),
        ("bhk.tolUnk.D","（外径）"),
        ("bhk.tolUnk.B","（宽度）"),
        ("bhk.tolUnk.DB","（外径）（宽度）"),
        ("bhk.tolUnk","尺寸误差{0}未知：只显示名义结果，不写成零误差"),
        ("bhk.shaftOff","轴段参考未采用：开口与轴承内孔对轴的避让未核对（外部轴只作环境参考）"),
        ("bhk.seg.retChamfer","前盖开口倒角"),
        ("bhk.seg.retOpen","前盖开口"),
        ("bhk.seg.bearingBore","轴承内孔（d/2）"),
        ("bhk.shaftHit","轴段参考 ⌀{0} 大于轴承内径 ⌀{1}：在 {2} 与轴承确定相交（轴段采用时按真实有限区间判断）"),
        ("bhk.shaftBrg.flush","名义贴合"),
        ("bhk.shaftBrg.gap","径向净距 {0}"),
        ("bhk.shaftBrg","轴段与轴承内孔 {0}：{1}——轴与轴承内圈的配合（间隙／过盈选配）不在 E01 检查范围，未检查"),
        ("bhk.shaftHit.2","{0}在 {1} 的最小半径 {2} 不大于轴段参考半径 {3}：挡轴（只在轴段真实存在的区间内判断）"),
        ("bhk.shaftNear","{0}与轴段参考径向净距 {1} ≤ {2}（{3}）：接近未确认"),
        ("bhk.shaftEnd","轴段端面与{0} 处的端面名义贴合（端点接触，不是材料穿插）"),
        ("bhk.shaftEnd.at","{0} Y＝{1}"),
        ("bhk.shaftClear","轴段参考（{0}）与座体、盖与轴承轴向不重叠：没有材料关系（只作环境参考）"),
        ("bhk.shaftOk.min","（最小径向净距 {0}）"),
        ("bhk.shaftOk","轴段参考 ⌀{0}（{1}）与重叠区间内的后肩／盖／半肩开口不相交{2}；检查范围：开口与轴承内孔的几何不相交，轴与内圈配合未检查"),
        ("bhk.zone.Shoulder","后肩开口"),
        ("bhk.zone.ShoulderChamfer","后肩开口倒角"),
        ("bhk.zone.Seat","座孔"),
        ("bhk.zone.Lip","入口卡边"),
        ("bhk.zone.Entry","入口倒角"),
        ("bhk.zone.FrontShoulder","前半肩开口"),
        ("bhk.zone.FrontShoulderChamfer","前半肩开口倒角"),
        ("bhk.wallThin","座孔径向壁厚 {0} 低于候选下限 {1}（目标 {2}）"),
        ("bhk.wallLow","座孔壁厚 {0}：低于目标 4、高于下限 3"),
        ("bhk.chOver.lip","＋卡边长"),
        ("bhk.chOver.entry","入口倒角轴向长{0} 不小于座孔长度（不截小）"),
        ("bhk.chOver.entryR","入口倒角径向深 {0} 不小于壁厚 {1}：会穿出凸台"),
        ("bhk.hcLow","中心高 {0} 过低：座孔底 Z＝{1} 低于底脚顶面 {2}（座孔进入底脚，本轮不生成）"),
        ("bhk.wallThin.2","座孔下方材料 {0} 低于候选下限 {1}"),
        ("bhk.filletOver","腹板半宽＋根圆角 {0} 超出底脚半宽 {1}（圆角不截小）"),
        ("bhk.footShort","底脚 Y 范围 {0}…{1} 没有覆盖座体 {2}…{3}（腹板会悬空）"),
        ("bhk.cbOver","沉台深 {0} 不小于底脚厚 {1}"),
        ("bhk.edgeThin","底脚孔 {0} 孔边材料 {1} 低于候选下限 {2}"),
        ("bhk.edgeThin.out","底脚孔 {0} 孔边材料 {1} 低于候选下限 {2}（孔穿出底脚边缘）"),
        ("bhk.holeUnderWeb","底脚孔 {0} 进入腹板／根圆角下方（孔外缘 |X|＝{1}，腹板到 {2}）：孔被座体挡住"),
        ("bhk.holeHole","底脚孔 {0} 与 {1} 之间材料 {2} 低于 {3}"),
        ("bhk.flRcOver","法兰圆角 {0} 超过短边一半 {1}（保留原输入，不截小；不生成实体）"),
        ("bhk.flSmall","法兰短边半宽 {0} 小于凸台外半径 {1}"),
        ("bhk.flThin","法兰厚 {0} 小于后肩厚 {1}（本轮法兰须包住后肩）"),
        ("bhk.flLong","法兰前面 Y＝{0} 超出座孔前端 {1}"),
        ("bhk.edgeThin.2","法兰孔 {0} 孔边材料 {1} 低于 {2}（按真实圆角轮廓）"),
        ("bhk.cbOver.2","沉台深不小于法兰厚"),
        ("bhk.holeBreak","法兰孔 {0} 与座孔确定相交 {1} mm（平行孔局部判据：孔心距 {2}−孔半径 {3}−该轴向段座孔半径 {4}；只在轴向重叠段内成立）"),
        ("bhk.holeWall","法兰孔 {0} 与座孔之间材料 {1} mm 低于 {2}（孔心距 {3}）"),
        ("bhk.holeBore","法兰孔 {0} 与座孔间材料 {1} mm（孔心距 {2}）"),
        ("bhk.edgeThin.3","盖耳孔边材料 {0} 低于 {1}"),
        ("bhk.shankHole","盖连接孔 ⌀{0} 不大于螺钉杆径 {1}"),
        ("bhk.retBore","座体盖耳孔与座孔（含入口倒角）之间材料 {0} mm 低于 {1}"),
        ("bhk.retShankBoss","盖螺钉杆在盖与法兰之间穿过凸台外侧：净距 {0} mm（杆半径 {1}、凸台外半径 {2}）"),
        ("bhk.edgeThin.4","法兰上的盖螺钉孔孔边 {0} 低于 {1}"),
        ("bhk.pocketEdge","法兰背面螺母槽外侧材料 {0} 低于 {1}"),
        ("bhk.pocketFloor","螺母槽底厚 {0}（法兰厚−槽深）低于 {1}"),
        ("bhk.pocketShallow","螺母槽深 {0} 小于螺母厚 {1}：螺母会凸出安装面"),
        ("bhk.pocketBore","螺母槽与后肩开口之间材料 {0} 低于 {1}"),
        ("bhk.holeHole.2","法兰安装孔 {0} 与盖螺钉孔／螺母槽之间材料 {1} 低于 {2}（不把安装孔拿来充当盖连接孔）"),
        ("bhk.earNone","分体耳外缘 {0} 不大于凸台外半径 {1}：没有连接耳"),
        ("bhk.earHoleIn","分体连接孔伸进凸台（孔内缘 {0}＜Rb {1}）：本轮不生成"),
        ("bhk.edgeThin.5","分体耳孔边材料 {0} 低于 {1}（外侧 {2}、内侧 {3}、前后 {4}）"),
        ("bhk.shankHole.2","分体连接孔 ⌀{0} 不大于螺钉杆径 {1}"),
        ("bhk.splitOverlap","gSplit＝{0}＜0：上下件体积重叠（保留输入）"),
        ("bhk.splitGap","gSplit＝{0}：合缝留空，孔周不完整——弧面定义直径 {1}、合缝 {2} mm；不声称完整圆孔或已经夹紧（拧紧变形不由刚体模型模拟）"),
        ("bhk.splitZero","gSplit＝0：定位面名义闭合（无体积穿插；实际保持能力未验证）"),
        ("bhk.nutRoom","下耳底到底脚顶面只有 {0} mm：放不下螺母（厚 {1}＋放入间隙 {2}）"),
        ("bhk.mntShort","安装螺钉长 {0} 不大于夹紧厚度 {1}：没有伸出进入外部工件"),
        ("bhk.mntEngageUnk","安装螺钉伸出 {0} mm 进入外部工件：工件、孔位与螺纹未知——有效紧固长度未确认（不填假设值）"),
        ("bhk.retShort","盖螺钉 {0} 过短：伸出螺母外 {1}（候选 ≥{2}；穿过盖 {3}＋座体 {4}＋螺母 {5}）"),
        ("bhk.retLen","盖螺钉穿通螺栓：伸出螺母外 {0} mm"),
        ("bhk.retOut","盖螺钉尖 Y＝{0} 伸出法兰安装面 Y＝{1}：会顶到外部安装板"),
        ("bhk.retEngage","盖螺钉与槽内螺母啮合 {0} mm 低于候选 {1}"),
        ("bhk.retLen.2","盖螺钉进背面槽螺母：啮合 {0} mm（螺母厚 {1}），尖端不伸出安装面"),
        ("bhk.capShort","上盖螺钉 {0} 过短：伸出螺母外 {1}（候选 ≥{2}）"),
        ("bhk.capLong","上盖螺钉尖 Z＝{0} 低于底脚顶面 {1}：会顶到底脚"),
        ("bhk.capLen","上盖螺钉伸出螺母外 {0} mm，尖端离底脚 {1}"),
        ("bhp.class.Pen","确定干涉"),
        ("bhp.class.Press","预期过盈区（压装未验证）"),
        ("bhp.class.Near","接近 ≤0.02（未确认）"),
        ("bhp.class.Part","部分检查（完整路径未确认）"),
        ("bhp.class.Touch","名义接触（声明）"),
        ("bhp.class.Sep","分离"),
        ("bhp.class.None","不在本步"),
        ("bhp.step.screw","{0} 装入（沿 {1}）"),
        ("bhp.step.brgRadial","轴承沿 −Z 径向放入下座（上盖移开）"),
        ("bhp.step.brgAxial","轴承沿 −Y 装入（从前方靠到后肩）"),
        ("bhp.step.ret","轴向限位盖沿 −Y 就位"),
        ("bhp.step.nutPocket","{0} 放入法兰背面六角槽（沿 +Y，先于贴安装面）"),
        ("bhp.step.nutRear","{0} 从后方旋上（沿 +Y）"),
        ("bhp.step.cap","上盖沿 −Z 合拢"),
        ("bhp.step.nutSide","{0} 横向放到下耳下方（沿 {1}X，留 0.5）"),
        ("bhp.pathHit.lip","入口卡边内径小于轴承外径（到位无额外穿插，但途中被挡）"),
        ("bhp.pathHit.solid","按真实有限实体求交"),
        ("bhp.pathHit","{0}途中确定干涉{1}：进度 {2}——{3}；不能写全路径无干涉"),
        ("bhp.who","（{0}）"),
        ("bhp.pathPress","{0}：预期过盈区（座孔配合段）进度 {1}——不是自由装入；压装工艺未定义，不显示已完成压装"),
        ("bhp.pathNear.unres","有一对关系本轮未解析（未确认）"),
        ("bhp.pathNear.near","净距 ≤{0} 的接近{1}：进度 {2}"),
        ("bhp.pathNear","{0}：{1}——必需装入条件不能按未确认放行"),
        ("bhp.pathPartial","{0}：只检查了到位前 {1}％ 的路径——部分检查，完整路径未确认（人工测试夹具）"),
        ("bhp.label.brg","轴承装入"),
        ("bhp.label.ret","前盖就位"),
        ("bhp.label.cap","上盖合拢"),
        ("bhp.owner.brg","轴承"),
        ("bht.toolHit","{0}：工具接近包络（DEMO-T ⌀7×40）被 {1} 挡住——杆能穿孔不代表头部或工具能到位；隐藏螺钉不能取得通过"),
        ("bht.toolNear","{0}：工具包络与 {1} 接近 ≤0.02（未确认）"),
        ("bht.toolUnk","工具资料未知：{0} 颗螺钉的工具接近未确认（不阻止几何应用；输出摘要保留“工具接近未确认”，不授予完整装配标签）"),
        ("bhl.none","没有可检查的装入步骤"),
        ("bhl.at","第 {0}／{1} 步 · {2} · 步内 {3}％（离到位 {4} mm）· {5} · 本步全程：{6}"),
        ("bhl.unchecked","未核对"),
        ("bhl.summary","{0} 步 · 最严重：{1}；全程结论来自解析区间，不是动画帧"),
        ("bhl.summary.who","{0} 步 · 最严重：{1}（{2}）；全程结论来自解析区间，不是动画帧"),
        ("bhl.narrow.more","窄区间（图中加宽）：{0} 等 {1} 段"),
        ("bhl.narrow.item","{0} {1} {2}％～{3}％"),
        ("bhl.sep","；"),
        ("bhl.narrow","窄区间（图中加宽）：{0}"),
        ("bhw.mnt","安装螺钉 {0}"),
        ("bhw.ret","盖螺钉 {0}"),
        ("bhw.retn","盖螺母 {0}"),
        ("bhw.retnPocket","盖螺母（法兰背面槽）{0}"),
        ("bhw.cap","上盖螺钉 {0}"),
        ("bhw.capn","上盖螺母 {0}"),
        ("bhw.shaft.product","（声明为成品组件）"),
        ("bhw.shaft.env","（环境参考）"),
        ("bhw.shaft","轴段{0}"),
        ("bhr.hw.in","计入成品尺寸"),
        ("bhr.hw.out","按声明不计入成品"),
        ("bhr.hw","{0}（另备件 DEMO；不打印；{1}）"),
        ("bhr.plate","外部安装板（参考；尺寸未知，只示意安装面 Y＝{0}）"),
        ("bhr.base","外部安装基面（参考；尺寸未知，只示意安装面 Z＝0）"),
        ("bhc.formula.split","−合缝条带（{0}）"),
        ("bhc.formula","π×({0}²−{1}²){2}（真实名义接触；内缘取 max(开口＋倒角, d/2)）"),
        ("bhx.cone.open","圆锥段一端不开孔，两端截面不能逐点对应"),
        ("bhx.cone.rings","倒角圆锥与其它边界相交：两端截面环数不同（{0}／{1}）"),
        ("bhx.cone.match","倒角圆锥与其它边界相交：两端截面的环不能一一对应"),
        ("bhx.cone.move","倒角圆锥与其它边界相交：对应顶点移动超过孔半径变化"),
        ("bhm.planar","平面面片不能三角化（轴 {0}，坐标 {1}，环数 {2}）：{3}"),
        ("bhm.weld","外环在焊接与去尖刺后退化"),
    };

    /// <summary>全部词条（键、文本）。有序。</summary>
    public static IReadOnlyList<(string Id, string English)> Phrases => LazyPhrases.Value;

    /// <summary>取词条；<paramref name="args"/> 以 InvariantCulture 格式化。缺词＝编程错误，快速失败。</summary>
    public static string T(string key, params object[] args)
    {
        // A null key is rejected with `ArgumentNullException` before the lazy index is touched.
        // This means a null key never triggers the first build of the phrase table.
        ArgumentNullException.ThrowIfNull(key);

        // The first call here forces `LazyIndex`, which in turn forces `LazyPhrases` and `Build`.
        // An unknown key makes the dictionary indexer throw `KeyNotFoundException` rather than
        // return a fallback text, so a typo in a key fails at the call site.
        string pattern = LazyIndex.Value[key];
        // Formatting happens only when at least one argument is given. With `T(key)` the params
        // array is empty, and with an explicit null array `args` is null. In both cases the raw
        // template comes back, so "bhk.internal" would return its literal "{0}" unfilled. The
        // invariant culture keeps numbers culture-independent, so 0.5 always prints as "0.5",
        // never with a comma.
        return args is { Length: > 0 }
            ? string.Format(CultureInfo.InvariantCulture, pattern, args)
            : pattern;
    }

    /// <summary>
    /// 基本词条加图元提示词条；对 bhp.step.* 与 bhw.* 中含全角括号的词条派生 “.head” 词条（括号前部分）。
    /// </summary>
    private static List<(string Id, string English)> Build()
    {
        // The list starts as a copy of `Base`, so `Base` itself is never modified. The collection
        // initializer then appends five fixed entries after all of `Base`. The final order is
        // `Base`, then these five, then the derived heads, and `Phrases` exposes exactly that
        // order.
        var phrases = new List<(string Id, string English)>(Base)
        {
            ("bht.unknownWhy", "工具资料未知：工具接近未确认（不填一个很小的工具假装可达）"),
            ("bhw.bearing", "轴承（另备）"),
            ("bhr.bearing", "轴承（另备件 Purchased · 不打印、不进 STL／3MF；计入成品尺寸）"),
            ("bhr.shaft", "轴段参考（不打印）"),
            ("bhr.tool", "工具接近包络 DEMO-T（参考）"),
        };
        // Only `Base` is scanned for heads, not the five entries added above. So "bhw.bearing"
        // gets no ".head" entry even though its text contains a full-width parenthesis.
        foreach (var (id, translation) in Base)
        {
            // The search uses the full-width '（', not the ASCII '('. A template with only ASCII
            // parentheses therefore yields -1 here and gets no head.
            int paren = translation.IndexOf('（', StringComparison.Ordinal);
            // Both conditions must hold. The key must start with "bhp.step." or "bhw.", and the
            // parenthesis must sit after position 0. "bhw.mnt" has no parenthesis (index -1), and
            // "bhw.shaft.product" starts with one (index 0), so neither gets a head.
            // "bhp.step.brgRadial" gets "bhp.step.brgRadial.head", holding the text before '（'
            // with the parenthesis excluded. Any placeholder before the parenthesis, such as {0}
            // in "bhp.step.screw", carries over, so callers of `T` on a head still pass that
            // argument.
            if ((id.StartsWith("bhp.step.", StringComparison.Ordinal) || id.StartsWith("bhw.", StringComparison.Ordinal)) && paren > 0)
                phrases.Add((id + ".head", translation[..paren]));
        }
        // The concrete `List` is returned, and `LazyPhrases` stores it typed as `IReadOnlyList`.
        // Code that reads `Phrases` therefore gets read-only access to the same instance that
        // `LazyIndex` was built from.
        return phrases;
    }

    /// <summary>
    /// `Build` is passed as the factory, so the phrase list is built on the first `Value` access
    /// rather than during type initialization. By that time `Base`, declared earlier in the class,
    /// is already set. With the default `Lazy` mode the factory runs at most once even under
    /// concurrent first calls. An exception it throws is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Id, string English)>> LazyPhrases = new(Build);

    /// <summary>
    /// The index is built from `LazyPhrases.Value`, not from `Base`, so derived ".head" keys and
    /// the five appended entries resolve through `T` as well. The ordinal comparer makes lookups
    /// case-sensitive and culture-independent. For example, "bhk.Dia" does not match "bhk.dia".
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyIndex = new(
        () => LazyPhrases.Value.ToDictionary(p => p.Id, p => p.English, StringComparer.Ordinal));
}
