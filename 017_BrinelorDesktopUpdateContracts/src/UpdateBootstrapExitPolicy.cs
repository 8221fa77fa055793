/*
 * Decides whether a bootstrap run counts as accepted. An observed ready handshake always does.
 * Without one, the run needs a normal exit before ready, a healthy current activation, and a
 * headless command among the arguments.
 */
namespace Brinelor.Desktop.Update.Contracts;

public static class UpdateBootstrapExitPolicy
{
    /// <summary>
    /// Whole arguments are matched case-insensitively, so "--REPAIR-CURRENT-ACTIVATION" matches but
    /// "--rollback-app-headless=x" does not.
    /// </summary>
    private static readonly HashSet<string> HeadlessCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "--repair-current-activation",
        "--rollback-app-headless"
    };

    public static bool IsAccepted(
        bool readyHandshakeObserved,
        bool normalExitBeforeReady,
        IEnumerable<string> arguments,
        bool currentActivationHealthy)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (readyHandshakeObserved)
            return true;

        return normalExitBeforeReady &&
               currentActivationHealthy &&
               arguments.Any(argument => HeadlessCommands.Contains(argument));
    }
}
