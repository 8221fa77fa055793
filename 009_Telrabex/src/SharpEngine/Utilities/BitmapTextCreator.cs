using System.IO.Compression;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Creates texts that can be shown on screen using scene nodes.
/// </summary>
public class BitmapTextCreator : IDisposable
{
    readonly Scene scene;
    readonly BitmapFont bitmapFont;
    readonly Func<string, RawImageData>? bitmapLoader;
    readonly IBitmapIO? bitmapIO;
    readonly GpuImage?[] gpuImages;

    bool isDisposed;
    bool isKerningUsed = true;
    bool isTwoSided = true;

    char unknownChar = ' ';
    float alphaClipThreshold = 0.1f;

    // Materials that wait for the GpuDevice to be initialized (with the index of their font page)
    List<(StandardMaterialBase material, int fontPageIndex)>? cachedMaterials;

    float additionalCharacterSpace;
    float additionalLineSpace;

    Func<int, Material>? customMaterialProvider;
    Func<string, int, int, RawImageData>? customMipMapBitmapProvider;

    bool cacheFontGpuImages = true;

    /// <summary>
    /// Gets the Scene
    /// </summary>
    public Scene Scene { get { return scene; } }

    /// <summary>
    /// Gets whether this instance is disposed.
    /// </summary>
    public bool IsDisposed
    {
        get { return isDisposed; }
        private set { isDisposed = value; }
    }

    /// <summary>
    /// Gets the BitmapFont used by this BitmapTextCreator.
    /// </summary>
    public BitmapFont BitmapFont { get { return bitmapFont; } }

    /// <summary>
    /// Gets or sets whether kerning is used when measuring and creating the text.
    /// Default value is true.
    /// </summary>
    public bool IsKerningUsed { get => isKerningUsed; set => isKerningUsed = value; }

    /// <summary>
    /// Gets or sets whether text is rendered two-sided.
    /// When false is set then the text will be with only one face - this will make it faster to render when shadows are used. 
    /// Default value is true.
    /// </summary>
    public bool IsTwoSided { get => isTwoSided; set => isTwoSided = value; }

    /// <summary>
    /// Gets or sets the additional space (in pixels) that is added between two characters when calling CreateTextNode method.
    /// Default value is 0.
    /// </summary>
    public float AdditionalCharacterSpace { get => additionalCharacterSpace; set => additionalCharacterSpace = value; }
    
    /// <summary>
    /// Gets or sets the additional space (in pixels) that is added between lines when calling CreateTextNode method.
    /// Default value is 0.
    /// </summary>
    public float AdditionalLineSpace { get => additionalLineSpace; set => additionalLineSpace = value; }

    /// <summary>
    /// Gets or sets the unknown character that will be used for missing characters.
    /// Default value is ' ' (space).
    /// </summary>
    public char UnknownChar { get => unknownChar; set => unknownChar = value; }


    /// <summary>
    /// Gets or sets the alpha channel threshold that is used to determine whether a pixel is rendered or discarded.
    /// Default value is 0.1.
    /// </summary>
    public float AlphaClipThreshold { get => alphaClipThreshold; set => alphaClipThreshold = value; }

    /// <summary>
    /// Gets or sets a callback method that is used to provide custom Material instances.
    /// The method receives a page index (when fonts consist of multiple pages) and must return a Material instance (or null is default Material should be used).
    /// </summary>
    public Func<int, Material>? CustomMaterialProvider { get => customMaterialProvider; set => customMaterialProvider = value; }

    /// <summary>
    /// Gets or sets a callback method that returns a bitmap for the specified location.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method is called when a mip-map bitmap is needed. This method is not called for the full resolution image.
    /// The specified location will be in the form "filename_W_H" where filename will be the font bitmap (file)name (e.g. "my_hiero_24_0.png"), W and H specify the requested mip-map W and H dimensions.
    /// </para>
    /// <para>
    /// For example if TextureDescription specifies to use mip-map levels with texture size reduced by factor 2 then the requested locations would by (in the order of descending texture sizes):
    /// "my_hiero_24_0_128_128", "my_hiero_24_0_64_64", "my_hiero_24_0_32_32" and so on until a minimum size specified by TextureDescription is reached.
    /// </para>
    /// <para>
    /// Note that the W and H parameters represent size if the bitmap. This can be smaller than the TextureDescription.Width/TextureDescription.Height. This is because a non-square bitmap can contain square mip-map levels at some point and in that case only the W or H parameter will change.
    /// Additionally, some gpu devices do not support non-square mip-maps.
    /// </para>
    /// </remarks>
    public Func<string, int, int, RawImageData>? CustomMipMapBitmapProvider { get => customMipMapBitmapProvider; set => customMipMapBitmapProvider = value; }

