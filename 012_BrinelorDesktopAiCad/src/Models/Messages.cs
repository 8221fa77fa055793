/*
 * Immutable records for messages between the LLM and the CAD side: clarifying questions, a
 * revisioned plan built from nested key-value and change records, and a confirmation. Being
 * records, they compare by value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.AiCad.Models;

// LLM -> CAD (the "questions [chips]" block)
public sealed record AiCadQuestion(
    string QuestionId, string Text, string Why,
    IReadOnlyList<string> Options, string OtherPlaceholder,
    IReadOnlyList<string> KnownFacts);

// LLM -> CAD (the "plan" block)
public sealed record AiCadKeyValue(string Key, string Value, string? Note = null);

/// <summary>
/// From and To are plain strings, so numeric values travel as text.
/// </summary>
public sealed record AiCadChange(string Key, string From, string To, string? Note = null);

/// <summary>
/// Requirements defaults to null, so readers must handle null as well as an empty list.
/// </summary>
public sealed record AiCadPlan(
    int Rev, string What, string Parts,
    IReadOnlyList<AiCadKeyValue> Dims, string PrintNote,
    IReadOnlyList<string> Tradeoffs, IReadOnlyList<string> Defaults,
    IReadOnlyList<AiCadChange> Changes, string Printer,
    AiCadModelSpec Spec,
    IReadOnlyList<string>? Requirements = null);

public sealed record AiCadConfirmation(
    int PlanRev, DateTimeOffset At,
    string CommandId, string CapabilityVersion, string PrintRule);
