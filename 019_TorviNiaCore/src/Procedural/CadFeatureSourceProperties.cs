/*
 * Snapshots an object's source state as strings, for example for later comparison.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Procedural;

internal static class CadFeatureSourceProperties
{
    internal static IReadOnlyDictionary<string, string> Capture(CadObject item)
    {
        // Each transform path is read and formatted with "R" and the invariant culture, so the
        // text is culture-independent and round-trips the double.
        var result = CadTransformProperty.Paths.ToDictionary(path => path,
            path => CadTransformProperty.Read(item, path).ToString("R", CultureInfo.InvariantCulture), StringComparer.Ordinal);
        // One hash covers shape, mesh, text and mirror fields together, so any change to them
        // alters this single entry.
        result["geometry"] = CadProceduralGraph.HashJson(new
        {
            item.ShapeKind,
            item.ShapeDefinitionId,
            item.PrimitiveParameters,
            item.MeshData,
            item.GeneratedSource,
            item.Text,
            item.TextFontFamily,
            item.Transform.MirrorScale
        });
        return result;
    }
}
