/*
 * Holds the bindable state of the emboss tool view in two groups. The overlay group has a flag, a
 * mode, five figure geometries, a caption and option chips. The bar group has a flag, progress,
 * three readout texts, a danger flag and mode chips. Most properties are generated observable
 * properties. Options and Modes are written by hand so that DeskPlateChip.TryKeep can veto an
 * assignment. ClearOverlay and ClearBar each reset one group to its hidden, empty state and leave
 * the other group as it is.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class EmbossToolViewViewModel : ObservableObject
{

    [ObservableProperty]
    private bool _isOverlay;

    [ObservableProperty]
    private Geometry? _figure;

    [ObservableProperty]
    private Geometry? _figureMuted;

    [ObservableProperty]
    private Geometry? _figureAccent;

    [ObservableProperty]
    private Geometry? _figureWarning;

    [ObservableProperty]
    private Geometry? _figureDanger;

    [ObservableProperty]
    private System.Windows.Input.ICommand? _backCommand;

    [ObservableProperty]
    private bool _isBar;

    [ObservableProperty]
    private bool _hasProgress;

    [ObservableProperty]
    private DeskPlateProgress _progress;

    [ObservableProperty]
    private bool _isReadoutDanger;

    public System.Collections.Generic.IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        set
        {
            // When TryKeep returns true, the assignment is dropped: the old list stays and no
            // PropertyChanged is raised. Otherwise SetProperty stores the new list and notifies
            // when it differs by default equality.
            if (!DeskPlateChip.TryKeep(_options, value))
                SetProperty(ref _options, value);
        }
    }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<DeskPlateChip> _options = System.Array.Empty<DeskPlateChip>();

    public System.Collections.Generic.IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        set
        {
            if (!DeskPlateChip.TryKeep(_modes, value))
                SetProperty(ref _modes, value);
        }
    }
    private System.Collections.Generic.IReadOnlyList<DeskPlateChip> _modes = System.Array.Empty<DeskPlateChip>();

    [ObservableProperty]
    private string _mode = "";

    [ObservableProperty]
    private string _caption = "";

    [ObservableProperty]
    private string _backText = "";

    [ObservableProperty]
    private string _readoutHead = "";

    [ObservableProperty]
    private string _readoutBody = "";

    [ObservableProperty]
    private string _readoutFull = "";

    public void ClearOverlay()
    {
        IsOverlay = false;
        Mode = "";
        // The chained assignment runs every setter from right to left, so each of the five figures
        // raises its own change notification.
        Figure = FigureMuted = FigureAccent = FigureWarning = FigureDanger = null;
        Caption = "";
        // Goes through the Options setter, so TryKeep may keep the current list instead of the
        // empty one.
        Options = System.Array.Empty<DeskPlateChip>();
    }

    public void ClearBar()
    {
        IsBar = false;
        HasProgress = false;
        ReadoutHead = ReadoutBody = ReadoutFull = "";
        IsReadoutDanger = false;
        Modes = System.Array.Empty<DeskPlateChip>();
    }
}
