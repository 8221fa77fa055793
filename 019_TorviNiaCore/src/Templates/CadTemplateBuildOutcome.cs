using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Thread-neutral result of one detached build after validation and mesh generation.</summary>
public sealed record CadTemplateBuildOutcome<TSnapshot>(
    TSnapshot Snapshot,
    bool ChecksPassed,
    TemplateResultCapabilities Capabilities,
    IReadOnlyList<TemplateValidationIssue> Issues,
    int TriangleCount,
    TimeSpan Elapsed) where TSnapshot : class
{
    /// <summary>
    /// Defaults to false when an initializer omits it.
    /// </summary>
    public bool IsPreviewQuality { get; init; }
}
