/*
 * A task record bundles its session, interaction, job, request, design context, printer and prompt
 * with timestamps; result and queue may be null.
 */
using System;

namespace TorviNia.AiServer.Contracts;

public sealed record CadUnifiedTask(
    Guid TaskId,
    string State,
    CadUnifiedSession Session,
    CadUnifiedInteraction Interaction,
    CadUnifiedJob Job,
    CadUnifiedJobRequest JobRequest,
    CadUnifiedDesignContext Context,
    CadDesignPrinter Printer,
    string Prompt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    CadTaskBusinessResult? Result = null,
    CadQueueSnapshot? Queue = null);

public sealed record CadTaskBusinessResult(
    string Completeness,
    string Source,
    string Message,
    string[] Actions,
    Guid? PreviousJobId,
    string ModelState)
{
    /// <summary>
    /// These init-only properties are outside the positional constructor, so they stay null unless
    /// set in an initializer.
    /// </summary>
    public string? Outcome { get; init; }

    public string? TechnicalDetails { get; init; }
}
