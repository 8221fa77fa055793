using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// A bitmap font in the AngelCode BMFont format (a ".fnt" file in text or XML form, as written by BMFont or Hiero):
/// the characters' places in the font page bitmaps, their offsets and advances, and the kerning pairs.
/// </summary>
public class BitmapFont
{
    /// <summary>
    /// One character of the font: its rectangle in the font page bitmap and how it is placed on the text line (all in pixels).
    /// </summary>
    public struct Character
    {
        public int Id;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public int XOffset;
        public int YOffset;
        public int XAdvance;
        public int TexturePage;
        public int Channel;

        public override string ToString() => $"'{(char)Id}' ({X}, {Y}) {Width}x{Height} page {TexturePage}";
    }

    /// <summary>
    /// Padding around each character in the font page bitmap (in pixels).
    /// </summary>
    public readonly record struct PaddingInfo(int Top, int Right, int Bottom, int Left);

    private readonly Dictionary<(char first, char second), int> _kernings = new();

    /// <summary>
    /// Gets the font family name (BMFont "face").
    /// </summary>
    public string FamilyName { get; private set; } = "";

    /// <summary>
    /// Gets the size of the font that was used to render the bitmaps.
    /// </summary>
    public int FontSize { get; private set; }

    /// <summary>
    /// Gets the font height stretch in percent (100 = no stretch).
    /// </summary>
    public int StretchedHeight { get; private set; } = 100;

    /// <summary>
    /// Gets the outline thickness of the characters.
    /// </summary>
    public int OutlineSize { get; private set; }

    /// <summary>
    /// Gets the padding around each character.
    /// </summary>
    public PaddingInfo Padding { get; private set; }

    /// <summary>
    /// Gets the distance between two lines of text.
    /// </summary>
    public int LineHeight { get; private set; }

    /// <summary>
    /// Gets the distance from the top of the line to the base of the characters.
    /// </summary>
    public int BaseHeight { get; private set; }

    /// <summary>
    /// Gets the width of the font page bitmaps.
    /// </summary>
    public int TextureWidth { get; private set; }

    /// <summary>
    /// Gets the height of the font page bitmaps.
    /// </summary>
    public int TextureHeight { get; private set; }

