/*
 * Carries a mesh topology report inside an exception's Data dictionary under a fixed key, so code
 * that catches the error can read it back.
 */
using TorviNia.Core.Exporting;

namespace Brinelor.Desktop.Cad;

public static class DesktopItemMeshValidation
{
    const string TopologyKey = "Brinelor.ItemMeshTopology";

    public static void Attach(Exception error, StlMeshTopologyReport topology)
    {
        ArgumentNullException.ThrowIfNull(error);
        error.Data[TopologyKey] = topology;
    }

    public static StlMeshTopologyReport? Topology(Exception? error)
        => error?.Data[TopologyKey] as StlMeshTopologyReport;
}
