using System;
using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// TextureFactory defines static helper methods to create textures.
/// </summary>
public static class TextureFactory
{
    /// <summary>
    /// Creates a new RawImageData (or Color4 color that defines the color of the single pixel that creates the texture.
    /// </summary>
    /// <param name="color">Pixel color</param>
    /// <returns>RawImageData</returns>
    public static RawImageData Create1x1RawImageData(Color3 color)
    {
        return Create1x1RawImageData(color.ToColor4());
    }

    /// <summary>
    /// Creates a new RawImageData (or Color4 color that defines the color of the single pixel that creates the texture.
    /// </summary>
    /// <param name="color">Pixel color</param>
    /// <returns>RawImageData</returns>
    public static RawImageData Create1x1RawImageData(Color4 color)
    {
        // Create colors array with one pixel (RGBA = 4 bytes)
        var bytesRgba = new byte[4];

        // Make sure the color has pre-multiplied alpha
        color.SaturateAndPremultiply();

        // Note: colors array is BGRA
        bytesRgba[0] = (byte)(255 * color.Blue);
        bytesRgba[1] = (byte)(255 * color.Green);
        bytesRgba[2] = (byte)(255 * color.Red);
        bytesRgba[3] = (byte)(255 * color.Alpha);

        var rawImageData = new RawImageData(width: 1, height: 1, stride: 4, format: StandardBitmapFormats.Bgra, data: bytesRgba, checkTransparency: false);

        var hasTransparentPixels = color.Alpha < 1.0f;
        rawImageData.HasTransparentPixels = hasTransparentPixels;

        return rawImageData;
    }

    /// <summary>
    /// Creates a 1x1 texture from specified color.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="color">Texture color</param>
    /// <param name="name">Texture name</param>
    /// <returns>GpuImage</returns>
    /// <remarks>
    ///	<para>
    ///	Created texture has pixelFormat defined as StandardBitmapFormats.Bgra, isGammaCorrection = false and has usage flags: 
    ///	TransferDestination (for copying 1x1 pixel data to image data), Sampled (to use the texture to by used in shader), Preinitialized to allow CPU to update the pixels).
    ///	</para>
    /// </remarks>
    public static GpuImage Create1x1Texture(VulkanDevice gpuDevice, Color3 color, string? name = null)
    {
        return Create1x1Texture(gpuDevice, color.ToColor4(), name);
    }

    /// <summary>
    /// Creates a 1x1 texture from specified color.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="color">Texture color</param>
    /// <param name="name">Texture name</param>
    /// <returns>GpuImage</returns>
    /// <remarks>
    ///	<para>
    ///	Created texture has pixelFormat defined as StandardBitmapFormats.Bgra, isGammaCorrection = false and has usage flags: 
    ///	TransferDestination (for copying 1x1 pixel data to image data), Sampled (to use the texture to by used in shader), Preinitialized to allow CPU to update the pixels).
    ///	</para>
    /// </remarks>
    public static GpuImage Create1x1Texture(VulkanDevice gpuDevice, Color4 color, string? name = null)
    {
        var rawImageData = Create1x1RawImageData(color);

        // Create texture with the data - basically this will copy the "memory" with colors to the texture memory that is used for the texture creation.
        var texture = new GpuImage(gpuDevice, rawImageData, generateMipMaps: false, imageSource: name)
        {
            IsPreMultipliedAlpha = true
        };

        return texture;
    }


    /// <summary>
    /// Creates a new RawImageData by defining a gradient between start and end color.
    /// </summary>
    /// <param name="startColor">Start color</param>
    /// <param name="endColor">End color</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient</param>
    /// <returns>RawImageData</returns>
    public static RawImageData CreateGradientRawImageData(Color3 startColor, Color3 endColor, int textureSize = 256, bool isHorizontal = true)
    {
        return CreateGradientRawImageData(startColor.ToColor4(), endColor.ToColor4(), textureSize, isHorizontal);
    }


