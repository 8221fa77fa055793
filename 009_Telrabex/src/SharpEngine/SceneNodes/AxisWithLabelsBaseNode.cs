using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// AxisWithLabelsBaseNode is a base class for AxisArrowNode and AxisLineWithTicksNode - it defines common properties that are used by both nodes.
/// </summary>
public abstract class AxisWithLabelsBaseNode : GroupNode, IDisposable
{
    /// <summary>
    /// LineNode that renders axis line.
    /// </summary>
    public LineNode? AxisLineNode
    {
        get;
        private set;
    }


    /// <summary>
    /// Gets or sets the start position of the axis
    /// </summary>
    public Vector3 AxisStartPosition
    {
        get
        {
            return _axisStartPosition;
        }
        set
        {
            if (_axisStartPosition == value)
                return;

            _axisStartPosition = value;

            // Update AxisLineNode
            if (AxisLineNode != null)
                AxisLineNode.StartPosition = value;

            // Repositioning the axis goes through tick regeneration, which also recomputes tick
            // and label positions on the next OnUpdate. The line itself moves at once, above.
            RequestTickValuesRegeneration();
        }
    }


    /// <summary>
    /// Gets or sets the end position of the axis
    /// </summary>
    public Vector3 AxisEndPosition
    {
        get
        {
            return _axisEndPosition;
        }
        set
        {
            if (_axisEndPosition == value)
                return;

            _axisEndPosition = value;

            // Update AxisLineNode
            if (AxisLineNode != null)
                AxisLineNode.EndPosition = value;

            RequestTickValuesRegeneration();
        }
    }


