using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// EllipseArcLineNode is similar to <see cref="EllipseLineNode"/>, but the ellipse arc and line are defined with the StartAngle and EndAngle.
/// </summary>
/// <remarks>
/// <para>The angles are measured from the width direction of the ellipse.</para>
/// <para>
/// If Start and End angle are 0 and 360 then EllipseArc is same as an EllipseLine.
/// </para>
/// </remarks>
public class EllipseArcLineNode : EllipseLineNode
{
    /// <summary>
    /// Gets or sets the start angle of the ellipse arc.
    /// </summary>
    public float StartAngle
    {
        // This exposes the protected base field, which UpdateEllipsePositions reads for every
        // ellipse.
        get { return startAngle; }
        set
        {
            // This is an exact float comparison with no tolerance, unlike the 0 / 360 test in
            // UpdateEllipsePositions that decides isClosed.
            if (startAngle == value)
                return;
            
            startAngle = value;
            // Positions are regenerated immediately. Returning to exactly 0 and 360 makes the line
            // closed again.
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// Gets or sets the end angle of the ellipse arc.
    /// </summary>
    public float EndAngle
    {
        get { return endAngle; }
        set
        {
            if (endAngle == value)
                return;

            endAngle = value;
            UpdateEllipsePositions();
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public EllipseArcLineNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseArcLineNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseArcLineNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">line material</param>
    /// <param name="name">optional node name</param>
    public EllipseArcLineNode(IPolyLineMaterial material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="centerPosition">the center of the ellipse</param>
    /// <param name="widthDirection">the direction that defines the ellipse width</param>
    /// <param name="heightDirection">the direction that defines the ellipse height</param>
    /// <param name="width">the width of the ellipse</param>
    /// <param name="height">the height of the ellipse</param>
    /// <param name="startAngle">the start angle of the ellipse arc</param>
    /// <param name="endAngle">the end angle of the ellipse arc</param>
    /// <param name="segments">an int value with segment count</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseArcLineNode(Vector3 centerPosition, Vector3 widthDirection, Vector3 heightDirection, 
                              float width, float height,
                              float startAngle, float endAngle,
                              int segments,
                              Color4 lineColor, float lineThickness, string? name = null)
        : base(centerPosition, widthDirection, heightDirection, width, height, segments, lineColor, lineThickness, name)
    {
        // The base constructor has already built a full 0..360 ellipse. The angles are applied
        // afterwards, so a second update is needed to produce the arc.
        this.startAngle = startAngle;
        this.endAngle = endAngle;

        UpdateEllipsePositions();
    }
}
