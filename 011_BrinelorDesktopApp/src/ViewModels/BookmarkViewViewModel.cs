/*
 * Holds the state of two separate surfaces, an overlay (mode, five figure geometries, caption,
 * notice, option chips, back command) and a bar (progress, readout texts, danger flag, mode note,
 * mode chips), as observable properties for the view to bind to. Most properties are generated
 * from the attributed fields. The two chip lists have hand-written setters that consult
 * DeskPlateChip.TryKeep before storing. Callers set properties one at a time and reset a surface
 * with ClearOverlay or ClearBar.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Carries the bookmark view's current overlay and bar state, kept current through
/// INotifyPropertyChanged.
/// </summary>
public sealed partial class BookmarkViewViewModel : ObservableObject
{
    /// <summary>
    /// Computed on each read rather than stored, so an empty Notice, as set by its initializer and
    /// by ClearOverlay, reports false.
    /// </summary>
    public bool HasNotice => Notice.Length > 0;

    private IReadOnlyList<DeskPlateChip> _options = System.Array.Empty<DeskPlateChip>();
    public IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        // When TryKeep returns true the assignment is dropped: the old list stays and no change is
        // raised. Otherwise SetProperty stores the new list and notifies only if the reference
        // differs.
        set { if (!DeskPlateChip.TryKeep(_options, value)) SetProperty(ref _options, value); }
    }

    private IReadOnlyList<DeskPlateChip> _modes = System.Array.Empty<DeskPlateChip>();
    public IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        // Same rule as Options, applied to the bar's chip list.
        set { if (!DeskPlateChip.TryKeep(_modes, value)) SetProperty(ref _modes, value); }
    }

    // Each surface is cleared as a whole by one of these two methods.
    public void ClearOverlay()
    {
        // BackCommand and BackText are not reset here, so they outlast a clear.
        IsOverlay = false;
        Mode = "";
        Figure = null; FigureMuted = null;
        FigureAccent = null; FigureWarning = null; FigureDanger = null;
        Caption = "";
        Notice = "";
        Options = System.Array.Empty<DeskPlateChip>();
    }

    public void ClearBar()
    {
        IsBar = false;
        // Only the flag is reset; Progress keeps its last object.
        HasProgress = false;
        ReadoutHead = "";
        ReadoutBody = "";
        ReadoutFull = "";
        IsReadoutDanger = false;
        ModeNote = "";
        Modes = System.Array.Empty<DeskPlateChip>();
    }

    [ObservableProperty] private bool _isOverlay;
    [ObservableProperty] private string _mode = "";
    [ObservableProperty] private Geometry? _figure;
    [ObservableProperty] private Geometry? _figureMuted;
    [ObservableProperty] private Geometry? _figureAccent;
    [ObservableProperty] private Geometry? _figureWarning;
    [ObservableProperty] private Geometry? _figureDanger;
    [ObservableProperty] private string _caption = "";

    // Changing Notice also raises a change of HasNotice, which is what the view reads.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _notice = "";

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
}
