using System.Reflection;

namespace Brinelor.Desktop;

/// <summary>
/// Which distribution the running program is, read from the entry assembly's
/// "Brinelor.DistributionId" metadata; "global-public" is the public distribution.
/// </summary>
internal static class DesktopDistributionPolicy
{
    private const string PublicDistributionId = "global-public";

    public static bool IsPublic { get; } = Assembly.GetEntryAssembly()?
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "Brinelor.DistributionId")?.Value == PublicDistributionId;
}
