using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Per-template sizes of the workshop-output records: width, depth and height of the prepared
    // item's mesh, the EmbossToolPreparedExtent (CadEditorViewModel.EmbossToolQueueDrain.cs) form; empty when the item has no mesh.
    private static double[] FlowerFrogModelSize(IReadOnlyList<DesktopDesignItemMesh> prepared, Guid id) =>
        EmbossToolPreparedExtent(prepared, id);

    private static double[] NapkinRingReportedSize(IReadOnlyList<DesktopDesignItemMesh> prepared, Guid id) =>
        EmbossToolPreparedExtent(prepared, id);

    private static double[] PrepareChainSize(IReadOnlyList<DesktopDesignItemMesh> prepared, Guid id) =>
        EmbossToolPreparedExtent(prepared, id);

    /// <summary>The same size for every prepared item, keyed by item id.</summary>
    private static IReadOnlyDictionary<Guid, double[]> HandStampOutputSizes(IReadOnlyList<DesktopDesignItemMesh> prepared) =>
        prepared.Select(p => p.ItemId).Distinct().ToDictionary(id => id, id => EmbossToolPreparedExtent(prepared, id));
}
