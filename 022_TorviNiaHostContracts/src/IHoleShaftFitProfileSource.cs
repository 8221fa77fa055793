using TorviNia.Core.Templates.Engineering;

namespace TorviNia.HostContracts;

/// <summary>
/// Supplies versioned hole-shaft-fit definitions and separates a service
/// response from an explicit no-service host.
/// </summary>
public interface IHoleShaftFitProfileSource
{
    /// <summary>Gets whether this host can contact the online CSV service.</summary>
    HoleShaftFitServiceStatus Status { get; }

    /// <summary>Lists service-known profiles in their published order.</summary>
    ValueTask<IReadOnlyList<HoleShaftFitProfile>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Finds an ID or unique standard reference without turning an absent result into
    /// a missing external source.
    /// </summary>
    /// <param name="reference">Exact profile ID or standard reference, case-aware.</param>
    /// <param name="cancellationToken">The request cancellation token.</param>
    ValueTask<HoleShaftFitProfile?> FindAsync(string reference, CancellationToken cancellationToken);
}
