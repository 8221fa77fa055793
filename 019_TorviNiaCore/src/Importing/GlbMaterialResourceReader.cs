/*
 * Pulls per-material colour, PBR factors and texture images out of a GLB's glTF JSON and returns
 * them keyed by material index. The path-based Read opens the file and passes its folder as the
 * resource directory. The TryRead overloads turn data, I/O, JSON and format errors into a warning
 * text and an empty dictionary instead of an exception. For each material, ReadMaterialTextures
 * follows texture references through TryGetTextureSourceImageIndex to TryReadImage, which takes
 * bytes from a data URI or a file beside the model (ReadUriImage) or from a bufferView slice of
 * the binary chunk (ReadBufferView).
 */
using System.Buffers.Binary;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

public static partial class GlbMaterialResourceReader
{
    private const uint GlbMagic = 0x46546C67;
    private const uint JsonChunkType = 0x4E4F534A;
    private const uint BinaryChunkType = 0x004E4942;
    private const int MaximumJsonBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound checked on each bufferView length and on each decoded image, 12 * 1024 * 1024 =
    /// 12,582,912 bytes; going over it throws, which TryRead turns into a warning.
    /// </summary>
    private const int MaximumTextureBytes = 12 * 1024 * 1024;

    /// <summary>
    /// The path is made absolute first so GetDirectoryName yields the model's folder, which is
    /// passed on as the resource directory; the file is opened read-only, shared for reading, and
    /// closed when the call returns.
    /// </summary>
    public static IReadOnlyDictionary<int, GlbMaterialTextureResource> Read(string localPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        var path = Path.GetFullPath(localPath);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Read(stream, Path.GetDirectoryName(path));
    }

    /// <summary>
    /// Only exceptions accepted by IsOptionalTextureFailure are caught, so a missing file
    /// (FileNotFoundException is an IOException) yields a warning and an empty dictionary, while a
    /// blank path still throws ArgumentException.
    /// </summary>
    public static IReadOnlyDictionary<int, GlbMaterialTextureResource> TryRead(string localPath, out string? warning)
    {
        try
        {
            warning = null;
            return Read(localPath);
        }
        catch (Exception exception) when (IsOptionalTextureFailure(exception))
        {
            warning = "GLB 纹理资源未载入：" + exception.Message;
            return new Dictionary<int, GlbMaterialTextureResource>();
        }
    }

    /// <summary>
    /// Stream variant with the same filter; without a resourceDirectory, image URIs that are not
    /// data URIs are skipped rather than read from disk.
    /// </summary>
    public static IReadOnlyDictionary<int, GlbMaterialTextureResource> TryRead(
        Stream stream,
        out string? warning,
        string? resourceDirectory = null)
    {
        try
        {
            warning = null;
            return Read(stream, resourceDirectory);
        }
        catch (Exception exception) when (IsOptionalTextureFailure(exception))
        {
            warning = "GLB 纹理资源未载入：" + exception.Message;
            return new Dictionary<int, GlbMaterialTextureResource>();
        }
    }

