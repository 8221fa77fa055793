using System;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// StandardLogger class can be used to conditionally log evnets with method that can be called even if the passed logLevel is not enabled.<br />
/// This class is used in code for the following logging properties and methods:
/// Log.Warn.Write("log message");
/// Log.Error.Write("log message");
/// Log.Fatal.Write("log message");
/// </summary>
public class StandardLogger
{
    private readonly LogLevels _logLevel;

    /// <summary>
    /// StandardLogger constructor is used for conditional logging with other LogXX properties.
    /// </summary>
    /// <param name="logLevel"></param>
    public StandardLogger(LogLevels logLevel)
    {
        _logLevel = logLevel;
    }
        
    public void Write(string message)
    {
        Log.WriteLog(_logLevel, null, 0, message, null, null);
    }

    public void Write(string logArea, long objectId, string message)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, null, null);
    }
        
    public void Write(string logArea, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, 0, exception.Message, null, exception);
    }

    public void Write(string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, null, 0, message, propertyValues, null);
    }

    public void Write(string logArea, string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, logArea, 0, message, propertyValues, null);
    }

    public void Write(string logArea, long objectId, string message, params object?[] propertyValues)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, propertyValues, null);
    }

    public void Write(string logArea, long objectId, string message, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, objectId, message, null, exception);
    }

    public void Write(string logArea, long objectId, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, objectId, exception.Message, null, exception);
    }

    public void Write(string logArea, string message, Exception exception)
    {
        Log.WriteLog(_logLevel, logArea, 0, message, null, exception);
    }
}
