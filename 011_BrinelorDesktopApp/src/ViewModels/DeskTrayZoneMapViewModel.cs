/*
 * Bindable state for a desk tray zone map, with one row record per zone entry. CommunityToolkit
 * generates change-notifying properties from the private fields: caption, zones, optional outline
 * arrays, selection, rows, footer and diagnostic text. HasDiagnostic is computed from Diagnostic.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Each row carries its own Select command and automation id, so a row can be bound and selected
/// without looking up the parent.
/// </summary>
public sealed record DeskTrayZoneRow(
    string Id,
    string Size,
    string Tag,
    bool IsSelected,
    ICommand Select,
    string AutomationId);

public sealed partial class DeskTrayZoneMapViewModel : ObservableObject
{
    [ObservableProperty]
    private string _caption = "";

    [ObservableProperty]
    private IReadOnlyList<PpDeskTrayZone> _zones = Array.Empty<PpDeskTrayZone>();

    [ObservableProperty]
    private double[]? _outline;

    [ObservableProperty]
    private double[]? _opening;

    [ObservableProperty]
    private double[]? _floor;

    [ObservableProperty]
    private double[]? _notch;

    [ObservableProperty]
    private bool _isCandidate;

    [ObservableProperty]
    private string? _selectedId;

    [ObservableProperty]
    private IReadOnlyList<DeskTrayZoneRow> _rows = Array.Empty<DeskTrayZoneRow>();

    [ObservableProperty]
    private string _footer = "";

    [ObservableProperty]
    private string _diagnostic = "";

    public ICommand? SelectCommand { get; set; }
    public bool HasDiagnostic => Diagnostic.Length > 0;

    /// <summary>
    /// HasDiagnostic has no generated notification of its own, so without this hook its bindings
    /// would not refresh when Diagnostic changes.
    /// </summary>
    partial void OnDiagnosticChanged(string value) => OnPropertyChanged(nameof(HasDiagnostic));
}
