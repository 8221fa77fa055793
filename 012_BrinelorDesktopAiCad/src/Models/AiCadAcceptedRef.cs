/*
 * Immutable record naming an accepted version, when it was accepted, and the command id.
 */
using System;

namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadAcceptedRef(
    int Version,
    DateTimeOffset At,
    string CommandId);
