/*
 * Declares the properties of a templated color input. These are a two-way hex Value, derived
 * read-only direct properties (preview brush, validity, description, palette options), and inputs
 * that shape the palette. The static constructor links changes to the behavior methods: a Value
 * change reruns the preview, and a palette id or leading color/key change rebuilds the palette.
 * The instance constructor subscribes to language changes and builds the first palette.
 * OnApplyTemplate wires the template's palette button to toggle IsPaletteOpen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpColorField : TemplatedControl
{
    /// <summary>
    /// Defaults to opaque white in 9-character form, which passes the length check in
    /// UpdatePreview. Two-way so edits made in the template flow back to the bound source.
    /// </summary>
    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<PpColorField, string>(nameof(Value), "#FFFFFFFF", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsValueTextVisibleProperty =
        AvaloniaProperty.Register<PpColorField, bool>(nameof(IsValueTextVisible), true);

    /// <summary>
    /// These direct properties have only public getters; the private setters below raise change
    /// notifications through SetAndRaise.
    /// </summary>
    public static readonly DirectProperty<PpColorField, IBrush> PreviewBrushProperty =
        AvaloniaProperty.RegisterDirect<PpColorField, IBrush>(nameof(PreviewBrush), field => field.PreviewBrush);

    public static readonly DirectProperty<PpColorField, bool> IsValidProperty =
        AvaloniaProperty.RegisterDirect<PpColorField, bool>(nameof(IsValid), field => field.IsValid);

    public static readonly DirectProperty<PpColorField, string> ColorDescriptionProperty =
        AvaloniaProperty.RegisterDirect<PpColorField, string>(nameof(ColorDescription), field => field.ColorDescription);

    public static readonly StyledProperty<string?> InputAutomationIdProperty =
        AvaloniaProperty.Register<PpColorField, string?>(nameof(InputAutomationId));

    public static readonly StyledProperty<string?> PaletteAutomationIdProperty =
        AvaloniaProperty.Register<PpColorField, string?>(nameof(PaletteAutomationId));

    /// <summary>
    /// Two-way so that the palette closing after a swatch pick, in SelectPaletteColor, reaches any
    /// binding.
    /// </summary>
    public static readonly StyledProperty<bool> IsPaletteOpenProperty =
        AvaloniaProperty.Register<PpColorField, bool>(nameof(IsPaletteOpen), false, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string?> LeadingPaletteColorProperty =
        AvaloniaProperty.Register<PpColorField, string?>(nameof(LeadingPaletteColor));

    public static readonly StyledProperty<string?> LeadingPaletteNameKeyProperty =
        AvaloniaProperty.Register<PpColorField, string?>(nameof(LeadingPaletteNameKey));

    public static readonly DirectProperty<PpColorField, IReadOnlyList<PpColorPaletteOption>> PaletteOptionsProperty =
        AvaloniaProperty.RegisterDirect<PpColorField, IReadOnlyList<PpColorPaletteOption>>(nameof(PaletteOptions), field => field.PaletteOptions);

    private readonly Services.ControlLanguageSubscription _language;
    private PpButton? _paletteButton;

    /// <summary>
    /// Class handlers run for every instance on each change. Any of the three palette inputs
    /// rebuilds the whole list, so setting both leading properties rebuilds it twice.
    /// </summary>
    static PpColorField()
    {
        ValueProperty.Changed.AddClassHandler<PpColorField>((field, _) => field.UpdatePreview());
        PaletteAutomationIdProperty.Changed.AddClassHandler<PpColorField>((field, _) => field.RebuildPalette());
        LeadingPaletteColorProperty.Changed.AddClassHandler<PpColorField>((field, _) => field.RebuildPalette());
        LeadingPaletteNameKeyProperty.Changed.AddClassHandler<PpColorField>((field, _) => field.RebuildPalette());
    }

    public PpColorField()
    {
        // Must come before RebuildPalette, which reads localized names through Texts and therefore
        // through _language; while _language is still null, that access would throw.
        _language = new Services.ControlLanguageSubscription(this, RefreshLocalizedText);
        RebuildPalette();
    }

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsValueTextVisible
    {
        get => GetValue(IsValueTextVisibleProperty);
        set => SetValue(IsValueTextVisibleProperty, value);
    }

    public IBrush PreviewBrush
    {
        get => _previewBrush;
        private set => SetAndRaise(PreviewBrushProperty, ref _previewBrush, value);
    }

    public bool IsValid
    {
        get => _isValid;
        private set => SetAndRaise(IsValidProperty, ref _isValid, value);
    }

    public string ColorDescription
    {
        get => _colorDescription;
        private set => SetAndRaise(ColorDescriptionProperty, ref _colorDescription, value);
    }

    public string? InputAutomationId
    {
        get => GetValue(InputAutomationIdProperty);
        set => SetValue(InputAutomationIdProperty, value);
    }

    public string? LeadingPaletteColor
    {
        get => GetValue(LeadingPaletteColorProperty);
        set => SetValue(LeadingPaletteColorProperty, value);
    }

    public string? LeadingPaletteNameKey
    {
        get => GetValue(LeadingPaletteNameKeyProperty);
        set => SetValue(LeadingPaletteNameKeyProperty, value);
    }

    public string? PaletteAutomationId
    {
        get => GetValue(PaletteAutomationIdProperty);
        set => SetValue(PaletteAutomationIdProperty, value);
    }

    public bool IsPaletteOpen
    {
        get => GetValue(IsPaletteOpenProperty);
        set => SetValue(IsPaletteOpenProperty, value);
    }

    public IReadOnlyList<PpColorPaletteOption> PaletteOptions
    {
        get => _paletteOptions;
        private set => SetAndRaise(PaletteOptionsProperty, ref _paletteOptions, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Unhooks the previous template's button first, so a re-applied template neither leaves
        // the old button toggling this field nor subscribes twice.
        if (_paletteButton is not null)
        {
            _paletteButton.Click -= PaletteButton_OnClick;
        }

        base.OnApplyTemplate(e);

        // A template without this part is tolerated: Find returns null and no button is wired.
        _paletteButton = e.NameScope.Find<PpButton>("PART_PaletteButton");
        // On Windows the palette popup is hosted in the overlay layer. SetCurrentValue sets the
        // value without removing a style or binding on that property.
        if (OperatingSystem.IsWindows() && e.NameScope.Find<Popup>("PART_PalettePopup") is { } palettePopup)
        {
            palettePopup.SetCurrentValue(Popup.ShouldUseOverlayLayerProperty, true);
        }
        if (_paletteButton is not null)
        {
            _paletteButton.Click += PaletteButton_OnClick;
        }
    }
}