    /// <summary>
    /// Creates a new RawImageData by defining a gradient between start and end color.
    /// </summary>
    /// <param name="startColor">Start color</param>
    /// <param name="endColor">End color</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient. Default value is true</param>
    /// <returns>RawImageData</returns>
    public static RawImageData CreateGradientRawImageData(Color4 startColor, Color4 endColor, int textureSize = 256, bool isHorizontal = true)
    {
        var bytesRgba = new byte[4 * textureSize];

        // Conver color to 0 - 1 range
        var invertedTextureSize = (1.0f) / (textureSize - 1);


        // Make sure the colors has pre-multiplied alpha
        startColor.SaturateAndPremultiply();
        endColor.SaturateAndPremultiply();

        var hasTransparentPixels = startColor.Alpha < 1.0f || endColor.Alpha < 1.0f;

        // Our gradient color is BGRA (not RGBA)
        var pixelFormat = StandardBitmapFormats.Bgra;

        var startRed   = startColor.Red;
        var startGreen = startColor.Green;
        var startBlue  = startColor.Blue;
        var startAlpha = startColor.Alpha;

        var endMinStartRed   = endColor.Red   - startRed;
        var endMinStartGreen = endColor.Green - startGreen;
        var endMinStartBlue  = endColor.Blue  - startBlue;
        var endMinStartAlpha = endColor.Alpha - startAlpha;

        for (int i = 0; i < textureSize; i++)
        {
            var m = i * invertedTextureSize;

            var r = startRed   + endMinStartRed   * m;
            var g = startGreen + endMinStartGreen * m;
            var b = startBlue  + endMinStartBlue  * m;
            var a = startAlpha + endMinStartAlpha * m;

            bytesRgba[(i * 4) + 0] = (byte)(b * 255.0f);
            bytesRgba[(i * 4) + 1] = (byte)(g * 255.0f);
            bytesRgba[(i * 4) + 2] = (byte)(r * 255.0f);
            bytesRgba[(i * 4) + 3] = (byte)(a * 255.0f);
        }

        int width, height;
        if (isHorizontal)
        {
            width = textureSize;
            height = 1;
        }
        else
        {
            width = 1;
            height = textureSize;
        }

        return new RawImageData(width, height, stride: 4 * width, format: pixelFormat, data: bytesRgba, checkTransparency: false)
        {
            HasTransparentPixels = hasTransparentPixels
        };
    }


    /// <summary>
    /// Creates a new GpuImage (texture) by defining a gradient between start and end color.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="startColor">Start color</param>
    /// <param name="endColor">End color</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient</param>
    /// <param name="name">Texture name (optional).</param>
    /// <returns>GpuImage</returns>
    public static GpuImage CreateGradientTexture(VulkanDevice gpuDevice, Color3 startColor, Color3 endColor, int textureSize = 256, bool isHorizontal = true, string? name = null)
    {
        return CreateGradientTexture(gpuDevice, startColor.ToColor4(), endColor.ToColor4(), textureSize, isHorizontal, name);
    }


    /// <summary>
    /// Creates a new GpuImage (texture) by defining a gradient between start and end color.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="startColor">Start color</param>
    /// <param name="endColor">End color</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient. Default value is true</param>
    /// <param name="name">Texture name (optional).</param>
    /// <returns>GpuImage</returns>
    public static GpuImage CreateGradientTexture(VulkanDevice gpuDevice, Color4 startColor, Color4 endColor, int textureSize = 256, bool isHorizontal = true, string? name = null)
    {
        var rawImageData = CreateGradientRawImageData(startColor, endColor, textureSize, isHorizontal);

        // Create texture with the data - basically this will copy the "memory" with colors to the texture memory that is used for the texture creation.
        var texture = new GpuImage(gpuDevice, rawImageData, generateMipMaps: false, imageSource: name)
        {
            IsPreMultipliedAlpha = true
        };

        return texture;
    }


