/*
 * Immutable result records for three kinds of switch on a cable winder template: style, length,
 * and clip type at one end. Each carries its target in To, a dictionary of template parameters
 * named Draft, and a list of validation issues. Only the style record derives validity from its
 * issue list.
 */
namespace TorviNia.Core.Templates;

public sealed record CableWinderStyleSwitch
{
    public required string From { get; init; }
    public required string To { get; init; }
    /// <summary>
    /// Record equality compares this dictionary and the arrays by reference, so two switches with
    /// equal contents but separate collections are not equal.
    /// </summary>
    public required Dictionary<string, TemplateParameterValue> Draft { get; init; }
    public double[] BareFrom { get; init; } = Array.Empty<double>();
    public double[] BareTo { get; init; } = Array.Empty<double>();
    public double? CapacityFrom { get; init; }
    public double? CapacityTo { get; init; }
    public int? TurnsFrom { get; init; }
    public int? TurnsTo { get; init; }
    public required (string? From, double? To) SiteA { get; init; }
    public required (string? From, double? To) SiteB { get; init; }
    public IReadOnlyList<TemplateValidationIssue> Errors { get; init; } = Array.Empty<TemplateValidationIssue>();

    /// <summary>
    /// Errors defaults to an empty array, so a record built without issues counts as valid.
    /// </summary>
    public bool ResultValid => Errors.Count == 0;
}

public sealed record CableWinderLengthSwitch
{
    public required string To { get; init; }
    public bool Blocked { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<TemplateValidationIssue> Invalid { get; init; } = Array.Empty<TemplateValidationIssue>();
    public double Value { get; init; }
    public (double Orig, double Min, double Max, double Target) Lengths { get; init; }
    /// <summary>
    /// Nullable here, unlike the required drafts of the other two records.
    /// </summary>
    public Dictionary<string, TemplateParameterValue>? Draft { get; init; }
}

public sealed record CableWinderClipTypeSwitch
{
    public required string End { get; init; }
    public required string To { get; init; }
    public string Id { get; init; } = "";
    public double WidthFrom { get; init; }
    public double WidthTo { get; init; }
    public double D { get; init; }
    public double Diameter { get; init; }
    public double Delta { get; init; }
    public double Need { get; init; }
    public IReadOnlyList<TemplateValidationIssue> Errors { get; init; } = Array.Empty<TemplateValidationIssue>();
    public required Dictionary<string, TemplateParameterValue> Draft { get; init; }
}
