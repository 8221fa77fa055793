using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Effects;
using System.Numerics;

// ReSharper disable CheckNamespace

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// WireGridNode that can be used to visual 3D grid in 3D space.
/// </summary>
/// <remarks>
/// <para>
/// To use transparency of the grid set MinorLineColor, for example, to new Color4(0.5f, 0.5f, 0.5f, 0.5f).
/// </para>
/// <para>
/// To have lines visible in both directions, you need to set the BackFaceCullingMode to None (default setting is FaceCullingMode.FaceCullingMode.CullBackFaces):
/// <code>
///    wireGridNode.BackFaceCullingMode = FaceCullingMode.CullNone;
/// </code>
/// </para>
/// Use DefaultMinorLineThickness and DefaultMajorLineThickness to set default line thickness values.
/// </remarks>
public class WireGridNode : GroupNode
{
    private Vector3 _centerPosition = new Vector3(0, 0, 0);
    private Vector2 _size = new Vector2(1.0f, 1.0f);
    private Vector3 _widthDirection = new Vector3(1, 0, 0);
    private Vector3 _heightDirection = new Vector3(0, 0, -1);
    private bool _isClosed = true;
    private int _widthCellsCount = 5;
    private int _heightCellsCount = 5;
    private int _majorLinesFrequency = 0;
    private float _minorLineThickness = DefaultMinorLineThickness;
    private Color4 _minorLineColor = Colors.Black;
    private float _majorLineThickness = DefaultMajorLineThickness;
    private Color4 _majorLineColor = Colors.Black;

    protected MultiLineNode minorLinesNode;
    protected MultiLineNode majorLinesNode;
    protected PolyLineNode rectangleNode;

    protected Vector3[] rectanglePositions;
    protected Vector3[] minorLinesPositions; // this stores the same array as minorLinesNode.Positions
    protected Vector3[] majorLinesPositions; // this stores the same array as majorLinesNode.Positions

    /// <summary>
    /// Gets or sets the default minor (all small line) line thickness (default is 1).
    /// </summary>
    public static float DefaultMinorLineThickness = 1.0f;

    /// <summary>
    /// Gets or sets the default major (outer line and additional thicker lines) line thickness (default is 2).
    /// </summary>
    public static float DefaultMajorLineThickness = 2.0f;

