/*
 * On Windows, reaches through non-public Avalonia members to the default compositor's render timer
 * and raises its DesiredFps to at least 90, reporting the outcome through GpuRuntimeDiagnostics.
 * Configure walks Compositor.Loop and then the loop's Timer by reflection, and hands whatever it
 * finds to TryConfigureTimer. TryConfigureTimer checks the timer's exact type, its assembly and an
 * int DesiredFps it can read and write before it writes anything. A mismatch or a caught
 * reflection error produces a diagnostic report and leaves the timer untouched.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Raises the desired rate of Avalonia's composition render timer on Windows to at least 90 FPS.
/// Higher existing DesiredFps values and unsupported internals are left unchanged.
/// </summary>
internal static class DesktopRenderPacing
{
    /// <summary>
    /// These attributes keep the properties reached by name below from being trimmed away, so the
    /// reflection lookups can still find them.
    /// </summary>
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicProperties,
        typeof(Compositor))]
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicProperties,
        "Avalonia.Rendering.DefaultRenderLoop",
        "Avalonia.Base")]
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.PublicProperties,
        "Avalonia.Rendering.SleepLoopRenderTimer",
        "Avalonia.Base")]
    internal static void Configure()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var compositor = Compositor.TryGetDefaultCompositor();
            if (compositor is null)
            {
                return;
            }

            // Loop and Timer are looked up by name. If either property is absent, the
            // null-conditional chain yields a null timer, which TryConfigureTimer rejects.
            var renderLoop = typeof(Compositor)
                .GetProperty("Loop", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(compositor);
            var timer = renderLoop?.GetType()
                .GetProperty("Timer", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(renderLoop);

            if (!TryConfigureTimer(
                    timer,
                    out var previousDesiredFps,
                    out var currentDesiredFps))
            {
                GpuRuntimeDiagnostics.Report("RENDER_PACING_UNAVAILABLE|reason=UnsupportedTimerContract");
                return;
            }

            // A report is written only when the rate was actually raised. A timer already at 120
            // gives 120 for both values and logs nothing.
            if (currentDesiredFps != previousDesiredFps)
            {
                GpuRuntimeDiagnostics.Report(
                    $"RENDER_PACING|timer=SleepLoopRenderTimer|previous={previousDesiredFps}|current={currentDesiredFps}|idleSchedulingUnchanged=True");
            }
        }
        catch (Exception exception) when (exception is TargetInvocationException or MemberAccessException or ArgumentException)
        {
            // Only these reflection-related exception types are caught; any other exception
            // propagates to the caller.
            GpuRuntimeDiagnostics.Report("RENDER_PACING_UNAVAILABLE|error=" + exception.GetType().Name);
        }
    }

    internal static bool TryConfigureTimer(
        object? timer,
        out int previous,
        out int current)
    {
        previous = current = 0;
        // Every guard must pass before the write. A null timer, another type or assembly, a
        // DesiredFps that is not a readable and writable int, or a value below 1 returns false
        // with both outputs at 0.
        if (timer?.GetType().FullName != "Avalonia.Rendering.SleepLoopRenderTimer"
            || timer.GetType().Assembly.GetName().Name != "Avalonia.Base"
            || timer.GetType().GetProperty("DesiredFps") is not { CanRead: true, CanWrite: true } desiredFpsProperty
            || desiredFpsProperty.PropertyType is not { } desiredFpsType
            || desiredFpsType != typeof(int)
            || desiredFpsProperty.GetValue(timer) is not int currentValue
            || currentValue < 1)
        {
            return false;
        }

        previous = currentValue;
        // For example, 60 becomes 90 and is written back, while 144 stays 144 and nothing is
        // written.
        current = Math.Max(90, currentValue);
        if (current != previous)
        {
            desiredFpsProperty.SetValue(timer, current);
        }

        return true;
    }
}
