using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System.Numerics;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Closed rectangle outline stored as five positions, with the fifth repeating the first. Unlike a
/// dirty flag, every geometry setter rebuilds the positions immediately.
/// </summary>
public class RectangleNode : PolyLineBaseNode
{
    private Vector3 position = new Vector3(0, 0, 0);
    private PositionTypes positionType = PositionTypes.Bottom;
    private Vector2 size = new Vector2(1, 1);

    private Vector3 widthDirection = new Vector3(1, 0, 0);
    private Vector3 heightDirection = new Vector3(0, 1, 0);

    /// <summary>
    /// Read only when a node is constructed, so changing it later does not affect existing
    /// rectangles.
    /// </summary>
    public static float DefaultRectangleMiterLimit = 4;

    /// <summary>
    /// Gets or sets the position of the rectangle.
    /// The actual position is defined by the <c>PositionType</c>.
    /// </summary>
    public Vector3 Position
    {
        get => position;
        set
        {
            if (position == value)
                return;

            // Position is used in UpdatePositions

            position = value;

            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the type of the position of the rectangle.
    /// The actual position is defined by the <c>Position</c>.
    /// </summary>
    public PositionTypes PositionType
    {
        get => positionType;
        set
        {
            if (value == positionType)
                return;

            // positionType is used in UpdatePositions

            positionType = value;

            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the size of the rectangle.
    /// </summary>
    public Vector2 Size
    {
        get => size;
        set
        {
            if (size == value)
                return;

            CheckIfPositiveOrZero(value, nameof(Size));

            // Size is used in UpdatePositions
            size = value;

            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the direction of the width of the rectangle in the world space.
    /// The default is (1, 0, 0).
    /// </summary>
    public Vector3 WidthDirection
    {
        get => widthDirection;
        set
        {
            if (widthDirection == value)
                return;

            // widthDirection is used in UpdatePositions

            widthDirection = value;

            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the direction of the height of the rectangle in the world space.
    /// The default is (0, 1, 0).
    /// </summary>
    public Vector3 HeightDirection
    {
        get => heightDirection;
        set
        {
            if (heightDirection == value)
                return;

            // heightDirection is used in UpdatePositions

            heightDirection = value;

            UpdatePositions();
        }
    }

    /// <summary>
    /// Constructor to set name.
    /// This will also set:
    /// <c>IsClosed = true</c>
    /// <c>MiterLimit = 4</c>
    /// </summary>
    /// <param name="name"></param>
    public RectangleNode(string? name = null)
        : base(new PolyLineMaterial(Color4.Black, 1f) { MiterLimit = DefaultRectangleMiterLimit }, name)
    {
        isClosed = true; // this is only set
        // The material was created by this constructor, so the node owns it and disposes it.
        disposeMaterial = true;
    }

    public RectangleNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(new PolyLineMaterial(lineColor, lineThickness) { MiterLimit = DefaultRectangleMiterLimit }, name)
    {
        isClosed = true; // this is only set
        disposeMaterial = true;
    }

    public RectangleNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(new PolyLineMaterial(lineColor, lineThickness) { MiterLimit = DefaultRectangleMiterLimit }, name)
    {
        isClosed = true; // this is only set
        disposeMaterial = true;
    }

    public RectangleNode(IPolyLineMaterial material, string? name = null)
        : base(material, name)
    {
        // Only a limit still at the polyline default is replaced, so a limit the caller chose is
        // kept. This writes to the caller's material, which other nodes may share.
        if (material.MiterLimit == PolyLineMaterial.DefaultMiterLimit)
            material.MiterLimit = DefaultRectangleMiterLimit;

        isClosed = true; // this is only set
    }

    public RectangleNode(Vector3 position, PositionTypes positionType, Vector2 size, Vector3 widthDirection, Vector3 heightDirection, Color4 lineColor, float lineThickness, string? name = null)
        : base(new PolyLineMaterial(lineColor, lineThickness) { MiterLimit = DefaultRectangleMiterLimit }, name)
    {
        this.position = position;
        this.positionType = positionType;
        this.size = size;

        this.widthDirection = widthDirection;
        this.heightDirection = heightDirection;

        isClosed = true; // this is only set
        disposeMaterial = true;

        UpdatePositions();
    }

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Constructors without geometry leave the positions null, so they are built here before
        // the base class uses them.
        if (GetPositions() is null)
            UpdatePositions();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    private void UpdatePositions()
    {
        var actualCenterPosition = MathUtils.GetCenterPosition(position, positionType, widthDirection, heightDirection, Size);
        // A non-finite center leaves no valid outline: the bounding box becomes undefined and the
        // mesh is removed. The change is notified only if the box was not already undefined.
        if (!MathUtils.IsFinite(actualCenterPosition))
        {
            if (!this.localBoundingBox.IsUndefined)
            {
                this.localBoundingBox = BoundingBox.Undefined;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            SetMesh(null);
            return;
        }

        // The directions are used as given and not normalized, so a direction of length 2 doubles
        // that side.
        var halfWidthVector = Size.X * 0.5f * widthDirection;
        var halfHeightVector = Size.Y * 0.5f * heightDirection;

        var positions = GetPositions();
        // The existing array is overwritten in place so a rebuild does not allocate.
        if (positions is null)
            positions = new Vector3[5];

        // Order is top-left, top-right, bottom-right, bottom-left. For example, a center of
        // (0,0,0), Size (2,1) and default directions give (-1,0.5,0), (1,0.5,0), (1,-0.5,0),
        // (-1,-0.5,0), then (-1,0.5,0) again.
        positions[0] = actualCenterPosition - halfWidthVector + halfHeightVector;
        positions[1] = actualCenterPosition + halfWidthVector + halfHeightVector;
        positions[2] = actualCenterPosition + halfWidthVector - halfHeightVector;
        positions[3] = actualCenterPosition - halfWidthVector - halfHeightVector;
        positions[4] = positions[0];

        SetPositions(positions);
    }
}
