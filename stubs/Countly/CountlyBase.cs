// Stand-in for the Countly analytics SDK (not served here), written from part 011's calls
// (Services/CountlySlicingTelemetryService.cs) only. Every call completes at once; nothing is
// recorded, stored or sent.
using CountlySDK.Entities;

namespace CountlySDK.CountlyCommon;

/// <summary>Static recording calls of the SDK; they record nothing.</summary>
public abstract class CountlyBase
{
    public enum ConsentFeatures
    {
        Sessions,
        Events,
        Crashes,
        Location,
        Users,
    }

    public static bool IsLoggingEnabled { get; set; }

    public static Task<bool> RecordEvent(string key, int count, Segmentation? segmentation) => Task.FromResult(false);

    public static Task<bool> RecordException(string error, string? stackTrace, Dictionary<string, string>? customInfo, bool unhandled) =>
        Task.FromResult(false);
}
