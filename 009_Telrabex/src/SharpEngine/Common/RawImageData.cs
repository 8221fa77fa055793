using System;
using System.IO;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// RawImageData stores a raw image data
/// </summary>
public class RawImageData
{
    /// <summary>
    /// Gets the width (in pixels) of the image.
    /// </summary>
    public int Width { get; private set; }

    /// <summary>
    /// Gets the height (in pixels) of the image.
    /// </summary>
    public int Height { get; private set; }

    /// <summary>
    /// Gets the stride (in byte) of the image. <para/>
    /// Stride must include zero padded bytes between each row of pixels.
    /// </summary>
    public int Stride { get; private set; }

    /// <summary>
    /// Gets the format of the image.
    /// </summary>
    public Format Format { get; private set; }

    /// <summary>
    /// Gets the vector of data representing the image. <para/>
    /// This vector is the actual image in bytes.
    /// </summary>
    public byte[] Data { get; private set; }

    /// <summary>
    /// A flag that shows if the image has pixels with a transparency.
    /// </summary>
    public bool? HasTransparentPixels { get; set; }

    /// <summary>
    /// A flag that shows if the image has alpha channel and this alpha channel is pre-multiplied into the RGB values.
    /// </summary>
    public bool? IsPreMultipliedAlpha { get; set; }


    /// <summary>
    /// OneBlackPixelImage is a RawImageData that has one pixel that is black and contains no transparency
    /// <para/>
    /// This image is used when textures are not yet loaded asynchronously.
    /// </summary>
    public static RawImageData OneBlackPixelImage
    {
        get { return _oneBlackPixelImage ?? (_oneBlackPixelImage = new RawImageData(1, 1, 4, Format.B8G8R8A8Unorm, new byte[] { 0, 0, 0, 255 }, false)); }
    }
    private static RawImageData? _oneBlackPixelImage;


    /// <summary>
    /// Empty returns a RawImageData with width and height set to 0. <para/>
    /// This image can be used to determine if a default texture should be used because texture's load failed.
    /// </summary>
    public static RawImageData Empty
    {
        get { return _emptyRawImageData ?? (_emptyRawImageData = new RawImageData(0, 0, 4, Format.B8G8R8A8Unorm, [], false)); }
    }
    private static RawImageData? _emptyRawImageData;


    /// <summary>
    /// Constructor that uses dotNetImage bits to extract the image data.
    /// </summary>
    /// <param name="width">width</param>
    /// <param name="height">height</param>
    /// <param name="stride">stride</param>
    /// <param name="format">format</param>
    /// <param name="data">data</param>
    /// <exception cref="System.ArgumentNullException">Thrown when null is supplied as data</exception>
    /// <exception cref="System.ArgumentException">Thrown when data length is smaller than stride * height</exception>
    public RawImageData(int width, int height, int stride, StandardBitmapFormats format, byte[] data, bool checkTransparency)
    {
        if (data == null)
            throw new ArgumentNullException("data");

        if (data.Length < (stride * height))
            throw new ArgumentException("data (array) length (" + data.Length + ") must be equal or greater than " + stride + " * " + height + " = " + stride * height);

        Width  = width;
        Height = height;
        Stride = stride;

        Data   = data;
        Format = format == StandardBitmapFormats.Bgra ? Format.B8G8R8A8Unorm : Format.R8G8B8A8Unorm;

        if (checkTransparency)
            CheckTransparency();
    }

    /// <summary>
    /// RawImageData constructor.
    /// </summary>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="stride"></param>
    /// <param name="format"></param>
    /// <param name="data"></param>
    /// <param name="checkTransparency"></param>
    /// <exception cref="System.ArgumentNullException">Thrown when null is supplied as data</exception>
    /// <exception cref="System.ArgumentException">Thrown when data length is smaller than stride * height</exception>
    public RawImageData(int width, int height, int stride, Format format, byte[] data, bool checkTransparency = false)
    {
        if (data == null)
            throw new ArgumentNullException("data");

        if (data.Length < (stride * height))
            throw new ArgumentException("data (array) length (" + data.Length + ") must be equal or greater than " + stride + " * " + height + " = " + stride * height);

        Width  = width;
        Height = height;
        Stride = stride;

        Format = format;

        Data = data;

        if (checkTransparency)
            CheckTransparency();
    }


