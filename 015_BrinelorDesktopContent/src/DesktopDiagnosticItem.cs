/*
 * Holds one diagnostic row and joins its label, value and state for automation.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopDiagnosticItem(
    string Label,
    string Value,
    string State,
    string AutomationId)
{
    public string AutomationName => $"{Label} · {Value} · {State}";
}
