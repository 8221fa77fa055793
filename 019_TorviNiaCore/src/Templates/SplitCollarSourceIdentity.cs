namespace TorviNia.Core.Templates;

/// <summary>
/// Immutable recognition tuple stamped on a generated split collar's running runtime parts (PP-PROC-128,
/// principle 6.21): the producing policy, the per-collar instance id and version, the (Role × Signature) the
/// printed part participates in, and the geometry rule + provenance signature stamped at generation. It is the
/// SINGLE authority for asking "where does this part belong?" during a same-ratio regeneration — with no value
/// of its own, so a label that disagrees with it is a detected mismatch, never an identity — and it never
/// crosses into a job, draft, construction artifact or output schema by itself (every crossing stays explicit,
/// never under serialization).
/// </summary>
public sealed record SplitCollarSourceIdentity(
    string Policy,
    string SourceInstance,
    int? SourceVersion,
    string Role,
    string Signature,
    int? GeometryRule,
    string TemplateId,
    int? TemplateVersion,
    string? LocalFrame = null);