    /// <summary>
    /// RawImageData constructor that creates new image data that is filled with a single color.
    /// </summary>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="stride"></param>
    /// <param name="fillColor"></param>
    /// <param name="format"></param>
    public RawImageData(int width, int height, int stride, Color4 fillColor, Format format)
    {
        Width  = width;
        Height = height;
        Stride = stride;

        Format = format;

        Data = new byte[height * stride];

        if (fillColor != Color4.TransparentBlack)
            Clear(fillColor);
    }


    /// <summary>
    /// CreateOrResize method can be used to create a new RawImageData or update the existing RawImageData
    /// </summary>
    /// <param name="existingRawImageData">existing RawImageData or null</param>
    /// <param name="width">expected image width</param>
    /// <param name="height">expected image height</param>
    /// <param name="imageRowStride">expected image row stride</param>
    /// <param name="alwaysRecreateDataArray">true to always re-create new data array (this es especially important when updating image that is already sent to the GPU</param>
    /// <returns><see cref="RawImageData"/></returns>
    public static RawImageData CreateOrResize(RawImageData? existingRawImageData, int width, int height, int imageRowStride, Format format = Format.B8G8R8A8Unorm, bool alwaysRecreateDataArray = false)
    {
        RawImageData rawImageData;

        var dataLength = imageRowStride * height;

        if (existingRawImageData != null)   // re-use existing data
        {
            rawImageData = existingRawImageData;

            if (alwaysRecreateDataArray || rawImageData.Width != width || rawImageData.Height != height || rawImageData.Stride != imageRowStride || rawImageData.Data.Length < dataLength)
                rawImageData.Resize(width, height, imageRowStride, dataLength, alwaysRecreateDataArray); // width, height, stride are set inside; data array is created if it is smaller then needed or alwaysRecreateDataArray is set

            if (rawImageData.Format != format)
                rawImageData.ChangeFormat(format);
        }
        else
        {
            // create new data array
            var imageBytes = new byte[dataLength];

            rawImageData = new RawImageData(width, height, imageRowStride, format, imageBytes, false);
        }

        return rawImageData;
    }

    /// <summary>
    /// Resize method efficiently resizes the underlaying image data array.<para/>
    /// New underlaying data array is created only if the current data array is smaller then the requeseted size.
    /// </summary>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="stride"></param>
    /// <param name="dataLength"></param>
    /// <param name="alwaysRecreateDataArray"></param>
    public void Resize(int width, int height, int stride, int dataLength, bool alwaysRecreateDataArray = false)
    {
        Width = width;
        Height = height;
        Stride = stride;

        if (alwaysRecreateDataArray || Data.Length < dataLength)
            Data = new byte[dataLength]; // create new data array only if the size is not enough
    }

    /// <summary>
    /// ChangeFormat changes the Format without changing the underlaying data
    /// </summary>
    /// <param name="newFormat"></param>
    public void ChangeFormat(Format newFormat)
    {
        Format = newFormat;
    }

    /// <summary>
    /// Checks if the image has pixels with a transparency information
    /// </summary>
    /// <returns></returns>
    public bool CheckTransparency()
    {
        GetFormatProperties(Format, out var hasAlpha, out var bytesPerPixel, out var alphaOffset);

        bool hasTransparentPixels;

        // Check if image contains alpha information
        if (hasAlpha)
            hasTransparentPixels = CheckImageDataForTransparentPixels(Data, Width, Height, Stride, alphaOffset, bytesPerPixel);
        else
            hasTransparentPixels = false;

        HasTransparentPixels = hasTransparentPixels;

        return hasTransparentPixels;
    }


    /// <summary>
    /// Check transparency of all pixels and check the alpha values of colors and adjust the color values if alpha channel is premultiplied into the color values
    /// </summary>
    /// <returns>true if any pixels with a transparency are found; otherwise false</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool CheckTransparencyAndConvertToPremultipliedAlpha()
    {
        var hasTransparentPixels = false;

        var imageData = Data;

        var height      = Height;
        var width       = Width;
        var stride      = Stride;

        for (var y = 0; y < height; y++)
        {
            var pixelOffset = y * stride - 4; // start with - 4 or we need "(i == -1)"

            for (var x = 0; x < width; x++)
            {
                pixelOffset += 4;

                var alpha = imageData[pixelOffset + 3];
                if (alpha != 255)
                {
                    // add premultiplied alpha
                    // Trick to quickly divide by 255 with rounding to nearest integer

                    imageData[pixelOffset]     = (byte)((imageData[pixelOffset]     * alpha + 1 + 127) * 257 >> 16);
                    imageData[pixelOffset + 1] = (byte)((imageData[pixelOffset + 1] * alpha + 1 + 127) * 257 >> 16);
                    imageData[pixelOffset + 2] = (byte)((imageData[pixelOffset + 2] * alpha + 1 + 127) * 257 >> 16);
                    
                    hasTransparentPixels = true;
                }
            }
        }

        HasTransparentPixels = hasTransparentPixels;
        IsPreMultipliedAlpha = true;


        return hasTransparentPixels;
    }


