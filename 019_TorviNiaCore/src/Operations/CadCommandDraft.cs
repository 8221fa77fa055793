using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

/// <summary>
/// Snapshot imutável de uma prévia de comando.
/// </summary>
public sealed record CadCommandDraftSnapshot(
    string CommandId,
    long PreviewRevision,
    CadCommandDraftState State,
    CadDocument Document,
    IReadOnlyList<Guid> FrozenTargetIds,
    string Status);
