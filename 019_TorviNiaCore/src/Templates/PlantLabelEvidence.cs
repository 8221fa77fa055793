namespace TorviNia.Core.Templates;

// R3 §3/§6 — ApplyException evidence rows for the Socle (J10). The oracle names what would have
// been erased and what would have failed; it never adopts (the J10 bookkeeping). A Changed row
// is DIMENSION ONLY: tokens are NEVER part of the evidence (R6 Q8), so neither is a token value.
// No row carries a geometry reducer; the closed grammar lives here and the Acad.* rows mirror it.
public sealed record PlantLabelEvidenceChange(string Key, string Name, string Group, string From, string To);

/// <summary>
/// Kind and State come from closed string sets, and Broken is the empty string rather than null for
/// a label that is not Broken. Changes and Missing are each in ordinal key order, so equal evidence
/// compares as equal rows.
/// </summary>
public sealed record PlantLabelEvidence(
    string Kind,                                // "Missing" | "Mismatched" | "Broken"
    string State,                               // "Same" | "Mismatched" | "Absent" | "Broken"
    IReadOnlyList<PlantLabelEvidenceChange> Changes, // present, unequal — ordinal key order
    IReadOnlyList<(string Key, string Name, string Group)> Missing, // in the ledger, absent from the table — ordinal key order
    string Broken, // "" when the claimant was not a Broken label; else BrokenProductProvenance.{Schema|Geometry|Path|Kind}
    string? Link); // may be null (no linked zone)
