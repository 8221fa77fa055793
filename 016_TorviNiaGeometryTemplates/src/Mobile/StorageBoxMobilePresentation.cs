/*
 * Defines one static presentation of the storage-box template for mobile, made of four parts:
 * parameter ids grouped under section titles, help text per parameter, help text per choice value,
 * and a set of hidden choices. The lock, width and weight ids for each strip come from
 * StorageBoxTemplateDefinition and are inserted into both the partition group and the help map.
 * Both are driven by the same Strips array, so the group and the help always cover the same
 * strips. The hidden choices are the door-sign import pattern ids, keyed under lbPat.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Mobile;

public static class StorageBoxMobilePresentation
{
    /// <summary>
    /// Strip numbers 1 through 6, shared by the partition group and WithStripHelp so that each
    /// strip gets three ids in each place.
    /// </summary>
    private static readonly int[] Strips = Enumerable.Range(1, 6).ToArray();

    /// <summary>
    /// Strips must stay declared above this property: static initializers run in textual order, and
    /// Strips would still be null here otherwise, making SelectMany throw. In the partition group,
    /// each strip expands in lock, width, weight order, so strip 2 contributes its three ids right
    /// after strip 1's three.
    /// </summary>
    public static CadMobileTemplatePresentation Value { get; } = new()
    {
        Groups =
        [
            new("盒身尺寸", ["basis", "Wo", "Do", "Ho", "Wi", "Di", "Hi"]),
            new("放置空间与预留", ["Sw", "Sd", "Sh", "gx", "gy", "gz"]),
            new("外形与厚度", ["shape", "r", "tw", "tb"]),
            new("分格", ["layout", "td", "ax2", "n2", "m3", "n3", "ax4", "n4", "alloc4",
                .. Strips.SelectMany(i => new[] { StorageBoxTemplateDefinition.LockParameter(i), StorageBoxTemplateDefinition.WidthParameter(i), StorageBoxTemplateDefinition.WeightParameter(i) }),
                "side5", "Ld", "m5", "n5", "n6", "hfO", "hfI"]),
            new("前壁文字 / 图案", ["lbOn", "lbLay", "lbText", "font", "lbPat", "lbHm", "lbTh", "lbRel", "lbPos", "lbX"]),
            new("前壁圆孔", ["hoOn", "hoD", "hoX", "hoZ"]),
            new("取物缺口", ["ntOn", "ntW", "ntD"]),
            new("口沿", ["rmMode", "rmE", "rmH"])
        ],
        Help = WithStripHelp(new(StringComparer.Ordinal)
        {
            ["basis"] = "以哪一组尺寸为准：盒子外尺寸、内腔尺寸，或要放进去的空间。",
            ["Wo"] = "盒子外部宽度（按外尺寸时生效）。", ["Do"] = "盒子外部深度（前后方向）。",
            ["Ho"] = "盒子外部高度；低前口布局时为后部高度。",
            ["Wi"] = "盒内可用宽度（按内腔尺寸时生效）。", ["Di"] = "盒内可用深度。",
            ["Hi"] = "盒内从底板上表面算起的可用高度。",
            ["Sw"] = "要放进去的空间（如抽屉）的宽度。", ["Sd"] = "要放进去的空间的深度。",
            ["Sh"] = "要放进去的空间的高度。",
            ["gx"] = "放进空间时左右两侧各留的空隙。", ["gy"] = "放进空间时前后各留的空隙。",
            ["gz"] = "放进空间时顶部留出的空隙。",
            ["shape"] = "盒子四角是直角还是圆角。",
            ["r"] = "外部四角圆角半径；内角圆角为 r 减去壁厚。",
            ["tw"] = "盒子侧壁的厚度。", ["tb"] = "盒子底板的厚度。",
            ["layout"] = "盒内如何分格，见各选项说明。",
            ["td"] = "隔板的厚度。",
            ["ax2"] = "格子沿哪个方向排列。", ["n2"] = "格子数量（隔板数 = 格数 − 1）。",
            ["m3"] = "沿深度方向的行数。", ["n3"] = "沿宽度方向的列数，总格数不超过 36。",
            ["ax4"] = "条格沿哪个方向排列。", ["n4"] = "条格的数量。",
            ["alloc4"] = "未固定宽度的条格如何分配剩余空间。",
            ["side5"] = "长格放在盒子的哪一侧。",
            ["Ld"] = "长格的净宽（跨度）。", ["m5"] = "其余区域小格的行数。", ["n5"] = "其余区域小格的列数。",
            ["n6"] = "低前口零件盘沿宽度方向的格数（1–4）。",
            ["hfO"] = "低前口布局时前端的外部高度。",
            ["hfI"] = "低前口布局时前端从底板上表面算起的可用高度（按内腔尺寸时）。",
            ["lbOn"] = "在盒子前壁加凸起的文字或图案标签。",
            ["lbLay"] = "标签内容是文字、图案还是两者都有。",
            ["lbText"] = "前壁上显示的文字。",
            ["font"] = "标签文字使用的字体。", ["lbPat"] = "标签使用的内置图案。",
            ["lbHm"] = "字高由软件自动适配，还是使用下方自定义字高。",
            ["lbTh"] = "自定义字高，超出前壁可用区域会报错。",
            ["lbRel"] = "文字和图案凸出前壁的高度。",
            ["lbPos"] = "标签在前壁上居中，还是按固定左边距放置。",
            ["lbX"] = "固定左边距时，标签到前壁左外边的距离。",
            ["hoOn"] = "在前壁开一个圆孔，可用作把手或观察孔。",
            ["hoD"] = "圆孔直径。", ["hoX"] = "孔中心到前壁左外边的距离。",
            ["hoZ"] = "孔中心到盒底外表面的高度。",
            ["ntOn"] = "在前壁上缘开一个取物缺口，方便手指拿取。",
            ["ntW"] = "缺口宽度。", ["ntD"] = "缺口从前壁上缘向下的深度。",
            ["rmMode"] = "盒口外侧是否加一圈加强边。", ["rmE"] = "口沿向外凸出的距离。",
            ["rmH"] = "口沿带的高度。"
        }),
        ChoiceHelp = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["basis=outer"] = "锁定盒身外宽、外深、外高",
            ["basis=inner"] = "锁定内腔宽、深与可用高",
            ["basis=space"] = "成品整体正好放进一块空间",
            ["layout=L01"] = "一个连续内腔，没有隔板",
            ["layout=L02"] = "沿宽或深等分成 n 格",
            ["layout=L03"] = "m 行 × n 列网格",
            ["layout=L04"] = "单方向不等宽，可固定某几条的宽度",
            ["layout=L05"] = "一条连续长格，其余区域等分小格",
            ["layout=L06"] = "前低后高的零件盘，1–4 格",
            ["shape=rect"] = "四角直角", ["shape=rrect"] = "四角圆角，r = 0 时即直角",
            ["alloc4=equal"] = "未固定的条格平均分配",
            ["alloc4=ratio"] = "按各条格的比例权重分配"
        },
        // 手机端不支持导入图案槽位。
        HiddenChoices = new HashSet<string>(
            DoorSignTemplateDefinition.ImportPatternIds
                .Select(id => CadMobileTemplatePresentation.ChoiceKey("lbPat", id)),
            StringComparer.Ordinal)
    };

    /// <summary>
    /// Writes the strip entries into the caller's map in place and returns that same map, so it can
    /// wrap the dictionary literal inline. Any existing key with the same id would be overwritten,
    /// and the map's ordinal comparer comes from the caller.
    /// </summary>
    private static Dictionary<string, string> WithStripHelp(Dictionary<string, string> help)
    {
        foreach (var i in Strips)
        {
            // Each help string interpolates the strip number, so with i = 3 all three texts name
            // strip 3.
            help[StorageBoxTemplateDefinition.LockParameter(i)] = $"固定第 {i} 条格的净宽，其余条格分剩余空间。";
            help[StorageBoxTemplateDefinition.WidthParameter(i)] = $"第 {i} 条格固定的净宽。";
            help[StorageBoxTemplateDefinition.WeightParameter(i)] = $"按比例分配时第 {i} 条格的权重。";
        }
        return help;
    }
}
