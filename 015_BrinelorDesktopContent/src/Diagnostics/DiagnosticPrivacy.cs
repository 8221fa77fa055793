/*
 * Redacts feedback text and local JSON documents before they are attached to diagnostics.
 * SanitizeDocument chooses a route by file name: each non-blank line of a .jsonl file is handled
 * as its own JSON document, a .json file is parsed and rebuilt through SanitizeNode, and any other
 * text goes straight to Sanitize. Sanitize truncates and then applies a fixed chain of generated
 * regexes. SanitizeNode reuses the Secrets pattern to blank whole values by key and sends every
 * string value through Sanitize.
 */
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Content.Diagnostics;

/// <summary>反馈文本与本地模型摘要脱敏，不删除用户诊断需要的结构。</summary>
public static partial class DiagnosticPrivacy
{
    public static string SanitizeDocument(string text,string name)
    {
        // Blank lines are dropped and each remaining line is parsed on its own, so one broken row
        // becomes the invalid_or_incomplete_json object rather than discarding the whole file.
        if(name.EndsWith(".jsonl",StringComparison.OrdinalIgnoreCase))return String.Join('\n',text.Split('\n').Where(static line=>!String.IsNullOrWhiteSpace(line)).Select(static line=>SanitizeDocument(line,"row.json")));
        // Plain text gets a 2 MiB (2,097,152 character) limit instead of the 64 KiB default.
        if(!name.EndsWith(".json",StringComparison.OrdinalIgnoreCase))return Sanitize(text,2*1024*1024);
        // A document that is the JSON literal null comes back as "null".
        try{return SanitizeNode(JsonNode.Parse(text))?.ToJsonString()??"null";}
        // 归档读取可能正在经历原子替换；避免反馈提交因临时不完整的本地 JSON 中断。
        catch(Exception exception) when(exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException){return """{"evidenceMissingReason":"invalid_or_incomplete_json"}""";}
    }
    /// <summary>
    /// The limit counts characters. With the default, a 70,000-character string keeps its first
    /// 65,536 characters followed by " [truncated]". Null or empty input gives an empty string.
    /// </summary>
    public static string Sanitize(string? value,int limit=64*1024)
    {
        if(String.IsNullOrEmpty(value))return String.Empty;
        var sanitized=value.Length>limit?value.Substring(0,limit)+" [truncated]":value;
        // transcript JSON 中的 Windows 路径会以双反斜杠出现;先归一到单反斜杠，后续才不会漏掉用户名。
        sanitized=sanitized.Replace(@"\\","\\",StringComparison.Ordinal);
        // The order matters. Any line containing the word license or licence is replaced whole
        // first. URLs are replaced before emails and paths, so an address or a /Users/ segment
        // inside a URL disappears with the URL.
        sanitized=LicenseLine().Replace(sanitized,"<license-related details omitted>");
        // $1 keeps the key as written, and the value runs to the end of the line, a comma or a
        // semicolon. For example, "token: abc123, x" becomes "token=<redacted>, x".
        sanitized=Secrets().Replace(sanitized,"$1=<redacted>");
        sanitized=Redaction().Replace(sanitized,"Bearer <redacted>");
        sanitized=Url().Replace(sanitized,"<url>");
        sanitized=Email().Replace(sanitized,"<email>");
        sanitized=WindowsPath().Replace(sanitized,"<path>");
        sanitized=UnixPath().Replace(sanitized,"<path>");
        return sanitized;
    }
    /// <summary>
    /// The pattern has no word boundaries, so any key that contains one of these words matches.
    /// SanitizeNode also tests object keys against it by appending "=probe".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)(password|passwd|pwd|access[_-]?token|refresh[_-]?token|token|authorization|api[_-]?key|app[_-]?key|license|secret|wifi[_-]?password|ssid|user[_-]?id|username|email)[""'\s]*[:=][""'\s]*[^\r\n,;]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex Secrets();
    [System.Text.RegularExpressions.GeneratedRegex(@"(?im)^[^\r\n]*\blicen[cs]e\b[^\r\n]*$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex LicenseLine();
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)Bearer\s+[A-Za-z0-9._~+/=-]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex Redaction();
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)https?://[^\s\""<>]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex Url();
    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex Email();
    /// <summary>
    /// A path runs from a drive letter or a leading \segment\ to the end of the line or to a quote,
    /// angle bracket, pipe or semicolon, so spaces inside it are consumed too.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)(?:[A-Z]:[\\/]|\\[^\s\\]+\\)[^\r\n\""<>|;]*",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex WindowsPath();
    [System.Text.RegularExpressions.GeneratedRegex(@"/(?:Users|home|Volumes|tmp)/[^\r\n\""<>|;]*",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex UnixPath();
    internal static JsonNode? SanitizeNode(JsonNode? node)
    {
        if(node is JsonObject item)
        {
            var copy=new JsonObject();
            // When a key matches, its whole value is replaced, even if it is a nested object or an
            // array. For example, "apiKey" becomes "apiKey=probe", which matches. The result is
            // built into a new object, so the parsed input is never changed.
            foreach(var pair in item)
                copy[pair.Key]=pair.Key.Equals("modelFileName",StringComparison.OrdinalIgnoreCase)||Secrets().IsMatch(pair.Key+"=probe")?JsonValue.Create("<redacted>"):SanitizeNode(pair.Value);
            return copy;
        }
        if(node is JsonArray array)return new JsonArray(array.Select(SanitizeNode).ToArray());
        // Only string values are rewritten. Numbers, booleans and nulls are cloned unchanged
        // below, because a parsed node already belongs to a parent and cannot be added to the new
        // tree as it is.
        if(node is JsonValue value&&value.TryGetValue(out string? text))return JsonValue.Create(Sanitize(text,2*1024*1024));
        return node?.DeepClone();
    }
}
