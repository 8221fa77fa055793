namespace TorviNia.Core.Templates;

/// <summary>One changed condition of a napkin ring record; Detail, when present, is shown instead of the from/to values.</summary>
public sealed record NapkinRingEvidenceChange(
    string Key, string Name, string Group, string? From, string? To, string? Detail);