    /// <summary>
    /// Gets or sets the center position of the grid (default is 0 0 0).
    /// </summary>
    public Vector3 CenterPosition
    { 
        get { return _centerPosition; }
        set
        {
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets the size (default is 1 x 1).
    /// </summary>
    public Vector2 Size 
    { 
        get { return _size; }
        set
        {
            if (_size == value)
                return;

            CheckIfPositiveOrZero(value, "Size");

            _size = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets the width direction vector (default is 1 0 0).
    /// </summary>
    public Vector3 WidthDirection 
    {        
        get { return _widthDirection; }
        set
        {
            if (_widthDirection == value)
                return;                      

            _widthDirection = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets the height direction vector (default is 0 0 -1).
    /// </summary>
    public Vector3 HeightDirection 
    { 
        get { return _heightDirection; }
        set
        {
            if (_heightDirection == value)
                return;

            _heightDirection = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets a boolean value indicating whether the grid will have an outer bounding rectangle
    /// (default is true).
    /// </summary>
    public bool IsClosed
    {
        get { return _isClosed; }
        set
        {
            if (_isClosed == value)
                return;

            _isClosed = value; 
            rectangleNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
        }
    }

    /// <summary>
    /// Gets or sets the number of cells that will be created in width direction (default is 5).
    /// </summary>
    public int WidthCellsCount 
    { 
        get { return _widthCellsCount; }
        set
        {
            if (_widthCellsCount == value)
                return;

            CheckIfPositiveOrZero((float)value, "WidthCellsCount");

            _widthCellsCount = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets the number of cells that will be created in height direction (default is 5).
    /// </summary>
    public int HeightCellsCount
    {
        get { return _heightCellsCount; }
        set
        {
            if (_heightCellsCount == value)
                return;

            CheckIfPositiveOrZero((float)value, "HeightCellsCount");

            _heightCellsCount = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets value that defines which widthCells or heightCells will be painted thicker (blocks of lines that is painted thicker)
    /// </summary>
    public int MajorLinesFrequency
    {
        get { return _majorLinesFrequency; }
        set
        {
            if (_majorLinesFrequency == value)
                return;

            _majorLinesFrequency = value;
            UpdateLines();
        }
    }

    /// <summary>
    /// Gets or sets the thickness of the minor lines (all small line) (default is DefaultMinorLineThickness).
    /// </summary>
    public float MinorLineThickness 
    { 
        get { return _minorLineThickness; }
        set
        {
            if (_minorLineThickness == value)
                return;

            _minorLineThickness = value;
            minorLinesNode.LineThickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the color of the minor lines (all small line).
    /// </summary>
    public Color4 MinorLineColor 
    { 
        get { return _minorLineColor; }
        set
        {
            if (_minorLineColor == value)
                return;

            _minorLineColor = value;
            minorLinesNode.LineColor = value;
        }
    }   

    /// <summary>
    /// Gets or sets the thickness of the major lines (outer line and additional thicker lines) (default is DefaultMajorLineThickness).
    /// </summary>
    public float MajorLineThickness 
    {
        get { return _majorLineThickness; }
        set
        {
            if (_majorLineThickness == value)
                return;

            _majorLineThickness = value;
            majorLinesNode.LineThickness = value;
            rectangleNode.LineThickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the color of the major lines (outer line and additional thicker lines).
    /// </summary>
    public Color4 MajorLineColor 
    {
        get { return _majorLineColor; }
        set
        {
            if (_majorLineColor == value)
                return;

            _majorLineColor = value;            
            majorLinesNode.LineColor = value;
            rectangleNode.LineColor = value;
        }
    }

    /// <summary>
    /// Initializes a new visual 3D grid in 3D space.
    /// </summary>
    /// <remarks>
    /// To use transparency of the grid set MinorLineColor, for example, to new Color4(0.5f, 0.5f, 0.5f, 0.5f).
    /// To have lines visible in both directions, you need to set the BackFaceCullingMode to None (default setting is FaceCullingMode.FaceCullingMode.CullBackFaces):
    /// <code>
    ///    wireGridNode.BackFaceCullingMode = FaceCullingMode.CullNone;
    /// </code>
    /// </remarks>
    /// <param name="name">Name</param>
    public WireGridNode(string? name = null)
        : base(name)
    {
        minorLinesNode = new MultiLineNode()
        {
            IsLineStrip = false,
            LineColor   = _minorLineColor,
            LineThickness = _minorLineThickness,
        };

        majorLinesNode = new MultiLineNode()
        {
            IsLineStrip = false,
            LineColor = _majorLineColor,
            LineThickness = _majorLineThickness,
        };
                                 
        rectangleNode = new PolyLineNode()
        {
            LineColor = _majorLineColor,
            LineThickness = _majorLineThickness,
            IsClosed = true,
            MiterLimit = 4.0f,
            Visibility = _isClosed ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden
        };

        Add(majorLinesNode);
        Add(minorLinesNode);
        Add(rectangleNode);

        LockChildren();

        rectanglePositions = new Vector3[5];

        UpdateLines();
    }

    private void UpdateLines()
    {
        Vector3 halfWidthDirectionOffset = (_size.X * 0.5f) * _widthDirection;
        Vector3 halfHeightDirectionOffset = (_size.Y * 0.5f) * _heightDirection;

        // Quad
        rectanglePositions[0] = _centerPosition - halfWidthDirectionOffset + halfHeightDirectionOffset;
        rectanglePositions[1] = _centerPosition + halfWidthDirectionOffset + halfHeightDirectionOffset;
        rectanglePositions[2] = _centerPosition + halfWidthDirectionOffset - halfHeightDirectionOffset;
        rectanglePositions[3] = _centerPosition - halfWidthDirectionOffset - halfHeightDirectionOffset;
        rectanglePositions[4] = rectanglePositions[0];

        rectangleNode.Positions = rectanglePositions;
        rectangleNode.UpdatePositions();

        // Lines
        if (_widthCellsCount > 0 && _heightCellsCount > 0)
        {
            var linesCount = _widthCellsCount - 1 + (_heightCellsCount - 1);

            int majorLinesCount = 0;
            if (_majorLinesFrequency > 0)
            {
                majorLinesCount = (_widthCellsCount - 1) / _majorLinesFrequency + (_heightCellsCount - 1) / _majorLinesFrequency;
                linesCount -= majorLinesCount;
            }

            if (minorLinesPositions == null || minorLinesPositions.Length != linesCount * 2)
                minorLinesPositions = new Vector3[linesCount * 2];

            if (majorLinesPositions == null || majorLinesPositions.Length != majorLinesCount * 2)
                majorLinesPositions = new Vector3[majorLinesCount * 2];

            int lineIndex = 0;
            int majorIndex = 0;

            Vector3 fullWidthDirectionOffset = _size.X * _widthDirection;
            Vector3 fullHeightDirectionOffset = _size.Y * _heightDirection;

            Vector3 startPosition = _centerPosition - halfWidthDirectionOffset - halfHeightDirectionOffset;

            // Prepare lines for width cells
            float widthCellSize = 1.0f / _widthCellsCount;
            for (int i = 1; i < _widthCellsCount; i++)
            {
                var pos = startPosition + i * widthCellSize * fullWidthDirectionOffset;

                if (_majorLinesFrequency > 0 && (i % _majorLinesFrequency) == 0)
                {
                    majorLinesPositions[majorIndex++] = pos;
                    majorLinesPositions[majorIndex++] = pos + fullHeightDirectionOffset;
                }
                else
                {
                    minorLinesPositions[lineIndex++] = pos;
                    minorLinesPositions[lineIndex++] = pos + fullHeightDirectionOffset;
                }
                
            }

            // Prepare lines for height cells
            float heightCellSize = 1.0f / _heightCellsCount;
            for (int i = 1; i < _heightCellsCount; i++)
            {
                var pos = startPosition + i * heightCellSize * fullHeightDirectionOffset;

                if (_majorLinesFrequency > 0 && (i % _majorLinesFrequency) == 0)
                {
                    majorLinesPositions[majorIndex++] = pos;
                    majorLinesPositions[majorIndex++] = pos + fullWidthDirectionOffset;
                }
                else
                {
                    minorLinesPositions[lineIndex++] = pos;
                    minorLinesPositions[lineIndex++] = pos + fullWidthDirectionOffset;
                }
            }
        }
        else
        {
            minorLinesPositions = null;
            majorLinesPositions = null;
        }

        minorLinesNode.Positions = minorLinesPositions;
        minorLinesNode.UpdatePositions();

        majorLinesNode.Positions = majorLinesPositions;
        majorLinesNode.UpdatePositions();
    }
}
