using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>Safe public evaluation failure.</summary>
public sealed class NapkinRingGenerationException(
    string field,
    string code,
    string message) : InvalidOperationException(message)
{
    /// <summary>Machine field path or device tab.</summary>
    public string Field { get; } = field;

    /// <summary>Stable safe diagnostic code.</summary>
    public string Code { get; } = code;
}

/// <summary>One fixed print slot.</summary>
public sealed record NapkinRingPrintSlot(
    string Role,
    CadRigidPose Frame,
    double Dx,
    double Dy,
    double Dz,
    IReadOnlyList<double> Size);

/// <summary>Server request before the item graph is built.</summary>
public sealed record NapkinRingGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>Caller-extracted font outlines.</summary>
    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }

    /// <summary>Previous durable instance.</summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>Cached generation result.</summary>
    public NapkinRingEvaluation? Result { get; init; }

    /// <summary>Device data supplied by the caller.</summary>
    public NapkinRingDevice? Device { get; init; }

    /// <summary>Migration method for a device id transition.</summary>
    public string? MigrationHow { get; init; }

    /// <summary>Server timestamp passed in by the caller for a migration apply.</summary>
    public string? MigrationAt { get; init; }

    /// <summary>Pattern rows a shape node references.</summary>
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }

    /// <summary>Image source bytes a shape node references.</summary>
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }
}
