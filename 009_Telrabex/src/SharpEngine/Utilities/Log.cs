using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Console = System.Console;

#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0429 // Unreachable expression code detected

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Log class for logging SharpEngine and Vulkan messages.
/// </summary>
public static class Log
{
    /// <summary>
    /// Log level than must be set to at least this level (non-zero) to activate logging in code.
    /// </summary>
    public const LogLevels MinUsedLogLevel = LogLevels.Warn;
        
        
    #region Public properties
    private static bool _isEnabled; // set in UpdateIsEnabled method
        
    /// <summary>
    /// Gets a property indicating whether the logger is in any way enabled.
    /// </summary>
    public static bool IsEnabled
    {
        get => _isEnabled;
        private set => _isEnabled = value;
    }

    /// <summary>
    /// When WriteSimplifiedLogMessage is set to true, log messages will not contain any helpful information but only the passed message from the user.<br />
    /// Default value is false.
    /// </summary>
    public static bool WriteSimplifiedLogMessage
    {
        get => _writeSimplifiedLogMessage;
        set => _writeSimplifiedLogMessage = value;
    }
    private static bool _writeSimplifiedLogMessage = false;

    /// <summary>
    /// Property is used to decide if log messages will contain information about the private memory size and the difference between the current and the previous log message.<br />
    /// Default value is false.
    /// </summary>
    public static bool WriteProcessPrivateMemorySize
    {
        get => _writeProcessPrivateMemorySize;
        set => _writeProcessPrivateMemorySize = value;
    }
    private static bool _writeProcessPrivateMemorySize = false!;

    public static bool IsLoggingVulkanExtensionNames = false;

    /// <summary>
    /// Property can be set to true to start logging the process time in total milliseconds instead of HH:mm:sss.ffff in log message.
    /// </summary>
    public static bool WriteProcessTimeInTotalMilliseconds = true;

    /// <summary>
    /// Property that can be set to a non empty string to only log log messages that are issues by that LogArea or start with this string (if string ends with '*')
    /// </summary>
    public static string? LogAreaFilter
    {
        get => _logAreaFilter;
        set
        {
            _logAreaFilter = value;

            if (value != null)
            {
                _isLogAreaFilterStartWith = value.EndsWith('*');
                _logAreaFilterWithoutStar = _isLogAreaFilterStartWith ? value?.Substring(0, value.Length - 1) : null;
            }
        }
    }

    private static string? _logAreaFilter;
    private static bool _isLogAreaFilterStartWith;
    private static string? _logAreaFilterWithoutStar;

    /// <summary>
    /// Gets/sets the minimum log level that will be logged.
    /// </summary>
    public static LogLevels LogLevel
    {
        get => _logLevel;
        set
        {
            _logLevel = value;
            UpdateIsEnabled();
        }
    }

    private static LogLevels _logLevel = LogLevels.Warn;


    /// <summary>
    /// Gets/sets the minimum log level that will cause debugger break.
    /// </summary>
    public static LogLevels DebuggerBreakLogLevel
    {
        get => _debuggerBreakLogLevel;
        set
        {
            _debuggerBreakLogLevel = value;
            UpdateIsEnabled();
        }
    }

    private static LogLevels _debuggerBreakLogLevel = LogLevels.None;

    public static bool IsLoggingToDebugOutput
    {
        get => _isLoggingToDebugOutput;
        set
        {
            _isLoggingToDebugOutput = value;
            UpdateIsEnabled();
        }
    }
    private static bool _isLoggingToDebugOutput;

    public static bool IsLoggingToConsole
    {
        get => _isLoggingToConsole;
        set
        {
            _isLoggingToConsole = value;
            UpdateIsEnabled();
        }
    }
    private static bool _isLoggingToConsole;

    public static bool IsLoggingToDiagnosticsTrace
    {
        get => _isLoggingToDiagnosticsTrace;
        set
        {
            _isLoggingToDiagnosticsTrace = value;
            UpdateIsEnabled();
        }
    }
    private static bool _isLoggingToDiagnosticsTrace;

    public static bool IsLoggingToMemoryLogString
    {
        get => _isLoggingToMemoryLogString;
        set
        {
            _isLoggingToMemoryLogString = value;
            UpdateIsEnabled();

            if (value)
            {
                _memoryLogStringBuilder ??= new StringBuilder();
            }
            else
            {
                _memoryLogStringBuilder = null;
            }
        }
    }
    private static bool _isLoggingToMemoryLogString;

