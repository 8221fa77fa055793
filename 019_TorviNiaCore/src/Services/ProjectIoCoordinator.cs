/*
 * Serializes project I/O through a single-slot semaphore: AcquireAsync waits for the slot and
 * returns a Lease that frees it when disposed. ValidateLease checks that a lease still holds this
 * coordinator's gate. Shared is one process-wide instance, and separate instances do not exclude
 * each other.
 */
namespace TorviNia.Core.Services;

/// <summary>
/// 在应用进程内把整个工程级只读/读写序列串行化，避免两个导出、预览或迁移
/// 流程交错读取同一份工程状态。这个协调器管理的是“工程 I/O 序列”租约。
/// </summary>
public sealed class ProjectIoCoordinator : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static ProjectIoCoordinator Shared { get; } = new();

    public async ValueTask<Lease> AcquireAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease(_gate);
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    internal void ValidateLease(Lease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (!lease.IsActiveFor(_gate))
            throw new InvalidOperationException("工程 I/O 租约已释放或属于其他协调器。");
    }

    public sealed class Lease : IDisposable
    {
        private SemaphoreSlim? _gate;

        internal Lease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        internal bool IsActiveFor(SemaphoreSlim gate)
            => ReferenceEquals(_gate, gate);

        public void Dispose()
        {
            // Swapping in null means only the first Dispose releases; later or concurrent calls
            // find null and do nothing.
            var gate = Interlocked.Exchange(ref _gate, null);
            gate?.Release();
        }
    }
}
