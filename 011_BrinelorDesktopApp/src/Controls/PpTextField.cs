/*
 * Templated text input that wraps a TextBox from its template and adds a label, error display,
 * clear button, submit-on-Enter and IME composition tracking. OnApplyTemplate looks up the named
 * parts and hooks their events, after DetachTemplateEvents has unhooked any earlier parts.
 * Validation errors raised by the control itself are kept as a localization key plus arguments, so
 * RefreshLocalizedText can format ErrorText again later; any outside write to ErrorText, or
 * clearing HasError, drops that key. By default, losing focus commits through CommitText, and
 * Enter commits and then raises Submitted if the commit succeeds. IsComposing is computed from the
 * preedit text of the TextPresenters inside the TextBox.
 */
#pragma warning disable AVLN2000

using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Controls;

public partial class PpTextField : TemplatedControl
{
    /// <summary>
    /// Bubbling event that is raised only from the IsComposing setter, once per actual change of
    /// the value.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> CompositionChangedEvent =
        RoutedEvent.Register<PpTextField, RoutedEventArgs>(nameof(CompositionChanged), RoutingStrategies.Bubble);
    /// <summary>
    /// Read-only direct property backed by _isComposing, so only UpdateComposition can change it.
    /// </summary>
    public static readonly DirectProperty<PpTextField, bool> IsComposingProperty =
        AvaloniaProperty.RegisterDirect<PpTextField, bool>(nameof(IsComposing), field => field.IsComposing);


