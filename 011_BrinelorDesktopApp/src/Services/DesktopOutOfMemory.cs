using System;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Exception filter for work that can run out of memory: a memory failure (the runtime's own, or a
/// rejected resource budget anywhere in the inner chain) runs the caller's recovery and reports
/// the failure as one error line, and is then treated as handled. Any other exception is left to
/// the caller's next handler.
/// </summary>
internal static class DesktopOutOfMemory
{
    internal static bool TryRecover(Exception exception, Action recover, Action<string> report)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception is not (OutOfMemoryException or InsufficientMemoryException)
            && ResourceFailurePolicy.FindResourceFailure(exception) is null)
        {
            return false;
        }

        recover();
        report(exception.Message);
        return true;
    }
}
