/*
 * Defines the failure raised during bearing housing generation, tagged with a field and a code,
 * and the immutable request record for one run, whose prior instance, result and migration text
 * are optional init-only extras.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed class BearingHousingGenerationException : InvalidOperationException
{
    /// <summary>
    /// Only the message reaches the base exception, while the field and code are stored alongside
    /// it.
    /// </summary>
    public BearingHousingGenerationException(string field, string code, string message) : base(message)
    {
        Field = field;
        Code = code;
    }
    public string Field { get; }
    public string Code { get; }
}

public sealed record BearingHousingGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    public CadPartSetTemplateInstance Previous { get; init; }
    public BearingHousingEvaluation Result { get; init; }
    public string MigrationHow { get; init; }
}
