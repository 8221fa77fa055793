using TorviNia.Core.Models;

namespace TorviNia.HostContracts;

/// <summary>
/// Identifies the origin of a startup document model.
/// </summary>
public enum CadInitialDocumentOrigin
{
    /// <summary>The document was imported from a host-selected source.</summary>
    Imported,

    /// <summary>The document was restored from the last explicitly saved project.</summary>
    LastSavedProject
}

/// <summary>
/// Supplies one immutable project snapshot exactly once.
/// </summary>
/// <param name="Snapshot">
/// The document, authoring context, and owning revision without mutable host
/// service references.
/// </param>
/// <param name="Origin">The source origin for imported or restored work.</param>
/// <param name="DisplayName">A user-visible name when the origin supplies one.</param>
/// <param name="LocationToken">A finalized physical location when available. The token is host-owned and opaque outside that host.</param>
public sealed record CadInitialDocument(
    CadProjectSnapshot Snapshot,
    CadInitialDocumentOrigin Origin,
    string? DisplayName = null,
    string? LocationToken = null)
{
    /// <summary>
    /// Adapts a pre-compatibility document to the snapshot-centered contract.
    /// This constructor is not an arbitrary snapshot factory: the origin still
    /// supplies the deterministic authoring context used to create the snapshot.
    /// The created snapshot starts at revision zero.
    /// </summary>
    /// <param name="document">The document to wrap in an initial snapshot.</param>
    /// <param name="origin">The source origin for imported or restored work.</param>
    /// <param name="displayName">A user-visible name when the origin supplies one.</param>
    /// <param name="locationToken">A finalized physical location when available.</param>
    public CadInitialDocument(
        CadDocument document,
        CadInitialDocumentOrigin origin,
        string? displayName = null,
        string? locationToken = null)
        : this(
            CreateCompatibilitySnapshot(document, origin),
            origin,
            displayName,
            locationToken)
    {
    }

    /// <summary>Gets the active project document.</summary>
    public CadDocument Document => Snapshot.Document;

    /// <summary>
    /// Indicates whether an imported snapshot must be saved before it becomes
    /// an active project with durable identity.
    /// </summary>
    public bool RequiresSave => Origin == CadInitialDocumentOrigin.Imported;

    /// <summary>
    /// Only the imported origin gets a new-project authoring context; every other origin, including
    /// restored projects, uses legacy compatibility.
    /// </summary>
    private static CadProjectSnapshot CreateCompatibilitySnapshot(
        CadDocument document,
        CadInitialDocumentOrigin origin)
    {
        // A null document throws here, before any snapshot or context is created.
        ArgumentNullException.ThrowIfNull(document);
        var authoringContext = origin == CadInitialDocumentOrigin.Imported
            ? CadProjectAuthoringContext.CreateNewProject()
            : CadProjectAuthoringContext.CreateLegacyCompatibility();
        // Revision zero marks a snapshot with no earlier revisions, so the adapted document always
        // starts as unrevised.
        return new CadProjectSnapshot(document, authoringContext, 0);
    }
}