    /// <summary>
    /// Adds premultiplied alpha information to the images.<para/> 
    /// If you want to use this method with the System.Drawing.Bitmap (or RawImageData),
    /// it is the best to call this in a separate thread before setting the image to a material.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ConvertToPremultipliedAlpha()
    {
        var imageData = Data;

        var height = Height;
        var width = Width;
        var stride = Stride;

        for (var y = 0; y < height; y++)
        {
            var pixelOffset = y * stride - 4; // start with - 4 or we need "(i == -1)"

            for (var x = 0; x < width; x++)
            {
                pixelOffset += 4;

                var alpha = imageData[pixelOffset + 3];
                if (alpha != 255)
                {
                    var f = ((float)alpha) * 0.003921569f; // 0.0039.. = 1/255
                    
                    imageData[pixelOffset]     = (byte)(((float)imageData[pixelOffset])     * f + 0.5f);
                    imageData[pixelOffset + 1] = (byte)(((float)imageData[pixelOffset + 1]) * f + 0.5f);
                    imageData[pixelOffset + 2] = (byte)(((float)imageData[pixelOffset + 2]) * f + 0.5f);
                }
            }
        }

        IsPreMultipliedAlpha = true;
    }



    /// <summary>
    /// SwapRedAndBlueColors method swaps red and blue bytes in all pixels.<para/>
    /// This method changes also the Format property.
    /// </summary>
    public void SwapRedAndBlueColors()
    {
        if (GetBytesPerPixel(Format) != 4)
            throw new FormatException("Cannot SwapRedAndBlueColors for a RawImageData with " + Format + " Format.");

        var imageData = Data;

        var height = Height;
        var width  = Width;
        var stride = Stride;

        for (var y = 0; y < height; y++)
        {
            // Optimization: Calculate first pixel of each row up front
            var pixelOffset     = y * stride;

            for (var x = 0; x < width; x++)
            {
                var b = imageData[pixelOffset];
                imageData[pixelOffset]     = imageData[pixelOffset + 2];
                imageData[pixelOffset + 2] = b;

                pixelOffset += 4;
            }
        }

        if (this.Format == Format.B8G8R8A8Unorm)
            this.Format = Format.R8G8B8A8Unorm;
        else if (this.Format == Format.R8G8B8A8Unorm)
            this.Format = Format.B8G8R8A8Unorm;
    }


    /// <summary>
    /// Gets the Color4 from the specified (x, y) position in integer pixel coordinates.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public Color4 GetColor4(int x, int y, Format format = Format.B8G8R8A8Unorm)
    {
        return new Color4(GetColor(x, y), format);
    }

    /// <summary>
    /// Gets the Color4 from the specified (x, y) position in integer pixel coordinates.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public uint GetColor(int x, int y)
    {
        if (Width == 0 || Height == 0)    // image not loaded
            throw new InvalidOperationException("The image has no pixels (width: " + Width + ", height: " + Height + ")");

        if (x < 0 || x >= Width)
            throw new ArgumentOutOfRangeException("x");
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException("y");

        var bytesPerPixel = GetBytesPerPixel(this.Format);

        if (bytesPerPixel == 1)
        {
            var pixelOffset = y * Stride + x;
            return Data[pixelOffset];
        }
        else if (bytesPerPixel == 4)
        {
            var pixelOffset = y * Stride + x * 4;
            return (((uint)Data[pixelOffset]) << 24) + (((uint)Data[pixelOffset + 1]) << 16) + (((uint)Data[pixelOffset + 2]) << 8) + Data[pixelOffset + 3];
        }
        else
        {
            throw new NotSupportedException("GetColor is only implemented for 1 or 4 bytes per pixel");
        }
    }


