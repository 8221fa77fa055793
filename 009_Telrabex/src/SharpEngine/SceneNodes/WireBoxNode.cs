using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// WireBoxNode represents a wired box object.
/// <para>
/// The node uses a LineMaterial to draw the wire box. The basic LineMaterial line is a single pixel width white line.
/// You can also create a material with a colored line with LineMeterial constructor. The LineMaterial is created automatically in background when you use predefined LineNodes.
/// </para>
/// </summary>
public class WireBoxNode : MultiLineBaseNode
{
    /// <summary>
    /// Position of the wire box.
    /// </summary>
    protected Vector3 position = new Vector3(0, 0, 0);

    /// <summary>
    /// Size of the wire box.
    /// </summary>
    protected Vector3 size = new Vector3(1, 1, 1);

    /// <summary>
    /// Gets or sets the position.
    /// </summary>
    public Vector3 Position
    {
        get => position;
        set
        {
            if (position == value)
                return;

            position = value;
            // Unlike the tube nodes, which only flag the mesh as dirty, this rewrites the line
            // positions right away on every change.
            UpdateWireBoxPositions();
        }
    }

    private PositionTypes _positionType;

    /// <summary>
    /// Gets or sets the position type.
    /// </summary>
    public PositionTypes PositionType
    {
        get => _positionType;
        set
        {
            if (value == _positionType)
                return;

            _positionType = value;
            // PositionType decides how Position is turned into the box center, so changing it
            // moves the box even when Position stays the same.
            UpdateWireBoxPositions();
        }
    }

    /// <summary>
    /// Gets or sets the size.
    /// </summary>
    public Vector3 Size
    {
        get => size;
        set
        {
            if (size == value)
                return;

            // Zero is accepted, so a size such as (1, 0, 1) gives a flat rectangle. The check runs
            // only for a new value.
            CheckIfPositiveOrZero(value, nameof(Size));

            size = value;
            UpdateWireBoxPositions();
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="WireBoxNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public WireBoxNode(string? name = null)
        : base(false, Telrabex.SharpEngine.Common.Color4.Black, DefaultLineThickness, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WireBoxNode"/> class.
    /// </summary>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">name</param>
    public WireBoxNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(false, lineColor, lineThickness, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WireBoxNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public WireBoxNode(Material material, string? name = null)
        : base(false, material, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WireBoxNode"/> class.
    /// </summary>
    /// <param name="centerPosition">centerPosition</param>
    /// <param name="size">size</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">name</param>
    public WireBoxNode(Vector3 centerPosition, Vector3 size, Color4 lineColor, float lineThickness, string? name = null)
        : base(false, lineColor, lineThickness, name)
    {
        position = centerPosition;
        this.size = size;

        // Only this constructor fills the positions eagerly. The others leave them null until
        // OnInitializeSceneResources.
        UpdateWireBoxPositions();
    }

    /// <inheritdoc/>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // "Lazy" initialization - in case when developer used numerous WireBoxNode objects,
        // create actual line positions only just before the first rendering

        if (GetPositions() == null)
            UpdateWireBoxPositions();

        // Positions are filled before the base call so that base initialization sees them.
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Updates the line positions of the wire box.
    /// </summary>
    protected virtual void UpdateWireBoxPositions()
    {
        if (!MathUtils.IsFinite(position) || !MathUtils.IsFinite(size))
        {
            // Reporting the change only when the box was defined avoids repeated notifications
            // while the input stays non-finite.
            if (!localBoundingBox.IsUndefined)
            {
                localBoundingBox = BoundingBox.Undefined;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            // The mesh and the positions array are dropped together, so no stale box remains
            // visible.
            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }

        var positions = GetPositions();

        // The existing array is reused on every update after the first. 8 * 3 = 24 endpoints, that
        // is 12 edges with 2 endpoints each, which is the exact length FillBoxPositions requires.
        if (positions == null)
            positions = new Vector3[8 * 3];

        // Position is converted to the box center according to PositionType, with the unit X and Y
        // axes as the direction vectors.
        var localWireBoxPositions = MathUtils.GetCenterPosition(position, PositionType, size, new Vector3(1, 0, 0), new Vector3(0, 1, 0));
        var localBBox = FillBoxPositions(localWireBoxPositions, size, positions);

        // SetPositions receives the local box; it applies the Transform itself.
        SetPositions(positions, localBBox);
    }

    /// <summary>
    /// Writes the 12 box edges as a line list: each consecutive pair of entries is one segment.
    /// Returns the local bounds. For example, center (0,0,0) and size (2,4,6) give min (-1,-2,-3)
    /// and max (1,2,3).
    /// </summary>
    internal static BoundingBox FillBoxPositions(Vector3 centerPosition, Vector3 size, Vector3[] positions)
    {
        // The array is filled in place, so it must hold exactly 24 entries; any other length
        // throws.
        if (positions.Length != 24)
            throw new ArgumentException($"{nameof(positions)} must be have length 24 instead of {positions.Length})!", nameof(positions));

        var minPosition = centerPosition - 0.5f * size;
        var maxPosition = centerPosition + 0.5f * size;

        float minX = minPosition.X;
        float minY = minPosition.Y;
        float minZ = minPosition.Z;

        float maxX = maxPosition.X;
        float maxY = maxPosition.Y;
        float maxZ = maxPosition.Z;

        // Top rectangle
        positions[0]  = new Vector3(minX, maxY, minZ);
        // Each rectangle is four segments around its corners, so every corner appears twice, as
        // the end of one edge and the start of the next.
        positions[1]  = new Vector3(maxX, maxY, minZ);
        positions[2]  = new Vector3(maxX, maxY, minZ);
        positions[3]  = new Vector3(maxX, maxY, maxZ);
        positions[4]  = new Vector3(maxX, maxY, maxZ);
        positions[5]  = new Vector3(minX, maxY, maxZ);
        positions[6]  = new Vector3(minX, maxY, maxZ);
        positions[7]  = new Vector3(minX, maxY, minZ);

        // Vertical edges
        positions[8]  = new Vector3(minX, minY, minZ);
        // Each pair runs from a bottom corner up to the matching top corner.
        positions[9]  = new Vector3(minX, maxY, minZ);
        positions[10] = new Vector3(maxX, minY, minZ);
        positions[11] = new Vector3(maxX, maxY, minZ);
        positions[12] = new Vector3(maxX, minY, maxZ);
        positions[13] = new Vector3(maxX, maxY, maxZ);
        positions[14] = new Vector3(minX, minY, maxZ);
        positions[15] = new Vector3(minX, maxY, maxZ);

        // Bottom rectangle
        positions[16] = new Vector3(minX, minY, minZ);
        positions[17] = new Vector3(maxX, minY, minZ);
        positions[18] = new Vector3(maxX, minY, minZ);
        positions[19] = new Vector3(maxX, minY, maxZ);
        positions[20] = new Vector3(maxX, minY, maxZ);
        positions[21] = new Vector3(minX, minY, maxZ);
        positions[22] = new Vector3(minX, minY, maxZ);
        positions[23] = new Vector3(minX, minY, minZ);

        // The returned box is in local space; callers apply any Transform themselves.
        return new BoundingBox(minPosition, maxPosition);
    }
}