    /// <summary>
    /// Keeps an entry only for materials with a pbrMetallicRoughness object, a base colour factor,
    /// or a resolvable base-colour, normal or occlusion image. The counter still advances for
    /// skipped materials, so keys equal glTF material indices: keeping materials 0 and 2 gives keys
    /// 0 and 2, not 0 and 1.
    /// </summary>
    private static Dictionary<int, GlbMaterialTextureResource> ReadMaterialTextures(
        Stream stream,
        JsonElement root,
        long binaryOffset,
        int binaryLength,
        string? resourceDirectory)
    {
        if (!root.TryGetProperty("materials", out var materials) || materials.ValueKind != JsonValueKind.Array)
        {
            return new Dictionary<int, GlbMaterialTextureResource>();
        }

        // A missing property leaves a default JsonElement whose ValueKind is Undefined, so the
        // array checks below skip every image lookup when either list is absent.
        root.TryGetProperty("textures", out var textures);
        root.TryGetProperty("images", out var images);
        var result = new Dictionary<int, GlbMaterialTextureResource>();
        var materialIndex = 0;
        foreach (var material in materials.EnumerateArray())
        {
            var materialName = material.TryGetProperty("name", out var nameProperty) ? nameProperty.GetString() : null;
            TryGetBaseColorFactor(
                material,
                out var baseColorHex,
                out var opacity);
            var hasPhysicallyBasedMaterial = material.TryGetProperty("pbrMetallicRoughness", out var pbrMaterial)
                && pbrMaterial.ValueKind == JsonValueKind.Object;
            // With no PBR block the material is treated as non-metallic and fully rough (0 and 1);
            // inside the block a missing factor defaults to 1 for both.
            var metalness = hasPhysicallyBasedMaterial
                ? ReadUnitFactor(pbrMaterial, "metallicFactor", 1d)
                : 0d;
            var roughness = hasPhysicallyBasedMaterial
                ? ReadUnitFactor(pbrMaterial, "roughnessFactor", 1d)
                : 1d;
            // Normal scale must be finite and non-negative but may exceed 1 (2.5 stays 2.5), while
            // occlusion strength is clamped, so 1.7 becomes 1; if either is absent, it is 1.
            var normalScale = ReadNestedUnitOrPositiveFactor(
                material,
                "normalTexture",
                "scale",
                1d,
                requireUnitRange: false);
            var occlusionStrength = ReadNestedUnitOrPositiveFactor(
                material,
                "occlusionTexture",
                "strength",
                1d,
                requireUnitRange: true);
            GlbMaterialTextureResource? texture = null;
            GlbMaterialTextureResource? metallicRoughnessTexture = null;
            GlbMaterialTextureResource? normalTexture = null;
            GlbMaterialTextureResource? occlusionTexture = null;
            if (textures.ValueKind == JsonValueKind.Array
                && images.ValueKind == JsonValueKind.Array
                && TryGetBaseColorImageIndex(material, textures, out var imageIndex))
            {
                TryReadImage(
                    stream,
                    root,
                    images,
                    imageIndex,
                    binaryOffset,
                    binaryLength,
                    resourceDirectory,
                    out texture);
            }

            // The metallic-roughness texture sits under pbrMetallicRoughness, while normal and
            // occlusion textures sit directly on the material, hence the different owner elements.
            if (textures.ValueKind == JsonValueKind.Array && images.ValueKind == JsonValueKind.Array)
            {
                if (hasPhysicallyBasedMaterial)
                {
                    TryReadTexture(
                        stream,
                        root,
                        pbrMaterial,
                        "metallicRoughnessTexture",
                        textures,
                        images,
                        binaryOffset,
                        binaryLength,
                        resourceDirectory,
                        out metallicRoughnessTexture);
                }

                TryReadTexture(
                    stream,
                    root,
                    material,
                    "normalTexture",
                    textures,
                    images,
                    binaryOffset,
                    binaryLength,
                    resourceDirectory,
                    out normalTexture);
                TryReadTexture(
                    stream,
                    root,
                    material,
                    "occlusionTexture",
                    textures,
                    images,
                    binaryOffset,
                    binaryLength,
                    resourceDirectory,
                    out occlusionTexture);
            }

            if (hasPhysicallyBasedMaterial
                || texture is not null
                || baseColorHex is not null
                || normalTexture is not null
                || occlusionTexture is not null)
            {
                // With no base-colour image, a placeholder with an empty file name and zero-length
                // data is used instead. The with expression copies it, or the loaded texture,
                // while filling in every material field.
                result[materialIndex] = (texture ?? new GlbMaterialTextureResource(
                    string.Empty,
                    Array.Empty<byte>(),
                    null,
                    null,
                    null)) with
                {
                    MaterialName = materialName,
                    BaseColorHex = baseColorHex,
                    Opacity = opacity,
                    UsePhysicallyBasedRendering = hasPhysicallyBasedMaterial,
                    Metalness = metalness,
                    Roughness = roughness,
                    MetallicRoughnessFileName = metallicRoughnessTexture?.FileName,
                    MetallicRoughnessData = metallicRoughnessTexture?.Data,
                    NormalFileName = normalTexture?.FileName,
                    NormalData = normalTexture?.Data,
                    NormalScale = normalScale,
                    OcclusionFileName = occlusionTexture?.FileName,
                    OcclusionData = occlusionTexture?.Data,
                    OcclusionStrength = occlusionStrength
                };
            }

            materialIndex++;
        }

        return result;
    }

