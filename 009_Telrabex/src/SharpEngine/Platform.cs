namespace Telrabex.SharpEngine;

/// <summary>
/// Platform names that a licence can be given for.
/// </summary>
internal static class Platform
{
    public const string Any = "Any";
    public const string All = "All";
    public const string NetCore = "NetCore";
    public const string Framework = "Framework";
    public const string WPF = "WPF";
    public const string WinUI = "WinUI";
    public const string UWP = "UWP";
    public const string iOS = "iOS";
    public const string Android = "Android";
}
