using System;
using System.Numerics;
using System.Threading;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

public class ModelRotator : IDisposable
{
    private readonly ManualInputEventsManager inputEventsManager;

    private readonly RotationHandle circleXAxis;
    private readonly RotationHandle circleYAxis;
    private readonly RotationHandle circleZAxis;
    private RotationHandle[] circles;

    private StandardTransform modelRotateTransform; // rotation around x, y, and z axis

    private StandardTransform? rotateTransform; // rotation around testAxis (x/y/z) axes

    private readonly ModelRotatedEventArgs modelRotatedEventArgs = new ModelRotatedEventArgs(0, 0, 0);

    private BoundingBox lastCirclesBoundingBox; // contains bounding box that is used in the last calculation of the screenRect to detect when camera reset change
    private int lastShownCameraVersion; // used for detecting model rotator size change after camera has a new version value after Zoom or CameraRotations
    private IntSize lastShownViewSize;  // used for detecting model rotator size change with the new width and height of the SceneView
    private Vector2 rotatorScreenRectMin, rotatorScreenRectMax; // used for getting control rectangle on screen

    private IPointMapper? underMousePointerCircle; // stores reference to circle that the mouse pointer is over

    private bool isRotatingModel; // is true when we rotate model - this is set in StartModelRotation and StopModelRotation
    private GroupNode modelRotatorGroupNode;

    private PointerButtons rotateButtons = PointerButtons.Left;
    private float modelRotateXValue, modelRotateYValue, modelRotateZValue;

    private EventHandler? modelRotateStarted;
    private ModelRotatedEventHandler? modelRotated;
    private EventHandler? modelRotateEnded;

    private CoordinateAxesEventHandler? axisSelected;
    private CoordinateAxesEventHandler? axisDeselected;

    private readonly Vector3 xAxisVector;
    private readonly Vector3 yAxisVector;
    private readonly Vector3 zAxisVector;

    private bool isEnabled = true;

    private RenderingLayer? customRenderingLayer;

    /// <summary>
    /// Defines a delegate that will be called when the ModelRotator's ModelRotated event is triger.
    /// The event handler is called with ModelRotatedEventArgs parameter that define the rotation angles.
    /// </summary>
    public delegate void ModelRotatedEventHandler(object sender, ModelRotatedEventArgs e);

    /// <summary>
    /// ModelRotatorGroupNode gets the GroupNode of ModelRotator.
    /// </summary>
    public GroupNode ModelRotatorGroupNode
    {
        get
        {
            return this.modelRotatorGroupNode;
        }
        private set
        {
            this.modelRotatorGroupNode = value;
        }
    }

    /// <summary>
    /// PointerButton combination that need to be pressed to rotate the model.
    /// Default value is PointerButtons.Left.
    /// </summary>
    public PointerButtons RotateButtons
    {
        get { return this.rotateButtons; }
        set { this.rotateButtons = value; }
    }

    /// <summary>
    /// RotateX gets the current X value of the rotation vector.
    /// </summary>
    public float RotateX
    {
        get { return this.modelRotateXValue; }
        private set { this.modelRotateXValue = value; }
    }

    /// <summary>
    /// RotateY gets the current Y value of the rotation vector.
    /// </summary>
    public float RotateY
    {
        get { return this.modelRotateYValue; }
        private set { this.modelRotateYValue = value; }
    }

    /// <summary>
    /// RotateZ gets the current Z value of the rotation vector.
    /// </summary>
    public float RotateZ
    {
        get { return this.modelRotateZValue; }
        private set { this.modelRotateZValue = value; }
    }

    /// <summary>
    /// ModelRotateStarted is triggered when rotation process is started by dragging the model rotator's circles around.
    /// </summary>
    public event EventHandler ModelRotateStarted
    {
        add
        {
            EventHandler? initialValue;
            EventHandler changedValue;

            do
            {
                initialValue = this.modelRotateStarted;
                changedValue = (EventHandler)Delegate.Combine(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotateStarted, changedValue, initialValue) != initialValue);
        }
        remove
        {
            EventHandler? initialValue;
            EventHandler changedValue;

            do
            {
                initialValue = this.modelRotateStarted;
                changedValue = (EventHandler)Delegate.Remove(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotateStarted, changedValue, initialValue) != initialValue);
        }
    }

