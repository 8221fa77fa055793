using System.Numerics;

using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// AxisLineNode holds LineNodes for all 3 axes that cross at the Position provided in the constructor (or later in the Position property).
/// The base color for all axes can be set with constructor (or with BaseAxisColor property) and then all axes are shown with the same color.
/// But we can also define separate colors for each axis with XAxisColor, YAxisColor and ZAxisColor properties.
/// 
/// The line thickness can be defined with LineThickness property.
/// </summary>
public class AxisLineNode : GroupNode
{
    /// <summary>
    /// Length of axis line for constructors that are without length parameter
    /// </summary>
    public static float DefaultAxisLineLength = 100f;

    /// <summary>
    /// Default value for axis line thickness
    /// </summary>
    public static float DefaultAxisLineThickness = 2f;

    /// <summary>
    /// Position property defines the start position for all 3 axis.
    /// </summary>
    public Vector3 Position
    {
        get
        {
            // All three lines share one start point, so the X line's start stands for the whole
            // node.
            return xAxisLineNode.StartPosition;
        }
        set
        {
            // Returning early on an unchanged value skips rewriting all six line endpoints.
            if (xAxisLineNode.StartPosition == value)
                return;

            xAxisLineNode.StartPosition = value;
            // Each end sits _length along its own world axis from the new start, e.g. start (10,
            // 0, 5) with length 100 gives an X end of (110, 0, 5).
            xAxisLineNode.EndPosition= new Vector3(value.X + _length, value.Y, value.Z);

            yAxisLineNode.StartPosition = value;
            yAxisLineNode.EndPosition = new Vector3(value.X, value.Y + _length, value.Z);

            zAxisLineNode.StartPosition = value;
            zAxisLineNode.EndPosition = new Vector3(value.X, value.Y, value.Z + _length);
        }
    }

    /// <summary>
    /// Gets or sets the length for all 3 axis.
    /// </summary>
    public float Length
    {
        get { return _length; }
        set
        {
            if (value == _length)
                return;

            // The check runs before anything is stored or moved.
            CheckIfNonZeroPositive(value, "Length");

            _length = value;

            // update xAxisLineNode, yAxisLineNode and zAxisLineNode's
            var position = Position;

            // Only the ends are rebuilt, from the shared start; the starts themselves do not move.
            xAxisLineNode.EndPosition = new Vector3(position.X + _length, position.Y, position.Z);
            yAxisLineNode.EndPosition = new Vector3(position.X, position.Y + _length, position.Z);
            zAxisLineNode.EndPosition = new Vector3(position.X, position.Y, position.Z + _length);
        }
    }


    /// <summary>
    /// Gets or sets the line thickness for all 3 axis
    /// </summary>
    public float LineThickness
    {
        get
        {
            // Only the X line is read. The setter writes all three lines, so they stay equal as
            // long as thickness is set through this property.
            return xAxisLineNode.LineThickness;
        }
        set
        {
            xAxisLineNode.LineThickness = value;
            yAxisLineNode.LineThickness = value;
            zAxisLineNode.LineThickness = value;
        }
    }


    /// <summary>
    /// Defines color for the X axis.
    /// </summary>
    public Color4 XAxisColor
    {
        get
        {
            return xAxisLineNode.LineColor;
        }
        set
        {
            xAxisLineNode.LineColor = value;
        }
    }


    /// <summary>
    /// Defines color for the Y axis.
    /// </summary>
    public Color4 YAxisColor
    {
        get
        {
            return yAxisLineNode.LineColor;
        }
        set
        {
            yAxisLineNode.LineColor = value;
        }
    }


    /// <summary>
    /// Defines color for the Z axis.
    /// </summary>
    public Color4 ZAxisColor
    {
        get
        {
            return zAxisLineNode.LineColor;
        }
        set
        {
            zAxisLineNode.LineColor = value;
        }
    }


