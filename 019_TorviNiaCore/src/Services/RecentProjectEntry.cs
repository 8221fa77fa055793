namespace TorviNia.Core.Services;

/// <summary>最近工程记录。名称仅用于展示，打开时以 LocationToken 再读取文件。</summary>
public sealed record RecentProjectEntry(
    string LocationToken,
    string DisplayName,
    DateTimeOffset LastAccessedUtc);

/// <summary>区分最终列表与被裁剪项。</summary>
public sealed record RecentProjectChangeSet(
    IReadOnlyList<RecentProjectEntry> Entries,
    IReadOnlyList<RecentProjectEntry> Removed);
