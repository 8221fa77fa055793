namespace TorviNia.Core.Templates;

/// <summary>A reference frame for stencil anchors: origin offset, scale and rotation in degrees.</summary>
public sealed record StencilFrame(double Ox, double Oy, double Scale, double Rotation)
{
    /// <summary>Origin at zero, scale 1, no rotation.</summary>
    public static StencilFrame Identity { get; } = new(0, 0, 1, 0);
}
