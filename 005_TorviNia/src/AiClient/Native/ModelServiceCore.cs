/*
 * Validates a model service configuration and turns it into a normalized base URI, then derives
 * the protocol endpoint from that base and a SHA-256 fingerprint of the settings. Endpoint and
 * Fingerprint both call ValidateBaseUri first, so any invalid field throws before a URI or hash is
 * produced. The capabilities record pairs a fingerprint string with per-feature test results.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.AiClient.Native;

public sealed record CadModelServiceConfiguration(
    Guid Id,
    CadModelProtocol Protocol,
    string BaseUrl,
    string Model)
{
    public string DisplayName { get; init; } = "Model service";
    public bool NoAuthentication { get; init; }
    public long CredentialRevision { get; init; }
    public int TimeoutSeconds { get; init; } = 60;
    public int MaximumOutputTokens { get; init; } = 4096;
    public bool JsonObjectOutput { get; init; }
    /// <summary>Optional per-task budget.</summary>
    public CadModelTaskBudget? TaskBudget { get; init; }
    /// <summary>Optional price table used to validate the budget.</summary>
    public CadModelTokenPrices? TokenPrices { get; init; }
    /// <summary>Official-account turn context; never serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CadOfficialTurnContext? OfficialContext { get; init; }

    public Uri ValidateBaseUri()
    {
        // Prices are validated first because the budget is then checked against them.
        TokenPrices?.Validate();
        TaskBudget?.Validate(TokenPrices);
        if (Id == Guid.Empty || !Enum.IsDefined(Protocol) ||
            string.IsNullOrWhiteSpace(Model) || Model.Length > 200 ||
            Model.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 100 ||
            CredentialRevision < 0 ||
            TimeoutSeconds is < 1 or > 120 ||
            MaximumOutputTokens is < 128 or > 32768 ||
            (JsonObjectOutput && Protocol != CadModelProtocol.ChatCompletions) ||
            string.IsNullOrWhiteSpace(BaseUrl) ||
            BaseUrl.Length > 2048 || BaseUrl.Any(char.IsControl))
        {
            throw new InvalidDataException("模型服务配置字段无效。");
        }
        var value = BaseUrl.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            value.Contains('\\'))
        {
            throw new InvalidDataException("模型服务须使用不含凭据、查询串或片段的 HTTP(S) 基地址。");
        }
        var authorityStart = value.IndexOf("://", StringComparison.Ordinal) + 3;
        var authority = value[authorityStart..].Split('/')[0];
        var host = authority.StartsWith('[')
            ? authority[..(authority.IndexOf(']') + 1)]
            : authority.Split(':')[0];
        var loopback = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host == "127.0.0.1" || host == "[::1]";
        // Plain HTTP or no authentication is accepted only for the three loopback hosts.
        if ((uri.Scheme != "https" || NoAuthentication) && !loopback)
        {
            throw new InvalidDataException("仅 localhost、127.0.0.1 与 ::1 允许 HTTP 或无认证。");
        }
        var normalizedPath = uri.AbsolutePath.TrimEnd('/');
        var decodedPath = Uri.UnescapeDataString(normalizedPath);
        // Uri.AbsolutePath already has dot segments collapsed, so the raw path after the authority
        // is also decoded and checked for "." and ".." parts.
        var encodedPath = value[(authorityStart + authority.Length)..];
        if (Uri.UnescapeDataString(encodedPath).Split('/').Any(part => part is "." or "..") ||

            encodedPath.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
            encodedPath.Contains("%5c", StringComparison.OrdinalIgnoreCase) ||
            decodedPath.Contains('\\') || decodedPath.Split('/').Any(part => part is "." or "..") ||
            decodedPath.Contains("//", StringComparison.Ordinal))
        {
            throw new InvalidDataException("模型服务路径不允许路径折叠或编码分隔符。");
        }
        // A full endpoint is rejected because Endpoint appends its own suffix to the base.
        if (decodedPath.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ||
            decodedPath.EndsWith("/responses", StringComparison.OrdinalIgnoreCase) ||
            decodedPath.EndsWith("/messages", StringComparison.OrdinalIgnoreCase) ||
            decodedPath.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("请填写基地址，勿填写具体模型接口端点。");
        }
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + (normalizedPath.Length == 0 ? "/v1" : normalizedPath) + "/");
    }

    public Uri Endpoint()
    {
        var uri = ValidateBaseUri();
        // Any other protocol value throws, so it can have no endpoint here.
        var suffix = Protocol switch
        {
            CadModelProtocol.ChatCompletions => "chat/completions",
            CadModelProtocol.Responses => "responses",
            CadModelProtocol.AnthropicMessages => "messages",
            _ => throw new InvalidOperationException("官方服务必须通过官方账户网关。")
        };
        return new Uri(uri, suffix);
    }

    /// <summary>
    /// The hash covers the normalized base rather than the raw BaseUrl, and leaves out DisplayName
    /// and OfficialContext. Renaming a service keeps the fingerprint, while changing
    /// CredentialRevision or a budget changes it.
    /// </summary>
    public string Fingerprint() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { Id, Protocol, Base = ValidateBaseUri().AbsoluteUri, Model, NoAuthentication,
                CredentialRevision, TimeoutSeconds, MaximumOutputTokens, JsonObjectOutput,
                TaskBudget, TokenPrices }))));
}

/// <summary>Identifies the task, project, base revision and scope of an official-account turn.</summary>
public sealed record CadOfficialTurnContext(Guid TaskId, Guid ProjectId, long BaseRevision, string Scope);
/// <summary>
/// Records which features were found available for one configuration fingerprint, with the test
/// time and a status text.
/// </summary>
public sealed record CadModelCapabilities(
    string ConfigurationFingerprint,
    DateTimeOffset TestedAt,
    bool Text,
    bool Tools,
    bool StructuredPlan,
    bool Vision,
    string Status);
