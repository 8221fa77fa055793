/*
 * Serializes a privacy consent marker to JSON and checks that a stored string matches the same
 * schema, source and policy version with a set timestamp.
 */
using System.Text.Json;

namespace PriraFen.Core.Compliance;

public sealed record ExplicitPrivacyConsent(int Schema, string Source, string PolicyVersion, DateTimeOffset AtUtc)
{
    public static string Create(DateTimeOffset now) =>
        JsonSerializer.Serialize(new ExplicitPrivacyConsent(1, "privacy-button", "20261022", now));

    public static bool IsTrusted(string? json)
    {
        try
        {
            // Null input becomes the JSON literal null, which yields null and fails the check.
            var value = JsonSerializer.Deserialize<ExplicitPrivacyConsent>(json ?? "null");
            return value != null && value.Schema == 1 && value.Source == "privacy-button" &&
                value.PolicyVersion == "20261022" && value.AtUtc != default;
        }
        catch (JsonException) { return false; }
    }
}
