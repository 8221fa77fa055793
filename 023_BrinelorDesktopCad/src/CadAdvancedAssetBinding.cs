/*
 * Rebinds a procedural geometry definition to stored input assets. Each reference's slot is
 * resolved by asset Id and must match that asset's revision. The asset's path points or section
 * contours are then copied into a new definition, which is built with `with` over a copied
 * sections array.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>持久输入来源引用。运行时不接触桌面数据库或 Content 读取器。</summary>
public sealed record CadAdvancedAssetReference(string Slot, Guid AssetId, long Revision);

/// <summary>把槽位替换为只读快照后再空间化；任何类型或修订不匹配都失败。</summary>
public static class CadAdvancedAssetBinding
{
    public static CadAdvancedGeometryDefinition Bind(
        CadAdvancedGeometryDefinition definition,
        IReadOnlyList<CadAdvancedAssetReference> references,
        IReadOnlyList<CadProceduralInputAsset> inputs)
    {
        // Slots compare ordinally, so "Path" and "path" are both allowed here, but "Path" then
        // fails at the default case.
        if (references.Select(reference => reference.Slot).Distinct(StringComparer.Ordinal).Count()
            != references.Count) throw new InvalidDataException("重复的输入来源槽位。");
        var sections = definition.Sections.ToArray();
        var path = definition.Path;
        foreach (var reference in references)
        {
            // A missing asset gives InvalidDataException, while two inputs sharing one Id make
            // SingleOrDefault throw InvalidOperationException instead.
            var asset = inputs.SingleOrDefault(item => item.Id == reference.AssetId)
                ?? throw new InvalidDataException("输入来源已丢失，请重新选择。");
            if (asset.Revision != reference.Revision)
                throw new InvalidDataException("输入来源版本已变化，请重新绑定。");
            switch (reference.Slot)
            {
                // Applies only when the definition already has a path; otherwise control falls to
                // the default case and throws.
                case "path" when path is not null && asset.Kind == CadProceduralInputKind.Path && asset.Path is { } replacement:
                    // The point array is copied and the existing Reverse flag is kept, so the
                    // binding never flips direction.
                    path = replacement with { Points = replacement.Points.ToArray(), SourceAssetId = asset.Id, SourceRevision = asset.Revision, Reverse = path.Reverse };
                    break;
                case "section1" or "section2" when asset.Kind == CadProceduralInputKind.Section && asset.Section is { } section:
                    // "section1" maps to index 0 and "section2" to index 1; a definition with one
                    // section rejects "section2".
                    int index = reference.Slot == "section1" ? 0 : 1;
                    if (index >= sections.Length) throw new InvalidDataException("此命令没有指定截面槽位。");
                    sections[index] = sections[index] with
                    {
                        Contours = section.Contours.Select(ring => ring.ToArray()).ToArray(),
                        SourceAssetId = asset.Id, SourceRevision = asset.Revision
                    };
                    break;
                default: throw new InvalidDataException("输入来源与命令槽位类型不匹配。");
            }
        }
        // With no references, this returns an equal definition holding a copied sections array.
        return definition with { Sections = sections, Path = path };
    }
}