    /// <summary>
    /// Gets a string builder with all messages that were logged since IsLoggingToMemoryLogString was set to true.
    /// To clear this string builder call ClearMemoryLogString method.
    /// </summary>
    public static string GetMemoryLogString()
    {
        if (_memoryLogStringBuilder == null)
            throw new InvalidOperationException(@"Trying to get MemoryLogString but IsLoggingToMemoryLogString is set to false. Please set IsLoggingToMemoryLogString to true to enable logging to memory string.");

        return _memoryLogStringBuilder.ToString();
    }

    /// <summary>
    /// Clears a string builder that was set to with IsLoggingToMemoryLogString
    /// </summary>
    public static void ClearMemoryLogString()
    {
        _memoryLogStringBuilder?.Clear();
    }
    private static StringBuilder? _memoryLogStringBuilder;

    private static List<Action<LogLevels, string>>? _logCallback;
    private static List<Action<LogLevels, string, long, string>>? _logLogCallbackList;

    /// <summary>
    /// Gets/sets the file name where the log will be stored.
    /// </summary>
    public static string? LogFileName
    {
        get => _logFileName;
        set
        {
            _logFileName = value;
            UpdateIsEnabled();
        }
    }
    private static string? _logFileName;

    #region Trace, debug and info logging properties
    /// <summary>
    /// Gets a property indicating whether the Trace log messages are enabled.
    /// </summary>
    public static bool IsTrace => false;

    /// <summary>
    /// Gets a property indicating whether the Debug log messages are enabled.
    /// </summary>
    public static bool IsDebug => false;

    /// <summary>
    /// Gets a property indicating whether the Info log messages are enabled.
    /// </summary>
    public static bool IsInfo => false;

    /// <summary>
    /// Property is used to conditionally log "Trace" level messages with the Log.Trace.Write method.<br />
    /// Using code is exptected like this:
    /// <code>
    /// if (Log.IsTrace)
    ///    Log.Trace.Write("log message");
    /// </code>
    /// </summary>
    public static ConditionalLogger Trace => null!;

    /// <summary>
    /// Property is used to conditionally log "Debug" level messages with the Log.Debug.Write method.<br />
    /// Using code is exptected like this:
    /// <code>
    /// if (Log.IsDebug)
    ///    Log.Debug.Write("log message");
    /// </code>
    /// </summary>
    public static ConditionalLogger Debug => null!;

    /// <summary>
    /// Property is used to conditionally log "Info" level messages with the Log.Info.Write method like this:<br />
    /// <code>
    /// if (Log.IsInfo)
    ///    Log.Info.Write("log message");
    ///
    /// </code>
    /// </summary>
    public static ConditionalLogger Info => null!;
    #endregion

    #region Warn, Error and Fatal logging properties
    /// <summary>
    /// Gets a property indicating whether the Warn log messages are enabled.
    /// </summary>
    public static bool IsWarn
    {
        get => _isWarn;
        private set => _isWarn = value; // set in UpdateIsEnabled method
    }
    private static bool _isWarn;

    /// <summary>
    /// Gets a property indicating whether the Error log messages are enabled.
    /// </summary>
    public static bool IsError
    {
        get => _isError; // set in UpdateIsEnabled method
        private set => _isError = value;
    }
    private static bool _isError;
    
    /// <summary>
    /// Gets a property indicating whether the Fatal log messages are enabled.
    /// </summary>
    public static bool IsFatal
    {
        get => _isFatal; // set in UpdateIsEnabled method
        private set => _isFatal = value;
    }
    private static bool _isFatal;

    /// <summary>
    /// Property is used to conditionally log "Warn" level messages with the Log.Warn.Write method.<br />
    /// Using code is exptected like this:
    /// <code>
    /// if (Log.IsWarn)
    ///    Log.Warn.Write("log message");
    /// </code>
    /// </summary>
    public static StandardLogger? Warn => IsWarn ? _warnLogger : null;

    /// <summary>
    /// Property is used to conditionally log "Error" level messages with the Log.Error.Write method.<br />
    /// Using code is exptected like this:
    /// <code>
    /// if (Log.IsError)
    ///    Log.Error.Write("log message");
    /// </code>
    /// </summary>
    public static StandardLogger Error => _errorLogger;

