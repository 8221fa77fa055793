/*
 * Defines the records that carry cookie cutter check results and inputs: issues with resolved
 * phrase messages, a text input bundling a main outline with reference outlines, and a device
 * build volume. Issue creation looks up the code's definition in CookieCutterTemplateDefinition to
 * fill severity, native code and location, then resolves the message text through
 * CookieCutterParameterResolver. The text input and device each expose a Key string built from
 * their contents.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterIssue(
    string Code,
    string NativeCode,
    string Level,
    string Tab,
    string Group,
    string Field,
    string PhraseKey,
    IReadOnlyList<string> Args,
    string Message)
{
    public CookieCutterPoint? At { get; init; }
    public string? Subject { get; init; }
    public double? Area { get; init; }
    public string Head
    {
        // Cuts the message at the earlier of a full-width colon or a double em dash, so "Too
        // thin：2mm" gives "Too thin"; if neither is found, or the first one starts the message,
        // the whole message is returned.
        get
        {
            var colon = Message.IndexOf('：', StringComparison.Ordinal);
            var dash = Message.IndexOf("——", StringComparison.Ordinal);
            // A missing marker is -1, so the other marker's index is used; when both are missing,
            // stop stays -1.
            var stop = colon < 0 ? dash : dash < 0 ? colon : Math.Min(colon, dash);
            return stop <= 0 ? Message : Message[..stop];
        }
    }
    public bool IsError => Level == "error";

    /// <summary>The phrase arguments given one by one.</summary>
    public static CookieCutterIssue Create(string code, string? phraseKey, string? field, params string[] args)
        => Create(code, phraseKey!, field, (IReadOnlyList<string>)args);

    /// <summary>An issue on a field (<paramref name="tab"/>) with its phrase arguments as details.</summary>
    public static CookieCutterIssue Create(string code, string? tab = null, IReadOnlyList<string>? details = null,
        string? level = null, (string Tab, string Group)? location = null)
        => Create(code, null!, tab, details ?? [], level, location);

    /// <summary>
    /// An explicit level wins over the spec's level, and "error" is used when the code has no spec;
    /// place likewise wins over the spec's tab and group, falling back to ("mold", "status").
    /// </summary>
    public static CookieCutterIssue Create(
        string code,
        string phraseKey,
        string? field,
        IReadOnlyList<string> args,
        string? level = null,
        (string Tab, string Group)? place = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(args);
        var spec = CookieCutterTemplateDefinition.Issue(code);
        string severity = level ?? spec?.Level ?? "error";
        (string tab, string group) = place ?? (spec is null ? ("mold", "status") : (spec.Tab, spec.Group));
        // When no phrase key is given, the code itself is used to look up the phrase.
        string key = phraseKey ?? code;
        string message = args.Count == 0
            ? CookieCutterParameterResolver.Phrase(key)
            : CookieCutterParameterResolver.Phrase(key, [.. args]);
        return new CookieCutterIssue(
            code,
            CookieCutterTemplateDefinition.NativeCode(code, severity),
            severity,
            tab,
            group,
            field,
            key,
            args,
            message);
    }
}

public sealed record CookieCutterTextInput(
    TemplateTextOutline? Main,
    IReadOnlyList<TemplateTextOutline> References,
    IReadOnlyList<string> Missing,
    bool FromSnapshot = false)
{
    public static CookieCutterTextInput? FromOutlines(
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        // Returns null unless there is a "main" outline; all other entries become references.
        if (outlines is null || !outlines.TryGetValue("main", out TemplateTextOutline? main)) return null;
        var references = outlines
            .Where(p => p.Key != "main")
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Value)
            .ToArray();
        return new CookieCutterTextInput(main, references, [], FromSnapshot: true);
    }

    /// <summary>
    /// Joins the main hash (or "-"), the reference hashes in order, the missing names and the
    /// source flag with "|".
    /// </summary>
    public string Key =>
        (Main is null ? "-" : CadTemplateInstance.Hash(Main)) + "|" +
        string.Join(",", References.Select(r => CadTemplateInstance.Hash(r))) + "|" +
        string.Join(",", Missing) + "|" + (FromSnapshot ? "s" : "f");
}

public sealed record CookieCutterDevice(string Id, double X, double Y, double Z)
{
    public static CookieCutterDevice Default { get; } = new("m100", 100, 100, 100);

    /// <summary>
    /// The "R" format gives round-trip text for each dimension.
    /// </summary>
    public string Key => $"{Id}|{X:R}|{Y:R}|{Z:R}";

    /// <summary>
    /// Needs exactly three sizes, compared axis by axis with X, Y, Z and no swapping, within 1e-9,
    /// so 100.0000000005 still fits 100.
    /// </summary>
    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return size.Count == 3 &&
               size[0] <= X + 1e-9 &&
               size[1] <= Y + 1e-9 &&
               size[2] <= Z + 1e-9;
    }
}
