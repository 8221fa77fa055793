/*
 * Links a design identifier to an optional candidate version, a dirty reason, and optional save
 * and save-failure times.
 */
using TorviNia.HostContracts;

namespace Brinelor.Desktop.Cad;

public sealed record CadAiProjectLink(
    string DesignId,
    int? CandidateVersion,
    CadAiDirtyReason Dirty,
    DateTimeOffset? SavedAt,
    DateTimeOffset? SaveFailedAt)
{
    public string LocalProjectId { get; init; } = string.Empty;

    public string OwnerScope { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to Guid.Empty unless an initializer sets it.
    /// </summary>
    public Guid DocumentId { get; init; } = Guid.Empty;
}