    /// <summary>
    /// Creates a new RawImageData by defining a gradient between start, middle, and end color.
    /// </summary>
    /// <param name="gradientStops">Array of GradientStop defining colors on specified offsets</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient. Default value is true</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alphas premultied.</param>
    /// <returns>RawImageData</returns>
    public static RawImageData CreateGradientRawImageData(GradientStop[] gradientStops, int textureSize = 256, bool isHorizontal = true, bool isColorAlphaPremultiplied = false)
    {
        gradientStops = SortGradientStops(gradientStops);
        
        var hasTransparentPixels = false;

        // Conver color to 0 - 1 range
        var minOffset = 0f;
        var maxOffset = 1f;

        var delta = (maxOffset - minOffset) / (textureSize - 1);
        
        var lastGradientStopIndex = 0;

        var pixels = new byte[4 * textureSize];

        for (int i = 0; i < textureSize; i++)
        {
            var x = i * delta;

            float red, green, blue, alpha;

            // Check if x is before the first or last gradient stop
            if (x <= gradientStops[0].Offset)
            {
                var color = gradientStops[0].Color;
                
                if (isColorAlphaPremultiplied)
                    color.Saturate();
                else
                    color.SaturateAndPremultiply();

                red = color.Red;
                green = color.Green;
                blue = color.Blue;
                alpha = color.Alpha;

                // There is no need to check further
            }
            else if (x >= gradientStops[gradientStops.Length - 1].Offset)
            {
                var color = gradientStops[gradientStops.Length - 1].Color;
                if (isColorAlphaPremultiplied)
                    color.Saturate();
                else
                    color.SaturateAndPremultiply();

                red = color.Red;
                green = color.Green;
                blue = color.Blue;
                alpha = color.Alpha;

                // There is no need to check further
            }
            else
            {
                // find the g index that is <= x and g index + 1 is > x
                while (x > gradientStops[lastGradientStopIndex].Offset)
                    lastGradientStopIndex++;


                var colorAfter = gradientStops[lastGradientStopIndex].Color;
                var offsetAfter = gradientStops[lastGradientStopIndex].Offset;

                var colorBefore = gradientStops[lastGradientStopIndex - 1].Color;
                var offsetBefore = gradientStops[lastGradientStopIndex - 1].Offset;

                if (isColorAlphaPremultiplied)
                {
                    colorBefore.Saturate();
                    colorAfter.Saturate();
                }
                else
                {
                    colorBefore.SaturateAndPremultiply();
                    colorAfter.SaturateAndPremultiply();
                }

                var processedDelta = (x - offsetBefore) / (offsetAfter - offsetBefore);

                red = (1 - processedDelta) * colorBefore.Red + processedDelta * colorAfter.Red;
                green = (1 - processedDelta) * colorBefore.Green + processedDelta * colorAfter.Green;
                blue = (1 - processedDelta) * colorBefore.Blue + processedDelta * colorAfter.Blue;
                alpha = (1 - processedDelta) * colorBefore.Alpha + processedDelta * colorAfter.Alpha;
            }


            // Note that colors array is: BLUE, GREEN, RED, ALPHA
            pixels[(i * 4) + 0] = (byte)(blue * 255f);
            pixels[(i * 4) + 1] = (byte)(green * 255f);
            pixels[(i * 4) + 2] = (byte)(red * 255f);
            pixels[(i * 4) + 3] = (byte)(alpha * 255f);

            hasTransparentPixels |= alpha < 1;
        }

        int width, height;
        if (isHorizontal)
        {
            width = textureSize;
            height = 1;
        }
        else
        {
            width = 1;
            height = textureSize;
        }

        var pixelFormat = StandardBitmapFormats.Bgra;

        return new RawImageData(width, height, stride: 4 * width, format: pixelFormat, data: pixels, checkTransparency: false)
        {
            HasTransparentPixels = hasTransparentPixels
        };
    }

    /// <summary>
    /// Creates a new GpuImage (texture) by defining a gradient between start, middle, and end color.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="gradientStops">Array of GradientStop defining colors on specified offsets</param>
    /// <param name="textureSize">Texture size divided to rows and columns (for example 256)</param>
    /// <param name="isHorizontal">Set to true to create a horizontal gradient or false for vertical gradient. Default value is true</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alphas premultied.</param>
    /// <param name="name">Texture name (optional).</param>
    /// <returns>GpuImage</returns>
    public static GpuImage CreateGradientTexture(VulkanDevice gpuDevice, GradientStop[] gradientStops, int textureSize = 256, bool isHorizontal = true, bool isColorAlphaPremultiplied = false, string? name = null)
    {
        var rawImageData = CreateGradientRawImageData(gradientStops, textureSize, isHorizontal, isColorAlphaPremultiplied);

        // Create texture with the data - basically this will copy the "memory" with colors to the texture memory that is used for the texture creation.
        var texture = new GpuImage(gpuDevice, rawImageData, generateMipMaps: false, imageSource: name)
        {
            IsPreMultipliedAlpha = true
        };

        return texture;
    }


