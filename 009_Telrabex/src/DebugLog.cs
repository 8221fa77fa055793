/*
 * Forwards messages to System.Diagnostics.Debug, and the DEBUG define keeps these calls compiled
 * even in release builds.
 */
#define DEBUG

internal class DebugLog
{
    public static void Write(string message)
    {
        System.Diagnostics.Debug.Write(message);
    }

    public static void WriteLine(string message)
    {
        System.Diagnostics.Debug.WriteLine(message);
    }
}