    /// <summary>
    /// Gets or sets whether loaded and created GpuImages with text are cached or not.
    /// When set to true, then GpuImages with text are cached across all scenes.
    /// Default value is true.
    /// </summary>
    /// <remarks>
    /// Note that when this set to true, then BitmapTextCreator will dispose only GpuImages that are created in it.
    /// GpuImages that are taken from cache are not disposed when BitmapTextCreator is disposed.
    /// </remarks>
    public bool CacheFontGpuImages { get => cacheFontGpuImages; set => cacheFontGpuImages = value; }


    private BitmapTextCreator(Scene scene, BitmapFont bitmapFont)
    {
        ArgumentNullException.ThrowIfNull(scene);
        
        this.scene = scene;
        this.bitmapFont = bitmapFont;
        this.gpuImages = new GpuImage[bitmapFont.Pages.Length];
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BitmapTextCreator"/> class.
    /// </summary>
    /// <param name="scene">The scene instance.</param>
    /// <param name="bitmapFont">A BitmapFont instance that specifies the Font that will be used.</param>
    /// <param name="bitmapLoader">Callback method that returns a RawImageData for specified texture filename.</param>
    public BitmapTextCreator(Scene scene, BitmapFont bitmapFont, Func<string, RawImageData> bitmapLoader)
        : this (scene, bitmapFont)
    {
        this.bitmapLoader = bitmapLoader;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BitmapTextCreator"/> class.
    /// </summary>
    /// <param name="scene">The scene instance.</param>
    /// <param name="bitmapFont">A BitmapFont instance that specifies the Font that will be used.</param>
    /// <param name="bitmapIO">Instance that be used to load bitmaps. If null then scene.GpuDevice.DefaultBitmapIO will be used.</param>
    public BitmapTextCreator(Scene scene, BitmapFont bitmapFont, IBitmapIO? bitmapIO = null)
        : this(scene, bitmapFont)
    {
        this.bitmapIO = bitmapIO;
    }

    /// <summary>
    /// Gets a task with a new instance of the <see cref="BitmapTextCreator"/> from the specified BitmapFont.
    /// </summary>
    /// <param name="scene">A Scene instance</param>
    /// <param name="bitmapFont">A BitmapFont instance that will be used to create the texts.</param>
    /// <param name="bitmapIO">A BitmapIO instance that will be used to load bitmaps (textures) for the bitmapFont pages. If null then GpuDevice.DefaultBitmapIO instance will be used</param>
    /// <param name="cacheFontGpuImages">If true (default) then the loaded GpuImages with text will be cached for later reuse in other scenes that use the same GpuDevice</param>
    /// <returns>Task{BitmapTextCreator}</returns>
    public static async Task<BitmapTextCreator> CreateAsync(Scene scene, BitmapFont bitmapFont, IBitmapIO? bitmapIO = null, bool cacheFontGpuImages = true)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(scene.GpuDevice);
        scene.GpuDevice.CheckIsOnMainThread("Scene was not yet initialized. Call Scene.Initialize() method to explicitly initialize this scene or add it to some WPF Viewport3D.");

        var bitmapTextCreator = new BitmapTextCreator(scene, bitmapFont, bitmapIO);

        bitmapTextCreator.CacheFontGpuImages = cacheFontGpuImages;

        for (var i = 0; i < bitmapFont.Pages.Length; i++)
            await bitmapTextCreator.prepareFontPageAsync(i);

        return bitmapTextCreator;
    }

    /// <summary>
    /// Gets a task with a new instance of the <see cref="BitmapTextCreator"/> from the specified BitmapFont.
    /// </summary>
    /// <param name="scene">A Scene instance</param>
    /// <param name="bitmapFont">A BitmapFont instance that will be used to create the texts.</param>
    /// <param name="bitmapLoader">Callback method that returns a RawImageData for specified texture filename.</param>
    /// <returns>Task{BitmapTextCreator}</returns>
    public static async Task<BitmapTextCreator> CreateAsync(Scene scene, BitmapFont bitmapFont, Func<string, RawImageData> bitmapLoader)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(scene.GpuDevice);
        scene.GpuDevice.CheckIsOnMainThread("Scene was not yet initialized. Call Scene.Initialize() method to explicitly initialize this scene or add it to some WPF Viewport3D.");

        var bitmapTextCreator = new BitmapTextCreator(scene, bitmapFont, bitmapLoader);

        for (var i = 0; i < bitmapFont.Pages.Length; i++)
            await bitmapTextCreator.prepareFontPageAsync(i);

        return bitmapTextCreator;
    }

