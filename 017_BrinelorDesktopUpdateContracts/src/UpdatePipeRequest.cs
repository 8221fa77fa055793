/*
 * Request record for the update pipe, carrying an id, a command and optional activation,
 * owner-process and project details.
 */
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Update.Contracts;

public sealed record UpdatePipeRequest(
    string RequestId,
    UpdatePipeCommand Command,
#pragma warning disable CA1720
    long? ActivationSequence = null,
    int? OwnerProcessId = null,
#pragma warning restore CA1720
    string? ProjectPath = null)
{
    /// <summary>
    /// Redeclaring these positional parameters lets the attribute leave them out of the JSON when
    /// null, while ActivationSequence is still written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OwnerProcessId { get; init; } = OwnerProcessId;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectPath { get; init; } = ProjectPath;
}
