namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>Starts an empty design; the view has already confirmed discarding unsaved changes.</summary>
    public Task CreateNewCadDesignAsync(CancellationToken cancellationToken = default) =>
        StartNewCadDesignAsync(true, cancellationToken);

    /// <summary>
    /// Imports a picked model into the design by its extension: STL and GLB from their bytes, 3MF
    /// from its file. Other formats are rejected. The stream is disposed.
    /// </summary>
    public async Task ImportCadModelFileAsync(string fileName, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(content);
        await using (content)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".stl":
                    await CadEditor.ImportStlAsync(fileName, await ReadAllBytesAsync(content, cancellationToken), cancellationToken);
                    break;
                case ".glb":
                    await CadEditor.ImportGlbAsync(fileName, await ReadAllBytesAsync(content, cancellationToken), cancellationToken);
                    break;
                case ".3mf" when content is FileStream file:
                    await CadEditor.ImportThreeMfAsync(file.Name, cancellationToken);
                    break;
                default:
                    throw new InvalidDataException("Unsupported model file: " + Path.GetFileName(fileName));
            }
        }
    }

    /// <summary>
    /// Exports the design in the format the extension names (STL, OBJ or GLB) into the stream,
    /// through a temporary file that is removed afterwards.
    /// </summary>
    public async Task ExportCadModelAsync(string extension, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var normalized = extension.ToLowerInvariant();
        var temporaryPath = Path.Combine(Path.GetTempPath(), $"brinelor-cad-export-{Guid.NewGuid():N}{normalized}");
        try
        {
            switch (normalized)
            {
                case ".stl":
                    await CadEditor.ExportStlAsync(temporaryPath, cancellationToken);
                    break;
                case ".obj":
                    await CadEditor.ExportObjAsync(temporaryPath, cancellationToken);
                    break;
                case ".glb":
                    await CadEditor.ExportGlbAsync(temporaryPath, cancellationToken);
                    break;
                default:
                    throw new InvalidDataException("Unsupported export format: " + extension);
            }

            await using var exported = File.OpenRead(temporaryPath);
            await exported.CopyToAsync(destination, cancellationToken);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    private static async Task<byte[]> ReadAllBytesAsync(Stream content, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
