namespace TorviNia.Core.Templates;

/// <summary>Body signature of a body-only record and whether the record is valid.</summary>
public sealed record FlowerFrogRecordFacts(string BodySignature, bool Valid);
