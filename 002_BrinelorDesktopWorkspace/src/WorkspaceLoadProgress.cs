namespace Brinelor.Desktop.Workspace;

/// <summary>
/// A load stage ("Reading", "Parsing", "Cached", "Bounds", "Lod") for one file of a batch. Completed
/// and Total are bytes and stay null when the stage has no measurable amount.
/// </summary>
public sealed record WorkspaceLoadProgress(
    string Stage,
    int FileIndex,
    int FileCount,
    long? Completed = null,
    long? Total = null);
