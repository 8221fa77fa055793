using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.RenderingLayers;

public class CameraDistanceSortedRenderingLayer : SortedRenderingLayer
{
    private static readonly string _logCategoryName = typeof(CameraDistanceSortedRenderingLayer).FullName;

    // An array of cached BoundingBox.GetCenterPosition() for each renderingItem
    private Vector3[] _boundingBoxCenters;

    // An array of cached camera square distance for each renderingItem
    private float[] _cameraSquareDistances;

    // true when this rendering layer contains an object with TransparentBackFaceMaterial
    // FixBackFaceMaterialOrder will work only when hasAnyTransparentBackFaceMaterial is true
    private bool hasAnyTransparentBackFaceMaterial;

    /// <summary>
    /// Gets the sort type of this rendering layer - the RenderingItems are sorted by distance from camera.
    /// </summary>
    public override RenderingLayerSortTypes SortingType { get { return RenderingLayerSortTypes.CameraDistance; } }

    private bool _distantObjectsFirst;

    /// <summary>
    /// Gets or sets a boolean that specifies if objects that are farther away from camera are rendered first.
    /// </summary>
    /// <remarks>
    /// true to render distant objects first (this is default value);
    /// otherwise false which first first renders objects that are closest to the camera
    /// </remarks>
    public bool DistantObjectsFirst { get { return _distantObjectsFirst; } set { _distantObjectsFirst = value; } }

    private bool _fixBackFaceMaterialOrder;

    /// <summary>
    /// Gets or sets a value indicating whether the RenderingItem that contain objects with TransparentBackFaceMaterial should be adjacent in the sorting.
    /// </summary>
    public bool FixBackFaceMaterialOrder { get { return _fixBackFaceMaterialOrder; } set { _fixBackFaceMaterialOrder = value; } }



    /// <summary>
    /// Initializes a new instance of the <see cref="CameraDistanceSortedRenderingLayer"/> class.
    /// </summary>
    /// <param name="layerName">The rendering layer name.</param>
    /// <param name="containsTransparentObjects">
    /// false when no objects (RenderingItems) with transparent materials are added to this rendering layer;
    /// or true when objects with transparent materials are added to this rendering layer.
    /// <para>
    /// This is true by default.
    /// </para>
    /// </param>
    /// <param name="allowedEffectType">The type of effect that is allowed to be used for rendering this rendering layer
    /// </param>
    public CameraDistanceSortedRenderingLayer(string layerName, bool containsTransparentObjects, Type? allowedEffectType = null)
        : base(layerName, useMultiThreading: false, containsTransparentObjects, allowedEffectType)
    {
        IsSortingEnabled = true;
        DistantObjectsFirst = true;
        FixBackFaceMaterialOrder = true;

        _boundingBoxCenters = new Vector3[renderingItems.Capacity];
        _cameraSquareDistances = new float[renderingItems.Capacity];
    }

