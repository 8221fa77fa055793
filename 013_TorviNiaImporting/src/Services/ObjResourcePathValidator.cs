/*
 * Normalizes a resource name into a slash-separated relative path. It rejects names that are
 * absolute, scheme-like, contain empty segments or use "." or "..". The import service runs it on
 * stored keys and on looked-up names alike, so both sides use the same rules.
 */
namespace TorviNia.Importing.Services;

public static class ObjResourcePathValidator
{
    public static string NormalizeRelativeResourceName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Decoding before the checks means an encoded "%2E%2E" is caught as "..".
        string decoded = DecodeRepeatedly(value.Trim());
        if (decoded.Contains('\0')) throw new InvalidDataException("OBJ 资源路径包含空字符。");
        if (decoded.StartsWith('/') || decoded.StartsWith('\\') || Uri.TryCreate(decoded, UriKind.Absolute, out _)
            || (decoded.Length >= 2 && char.IsAsciiLetter(decoded[0]) && decoded[1] == ':'))
            throw new InvalidDataException($"OBJ 资源必须使用相对路径：{value}。");
        // Backslashes become slashes, so "a\b" and "a/b" give the same key. Leading, trailing or
        // doubled separators produce empty segments, which are rejected below.
        string[] segments = decoded.Replace('\\', '/').Split('/');
        if (segments.Length == 0 || segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".."))
            throw new InvalidDataException($"OBJ 资源路径包含目录穿越或空路径段：{value}。");
        // A colon in any segment is rejected, which also catches drive letters or schemes after
        // the first segment.
        if (segments.Any(segment => segment.Contains(':', StringComparison.Ordinal)))
            throw new InvalidDataException($"OBJ 资源路径包含非法盘符或方案：{value}。");
        return string.Join('/', segments);
    }

    private static string DecodeRepeatedly(string value)
    {
        string current = value;
        // Up to three passes, stopping when nothing changes: "%252E" becomes "%2E" and then ".".
        // Deeper encodings keep their remaining escapes.
        for (int i = 0; i < 3; i++)
        {
            string next;
            try { next = Uri.UnescapeDataString(current); }
            catch (UriFormatException exception) { throw new InvalidDataException("OBJ 资源路径包含非法编码。", exception); }
            if (string.Equals(next, current, StringComparison.Ordinal)) return current;
            current = next;
        }
        return current;
    }
}