    /// <summary>
    /// Needs exactly four values. The first three are linear RGB, converted by
    /// CadColorSpace.LinearToSrgbByte into an upper-case #RRGGBB string. The fourth is clamped into
    /// [0, 1] as opacity, so 1.4 becomes 1. A non-finite value throws; a missing or wrongly sized
    /// factor leaves both outputs null.
    /// </summary>
    private static void TryGetBaseColorFactor(
        JsonElement material,
        out string? baseColorHex,
        out double? opacity)
    {
        baseColorHex = null;
        opacity = null;
        if (!material.TryGetProperty("pbrMetallicRoughness", out var pbr)
            || !pbr.TryGetProperty("baseColorFactor", out var factor)
            || factor.ValueKind != JsonValueKind.Array
            || factor.GetArrayLength() != 4)
        {
            return;
        }

        var values = factor.EnumerateArray().Select(item => item.GetDouble()).ToArray();
        if (values.Any(value => !double.IsFinite(value)))
        {
            throw new InvalidDataException("GLB baseColorFactor 包含无效数值。");
        }

        baseColorHex = $"#{CadColorSpace.LinearToSrgbByte(values[0]):X2}{CadColorSpace.LinearToSrgbByte(values[1]):X2}{CadColorSpace.LinearToSrgbByte(values[2]):X2}";
        opacity = Math.Clamp(values[3], 0d, 1d);
    }

    /// <summary>
    /// Returns false, not an exception, for a missing or out-of-range base-colour texture link.
    /// </summary>
    private static bool TryGetBaseColorImageIndex(JsonElement material, JsonElement textures, out int imageIndex)
    {
        imageIndex = -1;
        if (!material.TryGetProperty("pbrMetallicRoughness", out var pbr)
            || !pbr.TryGetProperty("baseColorTexture", out var textureInfo)
            || !textureInfo.TryGetProperty("index", out var textureIndexProperty)
            || !textureIndexProperty.TryGetInt32(out var textureIndex)
            || textureIndex < 0
            || textureIndex >= textures.GetArrayLength())
        {
            return false;
        }

        return TryGetTextureSourceImageIndex(textureInfo, textures, out imageIndex);
    }

    /// <summary>
    /// Short-circuits, so a missing texture property or an unresolvable source leaves resource null
    /// and returns false before any image is read.
    /// </summary>
    private static bool TryReadTexture(
        Stream stream,
        JsonElement root,
        JsonElement owner,
        string texturePropertyName,
        JsonElement textures,
        JsonElement images,
        long binaryOffset,
        int binaryLength,
        string? resourceDirectory,
        out GlbMaterialTextureResource? resource)
    {
        resource = null;
        return owner.TryGetProperty(texturePropertyName, out var textureInfo)
            && TryGetTextureSourceImageIndex(textureInfo, textures, out var imageIndex)
            && TryReadImage(stream, root, images, imageIndex, binaryOffset, binaryLength, resourceDirectory, out resource);
    }

    /// <summary>
    /// Follows textures[index].source to an image index. The texture index is checked at both ends,
    /// the image index only for being non-negative; its upper bound is checked in TryReadImage.
    /// </summary>
    private static bool TryGetTextureSourceImageIndex(
        JsonElement textureInfo,
        JsonElement textures,
        out int imageIndex)
    {
        imageIndex = -1;
        if (!textureInfo.TryGetProperty("index", out var textureIndexProperty)
            || !textureIndexProperty.TryGetInt32(out var textureIndex)
            || textureIndex < 0
            || textureIndex >= textures.GetArrayLength())
        {
            return false;
        }

        var textureElement = textures[textureIndex];
        return textureElement.TryGetProperty("source", out var sourceProperty)
            && sourceProperty.TryGetInt32(out imageIndex)
            && imageIndex >= 0;
    }

