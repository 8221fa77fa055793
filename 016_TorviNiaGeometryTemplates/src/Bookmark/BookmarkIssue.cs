using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// One line the panel shows — one shape for all three passes.
/// </summary>
public sealed record BookmarkIssue(
    string Code,
    string Level,
    string Message,
    string Field,
    string Tab,
    string Group)
{
    // ---- Stamps -------------------------------------------------------
    /// <summary>Which pass produced it: "spec" | "model" | "relation" (default "eval").</summary>
    public string Source { get; init; } = "eval";

    /// <summary>CSV grouping key.</summary>
    public string? RowName { get; init; }

    /// <summary>CSV ID (relation pass).</summary>
    public string? RowId { get; init; }

    /// <summary>Named spans (relation pass).</summary>
    public IReadOnlyList<BookmarkRun> Runs { get; init; } = Array.Empty<BookmarkRun>();

    /// <summary>依頼不備 | CAD化不備 | 修正不備 (BOOK-13).</summary>
    public string? Tier { get; init; }

    /// <summary>The BOOK-13 cells.</summary>
    public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();

    /// <summary>Named fragment the relation pass spent.</summary>
    public string? PhraseKey { get; init; }

    /// <summary>Artwork position in millimetres (model pass).</summary>
    public (double X, double Y)? At { get; init; }

    /// <summary>Which artwork (model pass).</summary>
    public string? Item { get; init; }

    /// <summary>Resolved font path (CONV-3).</summary>
    public string? Font { get; init; }

    /// <summary>The characters that font lacks (CONV-3).</summary>
    public IReadOnlyList<HandStampMissingGlyph> Missing { get; init; } = Array.Empty<HandStampMissingGlyph>();

    /// <summary>Square millimetres (BOOK-17).</summary>
    public double? Area { get; init; }

    /// <summary>Extreme-to-extreme width, millimetres (BOOK-18).</summary>
    public double? Width { get; init; }

    /// <summary>A count (BOOK-21: タグ数 & limit).</summary>
    public int? Count { get; init; }

    /// <summary>
    /// Carried by both the spec and model passes; null when the check is not about a radius.
    /// </summary>
    public BookmarkRadiusError? Radius { get; init; }

    // ---- Classification -----------------------------------------------
    public bool IsError => Level == "error";

    /// <summary>
    /// Level is compared exactly, so any other word, such as "info", is neither an error nor a
    /// warning.
    /// </summary>
    public bool IsWarning => Level == "warn";

    /// <summary>The native code the catalogue gives for Code.</summary>
    public string NativeCode => BookmarkTemplateDefinition.NativeCode(Code);

    /// <summary>詳細タブ上の場所タグ、例 情報/場所 or タグ内容/場所.</summary>
    public (string Tab, string Group) Place => (Tab, Group);

    /// <summary>
    /// Derived from Message on each read, so it always tracks the message text.
    /// </summary>
    public string Head => BookmarkParameterResolver.Head(Message);

    /// <summary>行ラベル + 問題ラベル、画面に出す見出し。</summary>
    public string Tag =>
        (!string.IsNullOrEmpty(RowName) ? RowName + "：" : "") +
        (BookmarkTemplateDefinition.Issue(Code)?.Tag is { Length: > 0 } tag ? tag : Code);

    // ---- Factories -----------------------------------------------------
    /// <summary>A spec-pass record.</summary>
    public static BookmarkIssue FromBasic(BookmarkBasicIssue basic)
    {
        // Fails at once on a null pass record instead of at the first property read.
        ArgumentNullException.ThrowIfNull(basic);
        return new BookmarkIssue(basic.Code, basic.Level, basic.Message, basic.Field, basic.Tab, basic.Group)
        {
            Source = "spec",
            Radius = basic.Radius
        };
    }

    /// <summary>A model-pass record.</summary>
    public static BookmarkIssue FromModel(BookmarkModelIssue issue)
    {
        // Fails at once on a null pass record instead of at the first property read.
        ArgumentNullException.ThrowIfNull(issue);
        // The model pass carries its place as one pair; it is split here into the Tab and Group
        // columns the other passes fill directly.
        var (tab, group) = issue.Place;
        return new BookmarkIssue(issue.Code, issue.Level, issue.Message, issue.Field, tab, group)
        {
            Source = "model",
            At = issue.At,
            Item = issue.Item,
            Font = issue.Font,
            Missing = issue.Missing,
            Area = issue.Area,
            Width = issue.Width,
            Count = issue.Count,
            Radius = issue.Radius
        };
    }

    /// <summary>A relation-pass record.</summary>
    public static BookmarkIssue FromRelation(BookmarkRelationIssue issue)
    {
        // Fails at once on a null pass record instead of at the first property read.
        ArgumentNullException.ThrowIfNull(issue);
        return new BookmarkIssue(issue.Code, issue.Level, issue.Message, issue.Field, issue.Tab, issue.Group)
        {
            Source = "relation",
            RowName = issue.RowName,
            RowId = issue.RowId,
            Runs = issue.Runs ?? Array.Empty<BookmarkRun>(),
            Tier = issue.Tier,
            Args = issue.Args,
            PhraseKey = issue.PhraseKey
        };
    }

    /// <summary>One raised from a code alone, at the catalogue's home for it.</summary>
    public static BookmarkIssue Of(string code, string level, string message, string? field = null)
    {
        // Tab and group come from the catalogue for this code and field, so callers never pick a
        // panel place themselves.
        var (tab, group) = BookmarkTemplateDefinition.IssuePlace(code, field);
        return new BookmarkIssue(code, level, message, field, tab, group);
    }
}

