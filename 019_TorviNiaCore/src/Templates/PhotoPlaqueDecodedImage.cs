/*
 * Holds one decoded image as four bytes per pixel plus an orientation code, refusing construction
 * unless both sizes are positive, the array is exactly width × height × 4 bytes and orientation
 * lies in 1–8. WithOrientation builds a new instance through the same checks, passing along the
 * same pixel array.
 */
using System;

namespace TorviNia.Core.Templates;

/// <summary>
/// 解码图像：R8G8B8A8 像素；<see cref="Orientation"/> 为 EXIF 方向 1–8（1 为不变）。
/// </summary>
public sealed class PhotoPlaqueDecodedImage
{
    public PhotoPlaqueDecodedImage(int width, int height, byte[] rgba, int orientation, string how)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        if (width < 1 || height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "解码尺寸必须为正。");
        }

        // Multiplying as long keeps large sizes from wrapping: 50000 × 50000 × 4 = 10,000,000,000
        // exceeds int range but compares correctly here.
        if (rgba.Length != (long)width * height * 4L)
        {
            throw new ArgumentException("像素数组长度与尺寸不一致。", nameof(rgba));
        }

        if (orientation < 1 || orientation > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(orientation), "方向必须为 1–8。");
        }

        Width = width;
        Height = height;
        Rgba = rgba;
        Orientation = orientation;
        // A null how is stored as an empty string, so How is never null.
        How = how ?? "";
    }

    public int Width { get; }

    public int Height { get; }

    public byte[] Rgba { get; }

    public int Orientation { get; }

    public string How { get; }

    /// <summary>方向显示化后的宽；1–4 恒等，5–8 交换宽高。</summary>
    public int OrientedWidth => Orientation < 5 ? Width : Height;

    /// <summary>方向显示化后的高。</summary>
    public int OrientedHeight => Orientation < 5 ? Height : Width;

    /// <summary>返回替换方向后的副本。</summary>
    public PhotoPlaqueDecodedImage WithOrientation(int orientation)
        => new(Width, Height, Rgba, orientation, How);
}
