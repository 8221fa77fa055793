using System.Text;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Specifies how LineMeshes are rendered - lines that have breaks and gaps between line segments are rendered. In addition the lines miter limit is guaranteed.
/// </summary>
public class PolyLineMaterial : LineBaseMaterial, IPolyLineMaterial
{
    /// <summary>
    /// Gets a boolean value that tells the renderer whether a material can be rendered as a PolyLine or not.
    /// PolyLineMaterial return true for this property.
    /// </summary>
    public bool IsPolyLine => true;

    /// <summary>
    /// Miter limit
    /// </summary>
    public float MiterLimit
    {
        get => _miterLimit;
        set
        {
            if (_miterLimit == value)
                return;

            _miterLimit = value;

            // MiterLimit only changes material buffer data, so the lighter buffer notification is
            // raised.
            NotifyMaterialBufferChange();
        }
    }

    /// <summary>
    /// Copied from the static DefaultMiterLimit when the material is constructed. Changing the
    /// static later affects only materials created afterwards.
    /// </summary>
    private float _miterLimit = DefaultMiterLimit;

    /// <summary>
    /// Default constructor. LineColor is not specified (it is Transparent). LineThickness is undefined.
    /// </summary>
    public PolyLineMaterial(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Constructor with specified lineColor
    /// </summary>
    /// <param name="lineColor">Color that is interpolated between the ends of lines</param>
    /// <param name="name">Material name</param>
    public PolyLineMaterial(Color3 lineColor, string? name = null)
        : base(lineColor, name)
    {
    }

    /// <summary>
    /// Constructor with specified lineColor
    /// </summary>
    /// <param name="lineColor">Color with alpha channel that is interpolated between the ends of lines</param>
    /// <param name="name">Material name</param>
    public PolyLineMaterial(Color4 lineColor, string? name = null)
        : base(lineColor, name)
    {
    }

    /// <summary>
    /// Constructor with specified lineColor and lineThickness
    /// </summary>
    /// <param name="lineColor">Color that is interpolated between the ends of lines</param>
    /// <param name="lineThickness">Thickness of the lines that use the material</param>
    /// <param name="name">Material name</param>
    public PolyLineMaterial(Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor with specified lineColor and lineThickness
    /// </summary>
    /// <param name="lineColor">Color with alpha channel that is interpolated between the ends of lines</param>
    /// <param name="lineThickness">Thickness of the lines that use the material</param>
    /// <param name="name">Material name</param>
    public PolyLineMaterial(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <inheritdoc cref="Material.GetDetailsText" />
    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        base.GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        // One decimal place: the default 2 is shown as "2.0".
        sb.AppendFormat("; MiterLimit: {0:0.0}", MiterLimit);
    }


    /// <summary>
    /// Default miter limit
    /// </summary>
    public static float DefaultMiterLimit = 2f;
}