    /// <summary>
    /// A present but non-numeric or non-finite value throws InvalidDataException instead of falling
    /// back to the default; valid values are clamped, so -0.2 becomes 0 and 1.3 becomes 1.
    /// </summary>
    private static double ReadUnitFactor(JsonElement owner, string propertyName, double defaultValue)
    {
        if (!owner.TryGetProperty(propertyName, out var property))
        {
            return defaultValue;
        }

        if (!property.TryGetDouble(out var value) || !double.IsFinite(value))
        {
            throw new InvalidDataException($"GLB {propertyName} 包含无效数值。");
        }

        return Math.Clamp(value, 0d, 1d);
    }

    private static double ReadNestedUnitOrPositiveFactor(
        JsonElement owner,
        string objectPropertyName,
        string factorPropertyName,
        double defaultValue,
        bool requireUnitRange)
    {
        if (!owner.TryGetProperty(objectPropertyName, out var textureInfo)
            || !textureInfo.TryGetProperty(factorPropertyName, out var property))
        {
            return defaultValue;
        }

        if (!property.TryGetDouble(out var value) || !double.IsFinite(value) || value < 0d)
        {
            throw new InvalidDataException($"GLB {factorPropertyName} 包含无效数值。");
        }

        return requireUnitRange ? Math.Clamp(value, 0d, 1d) : value;
    }

    private static bool TryReadImage(
        Stream stream,
        JsonElement root,
        JsonElement images,
        int imageIndex,
        long binaryOffset,
        int binaryLength,
        string? resourceDirectory,
        out GlbMaterialTextureResource? resource)
    {
        resource = null;
        // An image index past the end of images yields no texture rather than an error.
        if (imageIndex >= images.GetArrayLength())
        {
            return false;
        }

        var image = images[imageIndex];
        var mimeType = image.TryGetProperty("mimeType", out var mimeProperty)
            ? mimeProperty.GetString() ?? string.Empty
            : string.Empty;
        byte[]? imageData = null;
        string? sourceName = null;
        // A uri takes precedence over bufferView, and a data URI can replace the image's declared
        // mimeType through the ref parameter.
        if (image.TryGetProperty("uri", out var uriProperty))
        {
            var uri = uriProperty.GetString() ?? string.Empty;
            sourceName = uri;
            imageData = ReadUriImage(uri, resourceDirectory, ref mimeType);
        }
        else if (image.TryGetProperty("bufferView", out var bufferViewProperty)
            && bufferViewProperty.TryGetInt32(out var bufferViewIndex))
        {
            imageData = ReadBufferView(stream, root, bufferViewIndex, binaryOffset, binaryLength);
        }

        // Images that resolve to nothing, such as an absolute URI, a missing file or an empty
        // payload, are skipped, but an oversized one throws and ends the whole read.
        if (imageData is null || imageData.Length == 0)
        {
            return false;
        }

        if (imageData.Length > MaximumTextureBytes)
        {
            throw new InvalidDataException("GLB 单张纹理超过 12 MB 安全上限。");
        }

        // The file name is the image's name without its extension plus an extension from
        // GetImageExtension; an unnamed first image with no usable type becomes glb-texture-1.png,
        // since the index is shown one-based.
        var extension = GetImageExtension(mimeType, sourceName);
        var sourceImageName = image.TryGetProperty("name", out var imageNameProperty)
            ? imageNameProperty.GetString() ?? string.Empty
            : string.Empty;
        var name = Path.GetFileNameWithoutExtension(sourceImageName);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = $"glb-texture-{imageIndex + 1}";
        }

