using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

/// <summary>Estado de um rascunho observável de comando.</summary>
public enum CadCommandDraftState { Draft, Ready, Running, Applied, Canceled, Failed }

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
