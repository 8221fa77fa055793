using System.Numerics;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// The shape of one line cap (for LineCap values from ArrowAnchor on, in enum order): the cap polygon (3 or 4 points) in
/// cap space (x from the line end (0) to the cap end (1), y across the line from -0.5 to 0.5), and the cap thickness
/// and length as multiples of the line thickness. The first commit has no cap table; these shapes are written from the
/// LineCap descriptions.
/// </summary>
internal readonly struct LineCapAltasShape
{
    public static readonly LineCapAltasShape[] Bounds =
    {
        new(4, 4, new Vector2(0, -0.5f), new Vector2(1, 0), new Vector2(0, 0.5f)),                           // ArrowAnchor
        new(6, 4, new Vector2(0, -0.5f), new Vector2(1, 0), new Vector2(0, 0.5f)),                           // WideArrowAnchor
        new(6, 3, new Vector2(0, -0.5f), new Vector2(1, 0), new Vector2(0, 0.5f)),                           // WiderArrowAnchor
        new(4, 2, new Vector2(0, -0.5f), new Vector2(1, 0), new Vector2(0, 0.5f)),                           // ShortArrowAnchor
        new(4, 5, new Vector2(0, -0.5f), new Vector2(1, 0), new Vector2(0, 0.5f), new Vector2(0.3f, 0)),     // StealthArrowAnchor
        new(4, 4, new Vector2(1, -0.5f), new Vector2(0, 0), new Vector2(1, 0.5f)),                           // ReverseArrowAnchor
        new(4, 2, new Vector2(1, -0.5f), new Vector2(0, 0), new Vector2(1, 0.5f)),                           // ReverseShortArrowAnchor
        new(3, 3, new Vector2(0, -0.5f), new Vector2(1, -0.5f), new Vector2(1, 0.5f), new Vector2(0, 0.5f)), // BoxAnchor
        new(3, 3, new Vector2(0, 0), new Vector2(0.5f, -0.5f), new Vector2(1, 0), new Vector2(0.5f, 0.5f)),  // DiamondAnchor
    };

    /// <summary>Cap thickness as a multiple of the line thickness.</summary>
    public readonly float Thickness;

    /// <summary>Cap length as a multiple of the line thickness.</summary>
    public readonly float Length;

    /// <summary>Cap polygon in cap space.</summary>
    public readonly Vector2[] Vertices;

    private LineCapAltasShape(float thickness, float length, params Vector2[] vertices)
    {
        Thickness = thickness;
        Length = length;
        Vertices = vertices;
    }

    /// <summary>Gives the cap thickness and length for the line thickness (the SplitFloatHandler of LineCapMaterial).</summary>
    public void ShapeData(float lineThickness, out float capThickness, out float capLength)
    {
        capThickness = lineThickness * Thickness;
        capLength = lineThickness * Length;
    }
}
