// Stand-in for the Countly analytics SDK (not served here), written from part 011's calls
// (Services/CountlySlicingTelemetryService.cs) only. Every call completes at once; nothing is
// recorded, stored or sent.
using CountlySDK.CountlyCommon;

namespace CountlySDK.Entities;

/// <summary>Settings handed to <see cref="Countly.Init"/>.</summary>
public sealed class CountlyConfig
{
    public string? serverUrl;
    public string? appKey;
    public string? appVersion;
    public string? developerProvidedDeviceId;
    public Dictionary<CountlyBase.ConsentFeatures, bool>? givenConsent;

    public void DisableLocation()
    {
    }
}

/// <summary>Key/value dimensions of an event.</summary>
public sealed class Segmentation
{
    public void Add(string key, string value)
    {
    }
}
