using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// ModelScalar is a helper class to interactively scale 3D model
/// </summary>
public class ModelScalar : IDisposable
{
    private readonly ManualInputEventsManager _inputEventsManager;

    private ScaleHandle _xAxisBoxData;
    private ScaleHandle _yAxisBoxData;
    private ScaleHandle _zAxisBoxData;
    private ScaleHandle _centerBoxData;
    private ScaleHandle[] _allBoxData;

    private StandardTransform _modelScalarTransform;
    private StandardTransform? _boxesTransform; // not null only if there is a rotation applied

    private readonly ModelScaledEventArgs _modelScaledEventArgs = new ModelScaledEventArgs(Vector3.One); // created only once and reused

    private BoundingBox _modelScalarGroupNodeUsedBoundingBox; // BB of model scalar boxes used to calculate the cached screen bounding box
    private int _usedCameraVersion; // camera.Version that was used to calculate the cached screen bounding box
    private IntSize _usedSize; // Width and Height of the SceneView

    private Vector2 _cachedScreen2DBoundingBoxMin; // cached 2D screen bounding box of 3D BB of all model scalar boxes
    private Vector2 _cachedScreen2DBoundingBoxMax; // cached 2D screen bounding box of 3D BB of all model scalar boxes

    private ScaleHandle? _currentMouseMoveBoxData; // Box that is currenly under mouse move
    private bool _isScaling; // if we are in in scaling mode

    private Vector3 _scaleFactors; // holds the current ScaleFactors of the scaled model

    private readonly Vector3 _xAxisVector;
    private readonly Vector3 _yAxisVector;
    private readonly Vector3 _zAxisVector;

    private float _axesLength = 50f;
    private float _innerBoxWidth = 4f;
    private float _outerBoxWidth = 12f;
    private float _centerBoxWidth = 18f;
    private Vector2 _centerBoxScaleScreenDirection = new Vector2(0f, -1f);
    private bool _isEnabled = true;
    private RenderingLayer? _customRenderingLayer;


    /// <summary>
    /// Default X, Y and Z axis vectors.
    /// </summary>
    public static Vector3 DefaultXAxis = new Vector3(1, 0, 0);
    /// <inheritdoc cref="DefaultXAxis"/>
    public static Vector3 DefaultYAxis = new Vector3(0, 1, 0);
    /// <inheritdoc cref="DefaultXAxis"/>
    public static Vector3 DefaultZAxis = new Vector3(0, 0, 1);

    /// <summary>
    /// Gets the current scale factors of the scaled model.
    /// </summary>
    public Vector3 ScaleFactors
    {
        get { return _scaleFactors; }
        private set { _scaleFactors = value; }
    }

    // X, Y, Z axis vectors that define how the ModelScalar boxes will be oriented
    /// <summary>
    /// Gets a vector that defines the ModelScalar's X axis
    /// </summary>
    public Vector3 XAxisVector       => _xAxisVector;
    /// <inheritdoc cref="XAxisVector" />
    public Vector3 YAxisVector       => _yAxisVector;
    /// <inheritdoc cref="XAxisVector" />
    public Vector3 ZAxisVector       => _zAxisVector;

    /// <summary>
    /// Gets a GroupNode that holds all visuals of the ModelScalar
    /// </summary>
    public GroupNode ModelScalarGroupNode { get; private set; }


    /// <summary>
    /// Gets or sets the mouse buttons that scale the model.
    /// </summary>
    public PointerButtons ScaleButtons { get; set; } = PointerButtons.Left;

	// --------------------------------------------------------------------------------------------
	// Scale events: ModelScaleStarted, ModelScaled, ModelScaleEnded
	// --------------------------------------------------------------------------------------------

    /// <summary>
    /// Occurs when a scale operation starts.
    /// </summary>
    public event EventHandler? ModelScaleStarted;

    /// <summary>
    /// Occurs when the model scale changes (while dragging).
    /// </summary>
    public event ModelScaledEventHandler? ModelScaled;
    /// <summary>
    /// Defines the method that handles the Scaled event.
    /// </summary>
    public delegate void ModelScaledEventHandler(object sender, ModelScaledEventArgs e);

    /// <summary>
    /// Occurs when the scale operation has ended.
    /// </summary>
    public event EventHandler? ModelScaleEnded;