    /// <summary>
    /// Creates a new RawImageData by using gradient colors from the specified data array.
    /// Data values are automatically adjusted to range of [0, 1] in relation to data minimum and maximum values.
    /// </summary>
    /// <param name="data">2D float array with height map data</param>
    /// <param name="gradientStops">Array of gradient stops that define colors.</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alpha premultied.</param>
    /// <returns>RawImageData</returns>
    public static RawImageData CreateHeightRawImageData(float[,] data, GradientStop[] gradientStops, bool isColorAlphaPremultiplied = false)
    {
        // Get minimum and maximum height
        float minHeight = float.PositiveInfinity;
        float maxHeight = float.NegativeInfinity;

        foreach (float d in data)
        {
            minHeight = MathF.Min(minHeight, d);
            maxHeight = MathF.Max(maxHeight, d);
        }

        return CreateHeightRawImageData(data, minHeight, maxHeight, gradientStops, isColorAlphaPremultiplied);
    }


    /// <summary>
    /// Creates a new RawImageData by using gradient colors from the specified data array.
    /// Data values are automatically adjusted to range of [0, 1] in relation to data minimum and maximum values.
    /// </summary>
    /// <param name="data">2D float array with height map data</param>
    /// <param name="minValue">minimum value</param>
    /// <param name="maxValue">maximum value</param>
    /// <param name="gradientStops">Array of gradient stops that define colors.</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alpha premultied.</param>
    /// <returns>RawImageData</returns>
    public static RawImageData CreateHeightRawImageData(float[,] data, float minValue, float maxValue, GradientStop[] gradientStops, bool isColorAlphaPremultiplied = false)
    {
        gradientStops = SortGradientStops(gradientStops);

        // Get width and height
        int width = data.GetLength(0);
        int height = data.GetLength(1);

        var delta = 0f;
        var normalizer = 1f;

        var valueRange = maxValue - minValue;


        // Each pixel has for bytes (BGRA)
        var pixels = new byte[4 * width * height];
        var hasTransparentPixels = false;
        
        int index;

        // Create texture
        for (int y = 0; y < height; ++y)
        {
            index = 4 * (y * width);

            for (int x = 0; x < width; ++x)
            {
                // Get height value
                var value = data[x, y];

                // Convert height data to [0, 1] range
                // Convert height value to [0, 1] data
                Color4 color;
                if (valueRange != 0)
                    color = GetGradientColor((value - minValue) / valueRange * normalizer + delta, gradientStops, sortGradientStops: false);
                else
                    color = gradientStops[0].Color;


                if (isColorAlphaPremultiplied)
                    color.Saturate();
                else
                    color.SaturateAndPremultiply();

                // Note that colors array is: BLUE, GREEN, RED, ALPHA
                pixels[index++] = (byte)(color.Blue * 255.0f);
                pixels[index++] = (byte)(color.Green * 255.0f);
                pixels[index++] = (byte)(color.Red * 255.0f);
                pixels[index++] = (byte)(color.Alpha * 255.0f);

                hasTransparentPixels |= (color.Alpha < 1.0f);
            }
        }

        // Our gradient color is BGRA (not RGBA)
        var pixelFormat = StandardBitmapFormats.Bgra;

        return new RawImageData(width, height, stride: 4 * width, format: pixelFormat, data: pixels, checkTransparency: false)
        {
            HasTransparentPixels = hasTransparentPixels
        };
    }


    /// <summary>
    /// Creates a new GpuImage (texture) by using gradient colors from the specified data array.
    /// Data values are automatically adjusted to range of [0, 1] in relation to data minimum and maximum values.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="data">2D float array with height map data</param>
    /// <param name="gradientStops">Array of gradient stops that define colors.</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alpha premultied.</param>
    /// <param name="name">Texture name (optional).</param>
    /// <returns>GpuImage</returns>
    public static GpuImage CreateHeightTexture(VulkanDevice gpuDevice, float[,] data, GradientStop[] gradientStops, bool isColorAlphaPremultiplied = false, string? name = null)
    {
        // Get minimum and maximum height
        float minHeight = float.PositiveInfinity;
        float maxHeight = float.NegativeInfinity;

        foreach (float d in data)
        {
            minHeight = MathF.Min(minHeight, d);
            maxHeight = MathF.Max(maxHeight, d);
        }


        return CreateHeightTexture(gpuDevice, data, minHeight, maxHeight, gradientStops, isColorAlphaPremultiplied, name);
    }


