/*
 * Holds the editable state of a system-text dialog: the text, its height, tracking, line spacing,
 * stroke thickness, alignment and a font field, along with the title, open flag, status, preview
 * geometry and apply/cancel commands set from outside. Six draft properties feed one DraftChanged
 * event that subscribers can react to. The alignment labels and the font label are read from the
 * current language texts when the object is built.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class SystemTextEditorViewModel : ObservableObject
{
    public SystemTextEditorViewModel()
    {
        _fontField = CreateFontField();
        var texts = ControlLanguageSubscription.ResolveTexts();
        // Each option's label is looked up under "Design.SystemText.Align." plus its value, for
        // example "Design.SystemText.Align.left".
        AlignOptions = new[] { "left", "center", "right" }
            .Select(v => new SystemTextAlignOption(v, texts["Design.SystemText.Align." + v])).ToArray();
        // Index 1 is "center". This line must come after AlignOptions is built.
        _alignment = AlignOptions[1];
    }
    public const string Prefix = "Design.SystemText";
    [ObservableProperty] private TemplateSettingsFieldViewModel _fontField;
    [ObservableProperty] private string _title = "", _text = "";
    [ObservableProperty] private bool _isOpen;
    /// <summary>
    /// The defaults are a text height of 10, no tracking, line spacing of 1.2 and thickness 2.
    /// </summary>
    [ObservableProperty] private double _textHeight = 10, _tracking, _lineSpacing = 1.2, _thickness = 2;
    [ObservableProperty] private SystemTextAlignOption _alignment;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private Geometry? _preview;
    [ObservableProperty] private ICommand? _applyCommand, _cancelCommand;
    [ObservableProperty] private string _applyText = "";
    [ObservableProperty] private bool _canApply;
    /// <summary>
    /// This is derived from Status and has no backing field, so OnStatusChanged raises its change
    /// notification by hand.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    public static TemplateSettingsFieldViewModel CreateFontField() => new(
        Prefix, new TemplateSettingsField("font", TemplateSettingsEditor.Font, 4, null, false, null, false, false, -1, 2, null, null, null),
        new DesignTemplateParameterViewModel(Prefix, FontDescriptor(), false, false));

    private static TemplateParameterDescriptor FontDescriptor()
    {
        var t = ControlLanguageSubscription.ResolveTexts()["Design.SystemText.Font"];
        return new("font", TemplateParameterKind.Text, t, t, new TemplateTextValue(string.Empty), null, null, null, null, 1, null, 512,
            false, false, true, null, null, null, null, false, false);
    }

    public event EventHandler? DraftChanged;
    /// <summary>
    /// Only Text, TextHeight, Tracking, Alignment, LineSpacing and Thickness raise DraftChanged.
    /// Title, IsOpen, FontField and Preview do not.
    /// </summary>
    partial void OnTextChanged(string value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnTextHeightChanged(double value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnTrackingChanged(double value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnAlignmentChanged(SystemTextAlignOption value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnLineSpacingChanged(double value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnThicknessChanged(double value) => DraftChanged?.Invoke(this, EventArgs.Empty);
    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    public System.Collections.Generic.IReadOnlyList<SystemTextAlignOption> AlignOptions { get; }
}