    /// <summary>
    /// ModelRotated is triggered when model is being rotated.
    /// If model is not being rotated, then ModelRotated is not triggered even if mouse moves over the model rotation circles.
    /// </summary>
    public event ModelRotatedEventHandler ModelRotated
    {
        add
        {
            ModelRotatedEventHandler? initialValue;
            ModelRotatedEventHandler changedValue;

            do
            {
                initialValue = this.modelRotated;
                changedValue = (ModelRotatedEventHandler)Delegate.Combine(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotated, changedValue, initialValue) != initialValue);
        }
        remove
        {
            ModelRotatedEventHandler? initialValue;
            ModelRotatedEventHandler changedValue;

            do
            {
                initialValue = this.modelRotated;
                changedValue = (ModelRotatedEventHandler)Delegate.Remove(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotated, changedValue, initialValue) != initialValue);
        }
    }

    /// <summary>
    /// ModelRotateEnded is triggered when model rotation process has ended, when draging of the model rotation circle is released.
    /// </summary>
    public event EventHandler ModelRotateEnded
    {
        add
        {
            EventHandler? initialValue;
            EventHandler changedValue;

            do
            {
                initialValue = this.modelRotateEnded;
                changedValue = (EventHandler)Delegate.Combine(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotateEnded, changedValue, initialValue) != initialValue);
        }
        remove
        {
            EventHandler? initialValue;
            EventHandler changedValue;

            do
            {
                initialValue = this.modelRotateEnded;
                changedValue = (EventHandler)Delegate.Remove(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.modelRotateEnded, changedValue, initialValue) != initialValue);
        }
    }

    /// <summary>
    /// AxisSelected event is triggered when mouse pointer is moved over one of model's rotation circles.
    /// </summary>
    public event CoordinateAxesEventHandler AxisSelected
    {
        add
        {
            CoordinateAxesEventHandler? initialValue;
            CoordinateAxesEventHandler changedValue;

            do
            {
                initialValue = this.axisSelected;
                changedValue = (CoordinateAxesEventHandler)Delegate.Combine(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.axisSelected, changedValue, initialValue) != initialValue);
        }
        remove
        {
            CoordinateAxesEventHandler? initialValue;
            CoordinateAxesEventHandler changedValue;

            do
            {
                initialValue = this.axisSelected;
                changedValue = (CoordinateAxesEventHandler)Delegate.Remove(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.axisSelected, changedValue, initialValue) != initialValue);
        }
    }

    /// <summary>
    /// AxisDeselected event is triggered when mouse pointer is moved away from the selected model's rotation circles.
    /// </summary>
    public event CoordinateAxesEventHandler AxisDeselected
    {
        add
        {
            CoordinateAxesEventHandler? initialValue;
            CoordinateAxesEventHandler changedValue;

            do
            {
                initialValue = this.axisDeselected;
                changedValue = (CoordinateAxesEventHandler)Delegate.Combine(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.axisDeselected, changedValue, initialValue) != initialValue);
        }
        remove
        {
            CoordinateAxesEventHandler? initialValue;
            CoordinateAxesEventHandler changedValue;

            do
            {
                initialValue = this.axisDeselected;
                changedValue = (CoordinateAxesEventHandler)Delegate.Remove(initialValue, value);
            } while (Interlocked.CompareExchange(ref this.axisDeselected, changedValue, initialValue) != initialValue);
        }
    }

    /// <summary>
    /// Gets the X axis vector (normalized vector).
    /// </summary>
    public Vector3 XAxisVector
    {
        get
        {
            return this.xAxisVector;
        }
    }

    /// <summary>
    /// Gets the Y axis vector (normalized vector).
    /// </summary>
    public Vector3 YAxisVector
    {
        get
        {
            return this.yAxisVector;
        }
    }

    /// <summary>
    /// Gets the Z axis vector (normalized vector).
    /// </summary>
    public Vector3 ZAxisVector
    {
        get
        {
            return this.zAxisVector;
        }
    }

    /// <summary>
    /// Position defines the ModelRotator's position.
    /// The default value is (0, 0, 0).
    /// </summary>
    public Vector3 Position
    {
        get { return this.modelRotateTransform.GetTranslateVector(); }
        set { this.modelRotateTransform.SetTranslate(value); }
    }

