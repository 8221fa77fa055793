using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// AxesBoxNode represents a 3D box with 3 axis (each axis is made of 2 AxisWithLabelsNode object that decide which of the 2 is currently more visible).
/// By adjusting CenterPosition and Size properties you can position the box to any position in 3D space.
/// </summary>
public class AxesBoxNode : GroupNode
{
    private Vector3 _centerPosition = Vector3.Zero;
    private Vector3 _size = new Vector3(100, 100, 100);

    private AxisWithLabelsNode[] _allAxes = new AxisWithLabelsNode[6];

    private List<Vector3> _wireBoxPositions = new List<Vector3>();
    private List<Vector3> _multiLinePositions = new List<Vector3>();

    private bool _isAutomaticallySubscribedToCameraChanges = true;

    private int _activeZAxis1;
    private int _activeZAxis2;
    private Vector3[] _boxPoints;
    private Vector3[] _boxBackPoints;
    private Vector2[] _boxPoints2D;

    private BoxEdge[] _axisDatas;
    private int[] _lastXYAxisDataPositions;
    private List<int> _touchedFaceIndexList;
    private bool _isFirstUpdateCameraError;
    private bool _isZUpCoordinateSystem;

    private AxisShowingStrategies _axisShowingStrategy = AxisShowingStrategies.FrontFacingPlanes;
    private AxisShowingStrategies _lastAxisShowingStrategy;

    private ICamera? _lastCamera;

    private bool _updateOnCameraChanges = true;

    private BitmapTextCreator? _titleBitmapTextCreator;
    private BitmapTextCreator? _labelsBitmapTextCreator;

    private RectangleNode? _bottomRectangleLineNode;
    private MultiLineNode? _wireBoxLinesNode;
    private MultiLineNode? _backConnectionLinesNode;

    private ICamera? _camera;
    private bool _isZAxis1VisibilityChanged;
    private bool _isZAxis2VisibilityChanged;
    private bool _showBottomConnectionLines = true;
    private bool _showBackConnectionLines = true;
    private bool _showXAxisConnectionLines;
    private bool _showYAxisConnectionLines;
    private bool _showZAxisConnectionLines = true;
    private bool _isWireBoxFullyClosed;

