/*
 * Holds the measured results and the assembled state of one generated bookmark, and turns
 * mesh-check fault keys into short user-facing Chinese text. BookmarkDims is an immutable record
 * of mostly optional measurements. BookmarkModel pairs a spec with a rule number and carries the
 * computed region, content, height field, solid body, dims and issues, all set through internal
 * init accessors and only read after construction. Its derived properties (Drawable, Signature,
 * GeometryKey, AllIssues, HasErrors) are recomputed from those values on each read. MeshFaults
 * maps each fault to a phrase key, phrases it through Phrase, removes duplicates and shortens long
 * lists into one summary sentence.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Record equality compares Envelope and Box by reference, so two dims holding equal values in
/// different list instances are not equal.
/// </summary>
public sealed record BookmarkDims {
    /// <summary>多环外轮廓的按序环尺寸（外环 W×Yj 在前，其后是见字内孔）。<see cref="W"/>/<see cref="Yj"/> 与首环相同。</summary>
    public IReadOnlyList<double>? Envelope { get; init; }
    public HandStampBox3? Box { get; init; }
    /// <summary>Z 向求积体积（±内存化内环体，与 3MF 体同源）。Z 向柱体级数·弦截面在柱体内自相交时可为 0 或负。</summary>
    public double? Volume { get; init; }
    /// <summary>解析内项的标称体积：主体面积×厚 − 见字件的 A×Ts（Phase6 形状 B/C 的几何诊断；会低估真实体积）。</summary>
    public double? AnalyticVolume { get; init; }
    public double L { get; init; }
    public double Ts { get; init; }
    public double Th { get; init; }
    public double W { get; init; }
    public double? Yj { get; init; }
    public double? Y0 { get; init; }
    public double? A { get; init; }
    public double? Yu { get; init; }
    public double? Yl { get; init; }
    public double? Tip { get; init; }
    public double? Free { get; init; }
    public double? Neck { get; init; }
    /// <summary>灌注颈是否被渲染包达从封闭取值截断。
    /// <c>Neck</c> 是不变可反演判据；<c>NeckMax</c> 是对应的取值变化界（超出则落宽渲染偏心带，对准带节点除外）
    /// ——记录不能无限求长但不能静默截断（宪章）；截断时诊断 <c>inject.neckCap</c> 说明，Free/JoinArea/RenderVariantSelected
    /// 急须检验此位后才断言它们（膨胀不蚀刚边）。
    /// <c>false</c> ⇔ <c>NeckMax == null</c>。</summary>
    public bool NeckCapped { get; init; }
    /// <summary>最窄灌注颈的取值变化界（X₀；<c>NeckMax == Neck</c> ⇒ 礼让将颈收窄，变体变，成品差异）。<c>NeckMax</c> 是变化界：
    /// 不变时退化为自洽求值 X(t)，高于它落宽渲染偏心带（对准带节点除外）；截断不无界求颈（<see cref="NeckCapped"/>）。</summary>
    public double? NeckMax { get; init; }
    /// <summary>见字件与主体只在面上连住时（无柱体）该面域面积；null = 不适用，非 null 仅此形状未做灌注（<see cref="Neck"/> 必为 0）。</summary>
    public double? JoinArea { get; init; }
    /// <summary>见字件同体内化反体 <c>JoinArea</c> 0.1 mm 厚长柱体积（mm³）——小且诚实探测。</summary>
    public double? JoinVolume { get; init; }
    /// <summary>碰柱件与齿/斜边/挡断带的菱形截面剩余高（mm）：被其截断者 0。常态 ≥ <see cref="CutThickness"/>；仅宽变渲染可抬偏心带并同步调低本剩余。</summary>
    public double? Residual { get; init; }
    /// <summary>见字件同体内化反体嵌着 <c>PrintInset</c>、<c>Yu 0.5mm</c> 的剩余高（= <see cref="Residual"/> 测度 e_resid_thin）。</summary>
    public double? ResidualThin { get; init; }
    /// <summary>见字窄处菱形总高（主体最小厚±diag<sub>strip</sub>；固定截面，仅边界长度可抬）。</summary>
    public double? CutThickness { get; init; }
    /// <summary>顶面 Z。若对象化位置让某个 CSG 项在 Z=0 只触及、即零厚度面，无法生成可打印的柱体并返回 null 退因。</summary>
    public double? ZTop { get; init; }
    /// <summary>在给定顶面求出的实际栏上沿（Free/A）；高度留白不再耗尽渲染剩余空间。仅供诊断直方图与验收，<b>不是</b>印刷字顶面。</summary>
    public double? ActualHeight { get; init; }
    public double? InkWidth { get; init; }
    public double? InkHeight { get; init; }
    /// <summary>见字印刷的亲水内缩量（mm）。</summary>
    public double? HoleEdge { get; init; }
    /// <summary>
    /// These are static expression-bodied properties, so they take no part in record equality and
    /// are not copied by with-expressions.
    /// </summary>
    public static double ArcTolerance => 0.01;
    public static double CurveTolerance => 0.02;
}

/// <summary>
/// Every settable member uses an internal init accessor, so a model is filled in once by the
/// assembly's own code and is read-only afterwards.
/// </summary>
public sealed class BookmarkModel
{
    /// <summary>继承 Spec 但规则号可显式覆盖（只经 AlgorithmRuleVariant 创建）。</summary>
    internal BookmarkModel(BookmarkSpec spec, int rule)
    {
        Spec = spec;
        Rule = rule;
        // Chain is read from the spec once, here, while Members forwards to Spec on every read.
        Chain = spec.Chain;
    }
    public BookmarkSpec Spec { get; }
    public int Rule { get; }
    /// <summary>
    /// A rule passed in to override the spec may not be known; the model is still built, and this
    /// check runs on every access.
    /// </summary>
    public bool RuleKnown => BookmarkGeometryRules.IsKnown(Rule);
    public BookmarkChain Chain { get; }
    public IReadOnlyList<string> Members => Spec.Members;

    public bool Ready { get; internal init; }
    /// <summary>至少一张成功，或 pending 时者 true，UI 显示「字生成中」（绳结/摘要按 <see cref="BookmarkContentResult.Pending"/> 解释）。</summary>
    public bool TextPending { get; internal init; }
    public BookmarkDomainSet? Domains { get; internal init; }
    public BookmarkRootResult? Root { get; internal init; }
    /// <summary>
    /// Region defaults to an empty path set, so reading it without first setting it gives no paths
    /// rather than null.
    /// </summary>
    public Paths64 Region { get; internal init; } = new();
    /// <summary>ExactK byte+2 的反名组件集：用它做 A 前/A 后不变量，不等同于连续几何求和。</summary>
    public BookmarkContentResult Content { get; internal init; } = BookmarkContentResult.Empty;
    /// <summary>
    /// Content defaults to BookmarkContentResult.Empty, so this forwarder works on a model that has
    /// not been filled in.
    /// </summary>
    public Paths64 Allowed => Content.Allowed;
    /// <summary>可印删除确保环（非渲染域/碎片/洞）的并集，<c>A_ens = calm(E\R)</c>；反名见字内容字形在
    /// <see cref="OutsideContent"/>，与 <see cref="Allowed"/> 独立累加。</summary>
    public Paths64 ContentRegion => Content.Content;
    /// <summary>反名见字内容（<c>A_ink = calm(Allowed ∩ (E\R))</c>），作 <c>RaisedCut</c> 第三 id 计入 raised
    /// （与 A_ens/A_gap 并集）。见字 chunk 内字面，空 = 反名 ⊆ 正名。</summary>
    public Paths64 OutsideContent { get; internal init; } = new();
    public BookmarkHeightField? Field { get; internal init; }
    public BookmarkSolidResult? Body { get; internal init; }
    public BookmarkDims Dims { get; internal init; } = new();
    /// <summary>
    /// The property pattern is false both when Body is null and when it is present but not valid.
    /// </summary>
    public bool Drawable => Body is { Valid: true };
    /// <summary>这些值类型测度读快照候选，非输出活实体（<see cref="EdgeCount"/> 同）。</summary>
    public bool DiagnosticOnly { get; internal init; }
    public int EdgeCount { get; internal init; }
    /// <summary>未设方位角者（默认 90°），检查器据此显示「默认」。不改变几何。</summary>
    public bool Default90 { get; internal init; }
    public IReadOnlyList<BookmarkModelIssue> BasicIssues { get; internal init; } = Array.Empty<BookmarkModelIssue>();
    public IReadOnlyList<BookmarkModelIssue> Issues { get; internal init; } = Array.Empty<BookmarkModelIssue>();
    /// <summary>
    /// A new list is built on each read, with BasicIssues first and then Issues.
    /// </summary>
    public IReadOnlyList<BookmarkModelIssue> AllIssues => [.. BasicIssues, .. Issues];
    /// <summary>
    /// Both lists are checked in place, without building the combined AllIssues list.
    /// </summary>
    public bool HasErrors => BasicIssues.Any(i => i.IsError) || Issues.Any(i => i.IsError);
    /// <summary>由基线与文本指纹确定的高度场几何键；仅净化目标粒度（不来自旧缓存命名）。null = 基线座未能求出。</summary>
    public string? GeometryKey => Field is { } f ? BookmarkGeometryCache.BodyKey(f) : null;
    /// <summary>
    /// Uses the same condition as Drawable, so a signature exists exactly when the body can be
    /// drawn.
    /// </summary>
    public string? Signature => Body is { Valid: true } s ? s.Signature : null;

    /// <summary>
    /// Returns the first part in Content.Parts whose region holds the point. Only the Outside
    /// result excludes a part, so a point on a boundary counts as a hit. When parts overlap, list
    /// order decides the result, and the method returns null if no part matches.
    /// </summary>
    public BookmarkContentPart? PartAt(double x, double y)
    {
        CookieCutterPoint p = new(x, y);
        return Content.Parts.FirstOrDefault(q =>
            CookieCutterPlanar.Locate(q.Region, p) != CookieCutterPointLocation.Outside);
    }

    public IReadOnlyList<BookmarkContentPart> Parts => Content.Parts;

    /// <summary>
    /// These forward to Dims, which defaults to an empty record, so they give null rather than
    /// throwing until measurements are set.
    /// </summary>
    public double? ActualHeight => Dims.ActualHeight;
    public double? Neck => Dims.Neck;
    public double? Residual => Dims.Residual;
    /// <summary>见字印刷的亲水内缩量；与 <see cref="BookmarkDims.HoleEdge"/> 同值。</summary>
    public double? HoleEdge => Dims.HoleEdge;

    /// <summary>几何键 → 面向用户的一句话（宪章：用户界面不得暴露契约字符串）。
    /// 未定义的键返回原键（新分类与翻译漂移时可见、不静默）。</summary>
    public static string Phrase(string key) => key switch
    {
        "meshInvalid.through" => "凹刻触底或穿底（不把浅刻转成镂空）",
        "meshInvalid.triangulate" => "有面不能三角化",
        "meshInvalid.overlap" => "顶面的分片互相重叠",
        "meshInvalid.cross" => "相邻分片的顶面交叉",
        "meshInvalid.loop" => "底面边界连不成环",
        "meshInvalid.open" => "有未成对的边（网格不封闭）",
        "meshInvalid.nonManifold" => "有边被多于两个面共用（非流形或只有线接触）",
        "meshInvalid.duplicate" => "有重复的面",
        "meshInvalid.winding" => "相邻面的朝向不一致",
        "meshInvalid.degenerate" => "有面积近似为零的退化三角形",
        "meshInvalid.volume" => "有向体积不为正（面朝向相反）",
        "meshInvalid.export" => "未通过导出前的网格检查",
        "meshInvalid.more" => "{0} 等 {1} 项",
        "island.parts" => "{0}实体会分成 {1} 个分离部分（一体件必须是一个实体；不填缝、不删小块）",
        _ => key,
    };

    /// <summary>契约要求界面能给出的全部键。</summary>
    public static IReadOnlyList<string> PhraseKeys { get; } =
    [
        "meshInvalid.through", "meshInvalid.triangulate", "meshInvalid.overlap",
        "meshInvalid.cross", "meshInvalid.loop", "meshInvalid.open",
        "meshInvalid.nonManifold",
        "meshInvalid.duplicate", "meshInvalid.winding",
        "meshInvalid.degenerate", "meshInvalid.volume", "meshInvalid.export",
        "meshInvalid.more",
        "island.parts",
    ];

    /// <summary>把导出前网格检查的故障键写成面向用户的中文（宪章：用户可见中文）。
    /// 键在 <see cref="BookmarkSolidResult.Faults"/>；未列出的键按「未通过导出前的网格检查」收束。</summary>
    /// <remarks>findings 被 <c>.distinct()</c> 去重后展开为中文并去同串，否则五项凹刻会写成一行五遍。</remarks>
    public static string MeshFaults(BookmarkSolidResult solid)
    {
        // A null solid throws here instead of failing later inside the LINQ chain.
        ArgumentNullException.ThrowIfNull(solid);
        // The eleven listed mesh keys lose their five-character "mesh." prefix and gain
        // "meshInvalid.", so "mesh.open" becomes "meshInvalid.open". Any other key becomes
        // "meshInvalid.export". Duplicates are removed after phrasing, so repeated keys, or
        // several unknown keys that all map to the export phrase, yield one line.
        var zh = solid.Faults
            .Select(f => Phrase(f is "mesh.through" or "mesh.overlap" or "mesh.winding"
                or "mesh.triangulate" or "mesh.nonManifold" or "mesh.cross" or "mesh.loop" or "mesh.open"
                or "mesh.duplicate" or "mesh.degenerate" or "mesh.volume"
                ? "meshInvalid." + f[5..] : "meshInvalid.export"))
            .Distinct(StringComparer.Ordinal).ToList();
        // An empty fault list still produces the generic export phrase, so the result is never an
        // empty string.
        if (zh.Count == 0) zh.Add(Phrase("meshInvalid.export"));
        // Up to three phrases are joined with "；". With more, the first three fill {0} and the
        // total count fills {1}, so five distinct phrases give "a；b；c 等 5 项". Plain Replace is
        // used instead of string.Format, and the count is formatted with the invariant culture.
        return zh.Count <= 3 ? string.Join("；", zh)
            : Phrase("meshInvalid.more").Replace("{0}", string.Join("；", zh.Take(3)), StringComparison.Ordinal).Replace(
                "{1}", zh.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
