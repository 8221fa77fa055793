/*
 * Declares the academy content contract: turning a URL string into a browser Uri, and loading a
 * snapshot for a given machine name and language.
 */
using System.Net.Http;
using System.Text.Json;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public interface IDesktopAcademyService
{
    Task<Uri> ResolveBrowserUriAsync(
        string url,
        CancellationToken cancellationToken = default);

    Task<DesktopAcademySnapshot> LoadAsync(
        string machineName,
        string language,
        CancellationToken cancellationToken = default);
}
