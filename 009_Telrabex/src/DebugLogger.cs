/*
 * Sends text to the Debug trace listeners, with or without a trailing newline.
 */
using System.Diagnostics;

internal static class DebugLogger
{
    public static void WriteDebug(string text)
    {
        Debug.Write(text);
    }

    public static void WriteDebugLine(string text)
    {
        Debug.WriteLine(text);
    }
}
