using System;
using System.IO;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Class used to load and save PNG images
/// </summary>
/// <exclude />
public class PngBitmapIO : IBitmapIO
{
    /// <summary>
    /// Gets or sets a method that is used to resolve FileNotFound exceptions.
    /// This method can be used to redirect requests for files from one place to another.
    /// </summary>
    /// <remarks>
    /// The <see cref="FileNotFoundResolver"/> method gets the original (requested) file path
    /// and should return a new file path (or in special cases a path to some other new file).
    /// The method can also return a null - then we assume that this method cannot handle the specified file path
    /// and we will check the <see cref="FileStreamResolver"/>.
    /// </remarks>
    public Func<string, string?>? FileNotFoundResolver { get; set; }

    /// <summary>
    /// Gets or sets a method that is used to read file's content as a Stream when the file doesn't exist.
    /// This method can be used to provide content of files that are not available as normal files.
    /// </summary>
    /// <param name="filePath">path to the file</param>
    /// <returns>file's content as a Stream</returns>
    /// <remarks>
    /// <para>
    /// The <see cref="FileStreamResolver"/> method gets the original (requested) file path
    /// and should return a Stream with the file's content.
    /// </para>
    /// <para>
    /// Note that this method is only used when the original file doesn't exist and is not returned by the <see cref="FileNotFoundResolver"/> method.
    /// </para>
    /// </remarks>
    public Func<string, Stream?>? FileStreamResolver { get; set; }


    /// <summary>
    /// Gets or sets a method that is used to resolve FileNotSupported exceptions.
    /// This method can be used to redirect import / export requests for files from one place to another.
    /// </summary>
    /// <remarks>
    /// The <see cref="FileNotSupportedResolver"/> method gets a file path
    /// and check if the file extension is supported by the current IBitmapIO type.
    /// If the file extension is not supported, it should return a file path with a supported file extension (or a null to specify that an exception should be thrown).
    /// </remarks>
    public Func<string, string?> FileNotSupportedResolver { get; set; }


