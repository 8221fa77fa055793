using TorviNia.Core.Templates;

namespace TorviNia.HostContracts;

/// <summary>
/// Supplies versioned bearing-fit definitions and separates an available
/// service response from an explicit no-service host.
/// </summary>
public interface IBearingFitProfileSource
{
    /// <summary>Gets whether this host can contact the online CSV service.</summary>
    BearingHousingFitServiceStatus Status { get; }

    /// <summary>Lists service-known profiles in their published order.</summary>
    ValueTask<IReadOnlyList<BearingHousingFitProfile>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Finds an ID or unique reference without converting an absent result into
    /// a missing external source.
    /// </summary>
    /// <param name="reference">Exact profile ID or product reference, case-aware.</param>
    /// <param name="cancellationToken">The request cancellation token.</param>
    ValueTask<BearingHousingFitProfile?> FindAsync(string reference, CancellationToken cancellationToken);
}