    /// <summary>
    /// Gets the file names of the font page bitmaps (index is the page id).
    /// </summary>
    public string[] Pages { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the characters of the font.
    /// </summary>
    public Dictionary<char, Character> Characters { get; } = new();

    /// <summary>
    /// Gets or sets a method that returns the bitmap for a font page file name. When null, <see cref="BitmapIO"/> loads the page files.
    /// </summary>
    public Func<string, RawImageData>? CustomBitmapLoader { get; set; }

    /// <summary>
    /// Gets or sets a method that returns a mip-map bitmap ("filename_W_H", width, height) for a font page.
    /// GpuImage creates the mip-maps of the font pages itself, so this is kept for the creators that set it.
    /// </summary>
    public Func<string, int, int, RawImageData>? CustomMipMapBitmapProvider { get; set; }

    /// <summary>
    /// Gets or sets the IBitmapIO that loads the font page files (when <see cref="CustomBitmapLoader"/> is null).
    /// When null, the GpuDevice.DefaultBitmapIO is used.
    /// </summary>
    public IBitmapIO? BitmapIO { get; set; }

    /// <summary>
    /// Reads a BMFont font description (text or XML form) from the stream.
    /// </summary>
    public BitmapFont(Stream fontStream)
    {
        ArgumentNullException.ThrowIfNull(fontStream);

        using var reader = new StreamReader(fontStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        Parse(reader.ReadToEnd());
    }

    private BitmapFont(string fontText)
    {
        Parse(fontText);
    }

    /// <summary>
    /// Reads a BMFont font description from the stream without blocking the calling thread.
    /// </summary>
    public static async Task<BitmapFont> CreateAsync(Stream fontStream)
    {
        ArgumentNullException.ThrowIfNull(fontStream);

        using var reader = new StreamReader(fontStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var text = await reader.ReadToEndAsync().ConfigureAwait(false);

        return await Task.Run(() => new BitmapFont(text)).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the kerning amount (in pixels) that is added to the position of the second character when it follows the first one.
    /// </summary>
    public int GetKerning(char first, char second)
    {
        return _kernings.TryGetValue((first, second), out var amount) ? amount : 0;
    }

    /// <summary>
    /// Gets the GpuImage with the bitmap of the font page.
    /// </summary>
    /// <param name="fontPageIndex">index of the page</param>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="cacheGpuImage">when true, the image is kept in (and taken from) the GpuDevice's cache so that all scenes share it</param>
    /// <param name="onlyExisting">when true, an image of the page that already exists on the GpuDevice is used (and a new one is kept for later callers) even when cacheGpuImage is false</param>
    /// <returns>GpuImage of the font page</returns>
    public GpuImage GetFontPageGpuImage(int fontPageIndex, VulkanDevice gpuDevice, bool cacheGpuImage = true, bool onlyExisting = false)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);

        var useCache = cacheGpuImage || onlyExisting;
        var cacheKey = GetCacheKey(fontPageIndex);

        if (useCache)
        {
            var cachedImage = gpuDevice.GetCachedObject<GpuImage>(cacheKey);
            if (cachedImage != null && !cachedImage.IsDisposed)
                return cachedImage;
        }

        var rawImageData = LoadFontPageBitmap(fontPageIndex, gpuDevice);
        var gpuImage = new GpuImage(gpuDevice, rawImageData, generateMipMaps: true, imageSource: Pages[fontPageIndex]);

        if (useCache)
            gpuDevice.CacheObject(cacheKey, gpuImage);

        return gpuImage;
    }

    /// <summary>
    /// Gets the GpuImage with the bitmap of the font page; the bitmap is loaded on a background thread.
    /// </summary>
    /// <param name="fontPageIndex">index of the page</param>
    /// <param name="gpuDevice">VulkanDevice</param>
    /// <param name="cacheGpuImage">when true, the image is kept in (and taken from) the GpuDevice's cache so that all scenes share it</param>
    public async Task<GpuImage> GetFontPageGpuImageAsync(int fontPageIndex, VulkanDevice gpuDevice, bool cacheGpuImage = true)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);

        var cacheKey = GetCacheKey(fontPageIndex);

        if (cacheGpuImage)
        {
            var cachedImage = gpuDevice.GetCachedObject<GpuImage>(cacheKey);
            if (cachedImage != null && !cachedImage.IsDisposed)
                return cachedImage;
        }

        var rawImageData = await Task.Run(() => LoadFontPageBitmap(fontPageIndex, gpuDevice));
        var gpuImage = await TextureLoader.CreateTextureAsync(rawImageData, gpuDevice, generateMipMaps: true, name: Pages[fontPageIndex]);

        if (cacheGpuImage)
            gpuDevice.CacheObject(cacheKey, gpuImage);

        return gpuImage;
    }

    private string GetCacheKey(int fontPageIndex) => $"BitmapFont:{FamilyName}:{FontSize}:{Pages[fontPageIndex]}";

    private RawImageData LoadFontPageBitmap(int fontPageIndex, VulkanDevice gpuDevice)
    {
        if ((uint)fontPageIndex >= (uint)Pages.Length)
            throw new ArgumentOutOfRangeException(nameof(fontPageIndex));

        var pageFileName = Pages[fontPageIndex];

        if (CustomBitmapLoader != null)
            return CustomBitmapLoader(pageFileName);

        var bitmapIO = BitmapIO ?? gpuDevice.DefaultBitmapIO;
        if (bitmapIO == null)
            throw new InvalidOperationException("Cannot load font page " + pageFileName + " because BitmapIO and GpuDevice.DefaultBitmapIO are not set.");

        return bitmapIO.LoadBitmap(pageFileName, new BitmapLoadOptions { PremultiplyAlpha = true });
    }

