namespace Brinelor.Desktop.Cad;

/// <summary>
/// Hint passed to the color picker: the height of the color change, if any, and the key of
/// the text that explains why it is offered.
/// </summary>
public sealed record DesktopColorChangeHint(double? Height, string ReasonKey);
