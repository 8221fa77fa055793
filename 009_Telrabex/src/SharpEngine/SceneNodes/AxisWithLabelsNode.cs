using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System;
using System.Collections.Generic;
using System.Numerics; // System.Numerics must always be after the Telrabex.SharpEngine.Common.Transformations (and similar) because SharpEngine uses Vector2, ... by default, but sometimes we want to overwrite this with System.Numerics)
using MathF = System.MathF;


namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// AxisWithLabelsNode holds a line that in addition to line also includes labels that are created under the line.
/// </summary>
public class AxisWithLabelsNode : AxisWithLabelsBaseNode
{
    /// <summary>
    /// Title directions as last passed to UpdateAxisTitleTextDirection. CalculateTextDirections
    /// compares new results against them to decide whether the title node must be recreated.
    /// </summary>
    private Vector3 _axisTitle_labelDirectionVector;
    private Vector3 _axisTitle_labelLookDirection;

    /// <summary>
    /// Value-label directions saved at the end of OnTicksPositionsChanged. A mismatch with newly
    /// adjusted directions triggers a rebuild of all value labels.
    /// </summary>
    private Vector3 _valueLabels_labelDirectionVector;
    private Vector3 _valueLabels_labelLookDirection;

    /// <summary>
    /// Tracks whether OnCameraChanged is attached, so the handler is attached and detached at most
    /// once per camera.
    /// </summary>
    private bool _hasCameraChangedEvent;
    private bool _recalculateTextDirections = true;

    /// <summary>
    /// Value label nodes created by this axis. Only these are removed from ValueLabelsGroupNode and
    /// disposed on rebuild.
    /// </summary>
    private List<SceneNode> _valueLabelItemNodes = new List<SceneNode>();

    private Action<int, SceneNode>? _valueLabelCreatedCallback;

    private GroupNode? _valueLabelsGroupNode;
    private SceneNode? _axisTitleTextNode;

    private bool _updateOnCameraChanges = true;
    private ICamera? _camera;

    private BitmapTextCreator? _titleBitmapTextCreator;
    private BitmapTextCreator? _labelsBitmapTextCreator;

    private bool _adjustFirstLabelPosition;
    private bool _adjustLastLabelPosition;
    /// <summary>
    /// Fraction of ValueLabelsFontSize by which the first or last label is moved along the axis. A
    /// value of 0 leaves the labels in place.
    /// </summary>
    private float _labelAdjustmentFactor = 0.45f;

    private bool _isRightToLeftText;

    #region Public and Internal properties

    /// <summary>
    /// Gets the <see cref="GroupNode"/> that holds all the value TextNode
    /// </summary>
    public GroupNode? ValueLabelsGroupNode
    {
        get { return _valueLabelsGroupNode; }
        private set { _valueLabelsGroupNode = value; }
    }

    /// <summary>
    /// Gets the axis title <see cref="SceneNode"/>.
    /// The node can by a <see cref="TextNode"/> or a <see cref="LinesModelNode"/>.
    /// </summary>
    public SceneNode? AxisTitleTextNode
    {
        get { return _axisTitleTextNode; }
        private set { _axisTitleTextNode = value; }
    }

    /// <summary>
    /// Gets or sets a boolean that indicates whether to update this node
    /// when the <see cref="Camera"/> changes (when <see cref="Camera"/> property is not null).
    /// Set this property to false to improve performance when using large number of AxisWithLabelsNode object.
    /// The default value is true.
    /// </summary>
    public bool UpdateOnCameraChanges
    {
        get { return _updateOnCameraChanges; }
        set
        {
            if (_updateOnCameraChanges == value)
                return;

            _updateOnCameraChanges = value;

            // When updates are turned back on, the camera may have moved while no handler was
            // attached, so directions are recomputed right away.
            if (value)
            {
                RegisterCameraEvent();
                _recalculateTextDirections = true;
                UpdateTextDirections(); // call UpdateTextDirections (even when IsVisible is false)
            }
            else
            {
                UnregisterCameraEvent();
            }
        }
    }