    #region Parsing
    private void Parse(string fontText)
    {
        var trimmed = fontText.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        if (trimmed.StartsWith('<'))
        {
            var document = XDocument.Parse(trimmed);
            foreach (var element in document.Descendants())
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var attribute in element.Attributes())
                    values[attribute.Name.LocalName] = attribute.Value;

                AddTag(element.Name.LocalName, values);
            }
        }
        else
        {
            foreach (var rawLine in fontText.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0)
                    continue;

                var tagEnd = line.IndexOf(' ');
                var tag = tagEnd < 0 ? line : line.Substring(0, tagEnd);
                var values = tagEnd < 0 ? new Dictionary<string, string>() : ParseKeyValues(line.Substring(tagEnd + 1));

                AddTag(tag, values);
            }
        }

        if (LineHeight <= 0 || BaseHeight <= 0 || Pages.Length == 0)
            throw new InvalidDataException("The stream does not contain a valid BMFont font description (common or page data missing).");
    }

    // Parses: key=value key="quoted value" ...
    private static Dictionary<string, string> ParseKeyValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        int i = 0;

        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;

            int keyStart = i;
            while (i < text.Length && text[i] != '=' && !char.IsWhiteSpace(text[i]))
                i++;

            var key = text.Substring(keyStart, i - keyStart);
            string value = "";

            if (i < text.Length && text[i] == '=')
            {
                i++;
                if (i < text.Length && text[i] == '"')
                {
                    int valueEnd = text.IndexOf('"', i + 1);
                    if (valueEnd < 0)
                        valueEnd = text.Length;

                    value = text.Substring(i + 1, valueEnd - i - 1);
                    i = valueEnd + 1;
                }
                else
                {
                    int valueStart = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]))
                        i++;

                    value = text.Substring(valueStart, i - valueStart);
                }
            }

            if (key.Length > 0)
                values[key] = value;
        }

        return values;
    }

    private void AddTag(string tag, Dictionary<string, string> values)
    {
        switch (tag)
        {
            case "info":
                FamilyName = GetString(values, "face");
                FontSize = Math.Abs(GetInt(values, "size"));
                StretchedHeight = GetInt(values, "stretchH", 100);
                OutlineSize = GetInt(values, "outline");

                var padding = GetIntArray(values, "padding"); // up, right, down, left
                if (padding.Length == 4)
                    Padding = new PaddingInfo(padding[0], padding[1], padding[2], padding[3]);
                break;

            case "common":
                LineHeight = GetInt(values, "lineHeight");
                BaseHeight = GetInt(values, "base");
                TextureWidth = GetInt(values, "scaleW");
                TextureHeight = GetInt(values, "scaleH");

                var pagesCount = GetInt(values, "pages");
                if (pagesCount > Pages.Length)
                {
                    var pages = Pages;
                    Array.Resize(ref pages, pagesCount);
                    Pages = pages;
                }
                break;

            case "page":
                var pageId = GetInt(values, "id");
                if (pageId >= Pages.Length)
                {
                    var pages = Pages;
                    Array.Resize(ref pages, pageId + 1);
                    Pages = pages;
                }

                Pages[pageId] = GetString(values, "file");
                break;

            case "char":
                var id = GetInt(values, "id", -1);
                if (id < 0 || id > char.MaxValue)
                    break;

                Characters[(char)id] = new Character
                {
                    Id = id,
                    X = GetInt(values, "x"),
                    Y = GetInt(values, "y"),
                    Width = GetInt(values, "width"),
                    Height = GetInt(values, "height"),
                    XOffset = GetInt(values, "xoffset"),
                    YOffset = GetInt(values, "yoffset"),
                    XAdvance = GetInt(values, "xadvance"),
                    TexturePage = GetInt(values, "page"),
                    Channel = GetInt(values, "chnl", 15)
                };
                break;

            case "kerning":
                var first = GetInt(values, "first", -1);
                var second = GetInt(values, "second", -1);
                if (first is >= 0 and <= char.MaxValue && second is >= 0 and <= char.MaxValue)
                    _kernings[((char)first, (char)second)] = GetInt(values, "amount");
                break;
        }
    }

    private static string GetString(Dictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value : "";
    }

    private static int GetInt(Dictionary<string, string> values, string key, int defaultValue = 0)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
    }

    private static int[] GetIntArray(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value))
            return Array.Empty<int>();

        var parts = value.Split(',');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out result[i]);

        return result;
    }
    #endregion
}
