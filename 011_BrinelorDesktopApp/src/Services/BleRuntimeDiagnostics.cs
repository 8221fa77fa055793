/*
 * Runs a one-off Bluetooth LE scan when the app is started with the diagnostic argument, and
 * writes a JSON summary of the result to the file named by an environment variable. The return
 * value tells the caller whether the diagnostic argument was present.
 */
using System.Text.Json;

namespace Brinelor.Desktop.App.Services;

public static class BleRuntimeDiagnostics
{
    private const string DiagnosticArgument = "--ble-scan-diagnostic";

    public static async Task<bool> TryRunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default)
    {
        // The match is exact and case-sensitive; without the argument the method returns false and
        // does nothing else.
        if (!arguments.Contains(DiagnosticArgument, StringComparer.Ordinal))
        {
            return false;
        }

        string? outputPath = Environment.GetEnvironmentVariable(
            "BRINELOR_DESKTOP_BLE_STATUS_FILE");
        // A missing, blank or relative path still returns true: the argument was seen, but nothing
        // is scanned or written.
        if (string.IsNullOrWhiteSpace(outputPath)
            || !Path.IsPathFullyQualified(outputPath))
        {
            return true;
        }

        object result;
        try
        {
            DesktopBlePeripheralScanner scanner = new();
            // The scan is limited to five seconds, and the potential-device count comes from
            // filtering the returned candidates.
            var scan = await scanner.ScanAsync(
                TimeSpan.FromSeconds(5),
                cancellationToken);
            result = new
            {
                supported = scan.IsSupported,
                available = scan.IsAdapterAvailable,
                candidateCount = scan.Candidates.Count,
                potentialBrinelorCount = scan.Candidates.Count(
                    candidate => candidate.IsPotentialBrinelor),
                message = scan.Message,
            };
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a report with zero counts and the
            // exception type name; cancellation propagates and no file is written.
            result = new
            {
                supported = OperatingSystem.IsWindows()
                    || OperatingSystem.IsMacOS(),
                available = false,
                candidateCount = 0,
                potentialBrinelorCount = 0,
                message = "BLE 诊断失败：" + exception.GetType().Name,
            };
        }

        string fullPath = Path.GetFullPath(outputPath);
        // Creates the parent folder if it is missing; a path with no parent directory, such as a
        // root, throws instead.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("BLE 诊断路径缺少目录。"));
        // Overwrites any existing file with indented JSON whose property names are the anonymous
        // members as written.
        await File.WriteAllTextAsync(
            fullPath,
            JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true,
            }),
            cancellationToken);
        return true;
    }
}
