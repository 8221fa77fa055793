/*
 * Holds two separate display states for a view as bindable properties: an overlay (five styled
 * figure geometries, mode, caption, notice and option chips) and a bar (progress, readout texts,
 * danger flag, mode note and mode chips). Each group has its own clear method that resets only
 * that group to empty defaults and leaves the other group alone.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class BushingViewViewModel : ObservableObject
{
    [ObservableProperty] private bool _isOverlay;
    [ObservableProperty] private Geometry? _figure;
    [ObservableProperty] private Geometry? _figureMuted;
    [ObservableProperty] private Geometry? _figureAccent;
    [ObservableProperty] private Geometry? _figureWarning;
    [ObservableProperty] private Geometry? _figureDanger;
    [ObservableProperty] private string _mode = "";
    [ObservableProperty] private string _caption = "";
    /// <summary>
    /// Setting Notice also raises a change for HasNotice; without this, bindings to the computed
    /// HasNotice would not refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _notice = "";
    /// <summary>
    /// An empty string gives false, so clearing Notice to "" hides whatever binds to this.
    /// </summary>
    public bool HasNotice => Notice.Length > 0;
    [ObservableProperty] private ICommand? _backCommand;
    [ObservableProperty] private string _backText = "";

    private IReadOnlyList<DeskPlateChip> _options = Array.Empty<DeskPlateChip>();
    public IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        // The field is written and a change raised only when TryKeep(current, value) returns
        // false; otherwise the current list stays and no notification fires.
        set { if (!DeskPlateChip.TryKeep(_options, value)) SetProperty(ref _options, value); }
    }
    private IReadOnlyList<DeskPlateChip> _modes = Array.Empty<DeskPlateChip>();
    public IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        set { if (!DeskPlateChip.TryKeep(_modes, value)) SetProperty(ref _modes, value); }
    }

    /// <summary>Drops the figure, caption, notice and option chips, not just the overlay flag.</summary>
    public void ClearOverlay()
    {
        // BackCommand and BackText are not reset here.
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureMuted = null;
        FigureAccent = null;
        FigureWarning = null;
        FigureDanger = null;
        Caption = "";
        Notice = "";
        Options = Array.Empty<DeskPlateChip>();
    }

    [ObservableProperty] private bool _isBar;
    [ObservableProperty] private bool _hasProgress;
    [ObservableProperty] private DeskPlateProgress? _progress;
    [ObservableProperty] private string _readoutHead = "";
    [ObservableProperty] private string _readoutBody = "";
    [ObservableProperty] private string _readoutFull = "";
    [ObservableProperty] private bool _isReadoutDanger;
    [ObservableProperty] private string _modeNote = "";

    /// <summary>
    /// Only HasProgress is set to false; the Progress object itself keeps its last value.
    /// </summary>
    public void ClearBar()
    {
        IsBar = false;
        HasProgress = false;
        ReadoutHead = "";
        ReadoutBody = "";
        ReadoutFull = "";
        IsReadoutDanger = false;
        ModeNote = "";
        Modes = Array.Empty<DeskPlateChip>();
    }
}
