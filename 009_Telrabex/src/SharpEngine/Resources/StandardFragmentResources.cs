namespace Telrabex.SharpEngine.Resources;

/// <summary>
/// Hidden names of the standard post-process fragment shaders. The hidden strings are not decoded (see ResourceStringDecryptor): each reads as empty.
/// </summary>
internal static class StandardFragmentResources
{
    public static string rs0000011d8 => ResourceStringDecryptor.Decrypt(string.Empty, 0x11d8);
    public static string rs000001226 => ResourceStringDecryptor.Decrypt(string.Empty, 0x1226);
    public static string rs000001423 => ResourceStringDecryptor.Decrypt(string.Empty, 0x1423);
}
