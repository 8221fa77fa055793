using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Everything the EmbossTool generator needs for one instance: its parameter values, the ids and
/// names it assigns, the origin and suite to place it in, and its <c>ResultVersion</c>. Plain data.</summary>
public sealed record EmbossToolGenerationRequest(Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin, string SuiteName, int ResultVersion)
{
    /// <summary>Drafting-text outlines, keyed by outline key.</summary>
    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }

    /// <summary>This instance's persisted output as of the last edit (null on a fresh instantiation).</summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>The already-loaded output to evaluate.</summary>
    public EmbossToolEvaluation? Result { get; init; }

    /// <summary>The already-parsed device this tool needs.</summary>
    public EmbossToolDevice? Device { get; init; }

    /// <summary>Who and what this regeneration was, for the relations it touches.</summary>
    public string? MigrationHow { get; init; }
    /// <summary>
    /// Pairs with MigrationHow under the summary above. It is kept as the string handed in, and
    /// this record never parses or checks it. Null means no audit context was supplied for this
    /// regeneration.
    /// </summary>
    public string? MigrationAt { get; init; }

    /// <summary>Pattern sources, by key. Loaded by the caller and handed over as data.</summary>
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }

    /// <summary>Encoded image bytes, by key. Loaded by the caller and handed over as data.</summary>
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }
}
