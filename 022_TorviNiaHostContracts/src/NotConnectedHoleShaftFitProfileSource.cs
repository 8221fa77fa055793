using TorviNia.Core.Templates.Engineering;

namespace TorviNia.HostContracts;

/// <summary>
/// The shared no-service implementation used by hosts that do not supply a
/// configured online catalogue source.
/// </summary>
public sealed class NotConnectedHoleShaftFitProfileSource : IHoleShaftFitProfileSource
{
    /// <summary>Gets the one explicit host-side unavailable state.</summary>
    public static NotConnectedHoleShaftFitProfileSource Instance { get; } = new();

    /// <inheritdoc />
    public HoleShaftFitServiceStatus Status => HoleShaftFitServiceStatus.NotConnected;

    /// <summary>Returns an empty list without performing any hidden I/O.</summary>
    /// <param name="cancellationToken">A token that can still cancel the wait contract.</param>
    public ValueTask<IReadOnlyList<HoleShaftFitProfile>> ListAsync(CancellationToken cancellationToken)
    {
        // Cancellation is still honoured even though no I/O happens, so callers see the same
        // cancellation contract as a connected source.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IReadOnlyList<HoleShaftFitProfile>>(
            Array.Empty<HoleShaftFitProfile>());
    }

    /// <summary>Returns no match because no external source exists.</summary>
    /// <param name="reference">A non-null reference; the instance never searches it.</param>
    /// <param name="cancellationToken">A token that can still cancel the wait contract.</param>
    public ValueTask<HoleShaftFitProfile?> FindAsync(
        string reference,
        CancellationToken cancellationToken)
    {
        // A null reference throws, matching the non-null contract callers must keep with connected
        // sources, even though it is never searched.
        ArgumentNullException.ThrowIfNull(reference);
        cancellationToken.ThrowIfCancellationRequested();
        // Null means no match, not a missing source; the Status property reports the no-service
        // state.
        return ValueTask.FromResult<HoleShaftFitProfile?>(null);
    }
}