    /// <summary>
    /// Property is used to conditionally log "Fatal" level messages and throw exceptions with the Log.Fatal.Write method.<br />
    /// Using code is exptected like this:
    /// <code>
    /// if (Log.IsFatal)
    ///    Log.Fatal.Write("log message");
    /// </code>
    /// </summary>
    public static StandardLogger Fatal => _fatalLogger;
    #endregion    

    /// <summary>
    /// Property for license related log messages.
    /// </summary>
    public static LicenseLogger License => null!;
        
    #endregion
        
    #region Standard loggers
    private static readonly StandardLogger _warnLogger = new StandardLogger(LogLevels.Warn);
    private static readonly StandardLogger _errorLogger = new StandardLogger(LogLevels.Error);
    private static readonly StandardLogger _fatalLogger  = new StandardLogger(LogLevels.Fatal);
    #endregion
        
    #region Private fields
    private static readonly Stopwatch _processStopwatch = new Stopwatch();

    private static int    _frameNumber  = 0;
    private static string _currentFrame = @"";

    // the following fields can be set / changed using the Log.LogSingleFrame method
    private static int       _specialLogFrameNumber   = int.MinValue;
    private static LogLevels _specialLogFrameLogLevel = LogLevels.None;

    // Used to buffer log messages in thread local storage.
    // Avoids per-call StringBuilder allocation.
    private static readonly ThreadLocal<StringBuilder> _threadLocalStringBuilder = new ThreadLocal<StringBuilder>(() => new StringBuilder(256));

    // Previous process PrivateMemorySize used to capture the difference
    private static long _previousPrivateMemorySize;

    // Process object - it is refreshed when WriteProcessPrivateMemorySize is set to true and new log message is written
    private static readonly Process _currentProcess;

    private static readonly object _lock = new object();
    #endregion

    #region Constructor
    static Log()
    {
        ResetTime();

        var allLogLevels = Enum.GetValues<LogLevels>();

        _logLevelStrings = new string[(int)allLogLevels.Max() + 1];
        foreach (var logLevel in allLogLevels)
            _logLevelStrings[(int)logLevel] = logLevel.ToString().ToUpper();

        UpdateIsEnabled();
            
        _currentProcess = Process.GetCurrentProcess();
    }
    #endregion

    #region IsLogLevelEnabled
    /// <summary>
    /// Helper method that should be used when logging with calculating some extra property values that would otherwise use CPU power (for example some 3D object algorithms, string conversions, etc...).<br />
    /// To use this method, wrap the call to LogXX method inside the if (IsLogLevelEnabled(logLevel)) like this:
    /// <code>
    /// if (Log.IsLogLevelEnabled(LogLevels.Error))
    ///    Log.Error.Write($"object info: {(item as Cube).CubeSize.LengthSquared()}");
    /// </code>
    /// </summary>
    /// <param name="logLevel"></param>
    /// <returns>true when specified log level is enabled</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsLogLevelEnabled(LogLevels logLevel)
    {
        return LogLevel != LogLevels.None && (int)LogLevel <= (int)logLevel;
    }
    /// <summary>
    /// Sets frame number.<br />
    /// This method also must be called before frame is drawn (before some methods are called).
    /// </summary>
    public static void SetFrameNumber(int frame)
    {
        lock (_lock)
        {
            _frameNumber  = frame;
            _currentFrame = _frameNumber.ToString();

            // Reset LogLevel for any frames after _specialLogFrameNumber is set with small delay
            // So we wait for 1 frame before we reset the LogLevel
            if (_specialLogFrameLogLevel != LogLevels.None)
            {
                if (_specialLogFrameNumber == _frameNumber)
                {
                    LogLevel = _specialLogFrameLogLevel;
                }
                else if (_specialLogFrameNumber + 1 == _frameNumber)
                {
                    LogLevel = LogLevels.None;
                }
            }
        }
    }

    /// <summary>
    /// This method can be used to set log level only for the specified frame.<br />
    /// This is useful when you want to log only a single frame.
    /// </summary>
    public static void LogSingleFrame(int frameNumber, LogLevels logLevel)
    {
        _specialLogFrameNumber = frameNumber;
        _specialLogFrameLogLevel = logLevel;
    }
    #endregion
        
