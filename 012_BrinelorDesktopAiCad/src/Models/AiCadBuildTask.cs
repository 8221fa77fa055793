/*
 * Immutable record of one build task's request count against its limit, start time, optional
 * cancellation time and phase index.
 */
using System;

namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadBuildTask(
    string TaskId,
    int RequestsUsed,
    int RequestsMax,
    DateTimeOffset StartedAt,
    DateTimeOffset? CancelledAt,
    int PhaseIndex);