    /// <summary>
    /// Returns a <see cref="BitmapFont"/> instance that uses the embedded default bitmap font,
    /// creating and caching it on first call.
    /// </summary>
    /// <returns>A <see cref="BitmapFont"/> instance.</returns>
    public static BitmapFont? GetDefaultBitmapFont()
    {
        var bitmapFont = _bitmapFont;
        if (bitmapFont != null)
            return bitmapFont;

        lock (_lock)
        {
            using Stream stream = getDefaultBitmapFontStream();

            bitmapFont = new BitmapFont(stream);
            bitmapFont.CustomBitmapLoader = loadEmbeddedResource;

            _bitmapFont = bitmapFont;
        }

        return bitmapFont;
    }

    public static async Task<BitmapFont?> GetDefaultBitmapFontAsync()
    {
        var bitmapFont = _bitmapFont;
        if (bitmapFont != null)
            return bitmapFont;

        if (SynchronizationContext.Current == null)
        {
            // Not blocking main thread, we can use sync wait on lock
            lock (_lock)
            {
                using Stream stream = getDefaultBitmapFontStream();

                bitmapFont = new BitmapFont(stream);
                bitmapFont.CustomBitmapLoader = loadEmbeddedResource;

                _bitmapFont = bitmapFont;
            }
        }
        else
        {
            // Load the font asynchronously so that the current (UI) thread is not blocked
            await using (var stream = getDefaultBitmapFontStream())
            {
                bitmapFont = await BitmapFont.CreateAsync(stream);
            }

            bitmapFont.CustomBitmapLoader = loadEmbeddedResource;
            _bitmapFont = bitmapFont;
        }


        return bitmapFont;
    }
        

    private static readonly string LogSource = typeof(BitmapTextCreator).FullName;

    static object _lock = new(); // For GetDefaultBitmapFont

    static private Stream getDefaultBitmapFontStream()
    {
        // Get the embedded resource stream
        // Resource name in the assembly (folder path with dots)
        var resourceName = DefaultBitmapFontResourceFolder + DefaultBitmapFontResourceFileName;

        var assembly = typeof(BitmapTextCreator).Assembly;
        var stream = assembly.GetManifestResourceStream(resourceName);

        if (stream is null)
            throw new FileNotFoundException($"Embedded resource not found: {resourceName}");

        return stream;
    }

    /// <summary>
    /// Creates a <see cref="BitmapTextCreator"/> instance that uses a built-in
    /// default bitmap font from an embedded resource.
    /// </summary>
    /// <param name="scene">The scene instance.</param>
    /// <returns>A new <see cref="BitmapTextCreator"/> instance.</returns>
    public static BitmapTextCreator GetDefaultBitmapTextCreator(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var bitmapFont = GetDefaultBitmapFont();
        if (bitmapFont is null)
            throw new InvalidOperationException("Default BitmapFont could not be loaded from embedded resource.");

        return new BitmapTextCreator(scene, bitmapFont, loadEmbeddedResource);
    }

    public static async Task<BitmapTextCreator> GetDefaultBitmapTextCreatorAsync(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var bitmapFont = await GetDefaultBitmapFontAsync();

        if (bitmapFont is null)
            throw new InvalidOperationException("Default BitmapFont could not be loaded from embedded resource.");

        return await BitmapTextCreator.CreateAsync(scene, bitmapFont, loadEmbeddedResource);
    }

    static BitmapFont? _bitmapFont;

