/*
 * Holds the observable state that a bearing housing view binds to, split into an overlay group and
 * a bar group that are shown and reset independently. Most properties are generated from the
 * annotated fields and raise change notifications on set. Options and Modes are written out by
 * hand so that each setter can consult DeskPlateChip.TryKeep before replacing its list.
 * ClearOverlay and ClearBar each return their own group to defaults.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>State for the bearing housing view: an overlay group (figures, caption, notice, option chips) and a bar group
/// (progress, readout, mode chips), each reset by its own clear method.</summary>
public sealed partial class BearingHousingViewViewModel : ObservableObject
{
    [ObservableProperty] private bool _isOverlay;
    [ObservableProperty] private Geometry? _figure;
    [ObservableProperty] private Geometry? _figureMuted;
    [ObservableProperty] private Geometry? _figureAccent;
    [ObservableProperty] private Geometry? _figureWarning;
    [ObservableProperty] private Geometry? _figureDanger;
    /// <summary>
    /// Starts as an empty array, so the first TryKeep check compares against an empty list.
    /// </summary>
    private IReadOnlyList<DeskPlateChip> _options = System.Array.Empty<DeskPlateChip>();
    private IReadOnlyList<DeskPlateChip> _modes = System.Array.Empty<DeskPlateChip>();
    [ObservableProperty] private string _mode = "";
    [ObservableProperty] private string _caption = "";
    /// <summary>
    /// Setting Notice also raises a change for HasNotice, which is computed and has no backing
    /// field; without this, bound views would not see HasNotice change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string _notice = "";
    public bool HasNotice => Notice.Length > 0;
    [ObservableProperty] private ICommand? _backCommand;
    [ObservableProperty] private string _backText = "";

    [ObservableProperty] private bool _isBar;
    [ObservableProperty] private bool _hasProgress;
    [ObservableProperty] private DeskPlateProgress? _progress;
    [ObservableProperty] private string _readoutHead = "";
    [ObservableProperty] private string _readoutBody = "";
    [ObservableProperty] private string _readoutFull = "";
    [ObservableProperty] private bool _isReadoutDanger;
    [ObservableProperty] private string _modeNote = "";

    /// <summary>Keeps the held list when <see cref="DeskPlateChip.TryKeep"/> reports it can stay; otherwise replaces it.</summary>
    public IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        // When TryKeep returns true, SetProperty is skipped, so no PropertyChanged event is raised
        // for Options.
        set { if (!DeskPlateChip.TryKeep(_options, value)) { SetProperty(ref _options, value); } }
    }

    public IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        set { if (!DeskPlateChip.TryKeep(_modes, value)) { SetProperty(ref _modes, value); } }
    }

    /// <summary>
    /// BackCommand and BackText are left as they are, so the back action survives a clear.
    /// </summary>
    public void ClearOverlay()
    {
        IsOverlay = false;
        Mode = "";
        Figure = null;
        FigureMuted = null;
        FigureAccent = null;
        FigureWarning = null;
        FigureDanger = null;
        Caption = "";
        Notice = "";
        // The empty array goes through the Options setter, so TryKeep still decides whether the
        // held list is replaced.
        Options = System.Array.Empty<DeskPlateChip>();
    }

    public void ClearBar()
    {
        IsBar = false;
        // Progress itself is not reset here; only HasProgress is turned off.
        HasProgress = false;
        ReadoutHead = "";
        ReadoutBody = "";
        ReadoutFull = "";
        IsReadoutDanger = false;
        ModeNote = "";
        Modes = System.Array.Empty<DeskPlateChip>();
    }
}
