using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Окно «Фото пластины»: изображение детали, режимы обрезки и подсветки,
/// масштаб и легенда.
/// </summary>
public sealed partial class PhotoPlaqueViewportViewModel : ObservableObject
{
    [ObservableProperty] private string _caption = "";

    /// <summary>
    /// IsOverlay depends on both IsCrop and IsBacklight, so each must announce it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverlay))]
    private bool _isCrop;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverlay))]
    private bool _isBacklight;

    [ObservableProperty] private bool _isThicknessLegend;

    /// <summary>Готовое изображение и его рамка.</summary>
    [ObservableProperty] private IImage? _image;

    [ObservableProperty] private Rect? _frame;

    /// <summary>Масштаб (+/-).</summary>
    [ObservableProperty] private double _scale = 1.0;
    /// <summary>
    /// Set only while ShowScale runs, so a programmatic scale change is not reported as a user
    /// change.
    /// </summary>
    private bool _syncingScale;

    [ObservableProperty] private string _scaleText = "";

    /// <summary>Вызывается, когда масштаб меняет пользователь; установка через
    /// <see cref="ShowScale"/> сюда не сообщает.</summary>
    public Action<double>? ScaleChanged { get; set; }

    /// <summary>Показ масштаба в окне без обратного сигнала.</summary>
    public void ShowScale(double value)
    {
        // The flag is cleared in finally so a throwing handler cannot leave user changes silenced.
        _syncingScale = true;
        try { Scale = value; }
        finally { _syncingScale = false; }
    }

    /// <summary>
    /// Runs only when the value actually differs; setting the same scale reports nothing.
    /// </summary>
    partial void OnScaleChanged(double value)
    {
        // Without the flag, ShowScale would call ScaleChanged and the receiver could push the
        // value back in a loop.
        if (!_syncingScale) ScaleChanged?.Invoke(value);
    }

    /// <summary>Команды кнопок подтверждения и отмены.</summary>
    [ObservableProperty] private ICommand? _confirmCommand;
    [ObservableProperty] private ICommand? _cancelCommand;

    /// <summary>Overlay показан в режиме обрезки или подсветки.</summary>
    public bool IsOverlay => IsCrop || IsBacklight;

    /// <summary>Легенда: цвета, метки краёв и подпись.</summary>
    [ObservableProperty] private IReadOnlyList<IBrush> _legendBrushes = [];
    [ObservableProperty] private string _legendLow = "";
    [ObservableProperty] private string _legendHigh = "";
    [ObservableProperty] private string _legendCaption = "";

    /// <summary>
    /// Leaves Scale, the commands and ScaleChanged untouched; only content, modes and legend are
    /// reset.
    /// </summary>
    public void Clear()
    {
        IsCrop = false;
        IsBacklight = false;
        IsThicknessLegend = false;
        Image = null;
        Frame = null;
        Caption = "";
        ScaleText = "";
        // A new empty list rather than null keeps bindings on a non-null collection.
        LegendBrushes = [];
        LegendLow = "";
        LegendHigh = "";
        LegendCaption = "";
    }
}
