/*
 * Immutable record contracts for an active design session, ending and recovering it, describing
 * the assisted service, and identifying snapshots and execution bindings, all compared by record
 * value equality.
 */
namespace TorviNia.AiServer.Contracts
{
    public sealed record CadActiveDesign(
        Guid SessionId,
        long Version,
        string State,
        Guid? CurrentJobId);

    public sealed record CadEndDesignRequest(long ExpectedVersion);

    /// <summary>
    /// Only Active is required; every other part defaults to null, so consumers must handle each
    /// one being absent.
    /// </summary>
    public sealed record CadDesignRecovery(
        CadActiveDesign Active,
        CadUnifiedSession? Session = null,
        Guid? InteractionId = null,
        CadUnifiedJob? Job = null,
        CadUnifiedJobRequest? JobRequest = null,
        CadUnifiedDesignContext? Context = null,
        CadDesignPrinter? Printer = null,
        IReadOnlyList<string>? UserMessages = null);

    /// <summary>
    /// Modes is an array, so record equality compares it by reference, not by contents.
    /// </summary>
    public sealed record CadAssistedServiceInfo(
        string ProtocolVersion,
        string? ExecutionDeviceId,
        string Provider,
        string ModelId,
        bool Enabled,
        int MaximumOutputTokens,
        string[] Modes)
    {
        /// <summary>
        /// Not a positional parameter, so it stays 180 unless an object initializer or
        /// with-expression sets it.
        /// </summary>
        public int MaximumDurationSeconds { get; init; } = 180;
    }

    public sealed record CadSnapshotIdentity(
        Guid DocumentId,
        long Revision,
        string DesignContentHash);

    public sealed record CadExecutionBinding(
        string ExecutionDeviceId,
        string? LocalWorkspaceId,
        string? ExecutionSessionId,
        long LeaseEpoch);
}