    #region AddLogListener and RemoveLogListener
    /// <summary>
    /// Adds log handler that will be called for any log message written with SharpEngine classes.Log class.
    /// </summary>
    public static void AddLogListener(Action<LogLevels, string> logCallbackAction)
    {
        lock(_lock)
        {
            _logCallback ??= new List<Action<LogLevels, string>>();

            if (!_logCallback.Contains(logCallbackAction))
                _logCallback.Add(logCallbackAction);
        }

        UpdateIsEnabled();
    }

    /// <summary>
    /// Adds log handler that will be called for any log message written with SharpEngine classes.Log class.
    /// </summary>
    public static void AddLogListener(Action<LogLevels, string, long, string> logCallbackAction)
    {
        lock (_lock)
        {
            _logLogCallbackList ??= new List<Action<LogLevels, string, long, string>>();

            if (!_logLogCallbackList.Contains(logCallbackAction))
                _logLogCallbackList.Add(logCallbackAction);
        }

        UpdateIsEnabled();
    }

    /// <summary>
    /// Removes log listener that was added by calling AddLogListener method.
    /// </summary>
    public static void RemoveLogListener(Action<LogLevels, string, long, string> logCallbackAction)
    {
        if (_logLogCallbackList == null)
            return;

        lock (_lock)
        {
            _logLogCallbackList.Remove(logCallbackAction);

            if (_logLogCallbackList.Count == 0)
                _logLogCallbackList = null;
        }

        UpdateIsEnabled();
    }

    /// <summary>
    /// Removes log listener that was added by calling AddLogListener method.
    /// </summary>
    public static void RemoveLogListener(Action<LogLevels, string> logCallbackAction)
    {
        if (_logCallback == null)
            return;

        lock (_lock)
        {
            _logCallback.Remove(logCallbackAction);

            if (_logCallback.Count == 0)
                _logCallback = null;
        }

        UpdateIsEnabled();
    }

    /// <summary>
    /// Method removes all log listeners that were added by calling AddLogListener method.
    /// </summary>
    public static void RemoveAllLogListeners()
    {
        if (_logCallback == null && _logLogCallbackList == null)
            return;

        lock (_lock)
        {
            _logCallback = null;
            _logLogCallbackList = null;
        }
    }
        
    /// <summary>
    /// Method restarts the stopwatch
    /// This is used internally to time clear the rendering time values.
    /// </summary>
    public static void ResetTime()
    {
        _processStopwatch.Restart();
    }
    #endregion

    /// <summary>
    /// Method called when by any change the Log.IsEnabled proeprty value could be changed
    /// </summary>
    static void UpdateIsEnabled()
    {
        LogLevels logLevel;

        if (
            !string.IsNullOrEmpty(_logFileName) ||
            (_logCallback      != null && _logCallback.Count      > 0) ||
            (_logLogCallbackList != null && _logLogCallbackList.Count > 0) ||
            (_debuggerBreakLogLevel != LogLevels.None) ||
            _isLoggingToDebugOutput ||
            _isLoggingToConsole ||
            _isLoggingToDiagnosticsTrace ||
            _isLoggingToMemoryLogString)
        {
            logLevel = LogLevel;

            if (_debuggerBreakLogLevel != 0 && _debuggerBreakLogLevel < logLevel)
                logLevel = _debuggerBreakLogLevel;

            IsEnabled = logLevel != LogLevels.None;
        }
        else
        {
            logLevel = LogLevels.None;
            IsEnabled = false;
        }

        IsWarn  = (logLevel != LogLevels.None) && ((int)logLevel <= (int)LogLevels.Warn);
        IsError = (logLevel != LogLevels.None) && ((int)logLevel <= (int)LogLevels.Error);
        IsFatal = (logLevel != LogLevels.None) && ((int)logLevel <= (int)LogLevels.Fatal);
    }

    internal static bool IsWarningActionLevelEnabled(EngineRuntimeOptions.WarningActionLevel warningActionLevel)
    {
        var logLevel = ConvertWarningActionLevel(warningActionLevel);
        return IsLogLevelEnabled(logLevel);
    }

            
    internal static void WriteWarningActionLog(EngineRuntimeOptions.WarningActionLevel warningActionLevel, string logArea, long objectId, string message)
    {
        var logLevel = ConvertWarningActionLevel(warningActionLevel);

        if (LogLevel != LogLevels.None && LogLevel <= logLevel)
            WriteLog(logLevel, logArea, objectId, message);
    }