    const string DefaultBitmapFontResourceFolder = "Telrabex.SharpEngine.Resources.BitmapFonts.";
    const string DefaultBitmapFontResourceFileName = "roboto_64.fnt";


    static private RawImageData loadEmbeddedResource(string sourceFilename)
    {
        var resourcePath = DefaultBitmapFontResourceFolder + sourceFilename;
        var embeddedFilename = Path.ChangeExtension(resourcePath, ".bin");

        var assembly = typeof(BitmapTextCreator).Assembly;

        var stream = assembly.GetManifestResourceStream(embeddedFilename);
        if (stream is null)
            throw new FileNotFoundException("Embedded resource not found: " + resourcePath);

        try
        {
            using (var reader = new BinaryReader(stream))
            {
                // Read header
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                var format = (Format)reader.ReadInt32();
                int pixelSizeInBytes = reader.ReadInt32();
                int length = reader.ReadInt32(); // raw pixel data length

                // Read compressed pixel data
                var rawPixelData = new byte[length];
                using (var decompressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    int totalRead = 0;
                    while (totalRead < length)
                    {
                        int read = decompressStream.Read(rawPixelData, totalRead, length - totalRead);
                        totalRead += read;
                    }
                }

                var rawImageData = new RawImageData(width, height, pixelSizeInBytes, format, rawPixelData, checkTransparency: false);
                rawImageData.HasTransparentPixels = true;
                rawImageData.IsPreMultipliedAlpha = true;

                return rawImageData;
            }
        }
        finally
        {
            stream.Close();
        }
    }

    #region Dispose
    /// <summary>
    /// Disposes loaded resources.
    /// </summary>
    public void Dispose()
    {
        for (int i = 0; i < this.gpuImages.Length; i++)
        {
            var existingTexture = this.gpuImages[i];
            if (existingTexture is not null && !existingTexture.IsSceneCached && !existingTexture.IsGpuDeviceCached)
                existingTexture.Dispose();

            this.gpuImages[i] = null;
        }

        IsDisposed = true;
    }
    #endregion

    #region CreateTextNode
    /// <summary>
    /// Prepares a SceneNode with a specified text and with the specified position, fontSize, textColor, and so on.
    /// The returned SceneNode can be added to some GroupNode (via scene.RootNode.Add method) and the rendering position and other attributes can be changed through SceneNode Transform property.
    /// </summary>
    /// <param name="text">Text to draw.</param>
    /// <param name="position">Determines where the text will be positioned.</param>
    /// <param name="positionType">Determines whether the position is specified as top left of the text or a center of the text.</param>
    /// <param name="textDirection">Direction of the text.</param>
    /// <param name="upDirection">Determines the local up direction of the text.</param>
    /// <param name="fontSize">Font size in world units.</param>
    /// <param name="textColor">Determines the color of the text.</param>
    /// <param name="isSolidColorMaterial">Determines whether the text will be with solid color (SolidColorMaterial) or with lighting (StandardMaterial).</param>
    /// <param name="maxWidth">Determines the maximum width of the text. When set then new line is started when the width is reached. Specify zero to specify no maximum width (default).</param>
    /// <param name="fontStretch">Determines the horizontal font stretching. Default value is 1 - no font stretching.</param>
    /// <param name="name">Name of the output SceneNode instance (useful for debugging)</param>
    /// <returns></returns>
    public SceneNode CreateTextNode(string text, Vector3 position, PositionTypes positionType, Vector3 textDirection, Vector3 upDirection, float fontSize, Color4 textColor, bool isSolidColorMaterial = true, float maxWidth = 0, float fontStretch = 1, string? name = null)
    {
        Vector3 pos;
        SceneNode textNode;
        Vector2 offset;
        Vector2 size;

        if (positionType == PositionTypes.TopLeft && maxWidth <= 0)
        {
            pos = position;
        }
        else
        {
            // Measure the text to get its size and offset (this also inserts the new lines when maxWidth is used)
            createTextNode(ref text, position: new Vector3(0, 0, 0), textDirection: new Vector3(1, 0, 0), upDirection: new Vector3(0, 1, 0), fontSize, fontStretch, maxWidth,
                textColor: Color4.Black, isSolidColorMaterial: false, useName: false, name: null,
                out textNode, out offset, out size);

            pos = MathUtils.GetCenterPosition(in position, positionType, in textDirection, in upDirection, totalSize: size)
                    - (0.5f * size.X + offset.X) * textDirection
                    + (0.5f * size.Y - (offset.Y + size.Y)) * upDirection;
        }


        textDirection = Vector3.Normalize(textDirection);
        upDirection = Vector3.Normalize(upDirection);

        createTextNode(ref text, position: pos, textDirection, upDirection, fontSize, fontStretch, maxWidth,
                       textColor, isSolidColorMaterial, useName: true, name,
                       out textNode, out var _, out var _);

        return textNode;
    }
    #endregion

