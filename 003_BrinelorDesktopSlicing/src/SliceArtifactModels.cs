namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Holds each artifact file by name beside its SHA-256 hash, together with the engine's identity
/// and hash, the G-code summary and any slice issues.
/// </summary>
public sealed record SliceArtifactManifest(
    int SchemaVersion,
    string ArtifactId,
    DateTimeOffset CreatedAtUtc,
    SliceArtifactState State,
    SlicerEngineKind Engine,
    string EngineRuntimeId,
    string EngineSourceTag,
    string EngineSourceCommit,
    string EngineVersion,
    string EngineSha256,
    string ModelFileName,
    string ModelSha256,
    string ResolvedProfileFileName,
    string ResolvedProfileSha256,
    string SettingsSha256,
    string GCodeFileName,
    string GCodeSha256,
    GCodeSummary Summary,
    IReadOnlyList<SliceIssue> Issues,
    string SafetyValidatorVersion)
{
    public string RequiredMotionBlock { get; init; }

    public string ModelDisplayName { get; init; }

    /// <summary>
    /// Both parent fields are optional and stay null when an initializer leaves them out.
    /// </summary>
    public string? ParentArtifactId { get; init; }

    public string? ParentGCodeSha256 { get; init; }

    /// <summary>
    /// Stays false unless an initializer sets it.
    /// </summary>
    public bool IsManuallyEdited { get; init; }
}

/// <summary>
/// Result of checking on-disk content against its manifest. <see cref="CanSend"/> is true only
/// for <see cref="SliceArtifactState.Verified"/>.
/// </summary>
public sealed record SliceArtifactVerification(
    SliceArtifactState State,
    SliceArtifactManifest? Manifest,
    string Message)
{
    /// <summary>
    /// Also requires a manifest, so a Verified state that comes with a null Manifest still gives
    /// false.
    /// </summary>
    public bool CanSend => State == SliceArtifactState.Verified && Manifest is not null;
}
