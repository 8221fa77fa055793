using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Scherm van de split-plugin: een overlay met de figuur in vijf toestanden
/// (neutraal, accent, gedimd, waarschuwend, foutrood), een toelichting,
/// keuzeknoppen en een terugknop, plus een balk met voortgang en readout.
/// </summary>
public sealed partial class SplitCollarViewViewModel : ObservableObject
{
    /// <summary>
    /// Derived from Notice, which raises a change for this property as well, so bindings update
    /// without a setter here.
    /// </summary>
    public bool HasNotice => Notice.Length > 0;

    /// <summary>De keuzeknoppen. Blijven staan zolang DeskPlateChip.TryKeep
    /// ze kan behouden.</summary>
    public IReadOnlyList<DeskPlateChip> Options
    {
        get => _options;
        // When TryKeep returns true, the current list stays and no change is raised. Otherwise the
        // new list is stored and bindings are notified.
        set { if (!DeskPlateChip.TryKeep(_options, value)) SetProperty(ref _options, value); }
    }
    private IReadOnlyList<DeskPlateChip> _options = System.Array.Empty<DeskPlateChip>();

    /// <summary>De modusknoppen op de balk. Zelfde gedrag als
    /// <see cref="Options"/>.</summary>
    public IReadOnlyList<DeskPlateChip> Modes
    {
        get => _modes;
        // Same rule as Options: if TryKeep returns true, the existing modes list and its bindings
        // stay as they are.
        set { if (!DeskPlateChip.TryKeep(_modes, value)) SetProperty(ref _modes, value); }
    }
    private IReadOnlyList<DeskPlateChip> _modes = System.Array.Empty<DeskPlateChip>();

    /// <summary>De naam van de gekozen modus; "" als er geen is.</summary>
    [ObservableProperty] private string _mode = "";

    /// <summary>De overlay is zichtbaar.
    /// Gewist door <see cref="ClearOverlay"/>.</summary>
    [ObservableProperty] private bool _isOverlay;

    /// <summary>
    /// Resets only the overlay. BackCommand, BackText, Modes and all bar state keep their values.
    /// Mode is cleared here even though the mode buttons belong to the bar.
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
        // Goes through the Options setter, so TryKeep decides whether the empty array replaces the
        // current list.
        Options = System.Array.Empty<DeskPlateChip>();
    }

    /// <summary>
    /// Resets only the bar. Progress itself is not cleared, only HasProgress is switched off. Mode
    /// stays as it is, because ClearOverlay resets it.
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
        Modes = System.Array.Empty<DeskPlateChip>();
    }

    /// <summary>De figuur in neutraal.</summary>
    [ObservableProperty] private Geometry? _figure;

    /// <summary>De figuur in groen — de stap kan nu.</summary>
    [ObservableProperty] private Geometry? _figureAccent;

    /// <summary>De figuur gedimd.</summary>
    [ObservableProperty] private Geometry? _figureMuted;

    /// <summary>De figuur in geel — waarschuwing.</summary>
    [ObservableProperty] private Geometry? _figureWarning;

    /// <summary>De figuur in rood — mag niet.</summary>
    [ObservableProperty] private Geometry? _figureDanger;

    /// <summary>Korte toelichting onder de figuren.</summary>
    [ObservableProperty] private string _caption = "";

    /// <summary>Tweede toelichtingsregel onder de eerste — leeg laten voor
    /// geen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _notice = "";

    /// <summary>
    /// Not touched by either reset method, so the back action survives ClearOverlay and ClearBar.
    /// </summary>
    [ObservableProperty] private ICommand? _backCommand;

    /// <summary>Tekst bij de terugknop.</summary>
    [ObservableProperty] private string _backText = "";

    /// <summary>De balk is zichtbaar.</summary>
    [ObservableProperty] private bool _isBar;

    /// <summary>De balk toont een voortgangsbalk.</summary>
    [ObservableProperty] private bool _hasProgress;

    /// <summary>De voortgang die de balk toont.</summary>
    [ObservableProperty] private DeskPlateProgress? _progress;

    /// <summary>De readout wordt in de waarschuwingskleur getoond.</summary>
    [ObservableProperty] private bool _isReadoutDanger;

    /// <summary>Kop van de readout-band — leeg laten voor geen.</summary>
    public string ReadoutHead
    {
        get => _readoutHead;
        // SetProperty raises a change only when the new string differs from the stored one.
        set => SetProperty(ref _readoutHead, value);
    }
    private string _readoutHead = "";

    /// <summary>De korte waarde van de readout; leeg als er geen is.</summary>
    public string ReadoutBody
    {
        get => _readoutBody;
        set => SetProperty(ref _readoutBody, value);
    }
    private string _readoutBody = "";

    /// <summary>De volledige waarde van de readout.</summary>
    public string ReadoutFull
    {
        get => _readoutFull;
        set => SetProperty(ref _readoutFull, value);
    }
    private string _readoutFull = "";

    /// <summary>Toelichtingsregel bij de modusknoppen.</summary>
    public string ModeNote
    {
        get => _modeNote;
        set => SetProperty(ref _modeNote, value);
    }
    private string _modeNote = "";
}
