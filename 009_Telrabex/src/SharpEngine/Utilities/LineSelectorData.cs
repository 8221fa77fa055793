using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// LineSelectorData class us used by the <see cref="LineSelectionHelper"/> class to store required data for selecting lines.
/// <para>Most important part of the selection is the calculation of view positions - these are the screen coordinates of the original positions.</para>
/// <para>This class also calculates bounding box for all view positions. With this we can skip checking the rest of line selection is the mouse is outside of the bounding box.</para>
/// <para>Calling the GetClosestDistance finds the closest distance between the 2D line and specified screen position (for example mouse position), if this distance is smaller than the specified maxSelectionDistance, then the line was hit by the mouse.</para>
/// <para>The position does not have to be the mouse position - it can be any other 2D screen position.</para>
/// <para>The reason why we need to call LineSelectionHelper class to get the lines that were hit by the mouse (or some other screen position) is that LineSelectionHelper additionally finds the line with the smallest distance.</para>
/// <br/>
/// <para>When calling the GetClosestDistance method, we also save the closest value. We can then check the last line position index (where the line was hit) and we can also call the GetClosestPositionOnLine method that calculates the 3D position where the 2D screen position was hit on the 3D line.</para>
/// </summary>
/// <remarks>
/// <para>Example of how to use LineSelectorData:</para>
/// <code>
/// // First we create LineSelectorData - it is best to create it outside the mouse event.
/// var lineSelectorData = new LineSelectorData(wireCrossLineNode);
/// 
/// // Then inside mouse up event, we call the GetClosestDistance method and pass the mouse position
/// var closestDistance = lineSelectorData.GetClosestDistance(mousePosition, maxSelectionDistance: 8);
///
/// // If the distance is less than the maxSelectionDistance (in the example above it is 8 pixels),
/// // then the line was hit by mouse
/// if (closestDistance &lt; 8)
/// {
///     var mousePosition3D = lineSelectorData.GetClosestPositionOnLine(mousePosition);
///     if (!float.IsNaN(mousePosition3D.X))
///         // we have a valid mousePosition3D value
///     else 
///         // take original x, y or z position as the hit result or skip this selection
/// }
/// // else - not hit because the closest distance is greater then maxSelectionDistance
/// </code>
/// </remarks>
public class LineSelectorData
{
    private const int MIN_POSITION_COUNT_FOR_BOUNDING_BOX = 30;

    private Vector3[] _originalPositions;
    private bool _isLineStrip;

    private Vector2[]? _viewPositions;
    private Vector3[]? _boundingBoxCorners;

    private float _minScreenX;
    private float _minScreenY;
    private float _maxScreenX;
    private float _maxScreenY;

    private bool _isBoundingBoxAvailable;        // store if _minScreenX, _minScreenY, _maxScreenX, _maxScreenY are available

    private Matrix4x4 _lastMatrix;
    private float _lastDpiScaleX;
    private float _lastDpiScaleY;
    private bool _isBoundingBoxBehindTheCamera;

    private LineBaseNode? _lineNode;
    private bool _adjustLineDistanceWithLineThickness;
    private float _lastClosestDistance;
    private int _lastLinePositionIndex;
    private SceneView? _sceneView;
    private Transform? _transform;
    private bool _checkBoundingBox;

    /// <summary>
    /// Gets the calculated screen positions in DIPs (for moved lines - they are not snapped to pixels)
    /// </summary>
    public Vector2[]? ViewPositions => _viewPositions;

    /// <summary>
    /// LineNode (LineNode or MultiLineNode) that was used to create this LineSelectorData or null if this LineSelectorData was crated by passing positions array.
    /// </summary>
    public LineBaseNode? LineNode
    {
        get => _lineNode;
        private set => _lineNode = value;
    }

    /// <summary>
    /// Gets or sets the line thickness that will be taken into account to adjust the closest distance when getting the closest distance.
    /// <para>This parameter is automatically set when creating the LineSelectorData.</para>
    /// </summary>
    public float UsedLineThickness { get; set; } = 0;

    /// <summary>
    /// Gets a value indicating whether the line distance is adjusted with <see cref="UsedLineThickness">UsedLineThickness</see>. Default is true.
    /// </summary>
    public bool AdjustLineDistanceWithLineThickness
    {
        get => _adjustLineDistanceWithLineThickness;
        set => _adjustLineDistanceWithLineThickness = value;
    }


    /// <summary>
    /// Gets the last closest screen position distance a to 2D line
    /// </summary>
    public float LastDistance
    {
        get => _lastClosestDistance;
        private set => _lastClosestDistance = value;
    }

    /// <summary>
    /// Gets index of 2D line point that is closest to the last GetClosestDistance mouse position in _viewPosition array
    /// </summary>
    public int LastLinePositionIndex
    {
        get => _lastLinePositionIndex;
        private set => _lastLinePositionIndex = value;
    }

    /// <summary>
    /// Gets or sets SceneView that was used to calculate selection line points by using its camera and dpi settings.
    /// </summary>
    public SceneView? SceneView
    {
        get => _sceneView;
        set => _sceneView = value;
    }

