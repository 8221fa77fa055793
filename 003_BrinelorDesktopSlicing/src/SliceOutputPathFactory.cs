using System.IO;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Names the G-code file of a new slice. Each slice gets its own folder under the ready-artifact
/// root, the top-level folders that SlicingStorageRetention.ReadyPolicy prunes; LocalSlicingService
/// keeps the jobs of outputs under that root in its own slice-jobs folder.
/// </summary>
public sealed class SliceOutputPathFactory
{
    private readonly string _readyDirectory;

    public SliceOutputPathFactory() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Brinelor Desktop Global", "artifacts", "ready"))
    {
    }

    public SliceOutputPathFactory(string readyDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(readyDirectory);
        _readyDirectory = Path.GetFullPath(readyDirectory);
    }

    /// <summary>
    /// The file is named model[-plate]-printer-material.gcode; blank parts are left out.
    /// </summary>
    public string Create(string modelName, string printerName, string? plateName, string materialName)
    {
        Directory.CreateDirectory(_readyDirectory);
        // Cleanup is scheduled before the new folder exists, as for slice jobs.
        SlicingStorageRetention.ScheduleCleanup(_readyDirectory, SlicingStorageRetention.ReadyPolicy);
        var directory = Path.Combine(_readyDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var name = string.Join("-", new[] { GetEffectiveTaskName(modelName), plateName, printerName, materialName }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => PortableFileName.Stem(part!, "item", 80)));
        return Path.Combine(directory, PortableFileName.FileName(name, ".gcode", "model"));
    }

    /// <summary>
    /// The file name without its extension; backslashes count as separators on every platform.
    /// A blank value gives an empty name.
    /// </summary>
    public static string GetModelName(string? pathOrName) =>
        Path.GetFileNameWithoutExtension(pathOrName?.Replace('\\', '/')) ?? string.Empty;

    /// <summary>
    /// The model name as a portable file stem, "model" when there is none.
    /// </summary>
    public static string GetEffectiveTaskName(string? modelName) =>
        PortableFileName.Stem(GetModelName(modelName), "model", 80);
}
