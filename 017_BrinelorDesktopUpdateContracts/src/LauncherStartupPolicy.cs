/*
 * Decides a launch outcome. A ready signal or a clean exit accepts, a non-zero exit rolls back,
 * and otherwise it waits until observation expires, then accepts.
 */
namespace Brinelor.Desktop.Update.Contracts;

public static class LauncherStartupPolicy
{
    public static LauncherStartupDecision Decide(
        bool ready,
        bool hasExited,
        int exitCode,
        bool observationExpired)
    {
        if (ready)
            return LauncherStartupDecision.Accept;

        if (hasExited)
            return exitCode == 0
                ? LauncherStartupDecision.Accept
                : LauncherStartupDecision.Rollback;

        return observationExpired
            ? LauncherStartupDecision.Accept
            : LauncherStartupDecision.Wait;
    }
}
