using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>What the napkin-ring 2D merge helpers (MergeNapkinRingItems, MergeNapkinRingSnapshot)
/// share: the items the session last synchronised from, the current items, and the ids that are
/// gone.</summary>
internal struct MotifCaps
{
    public IReadOnlyList<CookieCutterItem> old;
    public IReadOnlyList<CookieCutterItem> items;
    public IReadOnlySet<string> gone;
}
