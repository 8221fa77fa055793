/*
 * Validates the generated-shape sources stored on objects, which are either system text or a
 * scribble drawing. The object overload requires a generated object to also hold a Combined mesh
 * as a fallback, then dispatches on source kind. The scribble overload bounds the drawing's size,
 * element count and total points, and rejects non-finite numbers.
 */
using System.IO;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>生成源会被保存、复制和编辑；读入旧文档时必须单独证明其受限。</summary>
public static class CadGeneratedSourceValidator
{
    public const int MaximumElementCount = 256;
    public const int MaximumRawPointCount = 50000;
    public const int MaximumSimplifiedPointCount = 20000;

    public static void Validate(CadObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Objects without a generated source pass without further checks.
        if (item.GeneratedSource is null) return;
        if (item.ShapeKind != CadShapeKind.Combined || item.MeshData is null)
            throw new InvalidDataException("生成对象必须保存 Combined 最终网格作为兼容回退。");
        var source = item.GeneratedSource;
        if (!Enum.IsDefined(source.Kind) || source.SourceVersion < 1)
            throw new InvalidDataException("对象生成源类型或版本无效。");
        if (source.Kind == CadGeneratedSourceKind.SystemText)
        {
            // System text needs text data and must not also carry a scribble.
            if (source.SystemText is null || source.Scribble is not null) throw new InvalidDataException("系统字体文字生成源缺少文字数据。");
            source.SystemText.Validate();
            return;
        }
        // Any other kind, even a defined one, is rejected unless it is Scribble with a scribble
        // document.
        if (source.Kind != CadGeneratedSourceKind.Scribble || source.Scribble is null)
            throw new InvalidDataException("手绘生成源缺少手绘文档。");
        Validate(source.Scribble);
    }

    public static void Validate(CadScribbleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Width and height must be finite and positive, and at most 256 elements are allowed.
        if (document.Version < 1 || !double.IsFinite(document.Width) || !double.IsFinite(document.Height)
            || document.Width <= 0 || document.Height <= 0 || !Enum.IsDefined(document.Mode)
            || document.Elements == null || document.Elements.Length > MaximumElementCount)
            throw new InvalidDataException("手绘文档结构或边界无效。");
        // The total runs across all elements, so the cap applies to the whole document: three
        // elements of 8000 points fail at the third, since 24000 > 20000.
        int simplified = 0;
        checked
        {
            foreach (var element in document.Elements)
            {
                if (element == null || !Enum.IsDefined(element.Tool) || element.Points == null
                    || !double.IsFinite(element.StrokeWidth) || element.StrokeWidth <= 0)
                    throw new InvalidDataException("手绘元素结构无效。");
                simplified += element.Points.Length;
                if (simplified > MaximumSimplifiedPointCount)
                    throw new InvalidDataException("手绘文档超过 20000 个简化轮廓点上限。");
                // Coordinates are checked after the point cap, so an oversized element is rejected
                // before its points are scanned.
                if (element.Points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
                    throw new InvalidDataException("手绘文档包含非有限坐标。");
            }
        }
    }
}
