// Hidden strings: the original assembly kept some of its strings encrypted and decoded them at run time.
// The decoder is not part of the first commit and none is written here: every hidden string reads as empty.

/// <summary>
/// Gives the engine's hidden (encrypted) strings. They are not decoded: each one reads as an empty string.
/// </summary>
internal static class ResourceStringDecryptor
{
    /// <summary>
    /// Returns the hidden string with the given id; hidden strings are not decoded, so this is always an empty string.
    /// </summary>
    public static string Decrypt(string encrypted, int id) => string.Empty;

    /// <summary>
    /// Returns the hidden shader resource name with the given id; it is not decoded, so this is always an empty string.
    /// </summary>
    public static string GetShaderSource(string encrypted, int id) => string.Empty;
}
