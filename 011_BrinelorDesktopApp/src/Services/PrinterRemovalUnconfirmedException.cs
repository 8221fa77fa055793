namespace Brinelor.Desktop.App.Services;

/// <summary>
/// The cloud accepted an unbind request, but the account's device directory has not (yet) confirmed
/// that the printer is gone; the caller reports the removal as submitted, not as done.
/// </summary>
public sealed class PrinterRemovalUnconfirmedException : InvalidOperationException
{
    public PrinterRemovalUnconfirmedException()
        : base("云端已接受解绑请求，但设备目录尚未确认移除。")
    {
    }

    public PrinterRemovalUnconfirmedException(Exception innerException)
        : base("云端已接受解绑请求，但设备目录尚未确认移除。", innerException)
    {
    }
}
