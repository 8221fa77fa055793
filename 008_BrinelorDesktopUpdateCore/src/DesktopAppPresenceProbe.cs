/*
 * Infers that another instance is running when the instance mutex cannot be taken, and releases it
 * at once if it was taken.
 */
namespace Brinelor.Desktop.Update.Core;

public static class DesktopAppPresenceProbe
{
    public static bool IsRunning(string? instanceName = null)
    {
        using DesktopSingleInstanceLock instanceLock = new(instanceName);
        return !instanceLock.TryAcquire();
    }
}