    /// <summary>
    /// Gets or sets vector that represents right direction from the axis.
    /// This is used to calculate the position of the ticks - the ticks are rendered in the plane that is defined by the axis line and RightDirectionVector.
    /// </summary>
    public Vector3 RightDirectionVector
    {
        get
        {
            return _rightDirectionVector;
        }
        set
        {
            if (_rightDirectionVector == value)
                return;

            _rightDirectionVector = value;

            // Ticks and labels only change position here, so the cheaper position update is
            // enough. The vector is normalized before use, so its length does not matter, but a
            // zero vector gives NaN components.
            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets if the values are rendered on the positive side of the <see cref="RightDirectionVector"/> from the axis or on the negative.
    /// </summary>
    public bool IsRenderingOnRightSideOfAxis
    {
        get
        {
            return _isRenderingOnRightSideOfAxis;
        }
        set
        {
            if (_isRenderingOnRightSideOfAxis == value)
                return;

            _isRenderingOnRightSideOfAxis = value;

            // false, the default, flips RightDirectionVector, which puts ticks and labels on its
            // negative side.
            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets thickness of the axis line
    /// </summary>
    public float AxisLineThickness
    {
        get
        {
            return _axisLineThickness;
        }
        set
        {
            if (_axisLineThickness == value)
                return;

            // No tick geometry depends on line thickness, so the value goes straight to the child
            // line without a dirty flag.
            _axisLineThickness = value;

            // Update AxisLineNode
            if (AxisLineNode != null)
                this.AxisLineNode.LineThickness = value;
        }
    }


    /// <summary>
    /// Gets or sets color of the axis line
    /// </summary>
    public Color4 AxisLineColor
    {
        get
        {
            return _axisLineColor;
        }
        set
        {
            if (_axisLineColor == value)
                return;

            _axisLineColor = value;

            // Update AxisLineNode
            if (AxisLineNode != null)
                this.AxisLineNode.LineColor = value;
        }
    }


    /// <summary>
    /// Gets or sets the minimum value that is displayed on the axis labels
    /// </summary>
    public float MinimumValue
    {
        get
        {
            return _minimumValue;
        }
        set
        {
            if (_minimumValue == value)
                return;

            _minimumValue = value;

            // MinimumValue may exceed MaximumValue. Range calculations use the smaller of the two
            // as the start.
            RequestTickValuesRegeneration();
        }
    }

    /// <summary>
    /// Gets or sets the maximum value that is displayed on the axis labels
    /// </summary>
    public float MaximumValue
    {
        get
        {
            return _maximumValue;
        }
        set
        {
            if (_maximumValue == value)
                return;

            _maximumValue = value;

            RequestTickValuesRegeneration();
        }
    }

    /// <summary>
    /// Gets or sets information if the MaximumValue should be snapped to the using MajorTickValues.
    /// Default value is true.
    /// If the MaximumValue is not nicely divisible by MajorTicksStep (for example min: 0; max: 10; major step: 3),
    /// then there will be a major tick value drawn after the position of the MaximumValue.
    /// This is done so that the MajorTicksStep is nicely drawn but also so that such axis is consistent with an axis when we render actual data - if the maximum value is 10, then it makes no sense to render a tick with value 12.
    /// </summary>
    public bool SnapMaximumValueToMajorTicks
    {
        get
        {
            return _snapMaximumValueToMajorTicks;
        }
        set
        {
            if (_snapMaximumValueToMajorTicks == value)
                return;

            _snapMaximumValueToMajorTicks = value;

            // Snapping changes the used maximum, and with it the values range that every tick
            // position is divided by.
            RequestTickValuesRegeneration();
        }
    }

    /// <summary>
    /// Gets or sets the step between major tick values.
    /// To hide major ticks, set this value to 0.
    /// </summary>
    public float MajorTicksStep
    {
        get
        {
            return _majorTicksStep;
        }
        set
        {
            if (_majorTicksStep == value)
                return;

            _majorTicksStep = value;

            // A step of 0 or less produces no major ticks and no generated value labels.
            RequestTickValuesRegeneration();
        }
    }


    /// <summary>
    /// Gets or sets the step between minor tick values.
    /// To hide minor ticks, set this value to 0.
    /// </summary>
    public float MinorTicksStep
    {
        get
        {
            return _minorTicksStep;
        }
        set
        {
            if (_minorTicksStep == value)
                return;

            _minorTicksStep = value;

            // UpdateTickValues treats a minor step equal to or above the major step as 0, so no
            // minor ticks are generated for it.
            RequestTickValuesRegeneration();
        }
    }


    /// <summary>
    /// Gets or sets length of major ticks.
    /// </summary>
    public float MajorTicksLength
    {
        get
        {
            return _majorTicksLength;
        }
        set
        {
            if (_majorTicksLength == value)
                return;

            _majorTicksLength = value;

            // Tick length also moves the value labels, because they sit at MajorTicksLength +
            // ValueLabelsPadding from the axis.
            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets length of minor ticks.
    /// </summary>
    public float MinorTicksLength
    {
        get
        {
            return _minorTicksLength;
        }
        set
        {
            if (_minorTicksLength == value)
                return;

            _minorTicksLength = value;

            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets the thickness of the tick lines
    /// </summary>
    public float TicksLineThickness
    {
        get
        {
            return _ticksLineThickness;
        }
        set
        {
            if (_ticksLineThickness == value)
                return;

            // This is pushed straight to the tick child, because thickness needs no recomputation
            // of positions.
            _ticksLineThickness = value;

            // Update TicksMultiLineNode
            if (TicksMultiLineNode != null)
                TicksMultiLineNode.LineThickness = value;
        }
    }


    /// <summary>
    /// Gets or sets color of the tick lines
    /// </summary>
    public Color4 TicksLineColor
    {
        get
        {
            return _ticksLineColor;
        }
        set
        {
            if (_ticksLineColor == value)
                return;

            _ticksLineColor = value;

            // Update TicksMultiLineNode
            if (TicksMultiLineNode != null)
                TicksMultiLineNode.LineColor = value;
        }
    }


    /// <summary>
    /// Gets or sets format string that is used for major and minor tick values.
    /// This string can be formatted like "# ##0.00" or "0%".
    /// <para>
    /// Or this string can be a composite formatting for .Net's String.Format method (https://learn.microsoft.com/en-us/dotnet/standard/base-types/composite-formatting):
    /// "{0}, {1:0.00}, {2}*<br />
    /// It can also start with '$' sign so that we can use standard .Net's format string like "$P" to show percentage:
    /// "$P"<br />
    /// </para>
    /// </summary>
    public string ValueDisplayFormatString
    {
        get
        {
            return _valueDisplayFormatString;
        }
        set
        {
            if (_valueDisplayFormatString == value)
                return;

            // null is stored as an empty string, so later Contains and Format calls always get a
            // string.
            _valueDisplayFormatString = value ?? "";

            RequestTickValuesRegeneration();
        }
    }


    /// <summary>
    /// Gets or sets the font size of the value labels
    /// </summary>
    public float ValueLabelsFontSize
    {
        get
        {
            return _valueLabelsFontSize;
        }
        set
        {
            if (_valueLabelsFontSize == value)
                return;

            _valueLabelsFontSize = value;

            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets color of the value labels
    /// </summary>
    public Color4 ValueLabelsColor
    {
        get
        {
            return _valueLabelsColor;
        }
        set
        {
            if (_valueLabelsColor == value)
                return;

            _valueLabelsColor = value;

            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets padding of the value labels
    /// </summary>
    public float ValueLabelsPadding
    {
        get
        {
            return _valueLabelsPadding;
        }
        set
        {
            if (_valueLabelsPadding == value)
                return;

            _valueLabelsPadding = value;

            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets the font size of the axis title label
    /// </summary>
    public float AxisTitleFontSize
    {
        get
        {
            return _axisTitleFontSize;
        }
        set
        {
            if (_axisTitleFontSize == value)
                return;

            _axisTitleFontSize = value;

            RequestUpdateAxisTitle();
        }
    }


    /// <summary>
    /// Gets or sets the color of the axis title label
    /// </summary>
    public Color4 AxisTitleColor
    {
        get
        {
            return _axisTitleColor;
        }
        set
        {
            if (_axisTitleColor == value)
                return;

            _axisTitleColor = value;

            RequestUpdateAxisTitle();
        }
    }


    /// <summary>
    /// Gets or sets the string that is displayed as the axis title.
    /// </summary>
    public string AxisTitle
    {
        get
        {
            return _axisTitle;
        }
        set
        {
            if (_axisTitle == value)
                return;

            _axisTitle = value ?? "";

            RequestUpdateAxisTitle();
        }
    }


    /// <summary>
    /// Gets or sets padding of the axis title label
    /// </summary>
    public float AxisTitlePadding
    {
        get
        {
            return _axisTitlePadding;
        }
        set
        {
            if (_axisTitlePadding == value)
                return;

            _axisTitlePadding = value;

            RequestUpdateValuesPositions();
        }
    }


    /// <summary>
    /// Gets or sets culture that is used to format numeric values that are displayed on the axis labels
    /// </summary>
    public CultureInfo? ValueDisplayCulture
    {
        get
        {
            return _valueDisplayCulture;
        }
        set
        {
            if (_valueDisplayCulture == value)
                return;

            _valueDisplayCulture = value;

            RequestTickValuesRegeneration();
        }
    }



    private Vector3 _axisStartPosition = new Vector3(0, 0, 0);
    /// <summary>
    /// The default axis runs 100 units up the Y axis, with RightDirectionVector along +X.
    /// </summary>
    private Vector3 _axisEndPosition = new Vector3(0, 100, 0);
    private Vector3 _rightDirectionVector = new Vector3(1, 0, 0);
    private bool _isRenderingOnRightSideOfAxis = false;
    private float _axisLineThickness = 2;
    private Color4 _axisLineColor = Colors.Black;

    /// <summary>
    /// The defaults give a 0..10 axis with a major tick every 1 and a minor tick halfway between,
    /// e.g. 0, 0.5, 1, 1.5.
    /// </summary>
    private float _maximumValue = 10;
    private bool _snapMaximumValueToMajorTicks = true;
    private float _majorTicksStep = 1;
    private float _minorTicksStep = 0.5f;
    private float _majorTicksLength = 5;
    private float _minorTicksLength = 2.5f;
    private float _ticksLineThickness = 1;
    private Color4 _ticksLineColor = Colors.Black;
    private string _valueDisplayFormatString = "#,##0";
    private float _valueLabelsFontSize = 6;
    private Color4 _valueLabelsColor = Colors.Black;
    private float _valueLabelsPadding = 3;
    private float _axisTitleFontSize = 6;
    private Color4 _axisTitleColor = Colors.Black;
    private string _axisTitle = "";
    private float _axisTitlePadding = 3;
    private CultureInfo? _valueDisplayCulture;


    /// <summary>
    /// Tick value regeneration also recomputes positions, so a set isTickValuesDirty makes
    /// isValuePositionsDirty redundant.
    /// </summary>
    protected bool isTickValuesDirty;
    protected bool isValuePositionsDirty;
    protected bool isAxisTitleDirty;

    private float _minimumValue = 0;



    /// <summary>
    /// Gets the LineNode that render ticks.
    /// </summary>
    public MultiLineNode? TicksMultiLineNode
    {
        get;
        private set;
    }


    /// <summary>
    /// These lists are reused between updates and cleared in place. When the matching useCustom
    /// flag is set, UpdateTickValues leaves the list as given.
    /// </summary>
    protected List<float>? majorTickValues;
    protected List<float>? minorTickValues;
    protected List<string>? valueLabels;

    protected Color4[]? customValueColors;

    /// <summary>
    /// List of start positions of the minor ticks (used for hit testing)
    /// </summary>
    protected List<Vector3>? minorTickPositions;
    /// <summary>
    /// List of start positions of the major ticks (used for hit testing)
    /// </summary>
    protected List<Vector3>? majorTickPositions;
    /// <summary>
    /// List of position for each label (used for hit testing)
    /// </summary>
    protected List<Vector3>? valueLabelPositions;

    /// <summary>
    /// Set by the SetCustom methods. While a flag is true, UpdateTickValues neither clears nor
    /// refills the matching list.
    /// </summary>
    protected bool useCustomMajorTickValues;
    protected bool useCustomMinorTickValues;
    protected bool useCustomValueLabels;


    /// <summary>
    /// AxisWithLabelsBaseNode is a base class for AxisArrowNode and AxisLineWithTicksNode
    /// </summary>
    /// <param name="axisTitle">string with name of the axis - all sub nodes have this AxisTitle in their names</param>
    /// <param name="nodeName">Node name</param>
    protected AxisWithLabelsBaseNode(string? axisTitle = null, string? nodeName = null) : base(nodeName)
    {
        // This goes through the property before the children exist. The setter only sets a flag
        // and requests an update, so no child is touched.
        AxisTitle = axisTitle ?? "";

        // Children are built from the current backing fields so they start in step with the
        // property defaults. Child names take the title as a prefix, e.g. title "X" gives
        // "XAxisLine", and they are not renamed when AxisTitle changes later.
        AxisLineNode = new LineNode(_axisStartPosition, _axisEndPosition, _axisLineColor, _axisLineThickness, _axisTitle + "AxisLine");

        Add(AxisLineNode);

        TicksMultiLineNode = new MultiLineNode(_axisTitle + "AxisTickLines")
        {
            IsLineStrip = false, // Render each tick as a separate line
            LineColor = _ticksLineColor,
            LineThickness = _ticksLineThickness,
        };

        Add(TicksMultiLineNode);

        // Generate tick values in first OnUdpate call
        this.isTickValuesDirty = true;
    }


    /// <summary>
    /// OnUpdate checks what is the dirty flag
    /// </summary>
    protected override void OnUpdate()
    {
        // A hidden node keeps its dirty flags, so the work is done on the first update after it
        // becomes visible again.
        if (IsVisible)
        {
            if (isTickValuesDirty)
            {
                UpdateTickValues();
                UpdateTicksMultiLinePositions();

                isTickValuesDirty = false;
                // Regeneration has already recomputed positions, so any pending position update is
                // dropped here.
                isValuePositionsDirty = false;
            }
            else if (isValuePositionsDirty)
            {
                UpdateTicksMultiLinePositions();
                isValuePositionsDirty = false;
            }
        }

        base.OnUpdate();
    }


    /// <summary>
    /// This method is called from the UpdateTicksMultiLinePositions method after the positions of ticks are updated
    /// </summary>
    protected abstract void OnTicksPositionsChanged();

    
    /// <summary>
    /// Regenerate majorTickValues, minorTickValues, valueLabels, minorTickPositions, majorTickPositions and valueLabelPositions
    /// </summary>
    protected void RequestTickValuesRegeneration()
    {
        isTickValuesDirty = true;
        // Only the flag is set here, so several property changes before the next update collapse
        // into one regeneration.
        NotifyChange(SceneNodeDirtyFlags.OtherChange); // Ensure that OnUpdate method is called
    }


    protected void RequestUpdateValuesPositions()
    {
        isValuePositionsDirty = true;
        NotifyChange(SceneNodeDirtyFlags.OtherChange); // Ensure that OnUpdate method is called
    }


    protected void RequestUpdateAxisTitle()
    {
        // OnUpdate in this class neither reads nor clears isAxisTitleDirty.
        isAxisTitleDirty = true;
        NotifyChange(SceneNodeDirtyFlags.OtherChange); // Ensure that OnUpdate method is called
    }

    /// <summary>
    /// Updates tick values (without any positions - this is done in the UpdateTicksMultiLinePositions method)
    /// </summary>
    protected virtual void UpdateTickValues()
    {
        // Custom lists are left untouched; only generated lists are cleared and rebuilt.
        if (!this.useCustomMajorTickValues)
        {
            if (this.majorTickValues == null)
                this.majorTickValues = new List<float>();
            else
                this.majorTickValues.Clear();
        }

        if (!useCustomMinorTickValues)
        {
            if (this.minorTickValues == null)
                this.minorTickValues = new List<float>();
            else
                this.minorTickValues.Clear();
        }

        if (!useCustomValueLabels)
        {
            if (this.valueLabels == null)
                this.valueLabels = new List<string>();
            else
                this.valueLabels.Clear();
        }

        var majorTicksStep = this.MajorTicksStep;
        var minorTicksStep = this.MinorTicksStep;

        // A minor step that is not smaller than the major step would fall on or jump past major
        // ticks, so minor ticks are turned off instead.
        if (minorTicksStep >= majorTicksStep)
            minorTicksStep = 0;

        var valuesRange = GetValuesRange();

        // Past this check the loop below always advances by a positive step, so it ends. On return
        // the generated lists stay empty and all tick lines are removed.
        if ((majorTicksStep <= 0 && minorTicksStep <= 0) || MathUtils.IsZero(valuesRange))
        {
            if (TicksMultiLineNode != null)
                TicksMultiLineNode.Positions = null;

            return;
        }

        // currentValue is the offset from MinimumValue, stepping from 0 up to the values range
        // inclusive.
        float currentValue = 0;
        float minimumValue = this.MinimumValue;

        string valueDisplayFormatString = this.ValueDisplayFormatString;

        // For example "#,##0" becomes "{0:#,##0}", so 1234 formats as "1,234" under an English
        // culture.
        if (!valueDisplayFormatString.Contains("{"))
        {
            // If valueDisplayFormatString is without brackets, add them
            // this way it will be possible to use strings like "0.00" or "P1" (to display percent with 1 decimal)
            valueDisplayFormatString = "{0:" + valueDisplayFormatString + "}";
        }

        var valueDisplayCulture = this.ValueDisplayCulture;

        // With min 0, max 10, major 3, minor 1 and snapping, the range is 12. Offsets 0, 3, 6, 9
        // and 12 become major ticks with labels, and the other whole numbers become minor ticks.
        while (currentValue <= valuesRange)
        {
            bool hasMajorTick = false;

            float absoluteValue = currentValue + minimumValue;

            // Always check if this is not a major tick - and put first since in most cases we will not have major ticks --> we will need only one test
            if (majorTicksStep > 0 && MathUtils.IsZero(currentValue % majorTicksStep))
            {
                if (!useCustomMajorTickValues && majorTickValues != null)
                    majorTickValues.Add(absoluteValue);

                if (!useCustomValueLabels && valueLabels != null)
                {
                    string valueDisplayString;
                    // Without a culture, string.Format uses the current thread culture.
                    if (valueDisplayCulture != null)
                        valueDisplayString = string.Format(valueDisplayCulture, valueDisplayFormatString, absoluteValue);
                    else
                        valueDisplayString = string.Format(valueDisplayFormatString, absoluteValue);

                    // Labels are added only at major ticks, so generated labels line up index by
                    // index with generated major tick values.
                    valueLabels.Add(valueDisplayString);
                }

                hasMajorTick = true;
            }

            // A value that got a major tick gets no minor tick, so the two never draw at the same
            // position.
            if (!hasMajorTick && minorTicksStep > 0 && !useCustomMinorTickValues && minorTickValues != null)
                minorTickValues.Add(absoluteValue);

            // Minor steps are walked when they exist, so a major offset is only reached if it is a
            // multiple of the minor step. With minor 0.5 and major 1, every second step lands on a
            // major tick.
            if (minorTicksStep > 0)
                currentValue += minorTicksStep;
            else
                currentValue += majorTicksStep;
        }
    }


    /// <summary>
    /// This method updates positions of ticks and label values
    /// </summary>
    protected virtual void UpdateTicksMultiLinePositions()
    {
        // First make sure values are updated
        if (majorTickValues == null || minorTickValues == null)
            UpdateTickValues();

        var startPosition = AxisStartPosition;
        var vectorToEndPosition = AxisEndPosition - startPosition;

        // Ticks are offset along the normalized vector, so tick lengths are in scene units
        // whatever the magnitude of RightDirectionVector.
        var rightVector = Vector3.Normalize(RightDirectionVector);

        if (!IsRenderingOnRightSideOfAxis)
            rightVector *= -1;

        var valuesRange = GetValuesRange();

        var ticksLinesPositions = new List<Vector3>();

        if (valueLabelPositions == null)
            valueLabelPositions = new List<Vector3>();

        valueLabelPositions.Clear();


        // Minor ticks
        if (minorTickPositions == null)
            minorTickPositions = new List<Vector3>();

        minorTickPositions.Clear();

        if (majorTickPositions == null)
            majorTickPositions = new List<Vector3>();

        majorTickPositions.Clear();

        var minValue = MinimumValue;
        var maxValue = MaximumValue;

        // Swapped limits are handled by starting from the smaller value, which matches
        // GetValuesRange.
        if (maxValue < minValue)
            minValue = maxValue;



        var minorTicksLength = MinorTicksLength;
        if (!MathUtils.IsZero(minorTicksLength) && minorTickValues != null)
        {
            foreach (var minorTickValue in minorTickValues)
            {
                // 0 maps to the axis start and 1 to its end, which stands for the used, possibly
                // snapped, maximum. With range 0..12, value 6 gives 0.5, the midpoint. Values
                // outside 0..1, such as custom ticks beyond the range, are skipped.
                var axisPositionValue = (minorTickValue - minValue) / valuesRange;
                if (axisPositionValue < 0 || axisPositionValue > 1)
                    continue;

                var tickStartPosition = startPosition + (vectorToEndPosition * axisPositionValue);
                var tickEndPosition = tickStartPosition + (rightVector * minorTicksLength);

                // Start and end are added as a pair because the tick node draws separate lines,
                // not a strip.
                ticksLinesPositions.Add(tickStartPosition);
                ticksLinesPositions.Add(tickEndPosition);

                // Only the tick start on the axis is kept for hit testing.
                minorTickPositions.Add(tickStartPosition);
            }
        }

        var majorTicksLength = MajorTicksLength;
        var valueLabelsPadding = ValueLabelsPadding;

        if (majorTickValues != null)
        {
            for (var i = 0; i < majorTickValues.Count; i++)
            {
                var axisPositionValue = (majorTickValues[i] - minValue) / valuesRange;

                if (axisPositionValue < 0 || axisPositionValue > 1)
                    continue;

                var tickStartPosition = startPosition + (vectorToEndPosition * axisPositionValue);

                // Labels sit past the tick end by ValueLabelsPadding, so tick length 5 and padding
                // 3 put the label 8 units from the axis.
                var valueLabelPosition = tickStartPosition + (rightVector * (majorTicksLength + valueLabelsPadding));
                majorTickPositions.Add(tickStartPosition);
                valueLabelPositions.Add(valueLabelPosition);

                // A zero major tick length draws no line, but the tick start and label position
                // are still recorded above.
                if (!MathUtils.IsZero(majorTicksLength))
                {
                    var tickEndPosition = tickStartPosition + (rightVector * majorTicksLength);
                    ticksLinesPositions.Add(tickStartPosition);
                    ticksLinesPositions.Add(tickEndPosition);
                }
            }
        }

        // A new array is assigned on every call, replacing all previous tick lines.
        if (this.TicksMultiLineNode != null)
            this.TicksMultiLineNode.Positions = ticksLinesPositions.ToArray();

        // This is called last, after Positions is set, so derived nodes see the final tick and
        // label positions.
        OnTicksPositionsChanged();
    }

    /// <summary>
    /// Method that calculates the used maximum value. If the SnapMaximumValueToMajorTicks is false, this method returns the value of the MaximumValue.
    /// In case when this property is true and the difference between MinimumValue and MaximumValue is not nicely divisible by
    /// MajorTicksStep, then the returned value is the value where the first major tick exceeds the MaximumValue.
    /// For example if MinimumValue is 0, MaximumValue is 10 and MajorTicksStep is 3, then the returned value is 12; if the MajorTicksStep is 4, then the returned value is 12 - as with min 0 and max 10 with major tick step 5 when SnapMaximumValueToMajorTicks is false.
    /// </summary>
    /// <returns>used MaximumValue</returns>
    public float GetUsedMaximumValue()
    {
        var minimumValue = this.MinimumValue;
        var maximumValue = this.MaximumValue;

        // Check if MinimumValue and MaximumValue are swapped
        if (maximumValue < minimumValue)
        {
            // Swapping keeps the difference non-negative, so the remainder below is never
            // negative.
            var helper = maximumValue;
            maximumValue = minimumValue;
            minimumValue = helper;
        }

        // Snap maximumValue to majorTicksStep
        if (this.SnapMaximumValueToMajorTicks && this.MajorTicksStep > 0)
        {
            // Snapping is measured from the minimum, not from 0. With min 2, max 10 and step 3,
            // the difference is 8, the remainder 2, and the used maximum 11.
            var restToMajorTicksStep = (maximumValue - minimumValue) % this.MajorTicksStep;
            if (!MathUtils.IsZero(restToMajorTicksStep))
            {
                // NOTE: we check only if the difference between minimumValue (which most of the times is 0 but could also be non-zero) and
                // maximumValue is nicely divisible by majorTicksStep - because this will always be the case when we display real-world values that start at 0,
                // for example: min = 0; max = 10; step = 3

                maximumValue += MajorTicksStep - restToMajorTicksStep;
            }
        }

        return maximumValue;
    }


    /// <summary>
    /// This method returns the relative value for an absolute value taking the <see cref="MinimumValue"/> and <see cref="MaximumValue"/> into account.
    /// </summary>
    /// <returns>relative value on the axis (from 0 to 1)</returns>
    public float GetRelativeValue(float absoluteValue)
    {
        var minValue = this.MinimumValue;

        var valuesRane = GetValuesRange();

        // The result is not clamped: values below the minimum give negatives, and values above the
        // used maximum give more than 1. With min 0, max 10, major step 3 and snapping the range
        // is 12, so 6 gives 0.5 and 10 gives about 0.83.
        return (absoluteValue - minValue) / valuesRane;
    }


    protected float GetValuesRange()
    {
        // The smaller limit is always the start, so swapped limits still give the same range.
        var minimumValue = MathF.Min(this.MinimumValue, this.MaximumValue);
        var maxValue = GetUsedMaximumValue();

        return maxValue - minimumValue;
    }


    /// <summary>
    /// Returns all displayed value labels
    /// </summary>
    /// <returns>string array with value labels</returns>
    public string[] GetValueLabels()
    {
        // Values are regenerated on every call, but isTickValuesDirty is not cleared and positions
        // are not updated.
        UpdateTickValues(); // make sure values are up to date

        if (this.valueLabels == null)
            return Array.Empty<string>();

        // This returns a copy, so editing it does not change the node.
        return this.valueLabels.ToArray();
    }


    /// <summary>
    /// Set ValueLabels with a custom values - if these are not set or null is used, then ValueLabels are updated from MinimumValue, MaximumValue, MinorStep and MinorStep values.
    /// </summary>
    /// <param name="customValueLabels">new array with custom value labels (list is take from it - changes on it are no longer reflected on this node)</param>
    public void SetCustomValueLabels(string[]? customValueLabels)
    {
        if (customValueLabels == null)
        {
            this.valueLabels?.Clear();
            useCustomValueLabels = false;
            // The flag is cleared first so UpdateTickValues refills the labels from the current
            // range.
            UpdateTickValues();
        }
        else
        {
            if (customValueLabels.Length == 0)
                throw new ArgumentException("customValueLabels array must not be empty");

            // The array is copied into a new list, so later edits to the caller's array are not
            // seen.
            valueLabels = customValueLabels.ToList();
            useCustomValueLabels = true;
        }

        // Positions are rebuilt immediately rather than on the next OnUpdate.
        UpdateTicksMultiLinePositions();
    }


    /// <summary>
    /// SetCustomValueColors
    /// </summary>
    /// <param name="customValueColors">new array with custom value colors (set to null to remove custom colors)</param>
    public void SetCustomValueColors(Color4[]? customValueColors)
    {
        if (customValueColors != null && customValueColors.Length == 0)
            throw new ArgumentException("customValueColors array must not be empty");

        // The array is stored by reference, not copied, so later edits to the caller's array are
        // seen by this node.
        this.customValueColors = customValueColors;

        UpdateTicksMultiLinePositions();
    }


    /// <summary>
    /// Gets current list of Major Tick Values
    /// </summary>
    /// <returns>array of float values</returns>
    public float[] GetMajorTickValues()
    {
        UpdateTickValues(); // make sure values are up to date

        if (this.majorTickValues == null)
            return Array.Empty<float>();

        return this.majorTickValues.ToArray();
    }


    /// <summary>
    /// Set custom MajorTickValues - if these are not set or null is used, then MajorTickValues are updated from MinimumValue, MaximumValue, MinorStep and MinorStep values.
    /// </summary>
    /// <param name="customMajorTickValues">new array with custom major tick values</param>
    public void SetCustomMajorTickValues(float[]? customMajorTickValues)
    {
        // A non-null array is copied into a new list.
        if (customMajorTickValues == null)
            this.majorTickValues?.Clear();
        else
            this.majorTickValues = customMajorTickValues.ToList();

        useCustomMajorTickValues = customMajorTickValues != null;

        if (!useCustomValueLabels || customMajorTickValues == null)
            UpdateTickValues();

        UpdateTicksMultiLinePositions();
    }


    /// <summary>
    /// Gets current list of Minor Tick Values
    /// </summary>
    /// <returns>Array of float values</returns>
    public float[] GetMinorTickValues()
    {
        UpdateTickValues(); // make sure values are up to date

        if (this.minorTickValues == null)
            return Array.Empty<float>();

        return this.minorTickValues.ToArray();
    }


    /// <summary>
    /// Set custom MinorTickValues - if these are not set or null is used, then MinorTickValues are updated from MinimumValue, MaximumValue, MinorStep and MinorStep values.
    /// </summary>
    /// <param name="customMinorTickValues">new array with custom minor tick values</param>
    public void SetCustomMinorTickValues(float[]? customMinorTickValues)
    {
        if (customMinorTickValues == null)
            this.minorTickValues?.Clear();
        else
            this.minorTickValues = customMinorTickValues.ToList();

        useCustomMinorTickValues = customMinorTickValues != null;

        if (customMinorTickValues == null)
            UpdateTickValues();

        // No label regeneration is needed here, because labels come only from major ticks.
        UpdateTicksMultiLinePositions();
    }


    /// <summary>
    /// SetAxisDataRange is helper method to set MinimumValue, MaximumValue, MajorTicksStep, minorTicksStep and SnapMaximumValueToMajorTicks all at once.
    /// <para>
    /// The method first suspends generating new positions until all values are updated so that only one positions update is made.
    /// </para>
    /// </summary>
    /// <param name="minimumValue">data min value</param>
    /// <param name="maximumValue">data max value</param>
    /// <param name="majorTicksStep">step between major ticks</param>
    /// <param name="minorTicksStep">step between minor ticks</param>
    /// <param name="snapMaximumValueToMajorTicks">information if the MaximumValue should be snapped to the using MajorTickValues</param>
    public void SetAxisDataRange(float minimumValue, float maximumValue, float majorTicksStep, float minorTicksStep, bool snapMaximumValueToMajorTicks = true)
    {
        // Backing fields are written directly, bypassing the setters, so these changes end in a
        // single regeneration request. The snap flag still goes through its setter, which at most
        // sets the same dirty flag again.
        _minimumValue = minimumValue;
        this._maximumValue = maximumValue;
        this._majorTicksStep = majorTicksStep;
        this._minorTicksStep = minorTicksStep;
        this.SnapMaximumValueToMajorTicks = snapMaximumValueToMajorTicks;

        RequestTickValuesRegeneration();
    }


    /// <summary>
    /// Copy all properties from exiting axis to the targetAxisNode
    /// </summary>
    /// <param name="targetAxisNode">target axis node</param>
    protected void CloneProperties(AxisWithLabelsBaseNode targetAxisNode)
    {
        // This writes backing fields directly, so no setter runs and no change request is raised
        // for the target.
        targetAxisNode._axisStartPosition = _axisStartPosition;
        targetAxisNode._axisEndPosition = _axisEndPosition;
        targetAxisNode._rightDirectionVector = _rightDirectionVector;
        targetAxisNode._isRenderingOnRightSideOfAxis = _isRenderingOnRightSideOfAxis;
        targetAxisNode._axisLineThickness = _axisLineThickness;
        targetAxisNode._axisLineColor = _axisLineColor;

        targetAxisNode._minimumValue = _minimumValue;
        targetAxisNode._maximumValue = _maximumValue;
        targetAxisNode._snapMaximumValueToMajorTicks = _snapMaximumValueToMajorTicks;
        targetAxisNode._majorTicksStep = _majorTicksStep;
        targetAxisNode._minorTicksStep = _minorTicksStep;

        targetAxisNode._majorTicksLength = _majorTicksLength;
        targetAxisNode._minorTicksLength = _minorTicksLength;
        targetAxisNode._ticksLineThickness = _ticksLineThickness;
        targetAxisNode._ticksLineColor = _ticksLineColor;

        targetAxisNode._valueDisplayFormatString = _valueDisplayFormatString;
        targetAxisNode._valueLabelsFontSize = _valueLabelsFontSize;
        targetAxisNode._valueLabelsColor = _valueLabelsColor;
        targetAxisNode._valueLabelsPadding = _valueLabelsPadding;

        targetAxisNode._axisTitleFontSize = _axisTitleFontSize;
        targetAxisNode._axisTitleColor = _axisTitleColor;
        targetAxisNode._axisTitle = _axisTitle;
        targetAxisNode._axisTitlePadding = _axisTitlePadding;

        targetAxisNode._valueDisplayCulture = _valueDisplayCulture;

        targetAxisNode.useCustomMajorTickValues = useCustomMajorTickValues;
        targetAxisNode.useCustomMinorTickValues = useCustomMinorTickValues;
        targetAxisNode.useCustomValueLabels = useCustomValueLabels;

        // Lists and arrays are copied, so the two nodes do not share tick, label, colour or
        // position storage.
        targetAxisNode.majorTickValues = majorTickValues != null ? new List<float>(majorTickValues) : null;
        targetAxisNode.minorTickValues = minorTickValues != null ? new List<float>(minorTickValues) : null;
        targetAxisNode.valueLabels = valueLabels != null ? new List<string>(valueLabels) : null;

        targetAxisNode.customValueColors = customValueColors != null ? (Color4[]?)customValueColors.Clone() : null;

        targetAxisNode.minorTickPositions = minorTickPositions != null ? new List<Vector3>(minorTickPositions) : null;
        targetAxisNode.majorTickPositions = majorTickPositions != null ? new List<Vector3>(majorTickPositions) : null;
        targetAxisNode.valueLabelPositions = valueLabelPositions != null ? new List<Vector3>(valueLabelPositions) : null;
    }
}
