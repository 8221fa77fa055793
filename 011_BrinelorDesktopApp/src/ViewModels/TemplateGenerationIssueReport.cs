using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>A field the template failed to generate from, reported so the user can correct it and
/// re-render.</summary>
/// <param name="Field">The faulty field.</param>
/// <param name="Message">Why it failed.</param>
/// <param name="Correction">How to fix it.</param>
public sealed record TemplateGenerationIssueReport(
    string Field,
    string Message,
    string? Correction = null,
    string FallbackResourceKey = "Error.Detail.InvalidState")
{
    /// <summary>
    /// These init-only members sit outside the positional constructor but still take part in the
    /// record's value equality.
    /// </summary>
    internal DesktopDisplayMessage? FallbackMessage { get; init; }

    internal DesktopDisplayMessage? PresentationMessage { get; init; }

    public string? Code { get; init; }
}
