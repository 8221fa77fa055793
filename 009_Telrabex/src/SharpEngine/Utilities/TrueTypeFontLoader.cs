using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Provides methods to load True-Type fonts from files and cache them by their font name.
/// </summary>
public class TrueTypeFontLoader
{
    private static readonly string ClassName = typeof(TrueTypeFontLoader).FullName;

    private readonly Dictionary<string, FontData> _fontFiles = new();

    /// <summary>
    /// Singleton instance of the TrueTypeFontLoader.
    /// </summary>
    public static readonly TrueTypeFontLoader Instance = new();


    /// <summary>
    /// The name of the font that is used by default when no font name is specified.
    /// </summary>
    public string DefaultFontName { get; set; }


    /// <summary>
    /// The name of the font that is used when the requested font is not loaded and a fallback font is allowed.
    /// </summary>
    public string FallbackFontName { get; set; }


    /// <summary>
    /// Loads a True-Type font file (a ".ttf" file) and store it under the specified fontName.
    /// If this fontName is already used, then the font file is not loaded again.
    /// </summary>
    /// <param name="fontFilePath">font file path</param>
    /// <param name="fontName">font name (cannot be null)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public void LoadFontFile(string fontFilePath, string fontName)
    {
        fontFilePath = FileUtils.FixDirectorySeparator(fontFilePath);

        if (!EnsureFontFilesDictionaryThreadSafeDataAndValidateAdding(fontName, fontFilePath))
            return; // font already loaded by other thread

        // Load font data for the specified font file
        using (var fileStream = System.IO.File.Open(fontFilePath, FileMode.Open))
        {
            var loadedPlatformFontFile = FontParser.LoadFontFile(fileStream, fontName);

            loadedPlatformFontFile.FilePath = fontFilePath;

            lock (this)
                _fontFiles[fontName] = loadedPlatformFontFile; // add FontData to the list
        }
    }


    /// <summary>
    /// Loads a True-Type font file (a ".ttf" file) from a stream and store it under the specified fontName.
    /// If this fontName is already used, then the font is not loaded again.
    /// </summary>
    /// <param name="fontFileStream">font file stream</param>
    /// <param name="fontName">font name (cannot be null)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public void LoadFontFile(Stream fontFileStream, string fontName)
    {
        if (!EnsureFontFilesDictionaryThreadSafeDataAndValidateAdding(fontName, null))
            return; // font already loaded by other thread

        // Load font data for the provided stream
        var loadedPlatformFontFile = FontParser.LoadFontFile(fontFileStream, fontName);

        lock (this)
            _fontFiles[fontName] = loadedPlatformFontFile; // add FontData to the list
    }


    /// <summary>
    /// Loads a True-Type font file (a ".ttf" file) and store it under the specified fontName.
    /// If this fontName is already used, then the font file is not loaded again.
    /// The font file is loaded on a background thread.
    /// </summary>
    /// <param name="fontFilePath">font file path</param>
    /// <param name="fontName">font name (cannot be null)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public async Task LoadFontFileAsync(string fontFilePath, string fontName)
    {
        if (!EnsureFontFilesDictionaryThreadSafeDataAndValidateAdding(fontName, fontFilePath))
            return; // font already loaded by other thread

        // Load font data for the specified font file
        await Task.Run(() => LoadFontFile(fontFilePath, fontName));
    }


    /// <summary>
    /// Loads a True-Type font file (a ".ttf" file) from a stream and store it under the specified fontName.
    /// If this fontName is already used, then the font is not loaded again.
    /// The font is loaded on a background thread.
    /// </summary>
    /// <param name="fontFileStream">font file stream</param>
    /// <param name="fontName">font name (cannot be null)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public async Task LoadFontFileAsync(Stream fontFileStream, string fontName)
    {
        if (!EnsureFontFilesDictionaryThreadSafeDataAndValidateAdding(fontName, null))
            return; // font already loaded by other thread

        // Load font data for the provided stream
        await Task.Run(() => LoadFontFile(fontFileStream, fontName));
    }

    /// <summary>
    /// Returns true if a font with the specified name is already loaded
    /// </summary>
    /// <param name="fontName">font name</param>
    /// <returns>true if a font with the specified name is already loaded</returns>
    public bool IsFontLoaded(string fontName)
    {
        bool result;

        lock (this)
            result = _fontFiles.ContainsKey(fontName);

        return result;
    }


    internal FontData FindFont(string fontName, bool allowFallbackFont, bool fallbackToDefaultFontIfFontNameIsNull = true)
    {
        if (string.IsNullOrEmpty(fontName) && fallbackToDefaultFontIfFontNameIsNull)
        {
            fontName = DefaultFontName; // can be null

            if (fontName == null)
                throw new ArgumentException($"Cannot use text without fontName - either set fontName to a non-null value or register a default font with TrueTypeFontLoader.Instance.LoadFontFile({nameof(allowFallbackFont)}) method.");
        }
        else
        {
            ArgumentNullException.ThrowIfNull(fontName);
        }

        FontData platformFont;

        lock (this)
            _fontFiles.TryGetValue(fontName, out platformFont);

        if (platformFont != null)
            return platformFont;

        if (allowFallbackFont && FallbackFontName != null)
        {
            if (_fontFiles.TryGetValue(FallbackFontName, out platformFont))
                return platformFont;
        }

        throw new ArgumentException("A font name " + fontName + " is not loaded as font file. Use TrueTypeFontLoader.Instance.LoadFontFile(fontFilePath, fontName) or other load method (LoadFontFileAsync, LoadFontFileFromAssets) to register fontNames for loaded fonts.");
    }


    private bool EnsureFontFilesDictionaryThreadSafeDataAndValidateAdding(string fontName, string fontFilePath)
    {
        if (string.IsNullOrEmpty(fontName))
            throw new ArgumentNullException(nameof(fontName));


        int currentFontsCount;

        lock (this)
        {
            currentFontsCount = _fontFiles.Count;
            _fontFiles.TryGetValue(fontName, out FontData existingFontFile);

            if (existingFontFile != null)
            {
                if (fontFilePath != null)
                {
                    // Check if we are trying to reload existing font file with different file path
                    var newFontFilePath = FileUtils.FixDirectorySeparator(fontFilePath);

                    if (existingFontFile.FilePath != null && existingFontFile.FilePath != newFontFilePath)
                        throw new ArgumentException(
                            $"Trying to load different font file with the same fontName ({fontName}) when FontFileLoader.UseCache = true. You need to use different font names or disable FontFileLoader.UseCache. Existing font file path: {existingFontFile.FilePath}, new font file path: {fontFilePath}");
                }


                // Font with specified name is already loaded
                return false; // font already loaded
            }
        }

        if (currentFontsCount == 0)
        {
            // This is the first font - we will set it as default and as fallback font to avoid some exception later
            if (DefaultFontName == null)
                DefaultFontName = fontName;

            if (FallbackFontName == null)
                FallbackFontName = fontName;
        }

        return true;
    }
}
