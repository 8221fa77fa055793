/*
 * Runs the STL exporter's geometry check on a mesh by itself, without producing any export data.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public static class StlMeshValidator
{
    public static void Validate(CadMeshData mesh)
    {
        StlMeshExporter.ValidateGeometry(mesh);
    }
}