	// --------------------------------------------------------------------------------------------
	// AxesSelected and AxesDeselected events
	// --------------------------------------------------------------------------------------------

    /// <summary>
    /// Occurs when the mouse moves over one of the ScalarBox.
    /// </summary>
    public event CoordinateAxesEventHandler? AxesSelected;

    /// <summary>
    /// Occurs when the mouse moves from one ScalarBox to the other ScalarBox - in this case first AxesDeselectedEvent is raised for the first ScalarBox and then AxesSelected is raised for the second ScalarBox.
    /// But when the mouse moves from one ScalarBox to an empty space - then only an event AxesDeselected is raised.
    /// </summary>
    public event CoordinateAxesEventHandler? AxesDeselected;


    /// <summary>
    /// Gets or sets the position of the model scalar
    /// </summary>
    public Vector3 Position
    {
        get { return _modelScalarTransform.GetTranslateVector(); }
        set { _modelScalarTransform.SetTranslate(value); }
    }

    /// <summary>
    /// Gets or sets the X axis color.
    /// </summary>
    public Color3 XAxisColor
    {
        get { return _xAxisBoxData.Color; }
        set { _xAxisBoxData.Color = value; }
    }
    /// <inheritdoc cref="XAxisColor" />
    public Color3 YAxisColor
    {
        get { return _yAxisBoxData.Color; }
        set { _yAxisBoxData.Color = value; }
    }
    /// <inheritdoc cref="XAxisColor" />
    public Color3 ZAxisColor
    {
        get { return _zAxisBoxData.Color; }
        set { _zAxisBoxData.Color = value; }
    }
    /// <inheritdoc cref="XAxisColor" />
    public Color3 CenterBoxColor
    {
        get { return _centerBoxData.Color; }
        set { _centerBoxData.Color = value; }
    }

