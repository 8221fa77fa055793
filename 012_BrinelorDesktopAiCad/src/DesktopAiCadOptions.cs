/*
 * Picks the AI CAD service base address from a fixed official address, a fixed global address or a
 * local-development address, and records the app version and build number from assembly metadata.
 * The parameterless constructor reads an environment-variable override and the metadata, then
 * delegates to the internal constructor, which can also be called directly with explicit values.
 * The local address is used only when the override equals it; any other override is ignored.
 * ResolveBaseAddress then maps an account region to an address, and the local-development flag
 * wins over the region.
 */
using System.Reflection;

namespace Brinelor.Desktop.AiCad;

/// <summary>统一 CAD 地址、版本和本地开发开关</summary>
public sealed class DesktopAiCadOptions
{
    public const string UnifiedUrlEnvironmentVariable = "TORVINIA_UNIFIED_URL";

    public static readonly Uri OfficialUnifiedBaseAddress = new("https://aicadv2.cad-service.example/");
    public static readonly Uri GlobalUnifiedBaseAddress = new("https://aicad.cad-global.example/");
    public static readonly Uri LocalDevelopmentBaseAddress = new("http://127.0.0.1:5098/");

    public DesktopAiCadOptions()
        : this(ReadOverride(), ReadMetadata("Brinelor.AppVersion"), ReadMetadata("Brinelor.BuildNumber"))
    {
    }

    internal DesktopAiCadOptions(
        Uri? localOverride,
        string appVersion,
        string buildNumber)
    {
        // A parsed override that differs from the local address, for example a different host or
        // port, leaves local false, so the official address is chosen.
        var local = localOverride is not null && localOverride == LocalDevelopmentBaseAddress;
        // When the distribution policy disables online AI, this property holds null and
        // ResolveBaseAddress throws instead of returning an address.
        UnifiedBaseAddress = DesktopDistributionPolicy.OnlineAiEnabled
            ? local ? LocalDevelopmentBaseAddress : OfficialUnifiedBaseAddress
            : null!;
        AllowUnifiedLocalDevelopment = local;
        AppVersion = appVersion;
        BuildNumber = buildNumber;
    }

    public Uri UnifiedBaseAddress { get; }

    public Uri ResolveBaseAddress(Accounts.DesktopAccountRegion region)
    {
        if (!DesktopDistributionPolicy.OnlineAiEnabled)
            throw new NotSupportedException("Online AI CAD is unavailable in this distribution.");
        // Any region other than China or Global throws, so callers must know the region before
        // resolving.
        return region switch
        {
            Accounts.DesktopAccountRegion.China =>
                AllowUnifiedLocalDevelopment ? LocalDevelopmentBaseAddress : OfficialUnifiedBaseAddress,
            Accounts.DesktopAccountRegion.Global =>
                AllowUnifiedLocalDevelopment ? LocalDevelopmentBaseAddress : GlobalUnifiedBaseAddress,
            _ => throw new InvalidOperationException("CAD_REGION_REQUIRED")
        };
    }
    public bool AllowUnifiedLocalDevelopment { get; }
    public string AppVersion { get; }
    public string BuildNumber { get; }
    public string Edition => "BrinelorDesktop";

    private static Uri? ReadOverride()
    {
        return Uri.TryCreate(Environment.GetEnvironmentVariable(UnifiedUrlEnvironmentVariable), UriKind.Absolute, out var uri) ? uri : null;
    }

    private static string ReadMetadata(string key)
    {
        var value = typeof(DesktopAiCadOptions).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;
        // Falls back to the assembly version, then to "0" when the assembly has none, so the
        // result is never null.
        return value ?? typeof(DesktopAiCadOptions).Assembly.GetName().Version?.ToString() ?? "0";
    }
}