    protected override bool SortSortedIndexes(RenderingContext renderingContext, ICamera? usedCamera, bool forceSorting)
    {
        int itemsCount = this.Count;
        if (usedCamera == null || (!forceSorting && (!this.IsSortingEnabled || itemsCount == 0 || (!isSortOrderDirty &&
                                                                                                  (renderingContext.SceneDirtyFlags & ~(SceneDirtyFlags.CameraChanged | SceneDirtyFlags.CameraPropertiesChanged | SceneDirtyFlags.SortOrderDirty)) == 0 &&
                                                                                                  (renderingContext.SceneViewDirtyFlags & SceneViewDirtyFlags.CameraChanged) == 0))))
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

        // reset cache when needed
        if (_boundingBoxCenters.Length < itemsCount
            || isSortOrderDirty
            || ((renderingContext.SceneDirtyFlags & (SceneDirtyFlags.SceneNodesWorldMatrixChanged | SceneDirtyFlags.MeshDataChanged | SceneDirtyFlags.MeshChanged | SceneDirtyFlags.SceneNodesCountChanged | SceneDirtyFlags.SceneBoundingBoxChanged | SceneDirtyFlags.OtherChange)) != 0))
        {
            if (_boundingBoxCenters.Length < itemsCount)
                _boundingBoxCenters = new Vector3[itemsCount + 20];

            if (FixBackFaceMaterialOrder)
            {
                bool anyTransparentBackFaceMaterial = false;
                for (int i = 0; i < itemsCount; i++)
                {
                    _boundingBoxCenters[i] = renderingItems[i].WorldBoundingBox.GetCenterPosition();
                    anyTransparentBackFaceMaterial |= renderingItems[i].IsBackFaceMaterial;
                }

                hasAnyTransparentBackFaceMaterial = anyTransparentBackFaceMaterial;
            }
            else
            {
                for (int i = 0; i < itemsCount; i++)
                {
                    _boundingBoxCenters[i] = renderingItems[i].WorldBoundingBox.GetCenterPosition();
                }
            }

            isSortOrderDirty = true; // resetting cache sets the isOrderDirty to true
        }

        if (_cameraSquareDistances.Length < itemsCount) // the number of RenderingItems changed
            _cameraSquareDistances = new float[itemsCount + 20];

        var cameraPosition = usedCamera.GetCameraPosition();

        float x = cameraPosition.X, y = cameraPosition.Y, z = cameraPosition.Z;
        for (int i = 0; i < itemsCount; i++)
        {
            var dx = _boundingBoxCenters[i].X - x;
            var dy = _boundingBoxCenters[i].Y - y;
            var dz = _boundingBoxCenters[i].Z - z;

            // Use LengthSquared - if we would use Length (also called magnitude), then there would be unnecessary square root calculate and that is slow
            _cameraSquareDistances[i] = dx * dx + dy * dy + dz * dz;
        }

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

        bool orderChanged;

        if (this.DistantObjectsFirst)
        {
            orderChanged = RadixSorter.SortDescending(_cameraSquareDistances, sortedIndexes, itemsCount, !isSortOrderDirty);

            if (this.FixBackFaceMaterialOrder && orderChanged && hasAnyTransparentBackFaceMaterial)
            {
                // after each Clear and after each sorting the sorted indexes are reset to have ascending order
                // the objects in the scene are usually added in the same order and then 2 adjacent RenderingItems
                // (when the model is created in the BaseMesh.CreateModel, SceneNode or SceneModel class)
                // usually represent one object.
                // We can use this fact to quickly sorted the RenderingItems that contain a BackFace material:

                // the state that we search for:
                // last item has index 'lastIndex', but is actually lastSortedIndex
                // current index is 'currentIndex', but should actually be 'lastIndex'

                int lastIndex = sortedIndexes[0]; // initial value for lastSortedIndex

                object? lastParentSceneNode = renderingItems[lastIndex].ParentSceneNode;

                for (int i = 1; i < itemsCount; i++) // NOTE that item at index 0 is already considered
                {
                    int currentIndex = sortedIndexes[i];
                    object? currentParentSceneNode = renderingItems[currentIndex].ParentSceneNode;

                    if (renderingItems[currentIndex].IsBackFaceMaterial
                        && currentParentSceneNode != null // only scene nodes can have transparent back face material
                        && currentParentSceneNode == lastParentSceneNode
                        )
                    {
                        // we found the state we are searching for
                        sortedIndexes[i - 1] = currentIndex;
                        sortedIndexes[i] = lastIndex;

                        currentIndex = lastIndex;
                    }

                    // set lastSortedIndex to currentIndex
                    lastIndex = currentIndex;
                    lastParentSceneNode = currentParentSceneNode;
                }
            }
        }
        else
        {
            orderChanged = RadixSorter.SortAscending(_cameraSquareDistances, sortedIndexes, itemsCount, !isSortOrderDirty);
        }

        isSortOrderDirty = false;

        return orderChanged;
    }

    [Conditional("TEST_SORTING")]
    void CheckIsSorted(Vector3 cameraPosition)
    {
        int count = Count;

        if (!IsSortingEnabled || count <= 1 || !DistantObjectsFirst)
            return;

        if (isSortOrderDirty)
            throw new Exception("isSortedOrderDirty should be false");

        if (sortedIndexes == null || sortedIndexes.Length < count)
            throw new Exception("SortedIndexes array is missing or smaller than this layer");

        var minDistance = _cameraSquareDistances[sortedIndexes[0]];
        int lastIndex = sortedIndexes[0];
        int usedSortedIndex;
        float distance;

        // check order of previously set _cameraSquareDistances
        for (int i = 1; i < count; i++)
        {
            usedSortedIndex = sortedIndexes[i];

            if (lastIndex == usedSortedIndex)
                throw new Exception("SortedIndexes has duplicate item");

            lastIndex = usedSortedIndex;

            distance = _cameraSquareDistances[usedSortedIndex];

            if (distance > minDistance)
                throw new Exception("_cameraSquareDistances is not ordered");

            minDistance = distance;
        }

        // Direct distance comparison
        minDistance = (this[0].WorldBoundingBox.GetCenterPosition() - cameraPosition).LengthSquared();
        for (int i = 1; i < count; i++)
        {
            // Length is also called magnitude
            distance = (this[i].WorldBoundingBox.GetCenterPosition() - cameraPosition).LengthSquared();
            
            if (distance > minDistance)
                throw new Exception("_cameraSquareDistances is not ordered");

            minDistance = distance;
        }
    }

    protected override void DisposeSortRelatedData()
    {
        _boundingBoxCenters = Array.Empty<Vector3>();
        _cameraSquareDistances = Array.Empty<float>();

        base.DisposeSortRelatedData();
    }
}
