using System;
using System.Diagnostics;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// ConditionalLogger class is used to conditionally log events that may use heavy CPU power (for example more complicated ObjectToString functions).<br />
/// This class is used in code for the following logging properties and methods:
/// Log.Trace.Write("log message");
/// Log.Debug.Write("log message");
/// Log.Info.Write("log message");
/// </summary>
/// <remarks>
/// Use of the [Conditional] attributes allows the compiler to REMOVE not just calls to the conditional methods, but the argument evaluations as well. This improves performance for non-FULL_LOGGING builds.
/// </remarks>
public class ConditionalLogger
{
    private readonly LogLevels _logLevel;

    /// <summary>
    /// ConditionalLogger constructor is used for conditional logging with other LogXX properties.
    /// </summary>
    /// <param name="logLevel"></param>
    public ConditionalLogger(LogLevels logLevel)
    {
        _logLevel = logLevel;
    }
        
    [Conditional("FULL_LOGGING")]
    public void Write(string message)
    {
        Log.WriteLog(_logLevel, null, 0, message, null, null);
    }

    [Conditional("FULL_LOGGING")]
    public void Write(string logArea, long objectId, string message)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, null, null);
    }
        

    [Conditional("FULL_LOGGING")]
    public void Write(string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, null, 0, message, propertyValues, null);
    }

    [Conditional("FULL_LOGGING")]
    public void Write(string logArea, string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, logArea, 0, message, propertyValues, null);
    }

    [Conditional("FULL_LOGGING")]
    public void Write(string logArea, long objectId, string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, propertyValues, null);
    }

    [Conditional("FULL_LOGGING")]
    public void Write(string logArea, long objectId, string message, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, null, exception);
    }

    [Conditional("FULL_LOGGING")]
    public void Write(string logArea, long objectId, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, objectId, exception.Message, null, exception);
    }
}
