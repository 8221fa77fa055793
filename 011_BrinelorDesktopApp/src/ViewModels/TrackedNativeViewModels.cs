/*
 * Small observable view-model objects for a B-rep editing panel, which push user edits back to
 * their owner through callbacks passed to their constructors. Number fields report the new value.
 * Edge and fillet-stop choices only signal that something changed, so the owner must re-read every
 * choice's flag. Row and choice records derive UI automation ids from their numbers or keys, a
 * tooltip indexer produces text on demand, and tree nodes track an editing flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record BookmarkTextBundle(
    HandStampTextGlyphs Name,
    IReadOnlyDictionary<string, TemplateTextOutline> Outlines);

internal sealed record BookmarkSectionPlane(
    string Id,
    double? X,
    double? Y,
    double? Z);

public sealed partial class BrepNumberField : ObservableObject
{
    /// <summary>
    /// Invoked after every change to Value, including changes made through IsOn, with the new
    /// value.
    /// </summary>
    private readonly Action<double> _changed;

    public BrepNumberField(string label, string id, string unit, double value, Action<double> changed)
    {
        Label = label;
        AutomationId = id;
        Unit = unit;
        // Writes the backing field directly, so the initial value raises no notification and does
        // not call the callback.
        _value = value;
        _changed = changed;
    }

    public string Label { get; }
    public string Unit { get; }
    public string AutomationId { get; }
    public string InputAutomationId => AutomationId + ".Input";
    public double Minimum { get; init; } = -10000;
    public double Maximum { get; init; } = 10000;
    public int DecimalPlaces { get; init; } = 4;
    public double Step { get; init; } = 0.1;
    public bool HasNote => Note.Length > 0;
    public string Note { get; init; } = "";
    public string NoteAutomationId => AutomationId + ".Note";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEffects))]
    private string _effects = "";
    public bool HasEffects => Effects.Length > 0;
    public string EffectsAutomationId => AutomationId + ".Effects";
    [ObservableProperty]
    private double _value;

    public bool IsToggle { get; init; }
    public bool IsNumeric => !IsToggle;
    /// <summary>
    /// Toggle view over Value: 0.5 or more reads as on, so 0.49 is off. Setting true writes 1,
    /// which fires OnValueChanged and calls the callback with 1, unless Value already equals 1, in
    /// which case the generated setter skips both.
    /// </summary>
    public bool IsOn
    {
        get => Value >= 0.5;
        set => Value = value ? 1 : 0;
    }

    partial void OnValueChanged(double value)
    {
        // IsOn is derived from Value, so its change has to be raised here by hand for bindings to
        // update.
        OnPropertyChanged(nameof(IsOn));
        _changed(value);
    }
}

public sealed partial class BrepEdgeChoice : ObservableObject
{
    private readonly Action _changed;

    public BrepEdgeChoice(DesktopCadBrepEdge edge, string label, Action changed)
    {
        _changed = changed;
        Edge = edge;
        Label = label;
    }

    public DesktopCadBrepEdge Edge { get; }
    public string Label { get; }
    public string AutomationId => "Design.Brep.Edge." + Edge.Key;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The callback carries no value, so the owner has to scan all choices to find the current
    /// selection.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed();
}

public sealed partial class BrepFilletStopChoice : ObservableObject
{
    private readonly Action _changed;

    public BrepFilletStopChoice(string key, string label, bool canStop, Action changed)
    {
        _changed = changed;
        Key = key;
        Label = label;
        CanStop = canStop;
    }

    public string Key { get; }
    public string Label { get; }
    public bool CanStop { get; }
    public string AutomationId => "Design.Brep.Fillet.Stop." + Key;

    [ObservableProperty]
    private bool _isStop;

    /// <summary>
    /// Same pattern as edge selection: the owner re-reads IsStop on each choice.
    /// </summary>
    partial void OnIsStopChanged(bool value) => _changed();
}

public sealed record BrepSelectedFaceRow(
    int Number,
    NativeChoice<DesktopCadBrepFaceReference> Face)
{
    public string Label => Face.Label;
    /// <summary>
    /// These ids come from the row's Number, whereas selected edge rows take theirs from the edge
    /// key.
    /// </summary>
    public string AutomationId => "Design.Brep.FaceSelection.Row." + Number.ToString();
    public string RemoveAutomationId => "Design.Brep.FaceSelection.Remove." + Number.ToString();
}

public sealed record BrepToolTypeChoice(string Value, string Label)
{
    /// <summary>
    /// Colons become dots, so a value "a:b" gives "Design.Native.Command.Type.a.b".
    /// </summary>
    public string AutomationId => "Design.Native.Command.Type." + Value.Replace(':', '.');
    public bool IsEnabled => true;
}

public sealed class BrepToolTipText(Func<string, string> describe) : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Each read calls describe again; no text is cached.
    /// </summary>
    public string this[string key] => describe(key);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// "Item[]" is the conventional property name for an indexer change, so bindings re-read every
    /// key they use.
    /// </summary>
    public void Refresh() =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
}

public sealed record BrepSelectedEdgeRow(
    int Number,
    BrepEdgeChoice Edge)
{
    public string Label => Edge.Label;
    public string RemoveAutomationId => "Design.Brep.Selection.Remove." + Edge.Edge.Key;
    public string AutomationId => "Design.Brep.Selection.Row." + Edge.Edge.Key;
}

public sealed class CadBrepTreeNode : INotifyPropertyChanged
{
    public CadBrepTreeNode(
        Guid objectId,
        string nodeId,
        string instance,
        string title,
        string detail,
        string? errorText,
        bool canRebind)
    {
        ObjectId = objectId;
        NodeId = nodeId;
        Instance = instance;
        Title = title;
        Detail = detail;
        // A null error becomes "", which makes HasError false.
        ErrorText = errorText ?? "";
        CanRebind = canRebind;
    }

    public Guid ObjectId { get; }
    public string NodeId { get; }
    public string Instance { get; }
    public string Title { get; }
    public string Detail { get; }
    public bool HasDetail => Detail.Length > 0;
    public string ErrorText { get; }
    public bool HasError => ErrorText.Length > 0;
    public bool CanRebind { get; }
    public string AutomationId =>
        "TreeItem.BrepNode." + (Guid.TryParse(Instance, out var instance) ? instance.ToString("N") : Instance);
    public string MoreAutomationId => AutomationId + ".More";
    public bool IsEditing { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetEditing(bool value)
    {
        // Returning early keeps repeated calls with the same value from raising PropertyChanged.
        if (IsEditing == value)
        {
            return;
        }

        IsEditing = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditing)));
    }
}
