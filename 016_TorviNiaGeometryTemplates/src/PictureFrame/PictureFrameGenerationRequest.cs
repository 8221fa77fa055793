/*
 * Holds the input for picture frame generation, an exception naming a failing field and code, and
 * a plane given by an id, normal and D.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public sealed class PictureFrameGenerationException : InvalidOperationException
{
    /// <summary>
    /// Only the message goes to the base exception; field and code are kept apart for callers to
    /// read.
    /// </summary>
    public PictureFrameGenerationException(
        string field,
        string code,
        string message)
        : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }

    public string Code { get; }
}

public sealed record PictureFrameGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Init-only and optional: unset, these stay null and Device keeps its type's default.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    public PictureFrameModel? Model { get; init; }

    public string? MigrationHow { get; init; }

    public string? MigrationAt { get; init; }

    public PictureFrameDevice Device { get; init; }
}

public sealed record PictureFrameSectionPlane(
    string Id,
    CadVector3 Normal,
    double D);
