/*
 * Lists the release bases recorded when exporting a model release record.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>导出发布记录时的放行口径（<c>model-release.md</c>「Geometry」）。</summary>
public enum SplitCollarReleaseKind
{
    Necessary,
    Coverage,
    InstallOnly,
    DesignOnly,
    Off,
    Hint,
    SourceHint,
    Info
}
