using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadOutputItemChoice(
    Guid id,
    string label,
    bool canSelect,
    string? detail = null,
    string? detailKind = null) : ObservableObject
{
    /// <summary>Suffix of the detail automation id; NULL falls back to "Detail".</summary>
    private readonly string? _detailKind = detailKind;
    public Guid Id { get; } = id;
    /// <summary>
    /// Rows start selected, so every item is included until the user unchecks it.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
    public string Label
    {
        get => field;
        init => field = value;
    } = label;
    public bool CanSelect
    {
        get => field;
        init => field = value;
    } = canSelect;
    public string AutomationId
    {
        get => field;
        init => field = value;
    } = $"Design.Output.Item.{id:N}";
    public string Detail
    {
        get => field;
        init => field = value;
    } = detail ?? "";
    public bool HasDetail => string.IsNullOrWhiteSpace(Detail) is false;
    public string DetailAutomationId
    {
        get => field;
        init => field = value;
    } = $"Design.Output.Item.{id:N}." + (detailKind ?? "Detail");
}

/// <summary>An item's STL scope choice: the scope key plus the label it reads by on the combo.</summary>
public sealed record CadItemStlMode(string Key, string Label)
{
    /// <summary>
    /// The combo shows ToString, so this returns the label and not the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One entry of the item&#x27;s placement combo: Key is the stored value and Label the menu label.</summary>
public sealed class CadItemPlacementChoice(string key, string label)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public override string ToString() => Label;
}

/// <summary>One entry of the item detail&#x27;s pose-source combo.</summary>
public sealed record CadItemPoseChoice(DesktopItemPoseSource Source, string Label)
{
    public override string ToString() => Label;
}

/// <summary>One pair the layout pass found crossing, named by each item&#x27;s id and name, with its interference status.</summary>
public sealed record CadOutputLayoutFinding(Guid FirstItemId, string FirstName, Guid SecondItemId, string SecondName, CadInterferenceStatus Status);
