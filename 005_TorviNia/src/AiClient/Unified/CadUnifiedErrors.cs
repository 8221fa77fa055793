using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Unified;

/// <summary>
/// The body of a command that carries nothing but its idempotency key; it is sent as <c>{}</c>.
/// </summary>
internal sealed record EmptyRequestBody;

public sealed partial class CadUnifiedException
{
    public CadUnifiedException(string code, int status, TimeSpan? retryAfter, bool retryable, bool uncertain, bool billed,
        long? expectedCeilingVersion, long? responseCeilingVersion, string? catalogVersion, CadUnifiedModelQuota? modelQuota)
        : this(code, status)
    {
        RetryAfter = retryAfter;
        Retryable = retryable;
        Uncertain = uncertain;
        Billed = billed;
        ExpectedCeilingVersion = expectedCeilingVersion;
        ResponseCeilingVersion = responseCeilingVersion;
        CatalogVersion = catalogVersion;
        ModelQuota = modelQuota;
    }

    public TimeSpan? RetryAfter { get; }
    /// <summary>The service says the same request may be sent again.</summary>
    public bool Retryable { get; }
    /// <summary>The service cannot tell whether the command took effect.</summary>
    public bool Uncertain { get; }
    /// <summary>The failed request was still charged.</summary>
    public bool Billed { get; }
    public long? ExpectedCeilingVersion { get; }
    public long? ResponseCeilingVersion { get; }
    public string? CatalogVersion { get; }
    public CadUnifiedModelQuota? ModelQuota { get; }
}

/// <summary>
/// Reads the JSON error body of a failed CAD service call (web names: <c>code</c>,
/// <c>retryAfterSeconds</c>, <c>retryable</c>, <c>uncertain</c>, <c>billed</c>,
/// <c>expectedCeilingVersion</c>, <c>responseCeilingVersion</c>, <c>catalogVersion</c>,
/// <c>modelQuota</c>). A body that is not such an object, or names no code, reads as
/// SERVICE_ERROR. The ceiling versions belong to a version conflict and are kept only for one.
/// </summary>
internal static class GatewayError
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal sealed record Body(string Code, int? RetryAfterSeconds, bool Retryable, bool Uncertain, bool Billed,
        long? ExpectedCeilingVersion, long? ResponseCeilingVersion, string? CatalogVersion, CadUnifiedModelQuota? ModelQuota)
    {
        public TimeSpan? RetryAfter => RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(Math.Max(0, seconds)) : null;
    }

    public static Body Unified(byte[] content, bool conflict = false)
    {
        Body? body = null;
        try { body = JsonSerializer.Deserialize<Body>(content, Json); }
        catch (JsonException) { }
        if (body is null || string.IsNullOrWhiteSpace(body.Code))
            body = new Body("SERVICE_ERROR", null, false, false, false, null, null, null, null);
        return conflict ? body : body with { ExpectedCeilingVersion = null, ResponseCeilingVersion = null };
    }
}
