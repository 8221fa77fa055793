namespace TorviNia.Core.Templates;

// What the ledger records about a PlantLabel at the key it is recorded at (T6's bytes that
// cannot be rebuilt later). Geometry signatures are OPAQUE resident reducers, never copied in a
// report; the numbers are already dimension reducers. A field the record does not carry is null.
public sealed record PlantLabelRecordFacts(
    string? BodySignature,
    string? InsertSignature,
    double? MainHeight,
    double? Relief,
    string? Fit,
    bool Valid);
