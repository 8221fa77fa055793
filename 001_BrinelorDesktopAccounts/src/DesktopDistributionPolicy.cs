using System.Reflection;

namespace Brinelor.Desktop;

/// <summary>
/// Which distribution the running program is, read from the entry assembly's metadata:
/// "Brinelor.DistributionId" ("global-public" is the public distribution) and
/// "Brinelor.UpdateServiceRoot" (the update service of the build).
/// One file, linked into each part that reads it.
/// </summary>
internal static class DesktopDistributionPolicy
{
    private const string PublicDistributionId = "global-public";

    public static bool IsPublic { get; } = ReadMetadata("Brinelor.DistributionId") == PublicDistributionId;

    /// <summary>The online model gallery is not offered in the public distribution yet.</summary>
    public static bool GalleryEnabled => !IsPublic;

    /// <summary>Online AI (AI CAD, online modeling) is not offered in the public distribution yet.</summary>
    public static bool OnlineAiEnabled => !IsPublic;

    /// <summary>A build that names no update service gets the local machine, where no feed answers.</summary>
    public static string UpdateServiceRoot { get; } = ReadMetadata("Brinelor.UpdateServiceRoot") ?? "https://localhost/";

    private static string? ReadMetadata(string key) => Assembly.GetEntryAssembly()?
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == key)?.Value;
}
