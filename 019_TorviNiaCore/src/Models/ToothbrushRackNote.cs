namespace TorviNia.Core.Models;

/// <summary>Panel note emitted for the toothbrush rack template.</summary>
public sealed record ToothbrushRackNote(
    string Field,
    string Code,
    string Message,
    string Level = "info",
    string? FixGen = null,
    string? Position = null);
