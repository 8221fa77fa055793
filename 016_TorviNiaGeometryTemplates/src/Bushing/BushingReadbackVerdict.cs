using System.Collections.ObjectModel;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Readback of a bushing's checked items: the per-item states, plus whether the
/// analytic wall check already flagged the wall as thin.
/// </summary>
public sealed record BushingReadbackVerdict(
    IReadOnlyList<BushingReadbackItem> Items,
    bool AnalyticWallThin)
{
    /// <summary>
    /// Throws when no item has the key "wall", since First is used; every readback needs exactly
    /// one wall item for Wall and WallUnconfirmed to work.
    /// </summary>
    public BushingReadbackItem Wall => Items.First(i => i.Key == "wall");
    public bool WallUnconfirmed => Wall.State == BushingReadbackState.Unconfirmed;

    /// <summary>
    /// Items in the bad state. A bad wall is advice only when the analytic wall check
    /// already flags it as thin, so it is left out then.
    /// </summary>
    public IReadOnlyList<BushingReadbackItem> Mismatches
    {
        get
        {
            var list = new List<BushingReadbackItem>();
            // No data / unconfirmed is not a mismatch
            list.AddRange(Items.Where(i => i.State == BushingReadbackState.Bad
                && !(i.Key == "wall" && AnalyticWallThin)));
            // Wrapped so callers cannot cast back to List and edit it; each get builds a fresh
            // list.
            return new ReadOnlyCollection<BushingReadbackItem>(list);
        }
    }

    /// <summary>
    /// Stricter than an empty Mismatches: an unconfirmed item, or a bad wall left out as advisory,
    /// still makes this false.
    /// </summary>
    public bool AllOk => Items.All(i => i.State == BushingReadbackState.Ok);
}
