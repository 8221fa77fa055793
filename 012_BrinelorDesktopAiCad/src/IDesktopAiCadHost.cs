/*
 * Declares what the desktop host must provide to the AI CAD code: the data directory, preferences,
 * options, the current account and token, authorized HTTP sending, localization and project
 * loading. Two members have default bodies: the service address comes from the options, and the
 * transport wrapper returns the handler unchanged.
 */
using System.Net.Http;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

/// <summary>Desktop 提供给 AI CAD 工作台的能力边界</summary>
public interface IDesktopAiCadHost
{
    string AppDataDirectory { get; }
    DesktopAiCadPreferences Preferences { get; }
    DesktopAiCadOptions Options { get; }
    string CurrentAccountScope { get; }
    string? CurrentAccessToken { get; }
    event EventHandler? AuthenticationRequired;
    Task<string> GetTokenAsync(CancellationToken cancellationToken);
    Task<HttpResponseMessage> AuthorizedSendAsync(
        HttpClient transport,
        Func<CancellationToken, Task<HttpRequestMessage>> createRequest,
        CancellationToken cancellationToken);
    string Localize(string text);
    Task<CadProjectSnapshot> LoadProjectAsync(string location, CancellationToken cancellationToken);
    Uri CurrentServiceBaseAddress => Options.UnifiedBaseAddress;
    HttpMessageHandler WrapTransport(HttpMessageHandler inner) => inner;
}

/// <summary>账户身份</summary>
internal static class AiCadAccountIdentity
{
    internal static string CurrentScope(IDesktopAiCadHost host) =>
        host.CurrentAccountScope;
}

/// <summary>一次认证通知及其精确目标服务。</summary>
internal sealed class AiCadAuthenticationNotice(
    string scope,
    string version,
    Func<(string Scope, string ServiceBaseAddress)> current) : EventArgs
{
    /// <summary>
    /// Calls the delegate on every access, so the result reflects the account at the time of the
    /// check. Scope must match, and the delegate's second element must equal the version passed in.
    /// </summary>
    internal bool IsCurrent
    {
        get
        {
            var value = current();
            return value.Scope == scope && value.ServiceBaseAddress == version;
        }
    }
}
