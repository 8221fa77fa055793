/*
 * An immutable record of one drawing-board element that holds its tool, its ordered canvas points,
 * and a stroke width that defaults to 8.
 */
namespace TorviNia.Core.Models;

/// <summary>
/// 画图板上一段涂鸦：一次拖动的笔触（画笔/荧光笔/橡皮），或一次直线/矩形/圆/多边形图形。
/// </summary>
public sealed record CadScribbleElement
{
    public required CadScribbleTool Tool { get; init; }

    /// <summary>有序的画布坐标序列（mm，+X 向右、+Y 向上）。自由笔触为采样点折线；直线/矩形/圆/多边形为规范化的控制点。</summary>
    public required CadVector2[] Points { get; init; }

    /// <summary>画笔/荧光笔/橡皮的宽度（mm）；直线/矩形/圆/多边形的线宽固定为 1。</summary>
    public double StrokeWidth { get; init; } = 8;
}
