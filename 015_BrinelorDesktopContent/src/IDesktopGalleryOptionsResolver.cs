using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

/// <summary>
/// 解析桌面端 Gallery 的配置选项。
/// </summary>
public interface IDesktopGalleryOptionsResolver
{
    /// <summary>
    /// Builds gallery options from the account region and the local library root folder.
    /// </summary>
    DesktopGalleryOptions Resolve(DesktopAccountRegion region, string libraryRoot);
}