    /// <summary>
    /// Creates a new GpuImage (texture) by using gradient colors from the specified data array.
    /// Data values are automatically adjusted to range of [0, 1] in relation to data minimum and maximum values.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="data">2D float array with height map data</param>
    /// <param name="minValue">minimum value</param>
    /// <param name="maxValue">maximum value</param>
    /// <param name="gradientStops">Array of gradient stops that define colors.</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that GradientStop colors have their alpha premultied.</param>
    /// <param name="name">Texture name (optional).</param>
    /// <returns>GpuImage</returns>
    public static GpuImage CreateHeightTexture(VulkanDevice gpuDevice, float[,] data, float minValue, float maxValue, GradientStop[] gradientStops, bool isColorAlphaPremultiplied = false, string? name = null)
    {
        var rawImageData = CreateHeightRawImageData(data, minValue, maxValue, gradientStops, isColorAlphaPremultiplied);

        // Create texture with the data - basically this will copy the "memory" with colors to the texture memory that is used for the texture creation.
        var texture = new GpuImage(gpuDevice, rawImageData, generateMipMaps: false, imageSource: name)
        {
            IsPreMultipliedAlpha = true
        };

        return texture;
    }



    /// <summary>
    /// GetGradientColor returns a color that is defined with gradient stops.
    /// </summary>
    /// <param name="value">base value for getting the color</param>
    /// <param name="gradientStops">Array of gradient stops that define colors.</param>
    /// <param name="sortGradientStops">Set to true to first sort the gradientStops</param>
    /// <returns>Color4</returns>
    public static Color4 GetGradientColor(float value, GradientStop[] gradientStops, bool sortGradientStops = true)
    {
        if (sortGradientStops)
            gradientStops = SortGradientStops(gradientStops);
        
        if (value <= gradientStops[0].Offset)
            return gradientStops[0].Color;

        if (value >= gradientStops[gradientStops.Length - 1].Offset)
            return gradientStops[gradientStops.Length - 1].Color;

        var foundGradientStopIndex = 0;

        while (value > gradientStops[foundGradientStopIndex].Offset)
            ++foundGradientStopIndex;

        var colorAfter = gradientStops[foundGradientStopIndex].Color;
        var offsetAfter = gradientStops[foundGradientStopIndex].Offset;

        var colorBefore = gradientStops[foundGradientStopIndex - 1].Color;
        var offsetBefore = gradientStops[foundGradientStopIndex - 1].Offset;

        var processedDelta = (value - offsetBefore) / (offsetAfter - offsetBefore);
        
        return (1 - processedDelta) * colorBefore + processedDelta * colorAfter;
    }


    /// <summary>
    /// CreateGradientColors creates an array with colors where the first value is startColor and the last value is endColor;
    /// other colors are calculated to create a stepped linear gradient.
    /// </summary>
    /// <param name="startColor">Starting color (at position = 0)</param>
    /// <param name="endColor">Ending color (at position = 1)</param>
    /// <param name="arraySize">Number of gradient colors to create</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that the colors have their alpha premultied.</param>
    /// <returns>Color array</returns>
    public static Color4[] CreateGradientColors(Color4 startColor, Color4 endColor, int arraySize, bool isColorAlphaPremultiplied = false)
    {
        if (arraySize < 1)
            throw new ArgumentOutOfRangeException("arraySize must be at least 1");


        if (isColorAlphaPremultiplied)
        {
            startColor.Saturate();
            endColor.Saturate();
        }
        else
        {
            startColor.SaturateAndPremultiply();
            endColor.SaturateAndPremultiply();
        }

        var endMinStart = endColor - startColor;

        var delta = arraySize > 1 ? 1f / (arraySize - 1) : 0f;

        var gradientColors = new Color4[arraySize];

        for (int i = 0; i < arraySize; i++)
        {
            var m = i * delta;
            gradientColors[i] = startColor + endMinStart * m;
        }

        return gradientColors;
    }


    /// <summary>
    /// CreateGradientColors creates an array with colors where the first value is startColor and the last value is endColor;
    /// other colors are calculated to create a stepped linear gradient.
    /// </summary>
    /// <param name="startColor">Starting color (at position = 0)</param>
    /// <param name="endColor">Ending color (at position = 1)</param>
    /// <param name="arraySize">Number of gradient colors to create</param>
    /// <returns>Color array</returns>
    public static Color3[] CreateGradientColors(Color3 startColor, Color3 endColor, int arraySize)
    {
        if (arraySize < 1)
            throw new ArgumentOutOfRangeException("arraySize must be at least 1");


        startColor.Saturate();
        endColor.Saturate();

        var endMinStart = endColor - startColor;

        var delta = arraySize > 1 ? 1f / (arraySize - 1) : 0f;

        var gradientColors = new Color3[arraySize];

        for (int i = 0; i < arraySize; i++)
        {
            var m = i * delta;
            gradientColors[i] = startColor + endMinStart * m;
        }

        return gradientColors;
    }


