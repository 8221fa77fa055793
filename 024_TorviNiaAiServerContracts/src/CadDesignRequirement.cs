/*
 * Records for CAD design requirements, each traced to a source message and quote, with optional
 * relation, pose and extra sources. Computed flags, kept out of JSON, pick out two narrow cases: a
 * bare reference to a non-product subject, and a product-level waiver of the physical load
 * guarantee. ReviewMetadataMethod turns those flags into a label.
 */
namespace TorviNia.AiServer.Contracts;

using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public sealed record CadEffectiveRequirement(
    string Id,
    string Subject,
    string Property,
    string Kind,
    string Text,
    double? Value,
    string? Unit,
    string Origin,
    Guid MessageId,
    string? Quote)
{
    /// <summary>
    /// Splitting on both full-width and ASCII punctuation and newlines lets each clause of Quote be
    /// matched on its own.
    /// </summary>
    static readonly char[] ScopeClauseSeparators = { '，', ',', '。', '；', ';', '\n' };
    public string? SubjectLabel { get; init; }

    /// <summary>
    /// True for a reference requirement about a non-product subject that carries only presence,
    /// with no value or relation.
    /// </summary>
    [JsonIgnore]
    public bool IsReferenceIdentity =>
        Kind == "reference"
        && Subject is not ("product" or "printedProduct")
        && Property == "presence"
        && Value is null
        && Relation is null;

    /// <summary>
    /// Text must match the strict waiver pattern, and at least one Quote clause must match the
    /// broader pattern, which also allows a leading list of other items.
    /// </summary>
    [JsonIgnore]
    public bool IsPhysicalGuaranteeWaiver =>
        Subject is "product" or "printedProduct"
        && Kind == "functional"
        && Value is null
        && Relation is null
        && IsOnlyLoadWaiver(Text)
        && Quote is not null && Quote.Split(ScopeClauseSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Any(IsExplicitLoadWaiver);

    static bool IsExplicitLoadWaiver(string text) => Regex.IsMatch(
        text.Trim(),
        @"^(?:不需要|不要求|无需)(?:(?:盖子|文字)(?:、|或|和))*(?:实物)?承重(?:或抗倾倒)?保证[。]?$",
        RegexOptions.CultureInvariant);

    static bool IsOnlyLoadWaiver(string text) => Regex.IsMatch(
        text.Trim(),
        @"^(?:不需要|不要求|无需)(?:实物)?承重(?:或抗倾倒)?保证[。]?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Reference identity is checked first; if neither flag holds, no label is given.
    /// </summary>
    [JsonIgnore]
    public string? ReviewMetadataMethod => IsReferenceIdentity
        ? "reference_identity_only"
        : IsPhysicalGuaranteeWaiver ? "scope_limitation_only" : null;
    public string? DimensionRole { get; init; }
    public string? UsePose { get; init; }
    public CadDesignRelation? Relation { get; init; }
    public CadRequirementSource[] Sources { get; init; } = Array.Empty<CadRequirementSource>();
}

public sealed record CadRequirementSource(Guid MessageId, string Quote);

public sealed record CadDesignRelation(
    string OtherSubject,
    string Direction,
    string Basis,
    bool Negated = false);

public sealed record CadDesignRequirementChange(
    string Operation,
    string Id,
    CadEffectiveRequirement Requirement,
    string Quote);