    internal static LogLevels ConvertWarningActionLevel(EngineRuntimeOptions.WarningActionLevel warningActionLevel)
    {
        LogLevels logLevel;
                
        switch (warningActionLevel)
        {
            case EngineRuntimeOptions.WarningActionLevel.LogInfo:
                logLevel = LogLevels.Info;
                break;
            case EngineRuntimeOptions.WarningActionLevel.LogWarning:
                logLevel = LogLevels.Warn;
                break;
            case EngineRuntimeOptions.WarningActionLevel.LogError:
                logLevel = LogLevels.Error;
                break;
            case EngineRuntimeOptions.WarningActionLevel.ThrowException:
                logLevel = LogLevels.Fatal;
                break;
            case EngineRuntimeOptions.WarningActionLevel.NoAction:
                logLevel = LogLevels.None;
                break;
            default:
                logLevel = LogLevels.None;
                break;
        }

        return logLevel;
    }

    #region LogResult, LogInfoResult, LogResultOnError, LogAndCheckResult, LogInfoAndCheckResult

    /// <summary>
    /// LogResult method logs the result value and returns the passed result value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Result LogResult(this Result result, string logArea, [CallerArgumentExpression(nameof(result))] string vulkanMethodName = "")
    {
        return result;
    }

    /// <summary>
    /// LogInfoResult method logs the result value to info log and returns the passed result value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Result LogInfoResult(this Result result, string logArea, string vulkanMethodName)
    {
        return result;
    }

    /// <summary>
    /// LogResultOnError method checks the result value and if it is not "Result.Success" a new VulkanException is thrown.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void LogResultOnError(this Result result, string logArea, string vulkanMethodName)
    {
        if (result == Result.Success)
            return;

        throw new VulkanException(result, vulkanMethodName + @" on error");
    }

    /// <summary>
    /// LogAndCheckResult methods logs the result value and if it is not "Result.Success" a new VulkanException is thrown.<br />
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void LogAndCheckResult(this Result result, string logArea, [CallerArgumentExpression(nameof(result))] string vulkanMethodName = "")
    {
        if (result != Result.Success)
            throw new VulkanException(result, vulkanMethodName + @" returned an error");
    }

    /// <summary>
    /// LogInfoAndCheckResult methods logs the result value to info log and if it is not "Result.Success" a new VulkanException is thrown.<br />
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void LogInfoAndCheckResult(this Result result, string logArea, [CallerArgumentExpression(nameof(result))] string vulkanMethodName = "")
    {
        if (result != Result.Success)
            throw new VulkanException(result, vulkanMethodName + " returned an error");
    }

    #endregion

