/*
 * Defines view-model items for editing procedural CAD features. CadFeatureParameterItem wraps one
 * parameter definition for an editor. It keeps the value in display units, converts back to core
 * units on request, and invokes a supplied callback on every value change. CadFeatureItem wraps a
 * feature node, tracks its enabled flag and error text, and invokes its callback when the node is
 * toggled or its operation is replaced. The trailing records carry emboss-tool text glyphs, frame
 * bands and bars.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Procedural;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Geometry;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadFeatureTargetOption(string Reference, string Name);

public sealed partial class CadFeatureParameterItem : ObservableObject
{
    private readonly Action _changed;
    private readonly string _automationPrefix;

    public CadFeatureParameterItem(
        CadParameterDefinition definition,
        double value,
        Action changed,
        string automationPrefix = "Design.Feature.Parameter.")
    {
        Definition = definition;
        // Value is held in display units, so an endScale of 0.85 is stored as 85 and shown as a
        // percentage.
        _value = value * DisplayScale;
        _changed = changed;
        _automationPrefix = automationPrefix;
    }

    public CadParameterDefinition Definition { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    private string? _disabledReason;

    public bool IsEditable => DisabledReason is null;

    [ObservableProperty]
    private bool _canChangeConstraint;

    [ObservableProperty]
    private string _constraintActionText = "";

    public string ConstraintAutomationId => AutomationId + ".Constraint";
    public string AutomationId => _automationPrefix + Definition.Id;
    public string InputAutomationId => AutomationId + ".Input";

    public string Unit => DisplayScale == 100d ? "%" : Definition.Unit switch
    {
        CadParameterUnit.Length => "mm",
        CadParameterUnit.Angle => "°",
        _ => ""
    };

    /// <summary>
    /// Only a scalar parameter named endScale is scaled by 100; every other parameter keeps its
    /// core units, which also drives the "%" unit and the one-unit step.
    /// </summary>
    private double DisplayScale => Definition.Unit == CadParameterUnit.Scalar && Definition.Name == "endScale"
        ? 100d
        : 1d;
    public double Minimum => Definition.Minimum * DisplayScale;
    public double Maximum => Definition.Maximum * DisplayScale;

    public double CoreValue
    {
        // Dividing by the display scale undoes the constructor's conversion, so a displayed 85
        // returns 0.85 to the core.
        get { return Value / DisplayScale; }
    }

    public void UpdateSourceValue(double value)
    {
        // Takes a core-unit value. Setting Value runs OnValueChanged, so this also fires the
        // change callback.
        Value = value * DisplayScale;
    }

    [ObservableProperty]
    private string _valueLayers = "";

    [ObservableProperty]
    private double _value;

    public int DecimalPlaces => Definition.Unit == CadParameterUnit.Count ? 0 : 3;

    public double Step
    {
        get
        {
            switch (Definition.Unit)
            {
                case CadParameterUnit.Scalar when DisplayScale == 100d:
                    return 1d;
                case CadParameterUnit.Scalar:
                    // For example, a scalar range of 0 to 2 steps by 0.01, while 0 to 5 steps by
                    // 0.1.
                    return Maximum - Minimum <= 2d ? 0.01d : 0.1d;
                case CadParameterUnit.Angle:
                case CadParameterUnit.Count:
                    return 1d;
                default:
                    // Lengths and unlisted units use 0.1 when the range is at most 10, and 1 when
                    // it is wider.
                    return Maximum - Minimum <= 10d ? 0.1d : 1d;
            }
        }
    }

    /// <summary>
    /// Only a count named levels with a range of exactly 1 to 4 gets the four preset buttons; any
    /// other range falls back to the numeric editor.
    /// </summary>
    public bool IsFixedLevels =>
        Definition.Name == "levels"
        && Definition.Unit == CadParameterUnit.Count
        && Minimum == 1d
        && Maximum == 4d;

    public bool UsesNumericEditor => !IsFixedLevels;

    public IReadOnlyList<NumericPreset> NumericPresets => IsFixedLevels
        ? [
            new("1", 1m, "1"),
            new("2", 2m, "2"),
            new("3", 3m, "3"),
            new("4", 4m, "4")
        ]
        : [];

    public decimal? ExactValue
    {
        get => (decimal)Value;
        set
        {
            // A null from the editor leaves Value and the callback untouched.
            if (value is not null)
            {
                Value = (double)value.Value;
            }
        }
    }

    partial void OnValueChanged(double value)
    {
        // ExactValue is derived from Value, so its binding must be refreshed before the owner is
        // told.
        OnPropertyChanged(nameof(ExactValue));
        _changed();
    }
}

public sealed partial class CadFeatureItem : ObservableObject
{
    private readonly Action _changed;

    public CadFeatureItem(CadFeatureNode node, Action changed)
    {
        Node = node;
        _enabled = node.Enabled;
        _changed = changed;
    }

    public CadFeatureNode Node { get; private set; }

    internal void ReplaceOperation(CadOperation operation)
    {
        // The operation is swapped only when Blocks holds exactly one code-operation block; any
        // other shape leaves Node unchanged and fires no callback.
        if (Node.Blocks is [TorviNia.Core.Operations.CadCodeOperationBlock block])
        {
            // Node is rebuilt with a new block list rather than mutated in place.
            Node = Node with { Blocks = [block with { Template = operation }] };
            _changed();
        }
    }

    public string AutomationId => "Design.Feature.Enabled." + Node.Id;
    public string Dependencies => string.Join(", ", Node.Dependencies);

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _errorText = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    public string ErrorAutomationId => "Design.Feature.Error." + Node.Id;

    partial void OnEnabledChanged(bool value) => _changed();
    /// <summary>
    /// HasError is computed from ErrorText, so it is re-announced whenever the text changes.
    /// </summary>
    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));
}

/// <summary>
/// Glyphs for two text lines, plus outlines looked up by string key.
/// </summary>
internal sealed record EmbossToolTextBundle(
    HandStampTextGlyphs Line1,
    HandStampTextGlyphs Line2,
    IReadOnlyDictionary<string, TemplateTextOutline> Outlines);

internal readonly record struct EmbossToolFrameBand(double Y0, double Y1, bool Followed);

internal readonly record struct EmbossToolBar(
    string Row,
    int Index,
    int Layer,
    double T0,
    double T1,
    bool Point);