    /// <summary>
    /// Gets the Color4 from the specified (xRelative, yRelative) position in relative coordinates (0 to 1 range).
    /// </summary>
    public Color4 GetColor4Relative(float x, float y, Format format = Format.B8G8R8A8Unorm)
    {
        return new Color4(GetColorRelative(x, y), format);
    }

    /// <summary>
    /// Gets the Color4 from the specified (xRelative, yRelative) position in relative coordinates (0 to 1 range).
    /// </summary>
    public uint GetColorRelative(float x, float y)
    {
        var xInt = (int)Math.Round(x * (Width - 1));
        var yInt = (int)Math.Round(y * (Height - 1));

        return GetColor(xInt, yInt);
    }


    /// <summary>
    /// Sets the Color4 at the specified (x, y) position in integer pixel coordinates.
    /// </summary>
    public void SetColor4(int x, int y, Color4 color, Format format = Format.B8G8R8A8Unorm)
    {
        uint colorValue;
        
        if (format == Format.B8G8R8A8Unorm)
            colorValue = color.ToBgra();
        else
            colorValue = color.ToRgba();

        SetColor(x, y, colorValue);
    }

    /// <summary>
    /// Sets the Color4 at the specified (x, y) position in integer pixel coordinates.
    /// </summary>
    public void SetColor(int x, int y, uint colorValue)
    {
        if (x < 0 || x >= Width)
            throw new ArgumentOutOfRangeException("x");
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException("y");

        var bytesPerPixel = GetBytesPerPixel(this.Format);
        var pixelOffset = y * Stride + x * bytesPerPixel;

        if (bytesPerPixel == 4)
        {
            Data[pixelOffset]     =  (byte)((colorValue >> 24) & 0xff);
            Data[pixelOffset + 1] =  (byte)((colorValue >> 16) & 0xff);
            Data[pixelOffset + 2] =  (byte)((colorValue >> 8) & 0xff);
            Data[pixelOffset + 3] =  (byte) (colorValue & 0xff);
        }
        else if (bytesPerPixel == 1)
        {
            Data[pixelOffset] = (byte)colorValue;
        }
        else
        {
            throw new NotSupportedException("SetColor is only implemented for 1 or 4 bytes per pixel");
        }
    }


    /// <summary>
    /// Sets the Color4 at the specified (x, y) position in relative coordinates (0 to 1 range).
    /// </summary>
    public void SetColor4Relative(float x, float y, Color4 color, Format format = Format.B8G8R8A8Unorm)
    {
        uint colorValue;

        if (format == Format.B8G8R8A8Unorm)
            colorValue = color.ToBgra();
        else
            colorValue = color.ToRgba();

        SetColorRelative(x, y, colorValue);
    }

    /// <summary>
    /// Sets the Color4 at the specified (xRelative, yRelative) position in relative coordinates (0 to 1 range).
    /// </summary>
    public void SetColorRelative(float x, float y, uint colorValue)
    {
        var xInt = (int)Math.Round(x * (Width - 1));
        var yInt = (int)Math.Round(y * (Height - 1));

        SetColor(xInt, yInt, colorValue);
    }


    // This method extracts image data from the lazyLoadedTextureInfo.
    internal static RawImageData? LoadTextureImage(LazyLoadedTextureInfo lazyLoadedTextureInfo, IBitmapIO? textureResource = null)
    {
        if (lazyLoadedTextureInfo == null)
            return null;

        // Step 1: Try to get from LazyLoadedTextureInfo directly
        if (lazyLoadedTextureInfo.RawImageData != null)
            return lazyLoadedTextureInfo.RawImageData;

        // Step 2: Use the BitmapIO object from LazyLoadedTextureInfo when it is set
        if (lazyLoadedTextureInfo.BitmapIO != null)
            textureResource = lazyLoadedTextureInfo.BitmapIO;

        if (textureResource == null)
            return null;

        // Load image with the BitmapIO object from Stream or file

        var textureFileName = lazyLoadedTextureInfo.TextureFileName;

        RawImageData? loadedImageData;

        if (lazyLoadedTextureInfo.FileStream != null) // Load Image from Stream
        {
            if (!textureResource.IsStreamSupported())
                throw new NotSupportedException($"BitmapIO object {textureResource.GetType()} does not support loading image from stream. Use another BitmapIO object (for example the .NET implementation of the DotNetBitmapIO that also supports loading image from stream).");

            string extension;

            if (!string.IsNullOrEmpty(textureFileName))
                extension = Path.GetExtension(textureFileName);
            else
                extension = ".png";

            loadedImageData = textureResource.LoadBitmap(lazyLoadedTextureInfo.FileStream, extension, null);
        }
        else if (textureFileName != null) // Load from file
        {
            loadedImageData = textureResource.LoadBitmap(textureFileName, null);
        }
        else
        {
            return null;
        }

        return loadedImageData;
    }

