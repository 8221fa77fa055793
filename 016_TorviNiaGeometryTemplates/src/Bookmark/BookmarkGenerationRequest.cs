using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Everything BookmarkGeometry needs to generate one instance.</summary>
public sealed record BookmarkGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Null when the request carries no text outlines.
    /// </summary>
    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }

    /// <summary>
    /// Null when the request carries no earlier instance.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>
    /// Declared without a nullable marker, and it has no initializer, so a request built without an
    /// init of Result holds default for this type.
    /// </summary>
    public BookmarkEvaluation Result { get; init; }
    public BookmarkDevice? Device { get; init; }
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }

    /// <summary>Pattern attachment bodies by parameter name; absent = design's own.</summary>
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }
    /// <summary>Image bodies by parameter name; absent = design's own.</summary>
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }
}