    /// <summary>
    /// Gets or sets a Transform that were used to transform LineNode's 3D position to its view position.
    /// <para>
    /// The PositionsTransform is usually copied from LineNodes parent nodes (by using <see cref="Node.GetAbsoluteTransform"/> method).</para>
    /// <para>Note that LineNode's Transform is not taken into account when calculating ViewPositions. If the LineNode has a
    /// non-identity Transform assigned, then it is required that we also copy the node's Transform.</para>
    /// </summary>
    public Transform? PositionsTransform
    {
        get => _transform;
        set => _transform = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether to use bounding box to filter out lines that are completely outside of the
    /// bounding box around the line. Default is false for line with less the 30 points (<see cref="MIN_POSITION_COUNT_FOR_BOUNDING_BOX"/>) - in this case we expect to have all points visible on screen and no much clipping.
    /// </summary>
    public bool CheckBoundingBox
    {
        get => _checkBoundingBox;
        set
        {
            _checkBoundingBox = value;
            if (!value)
                _boundingBoxCorners = null; // release the 3D BoundingBox corners
        }
    }

    /// <summary>
    /// Gets a value indicating whether the entire bounding box is behind the camera.
    /// <para>
    /// Initial value is false and is set to true only when calling CalculatePositions and when bounding box is in camera's near plane clipping area(z &lt; 0)
    /// </para>
    /// </summary>
    public bool IsBoundingBoxBehindTheCamera => _isBoundingBoxBehindTheCamera;


    /// <summary>
    /// Gets the screen (view) positions that define the 2D bounding box around the lines (minX, minY position)
    /// </summary>
    public Vector2 MinScreenPositionsBoundingBox => new Vector2(_minScreenX, _minScreenY);

    /// <summary>
    /// Gets the screen (view) positions that define the 2D bounding box around the lines (maxX, maxY positions)
    /// </summary>
    public Vector2 MaxScreenPositionsBoundingBox => new Vector2(_maxScreenX, _maxScreenY);

    /// <summary>
    /// Initializes a new instance of the <see cref="LineSelectorData"/> class from a specified <see cref="LineNode"/> object.
    /// <para>Note that the -node is not automatically updated if the line node is changed; you need to call <see cref="UpdateLinePositions"/> method in this case.</para>
    /// </summary>
    /// <param name="lineNode">A line node that will be used for line selection.</param>
    /// <param name="adjustLineDistanceWithLineThickness">Determines whether the closest distance to line should be adjusted with the lineNode's LineThickness. Default is true.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public LineSelectorData(LineBaseNode lineNode, bool adjustLineDistanceWithLineThickness = true) : this(lineNode, sceneView: null, adjustLineDistanceWithLineThickness)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LineSelectorData"/> class from a specified array of [Vector3](xref:System.Numerics.Vector3) positions.
    /// </summary>
    /// <param name="originalPositions">Vector3 array that contains the original 3D positions.</param>
    /// <param name="isLineStrip">A value indicating whether the positions represent a LineStrip or LineList.</param>
    public LineSelectorData(Vector3[] originalPositions, bool isLineStrip) : this(originalPositions, isLineStrip, sceneView: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LineSelectorData"/> class from a specified <see cref="LineNode"/> object and a <see cref="SceneView"/>.
    /// <para>
    /// Note that the LineNode's transform is not automatically taken into account when calculating view position.
    /// Most of the time we want to also copy the LineNode's parent nodes transform to the <see cref="PositionsTransform"/> property.
    /// </para>
    /// </summary>
    /// <param name="lineNode">A line node that will be used for line selection.</param>
    /// <param name="sceneView">SceneView that will be used to calculate the view positions.</param>
    /// <param name="adjustLineDistanceWithLineThickness">Determines whether the closest distance to line should be adjusted with the lineNode's LineThickness. Default is true.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public LineSelectorData(LineBaseNode lineNode, SceneView? sceneView, bool adjustLineDistanceWithLineThickness = true)
    {
        if (lineNode == null)
            throw new ArgumentNullException(nameof(lineNode));

        SceneView = sceneView;

        LineNode = lineNode;

        AdjustLineDistanceWithLineThickness = adjustLineDistanceWithLineThickness;
        if (adjustLineDistanceWithLineThickness)
            UsedLineThickness = LineNode.LineThickness;

        UpdateLinePositions();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LineSelectorData"/> class from a specified Vector3 positions and a <see cref="SceneView"/>.
    /// <para>
    /// Note that the LineNode's transform is not automatically taken into account when calculating view position.
    /// Most of the time we want to also copy the LineNode's parent nodes transform to the <see cref="PositionsTransform"/> property.
    /// </para>
    /// </summary>
    /// <param name="originalPositions">Vector3 array that contains the original 3D positions.</param>
    /// <param name="isLineStrip">A value indicating whether the positions represent a LineStrip or LineList.</param>
    /// <param name="sceneView">SceneView that will be used to calculate the view positions.</param>
    /// <exception cref="ArgumentNullException">Thrown if the specified positions array (originalPositions parameter) is null.</exception>
    /// <exception cref="ArgumentException">Thrown if the specified positions (originalPositions) array contains less than two positions.</exception>
    public LineSelectorData(Vector3[] originalPositions, bool isLineStrip, SceneView? sceneView)
    {
        if (originalPositions == null)
            throw new ArgumentNullException(nameof(originalPositions));
        if (originalPositions.Length < 2)
            throw new ArgumentException("The originalPositions array must at least contain two 3D positions", nameof(originalPositions));

        _originalPositions = originalPositions;
        _isLineStrip = isLineStrip;

        SceneView = sceneView;
        LineNode = null;

        AdjustLineDistanceWithLineThickness = false;
        _lastLinePositionIndex = -1;

        CheckBoundingBox = _originalPositions.Length >= MIN_POSITION_COUNT_FOR_BOUNDING_BOX;
    }

    /// <summary>
    /// Updates the internal LineSelectorData from the LineNode.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void UpdateLinePositions()
    {
        if (LineNode == null)
            throw new Exception("LineNode is not set. UpdateLinePositions can only be called when LineSelectionData is created from a LineNode.");

        if (LineNode is MultiLineBaseNode multiLine)
        {
            _originalPositions = multiLine.GetPositions();
            _isLineStrip = multiLine.GetIsLineStrip();
        }
        else if (LineNode is LineNode pointLine)
        {
            _originalPositions = new Vector3[2];
            _originalPositions[0] = pointLine.StartPosition;
            _originalPositions[1] = pointLine.EndPosition;
        }
        else
        {
            throw new Exception("Unknown line type " + LineNode.GetType().Name + ". Currently only LineNode and MultiLineBaseNode (for example MultiLineNode or LineGridNode) are supported.");
        }

        _lastLinePositionIndex = -1;
        LastDistance = float.MaxValue;

        if (_originalPositions != null)
            CheckBoundingBox = _originalPositions.Length >= MIN_POSITION_COUNT_FOR_BOUNDING_BOX;
    }



    /// <summary>
    /// Method that calculates 2D view (screen) positions for <see cref="ViewPositions"/> using the <see cref="SceneView"/> that was specified when creating this LineSelectorData.
    /// <para>You can use <see cref="LineSelectionHelper.GetLineSelectionData(LineBaseNode,FrameworkElement?)"/> to create both <see cref="LineSelectionHelper"/> and <see cref="LineSelectorData"/> objects that are already prepared for line selection.</para>
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void CalculateViewPositions()
    {
        if (SceneView == null)
            throw new InvalidOperationException("SceneView is not defined. Set it in LineSelectionData contructor or after it is created.");

        var gotWorldToView     = SceneView.GetWorldToViewportMatrix(out var worldToViewMatrix, false);
        if (!gotWorldToView && SceneView.Camera != null)
        {
            SceneView.Camera.Update(forceMatrixUpdate: false);

            // Try getting matrix again
            gotWorldToView = SceneView.GetWorldToViewportMatrix(out worldToViewMatrix, true);
        }

        if (!gotWorldToView)
            throw new Exception("Cannot calculate the screen positions for line selection because getting the WorldToViewport matrix from SceneView failed.");

        CalculateViewPositions(in worldToViewMatrix, SceneView.DpiScaleX, SceneView.DpiScaleY);
    }

    /// <summary>
    /// Method that calculates 2D view (screen) positions for <see cref="ViewPositions"/> using the specified worldToViewMatrix and dpiScale.
    /// <para>You can use <see cref="LineSelectionHelper.GetLineSelectionData(LineBaseNode,FrameworkElement?)"/> to create both <see cref="LineSelectionHelper"/> and <see cref="LineSelectorData"/> objects that are already prepared for line selection.</para>
    /// </summary>
    /// <param name="worldToViewMatrix">mapping matrix from 3D world space to 2D screen space</param>
    /// <param name="dpiScaleX">DPI scale in X direction (usually <see cref="SceneView.DpiScaleX">SceneView.DpiScaleX</see> value)</param>
    /// <param name="dpiScaleY">DPI scale in Y direction (usually <see cref="SceneView.DpiScaleY">SceneView.DpiScaleY</see> value)</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void CalculateViewPositions(in Matrix4x4 worldToViewMatrix, float dpiScaleX, float dpiScaleY)
    {
        // worldToView   = world * modelToWorld * worldToViewport
        Matrix4x4 usedMatrix;
        bool useWorldMatrix;

        var positionsTransform = PositionsTransform;       // Created because the "PositionsTransform" is a property and we would have to read it multiple times.
        if (positionsTransform != null && !positionsTransform.Value.IsIdentity)
        {
            usedMatrix = positionsTransform.Value;
            useWorldMatrix = true;
        }
        else if (LineNode != null && !LineNode.IsWorldMatrixIdentity)
        {
            usedMatrix = LineNode.WorldMatrix;
            useWorldMatrix = true;
        }
        else
        {
            usedMatrix = Matrix4x4.Identity;
            useWorldMatrix = false;
        }


        if (AdjustLineDistanceWithLineThickness && LineNode != null) // Also check for null because AdjustLineDistanceWithLineThickness can be set to true from the user
            UsedLineThickness = LineNode.LineThickness;
        else
            UsedLineThickness = 0;

        // We have to use into ref to allow stack allocation
        if (useWorldMatrix)
        {
            var worldToViewUsedMatrix = usedMatrix * worldToViewMatrix;
            CalculateViewPositionsInternal(in worldToViewUsedMatrix, dpiScaleX, dpiScaleY, CheckBoundingBox);
        }
        else
        {
            CalculateViewPositionsInternal(in worldToViewMatrix, dpiScaleX, dpiScaleY, CheckBoundingBox); // pass by ref to avoid coping matrix
        }
    }

    /// <summary>
    /// Main method that updates ViewPositions
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CalculateViewPositionsInternal(in Matrix4x4 worldToViewMatrix, float dpiScaleX, float dpiScaleY, bool calculateBoundingBox)
    {
        if (_originalPositions == null)
        {
            _viewPositions = null;
            return;
        }

        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minY = float.MaxValue;
        var maxY = float.MinValue;

        _lastDpiScaleX = dpiScaleX;
        _lastDpiScaleY = dpiScaleY;

        int positionsCount;

        if (calculateBoundingBox)
        {
            // Use bounding box
            if (_boundingBoxCorners == null)
            {
                CreateBoundingBoxCorners(); // This method creates _boundingBoxCorners 

                if (_boundingBoxCorners == null)
                    return; // BoundingBox corners could not be created
            }

            var boundingBoxCorners = _boundingBoxCorners; // store in local variable for faster access

            bool isEntireBoundingBoxBehindTheCamera = true;

            // Transform all bounding box corner points and find min/max values
            for (int i = 0; i < boundingBoxCorners.Length; i++)
            {
                var originalPosition = boundingBoxCorners[i];
                var transFormedPosition = Vector4.Transform(new Vector4(originalPosition, 1), worldToViewMatrix);

                var viewPosition = new Vector2(transFormedPosition.X / (transFormedPosition.W * dpiScaleX), transFormedPosition.Y / (transFormedPosition.W * dpiScaleY));

                var value = viewPosition.X;

                if (value < minX)
                    minX = value;

                if (value > maxX)
                    maxX = value;


                value = viewPosition.Y;

                if (value < minY)
                    minY = value;

                if (value > maxY)
                    maxY = value;


                // Check if this point is behind the camera
                // Note that here could be a bug because we check if all corners are behind the camera, but this can happen even if
                // bounding boxes corner points are NOT behind the camera.
                isEntireBoundingBoxBehindTheCamera &= transFormedPosition.Z < 0; // if is transformedVector.Z is not lower then 0, byte(transformedVector.Z < 0) will be 0
            }

            _minScreenX = minX - UsedLineThickness;
            _minScreenY = minY - UsedLineThickness;
            _maxScreenX = maxX + UsedLineThickness;
            _maxScreenY = maxY + UsedLineThickness;

            _isBoundingBoxAvailable = true;

            // Store last values so CalculateBoundingBox method can be called
            _lastMatrix = worldToViewMatrix;
            _isBoundingBoxBehindTheCamera = isEntireBoundingBoxBehindTheCamera;

            return;
        }

        positionsCount = _originalPositions.Length;

        if (_isLineStrip)
        {
            // isLineList is false in LineStrip
            var previousPoint = _originalPositions[0];
            var previousTransformedPoint = Vector4.Transform(new Vector4(previousPoint, 1), worldToViewMatrix);

            int finalViewPositionsCount = (positionsCount - 1) * 2; // positionsCount - 1 is the number of lines, * 2 because in worst case the line can cross the near-plane
            if (_viewPositions != null && _viewPositions.Length < finalViewPositionsCount)
            {
                // release the array if there is not enough space
                _viewPositions = null;
            }

            if (_viewPositions == null) // we have no or not enough space for points in resultPoints
            {
                // create a new resultPoints array with the required size (cannot really shrink if less points are needed)
                _viewPositions = new Vector2[finalViewPositionsCount];
            }

            int index = 0;

            for (int i = 1; i < positionsCount; i++)
            {
                var currentPoint = _originalPositions[i];
                var currentTransformedPoint = Vector4.Transform(new Vector4(currentPoint, 1), worldToViewMatrix);

                Vector2 currentViewPosition, nextViewPosition;


                if (previousTransformedPoint.Z < 0 && currentTransformedPoint.Z < 0)
                {
                    // skip
                    // Both positions are behind the camera and will not be visible
                    currentViewPosition = new Vector2(float.MinValue, float.MinValue);
                    nextViewPosition = new Vector2(float.MinValue, float.MinValue);
                }
                else
                {
                    if (previousTransformedPoint.Z < 0)
                    {
                        // Clip line in a correct way. Just taking the first point of the line and keeping the second point was not correct.

                        float clipInterpolation = -previousTransformedPoint.Z / (currentTransformedPoint.Z - previousTransformedPoint.Z) * 1.001f;
                        previousPoint = new Vector3(
                                                    previousPoint.X + (currentPoint.X - previousPoint.X) * clipInterpolation,
                                                    previousPoint.Y + (currentPoint.Y - previousPoint.Y) * clipInterpolation,
                                                    previousPoint.Z + (currentPoint.Z - previousPoint.Z) * clipInterpolation);

                        previousTransformedPoint = Vector4.Transform(new Vector4(previousPoint, 1), worldToViewMatrix);
                    }

                    currentViewPosition = new Vector2(previousTransformedPoint.X / (previousTransformedPoint.W * dpiScaleX), previousTransformedPoint.Y / (previousTransformedPoint.W * dpiScaleY));

                    if (currentTransformedPoint.Z < 0)
                    {
                        // Clip line in a correct way. Just taking the first point of the line and keeping the second point was not correct.

                        float clipInterpolation = previousTransformedPoint.Z / (previousTransformedPoint.Z - currentTransformedPoint.Z) * 0.999f;
                        var clippedPoint = new Vector3(
                                                   previousPoint.X + (currentPoint.X - previousPoint.X) * clipInterpolation,
                                                   previousPoint.Y + (currentPoint.Y - previousPoint.Y) * clipInterpolation,
                                                   previousPoint.Z + (currentPoint.Z - previousPoint.Z) * clipInterpolation);

                        var clippedTransformedPoint = Vector4.Transform(new Vector4(clippedPoint, 1), worldToViewMatrix);
                        nextViewPosition = new Vector2(clippedTransformedPoint.X / (clippedTransformedPoint.W * dpiScaleX), clippedTransformedPoint.Y / (clippedTransformedPoint.W * dpiScaleY));
                    }
                    else
                    {
                        nextViewPosition = new Vector2(currentTransformedPoint.X / (currentTransformedPoint.W * dpiScaleX), currentTransformedPoint.Y / (currentTransformedPoint.W * dpiScaleY));
                    }
                }

                _viewPositions[index] = currentViewPosition;
                _viewPositions[index + 1] = nextViewPosition;
                index += 2;


                var value = currentViewPosition.X; // fetch X only once

                if (value < minX)
                    minX = value;

                if (value > maxX)
                    maxX = value;


                value = currentViewPosition.Y;
                if (value < minY)
                    minY = value;

                if (value > maxY)
                    maxY = value;


                value = nextViewPosition.X;
                if (value < minX)
                    minX = value;

                if (value > maxX)
                    maxX = value;


                value = nextViewPosition.Y;
                if (value < minY)
                    minY = value;

                if (value > maxY)
                    maxY = value;

                previousPoint = currentPoint;
                previousTransformedPoint = currentTransformedPoint;
            }
        }
        else
        {
            if (_viewPositions != null && _viewPositions.Length < positionsCount)
            {
                // release the array if there is not enough space
                _viewPositions = null;
            }

            if (_viewPositions == null) // we have no or not enough space for points in resultPoints
            {
                // create a new resultPoints array with the required size (cannot really shrink if less points are needed)
                _viewPositions = new Vector2[positionsCount];
            }

            // If there are 3 positions, then last one will be ignored
            positionsCount = positionsCount - positionsCount % 2; // Round down to get even number because there are two positions per each line

            for (int i = 0; i < positionsCount; i += 2)
            {
                var currentPoint = _originalPositions[i];
                var nextPoint = _originalPositions[i + 1];

                var currentTransformedPoint = Vector4.Transform(new Vector4(currentPoint, 1), worldToViewMatrix);
                var nextTransformedPoint = Vector4.Transform(new Vector4(nextPoint, 1), worldToViewMatrix);

                Vector2 currentViewPosition, nextViewPosition;

                if (currentTransformedPoint.Z < 0 && nextTransformedPoint.Z < 0)
                {
                    // Both are behind the camera - skip this line
                    currentViewPosition = new Vector2(float.MinValue, float.MinValue);
                    nextViewPosition = new Vector2(float.MinValue, float.MinValue);
                }
                else
                {
                    if (currentTransformedPoint.Z < 0)
                    {
                        // Clip line

                        float clipInterpolation = -currentTransformedPoint.Z / (nextTransformedPoint.Z - currentTransformedPoint.Z) * 1.001f;
                        currentPoint = new Vector3(
                                                   currentPoint.X + (nextPoint.X - currentPoint.X) * clipInterpolation,
                                                   currentPoint.Y + (nextPoint.Y - currentPoint.Y) * clipInterpolation,
                                                   currentPoint.Z + (nextPoint.Z - currentPoint.Z) * clipInterpolation);

                        currentTransformedPoint = Vector4.Transform(new Vector4(currentPoint, 1), worldToViewMatrix);
                    }

                    if (nextTransformedPoint.Z < 0)
                    {
                        // Clip line

                        float clipInterpolation = currentTransformedPoint.Z / (currentTransformedPoint.Z - nextTransformedPoint.Z) * 0.999f;
                        nextPoint = new Vector3(
                                                currentPoint.X + (nextPoint.X - currentPoint.X) * clipInterpolation,
                                                currentPoint.Y + (nextPoint.Y - currentPoint.Y) * clipInterpolation,
                                                currentPoint.Z + (nextPoint.Z - currentPoint.Z) * clipInterpolation);

                        nextTransformedPoint = Vector4.Transform(new Vector4(nextPoint, 1), worldToViewMatrix);
                    }

                    currentViewPosition = new Vector2(currentTransformedPoint.X / (currentTransformedPoint.W * dpiScaleX), currentTransformedPoint.Y / (currentTransformedPoint.W * dpiScaleY));
                    nextViewPosition = new Vector2(nextTransformedPoint.X / (nextTransformedPoint.W * dpiScaleX), nextTransformedPoint.Y / (nextTransformedPoint.W * dpiScaleY));
                }


                // Check min and max values
                _viewPositions[i] = currentViewPosition;
                _viewPositions[i + 1] = nextViewPosition;

                var value = currentViewPosition.X; // first only once X position

                if (value < minX)
                    minX = value;

                if (value > maxX)
                    maxX = value;

                value = currentViewPosition.Y; // first only once Y position
                if (value < minY)
                    minY = value;

                if (value > maxY)
                    maxY = value;

                value = nextViewPosition.X; // then only once X position
                if (value < minX)
                    minX = value;

                if (value > maxX)
                    maxX = value;

                value = nextViewPosition.Y; // then only once Y position
                if (value < minY)
                    minY = value;

                if (value > maxY)
                    maxY = value;
            }
        }

        _minScreenX = minX - UsedLineThickness;
        _minScreenY = minY - UsedLineThickness;
        _maxScreenX = maxX + UsedLineThickness;
        _maxScreenY = maxY + UsedLineThickness;

        _isBoundingBoxAvailable = false; // _minScreenX, _minScreenY, _maxScreenX, _maxScreenY are already set - we do not need to call CalculateBoundingBox method when calling GetClosestDistance method
    }

    /// <summary>
    /// Gets the closest 2D distance from the line points to the specified screen position
    /// </summary>
    /// <param name="screenPosition">screen position (for example mouse position)</param>
    /// <param name="maxSelectionDistance">If set to non-zero value, then selection distance is taken into account the UsedLineThickness and if the return distance is lower then the specified maxSelectionDistance, then the line was hit by the mouse</param>
    /// <returns>Closest distance from line points to the specified screen position in DIPs.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public float GetClosestDistance(Vector2 screenPosition, float maxSelectionDistance)
    {
        _lastLinePositionIndex = -1;

        if (CheckBoundingBox)
        {
            maxSelectionDistance += UsedLineThickness;   // always take thickness of line into account

            if (_isBoundingBoxAvailable)
            {
                if (_isBoundingBoxBehindTheCamera || screenPosition.X < _minScreenX - maxSelectionDistance || screenPosition.X > _maxScreenX + maxSelectionDistance || screenPosition.Y < _minScreenY - maxSelectionDistance || screenPosition.Y > _maxScreenY + maxSelectionDistance)
                {
                    _lastClosestDistance = float.MaxValue; // clear lastClosestDistance
                    return float.MaxValue; // no need to check - the specified screenPosition is outside of bounding box around lines
                }

                CalculateViewPositionsInternal(in _lastMatrix, _lastDpiScaleX, _lastDpiScaleY, calculateBoundingBox: false);
            }
            else if (!_isBoundingBoxAvailable && _viewPositions == null)
            {
                throw new Exception("CalculateViewPositions was not called before GetClosestDistance");
            }

            if (screenPosition.X < _minScreenX - maxSelectionDistance
                || screenPosition.X > _maxScreenX + maxSelectionDistance
                || screenPosition.Y < _minScreenY - maxSelectionDistance
                || screenPosition.Y > _maxScreenY + maxSelectionDistance)
            {
                _lastClosestDistance = float.MaxValue; // clear lastClosestDistance
                return float.MaxValue; // no need to check - the specified screenPosition is outside of bounding box around lines
            }
        }

        if (_viewPositions == null)
        {
            if (_originalPositions == null || _originalPositions.Length == 0)
            {
                _lastClosestDistance = float.MaxValue;
                return float.MaxValue;
            }

            throw new Exception("CalculateViewPositions was not called before GetClosestDistance");
        }

        int viewPositionsCount = _viewPositions.Length;

        int closestIndex = -1;
        var squaredClosestDistance = float.MaxValue;

        for (int i = 0; i < viewPositionsCount - 1; i += 2) // a LineList with an odd positions count has one unused view position at the end
        {
            var p1 = _viewPositions[i];
            var p2 = _viewPositions[i + 1];

            float currentSqrDistance; // next point is closer

            // Implementation taken from "http://geomalgorithms.com/a02-_lines.html"
            float vectorXSpan = p1.X - p2.X;
            float vectorYSpan = p1.Y - p2.Y;

            // 1. check if 1st point is closest
            float xDiffToPoint1 = screenPosition.X - p1.X;
            float yDiffToPoint1 = screenPosition.Y - p1.Y;
            float projectionScale = vectorXSpan * xDiffToPoint1 + vectorYSpan * yDiffToPoint1;

            if (projectionScale > 0)
            {
                currentSqrDistance = xDiffToPoint1 * xDiffToPoint1 + yDiffToPoint1 * yDiffToPoint1;
            }
            else // 2. check if 2nd point is closest
            {
                float xDiffToPoint2 = screenPosition.X - p2.X;
                float yDiffToPoint2 = screenPosition.Y - p2.Y;

                if (-vectorXSpan * xDiffToPoint2 - vectorYSpan * yDiffToPoint2 > 0)
                {
                    currentSqrDistance = xDiffToPoint2 * xDiffToPoint2 + yDiffToPoint2 * yDiffToPoint2;
                }
                else // 3. closest distance is perpendicular
                {
                    var baseScale = vectorXSpan * yDiffToPoint2 - vectorYSpan * xDiffToPoint2; // xDiff  and yDiff are already to point 2

                    var distanceFromLine = baseScale * baseScale / (vectorXSpan * vectorXSpan + vectorYSpan * vectorYSpan);
                    currentSqrDistance = distanceFromLine; // from Pythagorean theorem
                }
            }

            if (currentSqrDistance < squaredClosestDistance)
            {
                squaredClosestDistance = currentSqrDistance;
                closestIndex = i;
            }
        }

        var distance = (float)Math.Sqrt(squaredClosestDistance);

        if (UsedLineThickness > 0) // this is really uncommon for wire cross lines; supporting it here to provide a more complete solution
        {
            distance -= UsedLineThickness * 0.5f;

            if (distance < 0)
                distance = 0;
        }

        if (closestIndex < 0)
        {
            _lastLinePositionIndex = -1;
            _lastClosestDistance = float.MaxValue;
        }
        else
        {
            if (_isLineStrip)
                closestIndex /= 2;   // convert from ViewPositions index to original positions index

            _lastClosestDistance = distance;
            _lastLinePositionIndex = closestIndex;
        }

        return distance;
    }


    /// <summary>
    /// This is the main method of LineSelectorData that allows to get 3D position where the 2D mouse position hit the original line.
    /// </summary>
    /// <param name="screenPosition">2D screen position (usually mouse position)</param>
    /// <returns>Vector3 position where screenPosition was hit on the original 3D line. If result is Vector3(NaN, NaN, NaN), then the line was not hit.</returns>
    /// <exception cref="InvalidOperationException">Thrown when GetClosestPositionOnLine is called the SceneView is not assigned.</exception>
    public Vector3 GetClosestPositionOnLine(Vector2 screenPosition)
    {
        if (SceneView == null)
            throw new InvalidOperationException("Getting a closest position requires SceneView to be defined. It can be set when creating LineSelection data or after it is created by setting SceneView property.");

        var ray = SceneView.GetRayFromCamera(screenPosition.X, screenPosition.Y, true);

        if (!ray.IsValid)
            return new Vector3(float.NaN, float.NaN, float.NaN); // we were not able to get a ray - can happen if cameras' LookDirection is the same as UpDirection

        return GetClosestPositionOnLine(_lastLinePositionIndex, ray.Position, ray.Direction);
    }

    /// <summary>
    /// This is the main method of LineSelectorData that allows to get 3D position where the 2D mouse position hit the original line.
    /// </summary>
    /// <param name="rayOrigin">ray origin (for example camera position)</param>
    /// <param name="rayDirection">ray direction (for example vector into the screen)</param>
    /// <returns>Vector3 position where screenPosition was hit on the original 3D line. If result is Vector3(NaN, NaN, NaN), then the line was not hit.</returns>
    public Vector3 GetClosestPositionOnLine(Vector3 rayOrigin, Vector3 rayDirection)
    {
        return GetClosestPositionOnLine(_lastLinePositionIndex, rayOrigin, rayDirection);
    }

    /// <summary>
    /// This is the main method of LineSelectorData that allows to get 3D position where the 2D mouse position hit the original line.
    /// </summary>
    /// <param name="linePositionIndex">Index to the closest line within the _originalPositions</param>
    /// <param name="rayOrigin">ray origin (for example camera position)</param>
    /// <param name="rayDirection">ray direction (for example vector into the screen)</param>
    /// <returns>Vector3 position where screenPosition was hit on the original 3D line. If result is Vector3(NaN, NaN, NaN), then the line was not hit.</returns>
    public Vector3 GetClosestPositionOnLine(int linePositionIndex, Vector3 rayOrigin, Vector3 rayDirection)
    {
        if (linePositionIndex < 0 || _originalPositions == null || linePositionIndex >= _originalPositions.Length - 1)
            return new Vector3(float.NaN, float.NaN, float.NaN);

        var p1 = _originalPositions[linePositionIndex];
        var p2 = _originalPositions[linePositionIndex + 1];

        // get positions transform
        Matrix4x4 usedMatrix;
        bool useWorldMatrix;

        var positionsTransform = PositionsTransform; // Created because the "PositionsTransform" is a property and we would have to read it multiple times.
        if (positionsTransform != null && !positionsTransform.Value.IsIdentity)
        {
            usedMatrix = positionsTransform.Value;
            useWorldMatrix = true;
        }
        else if (LineNode != null && !LineNode.IsWorldMatrixIdentity)
        {
            usedMatrix = LineNode.WorldMatrix;
            useWorldMatrix = true;
        }
        else
        {
            usedMatrix = Matrix4x4.Identity;
            useWorldMatrix = false;
        }

        if (useWorldMatrix)
        {
            p1 = Vector3.Transform(p1, usedMatrix);
            p2 = Vector3.Transform(p2, usedMatrix);
        }

        // Find the intersection between X3DBaseLine and mouse ray
        // Using: https://en.wikipedia.org/wiki/Line%E2%80%93line_intersection#Non-intersecting_lines
        // and: http://geomalgorithms.com/a07-_distance.html#dist3D_Segment_to_Segment (found using LinqPad C# Miscellaneous > Find distance between - segment and ray).     

        var line1 = new Ray(p1, p2 - p1);
        var line2 = new Ray(rayOrigin, rayDirection);

        return GetClosestPositionOnLine(line1, line2);
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateBoundingBoxCorners()
    {
        var boundingBox = BoundingBox.FromPoints(_originalPositions!);
        _boundingBoxCorners = boundingBox.GetCorners();
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Vector3 GetClosestPositionOnLine(Ray line1, Ray line2)
    {
        // Using: https://en.wikipedia.org/wiki/Line%E2%80%93line_intersection#Non-intersecting_lines
        // and: http://geomalgorithms.com/a07-_distance.html#dist3D_Segment_to_Segment (found using LinqPad C# Miscellaneous > Find distance between - segment and ray).     
        if (line1.Position == line2.Position)
            return line1.Position;

        Vector3 crossProduct = Vector3.Cross(line1.Direction, line2.Direction);
        if (crossProduct != new Vector3())
        {
            Span<float> array = stackalloc float[12];

            array[0] = line1.Direction.X;
            array[1] = -line2.Direction.X;
            array[2] = crossProduct.X;
            array[3] = line2.Position.X - line1.Position.X;
            array[4] = line1.Direction.Y;
            array[5] = -line2.Direction.Y;
            array[6] = crossProduct.Y;
            array[7] = line2.Position.Y - line1.Position.Y;
            array[8] = line1.Direction.Z;
            array[9] = -line2.Direction.Z;
            array[10] = crossProduct.Z;
            array[11] = line2.Position.Z - line1.Position.Z;

            int rowCount = 3;
            {
                int columnCount = 4;

                for (var k = 0; k < columnCount - 1; k++)
                {
                    for (var j = k; j < rowCount; j++)
                    {
                        if (array[k + j * columnCount] != 0f)
                        {
                            if (k != j)
                            {
                                for (var i = k; i < columnCount; i++)
                                {
                                    var swapValue = array[i + j * columnCount];
                                    array[i + j * columnCount] = array[i + k * columnCount];
                                    array[i + k * columnCount] = swapValue;
                                }
                            }

                            j = k;
                            for (var i = 0; i < rowCount; i++)
                            {
                                if (i == j)
                                    continue;

                                var factor = array[k + i * columnCount] / array[k + j * columnCount];
                                array[k + i * columnCount] = 0f;
                                for (int l = k + 1; l < columnCount; l++)
                                {
                                    array[l + i * columnCount] -= factor * array[l + j * columnCount];
                                    array[l + j * columnCount] /= array[k + j * columnCount];
                                }

                                array[k + j * columnCount] = 1f;
                            }

                            break;
                        }
                    }
                }
            }

            float segment1Position = array[3];
            float segment2Position = array[7];

            if (segment2Position >= 0)
            {
                if (segment1Position >= 0 && segment1Position <= 1)
                {
                    return line1.Position + segment1Position * line1.Direction;
                }

                if (segment1Position < 0)
                {
                    return line1.Position;
                }

                if (segment1Position > 1)
                {
                    return line1.Position + line1.Direction;
                }
            }

            if (segment1Position >= 0 && segment1Position <= 1 && segment2Position >= 0)
            {
                return line1.Position + segment1Position * line1.Direction;
            }
        }

        line1.NormalizeDirection();
        line2.NormalizeDirection();

        var diff13 = line2.Position - line1.Position;
        var dot1343 = Vector3.Dot(line1.Direction, diff13); //d1343
        var dot4321 = Vector3.Dot(line2.Direction, -diff13);

        if (dot1343 < 0 && dot4321 < 0)
            return line1.Position; // return point that is closer to ray1 (because this method is used by PointLine and WireCross lines that use the Position as the most likely final result)

        var p1 = line1.Position + dot1343 * line1.Direction;
        // point1 is closes point on line1 to line2 - this is already good enough as it uses just a few math operations but for the most accurate result we need to check the projection of point2 on line1.

        var pb = line2.Position - p1;

        var pa = line1.Position;
        var d4321u1 = line2.Position + dot4321 * line2.Direction - pa;

        if (dot4321 < 0)
            return p1; // positionOnLine1 is closest (because projection of point2 on line1 is behind position1 - see the previous if statement)

        if (dot1343 < 0)
            return pa; // position1 is closest

        // position1 and position2 were before start of lines - return the one that is closer to other line

        if (pb.LengthSquared() <= d4321u1.LengthSquared())
            return p1;

        return pa; // the point on second line that is closer to the line1
    }
}
