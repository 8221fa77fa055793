/*
 * Tracks a single in-place workspace load at a time. A generation counter identifies each attempt,
 * a linked cancellation source allows it to be cancelled, and a committed flag ends the point at
 * which it can still be cancelled. The expected order is TryBegin, Start, optionally
 * MarkCommitted, then TryEnd with the generation that TryBegin returned.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>就地替换载入事务的服务状态与取消权（界面不可中断阶段前有效）。</summary>
internal sealed class WorkspaceLoadCoordinator
{
    private long _generation;
    private bool _committed;

    internal CancellationTokenSource? Cancellation { get; private set; }
    internal long Generation => _generation;
    internal bool CanCancel
    {
        get
        {
            CancellationTokenSource? c = Cancellation;
            return c is not null && !c.IsCancellationRequested && !_committed;
        }
    }

    internal bool TryBegin(out long generation)
    {
        generation = _generation;
        // A load counts as active only once Start has set Cancellation.
        if (Cancellation is not null) return false;
        generation = ++_generation;
        return true;
    }

    internal CancellationTokenSource Start(CancellationToken token)
    {
        if (Cancellation is not null)
            throw new InvalidOperationException("已有活动载入事务。");
        _committed = false;
        return Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    internal void MarkCommitted() => _committed = true;

    internal bool TryEnd(long generation)
    {
        // A stale generation leaves state untouched; for example, passing 3 after a later TryBegin
        // raised the counter to 4 changes nothing.
        if (generation != _generation) return false;
        Cancellation = null;
        _committed = false;
        return true;
    }
}
