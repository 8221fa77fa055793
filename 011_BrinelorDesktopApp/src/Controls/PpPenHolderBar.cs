namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// One bar of the pen holder height chart: a cell or wall spanning A0..A1 (mm along the chart
/// axis) at Height mm; Kind is "front", "back" or "wall" and Label is drawn above the bar.
/// </summary>
public sealed record PpPenHolderBar(string Id, double A0, double A1, double Height, string Kind, string Label);
