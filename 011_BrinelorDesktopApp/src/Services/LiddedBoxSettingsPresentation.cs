/*
 * Builds the static settings layout for the lidded-box template as three tabs ("box", "lid",
 * "look"), each a list of groups that hold fields keyed by parameter ids. Some groups have no
 * fields and carry only a second key string, for example "issues" or "path-note". Per-target text
 * and pattern fields are generated by looping over LiddedBoxTemplateDefinition.Targets and
 * formatting ids through TextId and DecoId, so the order of Targets sets the order of those
 * fields. The label dictionaries pair choice keys with display text, and the layout built once in
 * Definition hands them to fields. DefaultTab picks which tab opens first from a role string.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Declares the editable controls and contextual grouping of Lidded Box. Values, defaults, clamping
/// and read-only resolved values belong to the Core template.
/// </summary>
public static class LiddedBoxSettingsPresentation
{
    /// <summary>
    /// Each label table pairs a choice key with its display text and is passed to a field as its
    /// label set; UsageLabels feeds the "usage" field, which is drawn with the graphic choice
    /// editor.
    /// </summary>
    private static readonly Dictionary<string,string> UsageLabels=new(){["storage"]="普通收纳",["gift"]="礼品盒"};
    /// <summary>
    /// Five shape keys feed the "shape" field; that field passes 3 where the usage and basis fields
    /// pass 2.
    /// </summary>
    private static readonly Dictionary<string,string> ShapeLabels=new(){["rrect"]="圆角矩形",["square"]="圆角正方形",["circle"]="圆形",["ellipse"]="椭圆",["heart"]="心形"};
    /// <summary>
    /// Lid keys C01 to C04 feed the single "lid" field in the lid-type group.
    /// </summary>
    private static readonly Dictionary<string,string> LidLabels=new(){["C01"]="外套盖",["C02"]="内塞盖",["C03"]="平推滑盖",["C04"]="圆罐旋盖"};
    private static readonly Dictionary<string,string> BasisLabels=new(){["outer"]="按盒身外尺寸",["inner"]="按封盖后净空间"};
    /// <summary>
    /// Shared by both "grip1" and "grip2", so editing this table changes the labels of two fields
    /// at once.
    /// </summary>
    private static readonly Dictionary<string,string> FlatKnobLabels=new(){["flat"]="平顶＋取盖缺口",["knob"]="融合圆钮"};
    private static readonly Dictionary<string,string> SlideGripLabels=new(){["tab"]="拉耳",["slot"]="取片槽"};
    private static readonly Dictionary<string,string> JarGripLabels=new(){["ribs"]="握持筋",["ribsKnob"]="握持筋＋圆钮"};
    /// <summary>
    /// The key "ribs" also appears in JarGripLabels, but the two tables are separate, so each field
    /// keeps its own text for the same key.
    /// </summary>
    private static readonly Dictionary<string,string> SurfaceLabels=new(){["smooth"]="光面",["ribs"]="竖筋"};
    /// <summary>
    /// Partition axis keys are only "x" and "y", unlike RibbonAxisLabels, which adds "cross".
    /// </summary>
    private static readonly Dictionary<string,string> AxisLabels=new(){["x"]="沿宽分格",["y"]="沿深分格"};
    /// <summary>
    /// Count keys are the strings "2", "3" and "4", not numbers, so "part.n" choices are matched as
    /// text.
    /// </summary>
    private static readonly Dictionary<string,string> CountLabels=new(){["2"]="2 格",["3"]="3 格",["4"]="4 格"};
    private static readonly Dictionary<string,string> WrapLabels=new(){["manual"]="手动换行",["auto"]="自动换行"};
    private static readonly Dictionary<string,string> AlignLabels=new(){["L"]="左对齐",["C"]="居中",["R"]="右对齐"};
    /// <summary>
    /// HeightLabels and SizeModeLabels share the keys "auto" and "custom" but stay separate tables
    /// so the text field and the pattern size field can word them differently.
    /// </summary>
    private static readonly Dictionary<string,string> HeightLabels=new(){["auto"]="自动",["custom"]="指定字高"};
    private static readonly Dictionary<string,string> ReliefLabels=new(){["raised"]="凸字",["engraved"]="凹字"};
    /// <summary>
    /// Same keys as ReliefLabels ("raised" and "engraved"), with separate wording for patterns
    /// rather than lettering.
    /// </summary>
    private static readonly Dictionary<string,string> PatternReliefLabels=new(){["raised"]="凸起",["engraved"]="凹刻"};
    private static readonly Dictionary<string,string> SizeModeLabels=new(){["auto"]="自动",["custom"]="指定尺寸"};
    /// <summary>
    /// The top decoration allows four kinds, while FrontKindLabels below offers only "none" and
    /// "pattern".
    /// </summary>
    private static readonly Dictionary<string,string> TopKindLabels=new(){["none"]="无",["pattern"]="平面图案",["ribbon"]="低浮雕缎带",["bow"]="低浮雕蝴蝶结"};
    private static readonly Dictionary<string,string> FrontKindLabels=new(){["none"]="无",["pattern"]="平面图案"};
    /// <summary>
    /// Used only by the top "comp" field; several keys name ribbon or bow layouts, which are kinds
    /// that exist only in TopKindLabels.
    /// </summary>
    private static readonly Dictionary<string,string> CompositionLabels=new(){["center"]="居中",["cornerPat"]="图案在角",["patLeft"]="图案在左",["patTop"]="图案在上",["ribText"]="缎带＋文字",["bowTop"]="蝴蝶结在上",["bowLeft"]="蝴蝶结在左"};
    private static readonly Dictionary<string,string> RibbonAxisLabels=new(){["x"]="横向",["y"]="纵向",["cross"]="十字"};
    private static readonly Dictionary<string,string> LayoutLabels=new(){["row"]="图案在左",["col"]="图案在上"};
    /// <summary>
    /// Feeds "refKind" in the summary group; the key "gift" also appears in UsageLabels, but the
    /// tables are unrelated.
    /// </summary>
    private static readonly Dictionary<string,string> ReferenceLabels=new(){["none"]="无",["parts"]="小零件",["ring"]="戒指盒",["gift"]="礼物示意"};

    /// <summary>Text parameters, repeated for every target.</summary>
    private static IEnumerable<TemplateSettingsField> TextFields()
    {
        // Emits 14 fields per target: 7 named ones, then 7 from the suffix array. With N targets
        // the text group holds 14·N fields, kept together per target in Targets order.
        foreach (var t in LiddedBoxTemplateDefinition.Targets)
        {
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"on"));
            // Only the "text" field gets the multiline editor, so the message can span lines;
            // "wrap" and "align" below govern how it is laid out.
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"text"),TemplateSettingsEditor.MultilineText);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"wrap"),ChoiceLabels:WrapLabels);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"align"),ChoiceLabels:AlignLabels);
            // The font field uses its own editor rather than a choice list, so it takes no label
            // table.
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"font"),TemplateSettingsEditor.Font);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"relief"),ChoiceLabels:ReliefLabels);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,"hm"),ChoiceLabels:HeightLabels);
            // These suffixes pass no editor or labels and so fall back to the field's defaults;
            // adding a suffix here adds one field for every target.
            foreach (var d in new[]{"th","lg","ls","rel","dep","dx","dy"})
                yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.TextId(t,d));
        }
    }

    /// <summary>Top decoration.</summary>
    private static IEnumerable<TemplateSettingsField> TopDecorationFields()
    {
        // Each id is formed from the fixed target "top" plus a key, so these fields exist once,
        // not once per target.
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","kind"),TemplateSettingsEditor.GraphicChoice,ChoiceLabels:TopKindLabels);
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","comp"),ChoiceLabels:CompositionLabels);
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","ribAx"),ChoiceLabels:RibbonAxisLabels);
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","ribbonW"));
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","bowL"));
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","bowRib"));
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","drel"));
    }

    /// <summary>Flat 2D graphics for every target.</summary>
    private static IEnumerable<TemplateSettingsField> PatternFields()
    {
        // Produces 3 fields per target and then one more after the loop, so for N targets the
        // pattern group holds 3·N + 1 fields.
        foreach (var t in LiddedBoxTemplateDefinition.Targets)
        {
            // Reuses DoorSignSettingsPresentation.PatternLabels, so the pattern choices and their
            // text are shared with the door-sign settings; a change there also shows up here.
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId(t,"pat"),TemplateSettingsEditor.GraphicChoice,5,DoorSignSettingsPresentation.PatternLabels,true);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId(t,"psz"),ChoiceLabels:SizeModeLabels);
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId(t,"ps"));
        }
        // Emitted once after the loop under the "top" target, so only the top gets a pattern
        // relief choice.
        yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("top","prelief"),ChoiceLabels:PatternReliefLabels);
    }

    /// <summary>
    /// Yields 4 fixed fields and then 2 for each of the four cells, 12 in all. The cell list is
    /// fixed at A1 to A4 whatever "part.n" is set to.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> PartitionFields()
    {
        yield return new TemplateSettingsField("part.on");
        yield return new TemplateSettingsField("part.ax",ChoiceLabels:AxisLabels);
        yield return new TemplateSettingsField("part.n",ChoiceLabels:CountLabels);
        // "td" uses a plain id, not a "part." prefix, yet it is emitted among the partition fields
        // and shows in that group.
        yield return new TemplateSettingsField("td");
        foreach (var cell in new[]{"A1","A2","A3","A4"})
        {
            // Each cell gets a pair of fields: the LockOnId field and then the LockId field,
            // always in that order.
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.LockOnId(cell));
            // Passes the same positional arguments as the dimension fields except the last two, 3
            // and 3, which match "HK" rather than the 2 and 2 used for most dimensions.
            yield return new TemplateSettingsField(LiddedBoxTemplateDefinition.LockId(cell),TemplateSettingsEditor.Default,4,null,false,null,false,false,3,3);
        }
    }

    /// <summary>
    /// Built once when the type initializes. Static field initializers run in source order, and
    /// this one reads the label dictionaries declared above, so moving it above them would make it
    /// capture null tables. The [..X()] spreads run each iterator once and copy its fields into the
    /// group's list. Groups with an empty field list carry only their key string, such as "issues",
    /// "path-note" or "resources". Each "issues" group passes true as its last argument, as do
    /// "coupon", "summary" and "pattern-tools". The eight "fitRec" fields are marked IsHidden.
    /// </summary>
    public static TemplateSettingsPresentation Definition{get;}=new(
        "Design.LiddedBox",
        [
            new TemplateSettingsTab(
                "box",
                "盒体与尺寸",
                [
                    new TemplateSettingsGroup("issues-box","需要处理",[],false,"issues",true),
                    new TemplateSettingsGroup("usage","用途",[new TemplateSettingsField("usage",TemplateSettingsEditor.GraphicChoice,2,UsageLabels)],false,"usage-note",false),
                    new TemplateSettingsGroup("shape","盒身外形",[new TemplateSettingsField("shape",TemplateSettingsEditor.GraphicChoice,3,ShapeLabels)],false,"shape-note",false),
                    new TemplateSettingsGroup("basis","尺寸依据",[new TemplateSettingsField("basis",TemplateSettingsEditor.GraphicChoice,2,BasisLabels)],false,"basis-note",false),
                    new TemplateSettingsGroup(
                        "dims",
                        "盒身尺寸与厚度",
                        [
                            new TemplateSettingsField("W",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("D",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("S",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Dm",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("HL",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Wn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Dn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Sn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Dmn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("HLn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("HK",TemplateSettingsEditor.Default,4,null,false,null,false,false,3,3),
                            new TemplateSettingsField("H",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("Hn",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2),
                            new TemplateSettingsField("tw"),
                            new TemplateSettingsField("tf"),
                        ],
                        false,
                        "dims-derived",
                        false),
                    new TemplateSettingsGroup("more","更多：外圆角",[new TemplateSettingsField("r",TemplateSettingsEditor.Default,4,null,false,null,false,false,2,2)],true,null,false),
                    new TemplateSettingsGroup("partition","内部分隔",[..PartitionFields()],false,"cell-map",false),
                    new TemplateSettingsGroup("summary","成品摘要",[new TemplateSettingsField("refKind",ChoiceLabels:ReferenceLabels)],false,"summary",true),
                ],
                null),
            new TemplateSettingsTab(
                "lid",
                "盖子与配合",
                [
                    new TemplateSettingsGroup("issues-lid","需要处理",[],false,"issues",true),
                    new TemplateSettingsGroup("lid-type","盖型",[new TemplateSettingsField("lid",TemplateSettingsEditor.GraphicChoice,2,LidLabels)],false,"lid-note",false),
                    new TemplateSettingsGroup(
                        "fit","配合",
                        [
                            new TemplateSettingsField("c"),
                            new TemplateSettingsField("tL"),
                            new TemplateSettingsField("tT"),
                            new TemplateSettingsField("Lo"),
                            new TemplateSettingsField("Li"),
                            new TemplateSettingsField("ts2"),
                        ],
                        false,
                        "fit-figure",
                        false),
                    new TemplateSettingsGroup(
                        "rail","导轨与滑入路径",
                        [
                            new TemplateSettingsField("ts"),
                            new TemplateSettingsField("cn"),
                            new TemplateSettingsField("cl"),
                            new TemplateSettingsField("ca"),
                            new TemplateSettingsField("tro"),
                            new TemplateSettingsField("tp"),
                            new TemplateSettingsField("tlip"),
                        ],
                        false,
                        "rail-note",
                        false),
                    new TemplateSettingsGroup(
                        "thread","螺纹",
                        [
                            new TemplateSettingsField("P"),
                            new TemplateSettingsField("Le"),
                            new TemplateSettingsField("thd"),
                            new TemplateSettingsField("cr"),
                            new TemplateSettingsField("cf"),
                            new TemplateSettingsField("trw"),
                        ],
                        false,
                        "thread-check",
                        false),
                    new TemplateSettingsGroup(
                        "grip","抓握与打印姿态",
                        [
                            new TemplateSettingsField("grip1",TemplateSettingsEditor.GraphicChoice,2,FlatKnobLabels),
                            new TemplateSettingsField("grip2",TemplateSettingsEditor.GraphicChoice,2,FlatKnobLabels),
                            new TemplateSettingsField("grip3",TemplateSettingsEditor.GraphicChoice,2,SlideGripLabels),
                            new TemplateSettingsField("grip4",TemplateSettingsEditor.GraphicChoice,2,JarGripLabels),
                            new TemplateSettingsField("nW"),
                            new TemplateSettingsField("nH"),
                            new TemplateSettingsField("kd"),
                            new TemplateSettingsField("kh"),
                            new TemplateSettingsField("tabL"),
                            new TemplateSettingsField("tabW"),
                            new TemplateSettingsField("slotW"),
                            new TemplateSettingsField("slotD"),
                            new TemplateSettingsField("gRibW"),
                            new TemplateSettingsField("gRibE"),
                            new TemplateSettingsField("gRibP"),
                        ],
                        false,
                        "grip-note",
                        false),
                    new TemplateSettingsGroup(
                        "coupons","试配片与配合记录",
                        [
                            new TemplateSettingsField("fitRec.on",IsHidden:true),
                            new TemplateSettingsField("fitRec.field",IsHidden:true),
                            new TemplateSettingsField("fitRec.value",IsHidden:true),
                            new TemplateSettingsField("fitRec.coupon",IsHidden:true),
                            new TemplateSettingsField("fitRec.mat",IsHidden:true),
                            new TemplateSettingsField("fitRec.dir",IsHidden:true),
                            new TemplateSettingsField("fitRec.baseFp",IsHidden:true),
                            new TemplateSettingsField("fitRec.date",IsHidden:true),
                        ],
                        false,
                        "coupon",
                        true),
                    new TemplateSettingsGroup("path","开合路径与止挡",[],false,"path-note",false),
                ],
                null),
            new TemplateSettingsTab(
                "look",
                "文字与外观",
                [
                    new TemplateSettingsGroup("issues-look","需要处理",[],false,"issues",true),
                    new TemplateSettingsGroup("target","内容位置",[],false,"label-target",false),
                    new TemplateSettingsGroup("text","祝福",[..TextFields()],false,"text-figure",false),
                    new TemplateSettingsGroup(
                        "decoration","盖顶装饰",
                        [..TopDecorationFields(),
                         new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("front","kind"),TemplateSettingsEditor.GraphicChoice,2,FrontKindLabels),
                         new TemplateSettingsField(LiddedBoxTemplateDefinition.DecoId("front","lay"),ChoiceLabels:LayoutLabels)],
                        false,
                        "deco-note",
                        false),
                    new TemplateSettingsGroup("pattern","图案",[..PatternFields()],false,"pattern-tools",true),
                    new TemplateSettingsGroup("pattern-import","导入与编辑平面图案",[],false,"import-editor",false),
                    new TemplateSettingsGroup(
                        "border","盖顶边框",
                        [new TemplateSettingsField("border.on"),new TemplateSettingsField("border.w"),new TemplateSettingsField("border.inset")],
                        false,
                        "border-note",
                        false),
                    new TemplateSettingsGroup(
                        "surface","盒身表面",
                        [new TemplateSettingsField("surf",TemplateSettingsEditor.GraphicChoice,2,SurfaceLabels),new TemplateSettingsField("ribW"),new TemplateSettingsField("ribE"),new TemplateSettingsField("ribP")],
                        false,
                        null,
                        false),
                    new TemplateSettingsGroup("resources","资源与依赖",[],true,"resources",false),
                ],
                null),
        ]);

    /// <summary>
    /// Maps a role to the tab that opens first: only the exact, case-sensitive string "lid" selects
    /// "lid". Every other value, including "look", an empty string or null, gives "box", so the
    /// "look" tab is never chosen here.
    /// </summary>
    public static string DefaultTab(string role)
    {
        // The returned strings must match the tab ids given to TemplateSettingsTab in Definition
        // ("lid" and "box"); renaming a tab there without changing it here would point at a tab
        // that does not exist.
        return role=="lid"?"lid":"box";
    }
}
