namespace TorviNia.Core.Templates;

/// <summary>Body signature and validity of the evaluation a record is written from.</summary>
public sealed record NapkinRingRecordFacts(string? Signature, bool Valid);
