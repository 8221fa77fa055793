using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Presentation model for one wizard step: its number, label, state,
/// localized state label and automation id.
/// </summary>
public sealed record PpStepIndicatorItem(
    int Number,
    string Label,
    PpWizardStepState State,
    string StateLabel,
    string AutomationId)
{
    /// <summary>
    /// Completed steps show a check mark instead of their number; the number is formatted with the
    /// invariant culture so digits never vary with the user's locale.
    /// </summary>
    public string Marker => State == PpWizardStepState.Completed ? "✓" : Number.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Screen readers get number, label and state together, e.g. "2. Calibrate · Current", because
    /// the marker alone hides the number once a step completes.
    /// </summary>
    public string AccessibleName => $"{Number}. {Label} · {StateLabel}";
    public bool IsCurrent => State == PpWizardStepState.Current;

    /// <summary>
    /// Any state other than Current or Completed falls back to Neutral.
    /// </summary>
    public PpSemanticTone Tone => State switch
    {
        PpWizardStepState.Current => PpSemanticTone.Brand,
        PpWizardStepState.Completed => PpSemanticTone.Success,
        _ => PpSemanticTone.Neutral
    };
}

/// <summary>
/// Items control that lists wizard steps.
/// </summary>
public sealed class PpStepIndicator : ItemsControl
{
}
