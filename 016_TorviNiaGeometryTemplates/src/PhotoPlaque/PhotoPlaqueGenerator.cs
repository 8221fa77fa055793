using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>Raised when the supplied parameter values cannot be generated.</summary>
public sealed class PhotoPlaqueGenerationException(string field, string code, string message)
    : InvalidOperationException(message)
{
    /// <summary>Parameter that caused the failure, or empty for overall request validation.</summary>
    public string Field { get; } = field;

    /// <summary>Machine-readable code identifying the failure.</summary>
    public string Code { get; } = code;
}

/// <summary>Input for generating a photo plaque's geometry.</summary>
public sealed record PhotoPlaqueGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>The instance being replaced, if the request is a save of an existing plaque.</summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>The stored result matching <see cref="Previous"/>, if any.</summary>
    public PhotoPlaqueResult? Result { get; init; }

    /// <summary>Why the stored result for this request cannot be derived.</summary>
    public string? MigrationHow { get; init; }

    /// <summary>Instant the prior result was last produced.</summary>
    public string? MigrationAt { get; init; }

    /// <summary>Modelling device.</summary>
    public PhotoPlaqueDevice? Device { get; init; }

    /// <summary>Carrier, limits and slot layout.</summary>
    public PhotoPlaqueSource? Source { get; init; }

    /// <summary>Opaque-key to image bytes, for parameters sourced from a photo item.</summary>
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }

    /// <summary>Opaque-key to stored text fields, for parameters sourced from a drawing item.</summary>
    public IReadOnlyDictionary<string, PhotoPlaqueStoredField>? SignalFields { get; init; }
}

/// <summary>A plane used to section the plaque geometry.</summary>
public sealed record PhotoPlaqueSectionPlane(string Id, CadVector3 Normal, double D, bool Horizontal, double At);
