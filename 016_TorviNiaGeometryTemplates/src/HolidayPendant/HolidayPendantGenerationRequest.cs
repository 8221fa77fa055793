/*
 * Immutable request record: the positional members must be supplied at construction, while the
 * optional inputs below default to null unless set through an object initializer.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string? SuiteName,
    int ResultVersion
)
{
    /// <summary>
    /// These init-only members can only be set while the object is created, and record equality
    /// compares them along with the positional members.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public HolidayPendantModel? Model { get; init; }
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
    public HolidayPendantDevice? Device { get; init; }
    public string? SvgSource { get; init; }
    public HolidayPendantTextInput? Text { get; init; }
}
