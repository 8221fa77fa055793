/*
 * Builds a Vulkan cube-map GpuImage from six face images, in the fixed face order +X, -X, +Y, -Y,
 * +Z, -Z, which is also the array-layer order and matches the CubeMapFaceNames values. The path
 * overload turns a directory, or one face file, into six file paths by finding a face marker such
 * as "_PX." in a file name and putting each of the six markers in its place. The file overload
 * loads those six bitmaps. The bitmap overload checks that they match, packs them into one staging
 * buffer and copies them into layers 0 to 5 with one copy command, leaving the image ready for
 * fragment-shader reads. CreateIndividualFaceImages then gives one 2D view per face.
 */
using System;
using System.IO;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using BufferUsageFlags = Telrabex.Vulkan.BufferUsageFlags;
using Array = System.Array;
using Format = Telrabex.Vulkan.Format;
using ImageAspectFlags = Telrabex.Vulkan.ImageAspectFlags;
using ImageLayout = Telrabex.Vulkan.ImageLayout;
using ImageSubresourceRange = Telrabex.Vulkan.ImageSubresourceRange;
using ImageTiling = Telrabex.Vulkan.ImageTiling;
using ImageUsageFlags = Telrabex.Vulkan.ImageUsageFlags;
using MemoryPropertyFlags = Telrabex.Vulkan.MemoryPropertyFlags;
using SampleCountFlags = Telrabex.Vulkan.SampleCountFlags;

namespace Telrabex.SharpEngine.Utilities;

public static class CubeMapLoader
{
    public static GpuImage LoadCubeMap(string inputPath, VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(inputPath);

        // Both checks come first because File.GetAttributes below throws for a path that does not
        // exist.
        if (!Directory.Exists(inputPath) && !File.Exists(inputPath))
            throw new ArgumentException("inputPath does not exist: " + inputPath);


        // The index in this array is the layer index. The trailing dot makes the marker sit right
        // before the extension: "sky_PX.png" splits into "sky" and "png", and "sky" + "_NX." +
        // "png" rebuilds the -X path.
        string[] faceNames = { "_PX.", "_NX.", "_PY.", "_NY.", "_PZ.", "_NZ." };

        string? directory;
        string? fileName = null;
        string? extension = null;

        FileAttributes attr = File.GetAttributes(inputPath);

        if (attr.HasFlag(FileAttributes.Directory))
        {
            directory = inputPath;

            string[] allFiles = Directory.GetFiles(directory, "*.*");
            if (allFiles.Length == 0)
                throw new ArgumentException("Input directory does not contain any files");

            string? oneFile = null;

            // A single file is used without a format check. With several, the first file whose
            // extension the bitmap IO can import is picked, in the order Directory.GetFiles
            // returns them.
            if (allFiles.Length > 1)
            {
                var currBitmapIO = bitmapIO ?? gpuDevice.DefaultBitmapIO;

                foreach (var file in allFiles)
                {
                    if (currBitmapIO.IsFileFormatImportSupported(Path.GetExtension(file)))
                    {
                        oneFile = file;
                        break;
                    }
                }

                if (oneFile == null)
                    throw new ArgumentException("Input directory does not contain any files with supported image formats");
            }
            else
            {
                oneFile = allFiles[0];
            }


            string oneFileName = Path.GetFileName(oneFile);
            // With no marker in the name this falls back to "_PX.". Split then returns one part,
            // so the length check below throws.
            string oneFaceName = Array.Find(faceNames, f => oneFileName.Contains(f)) ?? faceNames[0];
            // A marker that appears twice gives three parts and is also rejected.
            string[] fileNameParts = oneFileName.Split(oneFaceName);
            if (fileNameParts.Length != 2)
                throw new ArgumentException("CubeMapFiles do not contain '_PX','_NX',... in its name");

            fileName = fileNameParts[0];
            extension = fileNameParts[1];
        }
        else
        {
            // A null directory falls back to the current directory, so the rebuilt paths are
            // relative.
            directory = Path.GetDirectoryName(inputPath) ?? ".";

            string file = Path.GetFileName(inputPath);


            bool found = false;
            // The first marker found, in faceNames order, decides the base name and extension.
            foreach (string faceName in faceNames)
            {
                if (file.Contains(faceName))
                {
                    string[] parts = file.Split(faceName);
                    if (parts.Length != 2)
                        throw new ArgumentException("CubeMapFiles do not contain '_PX','_NX',... in its name");

                    fileName = parts[0];
                    extension = parts[1];

                    found = true;
                    break;
                }
            }

            if (!found)
                throw new ArgumentException("Input file path does not contain '_PX','_NX',... in its name");
        }

        // Both branches above either set both values or throw, so this only guards the nullable
        // types.
        if (fileName == null || extension == null)
            throw new ArgumentException("File names do not contain '_PX','_NX',' _PY','_NY','_PZ','_NZ'");


        // build input paths
        string[] cubeMapFilePaths = new string[6];

        // All six files must exist before any of them is loaded, so a missing face fails early
        // without partial GPU work.
        for (int i = 0; i < 6; i++)
        {
            cubeMapFilePaths[i] = Path.Combine(directory, fileName + faceNames[i] + extension);

            if (!File.Exists(cubeMapFilePaths[i]))
                throw new ArgumentException("CubeMap image does not exist: " + cubeMapFilePaths[i]);
        }


        return LoadCubeMap(cubeMapFilePaths[0], cubeMapFilePaths[1], cubeMapFilePaths[2], cubeMapFilePaths[3], cubeMapFilePaths[4], cubeMapFilePaths[5],
            gpuDevice, bitmapIO, name);
    }


