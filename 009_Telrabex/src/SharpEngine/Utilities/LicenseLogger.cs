/*
 * Sends license-related messages to the shared Log.WriteLog at LogLevels.License, with overloads
 * that pass null or zero for the area, object id, property values and exception they don't take.
 * Every method is marked Conditional, so calls to them, along with their argument expressions, are
 * dropped from callers compiled without LICENSE_LOGGING.
 */
using System;
using System.Diagnostics;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

public class LicenseLogger
{
    [Conditional("LICENSE_LOGGING")]
    public void Write(string message)
    {
        Log.WriteLog(LogLevels.License, null, 0, message, null, null);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string logArea, long objectId, string message)
    {
        Log.WriteLog(LogLevels.License, logArea, objectId, message, null, null);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string message, params object[] propertyValues)
    {
        // Called with no extra arguments, propertyValues arrives as an empty array rather than
        // null.
        Log.WriteLog(LogLevels.License, null, 0, message, propertyValues, null);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string logArea, string message, params object[] propertyValues)
    {
        Log.WriteLog(LogLevels.License, logArea, 0, message, propertyValues, null);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string logArea, long objectId, string message, params object[] propertyValues)
    {
        Log.WriteLog(LogLevels.License, logArea, objectId, message, propertyValues, null);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string logArea, long objectId, string message, Exception exception)
    {
        Log.WriteLog(LogLevels.License, logArea, objectId, message, null, exception);
    }

    [Conditional("LICENSE_LOGGING")]
    public void Write(string logArea, long objectId, Exception exception)
    {
        // The exception's own Message becomes the log text, so a null exception throws here.
        Log.WriteLog(LogLevels.License, logArea, objectId, exception.Message, null, exception);
    }
}
