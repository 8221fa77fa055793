using System;
using System.Diagnostics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.RenderingLayers;

public class MaterialSortedRenderingLayer : SortedRenderingLayer
{
    private static readonly string _logCategoryName = typeof(MaterialSortedRenderingLayer).FullName;

    /// <summary>
    /// Gets the sort type of this rendering layer - the RenderingItems are sorted by UsedMaterial.
    /// </summary>
    public override RenderingLayerSortTypes SortingType { get { return RenderingLayerSortTypes.Material; } }


    /// <summary>
    /// Initializes a new instance of the <see cref="MaterialSortedRenderingLayer"/> class.
    /// </summary>
    /// <param name="layerName">The rendering layer name.</param>
    /// <param name="useMultiThreading">
    /// When true then this rendering layer can use multi-threading when series of object with the same material can be sorted
    /// </param>
    /// <param name="containsTransparentObjects">
    /// false when no objects (RenderingItems) with transparent materials are added to this rendering layer;
    /// or true when objects with transparent materials are added to this rendering layer.
    /// </param>
    /// <param name="allowedEffectType">The type of effect that is allowed to be used for rendering this rendering layer</param>
    public MaterialSortedRenderingLayer(string layerName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type? allowedEffectType = null)
        : base(layerName, useMultiThreading, containsTransparentObjects, allowedEffectType)
    {
        IsSortingEnabled = true;
    }

    protected override bool SortSortedIndexes(RenderingContext renderingContext, ICamera? usedCamera, bool forceSorting)
    {
        if (!forceSorting &&
            (!this.IsSortingEnabled || this.Count == 0 ||
             (!isSortOrderDirty && (renderingContext.SceneDirtyFlags & ~(SceneDirtyFlags.CameraChanged | SceneDirtyFlags.CameraPropertiesChanged | SceneDirtyFlags.SortOrderDirty)) == 0)))
            return false;

        if (this.Count == 1)
        {
            if (this.Count == 1)
            {
                if (sortedIndexes.Length == 0)
                    sortedIndexes = new int[1];

                sortedIndexes[0] = 0;
            }

            isSortOrderDirty = false;
            return true;
        }

        int itemsCount = renderingItems.Count;

        if (sortedIndexes.Length < itemsCount)
        {
            sortedIndexes = new int[itemsCount + 20]; //  reserve for 20 more
            isSortOrderDirty = true; // an increase of the array sets the isOrderDirty to true
        }

        // reset array to default order
        if (isSortOrderDirty)
        {
            for (int i = 0; i < itemsCount; i++)
                sortedIndexes[i] = i;
        }

        bool orderChanged = RadixSorter.SortAscending(renderingItems, sortedIndexes, itemsCount, !isSortOrderDirty);

        isSortOrderDirty = false;

        return orderChanged;
    }

    [Conditional("TEST_SORTING")]
    void CheckIsSorted()
    {
        int count = Count;

        if (!IsSortingEnabled || count <= 1)
            return;

        if (isSortOrderDirty)
            throw new Exception("isSortedOrderDirty should be false");

        if (sortedIndexes == null || sortedIndexes.Length < count)
            throw new Exception("SortedIndexes array is missing or smaller than this layer");

        int lastIndex = sortedIndexes[0];
        int usedSortedIndex;

        float minStateOrder = (float)this[0].StateSortValue;
        for (int i = 1; i < count; i++)
        {
            var stateOrder = this[i].StateSortValue;
            if (stateOrder < minStateOrder)
                throw new Exception("StateSortValues are NOT sorted");

            minStateOrder = stateOrder;

            usedSortedIndex = sortedIndexes[i];
            if (lastIndex == usedSortedIndex)
                throw new Exception("SortedIndexes has duplicate item");

            lastIndex = usedSortedIndex;
        }
    }
}