    public static GpuImage LoadCubeMap(string imageFilePosX, string imageFileNegX, string imageFilePosY, string imageFileNegY, string imageFilePosZ, string imageFileNegZ,
                                       VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, string? name = null)
    {
        var currBitmapIO = bitmapIO ?? gpuDevice.DefaultBitmapIO;
        // Alpha is left straight (not premultiplied), and each bitmap may be converted to a format
        // the IO supports.
        var bitmapLoadOptions = new BitmapLoadOptions() { ConvertToSupportedFormat = true, PremultiplyAlpha = false };

        // Argument order maps straight to layers 0 to 5, so swapped paths give swapped faces.
        var imagePosX = currBitmapIO.LoadBitmap(imageFilePosX, bitmapLoadOptions);
        var imageNegX = currBitmapIO.LoadBitmap(imageFileNegX, bitmapLoadOptions);
        var imagePosY = currBitmapIO.LoadBitmap(imageFilePosY, bitmapLoadOptions);
        var imageNegY = currBitmapIO.LoadBitmap(imageFileNegY, bitmapLoadOptions);
        var imagePosZ = currBitmapIO.LoadBitmap(imageFilePosZ, bitmapLoadOptions);
        var imageNegZ = currBitmapIO.LoadBitmap(imageFileNegZ, bitmapLoadOptions);

        return LoadCubeMap(imagePosX, imageNegX, imagePosY, imageNegY, imagePosZ, imageNegZ, gpuDevice, name);
    }


