/*
 * Classifies gateway rate-limit errors and computes when a query may retry.
 */
namespace Brinelor.Desktop.AiCad.Models;

public static class AiCadQueryPolicy
{
    public static bool IsRateLimited(string code) => code == "AI_GATEWAY_RATE_LIMITED";

    /// <summary>
    /// A retry-after of 4 s, or none, gives now plus 10 s, while 30 s is kept as given.
    /// </summary>
    public static DateTimeOffset RetryAt(DateTimeOffset now, TimeSpan? retryAfter) =>
        now.Add(retryAfter is { } value && value.TotalSeconds > 10 ? value : TimeSpan.FromSeconds(10));
}
