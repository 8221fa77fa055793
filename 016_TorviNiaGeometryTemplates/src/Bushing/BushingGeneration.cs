/*
 * Defines an exception that carries a field and a code alongside its message, and an immutable
 * request record bundling parameter values, identifiers, origin and version with optional extras.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

public sealed class BushingGenerationException : InvalidOperationException
{
    public BushingGenerationException(string field, string code, string message)
        : base(message) { Field = field; Code = code; }
    public string Field { get; }
    public string Code { get; }
}

public sealed record BushingGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// These three stay null unless a caller sets them in an object initializer, since the
    /// positional constructor doesn't take them.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public BushingEvaluation? Result { get; init; }
    public string? MigrationHow { get; init; }
}
