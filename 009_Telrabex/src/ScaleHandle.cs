using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

/// <summary>
/// Handle that converts mouse movement into a scale factor along its axis (or a uniform scale when the axis has zero length).
/// </summary>
internal class ScaleHandle : IPointMapper
{
    private readonly ManualInputEventsManager _manualInputEventsManager;

    private Vector2 _axisScreenDirection;
    public float dragLength;
    private Vector2 _mouseDownPosition;

    private StandardMaterial _defaultMaterial;
    private StandardTransform? _transformToChangeRef;
    private bool _isZeroLength;
    private float _sensitivity = 50f;
    private Vector2 _screenDirection;
    private Vector3 _axis;
    private readonly MeshModelNode _handleModel;
    private bool _isEnabled = true;
    private bool _isHighlighted;
    private bool _isDragging;

    private float _length;
    private float _width;
    private float _thickness;
    private Color3 _color;
    private Material _highlightMaterial = StandardMaterials.Yellow;


    public bool IsZeroLength
    {
        get => _isZeroLength;
        private set => _isZeroLength = value;
    }

    public float Sensitivity
    {
        get => _sensitivity;
        set => _sensitivity = value;
    }

    public Vector2 ScreenDirection
    {
        get => _screenDirection;
        set => _screenDirection = value;
    }

    public Vector3 Axis
    {
        get => _axis;
        private set => _axis = value;
    }

    public MeshModelNode MeshNode => _handleModel;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            if (_isHighlighted == value || !IsEnabled)
                return;

            if (value)
                MeshNode.Material = _highlightMaterial;
            else if (!IsDragging)
                MeshNode.Material = _defaultMaterial;

