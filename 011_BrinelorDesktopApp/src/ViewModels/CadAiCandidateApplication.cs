using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>A validated AI graph request and its app-owned authored project.</summary>
/// <param name="LocalProjectId">App-local id of the user's project, not a cloud id.</param>
/// <param name="Candidate">Replacement graph built from a copy of that project.</param>
/// <param name="DisplayName">Candidate metadata for the acceptance dialog.</param>
/// <param name="DesignId">Optional cloud design identity used as an evidence key.</param>
/// <param name="Version">Optional cloud version used as an evidence key.</param>
public sealed record CadAiCandidateApplication(
    string LocalProjectId,
    CadProjectSnapshot Candidate,
    string DisplayName,
    string? DesignId,
    int? Version);
