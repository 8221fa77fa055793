/*
 * Stands in for a bearing fit service that has no backend to reach. It reports NotConnected and
 * answers every query with empty results, and one shared Instance is enough because it holds no
 * state.
 */
using TorviNia.Core.Templates;

namespace TorviNia.HostContracts;

/// <summary>未配置独立应用后端时专用的装配源；模板页必须展示尚未连接的状态。</summary>
public sealed class NotConnectedBearingFitProfileSource : IBearingFitProfileSource
{
    public static NotConnectedBearingFitProfileSource Instance { get; } = new();

    public BearingHousingFitServiceStatus Status => BearingHousingFitServiceStatus.NotConnected;

    public ValueTask<IReadOnlyList<BearingHousingFitProfile>> ListAsync(
        CancellationToken cancellationToken)
    {
        // Even with no work to do, a canceled token throws OperationCanceledException instead of
        // yielding the empty list.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IReadOnlyList<BearingHousingFitProfile>>(
            Array.Empty<BearingHousingFitProfile>());
    }

    public ValueTask<BearingHousingFitProfile?> FindAsync(
        string reference,
        CancellationToken cancellationToken)
    {
        // A null reference throws before cancellation is checked; any other reference finds
        // nothing.
        ArgumentNullException.ThrowIfNull(reference);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<BearingHousingFitProfile?>(null);
    }
}
