using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Writes each legacy HTTP upload diagnostic to the application log (ThingsBoardPrinterAccessService
/// RecordUnbindAsync form): a failed upload as a warning, with sizes and durations only. Log write
/// failures never reach the upload.
/// </summary>
internal sealed class DesktopLegacyHttpUploadDiagnosticSink(DesktopApplicationLogService applicationLog)
    : ILegacyHttpUploadDiagnosticSink
{
    public void Report(LegacyHttpUploadDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        _ = WriteAsync(diagnostic);
    }

    private async Task WriteAsync(LegacyHttpUploadDiagnostic diagnostic)
    {
        static string Ms(TimeSpan? duration) =>
            duration?.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) ?? "none";
        try
        {
            await applicationLog.WriteAsync(
                    diagnostic.Succeeded ? "Information" : "Warning",
                    "LegacyHttpUpload",
                    $"machine={diagnostic.MachineType};mode={diagnostic.UploadMode};bytes={diagnostic.Bytes};" +
                        $"requestBodyMs={Ms(diagnostic.RequestBodyDuration)};responseMs={Ms(diagnostic.ResponseDuration)};" +
                        $"totalMs={Ms(diagnostic.TotalDuration)};succeeded={diagnostic.Succeeded};error={diagnostic.ErrorType ?? "none"}")
                .ConfigureAwait(false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