    /// <summary>
    /// XAxisRotationCircleColor defines the rotation circle's color.
    /// The default value is red.
    /// </summary>
    public Color3 XAxisRotationCircleColor
    {
        get { return this.circleXAxis.Color; }
        set { this.circleXAxis.Color = value; }
    }

    /// <summary>
    /// YAxisRotationCircleColor defines the rotation circle's color.
    /// The default value is green.
    /// </summary>
    public Color3 YAxisRotationCircleColor
    {
        get { return this.circleYAxis.Color; }
        set { this.circleYAxis.Color = value; }
    }

    /// <summary>
    /// ZAxisRotationCircleColor defines the rotation circle's color.
    /// The default value is blue.
    /// </summary>
    public Color3 ZAxisRotationCircleColor
    {
        get { return this.circleZAxis.Color; }
        set { this.circleZAxis.Color = value; }
    }

    /// <summary>
    /// IsXAxisRotationCircleShown indicates if the X axis rotation circle is shown or hidden.
    /// The default value is true.
    /// </summary>
    public bool IsXAxisRotationCircleShown
    {
        get { return this.circleXAxis.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsXAxisRotationCircleShown)
                return;

            var checkedValue = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

            circleXAxis.MeshNode.Visibility = checkedValue;
            circleXAxis.IsEnabled = value;
        }
    }

    /// <summary>
    /// IsYAxisRotationCircleShown indicates if the Y axis rotation circle is shown or hidden.
    /// The default value is true.
    /// </summary>
    public bool IsYAxisRotationCircleShown
    {
        get { return this.circleYAxis.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsYAxisRotationCircleShown)
                return;

            var checkedValue = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

            circleYAxis.MeshNode.Visibility = checkedValue;
            circleYAxis.IsEnabled = value;
        }
    }

    /// <summary>
    /// IsZAxisRotationCircleShown indicates if the Z axis rotation circle is shown or hidden.
    /// The default value is true.
    /// </summary>
    public bool IsZAxisRotationCircleShown
    {
        get { return this.circleZAxis.MeshNode.Visibility == SceneNodeVisibility.Visible; }
        set
        {
            if (value == IsZAxisRotationCircleShown)
                return;

            var cheacedValue = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

            circleZAxis.MeshNode.Visibility = cheacedValue;
            circleZAxis.IsEnabled = value;
        }
    }

    /// <summary>
    /// Gets or sets the material that is used for a rotation circle part that is selected and highlighted.
    /// </summary>
    public Material SelectedMaterial
    {
        get { return this.circleXAxis.HighlightMaterial; }
        set
        {
            this.circleXAxis.HighlightMaterial = value;
            this.circleYAxis.HighlightMaterial = value;
            this.circleZAxis.HighlightMaterial = value;
        }
    }

    /// <summary>
    /// IsEnabled gets or sets if the ModelRotator is enabled (active) or not.
    /// This property also sets the ModelRotatorGroupNode's Visibility to SceneNodeVisibility.Visible or SceneNodeVisibility.Hidden.
    /// </summary>
    public bool IsEnabled
    {
        get { return this.isEnabled; }
        set
        {
            if (value == this.isEnabled)
                return;

            if (!value && isRotatingModel) // in cases where the object is disabled during the rotation process, cancel the rotation process
                StopModelRotation(new Vector2(float.NaN, float.NaN)); // call with float.NaN value to sign that the pointer was not on rotator

            foreach (var circle in circles)
                circle.IsEnabled = value;

            // We only set the ModelRotatorGroupNode.Visibility to Visible or Hidden
            this.ModelRotatorGroupNode.Visibility = value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

            this.isEnabled = value;
        }
    }

    /// <summary>
    /// Gets or sets CustomRenderingLayer.
    /// With this property the whole ModelRotator is rendered with user defined RenderingLayer.
    /// The default value is null - then the ModelRotator is rendered without an additional rendering layer.
    /// </summary>
    public RenderingLayer? CustomRenderingLayer
    {
        get { return this.customRenderingLayer; }
        set
        {
            if (this.customRenderingLayer == value)
                return;

            ModelUtils.SetCustomRenderingLayer(this.ModelRotatorGroupNode, value);
            
            this.customRenderingLayer = value;
        }
    }

    public static Vector3 DefaultXRotationAxis = new Vector3(1, 0, 0);
    public static Vector3 DefaultYRotationAxis = new Vector3(0, 1, 0);
    public static Vector3 DefaultZRotationAxis = new Vector3(0, 0, 1);


    /// <summary>
    /// Initializes a new instance of the ModelRotator class with the default rotation axes and default rotation circles geometry.
    /// </summary>
    /// <param name="inputEventsManager">ManualInputEventsManager that is responsible for monitoring mouse input.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ModelRotator(ManualInputEventsManager inputEventsManager)
        : this(inputEventsManager, DefaultXRotationAxis, DefaultYRotationAxis, DefaultZRotationAxis, 42, 50, 2.5f, 50)
    {
    }

    /// <summary>
    /// Initializes a new instance of the ModelRotator class.
    /// innerRadius, outerRadius, circleThickness and circleSegmentsCount parameters define the rotation circles geometry.
    /// </summary>
    /// <param name="inputEventsManager">ManualInputEventsManager that is responsible for monitoring mouse input. 
    /// This can be obtained from ModelRotator's SceneView.GetInputEventsManager or from the model's SceneView.GetInputEventsManager.</param>
    /// <param name="innerRadius">Rotation circle's inner radius.</param>
    /// <param name="outerRadius">Rotation circle's outer radius. Donut's thickness (in model space) is outerRadius - innerRadius.</param>
    /// <param name="circleThickness">Rotation circle's thickness.</param>
    /// <param name="circleSegmentsCount">Number of segments that are used to make the circle.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ModelRotator(ManualInputEventsManager inputEventsManager, float innerRadius = 42, float outerRadius = 50, float circleThickness = 2.5f, int circleSegmentsCount = 50)
        : this(inputEventsManager, DefaultXRotationAxis, DefaultYRotationAxis, DefaultZRotationAxis, innerRadius, outerRadius, circleThickness, circleSegmentsCount)
    {
    }

    /// <summary>
    /// Initializes a new instance of the ModelRotator class.
    /// innerRadius, outerRadius, circleThickness and circleSegmentsCount parameters define the rotation circles geometry.
    /// </summary>
    /// <param name="inputEventsManager">ManualInputEventsManager that is responsible for monitoring mouse input. 
    /// This can be obtained from ModelRotator's SceneView.GetInputEventsManager or from the model's SceneView.GetInputEventsManager.</param>
    /// <param name="innerRadius">Rotation circle's inner radius.</param>
    /// <param name="outerRadius">Rotation circle's outer radius. Donut's thickness (in model space) is outerRadius - innerRadius.</param>
    /// <param name="circleThickness">Rotation circle's thickness.</param>
    /// <param name="circleSegmentsCount">Number of segments that are used to make the circle.</param>
    /// <param name="xAxisVector">Normalized vector that defines the X rotation axis</param>
    /// <param name="yAxisVector">Normalized vector that defines the Y rotation axis</param>
    /// <param name="zAxisVector">Normalized vector that defines the Z rotation axis</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ModelRotator(ManualInputEventsManager inputEventsManager, Vector3 xAxisVector, Vector3 yAxisVector, Vector3 zAxisVector, float innerRadius = 42, float outerRadius = 50, float circleThickness = 2.5f, int circleSegmentsCount = 50)
    {
        if (inputEventsManager == null)
            throw new ArgumentNullException(nameof(inputEventsManager));

        this.inputEventsManager = inputEventsManager;

        this.xAxisVector = Vector3.Normalize(xAxisVector);
        this.yAxisVector = Vector3.Normalize(yAxisVector);
        this.zAxisVector = Vector3.Normalize(zAxisVector);

        this.modelRotateTransform = new StandardTransform();

        ModelRotatorGroupNode = new GroupNode("ModelRotator") { Transform = this.modelRotateTransform };

        this.circleXAxis = new RotationHandle(this.inputEventsManager, xAxisVector, innerRadius, outerRadius, circleThickness, circleSegmentsCount, Colors.Red, "X-RotationCircle");
        this.circleYAxis = new RotationHandle(this.inputEventsManager, yAxisVector, innerRadius, outerRadius, circleThickness, circleSegmentsCount, Colors.Green, "Y-RotationCircle");
        this.circleZAxis = new RotationHandle(this.inputEventsManager, zAxisVector, innerRadius, outerRadius, circleThickness, circleSegmentsCount, Colors.Blue, "Z-RotationCircle");
        this.circles = new RotationHandle[] { this.circleXAxis, this.circleYAxis, this.circleZAxis };
        foreach (var circle in this.circles)
        {
            circle.HighlightMaterial = this.SelectedMaterial;
            this.ModelRotatorGroupNode.Add(circle.MeshNode);
        }

        AttachEvents();
    }

    /// <summary>
    /// Sets the rotation angle in degrees around the current X, Y and Z axes
    /// </summary>
    /// <param name="xRotate">X rotation angle in degrees</param>
    /// <param name="yRotate">Y rotation angle in degrees</param>
    /// <param name="zRotate">Z rotation angle in degrees</param>
    public void SetRotation(float xRotate = 0, float yRotate = 0, float zRotate = 0)
    {
        this.modelRotateTransform.SetRotate(xRotate, yRotate, zRotate); // rotate around all 3 axes
        
        if (xRotate == 0 && yRotate == 0 && zRotate == 0) 
        { 
            this.rotateTransform = null;
        }
        else
        {
            if (this.rotateTransform == null)
                this.rotateTransform = new StandardTransform();

            this.rotateTransform.SetRotate(xRotate, yRotate, zRotate); // rotate around all 3 axes
        }

        // transform circles by the rotationTransform that ignores the position of the base modelRotateTransform
        foreach (var circle in this.circles)
            circle.SetTransform(this.rotateTransform);
    }

    private void AttachEvents()
    {
        inputEventsManager.PointerPressed += this.inputEventsManager_PointerPressed;
        inputEventsManager.PointerReleased += this.inputEventsManager_PointerReleased;
        inputEventsManager.PointerMoved += this.inputEventsManager_PointerMoved;
    }

    private void RemoveEvents()
    {
        inputEventsManager.PointerPressed -= this.inputEventsManager_PointerPressed;
        inputEventsManager.PointerReleased -= this.inputEventsManager_PointerReleased;
        inputEventsManager.PointerMoved -= this.inputEventsManager_PointerMoved;
    }

    private void inputEventsManager_PointerPressed(object? sender, PointerStateEventArgs e)
    {
        if (!this.IsEnabled || this.underMousePointerCircle == null)
            return;

        var pointerPosition = e.PointerPosition;

        if (e.PressedButtons != this.RotateButtons)
        {
            StopModelRotation(pointerPosition);
            return;
        }
        else
        {
            this.StartModelRotation(pointerPosition);
        }
    }

    private void inputEventsManager_PointerReleased(object? sender, PointerStateEventArgs e)
    {
        if (!this.IsEnabled)
            return;

        if (isRotatingModel && underMousePointerCircle != null && e.PressedButtons != RotateButtons)
        {
            // stop rotation when release button
            StopModelRotation(e.PointerPosition);
        }
    }

    private void inputEventsManager_PointerMoved(object? sender, PointerStateEventArgs e)
    {
        if (!this.IsEnabled)
            return;

        var pointerPosition = e.PointerPosition;

        if (isRotatingModel && this.underMousePointerCircle != null)
        {
            if (e.PressedButtons != RotateButtons)
            {
                // stop rotation when release button
                StopModelRotation(pointerPosition);
                return;
            }


            // We are currently rotating the model
            var rotationAmount = this.underMousePointerCircle.Map(pointerPosition);

            this.RotateX = rotationAmount.X;
            this.RotateY = rotationAmount.Y;
            this.RotateZ = rotationAmount.Z;

            // trigger ModelRotation event
            OnModelRotated(rotationAmount);
        }
        else
        {
            // If we are not rotating the model - then check if mouse pointer is over some of the model rotate circles
            DetectUnderMousePointerCircle(pointerPosition);
        }
    }

    private void StartModelRotation(Vector2 mousePosition)
    {
        if (this.underMousePointerCircle == null)
            return;

        // Signal to selected circle that we start the rotation
        this.underMousePointerCircle.Push(mousePosition);


        // We rotate only one circle (even if two or three are under the mouse pointer when pressing down)
        // Because of that, we disable the other circles
        foreach (var circle in circles)
        {
            if (!circle.IsDragging)
                circle.IsEnabled = false;
        }

        this.isRotatingModel = true;

        // Trigger ModelRotateStarted event
        this.OnModelRotateStarted();
    }

    private void StopModelRotation(Vector2 mousePosition)
    {
        if (this.underMousePointerCircle == null)
            return;

        this.underMousePointerCircle.Reset();

        this.isRotatingModel = false;


        // Enable modelRotation circles when mouse released
        if (this.IsEnabled)
        {
            foreach (var circle in this.circles)
            {
                circle.IsEnabled = true;
            }
        }

        // Trigger ModelRotateEnded event
        this.OnModelRotateEnded();


        // Detect again the model rotate circle under the mouse pointer - current one might not be under the mouse after rotation
        if (float.IsNaN(mousePosition.X)) // if this method is called with mouse position being float.Nan, then the pointer is not on rotator circles - deselect current circle
            DeselectCurrentRotatorCircle();
        else
            DetectUnderMousePointerCircle(mousePosition);
    }

    private void DetectUnderMousePointerCircle(Vector2 mousePosition)
    {
        IPointMapper? newUnderMousePointerCircle = null;

        if (CheckIfMouseIsOverRotatorScreenRect() && mousePosition.X >= this.rotatorScreenRectMin.X && mousePosition.Y >= this.rotatorScreenRectMin.Y && mousePosition.X <= this.rotatorScreenRectMax.X && mousePosition.Y <= this.rotatorScreenRectMax.Y)
            newUnderMousePointerCircle = FindModelRotatorCircleUnderMouse(mousePosition); // We need to find which of the three circles is under mouse pointer

        if (underMousePointerCircle == newUnderMousePointerCircle)
            return;


        DeselectCurrentRotatorCircle();


        underMousePointerCircle = newUnderMousePointerCircle;

        if (newUnderMousePointerCircle != null)
        {
            if (this.axisSelected != null)
            {
                var rotationCircle = newUnderMousePointerCircle as RotationHandle;
                if (rotationCircle != null)
                {
                    var circleCoordinateAxes = MathUtils.GetCoordinateAxes(rotationCircle.axis);
                    if (circleCoordinateAxes != CoordinateAxes.None)
                        OnAxisSelected(circleCoordinateAxes);
                }
            }

            newUnderMousePointerCircle.IsHighlighted = true;
        }
    }

    private void DeselectCurrentRotatorCircle()
    {
        if (this.underMousePointerCircle == null)
            return;        

        if (this.axisDeselected != null)
        {
            var rotationCircle = this.underMousePointerCircle as RotationHandle;
            if (rotationCircle != null)
            {
                var circleCoordinateAxes = MathUtils.GetCoordinateAxes(rotationCircle.axis);
                if (circleCoordinateAxes != CoordinateAxes.None)
                    OnAxisDeselected(circleCoordinateAxes);
            }
        }

        this.underMousePointerCircle.IsHighlighted = false; // reset IsUnderMousePointer state of the previous circle under mouse

        this.underMousePointerCircle = null;
    }

    private IPointMapper? FindModelRotatorCircleUnderMouse(Vector2 mousePosition)
    {
        var sceneView = this.inputEventsManager.SceneView;

        // Convert mouse position to a ray in 3D space
        var ray = sceneView.GetRayFromCamera(mousePosition.X, mousePosition.Y, true);
        if (!ray.IsValid)
            return null; // ray is not valid if mouse pointer is not over the 3D viewport

        var scene = sceneView.Scene;

        var hitTestOptions = new HitTestOptions();
        if (this.customRenderingLayer != null) // If ModelRotator's CustomRenderingLayer is set, then we need to set the same thing for hit test option
            hitTestOptions.OverlayRenderingLayer = this.customRenderingLayer;


        RayHitTestResult? newRayHitTestResult = null;
        IPointMapper? newUnderMousePointerCircle = null;

        // Find which circle is under mouse (it we hit it with raycast - hit test function)
        foreach (var circle in circles)
        {
            // if circle.IsEnabled == false, then it is not the one that should be rotated
            if (!circle.IsEnabled)
                continue;
            
            RayHitTestResult? modelHitTestResult = scene.GetClosestHitObject(ray, circle.MeshNode, hitTestOptions);

            if (modelHitTestResult != null)
            {
                // this circle (donut) was hit with out ray

                // In situations when circles are drawn very close to each other (like a plane), them multiple circles could be hit with out ray - at this point the one that is closer to out ray origin (camera) is selected
                if (newRayHitTestResult == null || newRayHitTestResult.DistanceToRayOrigin > modelHitTestResult.DistanceToRayOrigin)
                {
                    newRayHitTestResult = modelHitTestResult;
                    newUnderMousePointerCircle = circle;
                }
            }
        }

        return newUnderMousePointerCircle;
    }

    /// <summary>
    /// Check if mouse pointer is over rotator object on screen.
    /// This method is used to optimize the Hit test of out ray with ModelRotator's circles.
    /// </summary>
    /// <returns></returns>
    private bool CheckIfMouseIsOverRotatorScreenRect()
    {
        var sceneView = this.inputEventsManager.SceneView;

        if (!sceneView.IsInitialized || sceneView.Camera == null) // if no camera is used yet - we need to refresh screen rect when the camera is attached
            return false;


        // This controller is designed to work best with PerspectiveCamera, but it also works with other cameras
        // To always get corect size (and on correct position), we need BoundingBox for circles group
        var circlesBoundingBox = this.ModelRotatorGroupNode.WorldBoundingBox; // not very efficient: this recalculates worldBounds of the group node on every mouse move command


        // We need to recalculate screen rect size on:
        //   - camera change (each camera change change also camera version)
        //   - if control size is changed (when the control is resized, the camera version is not changed - because of that we also need to compare width and height)
        //   - if boundingBox size changed (we need to save lastBoundingBox and test for any size difference)
        if (sceneView.Camera.Version == this.lastShownCameraVersion && sceneView.Width == this.lastShownViewSize.Width && sceneView.Height == this.lastShownViewSize.Height && circlesBoundingBox == this.lastCirclesBoundingBox)
            return true;


        var (screenPointMin, screenPointMax) = sceneView.BoundingBox3DTo2D(circlesBoundingBox, true);
        if (float.IsNaN(screenPointMin.X) || float.IsNaN(screenPointMax.X))
            return false; // we cannot detect change if the boundingBox is outside the screen

        // Save values
        this.rotatorScreenRectMin = screenPointMin;
        this.rotatorScreenRectMax = screenPointMax;

        this.lastShownCameraVersion = sceneView.Camera.Version;
        this.lastShownViewSize = new IntSize(sceneView.Width, sceneView.Height);
        this.lastCirclesBoundingBox = circlesBoundingBox;

        return true;
    }

    #region Event invokers
    /// <summary>
    /// Raises the ModelRotateStarted event.
    /// </summary>
    protected void OnModelRotateStarted()
    {
        this.modelRotateStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the ModelRotated event.
    /// </summary>
    protected void OnModelRotated(in Vector3 rotateVector)
    {
        this.modelRotatedEventArgs.SetRotation(rotateVector.X, rotateVector.Y, rotateVector.Z);
        this.modelRotated?.Invoke(this, modelRotatedEventArgs);
    }

    /// <summary>
    /// Raises the ModelRotateEnded event.
    /// </summary>
    protected void OnModelRotateEnded()
    {
        this.modelRotateEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the AxisSelected event.
    /// </summary>
    protected void OnAxisSelected(CoordinateAxes selectedAxis)
    {
        this.axisSelected?.Invoke(this, new CoordinateAxesEventArgs(selectedAxis));
    }
    /// <summary>
    /// Raises the AxisDeselected event.
    /// </summary>
    protected void OnAxisDeselected(CoordinateAxes deselectedAxis)
    {
        this.axisDeselected?.Invoke(this, new CoordinateAxesEventArgs(deselectedAxis));
    }
    #endregion

    #region Dispose
    public void Dispose()
    {
        RemoveEvents();

        ModelRotatorGroupNode.DisposeWithAllChildren(true, true, true, false);

        isEnabled = false;
    }
    #endregion
} // End of ModelRotator