    /// <summary>
    /// Determines whether given file can be loaded by the IBitmapIO.
    /// </summary>
    /// <param name="fileExtension">file extension with leading . (for example ".png")</param>
    /// <returns>true when IBitmapIO supports loading files with the specified file extension; otherwise false</returns>
    public bool IsFileFormatImportSupported(string fileExtension)
    {
        if (fileExtension.StartsWith('.'))
            fileExtension = fileExtension.Substring(1);

        return fileExtension.Equals("png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether given file can be saved by the IBitmapIO.
    /// </summary>
    /// <param name="fileExtension">file extension with leading . (for example ".png")</param>
    /// <returns>true when IBitmapIO supports saving files with the specified file extension; otherwise false</returns>
    public bool IsFileFormatExportSupported(string fileExtension)
    {
        return IsFileFormatImportSupported(fileExtension);
    }


    [Obsolete("ConvertToSupportedFormat is obsolete. Please use the ConvertToSupportedFormat property in the BitmapLoadOptions structure that can be passed to the LoadBitmap method.")]
    public bool ConvertToSupportedFormat { get; set; } = true;

    /// <summary>
    /// Determines whether direct stream supported when loading or saving textures.
    /// </summary>
    /// <returns>
    /// true when <see cref="LoadBitmap(Stream,string,BitmapLoadOptions)"/> or <see cref="SaveBitmap(RawImageData,Stream,string)"/> are supported;
    /// otherwise false.
    /// </returns>
    public bool IsStreamSupported()
    {
        return true;
    }


    /// <summary>
    /// Constructor
    /// </summary>
    public PngBitmapIO()
    {
        FileNotFoundResolver = (originalName) =>
        {
            // Default FileNotFoundResolver
            // This resolver fixes the problem when the exe file is located not in the current app folder 
            // (for example when we start app.exe file for the ..\bin\Debug folder but are already in that folder and therefore the file path is considered relative).
            // with this resolver we resolve the file path via the app folder.
            
            string? fileName = originalName;
            if (Path.IsPathRooted(fileName))
                return null;

            // Make sure is is original request - otherwise StackOverflowException.
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            if (fileName.StartsWith(appFolder))
                return null;
            
            fileName = Path.Combine(appFolder, fileName);
            return fileName;
        };
    }


    /// <summary>
    /// Loads an RawImageData from the specified file
    /// </summary>
    /// <param name="fileName">file path</param>
    /// <param name="options">optional BitmapLoadOptions</param>
    /// <returns>RawImageData</returns>
    /// <exception cref="NotSupportedException">when file name extension is not supported</exception>
    /// <exception cref="IOException">when image loadin fails</exception>
    public RawImageData LoadBitmap(string fileName, BitmapLoadOptions? options = null)
    {
        fileName = FileUtils.FixDirectorySeparator(fileName);
        
        if (!File.Exists(fileName))
        {
            // File not exist - try FileNotFoundResolver and FileStreamResolver
            var isOk = false;
            if (FileNotFoundResolver is not null)
            {
                var alternatePath = FileNotFoundResolver(fileName);
                if (alternatePath is not null)
                {
                    isOk = File.Exists(alternatePath);
                    if (isOk)
                        fileName = alternatePath; // try new combined path
                }
            }

            if (!isOk && FileStreamResolver is not null)
            {
                using var fileStream = FileStreamResolver(fileName);
                if (fileStream is not null)
                    return LoadBitmap(fileStream, fileName, options);
            }
            
            if (!isOk)
                throw new FileNotFoundException("Cannot find texture file: " + fileName, fileName);
        }

        var fileExtension = Path.GetExtension(fileName);
        if (!IsFileFormatImportSupported(fileExtension))
        {
            // when file extension is not supported, try to call FileNotSupportedResolver to see if this method can provide a new file name with supported file extension

            var isFileOk = false;
            if (FileNotSupportedResolver != null)
            {
                string? newFileName = FileNotSupportedResolver(fileName);
                if (newFileName != null)
                {
                    fileExtension = Path.GetExtension(newFileName);

                    if (IsFileFormatImportSupported(fileExtension))
                    {
                        // The newFile can be loaded
                        fileName = newFileName;
                        isFileOk = true;
                    }
                }
            }

            if (!isFileOk)
                throw new NotSupportedException("File format of " + fileName + " is not supported");
        }

        bool premultiplyAlpha = options?.PremultiplyAlpha ?? true;

        var loadOptions = new PngLoadOptions
        {
            PremultiplyAlpha = premultiplyAlpha
        };

        var pngImageData = PngImageData.FromFile(fileName, loadOptions);
        return ConvertToRawImageData(pngImageData, premultiplyAlpha);
    }

    /// <summary>
    /// Loads an RawImageData from the specified stream.
    /// </summary>
    /// <param name="fileStream">File Stream</param>
    /// <param name="fileExtension">File extension used for determining the stream content type</param>
    /// <param name="options">optional BitmapLoadOptions</param>
    /// <returns>RawImageData</returns>
    /// <exception cref="NotSupportedException">when file name extension is not supported</exception>
    /// <exception cref="IOException">when image loadin fails</exception>
    public RawImageData LoadBitmap(Stream fileStream, string fileExtension, BitmapLoadOptions? options = null)
    {
        bool premultiplyAlpha = options?.PremultiplyAlpha ?? true;

        var loadOptions = new PngLoadOptions
        {
            PremultiplyAlpha = premultiplyAlpha
        };

        var pngImageData = PngImageData.FromStream(fileStream, loadOptions);
        return ConvertToRawImageData(pngImageData, premultiplyAlpha);
    }


    /// <summary>
    /// Saves an RawImageData to the specified file
    /// </summary>
    /// <param name="fileName">destination file path</param>
    /// <param name="imageData"></param>
    /// <exception cref="IOException">when image saving fails</exception>
    public void SaveBitmap(RawImageData imageData, string fileName)
    {
        var pngImageData = ConvertToPngImageData(imageData);

        if (File.Exists(fileName))
            File.Delete(fileName);

        using (var fileStream = File.Create(fileName))
        {
            pngImageData.Save(fileStream, null);
        }
    }


    /// <summary>
    /// Saves an RawImageData to the specified file
    /// </summary>
    /// <param name="imageData"></param>
    /// <param name="fileStream">file stream</param>
    /// <param name="fileExtension">file extension</param>
    /// <exception cref="IOException">when image saving fails</exception>
    public void SaveBitmap(RawImageData imageData, Stream fileStream, string fileExtension)
    {
        var pngImageData = ConvertToPngImageData(imageData);
        pngImageData.Save(fileStream, null);
    }

    /// <summary>
    /// Converts a PngImageData to our RawImageData.
    /// We are using our own image memory storage in the RawImageData instead the one from PngImageData to get better control over
    /// allocating and deallocating the image (in 3D rendering we are often using unsafe code
    /// therefore we need to control what is memory allocated with a managed or unmanaged code).
    /// </summary>
    /// <param name="pngImageData"></param>
    /// <param name="premultiplyAlpha">
    /// When set to true, then the result will be a texture with pre-multiplied alpha - that means that a color pixels is multiplied by its alpha value.
    /// If false then the resulting RawImageData will contain original colors and their alpha values.
    /// </param>
    /// <returns>RawImageData</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private RawImageData ConvertToRawImageData(PngImageData pngImageData, bool premultiplyAlpha)
    {
        Telrabex.Vulkan.Format format;
        FileFlags colorType = pngImageData.PngImage.ColorType;
        bool? isPremultiplied = null; // will be calculated automatically
        bool? hasTransparentPixels = null;

        byte[] resultData;
        if (colorType == FileFlags.RGBA && pngImageData.PngImage.BitDepth == 8)
        {
            resultData = GetRawData8(pngImageData);
            isPremultiplied = premultiplyAlpha;
            hasTransparentPixels = pngImageData.HasTransparentPixels;
            format = Telrabex.Vulkan.Format.R8G8B8A8Unorm;
        }
        else if (colorType == FileFlags.RGB && pngImageData.PngImage.BitDepth == 8)
        {
            resultData = GetRgbData(pngImageData);
            format = Telrabex.Vulkan.Format.R8G8B8A8Unorm;
            hasTransparentPixels = false;
            isPremultiplied = premultiplyAlpha;
        }
        else if ((colorType.HasFlag(FileFlags.Palette)) && pngImageData.Content.Palette != null)
        {
            if (colorType.HasFlag(FileFlags.Alpha) || pngImageData.Content.Palette.HasTransparent)
            {
                isPremultiplied = premultiplyAlpha && pngImageData.IsRgbaPreMultiplied();
                hasTransparentPixels = true;
            }
            else
            {
                isPremultiplied = premultiplyAlpha;
                hasTransparentPixels = false;
            }

            if (pngImageData.PngImage.BitDepth == 8) 
            {
                resultData = GetPaletteData8(pngImageData);
            }
            else
            {
                resultData = GetRawData(pngImageData); // convert to 1D data
            }

            format = Telrabex.Vulkan.Format.R8G8B8A8Unorm;
        }
        else
        {
            int index = 0;

            int height = pngImageData.Height;
            int width = pngImageData.Width;

            resultData = new byte[height * width * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var color = pngImageData.GetPixel(x, y);

                    // Data: B G R A
                    resultData[index++] = color.B;
                    resultData[index++] = color.G;
                    resultData[index++] = color.R;
                    resultData[index++] = color.A;
                }
            }

            format = Telrabex.Vulkan.Format.B8G8R8A8Unorm;
        }

        var imageData = new RawImageData(pngImageData.Width, pngImageData.Height, pngImageData.Width * 4,
            format,
            resultData,
            false);

        if (!hasTransparentPixels.HasValue)
        {
            if (premultiplyAlpha && !isPremultiplied.HasValue)
                imageData.CheckTransparencyAndConvertToPremultipliedAlpha();
            else
                imageData.CheckTransparency();
        }
        else
        {
            imageData.HasTransparentPixels = hasTransparentPixels.Value;
            imageData.IsPreMultipliedAlpha = isPremultiplied ?? premultiplyAlpha; // if isPremultiplied == null -> use the premultiplyAlpha (returns true by default)
        }

        return imageData;
    }


    private static unsafe byte[] GetRawData(PngImageData pngImageData)
    {
        int width = pngImageData.Width;
        int height = pngImageData.Height;

        // Always convert to ARGB:
        byte[] resultData = new byte[checked(height * width * 4)];
        byte bitDepth = pngImageData.PngImage.BitDepth;
        int maxValuesPerByte = 8 / bitDepth;

        var paletteBytes = pngImageData.Content.Palette!.ARGB;
        byte[] pixelBytes = pngImageData.Content.PixelBytes;
        int paletteLength = paletteBytes.Length / 4;

        EnsurePixelDataLength(pixelBytes, height, ((long)width + maxValuesPerByte - 1) / maxValuesPerByte);

        fixed (byte* fixedPaletteBytes = paletteBytes)
        fixed (byte* fixedPixelByte = pixelBytes)
        fixed (byte* fixedResultBytes = resultData)
        {
            var curentPixelByte = fixedPixelByte;
            var palette = (uint*)fixedPaletteBytes;
            var currentResultBytes = (uint*)fixedResultBytes;

            for (int y = 0; y < height; y++)
            {
                // pixelBytes[0] defines filter and we ignore it
                curentPixelByte++;

                for (int x = 0; x < width;)
                {
                    var currentByte = *curentPixelByte;

                    for (int i = 0; i < maxValuesPerByte && x + i < width; i++)
                    {
                        int posInByte = 8 - ((i + 1) * bitDepth);
                        int paletteIndex = (currentByte >> posInByte) & ((1 << bitDepth) - 1); // create the bitMask for bitDepth

                        *currentResultBytes = paletteIndex < paletteLength ? palette[paletteIndex] : 0;
                        currentResultBytes++;
                    }

                    curentPixelByte++;
                    x += maxValuesPerByte;
                }
            }
        }

        return resultData;
    }


    private static unsafe byte[] GetPaletteData8(PngImageData pngImageData)
    {
        int width = pngImageData.Width;
        int height = pngImageData.Height;

        // Always convert to ARGB:
        byte[] resultData = new byte[checked(height * width * 4)];

        var paletteBytes = pngImageData.Content.Palette!.ARGB;
        byte[] pixelBytes = pngImageData.Content.PixelBytes;
        int paletteLength = paletteBytes.Length / 4;

        EnsurePixelDataLength(pixelBytes, height, width);

        fixed (byte* fixedPaletteBytes = paletteBytes)
        fixed (byte* fixedPixelByte = pixelBytes)
        fixed (byte* fixedResultBytes = resultData)
        {
            var curentPixelByte = fixedPixelByte;
            var palette = (uint*)fixedPaletteBytes;
            var currentResultBytes = (uint*)fixedResultBytes;

            for (int y = 0; y < height; y++)
            {
                // pixelBytes[0] defines filter and we ignore it
                curentPixelByte++;

                for (int x = 0; x < width; x++)
                {
                    int paletteIndex = *curentPixelByte;
                    *currentResultBytes = paletteIndex < paletteLength ? palette[paletteIndex] : 0;

                    curentPixelByte++;
                    currentResultBytes++;
                }
            }
        }

        return resultData;
    }

    private static unsafe byte[] GetRgbData(PngImageData pngImageData)
    {
        int width = pngImageData.Width;
        int height = pngImageData.Height;

        var resultData = new byte[checked(height * width * 4)]; // result is always R8G8B8A8Unorm

        EnsurePixelDataLength(pngImageData.Content.PixelBytes, height, (long)width * 3);

        fixed (byte* fixedPixelBytes = pngImageData.Content.PixelBytes)
        fixed (byte* fixedResultData = resultData)
        {
            var pixelBytes = fixedPixelBytes;
            var resultPixels = (uint*)fixedResultData;

            for (int y = 0; y < height; y++)
            {
                pixelBytes++;  // pixelBytes[0] defines filter and we ignore it

                for (int x = 0; x < width; x++)
                {
                    // R G B
                    uint resultPixel = (uint)(pixelBytes[0] | (pixelBytes[1] << 8) | (pixelBytes[2] << 16));

                    resultPixel = resultPixel | 0xFF000000; // set Alpha - create ARGB
                    *resultPixels = resultPixel;

                    pixelBytes += 3;
                    resultPixels++;
                }
            }
        }

        return resultData;
    }


    private static void EnsurePixelDataLength(byte[] pixelBytes, int height, long rowBytes)
    {
        // Each line starts with a filter byte
        if (height > 0 && pixelBytes.Length < height * (rowBytes + 1))
            throw new IOException("Pixel data is shorter than the image size");
    }


    private static byte[] GetRawData8(PngImageData pngImageData)
    {
        byte[] resultData;

        if (pngImageData.PngImage.RawPixels == ToggleState.Enabled)
        {
            resultData = pngImageData.Content.PixelBytes;
        }
        else
        {
            // Copy only pixel data (PixelBytes contain filter byte as the first byte in each line)
            int width = pngImageData.Width;
            int height = pngImageData.Height;

            resultData = new byte[height * width * 4]; // result is always R8G8B8A8Unorm
            byte[] pixelBytes = pngImageData.Content.PixelBytes;

            int sourceIndex = 1; // The first byte defines filter
            int resultIndex = 0;
            int dataWidth = width * 4;

            for (int y = 0; y < height; y++)
            {
                Array.Copy(pixelBytes, sourceIndex, resultData, resultIndex, dataWidth);
                sourceIndex += dataWidth + 1; //  + 1 because of filter byte at the start of each line
                resultIndex += dataWidth;
            }
        }
        
        return resultData;
    }


    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private PngOutputImage ConvertToPngImageData(RawImageData imageData)
    {
        var format = imageData.Format;
        var pngImage = PngOutputImage.Create(imageData.Width, imageData.Height, imageData.HasTransparentPixels ?? false);

        switch (format)
        {
            case Telrabex.Vulkan.Format.R8G8B8A8Unorm:
                int dataIndex, i, x;
                byte r, g, b, a;

                for (i = 0; i < imageData.Height; i++)
                {
                    dataIndex = i * imageData.Stride;

                    for (x = 0; x < imageData.Width; x++)
                    {
                        r = imageData.Data[dataIndex++];
                        g = imageData.Data[dataIndex++];
                        b = imageData.Data[dataIndex++];
                        a = imageData.Data[dataIndex++];

                        pngImage.SetPixel(new PngColor(r, g, b, a, false), x, i);
                    }
                }

                break;

            case Telrabex.Vulkan.Format.B8G8R8A8Unorm:
                int dataIndex2, i2, x2;
                byte b2, g2, r2, a2;

                for (i2 = 0; i2 < imageData.Height; i2++)
                {
                    dataIndex2 = i2 * imageData.Stride;

                    for (x2 = 0; x2 < imageData.Width; x2++)
                    {
                        b2 = imageData.Data[dataIndex2++];
                        g2 = imageData.Data[dataIndex2++];
                        r2 = imageData.Data[dataIndex2++];
                        a2 = imageData.Data[dataIndex2++];

                        pngImage.SetPixel(new PngColor(r2, g2, b2, a2, false), x2, i2);
                    }
                }

                break;

            case Telrabex.Vulkan.Format.R8G8B8Unorm:
                int dataIndex3, i3, x3;
                byte r3, g3, b3;

                for (i3 = 0; i3 < imageData.Height; i3++)
                {
                    dataIndex3 = i3 * imageData.Stride;

                    for (x3 = 0; x3 < imageData.Width; x3++)
                    {
                        r3 = imageData.Data[dataIndex3++];
                        g3 = imageData.Data[dataIndex3++];
                        b3 = imageData.Data[dataIndex3++];

                        pngImage.SetPixel(new PngColor(r3, g3, b3), x3, i3);
                    }
                }

                break;

            case Telrabex.Vulkan.Format.B8G8R8Unorm:
                int dataIndex4, i4, x4;
                byte b4, g4, r4;

                for (i4 = 0; i4 < imageData.Height; i4++)
                {
                    dataIndex4 = i4 * imageData.Stride;

                    for (x4 = 0; x4 < imageData.Width; x4++)
                    {
                        b4 = imageData.Data[dataIndex4++];
                        g4 = imageData.Data[dataIndex4++];
                        r4 = imageData.Data[dataIndex4++];

                        pngImage.SetPixel(new PngColor(r4, g4, b4), x4, i4);
                    }
                }

                break;

            case Telrabex.Vulkan.Format.R8Unorm:
                int dataIndex5, i5, x5;
                byte c;

                for (i5 = 0; i5 < imageData.Height; i5++)
                {
                    // R value in byte is a gray-scale value
                    dataIndex5 = i5 * imageData.Stride;

                    for (x5 = 0; x5 < imageData.Width; x5++)
                    {
                        c = imageData.Data[dataIndex5++];

                        pngImage.SetPixel(new PngColor(c), x5, i5);
                    }
                }

                break;

            default:
                throw new NotImplementedException($"Save texture with format {format}");
        }


        return pngImage;
    }
}
