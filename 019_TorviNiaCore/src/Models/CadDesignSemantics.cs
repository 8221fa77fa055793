using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

/// <summary>
/// Project-local mechanical design facts used to resolve user intent.
/// </summary>
public sealed record CadDesignSemantics
{
    /// <summary>Computed requirement closure used by the platform-neutral resolver.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadActiveRequirementSet? ActiveRequirementSet { get; init; }
    /// <summary>
    /// Every collection starts empty rather than null, so a freshly built instance, or deserialized
    /// JSON that omits the property, can be enumerated without null checks.
    /// </summary>
    public CadDesignImportSource[] Imports { get; init; } = [];
    public CadDesignEntitySemantic[] EntitySemantics { get; init; } = [];
    /// <summary>
    /// Kept beside Requirements as a separate counter; nothing in this record changes it when the
    /// array is replaced via with-expressions.
    /// </summary>
    public int RequirementRevision { get; init; }
    public CadDesignRequirement[] Requirements { get; init; } = [];
    public CadDesignConstraint[] Constraints { get; init; } = [];
    public CadDesignAssumption[] Assumptions { get; init; } = [];
    /// <summary>
    /// Same empty-array default as the other collections.
    /// </summary>
    public CadDesignParameterInterface[] ParameterInterfaces { get; init; } = [];
    public CadDesignTemplateSource[] Templates { get; init; } = [];
}

/// <summary>Point-in-time input-file provenance without a filesystem-dependent path.</summary>
public sealed record CadDesignImportSource(
    string Id,
    string FileName,
    string Format,
    string Sha256,
    Guid[] ObjectIds,
    string RebuildCapability = "retained_geometry");

/// <summary>A user/AI designation for a selected object or feature.</summary>
public sealed record CadDesignEntitySemantic(
    string Id,
    string Label,
    string Purpose,
    Guid? ObjectId,
    string? FeatureId)
{
    /// <summary>
    /// Omitted from JSON when null, so semantics written without a version serialize without a
    /// Version key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Version { get; init; }
}

/// <summary>Generator identity plus the minimal parameter values that must not be replaced by the AI.</summary>
public sealed record CadDesignTemplateSource(
    string Id,
    string CatalogKey,
    string GeneratorId,
    int GeneratorVersion,
    int ParameterSchemaVersion,
    Dictionary<string, string> Parameters,
    Guid[] ObjectIds);