    private bool _isComposing;
    /// <summary>
    /// Raised by TextBoxOnKeyDown only after CommitText returns true for an Enter press.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> SubmittedEvent =
        RoutedEvent.Register<PpTextField, RoutedEventArgs>(nameof(Submitted), RoutingStrategies.Bubble);
    /// <summary>
    /// Two-way by default, so a binding on Text writes back to its source without naming a mode.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(Watermark));

    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(ErrorText));

    public static readonly StyledProperty<string?> LeadingIconSourceProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(LeadingIconSource));

    public static readonly StyledProperty<string?> PrefixTextProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(PrefixText));

    public static readonly StyledProperty<string?> SuffixTextProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(SuffixText));

    /// <summary>
    /// The default '\0' means no masking character.
    /// </summary>
    public static readonly StyledProperty<char> PasswordCharProperty =
        AvaloniaProperty.Register<PpTextField, char>(nameof(PasswordChar), '\0');

    public static readonly StyledProperty<object?> TrailingContentProperty =
        AvaloniaProperty.Register<PpTextField, object?>(nameof(TrailingContent));

    public static readonly StyledProperty<bool> AllowsClearProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(AllowsClear));

    public static readonly StyledProperty<bool> IsRequiredProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(IsRequired));

    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(IsReadOnly));

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(HasError));

    public static readonly StyledProperty<TextAlignment> TextAlignmentProperty =
        AvaloniaProperty.Register<PpTextField, TextAlignment>(nameof(TextAlignment));

    public static readonly StyledProperty<FontFamily?> InputFontFamilyProperty =
        AvaloniaProperty.Register<PpTextField, FontFamily?>(nameof(InputFontFamily));

    public static readonly StyledProperty<double> InputHeightProperty =
        AvaloniaProperty.Register<PpTextField, double>(nameof(InputHeight), 32);

    public static readonly StyledProperty<Thickness> InputPaddingProperty =
        AvaloniaProperty.Register<PpTextField, Thickness>(nameof(InputPadding));

    public static readonly StyledProperty<double> InputColumnSpacingProperty =
        AvaloniaProperty.Register<PpTextField, double>(nameof(InputColumnSpacing));

    public static readonly StyledProperty<CornerRadius> InputCornerRadiusProperty =
        AvaloniaProperty.Register<PpTextField, CornerRadius>(nameof(InputCornerRadius));

    public static readonly StyledProperty<string?> InputAutomationIdProperty =
        AvaloniaProperty.Register<PpTextField, string?>(nameof(InputAutomationId));

    public static readonly StyledProperty<int> MaxLengthProperty =
        AvaloniaProperty.Register<PpTextField, int>(nameof(MaxLength));

    public static readonly StyledProperty<bool> AcceptsReturnProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(AcceptsReturn));

    /// <summary>
    /// Changes how Enter works: key auto-repeat is swallowed, and with AcceptsReturn, Shift+Enter
    /// inserts a newline while plain Enter submits.
    /// </summary>
    public static readonly StyledProperty<bool> SubmitOnEnterProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(SubmitOnEnter));

    /// <summary>
    /// Set on the first Enter key-down while SubmitOnEnter is on. Cleared on Enter key-up or focus
    /// loss, so auto-repeated key-downs cannot submit again.
    /// </summary>
    private bool _submitKeyHeld;
    public static readonly StyledProperty<object?> LeadingContentProperty =
        AvaloniaProperty.Register<PpTextField, object?>(nameof(LeadingContent));

    public static readonly StyledProperty<bool> IsErrorPresentedExternallyProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(IsErrorPresentedExternally));

    public static readonly StyledProperty<TextWrapping> TextWrappingProperty =
        AvaloniaProperty.Register<PpTextField, TextWrapping>(nameof(TextWrapping));

    public static readonly StyledProperty<ScrollBarVisibility> VerticalScrollBarVisibilityProperty =
        AvaloniaProperty.Register<PpTextField, ScrollBarVisibility>(nameof(VerticalScrollBarVisibility),
            ScrollBarVisibility.Hidden);

    public static readonly StyledProperty<ScrollBarVisibility> HorizontalScrollBarVisibilityProperty =
        AvaloniaProperty.Register<PpTextField, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility),
            ScrollBarVisibility.Auto);

    public static readonly StyledProperty<bool> SelectAllOnFocusProperty =
        AvaloniaProperty.Register<PpTextField, bool>(nameof(SelectAllOnFocus));

    /// <summary>
    /// Computed by UpdateValueState and never set by callers.
    /// </summary>
    public static readonly DirectProperty<PpTextField, bool> IsClearButtonVisibleProperty =
        AvaloniaProperty.RegisterDirect<PpTextField, bool>(nameof(IsClearButtonVisible),
            field => field.IsClearButtonVisible);

    /// <summary>
    /// Template parts; each stays null until a template is applied, or if the template lacks it.
    /// </summary>
    private TextBox? _textBox;
    private Border? _inputBorder;
    private PpIconButton? _clearButton;
    private bool _isClearButtonVisible;
    /// <summary>
    /// Set when focus arrives by pointer with SelectAllOnFocus on. The next left release then
    /// selects all, after the click itself has been handled.
    /// </summary>
    private bool _selectAllOnPointerRelease;
    private readonly ControlLanguageSubscription _language;
    /// <summary>
    /// Key of the message this control wrote into ErrorText. A null key means the current
    /// ErrorText, if any, came from outside.
    /// </summary>
    private string? _localValidationKey;
    /// <summary>
    /// Arguments passed to Texts.Format together with _localValidationKey.
    /// </summary>
    private object?[] _localValidationArguments = Array.Empty<object?>();
    /// <summary>
    /// True only while RefreshLocalValidationMessage writes ErrorText, so that write does not
    /// discard the key it is formatting.
    /// </summary>
    private bool _isUpdatingLocalError;

    static PpTextField()
    {
        // Class handler for every TextPresenter in the application. Each presenter walks up to its
        // nearest PpTextField ancestor, and presenters outside any PpTextField do nothing.
        AvaloniaObjectExtensions.AddClassHandler<TextPresenter>(TextPresenter.PreeditTextProperty.Changed,
            (presenter, _) => presenter.FindAncestorOfType<PpTextField>()?.UpdateComposition());
        // Text and AllowsClear changes recompute the :has-value pseudo-class and the clear button
        // visibility.
        AvaloniaObjectExtensions.AddClassHandler<PpTextField>(TextProperty.Changed, (field, _) => field.UpdateValueState());
        AvaloniaObjectExtensions.AddClassHandler<PpTextField>(AllowsClearProperty.Changed,
            (field, _) => field.UpdateValueState());
        // The :error pseudo-class follows HasError. Turning the error off also drops the stored
        // key, so a later language refresh cannot bring the message back.
        AvaloniaObjectExtensions.AddClassHandler<PpTextField>(HasErrorProperty.Changed, (field, change) =>
        {
            var hasError = change.GetNewValue<bool>();
            field.PseudoClasses.Set(":error", hasError);
            if (!hasError) field.ClearLocalValidationMessage();
        });
        // Catches ErrorText changes made through the property system, such as bindings or styles,
        // which bypass the CLR setter. These drop the local key unless the refresh itself made the
        // change.
        AvaloniaObjectExtensions.AddClassHandler<PpTextField>(ErrorTextProperty.Changed, (field, _) =>
        {
            if (!field._isUpdatingLocalError) field.ClearLocalValidationMessage();
        });
    }

    public PpTextField()
    {
        // RefreshLocalizedText is handed to the language subscription as its refresh callback.
        _language = new ControlLanguageSubscription(this, RefreshLocalizedText);
    }

    protected Brinelor.Desktop.Localization.IDesktopLocalizationService Texts => _language.Texts;

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new ControlAutomationPeer(this);
    }

    public bool IsComposing
    {
        get => _isComposing;
        private set
        {
            // SetAndRaise returns true only when the value changed, so CompositionChanged fires
            // once per transition.
            if (SetAndRaise(IsComposingProperty, ref _isComposing, value))
                RaiseEvent(new RoutedEventArgs(CompositionChangedEvent));
        }
    }

    public event EventHandler<RoutedEventArgs>? CompositionChanged
    {
        add => AddHandler(CompositionChangedEvent, value);
        remove => RemoveHandler(CompositionChangedEvent, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public string? ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set
        {
            // A direct assignment first forgets the local key, so the assigned text is never
            // overwritten by a later localization refresh.
            if (!_isUpdatingLocalError) ClearLocalValidationMessage();
            SetValue(ErrorTextProperty, value);
        }
    }

    public string? LeadingIconSource
    {
        get => GetValue(LeadingIconSourceProperty);
        set => SetValue(LeadingIconSourceProperty, value);
    }

    public string? PrefixText
    {
        get => GetValue(PrefixTextProperty);
        set => SetValue(PrefixTextProperty, value);
    }

    public string? SuffixText
    {
        get => GetValue(SuffixTextProperty);
        set => SetValue(SuffixTextProperty, value);
    }

    public char PasswordChar
    {
        get => GetValue(PasswordCharProperty);
        set => SetValue(PasswordCharProperty, value);
    }

    public object? TrailingContent
    {
        get => GetValue(TrailingContentProperty);
        set => SetValue(TrailingContentProperty, value);
    }

    public bool AllowsClear
    {
        get => GetValue(AllowsClearProperty);
        set => SetValue(AllowsClearProperty, value);
    }

    public bool IsRequired
    {
        get => GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool HasError
    {
        get => GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    public FontFamily? InputFontFamily
    {
        get => GetValue(InputFontFamilyProperty);
        set => SetValue(InputFontFamilyProperty, value);
    }

    public double InputHeight
    {
        get => GetValue(InputHeightProperty);
        set => SetValue(InputHeightProperty, value);
    }

    public Thickness InputPadding
    {
        get => GetValue(InputPaddingProperty);
        set => SetValue(InputPaddingProperty, value);
    }

    public double InputColumnSpacing
    {
        get => GetValue(InputColumnSpacingProperty);
        set => SetValue(InputColumnSpacingProperty, value);
    }

    public CornerRadius InputCornerRadius
    {
        get => GetValue(InputCornerRadiusProperty);
        set => SetValue(InputCornerRadiusProperty, value);
    }

    public string? InputAutomationId
    {
        get => GetValue(InputAutomationIdProperty);
        set => SetValue(InputAutomationIdProperty, value);
    }

    public int MaxLength
    {
        get => GetValue(MaxLengthProperty);
        set => SetValue(MaxLengthProperty, value);
    }

    public bool AcceptsReturn
    {
        get => GetValue(AcceptsReturnProperty);
        set => SetValue(AcceptsReturnProperty, value);
    }

    public bool SubmitOnEnter
    {
        get => GetValue(SubmitOnEnterProperty);
        set => SetValue(SubmitOnEnterProperty, value);
    }

    public object? LeadingContent
    {
        get => GetValue(LeadingContentProperty);
        set => SetValue(LeadingContentProperty, value);
    }

    public bool IsErrorPresentedExternally
    {
        get => GetValue(IsErrorPresentedExternallyProperty);
        set => SetValue(IsErrorPresentedExternallyProperty, value);
    }

    public TextWrapping TextWrapping
    {
        get => GetValue(TextWrappingProperty);
        set => SetValue(TextWrappingProperty, value);
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => GetValue(VerticalScrollBarVisibilityProperty);
        set => SetValue(VerticalScrollBarVisibilityProperty, value);
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }

    public bool SelectAllOnFocus
    {
        get => GetValue(SelectAllOnFocusProperty);
        set => SetValue(SelectAllOnFocusProperty, value);
    }

    public event EventHandler<RoutedEventArgs>? Submitted
    {
        add => AddHandler(SubmittedEvent, value);
        remove => RemoveHandler(SubmittedEvent, value);
    }

    public bool IsClearButtonVisible
    {
        get => _isClearButtonVisible;
        private set => SetAndRaise(IsClearButtonVisibleProperty, ref _isClearButtonVisible, value);
    }

    /// <summary>
    /// Checks only the required rule. Example: IsRequired with Text "  " sets HasError, formats the
    /// "Control.Required" message and returns false. If Text later becomes "a", that same error is
    /// cleared. An error carrying any other key, or none, is left in place, and the method still
    /// returns true.
    /// </summary>
    public virtual bool Validate()
    {
        if (IsRequired && string.IsNullOrWhiteSpace(Text))
        {
            // HasError must be set before the message, because RefreshLocalValidationMessage does
            // nothing while HasError is false.
            HasError = true;
            SetLocalValidationMessage("Control.Required");
            return false;
        }

        if (HasError && _localValidationKey == "Control.Required")
        {
            // Setting HasError false already drops the key through the class handler; ErrorText is
            // then emptied explicitly.
            HasError = false;
            ErrorText = null;
        }

        return true;
    }

    /// <summary>
    /// Stores the key and arguments, then formats them at once. This has an effect only when
    /// HasError is already true.
    /// </summary>
    protected void SetLocalValidationMessage(string key, params object?[] arguments)
    {
        _localValidationKey = key;
        _localValidationArguments = arguments;
        RefreshLocalValidationMessage();
    }

    /// <summary>
    /// The default refreshes only the validation message. An override that skips the base call
    /// leaves that message in the old language.
    /// </summary>
    protected virtual void RefreshLocalizedText()
    {
        RefreshLocalValidationMessage();
    }

    private void RefreshLocalValidationMessage()
    {
        // Nothing to refresh when there is no error or when the error text came from outside.
        if (!HasError || _localValidationKey is null) return;

        // The flag is reset in finally so it cannot stay set if Format throws.
        _isUpdatingLocalError = true;
        try
        {
            ErrorText = Texts.Format(_localValidationKey, _localValidationArguments);
        }
        finally
        {
            _isUpdatingLocalError = false;
        }
    }

    private void ClearLocalValidationMessage()
    {
        _localValidationKey = null;
        _localValidationArguments = Array.Empty<object?>();
    }

    /// <summary>
    /// Returns false when the control is hidden or disabled, when no template has been applied, or
    /// when the TextBox refuses focus.
    /// </summary>
    public bool FocusInput()
    {
        return IsEffectivelyVisible && IsEffectivelyEnabled && _textBox?.Focus() == true;
    }

    /// <summary>
    /// Does nothing when the control is read-only or IsEnabled is false. It sets an empty string
    /// rather than null, which still turns :has-value off.
    /// </summary>
    public void Clear()
    {
        if (IsReadOnly || IsEnabled == false) return;
        Text = string.Empty;
        _textBox?.Focus();
    }

    /// <summary>
    /// Can run again when the template is replaced. Unhooking first stops old parts from calling
    /// into this control; missing parts are tolerated.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        DetachTemplateEvents();
        base.OnApplyTemplate(e);
        _textBox = e.NameScope.Find<TextBox>("PART_TextBox");
        _inputBorder = e.NameScope.Find<Border>("PART_InputBorder");
        if (_inputBorder is not null) _inputBorder.PointerPressed += InputBorderOnPointerPressed;
        _clearButton = e.NameScope.Find<PpIconButton>("PART_ClearButton");
        if (_textBox is not null)
        {
            _textBox.GotFocus += TextBoxOnGotFocus;
            _textBox.LostFocus += TextBoxOnLostFocus;
            // Tunnel routing lets this handler see Enter before the TextBox's own key handling, so
            // marking it handled can stop the TextBox from acting on it.
            _textBox.AddHandler(InputElement.KeyDownEvent, TextBoxOnKeyDown, RoutingStrategies.Tunnel);
            // Handled key-ups are included, so the held-Enter flag is cleared even if another
            // handler already consumed the release.
            _textBox.AddHandler(InputElement.KeyUpEvent, TextBoxOnKeyUp, RoutingStrategies.Tunnel, true);
            // Handled releases are included too, so select-all and refocus run even when the
            // TextBox has already processed the click.
            _textBox.AddHandler(InputElement.PointerReleasedEvent, TextBoxOnPointerReleased, RoutingStrategies.Bubble,
                true);
        }

        if (_clearButton is not null) _clearButton.Click += ClearButtonOnClick;
        // Brings :has-value and the clear button in line with the current state once the new parts
        // are in place.
        UpdateValueState();
    }

    /// <summary>
    /// Hook that derived controls can override. Its result decides whether Enter raises Submitted.
    /// </summary>
    protected virtual bool CommitText()
    {
        return Validate();
    }

    /// <summary>
    /// Derived controls can return false to skip committing when the input loses focus.
    /// </summary>
    protected virtual bool CommitOnInputLostFocus => true;

    private void InputBorderOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Reacts only to a left press on the border itself, not on its children, while enabled.
        // Focusing with the Pointer method makes TextBoxOnGotFocus defer select-all to the
        // release.
        if (e.Source == _inputBorder && IsEffectivelyEnabled &&
            e.GetCurrentPoint(_inputBorder).Properties.IsLeftButtonPressed) _textBox?.Focus(NavigationMethod.Pointer);
    }

    private void TextBoxOnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        PseudoClasses.Set(":focus-within", true);
        if (!SelectAllOnFocus || sender is not TextBox textBox) return;
        // For keyboard or programmatic focus, SelectAll is posted at Input priority so it runs
        // after the current focus change completes.
        if (e.NavigationMethod == NavigationMethod.Pointer) _selectAllOnPointerRelease = true;
        else Dispatcher.UIThread.Post(textBox.SelectAll, DispatcherPriority.Input);
    }

    private void TextBoxOnLostFocus(object? sender, RoutedEventArgs e)
    {
        _selectAllOnPointerRelease = false;
        PseudoClasses.Set(":focus-within", false);
        // Reset here so an Enter key-up that happens elsewhere cannot block the next submit.
        _submitKeyHeld = false;
        // The result is ignored: losing focus only updates error state and never raises Submitted.
        if (CommitOnInputLostFocus) CommitText();
    }

    private void TextBoxOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not TextBox textBox
            || e.GetCurrentPoint(textBox).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonReleased
            || IsEnabled == false
            || IsReadOnly)
            return;

        // Captured and reset before posting, so a later release cannot reuse the same request.
        var selectAll = _selectAllOnPointerRelease;
        _selectAllOnPointerRelease = false;
        Dispatcher.UIThread.Post(() =>
        {
            // Skips the work if the template was replaced before the posted callback ran.
            if (ReferenceEquals(_textBox, textBox))
            {
                textBox.Focus();
                if (selectAll)
                    textBox.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    private void TextBoxOnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter is handled; every other key passes through untouched.
        if (e.Key != Key.Enter) return;
        if (SubmitOnEnter)
        {
            // An auto-repeated key-down while Enter is still held is consumed without submitting
            // again.
            if (_submitKeyHeld)
            {
                e.Handled = true;
                return;
            }

            _submitKeyHeld = true;
        }

        // While IME composition text is pending, Enter goes to the TextBox and IME unhandled so
        // the candidate can be confirmed.
        if (_textBox?.GetVisualDescendants().OfType<TextPresenter>()
                .Any(presenter => !string.IsNullOrEmpty(presenter.PreeditText)) == true)
            return;
        // With AcceptsReturn and SubmitOnEnter, Shift+Enter passes through as a newline and plain
        // Enter submits. With AcceptsReturn alone, plain Enter is a newline and Ctrl+Enter
        // submits. Without AcceptsReturn, every Enter submits.
        if (AcceptsReturn && (SubmitOnEnter ? e.KeyModifiers.HasFlag(KeyModifiers.Shift) : !e.KeyModifiers.HasFlag(KeyModifiers.Control))) return;
        if (CommitText()) RaiseEvent(new RoutedEventArgs(SubmittedEvent));
        // Marked handled even when the commit fails, so that Enter never reaches the TextBox.
        e.Handled = true;
    }

    private void ClearButtonOnClick(object? sender, RoutedEventArgs e)
    {
        Clear();
    }

    private void UpdateComposition()
    {
        // True when any presenter under the TextBox has non-empty preedit text; false when there
        // is none or no template.
        IsComposing = _textBox?.GetVisualDescendants().OfType<TextPresenter>()
            .Any(presenter => !string.IsNullOrEmpty(presenter.PreeditText)) == true;
    }

    private void TextBoxOnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            _submitKeyHeld = false;
    }

    private void UpdateValueState()
    {
        var hasValue = !string.IsNullOrEmpty(Text);
        PseudoClasses.Set(":has-value", hasValue);
        // Example: with AllowsClear, Text "x", editable and enabled, the button is visible; if
        // Text becomes "", it is hidden.
        IsClearButtonVisible = AllowsClear && hasValue && !IsReadOnly && IsEnabled;
    }

    /// <summary>
    /// Removes exactly the delegates added in OnApplyTemplate from the parts stored before the
    /// template changes.
    /// </summary>
    private void DetachTemplateEvents()
    {
        if (_inputBorder is not null) _inputBorder.PointerPressed -= InputBorderOnPointerPressed;
        if (_textBox is not null)
        {
            _textBox.GotFocus -= TextBoxOnGotFocus;
            _textBox.LostFocus -= TextBoxOnLostFocus;
            _textBox.RemoveHandler(InputElement.KeyDownEvent, TextBoxOnKeyDown);
            _textBox.RemoveHandler(InputElement.KeyUpEvent, TextBoxOnKeyUp);
            _textBox.RemoveHandler(InputElement.PointerReleasedEvent, TextBoxOnPointerReleased);
        }

        if (_clearButton is not null) _clearButton.Click -= ClearButtonOnClick;
    }
}
