/*
 * Immutable request bundling the scene revision, locale, scope, user text, printer, selection and
 * scene objects.
 */
using System.Collections.Generic;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Omitted arguments give a "modeling" request for one variant without steps; checks, workplane,
/// grid step and supported operations stay null.
/// </summary>
public sealed record SubmitModelingMessageRequest(
    int SchemaVersion,
    string SceneRevision,
    string Locale,
    string Scope,
    string UserText,
    AiPrinterDto Printer,
    IReadOnlyList<string> Selection,
    IReadOnlyList<AiSceneObjectDto> Objects,
    string RequestType = "modeling",
    AiReviewChecksDto? Checks = null,
    AiWorkplaneDto? Workplane = null,
    double? GridStepMm = null,
    int Variants = 1,
    IReadOnlyList<string>? SupportedOperations = null,
    bool IncludeSteps = false);