    /// <summary>
    /// Clones this RawImageData (created a new RawImageData that contains the clone of its image data).
    /// </summary>
    /// <returns></returns>
    public RawImageData Clone()
    {
        var newImageData = new byte[this.Data.Length];
        Array.Copy(this.Data, newImageData, this.Data.Length);

        return new RawImageData(this.Width, this.Height, this.Stride, this.Format, newImageData, checkTransparency: false)
        {
            HasTransparentPixels = this.HasTransparentPixels,
            IsPreMultipliedAlpha = this.IsPreMultipliedAlpha
        };
    }


    /// <summary>
    /// Clear method fills entire RawImageData with a single color.
    /// </summary>
    /// <param name="fillColor"></param>
    public void Clear(Color4 fillColor)
    {
        byte[] fillColorBytes;

        if (Format == Format.B8G8R8A8Unorm)
            fillColorBytes = fillColor.ToBgraArray();
        else if (Format == Format.R8G8B8A8Unorm)
            fillColorBytes = fillColor.ToRgbaArray();
        else
            throw new NotSupportedException("Clear is only implemented for Format.B8G8R8A8Unorm or Format.R8G8B8A8Unorm");

        byte fillColorByte0 = fillColorBytes[0];
        byte fillColorByte1 = fillColorBytes[1];
        byte fillColorByte2 = fillColorBytes[2];
        byte fillColorByte3 = fillColorBytes[3];
        
        var width = Width; // local variable for better performance
        var height = Height; // local variable for better performance
        var stride = Stride; // local variable for better performance
        var data = Data; // local variable for better performance

        for (var y = 0; y < height; y++)
        {
            // Optimization: Calculate first pixel of each row up front
            var pixelOffset = y * stride;

            for (var x = 0; x < width; x++)
            {
                data[pixelOffset] = fillColorByte0;
                data[pixelOffset + 1] = fillColorByte1;
                data[pixelOffset + 2] = fillColorByte2;
                data[pixelOffset + 3] = fillColorByte3;

                pixelOffset += 4;
            }
        }

        HasTransparentPixels = fillColor.Alpha < 1;
    }

    /// <summary>
    /// DrawImage draws the provided sourceRawImageData to the current RawImageData at the specified position.
    /// </summary>
    /// <param name="sourceRawImageData">the provided source image to draw</param>
    /// <param name="xOffset">x offset to start drawing (in pixels)</param>
    /// <param name="yOffset">y offset to start drawing (in pixels)</param>
    public void DrawImage(RawImageData sourceRawImageData, int xOffset, int yOffset)
    {
        var copyWidth  = sourceRawImageData.Width;
        var copyHeight = sourceRawImageData.Height;

        if (xOffset + copyWidth > Width)
            copyWidth = Width - xOffset;

        if (yOffset + copyHeight > Height)
            copyHeight = Height - yOffset;

        var imageData = sourceRawImageData.Data;
        var targetData = Data;

        var sourcePixelBytes = sourceRawImageData.Stride;
        var targetPixelBytes = this.Stride;
        for (int sy = 0; sy < copyHeight; sy++)
        {
            var sourcePixelOffset = sy * sourcePixelBytes;
            var targetPixelOffset = (sy + yOffset) * targetPixelBytes + xOffset * 4;

            // copy one row horizontally
            for (int sx = 0; sx < copyWidth; sx++)
            {
                targetData[targetPixelOffset]     = imageData[sourcePixelOffset];
                targetData[targetPixelOffset + 1] = imageData[sourcePixelOffset + 1];
                targetData[targetPixelOffset + 2] = imageData[sourcePixelOffset + 2];
                targetData[targetPixelOffset + 3] = imageData[sourcePixelOffset + 3];

                targetPixelOffset += 4;
                sourcePixelOffset += 4;
            }
        }
    }