    /// <summary>
    /// Gets or sets the BitmapTextCreator used to create the title bitmap.
    /// When this property is changed the axes must be recreated.
    /// </summary>
    public BitmapTextCreator? TitleBitmapTextCreator
    {
        get { return _titleBitmapTextCreator; }
        set
        {
            if (_titleBitmapTextCreator == value)
                return;

            _titleBitmapTextCreator = value;

            // AxisTitleBitmapCreator can be null and in this case in created in each AxisWithLabelsNode
            foreach (var axis in _allAxes)
            {
                axis.TitleBitmapTextCreator = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the BitmapTextCreator used to create the label bitmaps.
    /// When this property is changed the axes must be recreated.
    /// </summary>
    public BitmapTextCreator? LabelsBitmapTextCreator
    {
        get { return _labelsBitmapTextCreator; }
        set
        {
            if (_labelsBitmapTextCreator == value)
                return;

            _labelsBitmapTextCreator = value;

            // AxisLabelsBitmapCreator can be null and in this case in created in each AxisWithLabelsNode
            foreach (var axis in _allAxes)
            {
                axis.LabelsBitmapTextCreator = value;
            }
        }
    }


    /// <summary>
    /// Gets the RectangleNode that is automatically added to the base
    /// of the axes box to make it more visible in 3D space.
    /// <para>
    /// The same color as the axis lines is used.
    /// </para>
    /// </summary>
    public RectangleNode? BottomRectangleLineNode
    {
        get { return _bottomRectangleLineNode; }
        private set { _bottomRectangleLineNode = value; }
    }

    /// <summary>
    /// Gets the <see cref="MultiLineNode"/> object that shows a wire box around the three axes.
    /// <para>
    /// Individual axis lines are not rendered for <see cref="AxisShowingStrategy"/> FrontFacingPlanes (this is the default strategy),
    /// instead this node renders a bottom rectangle and a wire box (with 2 or 3 axes, adapting to the current camera angle).
    /// </para>
    /// </summary>
    public MultiLineNode? WireBoxLinesNode
    {
        get { return _wireBoxLinesNode; }
        private set { _wireBoxLinesNode = value; }
    }

    /// <summary>
    /// Gets the MultiLineNode object that is created when <see cref="ShowBackConnectionLines"/> or <see cref="ShowBottomConnectionLines"/> are set to true.
    /// </summary>
    public MultiLineNode? BackConnectionLinesNode
    {
        get { return _backConnectionLinesNode; }
        private set { _backConnectionLinesNode = value; }
    }


    /// <summary>
    /// Gets or sets if the axes labels automatically change when the camera changes.
    /// Default is true.
    /// </summary>
    public bool IsAutomaticallySubscribedToCameraChanges
    {
        get { return _isAutomaticallySubscribedToCameraChanges; }
        // A change takes effect only the next time Camera is assigned, because the handler is
        // connected or disconnected only there.
        set { _isAutomaticallySubscribedToCameraChanges = value; }
    }


    /// <summary>
    /// AxisShowingStrategies determines how is selected which axes are visible.
    /// Default is FrontFacingPlanes (when camera is looking from a corner form all 3 axes are visible - from the other corner the camera is above the box and only 2 axes are visibles).
    /// You can also select LeftmostAxis or RightmostAxis - in these cases only one axis line is rendered.
    /// </summary>
    public AxisShowingStrategies AxisShowingStrategy
    {
        get { return _axisShowingStrategy; }
        set
        {
            if (_axisShowingStrategy == value)
                return;

            _axisShowingStrategy = value;

            if (value == AxisShowingStrategies.LeftmostAxis || value == AxisShowingStrategies.RightmostAxis)
            {
                // These axes do not support showing and hiding according to ZAxis1.Visibility and ZAxis2.Visibility
                _isZAxis1VisibilityChanged = false;
                _isZAxis2VisibilityChanged = false;
            }

            // The strategy change itself forces a full update inside SetActiveAxes.
            SetActiveAxes(forceSetAxes: false);
        }
    }

    /// <summary>
    /// Gets or sets the center bounding box position of this object.
    /// You can also use Width, Height, Depth or Size properties to set the size of this object.
    /// </summary>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set
        {
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            UpdateBoxPoints();
        }
    }

    /// <summary>
    /// Gets or sets the Size of the box.
    /// </summary>
    public Vector3 Size
    {
        get { return _size; }
        set
        {
            if (_size == value)
                return;

            _size = value;
            UpdateBoxPoints();
        }
    }

    /// <summary>
    /// Gets or sets a bool value that determines if the displayed values on the axes labels are updated when the camera is rotate
    /// (routated around the axes box so that one face of the box is always facing the camera behind it). The default is true.
    /// </summary>
    public bool UpdateOnCameraChanges
    {
        get { return _updateOnCameraChanges; }
        set
        {
            if (_updateOnCameraChanges == value)
                return;

            _updateOnCameraChanges = value;

            foreach (var axis in _allAxes)
            {
                axis.UpdateOnCameraChanges = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the camera that is used to calculate the directions of the axes.
    /// </summary>
    public ICamera? Camera
    {
        get { return _camera; }
        set
        {
            if (_camera == value)
                return;

            _camera = value;
            // The axes receive the new camera before SetActiveAxes places them;
            // ConnectCameraEventHandler may already have run Update.
            ConnectCameraEventHandler();
            SetActiveAxes(forceSetAxes: false); // Update positions and visibility
        }
    }

    /// <summary>
    /// Gets the X axis that is placed on the front of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode XAxis1 => _allAxes[0];

    /// <summary>
    /// Gets the X axis that is placed on the back of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode XAxis2 => _allAxes[1];

    /// <summary>
    /// Gets the Y axis that is placed on the front of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode YAxis1 => _allAxes[2];

    /// <summary>
    /// Gets the Y axis that is placed on the back of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode YAxis2 => _allAxes[3];

    /// <summary>
    /// Gets the Z axis that is placed on the left and front of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode ZAxis1 => _allAxes[4];

    /// <summary>
    /// Gets the Z axis that is placed on the right and back of the axes box (from min to max value).
    /// </summary>
    public AxisWithLabelsBaseNode ZAxis2 => _allAxes[5];


    /// <summary>
    /// Gets or sets the title of the first X axis.
    /// </summary>
    public string? XAxis1Title
    {
        get { return XAxis1.AxisTitle; }
        set { XAxis1.AxisTitle = value; }
    }

    /// <summary>
    /// Gets or sets the title of the second X axis.
    /// </summary>
    public string? XAxis2Title
    {
        get { return XAxis2.AxisTitle; }
        set { XAxis2.AxisTitle = value; }
    }

    /// <summary>
    /// Gets or sets the title of the first Y axis.
    /// </summary>
    public string? YAxis1Title
    {
        get { return YAxis1.AxisTitle; }
        set { YAxis1.AxisTitle = value; }
    }

    /// <summary>
    /// Gets or sets the title of the second Y axis.
    /// </summary>
    public string? YAxis2Title
    {
        get { return YAxis2.AxisTitle; }
        set { YAxis2.AxisTitle = value; }
    }

    /// <summary>
    /// Gets or sets the title of the first Z axis.
    /// </summary>
    public string? ZAxis1Title
    {
        get { return ZAxis1.AxisTitle; }
        set { ZAxis1.AxisTitle = value; }
    }

    /// <summary>
    /// Gets or sets the title of the second Z axis.
    /// </summary>
    public string? ZAxis2Title
    {
        get { return ZAxis2.AxisTitle; }
        set { ZAxis2.AxisTitle = value; }
    }


    /// <summary>
    /// Gets or sets if the first X axis is visible.
    /// </summary>
    public bool IsXAxis1Visible
    {
        get { return XAxis1.IsVisible; }
        set { XAxis1.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden; }
    }

    /// <summary>
    /// Gets or sets if the second X axis is visible.
    /// </summary>
    public bool IsXAxis2Visible
    {
        get { return XAxis2.IsVisible; }
        set { XAxis2.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden; }
    }

    /// <summary>
    /// Gets or sets if the first Y axis is visible.
    /// </summary>
    public bool IsYAxis1Visible
    {
        get { return YAxis1.IsVisible; }
        set { YAxis1.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden; }
    }

    /// <summary>
    /// Gets or sets if the second Y axis is visible.
    /// </summary>
    public bool IsYAxis2Visible
    {
        get { return YAxis2.IsVisible; }
        set { YAxis2.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden; }
    }

    /// <summary>
    /// Gets or sets if the first Z axis is visible.
    /// </summary>
    public bool IsZAxis1Visible
    {
        get { return ZAxis1.IsVisible; }
        set
        {
            ZAxis1.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
            // Any assignment, including true, marks the visibility as set by the user, so forced
            // passes of SetActiveAxes stop changing it. Switching to LeftmostAxis or RightmostAxis
            // clears the mark.
            _isZAxis1VisibilityChanged = true;
        }
    }

    /// <summary>
    /// Gets or sets if the second Z axis is visible.
    /// </summary>
    public bool IsZAxis2Visible
    {
        get { return ZAxis2.IsVisible; }
        set
        {
            ZAxis2.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
            _isZAxis2VisibilityChanged = true;
        }
    }


    /// <summary>
    /// Gets or sets the thickness of the axis lines, the bottom rectangle and the wire box lines.
    /// </summary>
    public float AxisLineThickness
    {
        // The getter reports only the first axis; it matches the others only while they are
        // changed through this box.
        get { return _allAxes[0].AxisLineThickness; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.AxisLineThickness = value;
            }

            BottomRectangleLineNode!.LineThickness = value;
            WireBoxLinesNode!.LineThickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the color of the axis lines, the bottom rectangle and the wire box lines.
    /// </summary>
    public Color4 AxisLineColor
    {
        get { return _allAxes[0].AxisLineColor; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.AxisLineColor = value;
            }

            BottomRectangleLineNode!.LineColor = value;
            WireBoxLinesNode!.LineColor = value;
        }
    }

    /// <summary>
    /// Gets or sets the length of the major ticks on all axes.
    /// </summary>
    public float MajorTicksLength
    {
        get { return _allAxes[0].MajorTicksLength; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.MajorTicksLength = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the length of the minor ticks on all axes.
    /// </summary>
    public float MinorTicksLength
    {
        get { return _allAxes[0].MinorTicksLength; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.MinorTicksLength = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the thickness of the tick lines on all axes.
    /// </summary>
    public float TicksLineThickness
    {
        get { return _allAxes[0].TicksLineThickness; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.TicksLineThickness = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the tick lines on all axes.
    /// </summary>
    public Color4 TicksLineColor
    {
        get { return _allAxes[0].TicksLineColor; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.TicksLineColor = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the format string that is used to display the values on all axes.
    /// </summary>
    public string? ValueDisplayFormatString
    {
        get { return _allAxes[0].ValueDisplayFormatString; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.ValueDisplayFormatString = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the font size of the value labels on all axes.
    /// </summary>
    public float ValueLabelsFontSize
    {
        get { return _allAxes[0].ValueLabelsFontSize; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.ValueLabelsFontSize = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the value labels on all axes.
    /// </summary>
    public Color4 ValueLabelsColor
    {
        get { return _allAxes[0].ValueLabelsColor; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.ValueLabelsColor = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the padding of the value labels on all axes.
    /// </summary>
    public float ValueLabelsPadding
    {
        get { return _allAxes[0].ValueLabelsPadding; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.ValueLabelsPadding = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the font size of the axis titles.
    /// </summary>
    public float AxisTitleFontSize
    {
        get { return _allAxes[0].AxisTitleFontSize; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.AxisTitleFontSize = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the color of the axis titles.
    /// </summary>
    public Color4 AxisTitleColor
    {
        get { return _allAxes[0].AxisTitleColor; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.AxisTitleColor = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the culture that is used to display the values on all axes.
    /// </summary>
    public CultureInfo? ValueDisplayCulture
    {
        get { return _allAxes[0].ValueDisplayCulture; }
        set
        {
            foreach (var axis in _allAxes)
            {
                axis.ValueDisplayCulture = value;
            }
        }
    }


    /// <summary>
    /// Gets or sets if the bottom empty lines are connected to the axe lines through the whole axis-node.
    /// The default is true.
    /// </summary>
    public bool ShowBottomConnectionLines
    {
        get { return _showBottomConnectionLines; }

        set
        {
            if (_showBottomConnectionLines == value)
                return;

            _showBottomConnectionLines = value;
            OnConnectionLinesPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets if the back empty lines are connected to the axe lines through the whole axis-node.
    /// The default is true.
    /// </summary>
    public bool ShowBackConnectionLines
    {
        get { return _showBackConnectionLines; }

        set
        {
            if (_showBackConnectionLines == value)
                return;

            _showBackConnectionLines = value;
            OnConnectionLinesPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets to show lines that are connecting the axes across the whole axis node (these lines are drown for the X axis).
    /// Default is false.
    /// </summary>
    public bool ShowXAxisConnectionLines
    {
        get { return _showXAxisConnectionLines; }

        set
        {
            if (_showXAxisConnectionLines == value)
                return;

            _showXAxisConnectionLines = value;
            OnConnectionLinesPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets to show lines that are connecting the axes across the whole axis node (these lines are drown for the Y axis).
    /// Default is false.
    /// </summary>
    public bool ShowYAxisConnectionLines
    {
        get { return _showYAxisConnectionLines; }

        set
        {
            if (_showYAxisConnectionLines == value)
                return;

            _showYAxisConnectionLines = value;
            OnConnectionLinesPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets to show lines that are connecting the axes across the whole axis node (these lines are drown for the Z axis).
    /// Default is true.
    /// </summary>
    public bool ShowZAxisConnectionLines
    {
        get { return _showZAxisConnectionLines; }

        set
        {
            if (_showZAxisConnectionLines == value)
                return;

            _showZAxisConnectionLines = value;
            OnConnectionLinesPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the thickness of the lines that are connecting the axes across the whole axis node (these lines are drown when <see cref="ShowBottomConnectionLines"/>,
    /// <see cref="ShowBackConnectionLines"/>, <see cref="ShowXAxisConnectionLines"/>, <see cref="ShowYAxisConnectionLines"/> or <see cref="ShowZAxisConnectionLines"/> are set to true).
    /// </summary>
    public float ConnectionLinesThickness
    {
        // One node carries the X, Y and Z connection lines, so one thickness and one color apply
        // to all of them.
        get { return BackConnectionLinesNode!.LineThickness; }
        set { BackConnectionLinesNode!.LineThickness = value; }
    }

    /// <summary>
    /// Gets or sets the color of the lines that are connecting the axes across the whole axis node (these lines are drown when <see cref="ShowBottomConnectionLines"/>,
    /// <see cref="ShowBackConnectionLines"/>, <see cref="ShowXAxisConnectionLines"/>, <see cref="ShowYAxisConnectionLines"/> or <see cref="ShowZAxisConnectionLines"/> are set to true).
    /// </summary>
    public Color4 ConnectionLinesColor
    {
        get { return BackConnectionLinesNode!.LineColor; }
        set { BackConnectionLinesNode!.LineColor = value; }
    }

    /// <summary>
    /// Gets or sets if the wire box of the axis nodes is fully closed (all vertical edges and all top edges of the box are rendered).
    /// <para>
    /// When false, only the edges of the currently used axes are rendered.
    /// </para>
    /// <para>
    /// Default is false.
    /// </para>
    /// </summary>
    public bool IsWireBoxFullyClosed
    {
        get { return _isWireBoxFullyClosed; }

        set
        {
            if (_isWireBoxFullyClosed == value)
                return;

            _isWireBoxFullyClosed = value;
            CreateWireBoxLinesNode();
        }
    }
    
    /// <summary>
    /// When set to true, the first label is moved (adjusted) to the min value and the last label is adjusted to the max value.
    /// Default is false.
    /// </summary>
    public bool AdjustFirstAndLastLabelPositions
    {
        // Reads only AdjustFirstLabelPosition, while the setter writes both the first and last
        // label flags.
        get { return _allAxes[0].AdjustFirstLabelPosition; }

        set
        {
            foreach (var axes in _allAxes)
            {
                axes.AdjustFirstLabelPosition = value;
                axes.AdjustLastLabelPosition = value;
            }
        }
    }


    /// <summary>
    /// Creates a new AxesBoxNode with possibility to set a name and BitmapTextCreator.
    /// <para>
    /// If the BitmapTextCreator is not set to this method call this class creates a BitmapTextCreator for each axis label.
    /// </para>
    /// </summary>
    /// <param name="bitmapTextCreator">bitmapTextCreator (optional)</param>
    /// <param name="name">name (optional)</param>
    public AxesBoxNode(BitmapTextCreator? bitmapTextCreator, string? name = null)
        : base(name)
    {
        // Slots 0 to 5 hold XAxis1, XAxis2, YAxis1, YAxis2, ZAxis1 and ZAxis2; the public axis
        // properties and SetAxisDataRange index this layout. The second X and Y axes start hidden.
        if (bitmapTextCreator == null)
        {
            // Leave TitleBitmapTextCreator and LabelsBitmapTextCreator as null and they will be created in each axis node.
            _allAxes[0] = new AxisWithLabelsNode("", "XAxis1") { RightDirectionVector = new Vector3(0, 0, 1), IsRenderingOnRightSideOfAxis = true };
            _allAxes[1] = new AxisWithLabelsNode("", "XAxis2") { RightDirectionVector = new Vector3(0, 0, 1), IsRenderingOnRightSideOfAxis = false, Visibility = SceneNodeVisibility.Hidden };
            _allAxes[2] = new AxisWithLabelsNode("", "YAxis1") { IsRenderingOnRightSideOfAxis = true };
            _allAxes[3] = new AxisWithLabelsNode("", "YAxis2") { IsRenderingOnRightSideOfAxis = false, Visibility = SceneNodeVisibility.Hidden };
            _allAxes[4] = new AxisWithLabelsNode("", "ZAxis1") { IsRenderingOnRightSideOfAxis = false };
            _allAxes[5] = new AxisWithLabelsNode("", "ZAxis2") { IsRenderingOnRightSideOfAxis = true };
        }
        else
        {
            _allAxes[0] = new AxisWithLabelsNode(bitmapTextCreator, "", "XAxis1") { RightDirectionVector = new Vector3(0, 0, 1), IsRenderingOnRightSideOfAxis = true };
            _allAxes[1] = new AxisWithLabelsNode(bitmapTextCreator, "", "XAxis2") { RightDirectionVector = new Vector3(0, 0, 1), IsRenderingOnRightSideOfAxis = false, Visibility = SceneNodeVisibility.Hidden };
            _allAxes[2] = new AxisWithLabelsNode(bitmapTextCreator, "", "YAxis1") { IsRenderingOnRightSideOfAxis = true };
            _allAxes[3] = new AxisWithLabelsNode(bitmapTextCreator, "", "YAxis2") { IsRenderingOnRightSideOfAxis = false, Visibility = SceneNodeVisibility.Hidden };
            _allAxes[4] = new AxisWithLabelsNode(bitmapTextCreator, "", "ZAxis1") { IsRenderingOnRightSideOfAxis = false };
            _allAxes[5] = new AxisWithLabelsNode(bitmapTextCreator, "", "ZAxis2") { IsRenderingOnRightSideOfAxis = true };

            // Pass bitmapTextCreator to properties that also create bitmap (TitleBitmapTextCreator and LabelsBitmapTextCreator) to avoid recreating the bitmaps when this properties will be accessed in this class.
            _titleBitmapTextCreator = bitmapTextCreator;
            _labelsBitmapTextCreator = bitmapTextCreator;
        }


        // The initializer reads AxisLineThickness and AxisLineColor from _allAxes[0], so the axes
        // must exist before this point.
        _bottomRectangleLineNode = new RectangleNode(name: null)
        {
            PositionType = PositionTypes.TopLeft,
            LineThickness = AxisLineThickness,
            LineColor = AxisLineColor,
            WidthDirection = new Vector3(1, 0, 0),
            HeightDirection = new Vector3(0, 0, -1)
        };

        Add(_bottomRectangleLineNode);

        _wireBoxLinesNode = new MultiLineNode(Array.Empty<Vector3>(), isLineStrip: false, Colors.Black, 2.0f); // Pass Array.Empty<Vector3>(). Positions will be set in CreateWireBoxLinesNode
        _wireBoxLinesNode.Name = "AxesBoxNode-WireBox";

        Add(_wireBoxLinesNode);

        _backConnectionLinesNode = new MultiLineNode(Array.Empty<Vector3>(), isLineStrip: false, Colors.Gray, 1.0f); // Pass Array.Empty<Vector3>(). Positions will be set in UpdateBackConnectionLinesNode
        _backConnectionLinesNode.Name = "BackConnectionLines-WireBox";

        Add(_backConnectionLinesNode);

        foreach (var axisWithLabelsNode in _allAxes)
        {
            Add(axisWithLabelsNode);
        }

        // UpdateBoxPoints below writes into these arrays, so they are allocated first.
        _boxPoints = new Vector3[4];
        _boxBackPoints = new Vector3[4];
        _boxPoints2D = new Vector2[4];
        _axisDatas = new BoxEdge[4];
        for (var i = 0; i < 4; i++)
        {
            _axisDatas[i] = new BoxEdge();
        }

        _lastXYAxisDataPositions = new int[4];
        _touchedFaceIndexList = new List<int>(3);

        // There is no Scene and no camera yet, so the corners assume Y up and the axes stay
        // unplaced until a camera is set.
        UpdateBoxPoints();

        LockChildren();
    }

    /// <summary>
    /// Creates a new AxesBoxNode with a name.
    /// </summary>
    /// <param name="name">name (optional)</param>
    public AxesBoxNode(string? name = null)
        : this(null, name)
    {

    }


    /// <summary>
    /// Returns all 6 AxisWithLabelsBaseNode nodes.
    /// </summary>
    public AxisWithLabelsBaseNode[] GetAllAxes()
    {
        // Return new array instance so updates to the returned array will have no effect on this AxesBoxNode.
        return (AxisWithLabelsBaseNode[])_allAxes.Clone();
    }

    /// <summary>
    /// OnUpdate can be overridden to implement a custom update of this node.
    /// <para>
    /// Base OnUpdate method NEEDS to be called from the derived OnUpdate method.
    /// </para>
    /// <para>
    /// NOTE:
    /// <see cref="ModelNode.Update()"/> method can be used to call OnUpdate - it will also raise the
    ///  <see cref="ModelNode.Updating"/> and <see cref="ModelNode.Updated"/> events.
    /// </para>
    /// </summary>
    protected override void OnUpdate()
    {
        // The axes are placed before each one is updated, so they work from the current positions.
        // base.OnUpdate runs last.
        if (_camera == null || !IsVisible)
            return;

        SetActiveAxes(forceSetAxes: false);

        foreach (var axisWithLabelsNode in _allAxes)
        {
            axisWithLabelsNode.Update();
        }

        base.OnUpdate();
    }

    /// <summary>
    /// OnInitializeSceneResources can be overriden to initialize GPU resources (vertex/index buffers, textures, descriptor sets, command buffers, ...).
    /// <para>
    /// Note that the OnInitializeSceneResources method is called from a background thread.
    /// This enables preparing next frame (while current frame is rendering) resources in a background so that the rendering does not need to wait for their preparation.
    /// </para>
    /// <para>
    /// NOTE:
    /// Scene.InitializeSceneResources method should not be called from animation rendering thread (for example from SceneUpdating, CameraChanged or Rendering events)
    /// because it may cause recreation of resources that are currently been used for rendering the frame. You can use BeginInvoke, BeginInvokeOnRenderingThread, etc methods to call the InitializeSceneResources method from a background thread.
    /// </para>
    /// </summary>
    /// <param name="scene">scene</param>
    /// <param name="gpuDevice">gpuDevice</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        if (scene.GetCoordinateSystem() != CoordinateSystems.YUpRightHanded)
        {
            // Corners computed before the node joined a scene assumed Y up, so they are recomputed
            // for any other coordinate system.
            UpdateBoxPoints(); // Call UpdateBoxPoints again to set HeightDirection and Size of BottomRectangleLineNode based on the current coordinate system
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Sets the data range of the X, Y or Z axis (2 axis nodes).
    /// madpMaximumValue value will be rounded according to majorTicksStep so that the last label will be properly aligned.
    /// For example if minimumValue is -7, maximumValue is 38.4 and majorTicksStep is 10, then madpMaximumValue will be set to 40 ((((7 + 38.4) / 10) + 1) * 10)
    /// </summary>
    /// <param name="axis"></param>
    /// <param name="minimumValue"></param>
    /// <param name="maximumValue"></param>
    /// <param name="majorTicksStep"></param>
    /// <param name="minorTicksStep"></param>
    /// <param name="snapMaximumValueToMajorTicks">snapMaximumValueToMajorTicks</param>
    public void SetAxisDataRange(AxisTypes axis, float minimumValue, float maximumValue, float majorTicksStep, float minorTicksStep, bool snapMaximumValueToMajorTicks = true)
    {
        // AxisTypes X, Y and Z map to slots 0-1, 2-3 and 4-5 of _allAxes, e.g. ZAxis (2) gives 4
        // and 5, so the enum order has to match that layout.
        int axisIndex = (int)axis * 2;

        // Each axis type needs 2 AxisNodes (front and back)
        for (var i = axisIndex; i < axisIndex + 2; i++)
        {
            _allAxes[i].SetAxisDataRange(minimumValue, maximumValue, majorTicksStep, minorTicksStep, snapMaximumValueToMajorTicks);
        }

        // The tick values changed, so the connection lines are rebuilt; the wire box does not use
        // the range.
        UpdateBackConnectionLinesNode();
    }



    private void UpdateBoxPoints()
    {
        var centerPosition = CenterPosition;
        var size = Size;
        var halfWidth = new Vector3(size.X * 0.5f, 0, 0); // width direction is ot the right
        var halfHeight = new Vector3(0, size.Y * 0.5f, 0); // height direction is up
        var halfDepth = new Vector3(0, 0, size.Z * 0.5f); // depth (front) is towards the user


        Vector3 bottomCenter, topCenter;

        if (Scene != null)
        {
            var coordinateSystem = Scene.GetCoordinateSystem();

            _isZUpCoordinateSystem = coordinateSystem == CoordinateSystems.ZUpRightHanded || coordinateSystem == CoordinateSystems.ZUpLeftHanded;

            // With Z up the vertical axis is Z, so the offsets are swapped: the height comes from
            // Size.Z and the depth from Size.Y.
            if (_isZUpCoordinateSystem)
            {
                var temp = halfDepth;
                halfDepth = halfHeight;
                halfHeight = temp;
            }
        }
        else
        {
            // Without a Scene, Y up is assumed. OnInitializeSceneResources runs this method again
            // once the scene's coordinate system is known.
            _isZUpCoordinateSystem = false;
        }


        bottomCenter = centerPosition - halfHeight;
        topCenter = centerPosition + halfHeight;

        // Corners 0 and 1 lie on the +depth side and 2 and 3 on the -depth side, with 0 and 3 on
        // -X. _boxBackPoints uses the same indexes at topCenter, so _boxBackPoints[i] is the top
        // corner above _boxPoints[i].
        _boxPoints[0] = bottomCenter - halfWidth + halfDepth;
        _boxPoints[1] = bottomCenter + halfWidth + halfDepth;
        _boxPoints[2] = bottomCenter + halfWidth - halfDepth;
        _boxPoints[3] = bottomCenter - halfWidth - halfDepth;

        _boxBackPoints[0] = topCenter - halfWidth + halfDepth;
        _boxBackPoints[1] = topCenter + halfWidth + halfDepth;
        _boxBackPoints[2] = topCenter + halfWidth - halfDepth;
        _boxBackPoints[3] = topCenter - halfWidth - halfDepth;

        // We need to prepare the positions so that they will be in the order that is suited for axis lines (this is what the BoxEdge is for)
        for (var i = 0; i < 4; i++)
        {
            // Before reordering, edge i joins corners i and (i + 1) % 4. With Y up, center 0 and
            // size 100 the corners are 0 (-50,-50,50), 1 (50,-50,50), 2 (50,-50,-50) and 3
            // (-50,-50,-50). After the swaps below the edges are 0→1, 1→2, 3→2 and 0→3, so X edges
            // run toward larger X and the other edges toward smaller Z.
            var axisData = _axisDatas[i];

            // Each face has 4 points (0..3)
            axisData.StartCorner = i;         // First point index
            axisData.EndCorner = (i + 1) % 4;  // Second point index (if i = 3 then EndCorner = 0)

            var firstPoint = _boxPoints[axisData.StartCorner];
            var secondPoint = _boxPoints[axisData.EndCorner];
            var vectorBetweenPointsOnXzPlane = secondPoint - firstPoint;

            // An edge counts as along X when its X extent is larger than its Z extent. With a
            // nonzero Size.X this gives two edges along X and two not. If Size.X is 0, no edge
            // counts as along X.
            axisData.isAlongXAxis = MathF.Abs(vectorBetweenPointsOnXzPlane.X) > MathF.Abs(vectorBetweenPointsOnXzPlane.Z);

            // Determine order:
            if (axisData.isAlongXAxis) // The first vector goes along X axis
            {
                // when vectorBetweenPointsOnXzPlane.X is negative swap the sequence of points
                // to have the same order on all axis so that the same labels are visible on the same sides of the box axes for all axis
                if (secondPoint.X < firstPoint.X)
                {
                    (axisData.EndCorner, axisData.StartCorner) = (axisData.StartCorner, axisData.EndCorner);
                }
            }
            else // The first vector goes along Z axis
            {
                // when vectorBetweenPointsOnXzPlane.Z is positive swap the sequence of points
                // to have the same order on all axis so that the same labels are visible on the same sides of the box axes for all axis
                if (secondPoint.Z > firstPoint.Z)
                {
                    (axisData.StartCorner, axisData.EndCorner) = (axisData.EndCorner, axisData.StartCorner);
                }
            }


            _axisDatas[i] = axisData; // Update also in the current array
        }
        

        _bottomRectangleLineNode!.Position = _boxPoints[3];

        // With Z up the floor is the XY plane, so the rectangle spans Size.X by Size.Y and its
        // height runs along -Y instead of -Z.
        if (_isZUpCoordinateSystem)
        {
            _bottomRectangleLineNode!.Size = new Vector2(size.X, size.Y);
            _bottomRectangleLineNode!.HeightDirection = new Vector3(0, -1, 0);
        }
        else
        {
            _bottomRectangleLineNode!.Size = new Vector2(size.X, size.Z);
            _bottomRectangleLineNode!.HeightDirection = new Vector3(0, 0, -1);
        }

        
        // forceSetAxes is needed here because the corners moved while the edge order may not have
        // changed, and the order check in SetActiveAxes would otherwise skip placing the axes.
        // Without visibility or a camera, the new corners are picked up by the next SetActiveAxes.
        if (IsVisible && _camera != null)
            SetActiveAxes(forceSetAxes: true);   // Force setting all 6 axes to adapt to the new size
    }

    // This method returns the index of the point of the XZ face that is closest to the camera.
    // The returned point index can be 0, 1, 2 or 3.
    private int GetIndexOfPointCloserThenOtherXZPoints()
    {
        if (_camera == null)
            return 0;

        var cameraPosition = _camera.GetCameraPosition();

        var resultIndex = 0;
        var minDistanceSquared = float.MaxValue;

        for (var i = 0; i < 4; i++)
        {
            // A squared distance is enough for ranking. Ties keep the lower index.
            var distanceSquared = (cameraPosition - _boxPoints[i]).LengthSquared();

            if (distanceSquared < minDistanceSquared)
            {
                minDistanceSquared = distanceSquared;
                resultIndex = i;
            }
        }

        return resultIndex;
    }
    
    /// <summary>
    /// Converts the _boxPoints 3D coordinates to 2D and sets them to _boxPoints2d.
    /// </summary>
    private void GetBoxPointsIn2D()
    {
        if (_camera == null)
            return;

        var sceneView = _camera.SceneView;

        // Leaves _boxPoints2D unchanged when there is no SceneView.
        sceneView?.Points3DTo2D(_boxPoints, _boxPoints2D);
    }
    
    /// <summary>
    /// Updates which of the 2 axis are visible based on the _axisShowingStrategy
    /// </summary>
    /// <param name="forceSetAxes">forceSetAxes</param>
    private void SetActiveAxes(bool forceSetAxes = false)
    {
        // This runs before the early returns below, so the label direction of the Z axes follows
        // the camera even when the axis positions stay unchanged.
        UpdateAxisTextDirectionsIfNeeded();

        // _lastAxisShowingStrategy starts at its default, None, while the default strategy is
        // FrontFacingPlanes, so the first call is always forced.
        var axisShowingStrategy = AxisShowingStrategy;

        forceSetAxes |= axisShowingStrategy != _lastAxisShowingStrategy; // When axisShowingStrategy changes always force setting the needed axis values

        // With None the axes keep their last positions. Only the call right after switching to
        // None gets past this point, and it still refreshes the label sides, the wire box and the
        // connection lines.
        if (axisShowingStrategy == AxisShowingStrategies.None && !forceSetAxes)
            return;

        Vector3 cameraPosition;

        if (_camera != null)
        {
            cameraPosition = _camera.GetCameraPosition();
        }
        else
        {
            // When camera is not set, set SetActiveAxes to Z axes.
            // When the Camera will be set later, then ConnectCameraEventHandler will be called
            // which will call OnCameraChanged and SetActiveAxes methods.
            cameraPosition = new Vector3(0, 0, _size.Z * 2);

            // The fallback position lies on +Z at twice the box depth, e.g. Size.Z 100 gives (0,
            // 0, 200), measured from the origin and not from CenterPosition. The warning is
            // written once per node because the flag is never cleared.
            if (!_isFirstUpdateCameraError)
            {
                Log.Warn?.Write("Telrabex.SharpEngine.SceneNodes.AxisBoxNode", "Camera is null, using default position. The labels may not be automatically updated when the camera is changed.");
                _isFirstUpdateCameraError = true;
            }
        }


        // Projected corners must be current before the Leftmost/Rightmost branch compares their
        // screen X. Without a camera or a SceneView, _boxPoints2D keeps its previous values, which
        // are zeros at first.
        GetBoxPointsIn2D();

        // Without a camera this is 0.
        var closestPointIndex = GetIndexOfPointCloserThenOtherXZPoints();

        if (axisShowingStrategy == AxisShowingStrategies.FrontFacingPlanes)
        {
            for (var i = 0; i < 4; i++)
            {
                var firstPoint  = _boxPoints[_axisDatas[i].StartCorner];
                var secondPoint = _boxPoints[_axisDatas[i].EndCorner];

                var betweenPoints = new Vector3((firstPoint.X + secondPoint.X) * 0.5f, 
                                                (firstPoint.Y + secondPoint.Y) * 0.5f, 
                                                (firstPoint.Z + secondPoint.Z) * 0.5f);

                // Each edge is ranked by the distance from the camera to its midpoint.
                _axisDatas[i].distanceSquared = (cameraPosition - betweenPoints).LengthSquared();
            }
            
            // Array.Sort reorders _axisDatas in place, nearest edge first, so a slot then means
            // "nth nearest edge" rather than a fixed side until UpdateBoxPoints rewrites the
            // corners. Code that needs a particular edge therefore looks it up by its corners with
            // FindEdgeIndex. Array.Sort is not stable, so edges at equal distance may come out in
            // either order.
            Array.Sort(_axisDatas, BoxEdge.CompareByDistance);

            // Check if the positions did not change - if they did not change then return
            if (!forceSetAxes)
            {
                var hasSameLastXYAxisDatas = true;
                for (var i = 0; i < 4; i++)
                {
                    // The MinCornerIndex of each edge, in sorted order, is used as a signature of
                    // that order. An unchanged signature means the same edges are nearest, so the
                    // axes are left where they are. The values come from 0, 1 and 2 and are never
                    // all zero, so the zero-filled initial array never matches.
                    if (_lastXYAxisDataPositions[i] != _axisDatas[i].MinCornerIndex)
                    {
                        hasSameLastXYAxisDatas = false;
                        break;
                    }
                }

                if (hasSameLastXYAxisDatas)
                    return;
            }


            for (var i = 0; i < 4; i++)
            {
                _lastXYAxisDataPositions[i] = _axisDatas[i].MinCornerIndex;
            }

            // Get the closer and the farther edge along X axis and along the other horizontal axis (edges are sorted by distance to camera)
            var xAxisEdgeIndex1 = _axisDatas[0].isAlongXAxis ? 0 : 1;
            var xAxisEdgeIndex2 = _axisDatas[2].isAlongXAxis ? 2 : 3;
            var yAxisEdgeIndex1 = _axisDatas[0].isAlongXAxis ? 1 : 0;
            var yAxisEdgeIndex2 = _axisDatas[2].isAlongXAxis ? 3 : 2;

            // X axes
            XAxis1.AxisStartPosition = _boxPoints[_axisDatas[xAxisEdgeIndex1].StartCorner];
            XAxis1.AxisEndPosition = _boxPoints[_axisDatas[xAxisEdgeIndex1].EndCorner];

            XAxis2.AxisStartPosition = _boxBackPoints[_axisDatas[xAxisEdgeIndex2].StartCorner];
            XAxis2.AxisEndPosition = _boxBackPoints[_axisDatas[xAxisEdgeIndex2].EndCorner];
            
            // Y axes
            YAxis1.AxisStartPosition = _boxPoints[_axisDatas[yAxisEdgeIndex1].StartCorner];
            YAxis1.AxisEndPosition = _boxPoints[_axisDatas[yAxisEdgeIndex1].EndCorner];
            
            YAxis2.AxisStartPosition = _boxBackPoints[_axisDatas[yAxisEdgeIndex2].StartCorner];
            YAxis2.AxisEndPosition = _boxBackPoints[_axisDatas[yAxisEdgeIndex2].EndCorner];

            // Z axes
            _activeZAxis1 = (closestPointIndex + 3) % 4;
            _activeZAxis2 = (closestPointIndex + 1) % 4;

            ZAxis1.AxisStartPosition = _boxPoints[_activeZAxis1];
            ZAxis1.AxisEndPosition = _boxBackPoints[_activeZAxis1];

            ZAxis2.AxisStartPosition = _boxPoints[_activeZAxis2];
            ZAxis2.AxisEndPosition = _boxBackPoints[_activeZAxis2];

            
            // Only a forced pass resets Z visibility, and only for an axis whose visibility was
            // not set through IsZAxis1Visible or IsZAxis2Visible.
            if (forceSetAxes)
            {
                if (!_isZAxis1VisibilityChanged)
                    ZAxis1.Visibility = SceneNodeVisibility.Visible;

                if (!_isZAxis2VisibilityChanged)
                    ZAxis2.Visibility = SceneNodeVisibility.Visible;
            }

            
            // These are sorted slots 2 and 3, the two farthest edges. The wire box and the Z
            // connection lines are drawn over these two edges.
            _touchedFaceIndexList!.Clear();
            _touchedFaceIndexList.Add(2);
            _touchedFaceIndexList.Add(3);
        }
        else if (axisShowingStrategy == AxisShowingStrategies.LeftmostAxis || axisShowingStrategy == AxisShowingStrategies.RightmostAxis)
        {
            // Find leftmost and rightmost corner

            float minX = _boxPoints2D[0].X;
            var minIndex = 0;
            float maxX = minX;
            var maxIndex = 0;

            // Corners are compared by projected screen X; on equal X the lower index wins.
            for (int i = 1; i < 4; i++)
            {
                var pos = _boxPoints2D[i].X;

                if (pos < minX)
                {
                    minX = pos;
                    minIndex = i;
                }

                if (pos > maxX)
                {
                    maxX = pos;
                    maxIndex = i;
                }
            }


            // Leftmost checks only the leftmost corner and Rightmost only the rightmost. A
            // strategy switch always forces, so a value that FrontFacingPlanes left in
            // _activeZAxis1 or _activeZAxis2 is never compared here.
            if (!forceSetAxes)
            {
                // If the leftmost (or rightmost) corner didn't change, we don't need to update axis.
                if ((axisShowingStrategy == AxisShowingStrategies.LeftmostAxis && minIndex == _activeZAxis1) ||
                    (axisShowingStrategy == AxisShowingStrategies.RightmostAxis && maxIndex == _activeZAxis2))
                    return;
            }

            // Both Z axes are moved; the one this strategy does not use is hidden only on a forced
            // pass.
            _activeZAxis1 = minIndex;
            _activeZAxis2 = maxIndex;

            ZAxis1.AxisStartPosition = _boxPoints[_activeZAxis1];
            ZAxis1.AxisEndPosition = _boxBackPoints[_activeZAxis1];

            ZAxis2.AxisStartPosition = _boxPoints[_activeZAxis2];
            ZAxis2.AxisEndPosition = _boxBackPoints[_activeZAxis2];

            int firstEdgeIndex, secondEdgeIndex;

            if (axisShowingStrategy == AxisShowingStrategies.LeftmostAxis)
            {
                if (forceSetAxes)
                {
                    if (!_isZAxis1VisibilityChanged)
                        ZAxis1.Visibility = SceneNodeVisibility.Visible;

                    if (!_isZAxis2VisibilityChanged)
                        ZAxis2.Visibility = SceneNodeVisibility.Hidden;
                }

                // Get the 2 edges that follow the leftmost corner
                var cornerIndex = minIndex;
                // Walking forward from the leftmost corner, e.g. leftmost corner 3 gives edges 3-0
                // and 0-1.
                var nextCornerIndex = (minIndex + 1) % 4;
                // Edges are found by their pair of corners because sorting and the start/end swaps
                // leave no fixed slot per edge. Every pair of adjacent corners is present in
                // _axisDatas, so these calls never return -1.
                firstEdgeIndex = BoxEdge.FindEdgeIndex(_axisDatas, cornerIndex, nextCornerIndex);

                cornerIndex = nextCornerIndex;
                nextCornerIndex = (cornerIndex + 1) % 4;
                secondEdgeIndex = BoxEdge.FindEdgeIndex(_axisDatas, cornerIndex, nextCornerIndex);
            }
            else
            {
                if (forceSetAxes)
                {
                    if (!_isZAxis1VisibilityChanged)
                        ZAxis1.Visibility = SceneNodeVisibility.Hidden;

                    if (!_isZAxis2VisibilityChanged)
                        ZAxis2.Visibility = SceneNodeVisibility.Visible;
                }

                // Get the 2 edges that precede the rightmost corner
                var cornerIndex = maxIndex;
                // Mirror of the leftmost case, walking back from the rightmost corner; e.g.
                // rightmost corner 1 gives edges 1-0 and 0-3.
                var previousCornerIndex = (maxIndex + 3) % 4;
                firstEdgeIndex = BoxEdge.FindEdgeIndex(_axisDatas, cornerIndex, previousCornerIndex);

                cornerIndex = previousCornerIndex;
                previousCornerIndex = (cornerIndex + 3) % 4;
                secondEdgeIndex = BoxEdge.FindEdgeIndex(_axisDatas, cornerIndex, previousCornerIndex);
            }


            int xAxisEdgeIndex, yAxisEdgeIndex;
            // The two edges meeting at a corner are one along X and one not; this decides which
            // carries the X axis.
            if (_axisDatas[firstEdgeIndex].isAlongXAxis)
            {
                xAxisEdgeIndex = firstEdgeIndex;
                yAxisEdgeIndex = secondEdgeIndex;
            }
            else
            {
                xAxisEdgeIndex = secondEdgeIndex;
                yAxisEdgeIndex = firstEdgeIndex;
            }


            // X axes

            XAxis1.AxisStartPosition = _boxPoints[_axisDatas[xAxisEdgeIndex].StartCorner];
            XAxis1.AxisEndPosition = _boxPoints[_axisDatas[xAxisEdgeIndex].EndCorner];

            // The back X axis sits on the top edge opposite the front one, found as the other edge
            // with the same isAlongXAxis value. From here on xAxisEdgeIndex holds that opposite
            // edge.
            xAxisEdgeIndex = BoxEdge.FindOppositeEdge(_axisDatas, xAxisEdgeIndex);

            XAxis2.AxisStartPosition = _boxBackPoints[_axisDatas[xAxisEdgeIndex].StartCorner];
            XAxis2.AxisEndPosition = _boxBackPoints[_axisDatas[xAxisEdgeIndex].EndCorner];


            // Y axes

            YAxis1.AxisStartPosition = _boxPoints[_axisDatas[yAxisEdgeIndex].StartCorner];
            YAxis1.AxisEndPosition = _boxPoints[_axisDatas[yAxisEdgeIndex].EndCorner];

            yAxisEdgeIndex = BoxEdge.FindOppositeEdge(_axisDatas, yAxisEdgeIndex);

            YAxis2.AxisStartPosition = _boxBackPoints[_axisDatas[yAxisEdgeIndex].StartCorner];
            YAxis2.AxisEndPosition = _boxBackPoints[_axisDatas[yAxisEdgeIndex].EndCorner];


            // The touched edges here are the opposite edges, those whose top copies carry XAxis2
            // and YAxis2. The wire box and the Z connection lines follow them, as in
            // FrontFacingPlanes.
            _touchedFaceIndexList!.Clear();
            _touchedFaceIndexList.Add(xAxisEdgeIndex);
            _touchedFaceIndexList.Add(yAxisEdgeIndex);
        }


        // Update which labels are rednered on right side

        UpdateIsRenderingOnRightSideOfAxis();
        UpdateAxisTextDirectionsIfNeeded();

        // Update also the wire box and connection lines to match the selected axis
        CreateWireBoxLinesNode();
        UpdateBackConnectionLinesNode();

        _lastAxisShowingStrategy = axisShowingStrategy;
    }

    /// <summary>
    /// Labels go on the side of each axis that points away from CenterPosition along its
    /// RightDirectionVector. With center 0 and size 100, XAxis1 on the front edge (midpoint z = 50)
    /// with RightDirectionVector +Z gives dot 50, so the labels go on the right side. On the back
    /// edge (z = -50) the sign flips. A dot of exactly 0 counts as the right side.
    /// </summary>
    private void UpdateIsRenderingOnRightSideOfAxis()
    {
        var axisCenterPosition = CenterPosition;

        foreach (var axis in _allAxes)
        {
            var firstPoint   = axis.AxisStartPosition;
            var secondPoint  = axis.AxisEndPosition;
            var betweenPoint = new Vector3((firstPoint.X + secondPoint.X) * 0.5f, (firstPoint.Y + secondPoint.Y) * 0.5f, (firstPoint.Z + secondPoint.Z) * 0.5f);

            var dot = Vector3.Dot(betweenPoint - axisCenterPosition, axis.RightDirectionVector);

            axis.IsRenderingOnRightSideOfAxis = dot >= 0;
        }
    }

    private void UpdateAxisTextDirectionsIfNeeded()
    {
        // Picks the horizontal direction along which Z axis labels are offset. Without a camera
        // the current direction stays.
        if (_camera == null)
            return;


        var cameraLookDirection = _camera.GetLookDirection();

        var xDir = new Vector3(1, 0, 0); // positive X direction
        // In Z up the second horizontal direction is Y.
        var zDir = _isZUpCoordinateSystem ? new Vector3(0, 1, 0) : new Vector3(0, 0, 1);  // positive Z direction (or Y direction for Z up coordinate system)

        var xDot = Vector3.Dot(xDir, cameraLookDirection); // The dot is needed only to find out which vector faces the camera
        var zDot = Vector3.Dot(zDir, cameraLookDirection); // The dot is needed only to find out which vector faces the camera

        // The direction less aligned with the view wins, and on a tie X is used. The side flags
        // are recomputed only when the direction actually changes.
        if (Math.Abs(zDot) < Math.Abs(xDot)) // if Z does not face the camera then use Z direction vector as RightDirectionVector for text
        {
            if (ZAxis1.RightDirectionVector != zDir)
            {
                ZAxis1.RightDirectionVector = zDir;
                ZAxis2.RightDirectionVector = zDir;

                UpdateIsRenderingOnRightSideOfAxis();
            }
        }
        else if (ZAxis1.RightDirectionVector != xDir)
        {
            ZAxis1.RightDirectionVector = xDir;
            ZAxis2.RightDirectionVector = xDir;

            UpdateIsRenderingOnRightSideOfAxis();
        }
    }

    private void CreateWireBoxLinesNode()
    {
        var wireBoxPositions = _wireBoxPositions;
        wireBoxPositions.Clear();

        // Fully closed means the top edge i→i+1 and the vertical edge at corner i for each corner:
        // 4 × 4 = 16 positions, taken as 8 segments because the node is not a strip. Bottom edges
        // are not added here; BottomRectangleLineNode draws them.
        if (IsWireBoxFullyClosed)
        {
            for (var i = 0; i < 4; i++)
            {
                wireBoxPositions.Add(_boxBackPoints[i]);
                wireBoxPositions.Add(_boxBackPoints[(i + 1) % 4]);
                wireBoxPositions.Add(_boxPoints[i]);
                wireBoxPositions.Add(_boxBackPoints[i]);
            }
        }
        else
        {
            // The axes are of different order - the smaller point can be first for some axis and as the last point for other axis.

            var isPointProcessed = new bool[4];

            // Otherwise only the top edges above the touched edges are drawn, plus the vertical
            // edges at their corners, with a shared corner added once. For example, two top edges
            // sharing a corner give 4 + 3 × 2 = 10 positions. Until SetActiveAxes fills
            // _touchedFaceIndexList it is empty and the wire box has no positions.
            for (var i = 0; i < _touchedFaceIndexList!.Count; i++)
            {
                var axisIndex = _touchedFaceIndexList[i];
                
                var index = _axisDatas[axisIndex].StartCorner;
                var secondIndex = _axisDatas[axisIndex].EndCorner;

                // Add BackPoints
                wireBoxPositions.Add(_boxBackPoints[index]);
                wireBoxPositions.Add(_boxBackPoints[secondIndex]);

                if (!isPointProcessed[index])
                {
                    // Add front lines (positions)
                    wireBoxPositions.Add(_boxPoints[index]);
                    wireBoxPositions.Add(_boxBackPoints[index]);

                    isPointProcessed[index] = true;
                }

                if (!isPointProcessed[secondIndex])
                {
                    // Add front lines (positions)
                    wireBoxPositions.Add(_boxPoints[secondIndex]);
                    wireBoxPositions.Add(_boxBackPoints[secondIndex]);

                    isPointProcessed[secondIndex] = true;
                }
            }
        }

        if (WireBoxLinesNode!.Positions != null && WireBoxLinesNode!.Positions.Length == wireBoxPositions.Count)
        {
            // If new array is the same length then just set the value to current array (for better performance)
            wireBoxPositions.CopyTo(WireBoxLinesNode!.Positions);
            WireBoxLinesNode!.UpdatePositions(); // Call UpdatePositions to update the vertex buffer
        }
        else
        {
            // When the number of positions is different to current array, create a new array
            WireBoxLinesNode!.Positions = wireBoxPositions.ToArray();
        }
    }

    /// <summary>
    /// Rebuilt from scratch on every call. The X and Y lines depend on ShowBottomConnectionLines
    /// and ShowBackConnectionLines; the Z lines do not.
    /// </summary>
    private void UpdateBackConnectionLinesNode()
    {
        var multiLinePositions = _multiLinePositions;
        multiLinePositions.Clear();

        if (ShowXAxisConnectionLines)
        {
            GetTickPositions(XAxis1, XAxis2, ShowBottomConnectionLines, ShowBackConnectionLines, multiLinePositions);
        }

        if (ShowYAxisConnectionLines)
        {
            GetTickPositions(YAxis1, YAxis2, ShowBottomConnectionLines, ShowBackConnectionLines, multiLinePositions);
        }

        if (ShowZAxisConnectionLines)
        {
            // Each interior major tick of ZAxis1 lifts the touched bottom edges by that tick's
            // fraction of the vertical axis. For example, range 0 to a used maximum of 40 with
            // tick 10 gives 0.25, a quarter of the way up. ZAxis1's range and length stand for
            // both Z axes.
            var startPosition = ZAxis1.AxisStartPosition;
            var vector = ZAxis1.AxisEndPosition - startPosition;

            var minValue = Math.Min(ZAxis1.MinimumValue, ZAxis1.MaximumValue);
            var totalRange = ZAxis1.GetUsedMaximumValue() - minValue;
            var tickValues = ZAxis1.GetMajorTickValues();

            foreach (var tickValue in tickValues)
            {
                var scaledValue = (tickValue - minValue) / totalRange; // Value from 0 to 1

                // End ticks are skipped because those lines would lie on the bottom or top edges
                // of the box.
                if (MathUtils.IsZero(scaledValue) || MathUtils.IsOne(scaledValue))
                    continue;

                var scaledVector = scaledValue * vector;

                for (var i = 0; i < _touchedFaceIndexList!.Count; i++)
                {
                    var axisIndex = _touchedFaceIndexList[i];

                    var index = _axisDatas[axisIndex].StartCorner;
                    var secondIndex = _axisDatas[axisIndex].EndCorner;

                    var firstPoint = _boxPoints[index] + scaledVector;
                    var secondPoint = _boxPoints[secondIndex] + scaledVector;

                    multiLinePositions.Add(firstPoint);
                    multiLinePositions.Add(secondPoint);
                }
            }
        }


        if (BackConnectionLinesNode!.Positions != null && BackConnectionLinesNode!.Positions.Length == multiLinePositions.Count)
        {
            // If new array is the same length then just set the value to current array (for better performance)
            multiLinePositions.CopyTo(BackConnectionLinesNode!.Positions);
            BackConnectionLinesNode!.UpdatePositions(); // Call UpdatePositions to update the vertex buffer
        }
        else
        {
            // When the number of positions is different to current array, create a new array
            BackConnectionLinesNode!.Positions = multiLinePositions.ToArray();
        }
    }

    /// <summary>
    /// Appends one axis pair's connection lines to lineVerticesList as start/end pairs. Nothing is
    /// added when both flags are false.
    /// </summary>
    private void GetTickPositions(AxisWithLabelsBaseNode axis1, AxisWithLabelsBaseNode axis2, bool showBottomConnectionLines, bool showBackConnectionLines, List<Vector3> lineVerticesList)
    {
        var axis1StartPosition = axis1.AxisStartPosition;
        var axis2StartPosition = axis2.AxisStartPosition;


        Vector3 bottomPosition;

        // With Y up, XAxis1 starting at (-50,-50,50) and XAxis2 at (-50,50,-50) share X, so
        // bottomPosition is (-50,-50,-50), on the floor below XAxis2's start. For the Y axes the
        // starts differ in X, so X is taken from axis2 instead. The height always comes from
        // axis1.
        if (MathUtils.IsSame(axis1StartPosition.X, axis2StartPosition.X))
            bottomPosition = new Vector3(axis1StartPosition.X, axis1StartPosition.Y, axis2StartPosition.Z);
        else
            bottomPosition = new Vector3(axis2StartPosition.X, axis1StartPosition.Y, axis1StartPosition.Z);

        var vector = axis1.AxisEndPosition - axis1StartPosition;

        var axis1MajorTickValues = axis1.GetMajorTickValues();

        // The smaller of the two values is the start, so a reversed range still measures from its
        // lower bound.
        var minValue = Math.Min(axis1.MinimumValue, axis1.MaximumValue);
        var totalRange = axis1.GetUsedMaximumValue() - minValue;

        for (var i = 0; i < axis1MajorTickValues.Length; i++)
        {
            var tickValue = axis1MajorTickValues[i];
            var scaledValue = (tickValue - minValue) / totalRange; // Value from 0 to 1

            // End ticks are skipped for the same reason as the Z lines.
            if (MathUtils.IsZero(scaledValue) || MathUtils.IsOne(scaledValue))
                continue;

            var scaledVector = scaledValue * vector;

            // Each tick gives up to two segments: one across the floor from axis1 to the point
            // below axis2 (bottom line), then one from there up to axis2 (back line).
            var axis1Position = axis1StartPosition + scaledVector;
            var axis1BottomPosition = bottomPosition + scaledVector;
            var axis2Position = axis2StartPosition + scaledVector;

            // Line to first vertice
            if (showBottomConnectionLines)
            {
                lineVerticesList.Add(axis1Position);
                lineVerticesList.Add(axis1BottomPosition);
            }

            // Horizontal line that connects each labelled line
            if (showBackConnectionLines)
            {
                lineVerticesList.Add(axis1BottomPosition);
                lineVerticesList.Add(axis2Position);
            }
        }
    }
    
    /// <summary>
    /// Updates the IsRenderingOnRightSideOfAxis for all AxisWithLabelsNode (based on the assigned Camera)
    /// </summary>
    public void UpdateTextDirections()
    {
        foreach (var axisWithLabelsNode in _allAxes)
        {
            axisWithLabelsNode.UpdateTextDirections();
        }
    }

    /// <summary>
    /// Updates the IsRenderingOnRightSideOfAxis for all AxisWithLabelsNode
    /// </summary>
    /// <param name="camera">camera</param>
    /// <exception cref="ArgumentException">ArgumentException</exception>
    public void UpdateTextDirections(ICamera camera)
    {
        ArgumentNullException.ThrowIfNull(camera);

        if (_camera != null && _camera != camera)
            throw new ArgumentException("Cannot call UpdateTextDirections with a camera that is different to the camera that is assigned to the Camera property.");

        foreach (var axisWithLabelsNode in _allAxes)
        {
            axisWithLabelsNode.UpdateTextDirections(camera);
        }
    }
    
    /// <summary>
    /// Adds or removes the OnCameraChanged event handler depending on IsAutomaticallySubscribedToCameraChanges property.
    /// </summary>
    private void ConnectCameraEventHandler()
    {
        var newCamera = _camera;

        // When the same camera is kept with automatic subscription off, nothing changes. In every
        // other case the old handler is removed before a new one can be attached.
        if (_lastCamera != null)
        {
            if (_lastCamera == newCamera && !_isAutomaticallySubscribedToCameraChanges)
                return;

            DisconnectCameraEventHandler();
        }


        // Always assign Camera to each inner node
        foreach (var axisWithLabelsNode in _allAxes)
        {
            axisWithLabelsNode.Camera = newCamera;
        }


        if (newCamera != null && _isAutomaticallySubscribedToCameraChanges)
        {
            newCamera.CameraChanged += OnCameraChanged;

            // _lastCamera is set only when the handler was added, so DisconnectCameraEventHandler
            // removes only a handler that exists.
            _lastCamera = newCamera;


            if (IsVisible && Scene != null)
                Update();
        }
    }

    /// <summary>
    /// Removes the OnCameraChanged event handler.
    /// </summary>
    private void DisconnectCameraEventHandler()
    {
        if (_lastCamera == null)
            return;
        
        _lastCamera.CameraChanged -= OnCameraChanged;
        _lastCamera = null;
    }

    private void OnCameraChanged(object? sender, EventArgs eventArgs)
    {
        // Automatically update displayed values when camera changes
        if (IsVisible && Scene != null)
            Update();
    }



    /// <summary>
    /// Called when a property is changed that has influence to the back and bottom connection lines.
    /// </summary>
    protected void OnConnectionLinesPropertyChanged()
    {
        GetBoxPointsIn2D();
        UpdateBackConnectionLinesNode();
    }


    /// <summary>
    /// Disposes the resources used by this node.
    /// </summary>
    /// <param name="disposing">true if we are disposing (false if we are finalizing)</param>
    protected override void Dispose(bool disposing)
    {
        // Note: there is no need to check: if (IsDisposed) return; - this is check in base.Dispose method

        if (!disposing)
            return;

        DisconnectCameraEventHandler();

        foreach (var axisWithLabelsNode in _allAxes)
        {
            // Axes already disposed elsewhere are skipped, so none is disposed twice.
            if (!axisWithLabelsNode.IsDisposed)
                axisWithLabelsNode.Dispose();
        }

        base.Dispose(disposing);
    }


    /// <summary>
    /// One edge of the bottom face, given as two corner indexes into _boxPoints (the same indexes
    /// address the top face in _boxBackPoints), plus its last distance to the camera. Being a
    /// class, its instances are shared references that Array.Sort rearranges within _axisDatas.
    /// </summary>
    private class BoxEdge
    {
        public int StartCorner;
        public int EndCorner;

        // Determines if StartCorner and EndCorner are on a line along the X axis
        public bool isAlongXAxis;

        public float distanceSquared;

        public int MinCornerIndex
        {
            // Independent of direction, so it is the same whether or not the corners were swapped.
            get { return Math.Min(StartCorner, EndCorner); }
        }


        // Checks if a and b equals to StartCorner and EndCorner values
        public bool MatchesCorners(int a, int b)
        {
            // Direction is ignored because UpdateBoxPoints may have swapped StartCorner and
            // EndCorner.
            return (StartCorner == a && EndCorner == b) ||
                   (StartCorner == b && EndCorner == a);
        }

        // Sorts by distanceSquared values
        public static int CompareByDistance(BoxEdge a, BoxEdge b)
        {
            // Ascending order, nearest edge first.
            if (a.distanceSquared < b.distanceSquared)
                return -1;

            if (a.distanceSquared > b.distanceSquared)
                return 1;

            return 0;
        }

        // Finds BoxEdge object where StartCorner and EndCorner values are a and b
        // else return -1.
        public static int FindEdgeIndex(BoxEdge[] array, int a, int b)
        {
            for (var i = 0; i < array.Length; i++)
            {
                if (array[i].MatchesCorners(a, b))
                    return i;
            }

            return -1;
        }

        // Finds other BoxEdge object to edgeIndex which has same isAlongXAxis value.
        // else return -1.
        public static int FindOppositeEdge(BoxEdge[] array, int edgeIndex)
        {
            // With two edges along X and two not, this yields the parallel edge on the other side.
            // It returns -1 only when no other edge has the same flag.
            var isAlongXAxis = array[edgeIndex].isAlongXAxis;

            for (var i = 0; i < array.Length; i++)
            {
                if (i != edgeIndex)
                {
                    if (array[i].isAlongXAxis == isAlongXAxis)
                        return i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Defines values that are used to determine which of the 3 axis lines and 2 axis labels per line are rendered.
    /// </summary>
    public enum AxisShowingStrategies
    {
        /// <summary>
        /// AxisShowingStrategy is set to None. 
        /// </summary>
        None,

        /// <summary>
        /// Axis that are closer to camera are rendered - this is the default strategy.
        /// </summary>
        FrontFacingPlanes,

        /// <summary>
        /// Axes closer to the leftmost corner in screen space are rendered.
        /// </summary>
        LeftmostAxis,

        /// <summary>
        /// Axes closer to the rightmost corner in screen space are rendered.
        /// </summary>
        RightmostAxis,
    }

    /// <summary>
    /// Defines the values for axis, used in <see cref="AxesBoxNode.SetAxisDataRange"/> method.
    /// </summary>
    public enum AxisTypes
    {
        /// <summary>
        /// X axis.
        /// </summary>
        XAxis,

        /// <summary>
        /// Y axis.
        /// </summary>
        YAxis,

        /// <summary>
        /// Z axis.
        /// </summary>
        ZAxis,
    }
}
