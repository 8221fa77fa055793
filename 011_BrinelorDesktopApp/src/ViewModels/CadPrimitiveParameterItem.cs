/*
 * Holds one editable numeric parameter of a CAD primitive and converts between its stored value
 * and the value the editor shows. Keys from a fixed list are ratios, shown as percentages through
 * NumericParameterPresentation. Writes to DisplayValue go back through Value, so change
 * notifications reach both properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public partial class CadPrimitiveParameterItem : ObservableObject
{
    [ObservableProperty]
    private double _value;

    public CadPrimitiveParameterItem(
        string key,
        string label,
        double value,
        double minimum,
        double maximum,
        int decimalPlaces,
        string automationId)
    {
        Key = key;
        Label = label;
        // Sets the backing field directly, so construction raises no change notification.
        _value = value;
        Minimum = minimum;
        Maximum = maximum;
        DecimalPlaces = decimalPlaces;
        AutomationId = automationId;
        InputAutomationId = automationId + "Input";
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsPercentage => Key is
        "cornerRadiusRatio" or
        "topRadiusRatio" or
        "capHeightRatio" or
        "wallThicknessRatio" or
        "majorRadiusRatio" or
        "innerRadiusRatio" or
        "tubeRadiusRatio" or
        "capsuleCapRatio" or
        "edgeRadiusRatio" or
        "bevelSize" or
        "slopeRatio";

    public string Unit => IsPercentage
        ? "%"
        : Key is "startAngleDegrees" or "twistDegrees" ? "°" : string.Empty;

    public double DisplayValue
    {
        get => IsPercentage ? NumericParameterPresentation.ToPercent(Value) : Value;
        set => Value = IsPercentage ? NumericParameterPresentation.FromPercent(value) : value;
    }

    public double DisplayMinimum => IsPercentage ? NumericParameterPresentation.ToPercent(Minimum) : Minimum;

    public double DisplayMaximum => IsPercentage ? NumericParameterPresentation.ToPercent(Maximum) : Maximum;

    /// <summary>
    /// Percentages and zero-decimal parameters step by 1, and all others step by 0.1.
    /// </summary>
    public double DisplayStep => IsPercentage || DecimalPlaces == 0 ? 1 : 0.1;

    /// <summary>
    /// A change to Value also raises DisplayValue, which keeps bindings on the converted value
    /// current.
    /// </summary>
    partial void OnValueChanged(double value) => OnPropertyChanged(nameof(DisplayValue));

    public double Minimum { get; }
    public double Maximum { get; }
    public int DecimalPlaces { get; }
    public string AutomationId { get; }
    public string InputAutomationId { get; }
}
