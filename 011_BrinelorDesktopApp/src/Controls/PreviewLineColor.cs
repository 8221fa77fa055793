using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.App.Controls;

/// <summary>An 8-bit RGBA colour of G-code preview lines; Packed (A, R, G, B from the high byte down)
/// keys the material caches.</summary>
public readonly record struct PreviewLineColor(byte R, byte G, byte B, byte A = 255)
{
    public uint Packed => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;

    public Color4 ToColor4() => new(R / 255f, G / 255f, B / 255f, A / 255f);
}