    /// <summary>
    /// CreateGradientColors creates an array with colors where is calculated from the specified gradientStops.
    /// </summary>
    /// <param name="gradientStops">Gradient Stops array defining colors and their offsets</param>
    /// <param name="arraySize">Number of gradient colors to create</param>
    /// <param name="isColorAlphaPremultiplied">Set to true to specify that the gradientStops colors have their alphas premultied.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentOutOfRangeException">arraySize must be at least 1</exception>
    public static Color4[] CreateGradientColors(GradientStop[] gradientStops, int arraySize, bool isColorAlphaPremultiplied = false)
    {
        if (arraySize < 1)
            throw new ArgumentOutOfRangeException("arraySize must be at least 1");

        gradientStops = SortGradientStops(gradientStops);

        var minOffset = 0f;
        var maxOffset = 1f;

        var delta = arraySize > 1 ? (maxOffset - minOffset) / (arraySize - 1) : 0f;

        var lastGradientStopIndex = 0;

        var gradientColors = new Color4[arraySize];

        for (int i = 0; i < arraySize; i++)
        {
            var x = i * delta;

            float red, green, blue, alpha;

            // Check if x is before the first or last gradient stop
            if (x <= gradientStops[0].Offset)
            {
                var color = gradientStops[0].Color;
                
                if (isColorAlphaPremultiplied)
                    color.Saturate();
                else
                    color.SaturateAndPremultiply();

                red = color.Red;
                green = color.Green;
                blue = color.Blue;
                alpha = color.Alpha;

                // There is no need to check further
            }
            else if (x >= gradientStops[gradientStops.Length - 1].Offset)
            {
                var color = gradientStops[gradientStops.Length - 1].Color;
                if (isColorAlphaPremultiplied)
                    color.Saturate();
                else
                    color.SaturateAndPremultiply();

                red = color.Red;
                green = color.Green;
                blue = color.Blue;
                alpha = color.Alpha;

                // There is no need to check further
            }
            else
            {
                // find the g index that is <= x and g index + 1 is > x
                while (x > gradientStops[lastGradientStopIndex].Offset)
                    lastGradientStopIndex++;


                var colorAfter = gradientStops[lastGradientStopIndex].Color;
                var offsetAfter = gradientStops[lastGradientStopIndex].Offset;

                var colorBefore = gradientStops[lastGradientStopIndex - 1].Color;
                var offsetBefore = gradientStops[lastGradientStopIndex - 1].Offset;

                if (isColorAlphaPremultiplied)
                {
                    colorBefore.Saturate();
                    colorAfter.Saturate();
                }
                else
                {
                    colorBefore.SaturateAndPremultiply();
                    colorAfter.SaturateAndPremultiply();
                }

                var processedDelta = (x - offsetBefore) / (offsetAfter - offsetBefore);

                red = (1 - processedDelta) * colorBefore.Red + processedDelta * colorAfter.Red;
                green = (1 - processedDelta) * colorBefore.Green + processedDelta * colorAfter.Green;
                blue = (1 - processedDelta) * colorBefore.Blue + processedDelta * colorAfter.Blue;
                alpha = (1 - processedDelta) * colorBefore.Alpha + processedDelta * colorAfter.Alpha;
            }

            gradientColors[i] = new Color4(red, green, blue, alpha);
        }

        return gradientColors;
    }


    private static GradientStop[] SortGradientStops(GradientStop[] gradientStops)
    {
        if (gradientStops.Length <= 1)
            return gradientStops;
        
        
        // Verify that values are ordered from small to big
        // If not, then sort them
        for (int i = 1; i < gradientStops.Length; i++)
        {
            if (gradientStops[i].Offset < gradientStops[i-1].Offset)
            {
                gradientStops = gradientStops.OrderBy(g => g.Offset).ToArray();
                break;
            }
        }

        return gradientStops;
    }
}
