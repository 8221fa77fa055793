/*
 * Request records for a unified CAD message: a prompt and session version, optionally carrying
 * design context, printer, base job and drawing.
 */
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// The four optional members default to null and are then left out of serialized JSON.
/// </summary>
public sealed record CadUnifiedMessage(
    string Prompt,
    long SessionVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadUnifiedDesignContext? Context = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadDesignPrinter? Printer = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? BaseJobId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadDrawingInput? Drawing = null
);

/// <summary>
/// Graph stays a raw JsonElement, so this record does not check its shape.
/// </summary>
public sealed record CadUnifiedDesignContext(
    Guid ProjectId,
    long Revision,
    string ContentHash,
    System.Text.Json.JsonElement Graph,
    IReadOnlyList<string> SelectedInstances,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? SourceJobId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? SourceFileId = null
);
