using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Generation failure. `Field` is the parameter name the failure refers to;
/// `Code` identifies the kind of failure.
/// </summary>
public sealed class SplitCollarGenerationException : InvalidOperationException
{
    /// <summary>
    /// Field and Code are kept apart from the message so callers can point the failure at one
    /// parameter and branch on its kind without parsing text.
    /// </summary>
    public SplitCollarGenerationException(string field, string code, string message)
        : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }
    public string Code { get; }
}

/// <summary>
/// One generation inquiry. ItemIds/Names carry the member identities;
/// Previous + Result carry the earlier state of the same instance; Dormant +
/// MigrationHow carry dormant print members and how to migrate them.
/// </summary>
public sealed record SplitCollarGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Previous and Result are optional: a first generation for this instance leaves both null, so
    /// readers must handle their absence.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public SplitCollarEvaluation? Result { get; init; }
    /// <summary>
    /// Dormant is null when no dormant print members exist; MigrationHow is read alongside it.
    /// </summary>
    public IReadOnlyDictionary<string, SplitCollarDormantPrintMember>? Dormant { get; init; }
    public string? MigrationHow { get; init; }
}