    /// <summary>
    /// Gets the size of the text.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="fontSize"></param>
    /// <param name="maxWidth"></param>
    /// <param name="fontStretch"></param>
    /// <returns></returns>
    public Vector2 GetTextSize(string text, float fontSize, float maxWidth = 0, float fontStretch = 1)
    {
        if (string.IsNullOrEmpty(text))
            return Vector2.Zero;

        createTextNode(ref text, position: new Vector3(0, 0, 0), textDirection: new Vector3(1, 0, 0), upDirection: new Vector3(0, 1, 0), fontSize, fontStretch, maxWidth,
            textColor: Color4.Black, isSolidColorMaterial: false, useName: false, name: null,
            out var _, out var _, out var size);

        return size;
    }


    #region private method createTextNode - createes the text node when some text text is set
        private void createTextNode(ref string text, Vector3 position, Vector3 textDirection, Vector3 upDirection, float fontSize, float fontStretch, float maxWidth, Color4 textColor, bool isSolidColorMaterial, bool useName, string? name,
                                        out SceneNode textNode, out Vector2 offset, out Vector2 totalSize)
        {
            if (IsDisposed)
                throw new ObjectDisposedException("BitmapTextCreator");

            // Check for null or String.Emtpy in the ts creator
            if (string.IsNullOrEmpty(text))
            {
                if (useName)
                    textNode = new MeshModelNode();
                else
                    textNode = null!;

                totalSize = new Vector2(0, 0);
                offset = new Vector2(0, 0);
                return;
            }


            List<Vector3>? positions;
            List<Vector2>? texCoords;
            int[] indices;
            List<MeshModelNode>? childrenNodes;

            if (useName)
            {
                positions = new List<Vector3>();
                texCoords = new List<Vector2>();
                childrenNodes = new List<MeshModelNode>();
            }
            else
            {
                positions = null;
                texCoords = null;
                childrenNodes = null;
            }


            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            float baseCharacterHeight = fontSize / BitmapFont.BaseHeight;
            Vector3 directionRight = Vector3.Cross(textDirection, upDirection);

            textDirection *= baseCharacterHeight;
            upDirection *= baseCharacterHeight;
            textDirection *= fontStretch;

            if (BitmapFont.StretchedHeight != 100)
                textDirection *= 100 / (float)BitmapFont.StretchedHeight;


            float currentYOffset = (BitmapFont.LineHeight - BitmapFont.BaseHeight) * 0.5f;

            float uScale = 1.0f / BitmapFont.TextureWidth;
            float vScale = 1.0f / BitmapFont.TextureHeight;

            float textDirectionLength = textDirection.Length();
            int paddingLeft = BitmapFont.Padding.Left;
            int paddingRight = BitmapFont.Padding.Right;
            int paddingTop = BitmapFont.Padding.Top;
            int paddingBottom = BitmapFont.Padding.Bottom;
            int paddingXAll = paddingLeft + paddingRight;
            int paddingYAll = paddingTop + paddingBottom;
            var spaceChar = BitmapFont.Characters[' '];


            for (var i = 0; i < BitmapFont.Pages.Length; i++)
            {
                Vector3 currentPositionLeft = position;
                Vector3 currentPositionLineStart = position;

                char lastChar = ' ';

                int characterCountInPage = 0;

                int lastIndex = 0;

                bool restoreChanges = true;

                int startCharNumber = positions?.Count ?? 0;

                float lastMaxX = 0;
                float currentRowWidth = 0;

                for (int charNumber = 0; charNumber < text.Length; charNumber++)
                {
                    char chr = text[charNumber];

                    if (chr is ' ' or '\t')
                    {
                        float incDistance = (chr == ' ' ? 1 : 4) * (spaceChar.XAdvance + AdditionalCharacterSpace);
                        currentPositionLeft += incDistance * textDirection;
                        currentRowWidth += incDistance * textDirectionLength;

                        if (maxWidth > 0 && currentRowWidth >= maxWidth)
                        {
                            // Exit from here if the current line is the last paragraph
                            // This will make "xxxx\n" text to be displayed as one line text
                            if (charNumber < text.Length - 2 && text[charNumber + 1] == '\n' ||
                                charNumber < text.Length - 3 && text[charNumber + 1] == '\r' && text[charNumber + 2] == '\n')
                            {
                                continue;
                            }
                            else
                            {
                                chr = '\n';
                            }
                        }
                        else
                        {
                            minX = Math.Min(minX, currentPositionLeft.X);
                            minY = Math.Min(minY, currentPositionLeft.Y - upDirection.Y * (BitmapFont.BaseHeight - paddingYAll));
                            maxX = Math.Max(maxX, currentPositionLeft.X);
                            maxY = Math.Max(maxY, currentPositionLeft.Y);

                            continue;
                        }
                    }

                    if (chr == '\n')
                    {
                        currentPositionLeft = currentPositionLineStart - (BitmapFont.LineHeight + AdditionalLineSpace) * upDirection;
                        currentPositionLineStart = currentPositionLeft;

                        restoreChanges = true;
                        lastIndex = charNumber + 1;

                        startCharNumber = positions?.Count ?? 0;
                        lastMaxX = maxX;

                        currentRowWidth = 0;
                    }
                    else if (chr >= ' ') // 32: space ; Just to be sure
                    {
                        if (BitmapFont.Characters.TryGetValue(chr, out BitmapFont.Character charData) || (UnknownChar != 0 && BitmapFont.Characters.TryGetValue(UnknownChar, out charData)))
                        {
                            int kerning = IsKerningUsed ? BitmapFont.GetKerning(
                                first: lastChar,
                                second: chr
                                ) : 0;

                            float characterXOffset = charData.XOffset + kerning + paddingLeft;

                            if (restoreChanges && charData.XOffset + kerning < 0)
                            {
                                currentPositionLeft -= textDirection * (characterXOffset);        // move back to left by the characterXOffset

                                currentRowWidth -= textDirectionLength * (characterXOffset);
                            }

                            if (charData.TexturePage == i)
                            {
                                var horizontalBoundary = textDirection * (charData.Width - paddingXAll);
                                var verticalBoundary = upDirection * (charData.Height - paddingYAll);
                                var left = currentPositionLeft + textDirection * characterXOffset + upDirection * (paddingTop - charData.YOffset - currentYOffset);

                                if (maxWidth > 0 && currentRowWidth >= maxWidth)
                                {
                                    if (charNumber == lastIndex)
                                    {
                                        if (charNumber < text.Length - 2 && text[charNumber + 1] != '\n')
                                        {
                                            text = text[..(charNumber + 1)] + '\n' + text[(charNumber + 1)..];
                                        }
                                    }
                                    else
                                    {
                                        var spaceIndex = replaceLastSpaceWithNewLine(ref text, charNumber);
                                        if (spaceIndex == charNumber) // letter was replaced with new line. Decrement char number and continue
                                        {
                                            charNumber--;
                                            continue;
                                        }
                                        else if (spaceIndex != -1) // last space found and replaced with new line. Set charNumber back to index after the space and prepare the row.
                                        {
                                            if (useName)
                                            {
                                                positions!.RemoveRange(startCharNumber, positions.Count - startCharNumber);
                                                texCoords!.RemoveRange(startCharNumber, texCoords.Count - startCharNumber);
                                            }

                                            currentPositionLeft = currentPositionLineStart;

                                            charNumber = lastIndex - 1;

                                            currentRowWidth = 0;
                                            maxX = lastMaxX;

                                            continue;
                                        }
                                    }
                                }

                                if (useName)
                                {
                                    // Add 4 character points
                                    positions!.Add(left - verticalBoundary);
                                    positions.Add(left + horizontalBoundary - verticalBoundary);
                                    positions.Add(left + horizontalBoundary);
                                    positions.Add(left);

                                    var topLeft = new Vector2((charData.X + paddingLeft) * uScale, (charData.Y + paddingTop) * vScale);

                                    var uvHorizontalBoundary = (charData.Width - paddingXAll) * uScale;
                                    var uvVerticalBoundary = (charData.Height - paddingYAll) * vScale;
                                    texCoords!.Add(new Vector2(topLeft.X, topLeft.Y + uvVerticalBoundary));
                                    texCoords.Add(new Vector2(topLeft.X + uvHorizontalBoundary, topLeft.Y + uvVerticalBoundary));
                                    texCoords.Add(new Vector2(topLeft.X + uvHorizontalBoundary, topLeft.Y));
                                    texCoords.Add(new Vector2(topLeft.X, topLeft.Y));
                                }
                                else
                                {
                                    minX = Math.Min(minX, left.X);
                                    minY = Math.Min(minY, left.Y - verticalBoundary.Y);
                                    maxX = Math.Max(maxX, left.X + horizontalBoundary.X);
                                    maxY = Math.Max(maxY, left.Y);
                                }

                                characterCountInPage++;
                            }


                            characterXOffset = charData.XAdvance + BitmapFont.OutlineSize + AdditionalCharacterSpace;

                            currentPositionLeft += textDirection * characterXOffset;
                            currentRowWidth += textDirectionLength * characterXOffset;

                            lastChar = chr;
                            restoreChanges = false;
                        }
                    }
                }

                if (characterCountInPage != 0)
                {
                    if (useName)
                    {
                        // Create vertices array
                        var positionsCount = positions!.Count;
                        var vertices = new PositionNormalTextureVertex[positionsCount];
                        for (int n = 0; n < positionsCount; n++)
                        {
                            vertices[n].Position = positions[n];
                            vertices[n].Normal = directionRight;
                            vertices[n].TextureCoordinate = texCoords![n];
                        }

                        positions.Clear();
                        texCoords!.Clear();

                        // Because we have 4 points (vertices) for each character (the Mesh renders 2 triangles for each chracter), we need 6 indices to define the triangles
                        indices = new int[characterCountInPage * 6];
                        var index = 0;
                        for (int n = 0; n < characterCountInPage; n++)
                        {
                            var indicesOffset = n * 6;
                            indices[indicesOffset + 0] = index;
                            indices[indicesOffset + 1] = index + 1;
                            indices[indicesOffset + 2] = index + 2;

                            indices[indicesOffset + 3] = index + 0;
                            indices[indicesOffset + 4] = index + 2;
                            indices[indicesOffset + 5] = index + 3;

                            index += 4;
                        }

                        var meshModelNode = new MeshModelNode(
                                new StandardMesh(vertices, indices, name + "_mesh"),
                                name);

                        Material? material;

                        if (CustomMaterialProvider != null)
                            material = CustomMaterialProvider(i);
                        else 
                            material = null;

                        if (material is null)
                        {
                            var materialName = BitmapFont.FamilyName + "-page" + i.ToString();

                            StandardMaterialBase currentMaterial;
                            if (isSolidColorMaterial)
                                currentMaterial = new SolidColorMaterial(materialName);
                            else
                                currentMaterial = new StandardMaterial(materialName);

                            currentMaterial.AlphaClipThreshold = AlphaClipThreshold;
                            currentMaterial.DiffuseColor = textColor.ToColor3();
                            currentMaterial.Opacity = textColor.Alpha;

                            currentMaterial.DiffuseTextureSamplerType = Telrabex.SharpEngine.Common.CommonSamplerTypes.Clamp;


                            if (scene.GpuDevice is null)
                            {
                                // GPU Device is not yet initialized - we need to set materialTexture when the device will be initialized
                                if (cachedMaterials == null)
                                {
                                    cachedMaterials = new();
                                    scene.SceneInitialized += SceneInitialized;
                                }

                                cachedMaterials.Add((currentMaterial, i));
                            }
                            else
                            {
                                setMaterialTexture(currentMaterial, i);
                            }

                            material = currentMaterial;
                        }

                        meshModelNode.Material = material;

                        if (IsTwoSided)
                            meshModelNode.BackMaterial = material; // For two sided - set material for back materials

                        childrenNodes!.Add(meshModelNode);
                    }
                }
            }

            if (useName)
            {
                if (childrenNodes!.Count == 0)
                {
                    // No characters were rendered
                    textNode = new MeshModelNode();
                }
                else if (childrenNodes.Count == 1)
                {
                    textNode = childrenNodes[0];
                }
                else
                {
                    var textGroup = new GroupNode(name);      // create a node that will hold all chidren text mesh nodes
                    for (int i = 0; i < childrenNodes.Count; i++)
                    {
                        textGroup.Add(childrenNodes[i]);
                    }

                    textNode = textGroup;
                }

                totalSize = new Vector2(0,0); // Not relevant
                offset = new Vector2(0,0); // Not relevant
            }
            else
            {
                offset = new Vector2(minX, minY);
                totalSize = new Vector2(maxX - Math.Min(minX, 0), Math.Max(maxY, 0) - minY);
                textNode = null!;
            }
        }