/// <summary>The artwork-status fields a model-pass run computes, keyed by layer, with the words
/// a message quotes.</summary>
public sealed class BookmarkStatus
{
    /// <summary>The layers, in report order.</summary>
    public static IReadOnlyList<string> Layers => BookmarkParameterResolver.Layers;
    /// <summary>Raw state word for each present layer.</summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    /// <summary>Japanese state word for each present layer.</summary>
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    /// <summary>The measured number and limit behind a non-pass layer.</summary>
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    /// <summary>Limit text for a layer, passed on when its state is worded.</summary>
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Presence means a raw state was recorded; Word, Why and Lim entries alone do not count.
    /// </summary>
    public bool Has(string key) => Value.ContainsKey(key);
    /// <summary>
    /// Absent layers read as an empty string, never null.
    /// </summary>
    public string Of(string key) => Value.GetValueOrDefault(key) ?? "";
    /// <summary>
    /// A recorded word wins; otherwise the raw state is worded on the fly, and an absent layer
    /// gives an empty string rather than throwing.
    /// </summary>
    public string WordOf(string key) => Word.TryGetValue(key, out var w) ? w : Value.TryGetValue(key, out var v) ? BookmarkParameterResolver.StateWord(v) : "";
    /// <summary>
    /// Empty when no measured reason was recorded, which includes every passing layer.
    /// </summary>
    public string WhyOf(string key) => Why.GetValueOrDefault(key) ?? "";
    /// <summary>
    /// Absent layers give an empty string; a missing limit is passed on as null, so StateText
    /// receives the worded state without a limit.
    /// </summary>
    public string Text(string key) => Value.TryGetValue(key, out var v) ? BookmarkParameterResolver.StateText(v, WordOf(key), Lim.GetValueOrDefault(key)) : "";

    /// <summary>The status line over the present layers whose state is not "na".</summary>
    public string Line(IEnumerable<string>? keys = null) =>
        BookmarkParameterResolver.StatusLine((keys ?? BookmarkParameterResolver.StatusLineLayers)
            .Where(k => Has(k) && Value[k] != "na")
            .Select(k => (Key: k, Word: WordOf(k))));

    /// <summary>The status line over the check-summary layers.</summary>
    public string CheckSummary() => Line(BookmarkParameterResolver.CheckSummaryLayers);
}
