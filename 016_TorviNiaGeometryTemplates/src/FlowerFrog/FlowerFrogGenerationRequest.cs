/*
 * Defines the error raised on a broken input or guard, which carries the failing field and a code
 * beside its message, and the immutable request record. The positional values are fixed at
 * construction, while the optional properties below can be set only in an object initializer or a
 * with-expression.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// Thrown when a FlowerFrog input or guard violates the published contract.
/// </summary>
public sealed class FlowerFrogGenerationException : InvalidOperationException
{
    /// <summary>
    /// Field and Code are stored as given, with no check for null or empty values.
    /// </summary>
    public FlowerFrogGenerationException(string field, string code, string message)
        : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }
    public string Code { get; }
}

/// <summary>
/// One immutable FlowerFrog generation request.
/// </summary>
public sealed record FlowerFrogGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Each optional property is null unless it is initialized, and with-expressions copy the other
    /// values into a new record.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public FlowerFrogModel? Model { get; init; }
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
    public FlowerFrogDevice? Device { get; init; }
}
