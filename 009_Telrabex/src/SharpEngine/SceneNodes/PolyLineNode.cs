using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Connected line through Positions in order; IsClosed also joins the last position back to the
/// first. Constructors that create their own PolyLineMaterial set disposeMaterial so the node
/// disposes it, while a material passed in by the caller stays the caller's to dispose.
/// </summary>
public class PolyLineNode : PolyLineBaseNode
{
    public Vector3[]? Positions
    {
        get => GetPositions();
        // There is no equality check here, so assigning the same array again after editing its
        // elements still stores it and rebuilds the line.
        set
        {
            SetPositions(value);

            // Before the node belongs to a scene only the array is stored; the adjacency data is
            // rebuilt only while Scene is set.
            if (Scene is not null)
                UpdatePositionsWithAdjacency();
        }
    }

    /// <summary>
    /// Gets or sets a Boolean that indicates whether the last position is connected with the first position so that the line forms a closed polygon.
    /// </summary>
    public bool IsClosed
    {
        get => isClosed;
        set
        {
            // we must check if new value is different than existing value
            if (isClosed == value)
                return;

            isClosed = value;

            // Closing or opening the line changes how the segments are joined, so the whole mesh
            // is marked dirty, not just the positions.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PolyLineNode(string? name = null)
        : base(name)
    {
    }

    #region LineNode constructors

    /// <summary>
    /// Constructor to initialize PolyLineNode with line color and line thickness
    /// </summary>
    /// <param name="lineColor">Color3 value with line color</param>
    /// <param name="lineThickness">float value with line thickness</param>
    public PolyLineNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(new PolyLineMaterial(lineColor, lineThickness), name)
    {
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with just material
    /// </summary>
    /// <param name="material">Material to set StandardMaterial or PositionColorMaterial</param>
    public PolyLineNode(IPolyLineMaterial material, string? name = null)
        : base(material, name)
    {
    }



    /// <summary>
    /// Constructor to initialize PolyLineNode with positions and use default Black material
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    public PolyLineNode(Vector3[] positions, string? name = null)
        : base(positions, new PolyLineMaterial(Color4.Black, 1f), name)
    {
        disposeMaterial = true; // In this constructor we created the material here => we need to dispose it also
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions and material
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="material">Material to set StandardMaterial or PositionColorMaterial</param>
    public PolyLineNode(Vector3[] positions, IPolyLineMaterial material, string? name = null)
        : base(positions, material, name)
    {
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions and use PolyLineMaterial with specified lineColor and lineThickness
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="lineColor">Line color</param>
    /// <param name="lineThickness">Line thickness</param>
    public PolyLineNode(Vector3[] positions, Color3 lineColor, float lineThickness, string? name = null)
        : base(positions, new PolyLineMaterial(lineColor, lineThickness), name)
    {
        disposeMaterial = true; // In this constructor we created the material here => we need to dispose it also
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions, pre-calculated boundingBox and use PolyLineMaterial with specified lineColor and lineThickness
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="positionsBoundingBox">BoundingBox that defines the BoundingBox of the line positions. This BoundingBox is needed anyway for internal calculation. By ose node already calculated this BoundingBox it can be set in this argument. If it is not set, it will be calculated here.</param>
    /// <param name="lineColor">Line color</param>
    /// <param name="lineThickness">Line thickness</param>
    public PolyLineNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color3 lineColor, float lineThickness, string? name = null)
        : base(positions, positionsBoundingBox, new PolyLineMaterial(lineColor, lineThickness), name)
    {
        disposeMaterial = true; // In this constructor we created the material here => we need to dispose it also
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions, lineColor and lineThickness
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="lineColor">Line color</param>
    /// <param name="lineThickness">Line thickness</param>
    public PolyLineNode(Vector3[] positions, Color4 lineColor, float lineThickness, string? name = null)
        : base(positions, new PolyLineMaterial(lineColor, lineThickness), name)
    {
        disposeMaterial = true; // In this constructor we created the material here => we need to dispose it also
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions, pre-calculated boundingBox, lineColor and lineThickness
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="positionsBoundingBox">BoundingBox that defines the BoundingBox of the line positions. This BoundingBox is needed anyway for internal calculation. By ose node already calculated this BoundingBox it can be set in this argument. If it is not set, it will be calculated here.</param>
    /// <param name="lineColor">Line color</param>
    /// <param name="lineThickness">Line thickness</param>
    public PolyLineNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4 lineColor, float lineThickness, string? name = null)
        : base(positions, positionsBoundingBox, new PolyLineMaterial(lineColor, lineThickness), name)
    {
        disposeMaterial = true; // In this constructor we created the material here => we need to dispose it also
    }

    /// <summary>
    /// Constructor to initialize PolyLineNode with positions, pre-calculated boundingBox and material
    /// </summary>
    /// <param name="positions">Vector3 array with line positions</param>
    /// <param name="positionsBoundingBox">BoundingBox that defines the BoundingBox of the line positions. This BoundingBox is needed anyway for internal calculation. By ose node already calculated this BoundingBox it can be set in this argument. If it is not set, it will be calculated here.</param>
    /// <param name="material">Material to set StandardMaterial or PositionColorMaterial</param>
    public PolyLineNode(Vector3[] positions, BoundingBox positionsBoundingBox, IPolyLineMaterial material, string? name = null)
        : base(positions, positionsBoundingBox, material, name)
    {
    }

    #endregion

    /// <summary>
    /// Manually call UpdatePositions method to recreate the line mesh after the Positions array has been changed.
    /// </summary>
    /// <param name="newPositionsBoundingBox">Optional new BoundingBox. If it is not set, it will be calculated.</param>
    public new void UpdatePositions(BoundingBox? newPositionsBoundingBox = null)
    {
        // Call this after changing elements of the Positions array in place, because the Positions
        // setter does not run then. Passing a box skips computing the bounds from the array.
        base.UpdatePositions(newPositionsBoundingBox);
    }
}
