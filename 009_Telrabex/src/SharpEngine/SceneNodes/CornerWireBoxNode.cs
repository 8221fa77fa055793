using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// CornerWireBoxNode is similar to <see cref="WireBoxNode"/> just it renders only corners of a wireframe box.
/// </summary>
/// <remarks>
/// <para>
/// To specify the line length at each corner use <see cref="LineLength"/> and <see cref="IsLineLengthRelative"/> properties.
/// </para>
/// <para>
/// The position of the WireBox is defined with <see cref="SceneNode.Position"/> and <see cref="SceneNode.PositionType"/>.
/// The size of the cube is specified with <see cref="WireBoxNode.Size"/> property.
/// </para>
/// </remarks>
public class CornerWireBoxNode : WireBoxNode
{
    /// <summary>
    /// With the relative default of 0.25, each corner line is a quarter of its edge. For example,
    /// an edge of 4 gives corner lines of length 1.
    /// </summary>
    private bool _isLineLengthRelative = true;
    private float _lineLength = 0.25f;

    /// <summary>
    /// This scratch buffer holds 24 positions (12 box edges x 2 end points). It is allocated once
    /// and reused on every update.
    /// </summary>
    private Vector3[]? _tempPositions;

    /// <summary>
    /// Gets or sets value that specifies if <see cref="LineLength"/> is relative to cube size.
    /// </summary>
    public bool IsLineLengthRelative
    {
        get { return _isLineLengthRelative; }
        set
        {
            if (_isLineLengthRelative == value)
                return;
            
            _isLineLengthRelative = value;
            // Unlike the dirty-flag setters on model nodes, this regenerates the line positions
            // immediately.
            UpdateWireBoxPositions();
        }
    }

    /// <summary>
    /// Gets or sets the line length of each line in the cube corner.
    /// </summary>
    /// <remarks>
    /// When <see cref="IsLineLengthRelative"/> is true (default value) than this <see cref="LineLength"/> will cause
    /// that the line length is <see cref="LineLength"/> multiplied by the length of the cube edge.
    /// </remarks>
    public float LineLength
    {
        get { return _lineLength; }
        set
        {
            if (_lineLength == value)
                return;

            _lineLength = value;
            UpdateWireBoxPositions();
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public CornerWireBoxNode(string? name = null) : base(Color4.Black, LineBaseNode.DefaultLineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional name</param>
    public CornerWireBoxNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">optional name</param>
    public CornerWireBoxNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="centerPosition">position of the wire box center</param>
    /// <param name="size">size of the wire box</param>
    /// <param name="lineLength">line length of cube corners</param>
    /// <param name="isLineLengthRelative">value that specifies if <paramref name="lineLength"/> is relative to cube size</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional name</param>
    public CornerWireBoxNode(Vector3 centerPosition, Vector3 size, float lineLength, bool isLineLengthRelative, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        // The base fields are written directly, so the positions are built once at the end of the
        // constructor.
        position = centerPosition;
        this.size = size;
        _lineLength = lineLength;
        _isLineLengthRelative = isLineLengthRelative;
        
        UpdateWireBoxPositions();
    }

    /// <summary>
    /// This method is called when <see cref="WireBoxNode.UpdateWireBoxPositions"/> must
    /// create new line positions for the wire box lines.
    /// </summary>
    protected override void UpdateWireBoxPositions()
    {
        // A non-positive line length is handled like invalid geometry: the mesh is removed and
        // nothing is drawn.
        if (!MathUtils.IsFinite(position) || !MathUtils.IsFinite(size) || _lineLength <= 0)
        {
            // The bounding box is reset and announced only if it was defined, so repeated invalid
            // updates send no further notifications.
            if (!localBoundingBox.IsUndefined)
            {
                localBoundingBox = BoundingBox.Undefined;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }
        
        var linePositions = GetPositions();

        if (linePositions == null)
            linePositions = new Vector3[12 * 4];

        if (_tempPositions == null)
            _tempPositions = new Vector3[24];

        // The center is resolved with +X as the width direction and +Y as the height direction.
        var boundingBox = FillBoxPositions(MathUtils.GetCenterPosition(position, PositionType, size, new Vector3(1, 0, 0), new Vector3(0, 1, 0)), size, _tempPositions);

        for (int edgeIndex = 0; edgeIndex < 12; edgeIndex++)
        {
            var startLinePosition = _tempPositions[edgeIndex*2];
            var endLinePosition = _tempPositions[edgeIndex*2 + 1];
            var lineVector = endLinePosition - startLinePosition;
            // In absolute mode the length is used as is. If it exceeds half the edge, the two
            // pieces of that edge overlap.
            var edgeLength = lineVector.Length();
            var lineLength = _isLineLengthRelative ? _lineLength * edgeLength : _lineLength;
            if (edgeLength > 0)
                lineVector = Vector3.Normalize(lineVector);

            // The per-edge layout is [start, start + length] followed by [end - length, end]. Both
            // pieces point inward along the edge.
            linePositions[edgeIndex * 4] = startLinePosition;
            linePositions[edgeIndex * 4 + 1] = startLinePosition + lineLength * lineVector;

            linePositions[edgeIndex * 4 + 2] = endLinePosition - lineLength * lineVector;
            linePositions[edgeIndex * 4 + 3] = endLinePosition;
        }

        SetPositions(linePositions, boundingBox);
    }
}
