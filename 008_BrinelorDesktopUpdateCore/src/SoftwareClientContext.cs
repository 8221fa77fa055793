using System.Reflection;

namespace Brinelor.Desktop.Update.Core;

/// <summary>客户端注册需要的中央 Manager 与 App 版本。</summary>
public sealed record SoftwareClientContext(string ManagerVersion, string? AppVersion = null)
{
    /// <summary>
    /// Throws InvalidOperationException when the manager version is missing or blank, and turns a
    /// blank app version into null.
    /// </summary>
    public static SoftwareClientContext FromAssembly(Assembly assembly)
    {
        // Only keys with the ordinal "Brinelor." prefix are kept. ToDictionary throws if the same
        // key is declared twice.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(item => item.Key.StartsWith("Brinelor.", StringComparison.Ordinal))
            .ToDictionary(item => item.Key, item => item.Value ?? string.Empty, StringComparer.Ordinal);
        string manager = metadata.GetValueOrDefault("Brinelor.ManagerVersion") ?? string.Empty;
        string app = metadata.GetValueOrDefault("Brinelor.AppVersion") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(manager))
        {
            throw new InvalidOperationException("缺少中央 Manager 版本元数据。");
        }

        return new SoftwareClientContext(manager, string.IsNullOrWhiteSpace(app) ? null : app);
    }
}