        // Replaces the last space in the current line with '\n'.
        // When the line has no space, then '\n' is inserted before the character at charIndex (when possible).
        // Returns the index of the inserted '\n' or -1 when the text was not changed.
        private int replaceLastSpaceWithNewLine(ref string text, int charIndex)
        {
            var i = charIndex;

            for (; i >= 0; i--)
            {
                var chr = text[i];
                if (chr == ' ')
                {
                    text = text[..i] + '\n' + text[(i + 1)..];
                    return i;
                }

                if (chr == '\n')
                {
                    if (charIndex > 1 && text[charIndex - 2] != '\n' && text[charIndex - 1] != '\n')
                    {
                        text = text[..charIndex] + '\n' + text[charIndex..];
                        return charIndex;
                    }

                    return -1;
                }
            }

            if (i == -1)
            {
                if (charIndex > 1)
                {
                    text = text[..charIndex] + '\n' + text[charIndex..];
                    return charIndex;
                }
            }

            return -1;
        }
        #endregion

        #region cachedMaterials and setMaterialTextures
        // Called when GpuDevice is not initialized
        private void SceneInitialized(object? sender, EventArgs e)
        {
            scene.SceneInitialized -= SceneInitialized;
            if (cachedMaterials == null)
                return;

            foreach (var material in cachedMaterials)
            {
                setMaterialTexture(material.material, material.fontPageIndex);
            }

            cachedMaterials = null;
        }

