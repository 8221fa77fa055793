using System.Text;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// LineMaterial is a material that is used to display lines with specified LineColor, LineThickness and LinePattern
/// </summary>
public class LineMaterial : LineBaseMaterial, ILinePatternMaterial
{
    private float _linePatternScale = 1f;
    /// <summary>
    /// 0 and 0xFFFF both mean a solid line with no pattern.
    /// </summary>
    private ushort _linePattern;
    private float _linePatternOffset;

    /// <summary>
    /// Gets or sets the scale of LinePattern.
    /// </summary>
    /// <remarks>
    /// LinePattern defines how far apart are the holes in the line.
    /// The LinePatternScale defines how big are the holes (line gaps).
    /// </remarks>
    public float LinePatternScale
    {
        get { return _linePatternScale; }
        set
        {
            if (_linePatternScale == value)
                return;

            _linePatternScale = value;
            
            // Under GeometryShader rasterization, or without a scene, the scale lives only in the
            // material buffer. Other modes need a full material change.
            if (this.Scene != null && this.Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader)
                NotifyMaterialChange();
            else
                NotifyMaterialBufferChange(); 
        }
    }

    /// <summary>
    /// A 16-bit value that defines where the line should have gaps or be drawn.
    /// </summary>
    /// <remarks>
    /// For example: To get alternative 0.5 length of line and 0.5 length of gap, the LinePattern should be 0xF0F0 (= 0b1111000011110000)
    /// </remarks>
    public ushort LinePattern
    {
        get { return _linePattern; }
        set
        {
            if (_linePattern == value)
                return;

            // Going from solid to patterned or back switches between simple and complex line
            // rendering. For example, 0xF0F0 to 0x0F0F under GeometryShader updates only the
            // buffer, while 0xFFFF to 0xF0F0 always raises a material change.
            var prevNone = _linePattern == 0 || _linePattern == 0xFFFF;
            var currentNone = value == 0 || value == 0xFFFF;

            _linePattern = value;

            if (prevNone != currentNone || (this.Scene != null && this.Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader))
                NotifyMaterialChange(); // changed from complex line to non-complex line or the other way around - materials need to be reinitialized
            else
                NotifyMaterialBufferChange(); // this changes only LinePattern value in material buffer
        }
    }

    /// <summary>
    /// A value that defines an offset of the LinePattern from the start of the line
    /// </summary>
    /// <remarks>
    /// When animating this property, the line can give an animation illusion that is moving in the direction of the line.
    /// </remarks>
    public float LinePatternOffset
    {
        get { return _linePatternOffset; }
        set
        {
            if (_linePatternOffset == value)
                return;

            _linePatternOffset = value;

            // This is a buffer change in every rasterization mode, which keeps animating the
            // offset cheap.
            NotifyMaterialBufferChange();
        }
    }

    public LineMaterial(string? name = null)
        : base(name)
    {
    }

    public LineMaterial(Color3 lineColor, string? name = null)
        : base(lineColor, name)
    {
    }

    public LineMaterial(Color4 lineColor, string? name = null)
        : base(lineColor, name)
    {
    }

    public LineMaterial(Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    public LineMaterial(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }


    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        base.GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        // Solid lines (0 or 0xFFFF) print no pattern details.
        if (_linePattern != 0 && _linePattern != 0xFFFF)
            sb.AppendFormat("; LinePattern: 0x{0:X4}; LinePatternScale: {1:F2}", _linePattern, _linePatternScale);
    }
}
