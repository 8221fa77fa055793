/*
 * Decides whether the desktop app must render in software. That is the case when the stored
 * preference is SoftwareCompatibility or when the environment variable is 1, true, yes or on,
 * compared without regard to case. Configure stores the preference atomically and raises
 * RenderingModeChanged only when that combined answer changes.
 */
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopRenderingPolicy
{
    internal const string ForceSoftwareRenderingEnvironmentVariable =
        "BRINELOR_DESKTOP_FORCE_SOFTWARE_RENDERING";

    /// <summary>
    /// The preference is kept as an int so that Volatile.Read and Interlocked.Exchange can share it
    /// across threads.
    /// </summary>
    private static int s_renderingMode;

    internal static event EventHandler? RenderingModeChanged;

    internal static bool IsSoftwareRenderingForced
    {
        get
        {
            return Volatile.Read(in s_renderingMode)
                == (int)DesktopRenderingModePreference.SoftwareCompatibility
                || IsEnvironmentSoftwareRenderingForced();
        }
    }

    internal static void Configure(DesktopRenderingModePreference renderingMode)
    {
        // Integers cast to the enum that name no member are rejected, so only defined modes are
        // stored.
        if (!Enum.IsDefined(renderingMode))
        {
            throw new ArgumentOutOfRangeException(nameof(renderingMode));
        }

        // The forced state is sampled before and after the swap. Switching between two
        // non-software modes raises no event, and neither does any change while the environment
        // variable already forces software.
        var wasSoftwareForced = IsSoftwareRenderingForced;
        Interlocked.Exchange(ref s_renderingMode, (int)renderingMode);
        if (wasSoftwareForced != IsSoftwareRenderingForced)
        {
            RenderingModeChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    private static bool IsEnvironmentSoftwareRenderingForced()
    {
        var value = Environment.GetEnvironmentVariable(ForceSoftwareRenderingEnvironmentVariable);
        return value is not null
            && (value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }
}
