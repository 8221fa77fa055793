/*
 * Wraps one CadQuery parameter as a bindable editor row that tracks the text being typed
 * separately from the last applied value. Edits go through Text, and Step nudges the value within
 * the parameter's bounds. IsChanged compares the typed text with the applied value. Accept records
 * a new applied value and resets the text, while Restore discards edits. Property-change events
 * are raised explicitly so that bound views refresh each affected property.
 */
using System.ComponentModel;
using System.Globalization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

public sealed class CadQueryParameterRow : INotifyPropertyChanged
{
    private readonly CadQueryParameter parameter;
    private readonly bool showApply;
    private readonly Func<string, string>? localize;
    private string text;
    private double appliedValue;

    public CadQueryParameterRow(CadQueryParameter parameter, bool showApply = true, Func<string, string>? localize = null)
    {
        this.parameter = parameter;
        this.showApply = showApply;
        this.localize = localize;
        text = Format(this.parameter.Value);
        appliedValue = this.parameter.Value;
    }

    private string T(string text) => localize?.Invoke(text) ?? text;

    public bool ShowApply => showApply;
    /// <summary>
    /// Step's Math.Clamp throws when the minimum exceeds the maximum, so requiring minimum &lt;
    /// maximum keeps Step from ever reaching it with such bounds.
    /// </summary>
    public bool IsEditable => parameter.IsEditable && parameter.Minimum < parameter.Maximum;
    public bool IsReadOnly => !IsEditable;
    public string Id => parameter.Id;
    public string Label => T(parameter.Label) + " (" + (parameter.Unit == "ratio" ? T("比例，无量纲") : parameter.Unit) + ")";
    public string Name => T(parameter.Label);
    /// <summary>
    /// Shows the read-only reason when there is one, otherwise the applied value with its unit.
    /// </summary>
    public string SourceText => parameter.ReadOnlyReason is { } reasonText ? T(reasonText) : T("源参数") + " " + Format(appliedValue) + " " + parameter.Unit;
    public string ApplyText => T("更新模型");

    public string Text
    {
        get => text;
        set
        {
            // Writes to read-only rows are ignored, and an identical value raises no events.
            if (!IsEditable || text == value)
                return;
            text = value;
            PropertyChanged?.Invoke(this, new(nameof(Text)));
            PropertyChanged?.Invoke(this, new(nameof(IsChanged)));
        }
    }

    /// <summary>
    /// Text that does not parse counts as a change. Parsing uses the invariant culture, so "2,5" or
    /// "abc" keeps the row marked changed until the text is fixed or restored.
    /// </summary>
    public bool IsChanged
        => IsEditable && (!double.TryParse(
               text,
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out var value) || value != appliedValue);

    public void Accept(double value)
    {
        // After storing the new applied value, this resets the text to it and raises SourceText
        // because SourceText displays that value.
        appliedValue = value;
        Restore();
        PropertyChanged?.Invoke(this, new(nameof(SourceText)));
    }

    public void Restore()
    {
        text = Format(appliedValue);
        PropertyChanged?.Invoke(this, new(nameof(Text)));
        PropertyChanged?.Invoke(this, new(nameof(IsChanged)));
    }

    public string EntryId => "CadQuery.Value." + Id;
    public string ApplyId => "CadQuery.Apply." + Id;
    public string DecreaseId => "CadQuery.Decrease." + Id;
    public string IncreaseId => "CadQuery.Increase." + Id;

    public void Step(int direction)
    {
        if (!IsEditable)
            return;
        // Starts from the typed value if it parses to a finite number, otherwise from the applied
        // value.
        var current = double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
            && double.IsFinite(value)
                ? value
                : appliedValue;
        // Example: a ratio at 0.995 with maximum 1 steps up to 1.005, and the clamp cuts that to
        // 1, shown as "1". Rounding to six places removes floating-point residue from 0.01 steps.
        var step = parameter.Unit == "ratio" ? 0.01 : 1.0;
        // The assignment goes through the Text setter, so change events fire.
        Text = Format(Math.Clamp(
            Math.Round(current + direction * step, 6),
            parameter.Minimum,
            parameter.Maximum));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the invariant culture with at most six decimals and no trailing zeros: 2.5 shows as
    /// "2.5" and 3.0 as "3".
    /// </summary>
    private static string Format(double value)
        => value.ToString("0.######", CultureInfo.InvariantCulture);
}
