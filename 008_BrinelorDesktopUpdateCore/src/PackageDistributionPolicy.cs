using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// A package that offers source (third-party licences) must carry each offer as a listed file
/// under legal/; an installed package must still hold those files.
/// </summary>
internal static class PackageDistributionPolicy
{
    public static void Validate(PackageManifest manifest)
    {
        var listed = manifest.Files.Select(file => file.Path.Replace('\\', '/').TrimStart('/')).ToHashSet(StringComparer.Ordinal);
        foreach (var offer in manifest.SourceOffers ?? new Dictionary<string, string>())
        {
            if (!offer.Value.StartsWith("legal/", StringComparison.Ordinal) || !listed.Contains(offer.Value))
            {
                throw new InvalidDataException("PPKG 源码提供声明缺少许可文件：" + offer.Key);
            }
        }
    }

    public static void Validate(string root, PackageManifest manifest)
    {
        Validate(manifest);
        foreach (var offer in manifest.SourceOffers ?? new Dictionary<string, string>())
        {
            if (!File.Exists(Path.Combine(root, offer.Value.Replace('/', Path.DirectorySeparatorChar))))
            {
                throw new InvalidDataException("已安装组件缺少许可文件：" + offer.Key);
            }
        }
    }
}