        resource = new GlbMaterialTextureResource(
            name + "." + extension,
            imageData,
            null,
            null,
            null);
        return true;
    }

    /// <summary>
    /// For a data URI, the text between data: and ;base64, becomes the MIME type, so
    /// data:image/png;base64,... gives image/png; the rest is decoded, and bad Base64 throws
    /// FormatException. The marker must follow the 11-character data:image/ prefix. Other URIs are
    /// read only with a resource directory and only if they do not parse as absolute.
    /// </summary>
    private static byte[]? ReadUriImage(
        string uri,
        string? resourceDirectory,
        ref string mimeType)
    {
        var base64Marker = uri.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
        if (uri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && base64Marker > 11)
        {
            mimeType = uri[5..base64Marker];
            return Convert.FromBase64String(uri[(base64Marker + ";base64,".Length)..]);
        }

        if (string.IsNullOrWhiteSpace(resourceDirectory) || Uri.TryCreate(uri, UriKind.Absolute, out _))
        {
            return null;
        }

        // The unescaped URI is resolved against the resource directory and must still start with
        // that directory plus a separator, compared case-insensitively, and exist as a file;
        // otherwise the image is skipped.
        var root = Path.GetFullPath(resourceDirectory);
        var fullPath = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri)));
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(fullPath))
        {
            return null;
        }

        return File.ReadAllBytes(fullPath);
    }

    /// <summary>
    /// Unlike URI lookup, every bad reference here throws. byteOffset is relative to the binary
    /// chunk and defaults to 0, and the long cast keeps offset + length from overflowing int. With
    /// binaryOffset 1000, byteOffset 64, byteLength 2048 and binaryLength 4096, the check passes
    /// (2112 ≤ 4096) and stream bytes 1064 to 3111 are read.
    /// </summary>
    private static byte[]? ReadBufferView(
        Stream stream,
        JsonElement root,
        int bufferViewIndex,
        long binaryOffset,
        int binaryLength)
    {
        if (binaryOffset < 0
            || !root.TryGetProperty("bufferViews", out var views)
            || views.ValueKind != JsonValueKind.Array
            || bufferViewIndex < 0
            || bufferViewIndex >= views.GetArrayLength())
        {
            throw new InvalidDataException("GLB 图片引用了无效 bufferView。");
        }

        var view = views[bufferViewIndex];
        var offset = view.TryGetProperty("byteOffset", out var offsetProperty) ? offsetProperty.GetInt32() : 0;
        var length = view.GetProperty("byteLength").GetInt32();
        if (offset < 0 || length <= 0 || length > MaximumTextureBytes || offset + (long)length > binaryLength)
        {
            throw new InvalidDataException("GLB 图片 bufferView 长度无效。");
        }

        // Seeks the shared stream, so it must support seeking and is left positioned after this
        // image.
        stream.Position = binaryOffset + offset;
        var buffer = new byte[length];
        ReadExactly(stream, buffer);
        return buffer;
    }

    /// <summary>
    /// Uses the MIME type first, then the source URI's extension, then falls back to png; an empty
    /// MIME type with source tex/a.JPEG gives jpg.
    /// </summary>
    private static string GetImageExtension(string mimeType, string? sourceName)
    {
        var normalizedMimeType = mimeType.ToLowerInvariant();
        if (normalizedMimeType == "image/png")
        {
            return "png";
        }

        if (normalizedMimeType == "image/jpeg" || normalizedMimeType == "image/jpg")
        {
            return "jpg";
        }

        if (normalizedMimeType == "image/webp")
        {
            return "webp";
        }

        var sourceExtension = Path.GetExtension(sourceName ?? string.Empty).TrimStart('.').ToLowerInvariant();
        return sourceExtension is "png" or "jpg" or "jpeg" or "webp"
            ? sourceExtension == "jpeg" ? "jpg" : sourceExtension
            : "png";
    }

    private static ReadOnlyMemory<byte> TrimJsonPadding(byte[] value)
    {
        var length = value.Length;
        while (length > 0 && value[length - 1] is 0 or (byte)' ')
        {
            length--;
        }

        return value.AsMemory(0, length);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero-byte read before the
    /// span is full throws EndOfStreamException.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var bytesRead = stream.Read(buffer[offset..]);
            if (bytesRead == 0)
            {
                throw new EndOfStreamException("GLB 文件意外结束。");
            }

            offset += bytesRead;
        }
    }

    /// <summary>
    /// Exception types that TryRead converts into a warning; any other type, such as
    /// ArgumentException, propagates to its caller.
    /// </summary>
    private static bool IsOptionalTextureFailure(Exception exception)
    {
        return exception is InvalidDataException
            or EndOfStreamException
            or JsonException
            or FormatException
            or IOException
            or UnauthorizedAccessException;
    }
}
