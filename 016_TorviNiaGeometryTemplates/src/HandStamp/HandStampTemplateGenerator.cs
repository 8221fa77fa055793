/*
 * Describes a hand stamp generation: its inputs, a failure type and a print slot shape. The
 * request record carries parameters, item ids and names keyed by string, an origin, and optional
 * settable state such as prior results, sources and a boolean kernel. The exception attaches a
 * field and a code to a failure message.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed class HandStampGenerationException(string field, string code, string message)
    : InvalidOperationException(message)
{
    public string Field { get; } = field;

    public string Code { get; } = code;
}

public sealed record HandStampGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Wraps a single item id and name under the ordinal key "body", so ItemId and Name return them
    /// unchanged.
    /// </summary>
    public HandStampGenerationRequest(Guid instanceId, IReadOnlyDictionary<string, TemplateParameterValue> parameters, Guid itemId, string name, CadVector3 origin, string suiteName, int resultVersion)
        : this(instanceId, parameters, new Dictionary<string, Guid>(StringComparer.Ordinal) { ["body"] = itemId }, new Dictionary<string, string>(StringComparer.Ordinal) { ["body"] = name }, origin, suiteName, resultVersion)
    {
    }

    /// <summary>
    /// Yields Guid.Empty when ItemIds has no "body" entry.
    /// </summary>
    public Guid ItemId => ItemIds.GetValueOrDefault("body");

    /// <summary>
    /// A missing "body" entry or a null name both give an empty string.
    /// </summary>
    public string Name => Names.GetValueOrDefault("body") ?? "";

    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }

    public CadPartSetTemplateInstance? Previous { get; init; }

    public HandStampEvaluation? Result { get; init; }

    public HandStampDevice? Device { get; init; }

    public string? MigrationHow { get; init; }

    public string? MigrationAt { get; init; }

    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }

    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }

    public DeskPlateBooleanKernel Kernel { get; init; }
}

public sealed record HandStampPrintSlot(
    string Role,
    CadRigidPose Frame,
    double Dx,
    double Dy,
    double Dz,
    IReadOnlyList<double> Size,
    double Left);
