/*
 * Writes startup progress to a file named on the command line. Initialize reads that path from the
 * arguments once, and each later Report call overwrites the file with "percent|stage". Report does
 * nothing until a path is found.
 */
using System.IO;

namespace Brinelor.Desktop.App.Services;

internal static class StartupProgressReporter
{
    private static string? s_progressPath;

    internal static void Initialize(IReadOnlyList<string> arguments)
    {
        // Stops one short of the end, so a trailing switch with no value is ignored. The first
        // match wins.
        for (var index = 0; index + 1 < arguments.Count; index++)
        {
            if (string.Equals(
                arguments[index],
                "--startup-progress-file",
                StringComparison.OrdinalIgnoreCase))
            {
                s_progressPath = Path.GetFullPath(arguments[index + 1]);
                return;
            }
        }
    }

    internal static void Report(int percent, string stage)
    {
        if (string.IsNullOrWhiteSpace(s_progressPath))
        {
            return;
        }

        // File and path errors are swallowed, so a failed write never interrupts startup.
        try
        {
            // Drops control characters and keeps at most 160, so the stage text stays on one line.
            var safeStage = new string(stage
                .Where(character => !char.IsControl(character))
                .Take(160)
                .ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(s_progressPath)!);
            // Report(130, "Loading") writes "100|Loading", because the percent is clamped to the
            // range 0–100.
            File.WriteAllText(
                s_progressPath,
                $"{Math.Clamp(percent, 0, 100).ToString(System.Globalization.CultureInfo.InvariantCulture)}|{safeStage}");
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException or
                                          ArgumentException or
                                          NotSupportedException)
        {
        }
    }
}
