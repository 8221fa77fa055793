/*
 * Declares record contracts for the enhanced CAD service (its advertised capabilities, commands
 * carrying an expected revision, and session resumes) and for explicit check requests and results.
 * It also holds static text helpers for dimensions. HasCorrection flags request wording that
 * corrects an earlier value, and TryRead turns one length reading into millimetres. The helpers
 * keep no shared state.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadEnhancedService(
    string ProtocolVersion,
    bool Enabled,
    string[] Targets,
    string[] Operators,
    string GeometryProfile,
    CadEnhancedBudget Budget,
    string DisabledReason)
{
    public string ExecutionDeviceId { get; init; }
    /// <summary>
    /// On serialization, CommonOperators is left out of the JSON when it is null, while the other
    /// members are always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? CommonOperators { get; init; }
}
public sealed record CadEnhancedCommand(
    Guid RequestId,
    long ExpectedRevision,
    CadEnhancedBinding Binding);
public sealed record CadEnhancedResume(
    Guid RequestId,
    CadEnhancedBinding PreviousBinding,
    string NewSessionId,
    CadEnhancedBaseline Baseline);

public sealed record CadExplicitCheckRequest(
    string SourceHash,
    CadDesignPrinter Printer,
    string Action);
public sealed record CadExplicitCheck(
    Guid JobId,
    string SourceHash,
    string State,
    Guid? InteractionId,
    string? ErrorCode);
public static class CadExplicitQuantity
{
    /// <summary>
    /// Matches a run of characters containing no comma, full stop, semicolon, exclamation or
    /// question mark (full-width or ASCII) and no line break.
    /// </summary>
    public const string Clause="[^，,。；;！？!?\\r\\n]+";
    public static bool HasCorrection(string request)
    {
        // Also accepts a complete standalone negative tail after a
        // comma, for example "旋钮柱直径8，不。"
        return System.Text.RegularExpressions.Regex.IsMatch(request,
            "不是|不要|不改成|别改成|改错|更正|应该是|而是|(?:^|[，,。；;])\\s*不\\s*[，,。；;]|[，,。；;]\\s*(?:改为|改成|改)\\s*\\d",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    public static bool TryRead(string text, string unit, bool requireUnit, out double value)
    {
        value = 0;
        // Accepts the whole trimmed text only: a number, an optional unit, then either a half
        // marker or a trailing millimetre amount.
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(),
            @"\A(?<n>-?\d+(?:\.\d+)?)\s*(?<u>毫米|mm|厘米|cm)?\s*(?:(?<half>半)|(?<tail>\d+(?:\.\d+)?)\s*(?<tu>毫米|mm))?\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success || !double.TryParse(m.Groups["n"].Value,
            NumberStyles.Float,CultureInfo.InvariantCulture,out var n)) return false;
        var explicitUnit=m.Groups["u"].Value.ToLowerInvariant();
        var centimetre=explicitUnit=="厘米"||explicitUnit=="cm";
        var explicitLength=explicitUnit.Length>0;
        // An explicit unit is accepted only when the caller's unit is "mm", and requireUnit
        // rejects a bare number.
        if(requireUnit&&!explicitLength || explicitLength && unit!="mm") return false;
        if(m.Groups["half"].Success && (!explicitLength||n<0||n!=Math.Truncate(n))) return false;
        if(m.Groups["tail"].Success && (!centimetre||n<0||n!=Math.Truncate(n))) return false;
        // For example, "1cm 5mm" gives 1×10 + 5 = 15, and "2厘米半" gives 2×10 + 5 = 25.
        value=n*(centimetre?10:1);
        if(m.Groups["half"].Success) value+=centimetre?5:0.5;
        if(m.Groups["tail"].Success){
            var tail=double.Parse(m.Groups["tail"].Value,NumberStyles.Float,
                CultureInfo.InvariantCulture);
            // A millimetre tail must be less than 10.
            if(tail>=10) return false;
            value+=tail;
        }
        return double.IsFinite(value);
    }
}
