using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// WireCrossNode represents a wired 3D cross node - it consists of three lines that are connected into a cross shape and have the same center.
/// <para>
/// Lines are generated along X Y Z axes. Each line length is defined by LinesLength.
/// </para>
/// <para>
/// The node uses a LineMaterial to draw the wire cross. The basic LineMaterial line is a single pixel width white line.
/// You can also create a material with a colored line with LineMeterial constructor. The LineMaterial is created automatically in background when you use predefined LineNodes.
/// </para>
/// </summary>
public class WireCrossNode : MultiLineBaseNode
{
    /// <summary>
    /// Default length of the isolated line (half of the length is used for each Position; Default value is 50).
    /// </summary>
    public static float DefaultWireCrossLineLength = 50f;

    /// <summary>
    /// Default line thickness of the isolated wire cross line (Default value is 1).
    /// </summary>
    public static float DefaultWireCrossLineThickness = 1f;

    /// <summary>
    /// Default line color of the isolated wire cross line (Default value is Color4.Black).
    /// </summary>
    public static Color4 DefaultLineColor = Telrabex.SharpEngine.Common.Color4.Black;

    /// <summary>
    /// The cross is centered on Position; it defaults to the origin.
    /// </summary>
    private Vector3 _position;

    /// <summary>
    /// Gets or sets the position.
    /// </summary>
    public Vector3 Position
    {
        get => _position;
        set
        {
            if (_position == value)
                return;

            _position = value;
            UpdateWireCrossPositions();
        }
    }

    /// <summary>
    /// The static default is read when each instance is created, so changing
    /// DefaultWireCrossLineLength later affects only new nodes.
    /// </summary>
    private float _linesLength = DefaultWireCrossLineLength;

    /// <summary>
    /// Gets or sets the length of the 3 lines.
    /// </summary>
    public float LinesLength
    {
        get => _linesLength;
        set
        {
            if (_linesLength == value)
                return;

            // Both zero and negative lengths throw, unlike the wire box Size, which allows zero.
            CheckIfNonZeroPositive(value, nameof(LinesLength));

            _linesLength = value;
            UpdateWireCrossPositions();
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WireCrossNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public WireCrossNode(string? name = null)
        : base(false, name)
    {
        // The node creates this material itself and sets disposeMaterial so the material is
        // disposed with the node.
        Material = new LineMaterial(DefaultLineColor, DefaultWireCrossLineThickness);
        disposeMaterial = true;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WireCrossNode"/> class.
    /// </summary>
    /// <param name="material">material (must be a LineMaterial)</param>
    /// <param name="name">name</param>
    public WireCrossNode(Material material, string? name = null)
        : base(false, material, name)
    {
        // A material passed in by the caller is not marked for disposal here; it stays owned by
        // the caller.
        Material = material;
    }

    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="linesLength">linesLength</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, float linesLength, Material material, string? name = null)
        : base(false, material, name)
    {
        _position = position;
        _linesLength = linesLength;

        // The positions are built eagerly here; the constructors without a position leave this to
        // OnInitializeSceneResources.
        UpdateWireCrossPositions();
    }

    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, string? name = null)
        : this(position, Color4.Black, DefaultWireCrossLineLength, DefaultWireCrossLineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, Color3 lineColor, string? name = null)
        : this(position, lineColor.ToColor4(), DefaultWireCrossLineLength, DefaultWireCrossLineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, Color4 lineColor, string? name = null)
        : this(position, lineColor, DefaultWireCrossLineLength, DefaultWireCrossLineThickness, name)
    {
    }


    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineLength">lineLength</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, Color3 lineColor, float lineLength, float lineThickness = 1f, string? name = null)
        : this(position, lineColor.ToColor4(), lineLength, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the WireCrossNode class.
    /// </summary>
    /// <param name="position">position</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineLength">lineLength</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">name</param>
    public WireCrossNode(Vector3 position, Color4 lineColor, float lineLength, float lineThickness = 1f, string? name = null)
        : base(false, new LineMaterial(lineColor, lineThickness), name)
    {
        _position = position;
        _linesLength = lineLength;

        // The LineMaterial was created in the base call above, so this node owns it and disposes
        // it.
        disposeMaterial = true;

        UpdateWireCrossPositions();
    }

    /// <inheritdoc/>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // "Lazy" initialization - in case when developer used numerous WireCrossNode objects,
        // create actual line positions only just before the first rendering

        if (GetPositions() == null)
            UpdateWireCrossPositions();

        // Positions are filled before the base call so that base initialization sees them.
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    private void UpdateWireCrossPositions()
    {
        // To center WireCrossNode on its Position, we need to use half the length of line

        if (!MathUtils.IsFinite(_position) || _linesLength <= 0)
        {
            // Constructors store linesLength without the setter's check, so zero or negative
            // lengths also end up in this branch.
            if (!localBoundingBox.IsUndefined)
            {
                // The change is reported only when the box was defined before, so the notification
                // is not repeated.
                localBoundingBox = BoundingBox.Undefined;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }

        // Each line extends half its length on both sides of Position. A LinesLength of 50 gives
        // arms from -25 to +25.
        var halfLineLength = _linesLength / 2;

        var positions = GetPositions();

        // 6 = 3 lines with 2 endpoints each. An existing array is reused.
        if (positions == null)
            positions = new Vector3[6];

        float posX = _position.X;
        float posY = _position.Y;
        float posZ = _position.Z;

        // Consecutive pairs are the X, Y and Z segments, in that order.
        positions[0] = new Vector3(posX - halfLineLength, posY, posZ);
        positions[1] = new Vector3(posX + halfLineLength, posY, posZ);
        positions[2] = new Vector3(posX, posY - halfLineLength, posZ);
        positions[3] = new Vector3(posX, posY + halfLineLength, posZ);
        positions[4] = new Vector3(posX, posY, posZ - halfLineLength);
        positions[5] = new Vector3(posX, posY, posZ + halfLineLength);

        // The bounds form a cube with side LinesLength. At the origin with 50, that is
        // (-25,-25,-25) to (25,25,25).
        var localBBox = new BoundingBox(new Vector3(posX - halfLineLength, posY - halfLineLength, posZ - halfLineLength),
                                        new Vector3(posX + halfLineLength, posY + halfLineLength, posZ + halfLineLength));

        SetPositions(positions, localBBox);
    }
}
