/*
 * Logs a failed template rebuild as a trace error, naming the template and the exception. A null
 * error throws, and cancellations return without logging.
 */
using System.Diagnostics;

namespace Brinelor.Desktop.App.Services;

internal static class CadFailureDiagnostics
{
    internal static void ReportTemplateFailure(
        string template,
        Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        if (error is OperationCanceledException)
        {
            return;
        }

        Trace.TraceError(
            "CAD template rebuild failed; template={0}; stage=GenerateAndPrepare; {1}",
            template,
            error);
    }
}
