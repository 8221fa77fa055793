/*
 * Carries text glyph contours with width, height and scale; Version is fixed at 1.
 */
using System.Numerics;

namespace TorviNia.Rendering.Scene;

/// <summary>字体成功解析的内联轮廓；失败回退只在显示边界进行。</summary>
public sealed record CadTemplateTextLayout(
    string Text, Vector2[][] Contours, float Width, float Height, float Scale)
{
    public const int Version = 1;
}