            _isHighlighted = value;
        }
    }

    public bool IsDragging
    {
        get => _isDragging;
        private set => _isDragging = value;
    }

    public float Length
    {
        get => _length;
        set
        {
            if (_length == value)
                return;

            _length = value;
            var mesh = CreateHandleMesh(Axis, value, _width, _thickness);
            MeshNode.Mesh = mesh;
        }
    }

    public float Width
    {
        get => _width;
        set
        {
            if (_width == value)
                return;

            _width = value;
            var mesh = CreateHandleMesh(Axis, _length, value, _thickness);
            MeshNode.Mesh = mesh;
        }
    }

    public float Thickness
    {
        get => _thickness;
        set
        {
            if (_thickness == value)
                return;

            _thickness = value;
            var mesh = CreateHandleMesh(Axis, _length, _width, value);
            MeshNode.Mesh = mesh;
        }
    }

    public Color3 Color
    {
        get => _color;
        set
        {
            _color = value;
            if (_defaultMaterial != null)
                _defaultMaterial.DiffuseColor = value;
        }
    }

    public Material HighlightMaterial
    {
        get => _highlightMaterial;
        set
        {
            _highlightMaterial = value;
            if (IsHighlighted)
                MeshNode.Material = value;
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="manualInputEventsManager">ManualInputEventsManager that is a part of the Scene</param>
    /// <param name="axis">axis of the handle; when its length is zero, the handle scales uniformly</param>
    /// <param name="length">length of the handle</param>
    /// <param name="width">width of the handle line</param>
    /// <param name="thickness">size of the box at the end of the handle</param>
    /// <param name="color">color of the handle</param>
    /// <param name="name">optional name of the handle</param>
    public ScaleHandle(ManualInputEventsManager manualInputEventsManager, Vector3 axis, 
                       float length, float width, float thickness, 
                       Color3 color, string? name = null)
    { 
        if (manualInputEventsManager == null)
            throw new ArgumentNullException(nameof(manualInputEventsManager));

        _manualInputEventsManager = manualInputEventsManager;

        _color = color;
        _length = length;
        _width = width;
        _thickness = thickness;

        var axisLength = axis.Length();
        IsZeroLength = MathUtils.IsZero(axisLength);

        if (!IsZeroLength)
            axis /= axisLength;

        Axis = axis;
        ScreenDirection = new Vector2(0, -1);

        var standardMesh = CreateHandleMesh(axis, length, _width, _thickness);

        _defaultMaterial = new StandardMaterial(color);
        _handleModel = new MeshModelNode(standardMesh, _defaultMaterial, name ?? "ScaleHandle");
    }



    public void SetTransform(StandardTransform transformToChange)
    {
        _transformToChangeRef = transformToChange;
    }


    public void Push(Vector2 mousePosition)
    {
        _mouseDownPosition = mousePosition;

        if (HasVisualRepresentation())
            IsDragging = true;
    }

    public void Reset()
    {
        IsDragging = false;

        if (!IsHighlighted)
            MeshNode.Material = _defaultMaterial;
    }

    public Vector3 Map(Vector2 mousePosition)
    {
        if (!IsDragging)
            return Vector3.One;


        float scaleChange;
        Vector3 scaleVector;

        if (IsZeroLength && Sensitivity > 0)
        {
            // Uniform scale: use the movement in the ScreenDirection
            var screenDotProduct = Vector2.Dot(new Vector2(mousePosition.X - _mouseDownPosition.X, mousePosition.Y - _mouseDownPosition.Y), ScreenDirection);

            if (screenDotProduct > 0)
                scaleChange = 1 + screenDotProduct / Sensitivity;
            else
                scaleChange = 1 / (1 - screenDotProduct / Sensitivity);

            scaleVector = new Vector3(scaleChange, scaleChange, scaleChange);
        }
        else
        {
            // Get a dot product to detect whether the mouse moves in the direction of the axis on the screen or in the opposite direction
            var vectorDotProduct = Vector2.Dot(mousePosition - _mouseDownPosition, _axisScreenDirection);

            if (vectorDotProduct > 0)
                scaleChange = 1 + vectorDotProduct / dragLength; // increase value when we move mouse in the axis direction
            else
                scaleChange = 1 / (1 - vectorDotProduct / dragLength); // decrease value when we move the mouse in the opposite direction

            if (Math.Abs(Axis.X) > 0.5)
                scaleVector = new Vector3(scaleChange, 1, 1);
            else if (Math.Abs(Axis.Y) > 0.5)
                scaleVector = new Vector3(1, scaleChange, 1);
            else if (Math.Abs(Axis.Z) > 0.5)
                scaleVector = new Vector3(1, 1, scaleChange);
            else
                scaleVector = Axis * scaleChange;
        }

        return scaleVector;
    }

    /// <summary>
    /// Method that gets the length of the handle on the screen (at least 1).
    /// </summary>
    /// <returns>length of the handle on the screen or 0 when the handle cannot be projected to the screen</returns>
    public float GetDragLength()
    { 
        if (!HasVisualRepresentation())
            return 0;

        return dragLength;
    }


    private static StandardMesh CreateHandleMesh(Vector3 axis, float length, float width, float thickness)
    {
        StandardMesh? lineMesh;
        StandardMesh endBoxMesh;
        StandardMesh combinedMesh;

        if (length > thickness)
        {
            // The line goes from the origin to the start of the end box
            var lineLength = length - thickness;

            var lineMeshPosition = new Vector3(axis.X * lineLength * 0.5f, axis.Y * lineLength * 0.5f, axis.Z * lineLength * 0.5f);

            // The size of the line box in the axis direction is its length, in other directions its width
            var lineMeshSize = new Vector3(Math.Abs(axis.X) > 0.5f ? lineLength : width, Math.Abs(axis.Y) > 0.5f ? lineLength : width, Math.Abs(axis.Z) > 0.5f ? lineLength : width);

            lineMesh = MeshFactory.CreateBoxMesh(lineMeshPosition, lineMeshSize);
        }
        else
        {
            lineMesh = null;
            length = thickness;
        }

        // The end box is placed at the end of the handle
        var endBoxMeshPosition = new Vector3(axis.X * (length - thickness * 0.5f), axis.Y * (length - thickness * 0.5f), axis.Z * (length - thickness * 0.5f));

        var endBoxMeshSize = new Vector3(thickness, thickness, thickness);

        endBoxMesh = MeshFactory.CreateBoxMesh(endBoxMeshPosition, endBoxMeshSize);

        if (lineMesh != null)
            combinedMesh = MeshUtils.CombineMeshes(lineMesh, endBoxMesh);
        else
            combinedMesh = endBoxMesh;

        return combinedMesh;
    }


    private bool HasVisualRepresentation()
    {
        var sceneView = _manualInputEventsManager.SceneView;

        Vector3 startPosition;
        Vector3 endPosition;

        if (!MeshNode.IsWorldMatrixIdentity)
        {
            var worldMatrix = MeshNode.WorldMatrix;
            startPosition = new Vector3(worldMatrix.M41, worldMatrix.M42, worldMatrix.M43);
            endPosition = Vector3.Transform(Axis * Length, worldMatrix);
        }
        else
        {
            startPosition = new Vector3(0, 0, 0);
            endPosition = Axis * Length;
        }

        // Project the start and end of the handle to the screen
        var startScreenPosition = sceneView.Point3DTo2D(startPosition, false);
        var endScreenPosition = sceneView.Point3DTo2D(endPosition, false);

        if (float.IsNaN(startScreenPosition.X) || float.IsNaN(endScreenPosition.X))
            return false;

        var screenVector = endScreenPosition - startScreenPosition;
        var screenLength = screenVector.Length();

        _axisScreenDirection = screenVector / screenLength;
        dragLength = Math.Max(1f, screenLength);

        return true;
    }
}
