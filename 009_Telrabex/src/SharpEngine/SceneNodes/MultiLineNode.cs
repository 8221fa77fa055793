using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// MultiLineNode node defines a list of line segments that are rendered with lines with same color and thickness.
/// <para>
/// To define a list of connected line segments use LineStripNode.
/// </para>
/// <para>
/// If you need to render many nodes that use different line color and/or line thickness use PolyLineNode or MultiPolyLineNode nodes.
/// </para>
/// <para>
/// To render multi-line with different colors for each position use PositionsNode.
/// </para>
/// </summary>
public class MultiLineNode : MultiLineBaseNode
{
    /// <summary>
    /// The getter returns the stored array itself. Changing its items does not refresh the bounds
    /// or the mesh until UpdatePositions is called.
    /// </summary>
    public Vector3[]? Positions
    {
        get { return GetPositions(); }
        // The null-forgiving operator lets null through. UpdatePositions then stores an undefined
        // bounding box, and the next update removes the mesh.
        set { SetPositions(value!); }
    }

    public bool IsLineStrip
    {
        get { return GetIsLineStrip(); }
        // Switching to a strip with non-flat caps rebuilds the cap meshes. Switching to a list
        // releases them and rebuilds the mesh from the positions.
        set { SetIsLineStrip(value); }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    public MultiLineNode(string? name = null)
        : base(isLineStrip: false, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    public MultiLineNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(isLineStrip: false, lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    public MultiLineNode(Material material, string? name = null)
        : base(isLineStrip: false, material, name)
    {
        // The material is checked only after the base constructor has run, so a rejected material
        // has already been passed to the base class before the exception is thrown.
        if (material is IPolyLineMaterial)
            throw new ArgumentException($"{nameof(MultiLineNode)} does not support line material that implement {nameof(IPolyLineMaterial)}. Please use {nameof(PolyLineNode)} or MultiPolyLineNode instead.");
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, Material material, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, material, name)
    {
        // As above, but here the base constructor has also stored the positions and run
        // UpdatePositions before the check can throw.
        if (material is IPolyLineMaterial)
            throw new ArgumentException($"{nameof(MultiLineNode)} does not support line material that implement {nameof(IPolyLineMaterial)}. Please use {nameof(PolyLineNode)} or MultiPolyLineNode instead.");
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, Color3 lineColor, float lineThickness, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Color3 lineColor, float lineThickness, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, positionsBoundingBox, lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, Color4 lineColor, float lineThickness, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Color4 lineColor, float lineThickness, string? name = null)
        : base(positions: positions, isLineStrip, positionsBoundingBox, lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Material material, string? name = null)
        : base(positions: positions, isLineStrip: isLineStrip, positionsBoundingBox, material, name)
    {
        // As in the other material overloads, the positions and the given bounding box are already
        // applied by the base constructor when this check throws.
        if (material is IPolyLineMaterial)
            throw new ArgumentException($"{nameof(MultiLineNode)} does not support line material that implement {nameof(IPolyLineMaterial)}. Please use {nameof(PolyLineNode)} or MultiPolyLineNode instead.");
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineNode"/> class.
    /// </summary>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    public MultiLineNode(bool isLineStrip, Material material, string? name = null)
        : base(isLineStrip, material, name)
    {
        // The isLineStrip value is stored by the base constructor before the material is checked.
        if (material is IPolyLineMaterial)
            throw new ArgumentException($"{nameof(MultiLineNode)} does not support line material that implement {nameof(IPolyLineMaterial)}. Please use {nameof(PolyLineNode)} or MultiPolyLineNode instead.");
    }


    /// <summary>
    /// Call UpdatePositions to update the _positions after the _positions array changed.
    /// This method checks whether a new mesh needs to be created because of the changes in _positions and creates a new mesh if needed.
    /// At the same time this method also updates the positionsBoundingBox and bounding box of this node.
    /// </summary>
    /// <param name="newPositionsBoundingBox">
    /// if specified (is not null) then this BoundingBox is used for positionsBoundingBox
    /// </param>
    public new void UpdatePositions(BoundingBox? newPositionsBoundingBox = null)
    {
        // Exposes the protected base method, so code that edits the Positions array in place can
        // refresh the bounds and mark the mesh dirty. It hides the base method with new rather
        // than overriding it, and adds no behavior of its own.
        base.UpdatePositions(newPositionsBoundingBox);
    }
}
