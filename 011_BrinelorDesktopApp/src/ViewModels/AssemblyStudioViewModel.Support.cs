/*
 * Supplies the small view-model items for an assembly inspection screen: interference rows for
 * part pairs, distance reports, and selectable choices and numeric fields with localized labels.
 * Each localized item keeps a text service and exposes RefreshLanguage, which swaps the service
 * and raises PropertyChanged for its computed labels so bound views re-read them. Items not given
 * a service resolve the current one from ControlLanguageSubscription when created.
 */
using System;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Exporting;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class AssemblyPairRow : INotifyPropertyChanged
{
    /// <summary>
    /// Not readonly because RefreshLanguage replaces it with the newly selected language's service.
    /// </summary>
    private IDesktopLocalizationService _texts;
    internal AssemblyPairRow(
        int index,
        Guid first,
        Guid second,
        string firstName,
        string secondName,
        CadInterferenceResult result,
        IDesktopLocalizationService texts)
    {
        First = first; Second = second;
        FirstName = firstName; SecondName = secondName;
        Status = result.Status;
        Evidence = result.Evidence;
        SurfaceDistanceMm = result.SurfaceDistanceMm;
        // The index makes each row's automation id distinct; index 3 yields
        // "Design.Assembly.Inspection.Row.3".
        AutomationId = $"Design.Assembly.Inspection.Row.{index}";
        _texts = texts;
    }
    public Guid First { get; } public Guid Second { get; }
    public string FirstName { get; } public string SecondName { get; }
    public CadInterferenceStatus Status { get; }
    public string Evidence { get; }
    public double? SurfaceDistanceMm { get; }
    public string AutomationId { get; }
    /// <summary>
    /// The status text key is built from the enum member name, and it is looked up on every read,
    /// so after a language refresh the label shows the new language.
    /// </summary>
    public string Label => $"{FirstName} ↔ {SecondName} · {_texts[$"Design.Assembly.Inspection.Status.{Status}"]}";
    /// <summary>
    /// Stays empty when the interference result carried no surface distance.
    /// </summary>
    public string Detail => SurfaceDistanceMm is { } distance
        ? _texts.Format("Design.Assembly.Inspection.RowDistance", distance)
        : string.Empty;
    public event PropertyChangedEventHandler? PropertyChanged;
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        // Only Label and Detail depend on the text service; every other property is fixed at
        // construction and needs no notification.
        foreach (var name in new[] { nameof(Label), nameof(Detail) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed record AssemblyPartDistanceReport(
    double GapX, double GapY, double GapZ, double Gap, double CenterDistance, double? SurfaceDistance);

public sealed record AssemblyAnchorDistanceReport(double OriginDistance, double AxisAngleDegrees, double AxisSpacing);

public sealed record AssemblyBatchChoice(Guid LayoutId, Guid BatchId, string Text) : INotifyPropertyChanged
{
    private IDesktopLocalizationService _texts = ControlLanguageSubscription.ResolveTexts();
    internal DesktopDisplayMessage? DisplayMessage { get; init; }
    /// <summary>
    /// Prefers the localized display message and falls back to the raw Text when none was supplied.
    /// </summary>
    public string Label => DisplayMessage?.Format(_texts) ?? Text;
    public event PropertyChangedEventHandler? PropertyChanged;
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
}

public partial class AssemblyNumberField : ObservableObject
{
    private readonly string _labelSource;
    public string Label { get; private set; } = "";
    public string AutomationPrefix { get; init; } = "Design.Assembly.Value.";
    public AssemblyNumberField(string key, string label, string unit, double value = 0)
    {
        Key = key;
        _labelSource = label;
        Unit = unit;
        _value = value;
        // Called here so Label holds text before any view binds to it.
        RefreshLanguage(ControlLanguageSubscription.ResolveTexts());
    }
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        // Only labels with this prefix are treated as lookup keys; "Design.Assembly.Ui.Offset" is
        // translated, while a plain label such as "X" is shown as given.
        Label = _labelSource.StartsWith("Design.Assembly.Ui.", StringComparison.Ordinal) ? texts[_labelSource] : _labelSource;
        OnPropertyChanged(nameof(Label));
    }
    public string Key { get; }
    public string Unit { get; }
    /// <summary>
    /// Computed on each read, so it uses an init-time AutomationPrefix; key "OffsetX" gives
    /// "Design.Assembly.Value.OffsetX" and input id "Design.Assembly.Value.OffsetX.Input".
    /// </summary>
    public string AutomationId => AutomationPrefix + Key;
    public string InputAutomationId => AutomationId + ".Input";
    /// <summary>
    /// The constructor writes this backing field directly, so setting the initial value raises no
    /// change notification.
    /// </summary>
    [ObservableProperty] private double _value;
    [ObservableProperty] private bool _hasUncommittedInput;
}

public sealed class AssemblyActionChoice : ObservableObject
{
    private readonly string _labelKey;
    public string Label { get; private set; } = "";
    public AssemblyActionChoice(string id, string labelKey)
    {
        Id = id;
        _labelKey = labelKey;
        RefreshLanguage(ControlLanguageSubscription.ResolveTexts());
    }
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        // Unlike the number field, the label is always treated as a lookup key.
        Label = texts[_labelKey];
        OnPropertyChanged(nameof(Label));
    }
    public string Id { get; }
}

public sealed record AssemblyAnchorChoice(Guid Id, string Text) : INotifyPropertyChanged
{
    private IDesktopLocalizationService _texts = ControlLanguageSubscription.ResolveTexts();
    internal DesktopDisplayMessage? DisplayMessage { get; init; }
    /// <summary>
    /// Same fallback as the batch choice: the localized message when present, otherwise the raw
    /// Text.
    /// </summary>
    public string Label => DisplayMessage?.Format(_texts) ?? Text;
    public event PropertyChangedEventHandler? PropertyChanged;
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
}
