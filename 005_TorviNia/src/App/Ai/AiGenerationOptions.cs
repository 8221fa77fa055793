/*
 * Optional generation settings with defaults: a "modeling" request, one variant, and no checks,
 * workplane or grid step.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.App.Ai;

public sealed record AiGenerationOptions(
    string RequestType = "modeling",
    AiReviewChecksDto? Checks = null,
    int Variants = 1,
    CadWorkplane? Workplane = null,
    double? GridStepMm = null);
