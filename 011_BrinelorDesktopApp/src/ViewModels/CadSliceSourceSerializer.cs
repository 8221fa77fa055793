/*
 * Converts CadSliceSource records to and from JSON, capped at 65536 characters. The same Validate
 * step runs before writing and after reading, so a record passes only with version 1, a bounded
 * set of distinct non-empty item ids, 64-hex-digit hashes and fixed enumerated options. The
 * per-item lists must line up one-to-one with ItemIds. Alongside sit the in-memory transfer
 * records for a CAD slice request, whose computed names fall back from display name to export file
 * name.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 切片来源记录的跨进程存储格式。源码仅保存版本、数量上限和固定枚举,
/// 读入时仍逐项校验,避免把绝对路径、项目名或切片原文写入写作日志。
/// </summary>
internal static class CadSliceSourceSerializer
{
    /// <summary>
    /// Holds exactly eight strings, built as mode;placement with an optional ";accent" suffix, such
    /// as "merged;keep-layout" or "separate;center-drop;accent". Comparison is ordinal, so casing
    /// or spacing variants are rejected.
    /// </summary>
    private static readonly HashSet<string> ValidOutputOptions = new(
        new[] { "merged", "separate" }.SelectMany(
            mode => new[] { "keep-layout", "center-drop" }.SelectMany(
                placement => new[] { "", ";accent" }.Select(
                    color => mode + ";" + placement + color))),
        StringComparer.Ordinal);

    internal static string Serialize(CadSliceSource source)
    {
        // Validating first means an invalid record is rejected before any JSON is produced.
        Validate(source);
        var json = JsonSerializer.Serialize(source);
        // The cap counts UTF-16 characters of the JSON string, not encoded bytes.
        if (json.Length > 65536)
        {
            throw new InvalidDataException(
                "CAD 来源记录超过存档容量。");
        }
        return json;
    }

    internal static CadSliceSource Deserialize(string json)
    {
        // Length is checked before parsing, so oversized input is refused without being
        // deserialized.
        if (json.Length > 65536)
        {
            throw new InvalidDataException(
                "CAD 来源记录超过存档容量。");
        }
        // The JSON literal "null" deserializes to null and is turned into a data error here.
        var source = JsonSerializer.Deserialize<CadSliceSource>(json)
            ?? throw new InvalidDataException("CAD 来源记录为空。");
        Validate(source);
        return source;
    }

    private static void Validate(CadSliceSource source)
    {
        // ItemIds must hold 1 to 1000 entries, none Guid.Empty and none repeated; PoseSource must
        // be exactly "edit" or "assembly"; TargetProfileId must be present and at most 256
        // characters. One shared message covers every failed condition.
        if (source.Version != 1
            || source.ProjectId == Guid.Empty
            || source.ItemIds is null
            || source.ItemIds.Count <= 0
            || source.ItemIds.Count > 1000
            || source.ItemIds.Any(id => id == Guid.Empty)
            || source.ItemIds.Distinct().Count() != source.ItemIds.Count
            || !Hash(source.RelevantSourceSha256)
            || !Hash(source.StlSha256)
            || source.PoseSource is not ("edit" or "assembly")
            || !ValidOutputOptions.Contains(source.OutputOptions)
            || source.TargetProfileId is null or { Length: > 256 })
        {
            throw new InvalidDataException("CAD 来源记录无效或超过物品数量上限。");
        }
        // WorkspaceObjectIds is optional, but when present it needs one entry per item. Guid.Empty
        // entries may repeat, while other ids must be distinct: for three items, [a, Empty, Empty]
        // passes and [a, a, Empty] fails.
        if (source.WorkspaceObjectIds is { } objects)
        {
            var nonEmpty = objects.Where(id => id != Guid.Empty).ToArray();
            if (objects.Count != source.ItemIds.Count
                || nonEmpty.Distinct().Count() != nonEmpty.Length)
            {
                throw new InvalidDataException(
                    "CAD 逐件来源的切片对象记录与物品数量不一致。");
            }
        }
        // ItemStlSha256 is optional, but when present it needs one valid hash per item, matched by
        // position with ItemIds.
        if (source.ItemStlSha256 is { } hashes
            && (hashes.Count != source.ItemIds.Count || hashes.Any(hash => !Hash(hash))))
        {
            throw new InvalidDataException(
                "CAD 逐件来源的 STL 哈希记录与物品数量不一致。");
        }
    }

    /// <summary>
    /// A null value yields false because null?.Length does not equal 64. Uri.IsHexDigit accepts
    /// both upper- and lower-case hex letters.
    /// </summary>
    private static bool Hash(string value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);
}

/// <summary>作者先确认的单件切片项;ItemId 仍只在传输内存中出现。</summary>
public sealed record CadSliceTransferItem(
    string Path,
    Guid ItemId,
    string Name,
    string Sha256)
{
    public CadSliceAccentFaces? Accent { get; init; }

    public CadSliceColorChangeHint? ColorChange { get; init; }
}

/// <summary>
/// CAD 精确换色位置的传输形态：Height 为用户可见的换色打印高度（毫米）。
/// 该高度不包含打印底层厚度；切片器按 LayerMode 换算为换层高度。ReasonKey
/// 只保存固定的可访问性原因键，避免写作日志保存模型特征或绝对路径。
/// 缺省代表分区基准不可确定的兜底换色，仍必须沿用兼容的换层高度写出。
/// </summary>
public sealed record CadSliceColorChangeHint(
    double? Height,
    string ReasonKey);

/// <summary>
/// CAD 三角形级强调面分组。Triangles 是已补缝、坐标单位约定的网格三角索引；
/// 不保留材质、纹理或模型文件名。SuggestedSlot 是 1 基槽位，负数表示暂不建议；
/// Engraved 表示当前候选主要来自阴刻沟槽。
/// </summary>
public sealed record CadSliceAccentFaces(
    IReadOnlyList<int> Triangles,
    int TriangleCount,
    bool Engraved,
    int SuggestedSlot = 2)
{
    /// <summary>沟槽子集，非空时生成独立固定色薄层；为空时仍受既有策略门控。</summary>
    public IReadOnlyList<int>? EngravedTriangles { get; init; }
}

/// <summary>
/// CAD 专用切片请求的纯传输形态。它不是 SliceInput,不能被收件工作区当作
/// 通用 STL 来源;ExportPath 在同一次入队调用结束后即被 CAD 配方的同步读取器
/// 消费,不会进入写作项目、撤销栈或收件零件记录。
/// </summary>
public sealed record CadSliceTransferRequest(
    string ExportPath,
    string DisplayName,
    long SourceRevision)
{
    public string? ObjectDisplayName { get; init; }

    public CadSliceSource? Source { get; init; }

    /// <summary>
    /// 作者在 CAD 窗口内确认参与本次切片的项目物品。为空表示旧有的“当前
    /// 整个组装体”请求;非空时必须仍来自同一次 CAD 快照,不能被收件工作区
    /// 二次筛选后改变几何。
    /// </summary>
    public IReadOnlyList<CadSliceTransferItem> Items { get; init; } =
        Array.Empty<CadSliceTransferItem>();

    /// <summary>
    /// 启动时缺失、被缓存替换或受外部改动影响的布局证据是否已被作者看见并
    /// 确认。若为 true,切片结果绝不可被标记为固化布局可打印。
    /// </summary>
    public bool HasLayoutFindings { get; init; }

    /// <summary>
    /// 操作者是否在启动或试用前确认将 CAD 回传结果追加到已加载的收件工作区。
    /// 该意图只能随本次进程内传输请求流动,绝不保存到项目或写作日志。
    /// </summary>
    public bool AppendToWorkspace { get; init; }

    /// <summary>
    /// 已命名面组的三角形候选。空集合表示自动强调策略不应产生任何颜色层;
    /// 非空时仍只随本次进程内传输使用,不保存到写作日志或项目记录。
    /// </summary>
    public CadSliceAccentFaces? Accent { get; init; }

    /// <summary>
    /// 由 CAD 层从 F-041 精确换色标记确定求得的换色高度与原因。仅在
    /// PauseAtColorChange 为真时由任务层转为切片的显式特征参数；空值代表
    /// 换色位置未能确定,应走既有兼容的单换色兜底。
    /// </summary>
    public CadSliceColorChangeHint? ColorChange { get; init; }

    /// <summary>
    /// 作者是否已在配方界面勾选换色入口；它与来源里的固定换色位置一同到达
    /// 同一次切片启动前的准备结果。未勾选时即使有几何候选也绝不参与投影。
    /// </summary>
    public bool PauseAtColorChange { get; init; }

    /// <summary>
    /// Items defaults to an empty array, so a request that never sets it reports false, the
    /// whole-assembly case.
    /// </summary>
    public bool IsItemized => Items.Count > 0;

    /// <summary>
    /// 投影窗口标题:优先使用去除首尾空白的显示名称,为空时取导出文件的
    /// 无扩展名文件名。
    /// </summary>
    public string EffectiveDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? System.IO.Path.GetFileNameWithoutExtension(ExportPath)
            : DisplayName.Trim();

    /// <summary>
    /// 交给切片引擎的逻辑对象名称。CAD Bridge 把它写入契约 STL 中的
    /// ASCII solid 名称并在回传时校验一致；不要把它误用为工作区行显示名。
    /// ObjectDisplayName 仅作旧 SliceInput 安装兼容,不表示单个 CAD 零件名。
    /// </summary>
    public string EffectiveObjectDisplayName =>
        string.IsNullOrWhiteSpace(ObjectDisplayName)
            ? EffectiveDisplayName
            : ObjectDisplayName.Trim();
}
