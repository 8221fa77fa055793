/*
 * Routes a log entry to the matching Trace method: Warn goes to TraceWarning, Error and Fatal go
 * to TraceError, None is dropped, and every other level is informational.
 */
using System.Diagnostics;
using Telrabex.SharpEngine.Common;


internal static class TraceLogger
{
    public static void WriteLog(LogLevels logLevel, string text)
    {
        switch (logLevel)
        {
            case LogLevels.Warn: Trace.TraceWarning(text); break;
            case LogLevels.None: break;
            case LogLevels.Error:
            case LogLevels.Fatal: Trace.TraceError(text); break;
            default: Trace.TraceInformation(text); break;
        }
    }
}