    /// <summary>
    /// Method writes the message to all added logging destinations.
    /// This method supports smaller memory allocations by using preallocated thread_local StringBuilder to prepare log messages.
    /// </summary>
    /// <param name="logLevel">Used log level</param>
    /// <param name="logArea">Log area: SceneNodes, Materials, etc - this is used with Log.LogAreaFilter to mark only messages in which this logArea is used</param>
    /// <param name="objectId">Object ID - can be used to identify concrete object</param>
    /// <param name="message">Message string that supports formatting strings with curly brackets</param>
    /// <param name="exception">Specify exception if one was captured</param>
    /// <param name="propertyValues">Variable property values is created only when curly brackets are used</param>
    /// <exception cref="SharpEngineException">Throws an exception when logLevel is set to Log.LogLevels.Fatal</exception>
    public static void WriteLog(LogLevels logLevel, string? logArea, long objectId, string message, object?[]? propertyValues = null, Exception? exception = null)
    {
        if (IsEnabled)
        {
            if (!_isApplicationInfoLoggedAlready)
                OutputAppInfo();

            var writeTotalMs    = WriteProcessTimeInTotalMilliseconds;
            var totalMs         = _processStopwatch.Elapsed.TotalMilliseconds;

            // Filter log messages by logArea or from all messages start with part of the text from "LogAreaFilter string (if LogAreaFilter ends with '*')
            if (_logAreaFilter != null 
                && logArea != null 
                && logLevel != LogLevels.Fatal 
                && (int)logLevel < (int)LogLevels.Warn)
            {
                if (_isLogAreaFilterStartWith)
                {
                    if (!logArea.StartsWith(_logAreaFilterWithoutStar!))
                        return;

                }
                else
                {
                    if (logArea != _logAreaFilter)
                        return;
                }
            }

            var sb = _threadLocalStringBuilder.Value!;

            if (WriteSimplifiedLogMessage)
            {
                WriteCurrentPrivateMemory(sb, ' ');

                if (objectId > 0)
                    sb.Append('[').Append(objectId).Append("] ");
            }
            else
            {
                sb.Append(_currentFrame).Append('|');

                if (writeTotalMs)
                    sb.Append(totalMs.ToString("#,##0.0000", CultureInfo.InvariantCulture));
                else
                    WriteTimeFormat(sb, totalMs);

                sb.Append('|');
                sb.Append(Environment.CurrentManagedThreadId);
                sb.Append('|');


                WriteCurrentPrivateMemory(sb, '|');

                var logLevelIndex = (int)logLevel;
                if (logLevelIndex >= 0 && logLevelIndex < _logLevelStrings.Length)
                    sb.Append(_logLevelStrings[logLevelIndex]);

                sb.Append('|');

                if (objectId > 0)
                    sb.Append(objectId);
                else
                    sb.Append('0');

                sb.Append('|');

                if (logArea != null)
                    sb.Append(logArea);

                sb.Append('|');
            }

            string finalMessage;
            if ((propertyValues != null && propertyValues.Length > 0))
            {
                if (propertyValues[0] is Exception firstException)
                {
                    exception = firstException;
                    finalMessage = message;
                }
                else
                { 
                    // message with propertyValues must contain curly brackets
                    if (!message.Contains('{'))
                        throw new ArgumentException("WriteLog was called with additional propertyValues. In this case the message should contain at least one set of curly brackets. Message: " + message + "\r\nNote that if we are SharpEngine students and do not know what is missing, please contact techsupport");

                    finalMessage = string.Format(CultureInfo.InvariantCulture, message, propertyValues);
                }
            }
            else
            {
                finalMessage = message;
            }

            sb.Append(finalMessage);

            if (logLevel >= LogLevels.Error)
                LastErrorMessage = finalMessage;

            if (!WriteSimplifiedLogMessage || exception != null)
                sb.Append('|');

            if (exception != null)
            {
                sb.Append(exception.GetType().Name).Append(": ").Append(exception.Message).Append(';');

                if (exception.StackTrace != null)
                    sb.AppendLine(exception.StackTrace);

                // write inner exception
                while (exception.InnerException != null)
                {
                    sb.Append("InnerException: ");

                    exception = exception.InnerException;

                    sb.Append(exception.GetType().Name).Append(": ").Append(exception.Message).Append(';');

                    if (exception.StackTrace != null)
                        sb.AppendLine(exception.StackTrace);
                }
            }

            if (!WriteSimplifiedLogMessage)
                sb.Append('|');


            // Convert string builder to string immediately and clear the builder.
            var logString = sb.ToString();
            sb.Clear();

            // notify all listeners
            List<Action<LogLevels, string>>? logCallback = _logCallback;
            List<Action<LogLevels, string, long, string>>? logLogCallbackList = _logLogCallbackList;

            if (logCallback != null || logLogCallbackList != null)
            {
                lock (_lock)
                {
                    if (logCallback != null)
                    {
                        foreach (var logItem in logCallback)
                            logItem(logLevel, logString);
                    }

                    if (logLogCallbackList != null)
                    {
                        foreach (var logItem in logLogCallbackList)
                            logItem(logLevel, logArea!, objectId, logString);
                    }
                }
            }

            if (_isLoggingToConsole || _isLoggingToDebugOutput)
            {
                var combinedLogString = $@"[{logLevel}] - {logString}";
                        
                if (_isLoggingToDebugOutput)
                    DebugLogger.WriteDebugLine(combinedLogString);

                if (_isLoggingToConsole)
                    Console.WriteLine(combinedLogString);
            }

            if (_isLoggingToDiagnosticsTrace)
                TraceLogger.WriteLog(logLevel, $@"{logLevel} - this is ""Trace"": " + logString);

            if (_isLoggingToMemoryLogString && _memoryLogStringBuilder != null)
                _memoryLogStringBuilder.AppendLine(logLevel.ToString() + " - " + logString);

            if (!string.IsNullOrEmpty(_logFileName))
            {
                lock (_lock)
                {
                    File.AppendAllText(_logFileName!, logString + Environment.NewLine);
                }
            }

            if (_debuggerBreakLogLevel != LogLevels.None && logLevel >= _debuggerBreakLogLevel && Debugger.IsAttached && logArea != "Debugger")
            {
                Debugger.Break();
            }
        }
        else if (logLevel >= LogLevels.Error)
        {
            LastErrorMessage = message;
        }

        if (logLevel == LogLevels.Fatal)
        {
            if (exception != null)
            {
                if (exception.Message == message)
                    throw exception; // if exception message is the same as Log.Fatal message, then we can throw this exception directly

                throw new SharpEngineException(message, exception);
            }
            else
            {
                throw new SharpEngineException(message);
            }
        }
    }