        // Synchronous version
        private void setMaterialTexture(StandardMaterialBase material, int fontPageIndex)
        {
            if (scene.GpuDevice == null)
                return;

            var gpuImage = gpuImages[fontPageIndex];
            if (gpuImage == null)
            {
                prepareFontPage(fontPageIndex, setMaterialTexture: false);
                gpuImage = gpuImages[fontPageIndex];
            }

            if (gpuImage != null)
            {
                material.DiffuseTexture = gpuImage;
            }
            else
            {
                Log.Warn?.Write(LogSource, $"Cannot prepare font page {fontPageIndex}.");
                material.DiffuseColor = Colors.Red.ToColor3();
            }

        }

        private void prepareFontPage(int fontPageIndex, bool setMaterialTexture)
        {
            if (gpuImages[fontPageIndex] != null || scene.GpuDevice is null)
                return;

            bitmapFont.CustomBitmapLoader = this.bitmapLoader;
            bitmapFont.CustomMipMapBitmapProvider = this.CustomMipMapBitmapProvider;
            bitmapFont.BitmapIO = this.bitmapIO ?? scene.GpuDevice.DefaultBitmapIO;

            var gpuImage = bitmapFont.GetFontPageGpuImage(fontPageIndex, scene.GpuDevice, CacheFontGpuImages);
            gpuImages[fontPageIndex] = gpuImage;
        }

        // Async version
        private async Task prepareFontPageAsync(int fontPageIndex, bool setMaterialTexture = true)
        {
            if (gpuImages[fontPageIndex] != null || scene.GpuDevice is null)
                return;

            bitmapFont.CustomBitmapLoader = this.bitmapLoader;
            bitmapFont.CustomMipMapBitmapProvider = this.CustomMipMapBitmapProvider;
            bitmapFont.BitmapIO = this.bitmapIO ?? scene.GpuDevice.DefaultBitmapIO;

            var gpuImage = await bitmapFont.GetFontPageGpuImageAsync(fontPageIndex, scene.GpuDevice, CacheFontGpuImages);
            gpuImages[fontPageIndex] = gpuImage;
        }
        #endregion
    }
