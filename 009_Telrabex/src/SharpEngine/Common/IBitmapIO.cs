using System.Text.Json.Serialization;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// IBitmapIO interface defines methods that bitmap IO classes must implement.
/// </summary>
public interface IBitmapIO
{
    /// <summary>
    /// FileNotFoundResolver delegate that is used to get a full file name if the file is not found in the current folder.
    /// </summary>
    public Func<string, string> FileNotFoundResolver { get; set; }

    /// <summary>
    /// FileStreamResolver can be used to provide a stream based of file name.
    /// If the returned stream is null the BitmapIO will try to open a file with specified file name
    /// </summary>
    public Func<string, Stream?> FileStreamResolver { get; set; }

    /// <summary>
    /// Gets or sets a value that specifies whether a bitmap with an unsupported format is converted to a supported format.
    /// </summary>
    [Obsolete("ConvertToSupportedFormat is obsolete. Please use the ConvertToSupportedFormat property in the BitmapLoadOptions structure that can be passed to the LoadBitmap method.")]
    public bool ConvertToSupportedFormat { get; set; }

    /// <summary>
    /// Determines whether saving or loading of a specified file format is supported.
    /// </summary>
    /// <param name="fileExtension">File extension with '.' prefix like '.bmp', '.dds', '.png', ...</param>
    bool IsFileFormatImportSupported(string fileExtension);
    /// <summary>
    /// Export counterpart of IsFileFormatImportSupported, which shares the summary above. Pass the
    /// extension with its leading dot, for example ".png" and not "png". Check this before calling
    /// SaveBitmap, and check IsStreamSupported before using the stream overloads of LoadBitmap and
    /// SaveBitmap.
    /// </summary>
    bool IsFileFormatExportSupported(string fileExtension);

    /// <summary>
    /// Determines whether file IO from streams is supported.
    /// </summary>
    bool IsStreamSupported();

    /// <summary>
    /// Loads the bitmap from the specified file.
    /// </summary>
    /// <param name="fileName">File path</param>
    /// <param name="options">Optional BitmapLoadOptions</param>
    RawImageData LoadBitmap(string fileName, BitmapLoadOptions? options = null);

    /// <summary>
    /// Loads the bitmap from the specified file stream.
    /// </summary>
    /// <param name="fileStream">Stream of the file</param>
    /// <param name="fileExtension">File extension with '.' prefix like '.bmp', '.dds', '.png', ...</param>
    /// <param name="options">Optional BitmapLoadOptions</param>
    RawImageData LoadBitmap(Stream fileStream, string fileExtension, BitmapLoadOptions? options = null);
    
    /// <summary>
    /// Saves the bitmap to the file.
    /// </summary>
    /// <param name="imageData">bitmap data to store</param>
    /// <param name="fileName">Destination file path</param>
    void SaveBitmap(RawImageData imageData, string fileName);
    
    /// <summary>
    /// Saves the bitmap to the file stream.
    /// </summary>
    /// <param name="imageData">bitmap data to store</param>
    /// <param name="fileStream">file stream</param>
    /// <param name="fileExtension">File extension with '.' prefix like '.bmp', '.dds', '.png', ...</param>
    void SaveBitmap(RawImageData imageData, Stream fileStream, string fileExtension);
}
