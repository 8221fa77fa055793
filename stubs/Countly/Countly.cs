// Stand-in for the Countly analytics SDK (not served here), written from part 011's calls
// (Services/CountlySlicingTelemetryService.cs) only. Every call completes at once; nothing is
// recorded, stored or sent.
using CountlySDK.Entities;

namespace CountlySDK;

/// <summary>The SDK's session entry point; Init/SessionBegin/SessionEnd do nothing.</summary>
public sealed class Countly
{
    public static Countly Instance { get; } = new();

    private Countly()
    {
    }

    public Task Init(CountlyConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return Task.CompletedTask;
    }

    public Task SessionBegin() => Task.CompletedTask;

    public Task SessionEnd() => Task.CompletedTask;
}
