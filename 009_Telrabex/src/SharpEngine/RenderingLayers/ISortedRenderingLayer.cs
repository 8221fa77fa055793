/*
 * Describes a rendering layer that keeps its items sorted: it reports the sort type and whether
 * sorting is enabled or out of date, exposes the unsorted items, and sorts them for a given
 * camera, optionally forced.
 */
using System.Collections.ObjectModel;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
namespace Telrabex.SharpEngine.RenderingLayers;

/// <summary>A rendering layer that sorts its rendering items.</summary>
public interface ISortedRenderingLayer
{
    SortedRenderingLayer.RenderingLayerSortTypes SortingType { get; }
    bool IsSortOrderDirty { get; }
    bool IsSortingEnabled { get; }
    ReadOnlyCollection<RenderingItem> GetUnsortedItems();
    bool Sort(RenderingContext renderingContext, Telrabex.SharpEngine.Cameras.ICamera usedCamera, bool forceSorting);
}
