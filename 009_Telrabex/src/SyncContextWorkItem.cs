using System.Threading;

/// <summary>
/// Base class for a work item that is queued to a synchronization context.
/// </summary>
internal abstract class SyncContextWorkItem
{
    public SendOrPostCallback callback;

    public abstract string GetName();

    public abstract void Run();

    protected SyncContextWorkItem(SendOrPostCallback callback)
    {
        this.callback = callback;
    }
}
