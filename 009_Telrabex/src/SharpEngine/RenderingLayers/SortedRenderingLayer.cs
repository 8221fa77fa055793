using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.RenderingLayers;

/// <summary>
/// SortedRenderingLayer is base class for RenderingLayers that perform sorting of RenderingItems when rendering is performed.
/// </summary>
public abstract class SortedRenderingLayer : RenderingLayer, ISortedRenderingLayer
{
    /// <summary>
    /// RenderingLayerSortTypes enum specifies when the items will be sorted
    /// </summary>
    [Flags]
    public enum RenderingLayerSortTypes
    {
        /// <summary>
        /// Indicates no sorting happens in the layer
        /// </summary>
        None = 0,

        /// <summary>
        /// The items are sorted by their position from the current camera
        /// </summary>
        CameraDistance = 1,

        /// <summary>
        /// The items are sorted by their effect / PipelineState (DiffuseMaterial, RenderObject.IsTransparent, VertexBuffer, IndexBuffer, ...)
        /// </summary>
        Material = 2,

        /// <summary>
        /// Combination of CameraDistance and Material
        /// </summary>
        Other = Material + CameraDistance
    }
    
    /// <summary>
    /// Array that stores the indexes of items in the SortedRenderingItems used for sorting.
    /// </summary>
    protected int[] sortedIndexes; // this is used for sorting items - we do not want to remove and insert the original renderingItems list.


    /// <summary>
    /// SortingType returns the type of sorting that is being performed for this Rendering Layer
    /// </summary>
    public abstract RenderingLayerSortTypes SortingType { get; }

    /// <summary>
    /// IsSortOrderDirty returns true when the SortOrder is probably wrong and should be sorted before returning the enumerator items
    /// </summary>
    public bool IsSortOrderDirty => _isSortingEnabled && isSortOrderDirty;

    /// <summary>
    /// Specifies whether the RenderingLayer can also be sorted.
    /// Sorting can be temporarily turned on and off.
    /// </summary>
    public bool IsSortingEnabled
    {
        get { return _isSortingEnabled; }
        set
        {
            if (_isSortingEnabled == value)
                return;

            _isSortingEnabled = value;

            if (value == false)
                DisposeSortRelatedData();
            else
                isSortOrderDirty = renderingItems.Count > 0; // the sorted indexes were released when sorting was turned off
        }
    }
    
    /// <summary>
    /// SortingCompleted event is fired every time the items are sorted (before the first DrawingCommand is added to the command queue)
    /// </summary>
    public event RenderingLayerSortingCompletedEventHandler? SortingCompleted;