    /// <summary>
    /// Gets or sets a camera that is used to determine the optimal text positions and directions.
    /// Set this to null when external camera is not available.
    /// </summary>
    public ICamera? Camera
    {
        get { return _camera; }
        set
        {
            if (_camera == value)
                return;

            // Detach before replacing _camera. UnregisterCameraEvent works on the current _camera,
            // so swapping first would leave the old camera holding the handler.
            UnregisterCameraEvent();

            _camera = value;
            _recalculateTextDirections = true;

            // Registration respects UpdateOnCameraChanges. With it false, directions change only
            // through explicit UpdateTextDirections calls.
            if (value != null && _updateOnCameraChanges)
                RegisterCameraEvent();

            // Without a title node, directions are left to the next OnUpdate, because
            // _recalculateTextDirections is now set.
            if (AxisTitleTextNode != null)
                UpdateTextDirections(); // call UpdateTextDirections (even when IsVisible is false)
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="BitmapTextCreator"/> that is used to create the title <see cref="SceneNode"/>.
    /// </summary>
    public BitmapTextCreator? TitleBitmapTextCreator
    {
        get { return _titleBitmapTextCreator; }
        set
        {
            if (_titleBitmapTextCreator == value)
                return;

            _titleBitmapTextCreator = value;

            RequestUpdateAxisTitle();
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="BitmapTextCreator"/> that is used to create the value label <see cref="SceneNode"/> objects.
    /// </summary>
    public BitmapTextCreator? LabelsBitmapTextCreator
    {
        get { return _labelsBitmapTextCreator; }
        set
        {
            if (_labelsBitmapTextCreator == value)
                return;

            _labelsBitmapTextCreator = value;
            RequestUpdateValuesPositions();
        }
    }

    /// <summary>
    /// Gets or sets a boolean that indicates whether to adjust the value label of the first major tick position.
    /// </summary>
    public bool AdjustFirstLabelPosition
    {
        get { return _adjustFirstLabelPosition; }
        set
        {
            if (_adjustFirstLabelPosition == value)
                return;

            _adjustFirstLabelPosition = value;
            RequestUpdateValuesPositions();
        }
    }

    /// <summary>
    /// Gets or sets a boolean that indicates whether to adjust the value label of the last major tick position.
    /// </summary>
    public bool AdjustLastLabelPosition
    {
        get { return _adjustLastLabelPosition; }
        set
        {
            if (_adjustLastLabelPosition == value)
                return;

            _adjustLastLabelPosition = value;
            RequestUpdateValuesPositions();
        }
    }

    /// <summary>
    /// Gets or sets a label adjustment factor to improve label text position for first and last labels.
    /// The default value is 0.45 for an avarage font. Set the value to 0 to disable any adjustment for the label text position.
    /// </summary>
    public float LabelAdjustmentFactor
    {
        get { return _labelAdjustmentFactor; }
        set
        {
            if (_labelAdjustmentFactor == value)
                return;

            _labelAdjustmentFactor = value;
            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets whether the axis is used as a horizontal line and the labels are rendered from right to left.
    /// </summary>
    public bool IsRightToLeftText
    {
        get { return _isRightToLeftText; }
        set
        {
            if (_isRightToLeftText == value)
                return;

            _isRightToLeftText = value;

            RequestUpdateValuesPositions();
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="axisStartPosition">start position fo the axis</param>
    /// <param name="axisEndPosition">end position fo the axis</param>
    /// <param name="camera">optional <see cref="ICamera"/> object that is used to determine the optimal label text directions</param>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(Vector3 axisStartPosition, Vector3 axisEndPosition, ICamera? camera = null, string? axisTitle = null, string? nodeName = null)
        : this(axisTitle, nodeName)
    {
        AxisStartPosition = axisStartPosition;
        AxisEndPosition   = axisEndPosition;

        // Camera is set after the axis positions, so any direction update it triggers uses the
        // final axis.
        Camera = camera;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="camera">optional <see cref="ICamera"/> object that is used to determine the optimal label text directions</param>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(ICamera? camera, string? axisTitle = null, string? nodeName = null)
        : this(axisTitle, nodeName)
    {
        Camera = camera;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(string? axisTitle = null, string? nodeName = null)
        : base(axisTitle, nodeName ?? (axisTitle != null ? axisTitle + "Axis" : nameof(AxisWithLabelsNode)))
    {
        // Only the constructors assign ValueLabelsGroupNode, so it is always set after
        // construction.
        ValueLabelsGroupNode = new GroupNode(Name + "ValueLabelsGroup");
        Add(ValueLabelsGroupNode);
    }

    #endregion

    #region Constructors with BitmapTextCreator

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="bitmapTextCreator">
    ///     BitmapTextCreator for labels and axis title
    /// <para>
    ///     Optional when scene information is available.
    /// </para>
    /// </param>
    /// <param name="axisStartPosition">start position fo the axis</param>
    /// <param name="axisEndPosition">end position fo the axis</param>
    /// <param name="camera">optional <see cref="ICamera"/> object that is used to determine the optimal label text directions</param>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(BitmapTextCreator bitmapTextCreator, Vector3 axisStartPosition, Vector3 axisEndPosition, ICamera? camera = null, string? axisTitle = null, string? nodeName = null)
        : this(bitmapTextCreator, axisTitle, nodeName)
    {
        AxisStartPosition = axisStartPosition;
        AxisEndPosition   = axisEndPosition;

        Camera = camera;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="bitmapTextCreator">
    ///     BitmapTextCreator for labels and axis title
    /// <para>
    ///     Optional when scene information is available.
    /// </para>
    /// </param>
    /// <param name="camera">optional <see cref="ICamera"/> object that is used to determine the optimal label text directions</param>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(BitmapTextCreator bitmapTextCreator, ICamera? camera, string? axisTitle = null, string? nodeName = null)
        : this(bitmapTextCreator, axisTitle, nodeName)
    {
        Camera = camera;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="bitmapTextCreator">
    ///     BitmapTextCreator for labels and axis title
    /// <para>
    ///     Optional when scene information is available.
    /// </para>
    /// </param>
    /// <param name="axisTitle">optional axis title string</param>
    /// <param name="nodeName">optional name for this axis node.</param>
    public AxisWithLabelsNode(BitmapTextCreator bitmapTextCreator, string? axisTitle = null, string? nodeName = null)
        : base(axisTitle, nodeName ?? (axisTitle != null ? axisTitle + "Axis" : nameof(AxisWithLabelsNode)))
    {
        // A null creator is rejected here. The other constructors leave both creators null for
        // OnInitializeSceneResources to fill from the scene.
        ArgumentNullException.ThrowIfNull(bitmapTextCreator, nameof(bitmapTextCreator));
        _titleBitmapTextCreator = bitmapTextCreator;
        _labelsBitmapTextCreator = bitmapTextCreator;

        ValueLabelsGroupNode = new GroupNode(Name + "ValueLabelsGroup");
        Add(ValueLabelsGroupNode);
    }

    #endregion

    #region OnInitializeSceneResources

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Creators not supplied are taken from the scene default. A creator set through the
        // properties is kept.
        if (_titleBitmapTextCreator == null)
            _titleBitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(scene);

        if (_labelsBitmapTextCreator == null)
            _labelsBitmapTextCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(scene);

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    #endregion

    #region UpdateAxisTitle

    void UpdateAxisTitle()
    {
        if (AxisTitleTextNode == null)
            return;

        if (!IsVisible) // Do not call UpdateAxisTitle if IsVisible is false, but keep the isAxisTitleDirty = true, then we will call UpdateAxisTitle when IsVisible is set to true.
            return;

        // A non-empty title is refreshed by recreating its text node with the current directions.
        // An empty title removes and disposes the node.
        if (!string.IsNullOrEmpty(AxisTitle))
        {
            UpdateAxisTitleDirections();
        }
        else if (AxisTitleTextNode != null)
        {
            this.Remove(AxisTitleTextNode);

            (AxisTitleTextNode as IDisposable)?.Dispose();
            AxisTitleTextNode = null;
        }

        // Cleared only after a visible update, so a hidden axis keeps the title pending.
        isAxisTitleDirty = false;
    }

    #endregion

    #region OnTicksPositionsChanged

    /// <summary>
    /// OnTicksPositionsChanged is called after tickValues or labelFormatter is changed, and after OnAxisLinePropertiesChanged was called.
    /// <para>
    /// In this method we can get the actual tick values by calling <see cref="LineAxisBaseNode.GetActualTickValues"/>.
    /// </para>
    /// </summary>
    protected override void OnTicksPositionsChanged()
    {
        // A hidden axis skips the rebuild and sets isTickValuesDirty, which also stops OnUpdate
        // from doing title and direction work.
        if (!IsVisible)
        {
            isTickValuesDirty = true;
            return; // if IsNodeVisible is false then we will call this method after the IsNodeVisible is set to true
        }


        // Without computed label positions no labels can be placed, so the tick line update runs
        // instead and this call ends.
        if (valueLabelPositions == null)
        {
            UpdateTicksMultiLinePositions();
            return;
        }

        var bitmapTextCreator = _labelsBitmapTextCreator;

        // Before scene initialization there may be no creator. In that case labels are not rebuilt
        // and the existing ones stay.
        if (bitmapTextCreator == null)
            return;


        // Following code is very similar to UpdateTicksMultiLinePositions + lineNode.Positions = ... 
        // just that we update valueLabelNodes 

        Vector3 axisStartPosition = AxisStartPosition;

        // The labels can be rendered on the right or left side of axis line
        // To do this, we need to normalize the axis line direction and find a perpendicular vector
        Vector3 axisDir  = AxisEndPosition - axisStartPosition;
        Vector3 lineDirN = Vector3.Normalize(axisDir);


        // First set labelDirectionVector and lookDirection for value labels as they are the same for all labels
        Vector3 upDirectionVector = Vector3.Normalize(RightDirectionVector);

        // Value labels read along RightDirectionVector, with the axis direction as their look
        // direction. AdjustLabelDirections may flip either one for the camera.
        Vector3 labelDirectionVector = upDirectionVector;
        Vector3 labelLookDir         = lineDirN;

        AdjustLabelDirections(ref labelDirectionVector, ref labelLookDir);

        // upDirectionVector is flipped after labelDirectionVector was copied from it, so the flip
        // only affects text anchoring and the title offset.
        if (!IsRenderingOnRightSideOfAxis)
            upDirectionVector *= -1f; // reverse up direction when rendering on left side of axis
     
        float valuesRange = GetValuesRange();

        // Make sure we have correct minVal & maxValue even if MinimumValue > MaximumValue.
        float minValue = MinimumValue;
        float maxValue = MaximumValue;

        if (maxValue < minValue)
            minValue = maxValue;

        // Remove all previous values TextNodes from ValueLabelsGroupNode
        if (_valueLabelsGroupNode != null)
        {
            // Labels are recreated, not updated in place, so previous nodes are removed and
            // disposed first.
            foreach (var valueLabelNode in _valueLabelItemNodes)
            {
                _valueLabelsGroupNode.Remove(valueLabelNode);
                (valueLabelNode as IDisposable)?.Dispose();
            }

            _valueLabelItemNodes.Clear();
        }

        // Width of the widest label, used to push the title clear of the labels. It stays 0 when
        // no label is created.
        var maxValueLabelWidth = 0f;

        if (majorTickValues != null && valueLabels != null)
        {
            float   valueLabelsFontSize  = this.ValueLabelsFontSize;
            Color4  valueLabelsColor     = this.ValueLabelsColor;

            // Sentinels that match no index. With both adjust flags off, or all labels empty, no
            // label is moved.
            int adjustFirstLabelIndex = int.MaxValue;
            int adjustLastLabelIndex = int.MinValue;

            if (_adjustFirstLabelPosition || _adjustLastLabelPosition)
            {
                // When AdjustFirstLabelPosition or AdjustLastLabelPosition is true then we first need to find which 
                // label is the first non-empty, and which one is the last non empty
                for (var i = 0; i < valueLabels.Count; i++)
                {
                    var text = valueLabels[i];
                    if (!string.IsNullOrEmpty(text))
                    {
                        if (i < adjustFirstLabelIndex)
                            adjustFirstLabelIndex = i;

                        if (i > adjustLastLabelIndex)
                            adjustLastLabelIndex = i;
                    }
                }
            }


            for (var i = 0; i < majorTickValues.Count; i++)
            {
                var value = majorTickValues[i];

                // Position of the tick along the axis. With minValue 0 and a range of 100, value
                // 25 gives 0.25. Ticks outside 0..1 get no label.
                var normalizedPos = (value - minValue) / valuesRange;

                // Do not create values TextNodes for tickValues thatv are outsi of Min and Max values
                if (normalizedPos < 0f || normalizedPos > 1f)
                    continue;

                string? valueText = null;

                // valueLabels may be shorter than majorTickValues. Missing entries stay null and
                // get no label.
                if (valueLabels.Count > i)
                    valueText = valueLabels[i];

                // A tick without a computed label position is skipped as well.
                if (valueLabelPositions == null || valueLabelPositions.Count <= i)
                    continue;

                var labelPosition = valueLabelPositions[i];


                var valueTextColor = valueLabelsColor;
                if (customValueColors != null)
                {
                    // Ticks past the end of customValueColors reuse its last color. With 3 colors,
                    // tick 5 uses index 2.
                    int colorIndex = Math.Min(customValueColors.Length - 1, i);
                    valueTextColor = customValueColors[colorIndex];
                }

                if (!string.IsNullOrEmpty(valueText))
                {
                    // The first label moves toward the axis end and the last toward the start, by
                    // font size times factor: size 10 and factor 0.45 give 4.5. With both flags
                    // set and a single non-empty label, that label gets only the first-label
                    // shift.
                    if (_adjustFirstLabelPosition && i == adjustFirstLabelIndex)
                        labelPosition += lineDirN * valueLabelsFontSize * _labelAdjustmentFactor;
                    else if (_adjustLastLabelPosition && i == adjustLastLabelIndex)
                        labelPosition -= lineDirN * valueLabelsFontSize * _labelAdjustmentFactor;


                    // The anchor side depends on whether the adjusted label direction still points
                    // toward the side the labels are drawn on.
                    PositionTypes textPositionType = Vector3.Dot(labelDirectionVector, upDirectionVector) > 0 ? PositionTypes.Left : PositionTypes.Right;

                    // Create a TextNode with specified values and add it to _valueLabelItemNodes and ValueLabelsGroupNode
                    var valueLabelItemNode = bitmapTextCreator.CreateTextNode(text: valueText,
                                                                               position: labelPosition,
                                                                               positionType: textPositionType,
                                                                               textDirection: labelDirectionVector,
                                                                               upDirection: labelLookDir,
                                                                               fontSize: valueLabelsFontSize,
                                                                               textColor: valueTextColor,
                                                                               isSolidColorMaterial: true,
                                                                               name: this.AxisTitle + "ValueLabel-" + i);


                    // Save the max value label width
                    var textNodeSize = bitmapTextCreator.GetTextSize(text: valueText,
                                                                      fontSize: valueLabelsFontSize,
                                                                      maxWidth: 0,
                                                                      fontStretch: 1);

                    if (maxValueLabelWidth < textNodeSize.X)
                        maxValueLabelWidth = textNodeSize.X;

                    // Tracked in _valueLabelItemNodes so the next rebuild removes exactly these
                    // nodes.
                    _valueLabelItemNodes.Add(valueLabelItemNode);
                    _valueLabelsGroupNode?.Add(valueLabelItemNode);
                }
            }
            
            // Saved for CalculateTextDirections, which rebuilds labels only when newly adjusted
            // directions differ from these.
            _valueLabels_labelDirectionVector = labelDirectionVector;
            _valueLabels_labelLookDirection   = labelLookDir;
        }

        if (!string.IsNullOrEmpty(this.AxisTitle))
        {
            // maxValueLabelWidth is also in local axis coord system
            Vector3 titlePosition = axisStartPosition + axisDir * 0.5f + upDirectionVector * (this.AxisTitleFontSize * 0.5f + maxValueLabelWidth + this.MajorTicksLength + this.ValueLabelsPadding + this.AxisTitlePadding);

            // First update _axisTitle_labelDirectionVector and _axisTitle_labelLookDirection
            // This is used in CalculateTextDirections to check whether it is required to also call UpdateAxisTitleTextDirection
            UpdateAxisTitleDirections();

            // Update position
            if (AxisTitleTextNode != null)
            {
                // The title node was just recreated with its previous transform. An existing
                // TranslateTransform is moved in place; any other transform is replaced.
                var translateTransform = AxisTitleTextNode.Transform as TranslateTransform;
                if (translateTransform != null)
                {
                    translateTransform.SetTranslate(titlePosition);
                }
                else
                {
                    AxisTitleTextNode.Transform = new TranslateTransform(titlePosition);
                }
            }
        }
    }


    private void UpdateAxisTitleDirections()
    {
        // The title reads along the axis, with RightDirectionVector (flipped for the left side) as
        // its look direction.
        Vector3 upDirectionVector = Vector3.Normalize(AxisEndPosition - AxisStartPosition);
        Vector3 rightDirectionVector = Vector3.Normalize(this.RightDirectionVector);
        if (!IsRenderingOnRightSideOfAxis)
            rightDirectionVector *= -1f;

        // Check if upDirectionVector is colinear with camera.LookDirection and if so, change them.
        AdjustLabelDirections(ref upDirectionVector, ref rightDirectionVector);

        // Update title direction
        UpdateAxisTitleTextDirection(in upDirectionVector, in rightDirectionVector);
    }

    #endregion

    #region Camera

    private void RegisterCameraEvent()
    {
        // Without a camera there is nothing to attach, and the flag prevents attaching the same
        // handler twice.
        if ((_camera == null) || _hasCameraChangedEvent)
            return;

        _camera.CameraChanged += OnCameraChanged;
        _hasCameraChangedEvent = true;
    }

    private void UnregisterCameraEvent()
    {
        if ((_camera == null) || !_hasCameraChangedEvent)
            return;

        _camera.CameraChanged -= OnCameraChanged;
        _hasCameraChangedEvent = false;
    }

    private void OnCameraChanged(object? sender, EventArgs? e)
    {
        // Set even while hidden, so OnUpdate picks up the change once the axis is visible again.
        _recalculateTextDirections = true; // This is used in OnUpdate

        if (IsVisible)
            UpdateTextDirections();
    }

    #endregion

    /// <summary>
    /// <see cref="SceneNode.OnUpdate()"/>
    /// </summary>
    protected override void OnUpdate()
    {
        // While tick values are dirty, title and direction updates are skipped for this update.
        if (!isTickValuesDirty)
        {
            if (IsVisible)
            {
                // A pending title update already recreates the title with current directions, so
                // direction recalculation is not also run in the same pass.
                if (isAxisTitleDirty)
                    UpdateAxisTitle();
                else if (_recalculateTextDirections)
                    UpdateTextDirections();
            }

            // Even when IsVisible is false, we also need to call base.OnUpdate() to update all child nodes
        }

        base.OnUpdate();
    }


    /// <summary>
    /// The title is recreated rather than rotated. Its transform is carried over so the position
    /// survives.
    /// </summary>
    private void UpdateAxisTitleTextDirection(in Vector3 upDirectionVector, in Vector3 labelLookDir)
    {
        Transform axisTitleTransform;
        if (AxisTitleTextNode != null)
        {
            // Keep the transform so the recreated node stays at the title position.
            axisTitleTransform = AxisTitleTextNode.Transform!; // save transform

            // We need to recreate the TextNode
            this.Remove(AxisTitleTextNode);

            (AxisTitleTextNode as IDisposable)?.Dispose();
            AxisTitleTextNode = null;
        }
        else
        {
            // On first creation the title starts at the origin, and OnTicksPositionsChanged later
            // sets its translation.
            axisTitleTransform = new TranslateTransform();
        }

        var bitmapTextCreator = _titleBitmapTextCreator;

        // With no creator or an empty title, the old node stays removed and no new one is made.
        if (bitmapTextCreator == null || string.IsNullOrEmpty(this.AxisTitle))
            return;

        // Text is built at the local origin, so its placement comes only from the transform.
        AxisTitleTextNode = bitmapTextCreator.CreateTextNode(AxisTitle,
                                                              position: Vector3.Zero,
                                                              positionType: PositionTypes.Center,
                                                              textDirection: upDirectionVector,
                                                              upDirection: labelLookDir,
                                                              AxisTitleFontSize,
                                                              AxisTitleColor,
                                                              isSolidColorMaterial: true,
                                                              maxWidth: 0);
        AxisTitleTextNode.Transform = axisTitleTransform; // restore the transform
        this.Add(AxisTitleTextNode);


        // _axisTitle_labelDirectionVector and _axisTitle_labelLookDirection are define in local axis coord system
        _axisTitle_labelDirectionVector = upDirectionVector;
        _axisTitle_labelLookDirection   = labelLookDir;
    }

    /// <summary>
    /// UpdateTextDirections is called when the Camera.CameraChanged event is raised
    /// </summary>
    public void UpdateTextDirections()
    {
        CalculateTextDirections(updateAxisTitle: true, updateValueLabels: true);
    }

    /// <summary>
    /// UpdateTextDirections calculates TextDirections that are optimized for a specified camera.
    /// This method is called when the Camera.CameraChanged event is raised.
    /// This method can also be called manually in case UpdateOnCameraChanges is set to false.
    /// </summary>
    /// <param name="camera">The camera to calculate text directions.</param>
    public void UpdateTextDirections(ICamera camera)
    {
        ArgumentNullException.ThrowIfNull(camera, nameof(camera));

        // Only the assigned camera is accepted, or any camera when none is assigned.
        if (_camera != null && !ReferenceEquals(_camera, camera))
            throw new ArgumentException("Cannot call UpdateTextDirections with a camera that is different to the camera that is assigned to the Camera property.");

        // A temporarily passed camera is not kept: _camera is reset afterwards and no event
        // handler is attached.
        bool originalCameraIsNull = _camera == null;

        _camera = camera; // also set _camera if needed to call UpdateAxisTitleTextDirection that will call AdjustLabelDirections that use the _camera
        _recalculateTextDirections = true;


        CalculateTextDirections(updateAxisTitle: true, updateValueLabels: true);

        if (originalCameraIsNull)
        {
            _camera = null; // restore _camera
            // Marks directions for recalculation, so the next OnUpdate redoes them with the
            // default view directions.
            _recalculateTextDirections = true;
        }
    }


    private void CalculateTextDirections(bool updateAxisTitle, bool updateValueLabels)
    {
        // Title and value labels swap roles: the title reads along the axis, and value labels read
        // along the right vector.
        Vector3 upDirectionVector = Vector3.Normalize(AxisEndPosition - AxisStartPosition);

        Vector3 rightDirectionVector = Vector3.Normalize(this.RightDirectionVector);
        if (!IsRenderingOnRightSideOfAxis)
            rightDirectionVector *= -1f;


        // Without a title node or a creator there is nothing to redirect.
        if (updateAxisTitle && AxisTitleTextNode != null && _titleBitmapTextCreator != null)
        {
            // Check if upDirectionVector is colinear with camera.LookDirection and if so, change them.
            Vector3 tmpLabelDirectionVector = upDirectionVector;
            Vector3 tmpLabelLookDir = rightDirectionVector;
            AdjustLabelDirections(ref tmpLabelDirectionVector, ref tmpLabelLookDir);

            // Exact vector comparison. The text node is recreated only when adjustment produced
            // different directions, not on every camera move.
            if (tmpLabelDirectionVector != _axisTitle_labelDirectionVector || tmpLabelLookDir != _axisTitle_labelLookDirection)
                UpdateAxisTitleTextDirection(in tmpLabelDirectionVector, in tmpLabelLookDir);
        }
        
        if (updateValueLabels && _valueLabelItemNodes.Count > 0)
        {
            // Check if upDirectionVector is colinear with camera.LookDirection and if so, change them.
            Vector3 tmpLabelDirectionVector = rightDirectionVector;
            Vector3 tmpLabelLookDir = upDirectionVector;
            AdjustLabelDirections(ref tmpLabelDirectionVector, ref tmpLabelLookDir);

            if (tmpLabelDirectionVector != _valueLabels_labelDirectionVector || tmpLabelLookDir != _valueLabels_labelLookDirection)
                OnTicksPositionsChanged(); // re-calculate tick values (that will also update value label directions)
        }
    }


    /// <summary>
    /// AdjustLabelDirections checks if the text will be visible with current directions.
    /// If not it automaticall adjust direction vector and direction up vector to make the axis label always readable.
    /// </summary>
    /// <param name="labelDirectionVector">label direction direction</param>
    /// <param name="labelUpDirectionVector">upd direction direction</param>
    private void AdjustLabelDirections(ref Vector3 labelDirectionVector, ref Vector3 labelUpDirectionVector)
    {
        // Without a camera a default view is assumed: up (0,1,0) and look (0,0,-1), which give a
        // right direction of (1,0,0).
        Vector3 upDirection     = _camera?.GetUpDirection()   ?? new Vector3(0, 1, 0);
        Vector3 lookDirection   = _camera?.GetLookDirection() ?? new Vector3(0, 0, -1);

        Vector3 rightDirection = Vector3.Cross(lookDirection, upDirection);

        // Normal of the plane that is defined by the label direction and the label up direction
        Vector3 labelNormal = Vector3.Cross(labelDirectionVector, labelUpDirectionVector);

        // 1.0f means that the vector are colinear, -1 means they are opposite directions
        var directionUpDot = Vector3.Dot(labelDirectionVector, upDirection);
        var directionRightDot = Vector3.Dot(labelDirectionVector, rightDirection);

        bool isRightToLeft = this.IsRightToLeftText;
        if (this.Scene != null && !this.Scene.IsRightHandedCoordinateSystem) // in LH coord system we need to flip IsRightToLeft 
            isRightToLeft = !isRightToLeft;

        // Thresholds assume unit vectors, which the callers normalize. 0.998 is within about 3.6
        // degrees of camera up, and 0.002 is within about 0.1 degree of perpendicular to camera
        // right. There, reading direction cannot be judged from the label direction.
        if (MathF.Abs(directionUpDot) > 0.998f || MathF.Abs(directionRightDot) < 0.002f)
        {
            // Label direction is almost colinear with the camera up direction or perpendicular to the camera right direction,
            // so only the label normal is useful to determine the label direction.
            var normalFromCamera = Vector3.Dot(labelNormal, lookDirection) > 0; // (<0 = towards camera, >0 = away from camera)
            if (isRightToLeft)
                normalFromCamera = !normalFromCamera;

            if (normalFromCamera)
            {
                // If label text would be rendered from the back side, then flip the up direction
                labelUpDirectionVector = labelUpDirectionVector * -1;
            }
        }
        else
        {
            // Text running against camera right would read backwards. Right-to-left text wants the
            // opposite.
            bool isOppositeToRightDirection = directionRightDot < 0.0f;

            if (isRightToLeft)
                isOppositeToRightDirection = !isOppositeToRightDirection; // invert

            if (isOppositeToRightDirection)
            {
                // Invert the label direction so the text is read from left to right
                labelDirectionVector = labelDirectionVector * -1;
                // The normal is recomputed because the label direction was just flipped.
                labelNormal = Vector3.Cross(labelDirectionVector, labelUpDirectionVector);
            }

            bool normalFromCamera = Vector3.Dot(labelNormal, lookDirection) > 0;
            if (isRightToLeft)
                normalFromCamera = !normalFromCamera;

            if (normalFromCamera)
            {
                // If label text would be rendered from the back side, then flip the up direction
                labelUpDirectionVector = labelUpDirectionVector * -1;
            }
        }
    }

    #region Clone
    /// <summary>
    /// Creates a copy of the current <see cref="AxisWithLabelsNode" />.
    /// </summary>
    /// <param name="clonedAxisTitle">axis title of the cloned axis; if not set or null then the axisTitle is set in the following way: if the existing axis has title then the cloned axis title is set to "Cloned" + original axis title; otherwise the cloned axis title is null</param>
    /// <returns>a new <see cref="AxisWithLabelsNode" /> object, that is the copy of the current <see cref="AxisWithLabelsNode" />.</returns>
    public AxisWithLabelsNode Clone(string? clonedAxisTitle = null)
    {
        // An explicit empty string is kept as given. Only null gets a derived title.
        if (clonedAxisTitle == null && !string.IsNullOrEmpty(AxisTitle))
            clonedAxisTitle = "Cloned" + AxisTitle;

        var newNode = new AxisWithLabelsNode(axisTitle: clonedAxisTitle, nodeName: null);
        newNode.TitleBitmapTextCreator = this.TitleBitmapTextCreator;
        newNode.LabelsBitmapTextCreator = this.LabelsBitmapTextCreator;


        CloneProperties(newNode);
        newNode.AxisTitle = clonedAxisTitle ?? ""; // CloneProperties copied this axis's title over the cloned one

        // Fields are copied directly so the setters do not request further label updates.
        newNode._adjustFirstLabelPosition  = this._adjustFirstLabelPosition;
        newNode._adjustLastLabelPosition   = this._adjustLastLabelPosition;
        newNode._labelAdjustmentFactor     = this._labelAdjustmentFactor;
        newNode._valueLabelCreatedCallback = this._valueLabelCreatedCallback;

        newNode.IsRightToLeftText         = this.IsRightToLeftText;
        // UpdateOnCameraChanges is set before Camera, so the Camera setter registers the event
        // only if the copy wants camera updates.
        newNode.UpdateOnCameraChanges     = this.UpdateOnCameraChanges;

        newNode.Camera = this.Camera;

        // Also update Ticks to make sure the axis is correct
        newNode.UpdateTicksMultiLinePositions();

        return newNode;
    }
    #endregion


    #region Dispose
    /// <summary>
    /// Dispose all SharpEngine resources managed by this SceneObject and all attached child objects.
    /// <para>
    /// Note that this method is different than the DisposeAllChildren method.
    /// DisposeAllChildren disposes all children of the specified parent node and allows the specification of what resources should be disposed/.
    /// </para>
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unregister before clearing _camera, because unregistering needs the camera
            // reference. Otherwise the camera's event would keep a handler on this node.
            UnregisterCameraEvent();
            _camera = null;

            // Children include the value label group and the title node, and their materials and
            // meshes are disposed with them.
            DisposeAllChildren(disposeMeshes: true,
                               disposeMaterials: true,
                               disposeTextures: false,
                               runSceneCleanup: false);

            _titleBitmapTextCreator = null;
            _labelsBitmapTextCreator = null;
        }

        base.Dispose(disposing);
    }
    #endregion
}
