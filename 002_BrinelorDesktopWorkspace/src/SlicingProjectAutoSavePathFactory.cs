/*
 * Builds a path for an auto-saved .3mf slicing project in a fixed projects directory. The file
 * name combines a name stem taken from the model path with the local time to the second. Numeric
 * suffixes starting at 2 are added until the name is not taken by an existing file.
 */
using System.IO;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Workspace;

public sealed class SlicingProjectAutoSavePathFactory
{
    private readonly string _projectsDirectory;
    private readonly TimeProvider _timeProvider;

    public SlicingProjectAutoSavePathFactory() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brinelor Desktop Global", "Projects"), TimeProvider.System)
    {
    }

    public SlicingProjectAutoSavePathFactory(string projectsDirectory, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsDirectory);
        _projectsDirectory = Path.GetFullPath(projectsDirectory);
        // The TimeProvider can be supplied so the timestamp is controllable; it defaults to the
        // system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string CreatePath(string? modelPathOrName)
    {
        // The directory is created on every call, so it can be deleted between calls.
        Directory.CreateDirectory(_projectsDirectory);
        // Backslashes become forward slashes so that Windows-style input is split into segments on
        // every platform; a null input stays null.
        var normalizedPath = modelPathOrName?.Replace('\\', '/');
        var modelName = PortableFileName.Stem(Path.GetFileNameWithoutExtension(normalizedPath), "SlicingProject", 80);
        var timestamp = _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss");
        var basePath = Path.Combine(_projectsDirectory, PortableFileName.FileName(modelName, $"-{timestamp}.3mf", "item"));
        var candidate = basePath;
        var index = 2;
        // For example, if the base name exists, "-2" is tried, then "-3", each inserted between
        // the timestamp and ".3mf".
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(_projectsDirectory, PortableFileName.FileName(modelName, $"-{timestamp}-{index}.3mf", "item"));
            index++;
        }

        return candidate;
    }
}