    /// <summary>
    /// Gets the Rendering Item at the specified index from the Rendering Layer.
    /// </summary>
    /// <param name="index">Specified index.</param>
    /// <returns>Rendering item at the specified index</returns>
    public sealed override RenderingItem this[int index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // When sorting is enabled and items were not changed since last sort, then sortedIndexes is used to get the item.
            // Otherwise we simply return the item from the unsorted renderingItems.
            if (_isSortingEnabled && !isSortOrderDirty)
            {
                var itemIndex = sortedIndexes[index];
                return renderingItems[itemIndex];
            }

            return renderingItems[index];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal RenderingItem GetSortedRenderingItemAt(int index)
    {
        return renderingItems[sortedIndexes[index]];
    }


    private bool _isSortingEnabled = true;
    private RenderingLayerSortingCompletedEventArgs? _sortingCompletedEventArgs;
    
    /// <summary>Initializes a new instance of the <see cref="SortedRenderingLayer"/> class.</summary>
    /// <param name="layerName">The <see cref="RenderingLayer"/> name.</param>
    /// <param name="useMultiThreading">Specifies whether the items will be generated on multiple threads (when true) or on one main thread (when false).
    /// <para>
    /// Multi-threaded processing shows benefit when there are more than 3000 items in the layer.
    /// </para>
    /// </param>
    /// <param name="containsTransparentObjects">Specify whether this RenderingLayer contains transparent objects (by default this is false which means that all objects in RenderingLayers are opaque).</param>
    /// <param name="allowedEffectType">
    /// Specifies the only allowed effect type to be used when rendering items in this layer.
    /// When null or when not defined then no effects type check is made when the items are added to this RenderingLayer.
    /// </param>
    protected SortedRenderingLayer(string layerName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type? allowedEffectType = null) 
        : base(layerName, useMultiThreading, containsTransparentObjects, allowedEffectType)
    {
        sortedIndexes = new int[renderingItems.Capacity];
    }

    /// <summary>
    /// Gets the enumerator that enables iterating the items in the Rendering Layer.
    /// </summary>
    /// <returns>IEnumerator</returns>
    public override IEnumerator<RenderingItem> GetEnumerator()
    {
        var sortRequired = _isSortingEnabled && !isSortOrderDirty; 

        var count = renderingItems.Count;

        for (var i = 0; i < count; i++)
        {
            var index = sortRequired ? sortedIndexes[i] : i;
            yield return renderingItems[index];
        }
    }

    /// <summary>
    /// Gets the read-only collection of items in the Rendering Layer.
    /// When sorting is enabled on this Rendering Layer, an read-only unsorted items are returned by calling this method.
    /// </summary>
    /// <returns>ReadOnlyCollection</returns>
    public ReadOnlyCollection<RenderingItem> GetUnsortedItems()
    {
        return new ReadOnlyCollection<RenderingItem>(renderingItems);
    }

    /// <summary>
    /// OnRenderingLayerSortingCompleted method raises the SortingCompleted event.
    /// </summary>
    /// <param name="e">RenderingLayerSortingCompletedEventArgs</param>
    protected void OnRenderingLayerSortingCompleted(RenderingLayerSortingCompletedEventArgs e)
    {
        if (SortingCompleted != null)
            SortingCompleted(this, e);
    }


    /// <summary>
    /// Sort method is called to sort the items in the rendering layer.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    /// <param name="usedCamera">ICamera</param>
    /// <param name="forceSorting">When true, then the Sort is performed even when isSortOrderDirty flag is false</param>
    /// <returns>True if the layer was actually sorted</returns>
    public bool Sort(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting)
    {
        if (Count <= 1)
        {
            if (Count == 1)
            {
                if (this.sortedIndexes.Length == 0)
                    this.sortedIndexes = new int[1];

                this.sortedIndexes[0] = 0;
            }

            this.isSortOrderDirty = false;
            return false;
        }

        var sorted = SortSortedIndexes(renderingContext, usedCamera, forceSorting);

        if (sorted)
        {
            if (this._sortingCompletedEventArgs == null)
                this._sortingCompletedEventArgs = new RenderingLayerSortingCompletedEventArgs(this.renderingItems, this.sortedIndexes);
            else
            {
                this._sortingCompletedEventArgs.RenderingItems = this.renderingItems;
                this._sortingCompletedEventArgs.SortedIndexes = this.sortedIndexes;
            }

            OnRenderingLayerSortingCompleted(this._sortingCompletedEventArgs);
        }
        
        return sorted;
    }

    /// <summary>
    /// Perform the sorting of the items into the this.sortedIndexes array
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    /// <param name="usedCamera">ICamera</param>
    /// <param name="forceSorting">When true, then the Sort is performed even when isSortOrderDirty flag is false</param>
    /// <returns>True if the sorting was actually performed</returns>
    protected abstract bool SortSortedIndexes(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting);

    /// <summary>
    /// DisposeSortRelatedData releases all used data that is only needed when sorting is enabled
    /// </summary>
    protected virtual void DisposeSortRelatedData()
    {
        this.sortedIndexes = Array.Empty<int>();
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.DisposeSortRelatedData();
        }

        base.Dispose(disposing);
    }
}