    public static GpuImage LoadCubeMap(RawImageData imagePosX, RawImageData imageNegX, RawImageData imagePosY, RawImageData imageNegY, RawImageData imagePosZ, RawImageData imageNegZ,
                                       VulkanDevice gpuDevice, string? name = null)
    {
        // The +X face is the reference that the other five faces must match.
        int width = imagePosX.Width;
        int height = imagePosX.Height;
        var format = imagePosX.Format;

        var allImages = new RawImageData[] { imagePosX, imageNegX, imagePosY, imageNegY, imagePosZ, imageNegZ };


        // Make sure all images are of the same size
        for (int i = 1; i < allImages.Length; i++)
        {
            // The index in the message counts from 1 to 5 in face order, so 2 means the +Y image.
            if (allImages[i].Width != width || allImages[i].Height != height || allImages[i].Format != format)
                throw new Exception($"Invalid size of cube map {i} image or pixel format does not match");
        }


        // calculate MipLevels
        int mipLevels = MathUtils.Log2(Math.Min(width, height)) + 1;

        var sampleFlags = ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled;

        // The image starts in the Undefined layout. Its accessFlags, imageLayout and stageFlags
        // are passed as the source state of the transition below.
        var gpuImage = new GpuImage(gpuDevice, width, height, format,
            sampleFlags,
            Telrabex.Vulkan.MemoryPropertyFlags.DeviceLocal,
            mipLevels,
            SampleCountFlags.SampleCount1,
            ImageTiling.Optimal,
            ImageLayout.Undefined,
            ImageAspectFlags.None,
            true,
            0,
            false,
            1,
            true,
            name);


        // First copy all bitmaps to one byte[] and thin use the copyBufferToImageRegions  to
        // copy them to individual parts of the image (so all can be copied with one CopyBufferToImage command)

        // Save imageData to GpuBuffer
        byte[] allImagesData = new byte[6 * imagePosX.Data.Length];
        // The buffer size assumes every face's Data is as long as +X's. This holds because width,
        // height and format were checked to be equal.
        int offset = 0;
        uint[] offsets = new uint[6];

        for (int i = 0; i < 6; i++)
        {
            var rawImage = allImages[i];

            rawImage.Data.CopyTo(allImagesData, offset);
            // For 512x512 RGBA8 faces of 1,048,576 bytes each, the offsets are 0, 1048576, 2097152
            // and so on up to 5242880.
            offsets[i] = (uint)offset;
            offset += rawImage.Data.Length;
        }

        var gpuBufferImageData = gpuDevice.CreateBuffer<byte>(allImagesData, BufferUsageFlags.TransferSrc,
            false, true,
            name: "CubeMap data buffer");


        var copyBufferToImageRegions = new BufferImageCopy[6];
        int j = 0;

        for (uint i = 0; i < 6; i++)
        {
            // Each region writes one face at its buffer offset into mip 0 of layer i. j always
            // equals i.
            copyBufferToImageRegions[j] = new BufferImageCopy
            {
                ImageSubresource = new ImageSubresourceLayers()
                {
                    AspectMask = ImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = i,
                    LayerCount = 1
                },
                ImageExtent = new Extent3D() { Width = (uint)width, Height = (uint)height, Depth = 1 },
                BufferOffset = offsets[i]
            };

            j++;
        }

        // The copy transitions the image from its tracked state to ShaderReadOnlyOptimal, ready
        // for ShaderRead access in the fragment-shader stage.
        gpuDevice.CopyCubeMapDataToImage(gpuImage.Image, width,
            height,
            1,
            gpuBufferImageData,
            copyBufferToImageRegions,
            gpuImage.accessFlags,
            gpuImage.imageLayout,
            gpuImage.stageFlags,
            AccessFlags.ShaderRead, ImageLayout.ShaderReadOnlyOptimal, PipelineStageFlags.FragmentShader);

        // The tracked state is updated to match that transition, so later barriers on this image
        // start from the right layout.
        gpuImage.accessFlags = AccessFlags.ShaderRead;
        gpuImage.imageLayout = ImageLayout.ShaderReadOnlyOptimal;
        gpuImage.stageFlags = PipelineStageFlags.FragmentShader;

        // The staging buffer is disposed once the copy call returns. The image keeps the pixel
        // data.
        gpuBufferImageData.Dispose();

        return gpuImage;
    }


    public static GpuImage[] CreateIndividualFaceImages(GpuImage cubeMapImage)
    {
        // Only images with exactly six layers and the CubeCompatible flag are accepted.
        if (cubeMapImage.ImageCreateInfo.ArrayLayers != 6 || !cubeMapImage.ImageCreateInfo.Flags.HasFlag(ImageCreateFlags.CubeCompatible))
            throw new ArgumentException("cubeMapImage is not a CubeMap image");

        var images = new GpuImage[6];
        for (int i = 0; i < 6; i++)
        {
            // Each view covers one layer of the same VkImage and is named like "Sky_FaceView0" for
            // the +X face.
            images[i] = cubeMapImage.CopyWithNewImageView(ImageViewType.ImageViewType2D,
                baseArrayLayer: i,
                layerCount: 1,
                name: $"{cubeMapImage.Name}_FaceView{i}");
        }

        return images;
    }


    /// <summary>
    /// Each value equals the face's array layer and its index in the face order used above.
    /// </summary>
    public enum CubeMapFaceNames
    {
        PositiveX = 0,
        NegativeX = 1,
        PositiveY = 2,
        NegativeY = 3,
        PositiveZ = 4,
        NegativeZ = 5
    }
}
