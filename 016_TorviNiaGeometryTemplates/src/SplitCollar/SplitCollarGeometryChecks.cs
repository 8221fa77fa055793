/*
 * Bundles a geometry check's rows with two status flags, and derives views over them: any failed
 * hard row, all failing rows, and lookup by id. Each view re-scans Rows on every access.
 */
using System.Collections.ObjectModel;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>几何校验结果：校验行 + 几何状态标志。</summary>
public sealed record SplitCollarGeometryChecks(
    IReadOnlyList<SplitCollarCheckRow> Rows, bool GeometryOk, bool GeometryFieldsInvalid)
{
    /// <summary>存在硬失败。</summary>
    public bool Hard => Rows.Any(r => r.Hard && r.State == SplitCollarCheckState.Fail);

    /// <summary>失败行（State = Fail）。</summary>
    public IReadOnlyList<SplitCollarCheckRow> Failures
    {
        get
        {
            var list = new List<SplitCollarCheckRow>();
            list.AddRange(Rows.Where(r => r.State == SplitCollarCheckState.Fail));
            // A new read-only wrapper per call, so callers cannot modify the returned list.
            return new ReadOnlyCollection<SplitCollarCheckRow>(list);
        }
    }

    /// <summary>按 id 取第一行（可无）。</summary>
    public SplitCollarCheckRow Row(string id) =>
        Rows.FirstOrDefault(r => r.Id == id);
}
