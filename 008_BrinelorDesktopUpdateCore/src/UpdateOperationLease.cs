namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// One update operation per installation at a time, across processes: the lease is an exclusively
/// opened lock file, released on dispose.
/// </summary>
public sealed class UpdateOperationLease : IDisposable
{
    private readonly FileStream _lock;

    private UpdateOperationLease(FileStream lockStream) => _lock = lockStream;

    /// <summary>Throws IOException when another operation holds the lease.</summary>
    public static UpdateOperationLease Acquire(UpdatePaths paths)
    {
        paths.EnsureDirectories();
        try
        {
            return new UpdateOperationLease(new FileStream(
                Path.Combine(paths.State, "update-operation.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException exception)
        {
            throw new IOException("另一个更新操作正在进行。", exception);
        }
    }

    public void Dispose() => _lock.Dispose();
}
