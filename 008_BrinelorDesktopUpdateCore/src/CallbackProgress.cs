/*
 * Adapts a delegate to IProgress, calling it directly on the reporting thread for each Report
 * call.
 */
namespace Brinelor.Desktop.Update.Core;

internal sealed class CallbackProgress<T> : IProgress<T>
{
    private readonly Action<T> _callback;

    public CallbackProgress(Action<T> callback)
    {
        _callback = callback;
    }

    public void Report(T value) => _callback(value);
}