    /// <summary>
    /// Gets or sets the Visibility for XAxisLineNode
    /// </summary>
    public bool IsXAxisShown
    {
        get
        {
            // Any visibility other than Visible reads as not shown, and setting false always uses
            // Hidden.
            return xAxisLineNode.Visibility == SceneNodeVisibility.Visible;
        }
        set
        {
            xAxisLineNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
        }
    }


    /// <summary>
    /// Gets or sets the Visibility for YAxisLineNode
    /// </summary>
    public bool IsYAxisShown
    {
        get
        {
            return yAxisLineNode.Visibility == SceneNodeVisibility.Visible;
        }
        set
        {
            yAxisLineNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
        }
    }


    /// <summary>
    /// Gets or sets the Visibility for ZAxisLineNode
    /// </summary>
    public bool IsZAxisShown
    {
        get
        {
            return zAxisLineNode.Visibility == SceneNodeVisibility.Visible;
        }
        set
        {
            zAxisLineNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
        }
    }


    /// <summary>
    /// LineNode for X axis line
    /// </summary>
    protected LineNode xAxisLineNode;

    /// <summary>
    /// LineNode for Y axis line
    /// </summary>
    protected LineNode yAxisLineNode;

    /// <summary>
    /// LineNode for Z axis line
    /// </summary>
    protected LineNode zAxisLineNode;

    /// <summary>
    /// This reads the static default when the node is created, so changing DefaultAxisLineLength
    /// later does not affect existing nodes.
    /// </summary>
    private float _length = DefaultAxisLineLength;


    /// <summary>
    /// Constructor without parameters (position is 0,0,0, axis length is DefaultAxisLineLength)
    /// </summary>
    public AxisLineNode() : this((string?)null)
    {
    }


    /// <summary>
    /// Constructor without position and length (position is 0,0,0, axis length is DefaultAxisLineLength)
    /// </summary>
    /// <param name="name">optional string with name of the node</param>
    public AxisLineNode(string? name = null) : this(new Vector3(0, 0, 0), DefaultAxisLineLength, name)
    {
    }


    /// <summary>
    /// Constructor with position parameter and default axis length (DefaultAxisLineLength)
    /// </summary>
    /// <param name="position">start position of all 3 axis lines</param>
    /// <param name="name">optional string with name of the node</param>
    public AxisLineNode(Vector3 position, string? name = null) : this(position, DefaultAxisLineLength, name)
    {
    }


    /// <summary>
    /// Constructor with length and position set to (0,0,0)
    /// </summary>
    /// <param name="length">length of all 3 axis lines</param>
    /// <param name="name">optional string with name of the node</param>
    public AxisLineNode(float length, string? name = null) : this(new Vector3(0, 0, 0), length, name)
    {
    }


    /// <summary>
    /// Constructor with position and length
    /// </summary>
    /// <param name="position">start position of all 3 axis lines</param>
    /// <param name="length">length of all 3 axis lines</param>
    /// <param name="name">optional string with name of the node</param>
    public AxisLineNode(Vector3 position, float length, string? name = null) : base(name)
    {
        _length = length;

        // Each line ends in an arrow cap that marks the positive direction of its axis. X, Y and Z
        // start red, green and blue.
        xAxisLineNode = new LineNode(position, position + new Vector3(length, 0, 0), Colors.Red, DefaultAxisLineThickness, "XAxisLine")
        {
            EndLineCap = LineCap.ArrowAnchor
        };

        yAxisLineNode = new LineNode(position, position + new Vector3(0, length, 0), Colors.Green, DefaultAxisLineThickness, "YAxisLine")
        {
            EndLineCap = LineCap.ArrowAnchor
        };

        zAxisLineNode = new LineNode(position, position + new Vector3(0, 0, length), Colors.Blue, DefaultAxisLineThickness, "ZAxisLine")
        {
            EndLineCap = LineCap.ArrowAnchor
        };

        // Add all 3 line nodes and ensure that the changes are not allowed on them
        Add(xAxisLineNode);
        Add(yAxisLineNode);
        Add(zAxisLineNode);

        LockChildren();
    }
}
