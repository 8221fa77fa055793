using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Карта отверстий держателя: вид сверху, два сечения (фронт и боковое)
/// и таблица диаграммы.
/// </summary>
public sealed partial class PenHolderMapViewModel : ObservableObject
{
    /// <summary>
    /// Empty string by default so bindings and length checks never see null.
    /// </summary>
    [ObservableProperty] private string _caption = "";

    /// <summary>Ячейки плана.</summary>
    [ObservableProperty]
    private IReadOnlyList<PpDeskTrayZone> _zones = [];

    [ObservableProperty] private double[]? _outline;

    [ObservableProperty] private double[]? _cavity;

    [ObservableProperty] private double[]? _notch;

    [ObservableProperty] private double[]? _marks;

    [ObservableProperty] private bool _isCandidate;

    /// <summary>Команда выбора ячейки.</summary>
    public System.Windows.Input.ICommand? SelectCommand { get; set; }

    /// <summary>Выбранный id.</summary>
    [ObservableProperty] private string _selectedId = "";

    /// <summary>Сечение №1 — фронт.</summary>
    [ObservableProperty]
    private IReadOnlyList<PpPenHolderBar> _frontBars = [];

    /// <summary>Сечение №2 — боковое.</summary>
    [ObservableProperty]
    private IReadOnlyList<PpPenHolderBar> _sideBars = [];

    /// <summary>Подпись диаграммы под сечениями.</summary>
    [ObservableProperty] private string _chartCaption = "";

    [ObservableProperty] private IReadOnlyList<PenHolderCellRow> _rows = [];

    /// <summary>Итоговая строка под таблицей.</summary>
    [ObservableProperty] private string _footer = "";

    /// <summary>Сообщение вместо карты; непустое — показывается пользователю.</summary>
    [ObservableProperty] private string _diagnostic = "";

    /// <summary>
    /// True exactly when Diagnostic is non-empty; an empty string means the map is shown instead of
    /// a message.
    /// </summary>
    public bool HasDiagnostic => Diagnostic.Length > 0;

    /// <summary>
    /// HasDiagnostic is computed, so the generated setter never raises its change; without this the
    /// view would keep a stale value.
    /// </summary>
    partial void OnDiagnosticChanged(string value)
        => OnPropertyChanged(nameof(HasDiagnostic));
}