    private static void WriteCurrentPrivateMemory(StringBuilder sb, char separator)
    {
        if (!WriteProcessPrivateMemorySize)
            return;

        _currentProcess.Refresh();

        var currentPrivateMemory = _currentProcess.PrivateMemorySize64;

        sb.AppendFormat(CultureInfo.InvariantCulture, "Memory: {0} ({1}){2}", currentPrivateMemory, currentPrivateMemory - _previousPrivateMemorySize, separator);

        _previousPrivateMemorySize = currentPrivateMemory;
    }

    // Write time: XX:YY:ZZ.mmmmmm - where mmmmmm are microseconds
    private static void WriteTimeFormat(StringBuilder sb, double totalMsWithMicroseconds)
    {
        int hours = 0;
        int minutes = 0;
        int totalSeconds = 0;
        int totalMicroSeconds, tempInt;
        int divider;

        if (totalMsWithMicroseconds > 3_600_000)
        {
            hours = (int)totalMsWithMicroseconds / (3_600 * 1000);
            totalMsWithMicroseconds -= hours * (3_600 * 1000);

            if (hours > 9)
                sb.Append(hours);
            else
                sb.Append('0').Append(hours);

            sb.Append(':');
        }
        else
        {
            sb.Append("00:");
        }

        if (totalMsWithMicroseconds > 60_000)
        {
            minutes = (int)totalMsWithMicroseconds / (60 * 1000);
            totalMsWithMicroseconds -= minutes * (60 * 1000);


            if (minutes > 9)
                sb.Append(minutes);
            else
                sb.Append('0').Append(minutes);

            sb.Append(':');
        }
        else
        {
            sb.Append("00:");
        }

        if (totalMsWithMicroseconds > 1000)
        {
            totalSeconds = (int)totalMsWithMicroseconds / 1000;
            totalMsWithMicroseconds -= totalSeconds * 1000;

            if (totalSeconds > 9)
                sb.Append(totalSeconds);
            else
                sb.Append('0').Append(totalSeconds);

            sb.Append('.');
        }
        else
        {
            sb.Append("00.");
        }

        totalMicroSeconds = (int)Math.Round(totalMsWithMicroseconds * 1000);

        // totalMicroSeconds is always written with 6 digits
        divider = 100000;
        while (true)
        {
            tempInt = totalMicroSeconds / divider;
            sb.Append(tempInt);

            totalMicroSeconds -= tempInt * divider;

            if (divider == 1)
                break;

            divider /= 10;
        }
    }


    /// <summary>
    /// Log class can store last caught Vulkan validation message.
    /// </summary>
    public static string? LastVulkanValidationMessage;

    /// <summary>
    /// Log class can store last LogError message.<br />
    /// This can also be used to query the LastErrorMessage in the unit tests.
    /// </summary>
    public static string? LastErrorMessage;


    #region Private methods

    private static readonly string[] _logLevelStrings;

    private const char LogSeparator = '|';
    private static volatile bool _isApplicationInfoLoggedAlready;

    private static void OutputAppInfo()
    {
        if (_isApplicationInfoLoggedAlready)
            return;

        var entryAssembly = typeof(Log).Assembly;
        var entryAssemblyName = entryAssembly.GetName();

        string message;
        if (entryAssemblyName != null)
        {
            message = "SharpEngine application ";

            var assemblyInformationalVersionAttribute = entryAssembly.GetCustomAttributes(false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault();

            if (assemblyInformationalVersionAttribute != null)
                message += assemblyInformationalVersionAttribute.InformationalVersion;
            else if (entryAssemblyName.Version != null)
                message += entryAssemblyName.Version.ToString();
            else
                message += " v[unknown]";

            message += " started";
        }
        else
        {
            message = "";
        }

        ResetTime(); // to see the correct time (used to print the total time), start process time is set to zero immediately
        _isApplicationInfoLoggedAlready = true;
    }

    #endregion
}