    /// <summary>
    /// Gets or sets a value that indicates if X axis is shown.
    /// </summary>
    public bool IsXAxisShown
    {
        get { return _xAxisBoxData.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsXAxisShown)
                return;

            _xAxisBoxData.MeshNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Collapsed;
            _xAxisBoxData.IsEnabled = value;
        }
    }
    /// <inheritdoc cref="IsXAxisShown" />
    public bool IsYAxisShown
    {
        get { return _yAxisBoxData.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsYAxisShown)
                return;

            _yAxisBoxData.MeshNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Collapsed;
            _yAxisBoxData.IsEnabled = value;
        }
    }
    /// <inheritdoc cref="IsXAxisShown" />
    public bool IsZAxisShown
    {
        get { return _zAxisBoxData.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsZAxisShown)
                return;

            _zAxisBoxData.MeshNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Collapsed;
            _zAxisBoxData.IsEnabled = value;
        }
    }

    /// <inheritdoc cref="IsXAxisShown" />
    public bool IsCenterBoxShown
    {
        get { return _centerBoxData.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsCenterBoxShown)
                return;

            _centerBoxData.MeshNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Collapsed;
            _centerBoxData.IsEnabled = value;
        }
    }


    /// <summary>
    /// Gets or sets the length of axes
    /// </summary>
    public float AxesLength
    {
        get { return _axesLength; }
        set
        {
            if (_axesLength == value)
                return;

            _axesLength = value;

            _xAxisBoxData.Length = value;
            _yAxisBoxData.Length = value;
            _zAxisBoxData.Length = value;
        }
    }

    /// <summary>
    /// Gets or sets the inner width that is used for X, Y, Z axes boxes.
    /// </summary>
    public float InnerBoxWidth
    {
        get { return _innerBoxWidth; }
        set
        {
            if (_innerBoxWidth == value)
                return;

            _innerBoxWidth = value;

            _xAxisBoxData.Width = value;
            _yAxisBoxData.Width = value;
            _zAxisBoxData.Width = value;
        }
    }

    /// <summary>
    /// Gets or sets the outer width that is used for X, Y, Z axes boxes.
    /// </summary>
    public float OuterBoxWidth
    {
        get { return _outerBoxWidth; }
        set
        {
            if (_outerBoxWidth == value)
                return;

            _outerBoxWidth = value;

            _xAxisBoxData.Thickness = value;
            _yAxisBoxData.Thickness = value;
            _zAxisBoxData.Thickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the width of the center box that scales the model in all directions.
    /// </summary>
    public float CenterBoxWidth
    {
        get { return _centerBoxWidth; }
        set
        {
            if (_centerBoxWidth == value)
                return;

            _centerBoxWidth = value;

            _centerBoxData.Thickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the screen direction in which the CenterBox will be scaled.
    /// The default value is 0, -1 which means scale in up/down direction.
    /// </summary>
    public Vector2 CenterBoxScaleScreenDirection
    {
        get { return _centerBoxScaleScreenDirection; }
        set
        {
            if (_centerBoxScaleScreenDirection == value)
                return;

            _centerBoxScaleScreenDirection = value;

            _centerBoxData.ScreenDirection = value;
        }
    }


    /// <summary>
    /// Gets or sets the SelectedMaterial that is used for the box the mouse is over.
    /// </summary>
    public Material SelectedMaterial
    {
        get { return _xAxisBoxData.HighlightMaterial; }
        set
        {
            _xAxisBoxData.HighlightMaterial = value;
            _yAxisBoxData.HighlightMaterial = value;
            _zAxisBoxData.HighlightMaterial = value;
            _centerBoxData.HighlightMaterial = value;
        }
    }


    /// <summary>
    /// Gets or sets a value that indicates if ModelScalar is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set
        {
            if (value == _isEnabled)
                return;

            if (!value && _isScaling)
            {
                // if we are scaling, simulate the PointerUp
                ProcessPointerRelease(new Vector2(float.NaN, float.NaN));
            }

            foreach (var boxData in _allBoxData)
                boxData.IsEnabled = value;

            ModelScalarGroupNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Collapsed;

            _isEnabled = value;
        }
    }


    /// <summary>
    /// Gets or sets the rendering layer that will be used to find hit test results on 3D objects.
    /// This can be used when the 3D scene of the model (or camera controller) has multiple layers and we need to set custom layer not to work with the standard rendering layer.
    /// </summary>
    public RenderingLayer? CustomRenderingLayer
    {
        get
        {
            return _customRenderingLayer;
        }

        set
        {
            if (_customRenderingLayer == value)
                return;

            ModelUtils.SetCustomRenderingLayer(ModelScalarGroupNode, value);

            _customRenderingLayer = value;
        }
    }


    /// <summary>
    /// Initializes a new ModelScalar instance
    /// </summary>
    /// <param name="inputEventsManager">
    /// inputEventsManager will be used to get 2D mouse coordinates on mouse over / click 3D objects from 3D scene
    /// </param>
    public ModelScalar(ManualInputEventsManager inputEventsManager)
        : this(inputEventsManager, DefaultXAxis, DefaultYAxis, DefaultZAxis)
    { }

    /// <summary>
    /// Initializes a new ModelScalar instance with specified axes vectors.
    /// </summary>
    /// <param name="inputEventsManager">
    /// inputEventsManager will be used to get 2D mouse coordinates on mouse over / click 3D objects from 3D scene
    /// </param>
    /// <param name="xAxisVector">
    /// vector that defines the X axis
    /// </param>
    /// <param name="yAxisVector">
    /// vector that defines the Y axis - note: yAxisVector should be orthogonal to xAxisVector
    /// </param>
    /// <param name="zAxisVector">vector that defines the Z axis - note: zAxisVector should be orthogonal to both, xAxisVector and yAxisVector
    /// </param>
    public ModelScalar(ManualInputEventsManager inputEventsManager, Vector3 xAxisVector, Vector3 yAxisVector, Vector3 zAxisVector)
    {
        if (inputEventsManager == null)
            throw new ArgumentNullException(nameof(inputEventsManager));

        _inputEventsManager = inputEventsManager;


        // Make sure vectors are normalized
        _xAxisVector = Vector3.Normalize(xAxisVector);
        _yAxisVector = Vector3.Normalize(yAxisVector);
        _zAxisVector = Vector3.Normalize(zAxisVector);

        _modelScalarTransform = new StandardTransform(); // only translation
        ModelScalarGroupNode = new GroupNode("ModelScalar") { Transform = _modelScalarTransform };

        _xAxisBoxData = new ScaleHandle(inputEventsManager, XAxisVector, AxesLength, InnerBoxWidth, OuterBoxWidth, Colors.Red, "XAxisObjectNode");
        _yAxisBoxData = new ScaleHandle(inputEventsManager, YAxisVector, AxesLength, InnerBoxWidth, OuterBoxWidth, Colors.Green, "YAxisObjectNode");
        _zAxisBoxData = new ScaleHandle(inputEventsManager, ZAxisVector, AxesLength, InnerBoxWidth, OuterBoxWidth, Colors.Blue, "ZAxisObjectNode");
        _centerBoxData = new ScaleHandle(inputEventsManager, new Vector3(0f,0f,0f), OuterBoxWidth, 0f, CenterBoxWidth, Colors.LightGray, "CenterBoxObjectNode");

        _centerBoxData.ScreenDirection = CenterBoxScaleScreenDirection;

        _allBoxData = [ _xAxisBoxData, _yAxisBoxData, _zAxisBoxData, _centerBoxData ];

        foreach (var boxData in _allBoxData) // set initial highlight material and add the box to the group
        {
            boxData.HighlightMaterial = SelectedMaterial;
            ModelScalarGroupNode.Add(boxData.MeshNode);
        }

        InitInputEvents();
    }

	// --------------------------------------------------------------------------------------------
	// SetRotation method
	// --------------------------------------------------------------------------------------------

    /// <summary>
    /// ModelScalar usually has default XAxis equal to (1, 0, 0), YAxis equal to (0, 1, 0) and ZAxis equal to (0, 0, 1).
    /// <para>
    /// When we set a rotation to a rotated 3D model (for example, rotate it by 90 degrees around X axis), then the model scalar axes will still stay in the same position
    /// and will not match the orientation of the 3D model.
    /// So we need to set rotation to the ModelScalar instance.
    /// </para>
    /// </summary>
    /// <param name="xRotate">rotation angle in degrees around X axis</param>
    /// <param name="yRotate">rotation angle in degrees around Y axis</param>
    /// <param name="zRotate">rotation angle in degrees around Z axis</param>
    public void SetRotation(float xRotate = 0, float yRotate = 0, float zRotate = 0)
    {
        _modelScalarTransform.SetRotate(xRotate, yRotate, zRotate);

        if (xRotate == 0 && yRotate == 0 && zRotate == 0)
        {
            _boxesTransform = null;
        }
        else
        {
            if (_boxesTransform == null)
                _boxesTransform = new StandardTransform();

            _boxesTransform.SetRotate(xRotate, yRotate, zRotate);
        }

        foreach (var boxData in _allBoxData)
            boxData.SetTransform(_boxesTransform);
    }


    // --------------------------------------------------------------------------------------------
    // Input events methods
    // --------------------------------------------------------------------------------------------

    private void InitInputEvents()
    {
        _inputEventsManager.PointerPressed += SceneViewOnPointerPressed;
        _inputEventsManager.PointerReleased += SceneViewOnPointerReleased;
        _inputEventsManager.PointerMoved += SceneViewOnPointerMove;
    }

    private void ClearInputEvents()
    {
        _inputEventsManager.PointerPressed -= SceneViewOnPointerPressed;
        _inputEventsManager.PointerReleased -= SceneViewOnPointerReleased;
        _inputEventsManager.PointerMoved -= SceneViewOnPointerMove;
    }

    
    private void SceneViewOnPointerPressed(object source, PointerStateEventArgs e)
    {
        // start scaling when PointerPressed while the current _currentMouseMoveBoxData not null
        if (!IsEnabled || _currentMouseMoveBoxData == null)
            return;

        var mousePosition = e.PointerPosition;

        if (e.PressedButtons != ScaleButtons)
        {
            // event is not from a mouse button that scales the model - stop scaling
            ProcessPointerRelease(mousePosition);
            return;
        }

        ProcessPointerPress(mousePosition);
    }


    private void SceneViewOnPointerReleased(object source, PointerStateEventArgs e)
    {
        if (!IsEnabled)
            return;

        if (_isScaling && _currentMouseMoveBoxData != null)
        {
            // stop scaling when PointerReleased while _currentMouseMoveBoxData is not null
            if(e.PressedButtons != ScaleButtons)
                ProcessPointerRelease(e.PointerPosition);
        }
    }


    private void SceneViewOnPointerMove(object source, PointerStateEventArgs e)
    {
        if (!IsEnabled)
            return;

        var mousePosition = e.PointerPosition;

        if (_isScaling && _currentMouseMoveBoxData != null)
        {
            if (e.PressedButtons != ScaleButtons)
            {
                // event is not from a mouse button that scales the model - stop scaling
                ProcessPointerRelease(mousePosition);
            }
            else
            {
                var scale = _currentMouseMoveBoxData.Map(mousePosition);

                ScaleFactors = scale;

                OnModelScaled(scale);
            }
        }
        else // not scaling
        {
            MouseMove(mousePosition);
        }
    }

    private void ProcessPointerPress(Vector2 mousePosition)
    {
        if (_currentMouseMoveBoxData == null)
            return;

        if (_currentMouseMoveBoxData.IsZeroLength)
        {
            float box1Width, box2Width, box3Width;
            box1Width = _xAxisBoxData.GetDragLength();
            box2Width = _yAxisBoxData.GetDragLength();
            box3Width = _zAxisBoxData.GetDragLength();

            var maxWidth = Math.Max(box1Width, Math.Max(box2Width, box3Width));
            if (maxWidth < 1)
                maxWidth = 50;

            _currentMouseMoveBoxData.Sensitivity = maxWidth;
        }

        _currentMouseMoveBoxData.Push(mousePosition);

        // disable other scale boxes
        foreach (var boxData in _allBoxData)
        {
            if (!boxData.IsDragging)
                boxData.IsEnabled = false;
        }


        _isScaling = true;

        OnModelScaleStarted();
    }


    private void ProcessPointerRelease(Vector2 mousePosition)
    {
        if (_currentMouseMoveBoxData == null)
            return;

        if (IsEnabled)
        {
            foreach (var boxData in _allBoxData)
                boxData.IsEnabled = true;
        }
        
        _currentMouseMoveBoxData.Reset();

        _isScaling = false;

        OnModelScaleEnded();

        if (!float.IsNaN(mousePosition.X))
        {
            // update mouse-over box data only when this is not a simulated PointerUp from disabling ModelScalar
            MouseMove(mousePosition);
        }
        else
        {
            ClearCurrentMouseMoveBoxData();
        }
    }


    private void MouseMove(Vector2 mousePosition)
    {
        ScaleHandle? newMouseMoveBoxData;

        // first check if mouse is over the cached bounds (bounds of ModelScalar) - to improve performance
        if (IsCacheOfScreen2DBoundingBoxValid() &&
            (mousePosition.X >= _cachedScreen2DBoundingBoxMin.X && mousePosition.Y >= _cachedScreen2DBoundingBoxMin.Y) &&
            (mousePosition.X <= _cachedScreen2DBoundingBoxMax.X && mousePosition.Y <= _cachedScreen2DBoundingBoxMax.Y))
        {
            newMouseMoveBoxData = GetBoxDataFromMousePosition(mousePosition);
        }
        else
        {
            newMouseMoveBoxData = null;
        }

        if (_currentMouseMoveBoxData == newMouseMoveBoxData)
            return;

        ClearCurrentMouseMoveBoxData();

        _currentMouseMoveBoxData = newMouseMoveBoxData;

        if (_currentMouseMoveBoxData != null)
        {
            if (AxesSelected != null)
            {
                if (_currentMouseMoveBoxData == _centerBoxData)
                {
                    OnAxesSelected(CoordinateAxes.XAxis | CoordinateAxes.YAxis | CoordinateAxes.ZAxis);
                }
                else
                {
                    var selectedAxis = MathUtils.GetCoordinateAxes(_currentMouseMoveBoxData.Axis);
                    if (selectedAxis != CoordinateAxes.None)
                        OnAxesSelected(selectedAxis);
                }
            }

            _currentMouseMoveBoxData.IsHighlighted = true;
        }
    }

    private void ClearCurrentMouseMoveBoxData()
    {
        if (_currentMouseMoveBoxData == null)
            return;

        if (AxesDeselected != null)
        {
            if (_currentMouseMoveBoxData == _centerBoxData)
            {
                OnAxesDeselected(CoordinateAxes.XAxis | CoordinateAxes.YAxis | CoordinateAxes.ZAxis);
            }
            else
            {
                var deselectedAxis = MathUtils.GetCoordinateAxes(_currentMouseMoveBoxData.Axis);
                if (deselectedAxis != CoordinateAxes.None)
                    OnAxesDeselected(deselectedAxis);
            }
        }

        _currentMouseMoveBoxData.IsHighlighted = false;
        _currentMouseMoveBoxData = null;
    }


    private ScaleHandle? GetBoxDataFromMousePosition(Vector2 mousePosition)
    {
        // find closes 3D hit test
        var ray = _inputEventsManager.SceneView.GetRayFromCamera(mousePosition.X, mousePosition.Y, true);
        if (!ray.IsValid)
            return null;

        var scene = _inputEventsManager.SceneView.Scene;
        var hitTestOptions = new HitTestOptions();
        if (CustomRenderingLayer != null) // if CustomRenderingLayer is specified - overwrite the OverlayRenderingLayer
            hitTestOptions.OverlayRenderingLayer = CustomRenderingLayer;


        // Find hit objects with closes distance to the ray's origin
        RayHitTestResult? closestHitTestResult = null;
        ScaleHandle? closestBoxData = null;

        foreach (var boxData in _allBoxData)
        {
            if (!boxData.IsEnabled)
                continue;

            var hitTestResult = scene.GetClosestHitObject(ray, boxData.MeshNode, hitTestOptions);
            if (hitTestResult != null)
            {
                if (closestHitTestResult == null || closestHitTestResult.DistanceToRayOrigin > hitTestResult.DistanceToRayOrigin)
                {
                    closestHitTestResult = hitTestResult;
                    closestBoxData = boxData;
                }
            }
        }

        return closestBoxData;
    }



    private bool IsCacheOfScreen2DBoundingBoxValid()
    {
        var sceneView = _inputEventsManager.SceneView;

        if (!sceneView.IsInitialized || sceneView.Camera == null)
            return false;

        var modelScalarGroupNodeBoundingBox = ModelScalarGroupNode.WorldBoundingBox;

        if (sceneView.Camera.Version == _usedCameraVersion &&
            sceneView.Width == _usedSize.Width && sceneView.Height == _usedSize.Height &&
            modelScalarGroupNodeBoundingBox == _modelScalarGroupNodeUsedBoundingBox)
        {
            return true;
        }


        // Get 2D bounding boxes of the 3D boundinng box
        var (minValue, maxValue) = sceneView.BoundingBox3DTo2D(modelScalarGroupNodeBoundingBox, true);

        if (float.IsNaN(minValue.X) || float.IsNaN(maxValue.X))
            return false;

        _cachedScreen2DBoundingBoxMin = minValue;
        _cachedScreen2DBoundingBoxMax = maxValue;

        _usedCameraVersion = sceneView.Camera.Version;
        _usedSize = new IntSize(sceneView.Width, sceneView.Height);
        _modelScalarGroupNodeUsedBoundingBox = modelScalarGroupNodeBoundingBox;

        return true;
    }


    // --------------------------------------------------------------------------------------------
    // Events
    // --------------------------------------------------------------------------------------------

    /// <inheritdoc cref="ModelScaleStarted" />
    protected void OnModelScaleStarted()
    {
        ModelScaleStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc cref="ModelScaled" />
    protected void OnModelScaled(in Vector3 scaleVector)
    {
        _modelScaledEventArgs.SetScaleVector(scaleVector);
        ModelScaled?.Invoke(this, _modelScaledEventArgs);
    }

    /// <inheritdoc cref="ModelScaleEnded" />
    protected void OnModelScaleEnded()
    {
        ModelScaleEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc cref="AxesSelected" />
    protected void OnAxesSelected(CoordinateAxes selectedAxis)
    {
        AxesSelected?.Invoke(this, new CoordinateAxesEventArgs(selectedAxis));
    }

    /// <inheritdoc cref="AxesDeselected" />
    protected void OnAxesDeselected(CoordinateAxes deselectedAxis)
    {
        AxesDeselected?.Invoke(this, new CoordinateAxesEventArgs(deselectedAxis));
    }


    public void Dispose()
    {
        ClearInputEvents();

        ModelScalarGroupNode.DisposeWithAllChildren(true, true, true, false);

        _isEnabled = false;
    }
}
