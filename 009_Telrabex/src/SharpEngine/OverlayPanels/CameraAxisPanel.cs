/*
 * Draws a small XYZ axis gizmo as a 2D overlay in a parent SceneView, with the axes turning as the
 * parent's camera turns. The panel builds its own Scene of three arrow models plus line-drawn X, Y
 * and Z letters, and renders it offscreen in a separate SceneView. It copies the current swap
 * chain image into a GpuImage, which an overlay sprite batch taken from the parent draws at
 * Position. The internal camera copies only the rotation of the followed camera, so the gizmo
 * keeps the same size when the main view zooms or pans. Rendering happens in Update. The parent's
 * SceneUpdating event calls Update only when a dirty flag is set, and camera changes and property
 * setters set those flags. Creation waits until the parent has a GPU device, and disposing the
 * parent also disposes the panel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.OverlayPanels;

/// <summary>
/// CameraAxisPanel is used to show XYZ axes of 3D scene in the corner of the screen.
/// </summary>
public class CameraAxisPanel : IDisposable
{
    /// <summary>
    /// Default panel size in logical pixels. DefaultWidth is also the reference width in the letter
    /// line thickness formula, so at width 100 with supersampling 1 the thickness equals
    /// DefaultCharLineThickness (2).
    /// </summary>
    private const int DefaultWidth = 100;
    private const int DefaultHeight = 100;
    private const float DefaultCharLineThickness = 2f;

    /// <summary>
    /// Taken from the parent SceneView, either in the constructor or when BackBuffersCreated fires.
    /// While it is null, CreateSceneViewAndModels does nothing, so no scene, view or image exists.
    /// </summary>
    private Telrabex.SharpEngine.Vulkan.VulkanDevice? _gpuDevice;

    // Here is some info about rending a SceneView from the scene and then later using the SceneView's rendered texture in the CameraAxisPanel.
    // We first have to create a scene that will rendered in the _axisSceneView.
    // Than we create the _axisSceneView and initialize it with the call of _axisSceneView.Initialize() with offscreen rendering.
    // Then at each update we call _axisSceneView.Render to update its offscreen render targets (_axisSceneView.SwapChainBackBuffers).
    // Then we use the _axisSceneView.SwapChain.CopyToGpuImage(_axisSceneView.RenderingContext.CurrentSwapChainImageIndex, _sceneViewGpuImage)
    // to copy the current SceneView render target texture (current swap chain image) into the Gpu image.
    //
    // The Gpu image is used with the sharedSpriteBatch that can render it in the 2D space in the parentSceneView that renders the 3D scene.

    private SceneView? _parentSceneView;
    /// <summary>
    /// Holds the three arrow nodes and the three letter nodes. The panel creates it and disposes it
    /// in Dispose.
    /// </summary>
    private Scene? _axisModelScene;
    /// <summary>
    /// Offscreen view whose pixel size includes DPI scale and supersampling. PixelWidth and
    /// PixelHeight report that size, not Width and Height.
    /// </summary>
    private SceneView? _axisSceneView;
    /// <summary>
    /// Set by camera changes and by the BackgroundColor, AlignAxisCharsWithCamera and ShowAxisNames
    /// setters. ParentSceneView_SceneUpdating reads it, and Update clears it once it gets past its
    /// early-return check.
    /// </summary>
    private bool _isUpdateRequired;
    /// <summary>
    /// Set by changes to Width, Height or DPI scale. It sends Update down the resize path, which
    /// resizes the offscreen view and replaces the GpuImage instead of only rendering.
    /// </summary>
    private bool _isSceneViewSettingsDirty;
    /// <summary>
    /// When true, the next successful copy re-records the sprite batch instead of only notifying it
    /// of new content. This is needed whenever the GpuImage object was replaced, because the batch
    /// still holds the old texture.
    /// </summary>
    private bool _needsRecreateSpriteImage;

    /// <summary>
    /// Supersampling factor the offscreen view was last sized with. Update compares it with the
    /// parent's current factor to decide whether a resize is needed.
    /// </summary>
    private float _supersamplingFactor;

    /// <summary>
    /// Fixed at construction. When true, Update follows the parent's DPI scale and multiplies the
    /// resized render size by it.
    /// </summary>
    private readonly bool _adjustSizeByDpiScale;

    /// <summary>
    /// Followed camera, subscribed through CameraChanged. When it is null, the internal camera and
    /// the letter rotation are never updated.
    /// </summary>
    private ICamera? _camera;

    /// <summary>
    /// Sprite batch created by the parent for overlays. It is the only way the rendered axes reach
    /// the parent view, and Dispose removes it from the parent.
    /// </summary>
    private Telrabex.SharpEngine.Utilities.SpriteBatch? _sharedSpriteBatch;
    /// <summary>
    /// Destination of the swap chain copy and texture of the sprite. It is recreated whenever the
    /// offscreen view changes size.
    /// </summary>
    private Telrabex.SharpEngine.Core.GpuImage? _sceneViewGpuImage;

    /// <summary>
    /// The first ISphericalCamera path in UpdateSceneViewCameraPosition creates the target position
    /// camera, and the first path for any other camera creates the free camera. _cameraDistance is
    /// set by UpdateSceneViewCameraSphericalProperties so that the axes and letters fit in the
    /// view.
    /// </summary>
    private TargetPositionCamera? _targetPositionCamera;
    private FreeCamera? _freeCamera;
    private float _cameraDistance;

    /// <summary>
    /// Coordinate system last copied from the parent scene. Update compares it with the parent's
    /// current one to detect a change even when the dirty flag was missed.
    /// </summary>
    private CoordinateSystems _usedCoordinateSystem;

    /// <summary>
    /// Arrow nodes running from the origin to axis vector times _axisLength, for example (1,0,0)*25
    /// = (25,0,0).
    /// </summary>
    private SceneNodes.ArrowModelNode? _xAxisModel;
    private SceneNodes.ArrowModelNode? _yAxisModel;
    private SceneNodes.ArrowModelNode? _zAxisModel;

    /// <summary>
    /// Vertex lists for the letter shapes, built in the local XY plane around the origin by
    /// CreateAxisCharPositions.
    /// </summary>
    private Vector3[]? _xCharLinePositions;
    private Vector3[]? _yCharLinePositions;
    private Vector3[]? _zCharLinePositions;

    /// <summary>
    /// Thickness of the letter lines. It is derived from the panel width and supersampling unless
    /// CustomizeModels was called, after which the given value is kept.
    /// </summary>
    private float _lineThickness;

    /// <summary>
    /// _isAxesCustomized stops creation and Update from adopting the parent's coordinate system
    /// and, in Update, from following the parent's DPI scale. _isModelsCustomized stops the
    /// automatic line thickness formula. Neither flag is ever reset.
    /// </summary>
    private bool _isAxesCustomized;
    private bool _isModelsCustomized;

    /// <summary>
    /// _lines1 and _lines2 draw X and Y as separate segments, and _polyLine draws Z as one
    /// connected line. ShowAxisNames uses _lines1 == null to tell that no letters exist yet.
    /// </summary>
    private SceneNodes.MultiLineNode? _lines1;
    private SceneNodes.MultiLineNode? _lines2;
    private SceneNodes.PolyLineNode? _polyLine;

    /// <summary>
    /// Letter centers, each equal to axis vector times _axisCharDistance. With the defaults, X sits
    /// at (30,0,0), just past the arrow tip at 25.
    /// </summary>
    private Vector3 _charPosition0;
    private Vector3 _charPosition1;
    private Vector3 _charPosition2;

    /// <summary>
    /// Transforms of the letter nodes. They hold either a plain translation to the letter center,
    /// or rotation and scale plus that translation when the letters face the camera.
    /// </summary>
    private Transformations.MatrixTransform? _charTransform0;
    private Transformations.MatrixTransform? _charTransform1;
    private Transformations.MatrixTransform? _charTransform2;

    /// <summary>
    /// Set after the letters were rotated toward the camera. Once AlignAxisCharsWithCamera turns
    /// off, the next UpdateAxisCharRotation uses it to reset the transforms to plain translations,
    /// one time only.
    /// </summary>
    private bool _needsResetCameraRotation;

    private Telrabex.SharpEngine.Common.PositionTypes _alignment;
    private int _width;
    private int _height;
    private float _dpiScaleX;
    private float _dpiScaleY;

    /// <summary>
    /// Get or set the Position where the axis panel will be rendered.
    /// </summary>
    public Vector2 Position
    {
        get { return _position; }
        set
        {
            // Skipping equal values avoids re-recording the sprite batch. Before the image and
            // batch exist, the value is only stored and is used when the sprite is first recorded.
            if (_position == value)
                return;

            _position = value;

            // Update the rendered sprite if .Position value is changed
            if (_sharedSpriteBatch != null && _sceneViewGpuImage != null)
                UpdateRenderedSpriteProperties();
        }
    }

    /// <summary>
    /// Gets or sets the alignment (<see cref="SharpEngine.Common.PositionTypes"/>) that specify how will this axis panel be aligned to its position.
    /// <para>
    /// Position is normally specified as a location of the top-left corner of the panel (PositionTypes.TopLeft).
    /// This is changed by specifying other alignment value.
    /// If PositionTypes.TopRight is specified, then the Position will specify the top-right corner of the rectangle and panel will be rendered to the left.
    /// </para>
    /// </summary>
    public Telrabex.SharpEngine.Common.PositionTypes Alignment
    {
        get { return _alignment; }
        set
        {
            // Same pattern as Position. The alignment selects both the sprite's coordinate center
            // and the edge offsets in UpdateRenderedSpriteProperties.
            if (_alignment == value)
                return;

            _alignment = value;

            // Update the rendered sprite if .Alignment value is changed
            if (_sharedSpriteBatch != null && _sceneViewGpuImage != null)
                UpdateRenderedSpriteProperties();
        }
    }

    /// <summary>
    /// Specify the width of the axis panel.
    /// </summary>
    public int Width
    {
        get { return _width; }
        set
        {
            if (_width == value)
                return;

            // Only marks the settings dirty. The actual resize happens in the next Update, which
            // ParentSceneView_SceneUpdating triggers because it checks this flag.
            _width = value;
            _isSceneViewSettingsDirty = true;
        }
    }

    /// <summary>
    /// Specify the height of the axis panel.
    /// </summary>
    public int Height
    {
        get { return _height; }
        set
        {
            if (_height == value)
                return;

            _height = value;
            _isSceneViewSettingsDirty = true;
        }
    }

    /// <summary>
    /// Gets the width of the rendered view.
    /// </summary>
    public int PixelWidth => _axisSceneView?.Width ?? 0;

    /// <summary>
    /// Gets the height of the rendered view.
    /// </summary>
    public int PixelHeight => _axisSceneView?.Height ?? 0;

    /// <summary>
    /// Gets or sets dots-per-inch scaling on the X-axis. It is of DpiScaleX on the 2D scene view.
    /// </summary>
    public float DpiScaleX
    {
        get { return _dpiScaleX; }
        set
        {
            // DPI scale is part of the offscreen pixel size, so a change marks the settings dirty
            // like a size change does. Update also writes these properties when it follows the
            // parent's scale.
            if (_dpiScaleX == value)
                return;

            _dpiScaleX = value;
            _isSceneViewSettingsDirty = true;
        }
    }

    /// <summary>
    /// Gets or sets dots-per-inch scaling on the Y-axis. It is of DpiScaleY on the 2D scene view.
    /// </summary>
    public float DpiScaleY
    {
        get { return _dpiScaleY; }
        set
        {
            if (_dpiScaleY == value)
                return;

            _dpiScaleY = value;
            _isSceneViewSettingsDirty = true;
        }
    }

    /// <summary>
    /// Gets or sets the background color.
    /// <para>
    /// If The Color4.A (alpha) value is 0, then the background will not be rendered and the resulting panel will be transparent.
    /// </para>
    /// </summary>
    public Telrabex.SharpEngine.Common.Color4 BackgroundColor
    {
        get { return _backgroundColor; }
        set
        {
            // No equality check here, so assigning the same color still requests a re-render.
            // Before the view exists, only the field is stored, and CreateSceneViewAndModels
            // applies it.
            _backgroundColor = value;
            if (_axisSceneView != null)
            {
                _axisSceneView.BackgroundColor = value;
                _isUpdateRequired = true;
            }
        }
    }

    /// <summary>
    /// If set to true then the axis characters will be automatically rotated to always face the camera.
    /// Default value is true.
    /// </summary>
    public bool AlignAxisCharsWithCamera
    {
        get { return _alignAxisCharsWithCamera; }
        set
        {
            if (_alignAxisCharsWithCamera == value)
                return;

            _alignAxisCharsWithCamera = value;
            // Runs right away so the letters are rotated, or reset to plain translations, before
            // the next render. The Update that follows is requested through _isUpdateRequired.
            UpdateAxisCharRotation();
            _isUpdateRequired = true;
        }
    }

    /// <summary>
    /// Determines whether the X, Y, Z chars will be rendered in the axis view.
    /// Default value is true.
    /// </summary>
    public bool ShowAxisNames
    {
        get { return _showAxisNames; }
        set
        {
            if (_showAxisNames == value)
                return;

            _showAxisNames = value;

            // Letters are built on first demand when the panel was created with names hidden.
            // Hiding them later only changes node visibility, and the nodes stay in the scene.
            if (value && _lines1 == null)
                CreateAxisChars();

            ShowOrHideAxisNames(value);

            _isUpdateRequired = true;
        }
    }

    /// <summary>
    /// Gets the camera that is used to rotate the axes.
    /// </summary>
    public ICamera? Camera => _camera;

    /// <summary>
    /// Gets a boolean that specifies if this CameraAxisPanel is already disposed (true) or not (false).
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Default axis directions and colors. CustomizeAxes replaces them, and they feed the arrows,
    /// the letter positions and the letter colors.
    /// </summary>
    private Color3 _xAxisColor = (Color3)Colors.Red;
    private Color3 _yAxisColor = (Color3)Colors.Green;
    private Color3 _zAxisColor = (Color3)Colors.Blue;
    private Vector3 _xAxisVector = new Vector3(1, 0, 0);
    private Vector3 _yAxisVector = new Vector3(0, 1, 0);
    private Vector3 _zAxisVector = new Vector3(0, 0, 1);
    /// <summary>
    /// Default model sizes in scene units, used for the arrow geometry, letter placement and camera
    /// distance. CustomizeModels replaces them.
    /// </summary>
    private float _axisLength = 25f;
    private float _axisCharDistance = 30f;
    private float _axisLineRadius = 1.8f;
    private float _axisArrowRadius = 4.4f;
    private float _axisArrowAngle = 50f;
    private int _axisLineSegmentsCount = 8;
    private float _axisCharWidth = 4f;
    private float _axisCharHeight = 6f;
    private float _axisCharScale = 1f;
    /// <summary>
    /// Field of view in degrees, applied as a horizontal FOV on the internal camera.
    /// UpdateSceneViewCameraSphericalProperties uses half of it to fit the axes.
    /// </summary>
    private float _cameraFieldOfView = 45f;
    private float _ambientLightIntensity = 0.15f;
    private Vector2 _position = Vector2.Zero;
    private Color4 _backgroundColor = Color4.Transparent;
    private bool _alignAxisCharsWithCamera = true;
    private bool _showAxisNames = true;


    /// <summary>
    /// Initializes a new <see cref="CameraAxisPanel"/> class.
    /// </summary>
    /// <param name="parentSceneView">parentSceneView</param>
    /// <param name="camera">camera</param>
    /// <param name="width">width</param>
    /// <param name="height">height</param>
    /// <param name="adjustSizeByDpiScale">adjustSizeByDpiScale</param>
    /// <param name="alignment">alignment</param>
    /// <exception cref="System.ArgumentNullException">parentSceneView</exception>
    public CameraAxisPanel(SceneView parentSceneView, ICamera? camera = null, int width = DefaultWidth, int height = DefaultHeight, bool adjustSizeByDpiScale = true,
                           Telrabex.SharpEngine.Common.PositionTypes alignment = Common.PositionTypes.TopLeft)
    {
        // Throws before any field or event subscription is touched, so a failed construction
        // leaves the parent unchanged.
        ArgumentNullException.ThrowIfNull(parentSceneView);

        _parentSceneView = parentSceneView;

        // Stored as logical size. The pixel size of the offscreen view is derived later with DPI
        // scale and supersampling.
        _width  = width;
        _height = height;

        _adjustSizeByDpiScale = adjustSizeByDpiScale;

        // Creation clears the dirty flag after its own sizing, while the sprite flag makes the
        // first successful copy record the sprite.
        _isSceneViewSettingsDirty = true;
        _needsRecreateSpriteImage = true;

        _alignment = alignment;

        // With no explicit camera, the panel follows the parent's camera. If that is also null,
        // the axes keep their initial orientation.
        if (camera == null)
            camera = parentSceneView.Camera;

        SetCamera(camera);

        // When the parent already has a GPU device, everything is built now. Otherwise creation is
        // deferred to the first BackBuffersCreated event.
        if (parentSceneView.GpuDevice != null)
        {
            _gpuDevice = parentSceneView.GpuDevice;
            CreateSceneViewAndModels();
        }
        else
        {
            // The 3D GPU device is not created yet - wait for the parentSceneView to create it
            parentSceneView.BackBuffersCreated += ParentSceneView_GpuDeviceCreated;
        }

        // Subscribed in both paths, so updates and disposal are wired even before the GPU objects
        // exist.
        parentSceneView.SceneUpdating += ParentSceneView_SceneUpdating;
        parentSceneView.Disposing += ParentSceneView_Disposing;
    }

    /// <summary>
    /// Creates the _axisSceneView and the _modelScene.
    /// </summary>
    private void CreateSceneViewAndModels()
    {
        // Without a device no GPU resources can be made. The method is retried from
        // ParentSceneView_GpuDeviceCreated.
        if (_gpuDevice == null)
            return;

        int multisampleCount;
        float supersamplingFact;

        // DPI scale and sampling settings are copied from the parent so the overlay matches its
        // quality. The fallback values (scale 1, multisample 4, supersampling 1) are used only
        // when no parent is set.
        if (_parentSceneView != null)
        {
            _dpiScaleX        = _parentSceneView.DpiScaleX;
            _dpiScaleY        = _parentSceneView.DpiScaleY;
            multisampleCount  = _parentSceneView.MultisampleCount;
            supersamplingFact = _parentSceneView.SupersamplingFactor;
        }
        else
        {
            _dpiScaleX        = 1;
            _dpiScaleY        = 1;
            multisampleCount  = 4;
            supersamplingFact = 1;
        }

        // The scene is initialized with the device before any node is added. The ambient light is
        // set only for a positive intensity.
        _axisModelScene = new Scene("CameraAxisPanel.Scene");
        _axisModelScene.Initialize(_gpuDevice);

        if (_ambientLightIntensity > 0)
            _axisModelScene.SetAmbientLight(_ambientLightIntensity);

        // Each arrow starts at the origin and ends at axis vector times length. The material color
        // comes from the current axis color fields, so customizations made before creation are
        // kept.
        _xAxisModel = new SceneNodes.ArrowModelNode(new Vector3(0, 0, 0), _xAxisVector * _axisLength, _axisLineRadius, _axisArrowRadius, _axisArrowAngle, _axisLineSegmentsCount, false, "X-Axis")
                      {
                          Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_xAxisColor)
                      };

        _yAxisModel = new SceneNodes.ArrowModelNode(new Vector3(0, 0, 0), _yAxisVector * _axisLength, _axisLineRadius, _axisArrowRadius, _axisArrowAngle, _axisLineSegmentsCount, false, "Y-Axis")
                      {
                          Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_yAxisColor)
                      };

        _zAxisModel = new SceneNodes.ArrowModelNode(new Vector3(0, 0, 0), _zAxisVector * _axisLength, _axisLineRadius, _axisArrowRadius, _axisArrowAngle, _axisLineSegmentsCount, false, "Z-Axis")
                      {
                          Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_zAxisColor)
                      };


        // A parent with a non-default coordinate system is mirrored, unless custom axes were
        // supplied. The arrows are still built from the axis vectors, and only the axis scene's
        // coordinate system changes.
        if (!_isAxesCustomized && _parentSceneView != null && !_parentSceneView.Scene.IsDefaultCoordinateSystem)
            SetCoordinateSystem(_parentSceneView.Scene);

        _axisModelScene.RootNode.Add(_xAxisModel);
        _axisModelScene.RootNode.Add(_yAxisModel);
        _axisModelScene.RootNode.Add(_zAxisModel);


        int width  = Width;
        int height = Height;

        // Example: width 100 with supersampling 2 gives 2 * 100 * 2 / 100 = 4 for the letter
        // lines.
        if (!_isModelsCustomized)
            _lineThickness = DefaultCharLineThickness * width * supersamplingFact / DefaultWidth;

        // The letters are created after _axisModelScene exists, so CreateAxisChars adds their
        // nodes to it directly.
        if (_showAxisNames)
            CreateAxisChars();

        _axisSceneView                 = new SceneView(_axisModelScene, true, "PanelRenderer_Scene");
        _axisSceneView.BackgroundColor = _backgroundColor;

        // Example: width 100, DpiScaleX 1.5 and supersampling 2 give 300 pixels. This path applies
        // the DPI scale whatever _adjustSizeByDpiScale holds.
        width  = (int)(width * DpiScaleX * supersamplingFact);
        height = (int)(height * DpiScaleY * supersamplingFact);

        _axisSceneView.Initialize(width, height, DpiScaleX, DpiScaleY, multisampleCount, 1f, Telrabex.Vulkan.ExternalMemoryHandleTypeFlags.None, Telrabex.Vulkan.ExternalSemaphoreHandleTypeFlags.None, 0);


        // Marks the view as sized for the current settings, so the first Update renders instead of
        // resizing.
        _isSceneViewSettingsDirty = false;
        _supersamplingFactor      = supersamplingFact;

        // Comes after Initialize because the camera distance calculation needs an initialized view
        // and its pixel size.
        UpdateSceneViewCameraPosition();

        // The GpuImage must match the view's pixel size and swap chain format, so it is created
        // only after Initialize.
        CreateGpuImageAndSprite();

        _isSceneViewSettingsDirty = false;

        if (_parentSceneView != null)
        {
            // The batch is created last. Update returns early while it is null, so the call below
            // is the first real render. IsUsingDpiScale is off because the image is already at
            // pixel size and UpdateRenderedSpriteProperties does the scaling.
            _sharedSpriteBatch                 = _parentSceneView.CreateOverlaySpriteBatch("CameraAxisPanel_Sprite");
            _sharedSpriteBatch.IsUsingDpiScale = false;
            Update();
        }
    }

    private void SetCoordinateSystem(Scene fromScene)
    {
        // Copies the parent's coordinate system into the axis scene and records it, so Update can
        // notice when it changes again.
        Common.CoordinateSystems coordinateSystem = fromScene.GetCoordinateSystem();

        _axisModelScene?.SetCoordinateSystem(coordinateSystem);

        _usedCoordinateSystem = coordinateSystem;
    }

    /// <summary>
    /// Update method renders the axes and updates the sprite that shows them. It is called automatically when the panel or the camera is changed.
    /// </summary>
    public void Update()
    {
        // Returns until creation has finished. Flags such as _isUpdateRequired stay set, so the
        // next SceneUpdating tries again.
        if (_axisSceneView == null || _sharedSpriteBatch == null || _sceneViewGpuImage == null || _axisSceneView.RenderingContext == null)
            return;


        // With custom axes, neither the parent's coordinate system nor its DPI scale is tracked,
        // and the panel keeps its own values.
        if (!_isAxesCustomized && _parentSceneView != null)
        {
            Common.CoordinateSystems currentParentSceneViewCoordinateSystem = _parentSceneView.Scene.GetCoordinateSystem();

            // Either the parent's dirty flag or a mismatch with the recorded system triggers a
            // resync. The mismatch test catches changes the flag did not report.
            if ((_parentSceneView.Scene.DirtyFlags.HasFlag(Common.SceneDirtyFlags.CoordinateSystemChanged)) ||
                (currentParentSceneViewCoordinateSystem != _usedCoordinateSystem))
            {
                SetCoordinateSystem(_parentSceneView.Scene);
            }

            if (_adjustSizeByDpiScale)
            {
                if (DpiScaleX != _parentSceneView.DpiScaleX || DpiScaleY != _parentSceneView.DpiScaleY)
                {
                    DpiScaleX              = _parentSceneView.DpiScaleX;
                    DpiScaleY              = _parentSceneView.DpiScaleY;
                    _isSceneViewSettingsDirty = true;
                }
            }
        }

        // The camera is synced on every Update so the rendered axes match the followed camera's
        // current rotation.
        UpdateSceneViewCameraPosition();

        // The letter rotation needs the synced camera and _cameraDistance, so it runs after the
        // camera update.
        if (ShowAxisNames)
            UpdateAxisCharRotation();


        // These are read fresh each time because the parent can change its supersampling or
        // multisample count at runtime, which forces a resize.
        float supersamplingFactor;
        int   multisampleCount;

        if (_parentSceneView != null)
        {
            multisampleCount     = _parentSceneView.MultisampleCount;
            supersamplingFactor = _parentSceneView.SupersamplingFactor;
        }
        else
        {
            multisampleCount     = 4;
            supersamplingFactor = 1;
        }


        if (_isSceneViewSettingsDirty || _supersamplingFactor != supersamplingFactor || _axisSceneView.MultisampleCount != multisampleCount)
        {
            // Example: Width 100 with supersampling 2 gives 200, and with DpiScaleX 1.5 and DPI
            // adjustment on, the width becomes 300 pixels.
            int renderWidth  = (int)(Width * supersamplingFactor);
            int renderHeight = (int)(Height * supersamplingFactor);

            // Unlike creation, this formula uses the supersampled width, so with width 100 and
            // factor 2 it gives 2 * 200 * 2 / 100 = 8. Customized thickness is left as set.
            if (!_isModelsCustomized)
                _lineThickness = DefaultCharLineThickness * renderWidth * supersamplingFactor / DefaultWidth;

            // The letter nodes are created with the thickness at that moment, so a recalculated
            // value has to be pushed into any existing nodes.
            if (_lines1 != null)
                _lines1.LineThickness = _lineThickness;

            if (_lines2 != null)
                _lines2.LineThickness = _lineThickness;

            if (_polyLine != null)
                _polyLine.LineThickness = _lineThickness;

            if (_adjustSizeByDpiScale)
            {
                renderWidth  = (int)(renderWidth * DpiScaleX);
                renderHeight = (int)(renderHeight * DpiScaleY);
            }

            // In the resize branch, the Render call of the else branch is not made in this Update.
            _axisSceneView.Resize(renderWidth, renderHeight, multisampleCount, 1, Telrabex.Vulkan.SurfaceTransformFlagsKHR.SurfaceTransformFlagBitsMaxEnumKhr, Telrabex.Vulkan.ExternalMemoryHandleTypeFlags.None, true);

            // A resized view needs a new image of the same size. The sprite batch still points at
            // the old one, which the flag below handles.
            CreateGpuImageAndSprite();

            _isSceneViewSettingsDirty = false;
            _supersamplingFactor      = supersamplingFactor;

            _needsRecreateSpriteImage = true;
        }
        else
        {
            // Plain render into the offscreen swap chain when the size and sampling are unchanged.
            _axisSceneView.Render(true, false, true);
        }

        // Copy the offscreen buffer to shared _sceneViewGpuImage
        Telrabex.Vulkan.Image currentBufferImage = _axisSceneView.GetCurrentSwapChainImage();
        // The copy is skipped when there is no current image or swap chain, and the flags set
        // above still remain for later passes.
        if (!currentBufferImage.IsNull() && _axisSceneView.SwapChain != null)
        {
            // Copies the image at the current swap chain index and leaves the GpuImage in
            // ShaderReadOnlyOptimal layout, so the sprite batch can sample it.
            _axisSceneView.SwapChain.CopyToGpuImage(_axisSceneView.RenderingContext.CurrentSwapChainImageIndex, _sceneViewGpuImage, Telrabex.Vulkan.ImageLayout.ShaderReadOnlyOptimal);

            // A replaced GpuImage needs the sprite batch re-recorded with the new texture.
            // Otherwise a change notice is enough for the same texture's new content.
            if (_needsRecreateSpriteImage)
            {
                UpdateRenderedSpriteProperties();
                _needsRecreateSpriteImage = false;
            }
            else
            {
                _sharedSpriteBatch?.NotifyTextureChange();
            }
        }

        // Cleared even when the copy was skipped, so a failed copy is not retried until something
        // marks the panel dirty again.
        _isUpdateRequired = false;
    }

    /// <summary>
    /// Customizes the axes.
    /// </summary>
    /// <param name="xAxisVector">xAxisVector</param>
    /// <param name="xAxisColor">xAxisColor</param>
    /// <param name="yAxisVector">yAxisVector</param>
    /// <param name="yAxisColor">yAxisColor</param>
    /// <param name="zAxisVector">zAxisVector</param>
    /// <param name="zAxisColor">zAxisColor</param>
    public void CustomizeAxes(Vector3 xAxisVector, Color3 xAxisColor, Vector3 yAxisVector, Color3 yAxisColor, Vector3 zAxisVector, Color3 zAxisColor)
    {
        // Vectors are used as given, without normalizing. A length-2 vector such as (2,0,0) puts
        // that arrow tip at 50 and its letter at 60 with the defaults.
        _xAxisVector = xAxisVector;
        _yAxisVector = yAxisVector;
        _zAxisVector = zAxisVector;
        _xAxisColor  = xAxisColor;
        _yAxisColor  = yAxisColor;
        _zAxisColor  = zAxisColor;

        _charPosition0 = xAxisVector * _axisCharDistance;
        _charPosition1 = yAxisVector * _axisCharDistance;
        _charPosition2 = zAxisVector * _axisCharDistance;

        // Turns off coordinate system tracking for good, and UpdateAxisModels rebuilds the arrows
        // and materials with the new directions and colors.
        _isAxesCustomized = true;
        UpdateAxisModels();

        // If already rendering, update the rendered image
        if (_sceneViewGpuImage != null)
            Update();
    }

    /// <summary>
    /// Customizes the models that are used to show the axes.
    /// </summary>
    /// <param name="axisLength">axisLength</param>
    /// <param name="axisLineRadius">axisLineRadius</param>
    /// <param name="axisArrowRadius">axisArrowRadius</param>
    /// <param name="axisArrowAngle">axisArrowAngle</param>
    /// <param name="axisLineSegmentsCount">axisLineSegmentsCount</param>
    /// <param name="axisCharDistance">axisCharDistance</param>
    /// <param name="axisCharScale">axisCharScale</param>
    /// <param name="axisCharLineThickness">axisCharLineThickness</param>
    /// <param name="ambientLightIntensity">ambientLightIntensity</param>
    /// <param name="cameraFieldOfView">cameraFieldOfView</param>
    public void CustomizeModels(float axisLength = 25.0f, float axisLineRadius = 1.8f, float axisArrowRadius = 4.4f, float axisArrowAngle = 50.0f, int axisLineSegmentsCount = 8, float axisCharDistance = 30.0f, float axisCharScale = 1.0f, float axisCharLineThickness = 2.0f,
                                    float ambientLightIntensity = 0.15f, float cameraFieldOfView = 45)
    {
        // The letter line width is taken as given and frozen by _isModelsCustomized. Existing
        // letter nodes receive it the next time Update takes its resize branch.
        _axisLength = axisLength;
        _axisLineRadius = axisLineRadius;
        _axisArrowRadius = axisArrowRadius;
        _axisArrowAngle = axisArrowAngle;
        _axisLineSegmentsCount = axisLineSegmentsCount;
        _axisCharDistance = axisCharDistance;
        _axisCharScale = axisCharScale;
        _lineThickness = axisCharLineThickness;

        _ambientLightIntensity = ambientLightIntensity;
        // Applied now if the scene exists. Otherwise creation applies it, but only when it is
        // above zero.
        if (_axisModelScene != null)
            _axisModelScene.SetAmbientLight(ambientLightIntensity);

        _cameraFieldOfView = cameraFieldOfView;
        // Both internal cameras get the new FOV because either one may be active, depending on the
        // type of the followed camera.
        if (_targetPositionCamera != null)
            _targetPositionCamera.FieldOfView = cameraFieldOfView;

        if (_freeCamera != null)
            _freeCamera.FieldOfView = cameraFieldOfView;

        // Arrow geometry and camera distance are updated because length, letter distance, letter
        // scale and FOV all feed the distance formula.
        _isModelsCustomized = true;
        UpdateAxisModels();
        UpdateSceneViewCameraSphericalProperties();

        // If already rendering, update the rendered image
        if (_sceneViewGpuImage != null)
            Update();
    }

    /// <summary>
    /// Pushes the current size, direction and color fields into whichever arrow and letter nodes
    /// exist. It does nothing for nodes that have not been created yet.
    /// </summary>
    private void UpdateAxisModels()
    {
        if (_xAxisModel != null)
        {
            _xAxisModel.EndPosition = _xAxisVector * _axisLength;
            _xAxisModel.Radius = _axisLineRadius;
            _xAxisModel.ArrowRadius = _axisArrowRadius;
            _xAxisModel.ArrowAngle = _axisArrowAngle;
            _xAxisModel.Segments = _axisLineSegmentsCount;
            // Each call creates a new StandardMaterial, so the previous one is disposed first and
            // not left behind.
            _xAxisModel.Material?.Dispose();
            _xAxisModel.Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_xAxisColor);
        }

        if (_yAxisModel != null)
        {
            _yAxisModel.EndPosition = _yAxisVector * _axisLength;
            _yAxisModel.Radius = _axisLineRadius;
            _yAxisModel.ArrowRadius = _axisArrowRadius;
            _yAxisModel.ArrowAngle = _axisArrowAngle;
            _yAxisModel.Segments = _axisLineSegmentsCount;
            _yAxisModel.Material?.Dispose();
            _yAxisModel.Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_yAxisColor);
        }

        if (_zAxisModel != null)
        {
            _zAxisModel.EndPosition = _zAxisVector * _axisLength;
            _zAxisModel.Radius = _axisLineRadius;
            _zAxisModel.ArrowRadius = _axisArrowRadius;
            _zAxisModel.ArrowAngle = _axisArrowAngle;
            _zAxisModel.Segments = _axisLineSegmentsCount;
            _zAxisModel.Material?.Dispose();
            _zAxisModel.Material = new Telrabex.SharpEngine.Materials.StandardMaterial(_zAxisColor);
        }

        // Only the stored letter centers change here. The letter transforms read them the next
        // time UpdateAxisCharRotation sets their matrices.
        _charPosition0 = _xAxisVector * _axisCharDistance;
        _charPosition1 = _yAxisVector * _axisCharDistance;
        _charPosition2 = _zAxisVector * _axisCharDistance;

        // Letter colors follow their axis colors, converted to Color4 for the line nodes.
        if (_lines1 != null)
            _lines1.LineColor = _xAxisColor.ToColor4();

        if (_lines2 != null)
            _lines2.LineColor = _yAxisColor.ToColor4();

        if (_polyLine != null)
            _polyLine.LineColor = _zAxisColor.ToColor4();
    }

    private void ParentSceneView_SceneUpdating(object? sender, EventArgs e)
    {
        // Runs on every parent scene update, but renders only when the panel or camera changed,
        // the size settings are dirty, or the parent's coordinate system changed.
        if (_isUpdateRequired || _isSceneViewSettingsDirty || (_parentSceneView != null && _parentSceneView.Scene.DirtyFlags.HasFlag(Common.SceneDirtyFlags.CoordinateSystemChanged)))
            Update();
    }

    private void ParentSceneView_GpuDeviceCreated(object? sender, EventArgs e)
    {
        if (_parentSceneView != null)
        {
            // Unsubscribes before building, so later back buffer recreations in the parent do not
            // build the panel a second time.
            _parentSceneView.BackBuffersCreated -= ParentSceneView_GpuDeviceCreated;

            if (_parentSceneView.GpuDevice != null)
            {
                _gpuDevice = _parentSceneView.GpuDevice;
                CreateSceneViewAndModels();
            }
        }
    }

    private void SetCamera(ICamera? camera)
    {
        // Skipping the same camera avoids a double subscription. A null camera still clears the
        // previous one through RemoveCameraEvents.
        if (_camera == camera)
            return;

        // Unsubscribe from previous Camera
        RemoveCameraEvents();

        // Subscribe the this.OnCameraChanged to the camera's CameraChanged event.
        // The OnCameraChanged method will mark that the panel needs to be updated
        if (camera != null)
        {
            camera.CameraChanged += OnCameraChanged;
            _camera = camera;
        }
    }

    private void RemoveCameraEvents()
    {
        if (_camera == null)
            return;

        // The handler is removed before the reference is cleared, so the old camera no longer
        // marks this panel for updates.
        _camera.CameraChanged -= OnCameraChanged;
        _camera               = null;
    }

    private void OnCameraChanged(object? sender, EventArgs e)
    {
        // Only marks the panel. Several camera changes within one frame lead to a single render on
        // the next SceneUpdating.
        _isUpdateRequired = true;
    }

    private void CreateGpuImageAndSprite()
    {
        // Dispose previously created GpuImage
        if (_sceneViewGpuImage != null)
        {
            _sceneViewGpuImage.Dispose();
            _sceneViewGpuImage = null;
        }

        // Create new GpuImage
        if (_gpuDevice != null && _axisSceneView != null)
        {
            // The image matches the view's pixel size and swap chain format, single-sampled and
            // device local. It is usable as a transfer destination for the copy and as a sampled
            // texture for the sprite.
            _sceneViewGpuImage = new Telrabex.SharpEngine.Core.GpuImage(_gpuDevice,
                                                                    _axisSceneView.Width,
                                                                    _axisSceneView.Height,
                                                                    _axisSceneView.SwapChainFormat,
                                                                    Telrabex.Vulkan.ImageUsageFlags.TransferDst | Telrabex.Vulkan.ImageUsageFlags.Sampled,
                                                                    Telrabex.Vulkan.MemoryPropertyFlags.DeviceLocal,
                                                                    1,
                                                                    Telrabex.Vulkan.SampleCountFlags.SampleCount1, // Only 1 supported
                                                                    Telrabex.Vulkan.ImageTiling.Optimal,
                                                                    Telrabex.Vulkan.ImageLayout.Undefined,
                                                                    Telrabex.Vulkan.ImageAspectFlags.None,
                                                                    true,
                                                                    0,
                                                                    false,
                                                                    1,
                                                                    false,
                                                                    "CameraAxisPanel")
                                {
                                    // Marks the image as having alpha, so a transparent background
                                    // color shows the parent view through the panel.
                                    HasTransparentPixels = true
                                };
        }
    }

    private void CreateAxisChars()
    {
        // Letter shapes use _axisCharWidth and _axisCharHeight (4 by 6 by default).
        // CustomizeModels does not change these, and letter size is controlled through
        // _axisCharScale.
        CreateAxisCharPositions(_axisCharWidth, _axisCharHeight);

        _charPosition0 = _xAxisVector * _axisCharDistance;
        _charPosition1 = _yAxisVector * _axisCharDistance;
        _charPosition2 = _zAxisVector * _axisCharDistance;

        // Each letter starts as a plain translation to its center. The rotation is added later by
        // UpdateAxisCharRotation.
        _charTransform0 = new Transformations.MatrixTransform(Matrix4x4.CreateTranslation(_charPosition0));
        _charTransform1 = new Transformations.MatrixTransform(Matrix4x4.CreateTranslation(_charPosition1));
        _charTransform2 = new Transformations.MatrixTransform(Matrix4x4.CreateTranslation(_charPosition2));

        _lines1 = new SceneNodes.MultiLineNode(_xCharLinePositions, false, _xAxisColor, _lineThickness, "XAxisChar")
                  {
                      Transform = _charTransform0
                  };

        _lines2 = new SceneNodes.MultiLineNode(_yCharLinePositions, false, _yAxisColor, _lineThickness, "YAxisChar")
                  {
                      Transform = _charTransform1
                  };

        // A miter limit of 2 keeps the joints at the sharp corners of the Z shape from spiking far
        // past the line ends.
        _polyLine = new SceneNodes.PolyLineNode(_zCharLinePositions, _zAxisColor, _lineThickness, "ZAxisChar")
                    {
                        Transform  = _charTransform2,
                        MiterLimit = 2f
                    };

        // When the scene does not exist yet, the nodes are created but not added to any scene.
        if (_axisModelScene != null)
        {
            _axisModelScene.RootNode.Add(_lines1);
            _axisModelScene.RootNode.Add(_lines2);
            _axisModelScene.RootNode.Add(_polyLine);
        }
    }

    private void UpdateSceneViewCameraPosition()
    {
        // Without a followed camera or an offscreen view there is nothing to sync.
        if (_camera == null || _axisSceneView == null)
            return;

        // Check if we are tracking a Spherical (Target Position) camera
        if (_camera is Telrabex.SharpEngine.Cameras.ISphericalCamera sphericalCamera)
        {
            // Created once, at the first sync. Only Heading, Attitude and Bank are copied
            // afterwards, so the axes turn with the main camera at a fixed distance and size.
            if (_targetPositionCamera == null)
            {
                // Create matching Spherical Camera
                _targetPositionCamera = new TargetPositionCamera(null)
                {
                    FieldOfView = _cameraFieldOfView,
                    IsHorizontalFieldOfView = true
                };
                UpdateSceneViewCameraSphericalProperties();
            }

            // Sync the rotation angles (Heading, Attitude, Bank) directly
            _targetPositionCamera.Heading = sphericalCamera.Heading;
            _targetPositionCamera.Attitude = sphericalCamera.Attitude;
            _targetPositionCamera.Bank = sphericalCamera.Bank;

            // Assign to SceneView if not already assigned
            if (!ReferenceEquals(_axisSceneView.Camera, _targetPositionCamera))
                _axisSceneView.Camera = _targetPositionCamera;
        }
        else
        {
            // We are tracking a Free Camera or an arbitrary custom ICamera.
            // Extract Look Direction and Up Direction
            System.Numerics.Vector3 lookDirection;
            System.Numerics.Vector3 upDirection;

            if (_camera is Telrabex.SharpEngine.Cameras.IFreeCamera freeCameraObj)
            {
                // The look direction is the vector from the camera position to its target.
                lookDirection = freeCameraObj.TargetPosition - freeCameraObj.CameraPosition;
                upDirection = freeCameraObj.UpDirection;
            }
            else
            {
                // Fallback for generic ICamera instances
                System.Numerics.Matrix4x4 currentViewMatrix = _camera.GetCameraMatrices(true).Item1;
                lookDirection = new System.Numerics.Vector3(-currentViewMatrix.M13, -currentViewMatrix.M23, -currentViewMatrix.M33);
                upDirection = new System.Numerics.Vector3(currentViewMatrix.M12, currentViewMatrix.M22, currentViewMatrix.M32);
            }

            lookDirection = System.Numerics.Vector3.Normalize(lookDirection);
            upDirection = System.Numerics.Vector3.Normalize(upDirection);

            // Calculate where the camera's position should be located relative to the origin (0,0,0)
            System.Numerics.Vector3 newCameraPosition = -lookDirection * _cameraDistance;

            if (_freeCamera == null)
            {
                _freeCamera = new FreeCamera(null)
                {
                    TargetPosition = new System.Numerics.Vector3(0, 0, 0),
                    CameraPosition = newCameraPosition,
                    UpDirection = upDirection,
                    FieldOfView = _cameraFieldOfView,
                    IsHorizontalFieldOfView = true
                };

                // At this point _cameraDistance may still be unset. The call below recomputes it
                // and repositions the free camera along its look direction at that distance.
                UpdateSceneViewCameraSphericalProperties();

                if (!ReferenceEquals(_axisSceneView.Camera, _freeCamera))
                    _axisSceneView.Camera = _freeCamera;
            }
            else
            {
                // Later syncs move the existing free camera in place, keeping the target at the
                // origin.
                _freeCamera.CameraPosition = newCameraPosition;
                _freeCamera.UpDirection = upDirection;
            }
        }
    }
    
    /// <summary>
    /// Fits the axes, and the letters when shown, inside the view from their center at the origin.
    /// The near and far planes are fixed relative to that distance.
    /// </summary>
    private void UpdateSceneViewCameraSphericalProperties()
    {
        if (_axisSceneView == null || !_axisSceneView.IsInitialized)
            return;

        // Example: 45 degrees gives a half angle of 22.5 degrees, about 0.3927 radians.
        float fieldOfViewRad = Utilities.MathUtils.DegreesToRadians(_cameraFieldOfView) * 0.5f;

        // For better FOV it is better to use the smaller size (width or height)
        if (_axisSceneView.Width > _axisSceneView.Height)
            fieldOfViewRad = fieldOfViewRad * _axisSceneView.Height / _axisSceneView.Width;

        // Add 5% of maxSize so that the axis does not touch all borders
        float maxSize = ShowAxisNames
                            ? _axisCharDistance + Math.Max(_axisCharWidth, _axisCharHeight) * _axisCharScale
                            : _axisLength;

        // Example: 1.05 * 36 / tan(0.3927) = 37.8 / 0.4142, which is about 91.3 units for a square
        // view.
        _cameraDistance = 1.05f * maxSize / MathF.Tan(fieldOfViewRad);

        // Only the target position camera is updated when it exists, and the free camera is
        // updated only when no spherical camera was ever created.
        if (_targetPositionCamera != null)
        {
            _targetPositionCamera.Distance = _cameraDistance;
            _targetPositionCamera.NearPlaneDistance = 1f;
            _targetPositionCamera.FarPlaneDistance = (_cameraDistance + 1);
            _targetPositionCamera.IsAutomaticNearPlaneDistanceCalculation = false;
            _targetPositionCamera.IsAutomaticNearPlaneDistanceCalculation = false;
        }
        else if (_freeCamera != null)
        {
            // Get the current look direction
            Vector3 lookDirection = _freeCamera.GetLookDirection();

            // Update camera position (also translation vector) to match the new distance
            _freeCamera.CameraPosition = _freeCamera.TargetPosition - (lookDirection * _cameraDistance);

            _freeCamera.NearPlaneDistance = 1f;
            _freeCamera.FarPlaneDistance = (_cameraDistance + 1);
            _freeCamera.IsAutomaticNearPlaneDistanceCalculation = false;
            _freeCamera.IsAutomaticNearPlaneDistanceCalculation = false;
        }
    }

    private void UpdateRenderedSpriteProperties()
    {
        // Both the batch and the image must exist. Position and Alignment changes before that are
        // only stored.
        if (_sharedSpriteBatch == null || _sceneViewGpuImage == null)
            return;

        // Re-records the whole batch with the current texture, alignment and position, so it must
        // run again whenever any of these change.
        _sharedSpriteBatch.Begin(true, 1);
        _sharedSpriteBatch.SetSpriteTexture(_sceneViewGpuImage);
        _sharedSpriteBatch.SetCoordinateCenter(Alignment);

        // The image is rendered at supersampled size, so the sprite is drawn at 1 / factor.
        // Example: parent supersampling 2 gives scale 0.5, so a 400 pixel image covers 200 pixels.
        float actSupersamplingFactor = _parentSceneView != null ? 1 / _parentSceneView.SupersamplingFactor : 1f;
        // With Right or Bottom in the alignment, the scaled image width or height is added to the
        // position. Example: Position.X 500, width 200 and factor 1 give 700.
        float finalPositionX = Alignment.HasFlag(Common.PositionTypes.Right) ? _sceneViewGpuImage.Width * actSupersamplingFactor : 0;
        float finalPositionY = Alignment.HasFlag(Common.PositionTypes.Bottom) ? _sceneViewGpuImage.Height * actSupersamplingFactor : 0;

        _sharedSpriteBatch.DrawSprite(new System.Numerics.Vector2(Position.X + finalPositionX, Position.Y + finalPositionY), actSupersamplingFactor, actSupersamplingFactor, 0);

        _sharedSpriteBatch.End();
    }

    private void UpdateAxisCharRotation()
    {
        // The letters are oriented from the followed camera's view matrix, so without a camera
        // they keep their last transform.
        if (_camera == null)
            return;

        if (AlignAxisCharsWithCamera)
        {
            // The camera is updated first so the matrices read below match its latest state.
            _camera.Update(true, false);

            var viewMatrix = _camera.GetCameraMatrices(true).Item1;

            // The chars are rotated with the transposed rotation part of the view matrix so that they face the camera.
            // The scale is adjusted so that the chars keep the same visual distance from the axis when the camera is rotated.

            if (_charTransform0 != null)
            {
                // TransformNormal rotates the letter center into view space without translation,
                // so Z is its depth offset relative to the origin.
                var transformedPosition0 = Vector3.TransformNormal(_charPosition0, viewMatrix);
                // Example: camera distance 91.3 and letter distance 30. Z = 0 gives 121.3/91.3 ≈
                // 1.33, Z = 30 gives 1.0, and Z = -30 gives 121.3/61.3 ≈ 1.98, each times
                // _axisCharScale.
                var currentScale = (_cameraDistance + _axisCharDistance) / Math.Abs(transformedPosition0.Z + _cameraDistance) * _axisCharScale;

                // The upper 3x3 is the transposed view rotation times the scale, and the last row
                // is the letter center. The letter keeps its place on the axis while its local XY
                // plane follows the camera.
                _charTransform0.SetMatrix(new Matrix4x4(viewMatrix.M11 * currentScale, viewMatrix.M21 * currentScale, viewMatrix.M31 * currentScale, 0,
                                                        viewMatrix.M12 * currentScale, viewMatrix.M22 * currentScale, viewMatrix.M32 * currentScale, 0,
                                                        viewMatrix.M13 * currentScale, viewMatrix.M23 * currentScale, viewMatrix.M33 * currentScale, 0,
                                                        _charPosition0.X,              _charPosition0.Y,              _charPosition0.Z,              1));
            }

            if (_charTransform1 != null)
            {
                var transformedPosition1 = Vector3.TransformNormal(_charPosition1, viewMatrix);
                var currentScale = (_cameraDistance + _axisCharDistance) / Math.Abs(transformedPosition1.Z + _cameraDistance) * _axisCharScale;

                _charTransform1.SetMatrix(new Matrix4x4(viewMatrix.M11 * currentScale, viewMatrix.M21 * currentScale, viewMatrix.M31 * currentScale, 0,
                                                        viewMatrix.M12 * currentScale, viewMatrix.M22 * currentScale, viewMatrix.M32 * currentScale, 0,
                                                        viewMatrix.M13 * currentScale, viewMatrix.M23 * currentScale, viewMatrix.M33 * currentScale, 0,
                                                        _charPosition1.X,              _charPosition1.Y,              _charPosition1.Z,              1));
            }

            if (_charTransform2 != null)
            {
                var transformedPosition2 = Vector3.TransformNormal(_charPosition2, viewMatrix);
                var currentScale = (_cameraDistance + _axisCharDistance) / Math.Abs(transformedPosition2.Z + _cameraDistance) * _axisCharScale;

                _charTransform2.SetMatrix(new Matrix4x4(viewMatrix.M11 * currentScale, viewMatrix.M21 * currentScale, viewMatrix.M31 * currentScale, 0,
                                                        viewMatrix.M12 * currentScale, viewMatrix.M22 * currentScale, viewMatrix.M32 * currentScale, 0,
                                                        viewMatrix.M13 * currentScale, viewMatrix.M23 * currentScale, viewMatrix.M33 * currentScale, 0,
                                                        _charPosition2.X,              _charPosition2.Y,              _charPosition2.Z,              1));
            }

            // Records that the transforms now hold a rotation, so turning alignment off later
            // triggers a single reset.
            _needsResetCameraRotation = true;
            return;
        }

        if (_needsResetCameraRotation)
        {
            // Resets each letter to a plain translation, after which the letters show in their
            // scene orientation.
            if (_charTransform0 != null)
                _charTransform0.SetMatrix(Matrix4x4.CreateTranslation(_charPosition0));

            if (_charTransform1 != null)
                _charTransform1.SetMatrix(Matrix4x4.CreateTranslation(_charPosition1));

            if (_charTransform2 != null)
                _charTransform2.SetMatrix(Matrix4x4.CreateTranslation(_charPosition2));

            _needsResetCameraRotation = false;
        }
    }

    /// <summary>
    /// MemberNotNull lets CreateAxisChars pass the three arrays to node constructors without null
    /// checks.
    /// </summary>
    [MemberNotNull(nameof(_xCharLinePositions), nameof(_yCharLinePositions), nameof(_zCharLinePositions))]
    private void CreateAxisCharPositions(float width, float height)
    {
        // With the default 4 by 6 size, halfWidth is 2 and halfHeight is 3, and the top* names
        // hold the negated values.
        var halfWidth     = width * 0.5f;
        var topHalfWidth  = -halfWidth;
        var halfHeight    = height * 0.5f;
        var topHalfHeight = -halfHeight;

        // X
        _xCharLinePositions = new Vector3[4];
        // Two segments, the pairs 0-1 and 2-3, forming the diagonals (-2,3)-(2,-3) and
        // (-2,-3)-(2,3) for X.
        _xCharLinePositions[0] = new Vector3(topHalfWidth, halfHeight, 0);
        _xCharLinePositions[1] = new Vector3(halfWidth, topHalfHeight, 0);
        _xCharLinePositions[2] = new Vector3(topHalfWidth, topHalfHeight, 0);
        _xCharLinePositions[3] = new Vector3(halfWidth, halfHeight, 0);

        // Y
        _yCharLinePositions = new Vector3[6];
        // Three segments from the center (0,0) to (-2,3), (2,3) and (0,-3), forming a Y.
        _yCharLinePositions[0] = new Vector3(0, 0, 0);
        _yCharLinePositions[1] = new Vector3(topHalfWidth, halfHeight, 0);
        _yCharLinePositions[2] = new Vector3(0, 0, 0);
        _yCharLinePositions[3] = new Vector3(halfWidth, halfHeight, 0);
        _yCharLinePositions[4] = new Vector3(0, 0, 0);
        _yCharLinePositions[5] = new Vector3(0, topHalfHeight, 0);

        // Z
        _zCharLinePositions = new Vector3[4];
        // Drawn as one connected line in this order: (-2,3) to (2,3), then diagonally to (-2,-3),
        // then to (2,-3), forming a Z.
        _zCharLinePositions[0] = new Vector3(topHalfWidth, halfHeight, 0);
        _zCharLinePositions[1] = new Vector3(halfWidth,  halfHeight, 0);
        _zCharLinePositions[2] = new Vector3(topHalfWidth, topHalfHeight, 0);
        _zCharLinePositions[3] = new Vector3(halfWidth,  topHalfHeight, 0);
    }

    private void ShowOrHideAxisNames(bool showAxisNames)
    {
        // Hidden nodes stay in the scene, so showing them again needs no rebuild.
        Telrabex.SharpEngine.Common.SceneNodeVisibility visibility = showAxisNames ? Telrabex.SharpEngine.Common.SceneNodeVisibility.Visible : Telrabex.SharpEngine.Common.SceneNodeVisibility.Hidden;

        if (_lines1 != null)
            _lines1.Visibility = visibility;

        if (_lines2 != null)
            _lines2.Visibility = visibility;

        if (_polyLine != null)
            _polyLine.Visibility = visibility;
    }

    private void ParentSceneView_Disposing(object? sender, bool disposingCompletely)
    {
        // Dispose only once
        if (!IsDisposed)
            Dispose();
    }

    /// <summary>
    /// Dispose removes all objects that are created for this panel.
    /// </summary>
    public void Dispose()
    {
        // Dispose only once
        if (IsDisposed)
            return;

        // Detaches from the camera first, so camera changes no longer touch a disposed panel.
        RemoveCameraEvents();

        if (_parentSceneView != null)
        {
            // Unsubscribes from the parent and removes the overlay sprite batch, so the parent no
            // longer draws or updates this panel.
            _parentSceneView.Disposing      -= ParentSceneView_Disposing;
            _parentSceneView.SceneUpdating -= ParentSceneView_SceneUpdating;

            if (_sharedSpriteBatch != null)
            {
                _parentSceneView.RemoveSpriteBatch(_sharedSpriteBatch, true);
                _sharedSpriteBatch = null;
            }

            _parentSceneView = null;
        }

        // The GpuImage is released before the offscreen view and scene, and each is disposed only
        // if it was created.
        if (_sceneViewGpuImage != null)
        {
            _sceneViewGpuImage.Dispose();
            _sceneViewGpuImage = null;
        }

        _axisSceneView?.Dispose();
        _axisModelScene?.Dispose();

        // Set last, so Dispose returns early when it is called again.
        IsDisposed = true;
    }
}
