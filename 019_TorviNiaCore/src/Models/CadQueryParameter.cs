using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

/// <summary>
/// Represents a single parameter present in a CadQuery model.
/// </summary>
public sealed record CadQueryParameter(
    string Id,
    string Label,
    string Unit,
    double Value,
    double Minimum,
    double Maximum
)
{
    /// <summary>
    /// Excluded from JSON, so a deserialized parameter always comes back editable; the init default
    /// supplies true.
    /// </summary>
    [JsonIgnore]
    public bool IsEditable { get; init; } = true;

    /// <summary>
    /// Also excluded from JSON; deserialized parameters have a null reason.
    /// </summary>
    [JsonIgnore]
    public string? ReadOnlyReason { get; init; }
}
