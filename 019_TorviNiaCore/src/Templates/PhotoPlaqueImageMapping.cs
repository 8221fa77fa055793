/*
 * Converts between the output grid of an oriented, rotated and mirrored photo and the pixels of
 * the decoded source, and also plans tone parameters and the crop box. TxDims gives the oriented
 * size. SourceOf uses that size to undo the mirror, the rotation and the orientation tag in that
 * order. PixelMap samples SourceOf at three points and reduces the whole mapping to a start index
 * plus two steps. CropPlan and ToneError report bad input as result values rather than clamping or
 * swapping it.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 位图主轴映射：方向标签（1～8）、旋转与镜像下的有向宽高与源像素地址；
/// 另含色调参数、色调参数校验与裁切框规划。
/// 方向标签换算：1 原始 · 2 左右镜像 · 3 R180 · 4 上下镜像 · 5 转置 · 6 R90 · 7 反转置 · 8 R270。
/// </summary>
public static class PhotoPlaqueImageMapping
{
    /// <summary>
    /// 背景灰值：black＝0，gray＝128，其余（含未知值）＝255。
    /// </summary>
    public static double BackgroundValue(string? background) => background switch
    {
        "black" => 0.0,
        "gray" => 128.0,
        _ => 255.0,
    };

    /// <summary>
    /// 有效变换下的有向宽高：方向 5～8 先交换宽高，旋转 90/270 再交换。
    /// </summary>
    public static PhotoPlaqueTxDims TxDims(int width, int height, int orientation, int rotation)
    {
        // Tags 5–8 contain a transpose, so they swap the sides: a 4000×3000 image with tag 6 is
        // 3000×4000 when oriented.
        var swapped = orientation >= 5;
        var Wo = swapped ? height : width;
        var Ho = swapped ? width : height;
        var sideways = rotation is 90 or 270;
        // The first pair is the final size and the second pair is the oriented size before
        // rotation. For example, 4000×3000 with tag 6 and rotation 90 gives (4000, 3000, 3000,
        // 4000).
        return sideways ? new PhotoPlaqueTxDims(Ho, Wo, Wo, Ho) : new PhotoPlaqueTxDims(Wo, Ho, Wo, Ho);
    }

    public static PhotoPlaqueTxDims TxDims(PhotoPlaqueDecodedImage image, int rotation)
    {
        ArgumentNullException.ThrowIfNull(image);
        return TxDims(image.Width, image.Height, image.Orientation, rotation);
    }

    /// <summary>
    /// 目标坐标 (tx, ty) 对应的源图像素地址：先撤销镜像，再撤销旋转，最后按方向标签换算到源图坐标。
    /// </summary>
    public static (int Sx, int Sy) SourceOf(
        int width, int height, int orientation, int rotation, bool mirrorH, bool mirrorV, int tx, int ty)
    {
        // Each step is undone in the frame it was applied in, last step first. Mirroring uses the
        // final size, rotation uses the oriented size, and the tag uses the raw width and height.
        var dims = TxDims(width, height, orientation, rotation);
        var nx = mirrorH ? dims.Width - 1 - tx : tx;
        var ny = mirrorV ? dims.Height - 1 - ty : ty;
        (nx, ny) = rotation switch
        {
            90 => (ny, dims.OrientedHeight - 1 - nx),
            180 => (dims.OrientedWidth - 1 - nx, dims.OrientedHeight - 1 - ny),
            270 => (dims.OrientedWidth - 1 - ny, nx),
            _ => (nx, ny),
        };
        // Rotation values other than 90, 180 and 270 act as 0, and tags outside 2–8 act as 1. With
        // a 4000×3000 source and tag 6, the oriented point (0, 0) comes from source (0, 2999).
        return orientation switch
        {
            2 => (width - 1 - nx, ny),
            3 => (width - 1 - nx, height - 1 - ny),
            4 => (nx, height - 1 - ny),
            5 => (ny, nx),
            6 => (ny, height - 1 - nx),
            7 => (width - 1 - ny, height - 1 - nx),
            8 => (width - 1 - ny, nx),
            _ => (nx, ny),
        };
    }

    /// <summary>
    /// 有向网格在源图上的起点与步长（像素索引）。
    /// </summary>
    public static PhotoPlaquePixelMap PixelMap(int width, int height, int orientation, int rotation, bool mirrorH, bool mirrorV)
    {
        // Flattens a source point to a row-major index, with width pixels per source row.
        int PixelOf(int tx, int ty)
        {
            var (sx, sy) = SourceOf(width, height, orientation, rotation, mirrorH, mirrorV, tx, ty);
            return sy * width + sx;
        }

        var dims = TxDims(width, height, orientation, rotation);
        var start = PixelOf(0, 0);
        // The steps are differences, which works because every transform here is affine in tx and
        // ty. Take a 4000×3000 source with tag 6: start is 11996000, stepX is −4000 and stepY is
        // 1. A grid of one column or one row falls back to 1 or width, so the steps are still
        // defined.
        var stepX = dims.Width > 1 ? PixelOf(1, 0) - start : 1;
        var stepY = dims.Height > 1 ? PixelOf(0, 1) - start : width;
        return new PhotoPlaquePixelMap(dims.Width, dims.Height, stepX, stepY, start);
    }

    public static PhotoPlaquePixelMap PixelMap(PhotoPlaqueDecodedImage image, PhotoPlaqueImageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);
        return PixelMap(image.Width, image.Height, image.Orientation, settings.Rotation, settings.MirrorH, settings.MirrorV);
    }

    /// <summary>色调映射的参数束（black、white、gamma 与背景灰值）。</summary>
    public static PhotoPlaqueTone Tone(PhotoPlaqueImageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new PhotoPlaqueTone(settings.Black, settings.White, settings.Gamma, BackgroundValue(settings.Background));
    }

    /// <summary>
    /// 色调参数可用性；不可用返 code+message，非有限值返回 null。
    /// reversed：B＞W；equal：B＝W，映射分母为 0；gamma：γ 须＞0。
    /// </summary>
    public static PhotoPlaqueToneError? ToneError(double black, double white, double gamma)
    {
        // Non-finite input returns null before any of the checks below.
        if (!double.IsFinite(black) || !double.IsFinite(white) || !double.IsFinite(gamma))
        {
            return null;
        }

        // The range check comes before the gamma check. B ≥ W with a bad γ reports only reversed
        // or equal.
        if (black >= white)
        {
            return black > white
                ? new PhotoPlaqueToneError(
                    "reversed",
                    $"黑点 B（{PhotoPlaqueParameterResolver.R(black, 3)}）大于白点 W（{PhotoPlaqueParameterResolver.R(white, 3)}）：反向区间是输入错误，不悄悄互换")
                : new PhotoPlaqueToneError(
                    "equal",
                    $"黑点 B＝白点 W（{PhotoPlaqueParameterResolver.R(black, 3)}）：映射分母为 0——输入错误，原值保留，不交换、不除零");
        }

        return gamma > 0.0
            ? null
            : new PhotoPlaqueToneError("gamma", "γ 须大于 0");
    }

    public static PhotoPlaqueToneError? ToneError(PhotoPlaqueImageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return ToneError(settings.Black, settings.White, settings.Gamma);
    }

    /// <summary>
    /// 裁切框与图面内容 rect：cover 时裁切框取图面宽高比，否则取整幅源图；按比例 cs 缩放并以 (cu, cv) 为中心。
    /// 超出源图时不夹值，返回失败与允许的中心范围。
    /// </summary>
    public static PhotoPlaqueCropPlan? CropPlan(
        double tw, double th, bool cover, double cu, double cv, double cs, double wi, double hi)
    {
        // The !(tw > 0.0) form also rejects NaN. On failure the plan has no Rect, and ULo/VLo are
        // NaN.
        if (!double.IsFinite(cu) || !double.IsFinite(cv) || !double.IsFinite(cs) || !double.IsFinite(wi) || !double.IsFinite(hi) || cs <= 0.0 || wi <= 0.0 || hi <= 0.0 || !(tw > 0.0) || !(th > 0.0))
        {
            return new PhotoPlaqueCropPlan { Ok = false, Error = "裁切参数无效（非有限值或非正）：原值保留，不夹值", ULo = double.NaN, VLo = double.NaN, Cover = cover };
        }

        double maxWidth;
        double maxHeight;
        if (cover)
        {
            // Cover uses the largest box with the image's aspect ratio that fits the source. A
            // 4000×3000 source with a 100×100 image gives ar 1, so tw/th > ar, and the maximum box
            // is 3000×3000.
            var ar = wi / hi;
            if (tw / th > ar)
            {
                maxHeight = th;
                maxWidth = th * ar;
            }
            else
            {
                maxWidth = tw;
                maxHeight = tw / ar;
            }
        }
        else
        {
            maxWidth = tw;
            maxHeight = th;
        }

        // CropScale shrinks the maximum box around the centre (cu, cv), given as a fraction of the
        // source. With cs 0.5, cu 0.5 and the box above, the crop is 1500×1500 and left = 2000 −
        // 750 = 1250.
        var cropWidth = maxWidth * cs;
        var cropHeight = maxHeight * cs;
        var left = cu * tw - cropWidth / 2.0;
        var bottom = cv * th - cropHeight / 2.0;
        // The tolerance scales with the larger source side, so rounding at an edge does not count
        // as overshoot.
        var tol = 1e-9 * Math.Max(Math.Max(tw, th), 1.0);
        // Half the crop in normalized units. 750/4000 = 0.1875, so u must lie in 0.1875…0.8125.
        var loU = cropWidth / 2.0 / tw;
        var loV = cropHeight / 2.0 / th;
        if (left < -tol || bottom < -tol || left + cropWidth > tw + tol || bottom + cropHeight > th + tol)
        {
            return new PhotoPlaqueCropPlan
            {
                Ok = false,
                Error = $"裁切框超出源图：当前比例 {PhotoPlaqueParameterResolver.R(cs, 3)} 下中心 u 须在 {PhotoPlaqueParameterResolver.R(loU, 4)}…{PhotoPlaqueParameterResolver.R(1.0 - loU, 4)}、v 须在 {PhotoPlaqueParameterResolver.R(loV, 4)}…{PhotoPlaqueParameterResolver.R(1.0 - loV, 4)}（原值保留，不夹值）",
                ULo = loU,
                VLo = loV,
                Cover = cover,
            };
        }

        // Input that passed within tolerance can still overshoot by up to tol. This pulls the rect
        // back inside the source.
        left = Math.Min(Math.Max(left, 0.0), tw - cropWidth);
        bottom = Math.Min(Math.Max(bottom, 0.0), th - cropHeight);
        double scale;
        double contentWidth;
        double contentHeight;
        if (cover)
        {
            // With cover the crop already has the image's ratio, so one scale fills the whole
            // image area.
            scale = wi / cropWidth; // = hi / cropHeight（图面比例不变）
            contentWidth = wi;
            contentHeight = hi;
        }
        else
        {
            var sw = wi / cropWidth;
            var sh = hi / cropHeight;
            // The smaller scale lets the crop fit inside the image, and the content is then
            // centred. For a 4000×3000 source, cs 1 and a 100×100 image: sw 0.025 and sh ≈ 0.0333,
            // so the content is 100×75 at (0, 12.5)–(100, 87.5).
            if (sw <= sh)
            {
                scale = sw;
                contentWidth = wi;
                contentHeight = cropHeight * scale;
            }
            else
            {
                scale = sh;
                contentHeight = hi;
                contentWidth = cropWidth * scale;
            }
        }

        // LostFraction is the share of source area left out by the crop. The 1500×1500 crop of
        // 4000×3000 loses 1 − 0.1875 = 0.8125.
        return new PhotoPlaqueCropPlan
        {
            Ok = true,
            ULo = loU,
            VLo = loV,
            Rect = new PhotoPlaqueRect(left, bottom, left + cropWidth, bottom + cropHeight),
            MaxWidth = maxWidth,
            MaxHeight = maxHeight,
            Scale = scale,
            Content = new PhotoPlaqueRect(
                (wi - contentWidth) / 2.0,
                (hi - contentHeight) / 2.0,
                (wi + contentWidth) / 2.0,
                (hi + contentHeight) / 2.0),
            Cover = cover,
            LostFraction = 1.0 - cropWidth * cropHeight / (tw * th),
        };
    }

    /// <summary>由图像设置取裁切参数与图面尺寸。</summary>
    public static PhotoPlaqueCropPlan? CropPlan(double tw, double th, PhotoPlaqueImageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return CropPlan(tw, th, settings.Cover, settings.CropU, settings.CropV, settings.CropScale, settings.ImageWidth, settings.ImageHeight);
    }

}