    /// <summary>
    /// GetBytesPerPixel returns the number of bytes that are used for encoding each pixel with this format.
    /// </summary>
    /// <param name="format"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public static int GetBytesPerPixel(Format format)
    {
        switch (format)
        {
            case Format.R8G8B8A8Unorm:
            case Format.B8G8R8A8Unorm:
                return 4;
            
            case Format.R8G8B8Unorm:
            case Format.B8G8R8Unorm:
                return 3;
            
            case Format.R8Unorm:
                return 1;
            
            default:
                throw new ArgumentException("GetBytesPerPixel is not implemented for " + format, nameof(format));
        }
    }


    /// <summary>
    /// GetFormatProperties returns information about hasAlpha, bytesPerPixel and alphaOffset based on the Format.
    /// </summary>
    public static bool GetFormatProperties(Format format, out bool hasAlpha, out int bytesPerPixel, out int alphaOffset)
    {
        switch (format)
        {
            case Format.R8G8B8A8Unorm:
            case Format.B8G8R8A8Unorm:
                hasAlpha = true;
                bytesPerPixel = 4;
                alphaOffset = 3;
                return true;

            case Format.R8G8B8Unorm:
            case Format.B8G8R8Unorm:
                hasAlpha = false;
                bytesPerPixel = 3;
                alphaOffset = 0;
                return true;

            case Format.R8Unorm:
                hasAlpha = false;
                bytesPerPixel = 1;
                alphaOffset = 0;
                return true;

            default:
                hasAlpha = true;
                bytesPerPixel = 4;
                alphaOffset = 3;
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool CheckImageDataForTransparentPixels(byte[] imageData, int width, int height, int stride, int alphaOffset = 3, int pixelSize = 4)
    {
        if (alphaOffset < 0 || alphaOffset > pixelSize - 1)
            throw new ArgumentOutOfRangeException("alphaOffset", "alphaOffset must be between 0 and pixelSize - 1");

        int rowLength = stride - width * pixelSize;

        int i = ((height - 1) * stride) + alphaOffset;

        for (var x = 0; x < width; x++)
        {
            if (imageData[i] < 255)
                return true;

            i += pixelSize;
        }

        i = alphaOffset;
        for (var y = 1; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (imageData[i] < 255)
                    return true;

                i += pixelSize;
            }

            i += rowLength;
        }

        return false;
    }

    /// <summary>
    /// CheckTransparentPixels method can be used to check if the image contains any transparent pixels (not used internally).
    /// </summary>
    /// <param name="imageDataPtr">pointer to image data</param>
    /// <param name="width">image width</param>
    /// <param name="height">image height</param>
    /// <param name="stride">stride value (number of bytes in a single row of pixels)</param>
    /// <param name="alphaOffset">pixel's alpha channel offset in bytes</param>
    /// <param name="pixelSize">number of bytes per pixel</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe bool CheckTransparentPixels(nint imageDataPtr, int width, int height, int stride, int alphaOffset = 3, int pixelSize = 4)
    {
        int rowLength = stride - width * pixelSize;

        var pSrc = (byte*)imageDataPtr;

        pSrc += ((height - 1) * stride) + alphaOffset; // move to the last row alpha

        // Check last row
        for (var x = 0; x < width; x++)
        {
            if (*pSrc < 255)
                return true;

            pSrc += pixelSize;
        }

        // skip last row
        pSrc = (byte*)imageDataPtr;
        pSrc += alphaOffset;
        for (var y = 1; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (*pSrc < 255)
                    return true;

                pSrc += pixelSize;
            }

            pSrc += rowLength;
        }

        return false;
    }

    /// <summary>
    /// RemovePremultipliedAlpha removes the premultiplied alpha from the color values of the pixels.
    /// </summary>
    public void RemovePremultipliedAlpha()
    {
        if (IsPreMultipliedAlpha.HasValue && !IsPreMultipliedAlpha.Value)
            return;

        if (this.Format != Format.B8G8R8A8Unorm && this.Format != Format.R8G8B8A8Unorm)
            return;

        var width = this.Width;
        var height = this.Height;
        var imageData = this.Data;

        var remainderStep = this.Stride - width * 4;

        int i = 0;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var a = imageData[i + 3];
                if (a == 0 || a == 255)
                    i += 4;
                else
                {
                    var toOpaque = (255f / a);
                    imageData[i] = (byte)((float)imageData[i] * toOpaque);
                    imageData[i + 1] = (byte)((float)imageData[i + 1] * toOpaque);
                    imageData[i + 2] = (byte)((float)imageData[i + 2] * toOpaque);

                    i += 4;
                }
            }

            i += remainderStep;
        }

        IsPreMultipliedAlpha = false;
    }
}
