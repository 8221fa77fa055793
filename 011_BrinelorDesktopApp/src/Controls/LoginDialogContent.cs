/*
 * Hosts a login dialog's email, password and region inputs and turns a few bound inputs into
 * read-only state for its template. Class handlers in the static constructor recompute that state:
 * Message, NoticeKind and IsBusy decide whether a notice shows and how it looks; IsBusy and
 * CanSubmit decide how the submit button looks; IsPasswordVisible drives the mask. Template parts
 * are looked up by name when the template is applied, and their handlers are removed before every
 * re-apply and on leaving the visual tree. While visible, the control also listens for Escape on
 * its top-level so the dialog can close whatever has focus.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 登录对话框内容：承载邮箱、密码输入区以及地区切换。
/// </summary>
public sealed partial class LoginDialogContent : TemplatedControl
{
    /// <summary>邮箱绑定属性。</summary>
    public static readonly StyledProperty<string?> EmailProperty =
        AvaloniaProperty.Register<LoginDialogContent, string?>(nameof(Email), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>密码绑定属性。</summary>
    public static readonly StyledProperty<string?> PasswordProperty =
        AvaloniaProperty.Register<LoginDialogContent, string?>(nameof(Password), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>是否选中中国站点绑定属性。</summary>
    public static readonly StyledProperty<bool> IsChinaSelectedProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(IsChinaSelected), defaultValue: false);

    /// <summary>地区摘要绑定属性。</summary>
    public static readonly StyledProperty<string> RegionSummaryProperty =
        AvaloniaProperty.Register<LoginDialogContent, string>(nameof(RegionSummary), defaultValue: string.Empty);

    /// <summary>提示消息绑定属性。</summary>
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<LoginDialogContent, string>(nameof(Message), defaultValue: string.Empty);

    /// <summary>提示语义绑定属性。</summary>
    public static readonly StyledProperty<PpLoginNoticeKind> NoticeKindProperty =
        AvaloniaProperty.Register<LoginDialogContent, PpLoginNoticeKind>(nameof(NoticeKind), defaultValue: PpLoginNoticeKind.Info);

    /// <summary>是否忙碌绑定属性。</summary>
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(IsBusy), defaultValue: false);

    /// <summary>是否允许登录绑定属性。</summary>
    public static readonly StyledProperty<bool> IsLoginAvailableProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(IsLoginAvailable), defaultValue: true);

    /// <summary>业务是否允许提交登录。这是最终按钮状态的单一来源。</summary>
    public static readonly StyledProperty<bool> CanSubmitProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(CanSubmit), defaultValue: true);

    /// <summary>是否允许切换地区的绑定属性。</summary>
    public static readonly StyledProperty<bool> CanChangeRegionProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(CanChangeRegion), defaultValue: true);

    /// <summary>关闭命令绑定属性。</summary>
    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<LoginDialogContent, ICommand?>(nameof(CloseCommand));

    /// <summary>登录命令绑定属性。</summary>
    public static readonly StyledProperty<ICommand?> SignInCommandProperty =
        AvaloniaProperty.Register<LoginDialogContent, ICommand?>(nameof(SignInCommand));

    /// <summary>选择中国站点命令绑定属性。</summary>
    public static readonly StyledProperty<ICommand?> SelectChinaCommandProperty =
        AvaloniaProperty.Register<LoginDialogContent, ICommand?>(nameof(SelectChinaCommand));

    /// <summary>选择国际站点命令绑定属性。</summary>
    public static readonly StyledProperty<ICommand?> SelectGlobalCommandProperty =
        AvaloniaProperty.Register<LoginDialogContent, ICommand?>(nameof(SelectGlobalCommand));

    /// <summary>是否显示密码原文，默认隐藏。</summary>
    public static readonly StyledProperty<bool> IsPasswordVisibleProperty =
        AvaloniaProperty.Register<LoginDialogContent, bool>(nameof(IsPasswordVisible), defaultValue: false);

    /// <summary>同步提示区可见性的直接属性。</summary>
    public static readonly DirectProperty<LoginDialogContent, bool> HasNoticeProperty =
        AvaloniaProperty.RegisterDirect<LoginDialogContent, bool>(
            nameof(HasNotice),
            control => control.HasNotice);

    /// <summary>同步提示语义的直接属性。</summary>
    public static readonly DirectProperty<LoginDialogContent, PpNoticeKind> EffectiveNoticeKindProperty =
        AvaloniaProperty.RegisterDirect<LoginDialogContent, PpNoticeKind>(
            nameof(EffectiveNoticeKind),
            control => control.EffectiveNoticeKind,
            unsetValue: PpNoticeKind.Info);

    /// <summary>同步密码是否隐藏的直接属性。</summary>
    public static readonly DirectProperty<LoginDialogContent, bool> IsPasswordHiddenProperty =
        AvaloniaProperty.RegisterDirect<LoginDialogContent, bool>(
            nameof(IsPasswordHidden),
            control => control.IsPasswordHidden,
            unsetValue: false);

    /// <summary>同步密码掩码字符的直接属性。</summary>
    public static readonly DirectProperty<LoginDialogContent, char> PasswordCharProperty =
        AvaloniaProperty.RegisterDirect<LoginDialogContent, char>(
            nameof(PasswordChar),
            control => control.PasswordChar,
            unsetValue: '\0');

    /// <summary>同步提交按钮视觉状态的直接属性。</summary>
    public static readonly DirectProperty<LoginDialogContent, bool> IsSubmitVisuallyEnabledProperty =
        AvaloniaProperty.RegisterDirect<LoginDialogContent, bool>(
            nameof(IsSubmitVisuallyEnabled),
            control => control.IsSubmitVisuallyEnabled,
            unsetValue: false);

    /// <summary>
    /// The top-level whose KeyDown is subscribed; at most one is held at a time, and it is null
    /// while the control is hidden or not in a tree.
    /// </summary>
    private TopLevel? _topLevel;
    /// <summary>
    /// Template parts found by name in OnApplyTemplate; each may be absent, so every use checks for
    /// null.
    /// </summary>
    private Border? _backdrop;
    private PpButton? _signInButton;
    private PpIconButton? _passwordToggle;
    /// <summary>
    /// Backing fields for the read-only direct properties below; they change only through
    /// SetAndRaise in the private setters.
    /// </summary>
    private bool _hasNotice;
    private PpNoticeKind _effectiveNoticeKind;
    private bool _isPasswordHidden;
    private char _passwordChar;
    private bool _isSubmitVisuallyEnabled;

    /// <summary>
    /// Class handlers run for every instance, so the derived state stays in sync no matter whether
    /// a value arrives by binding, style or code.
    /// </summary>
    static LoginDialogContent()
    {
        MessageProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, _) => control.UpdateNotice());
        NoticeKindProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, _) => control.UpdateNotice());
        // Busy changes both outputs: the notice is hidden while busy, and the submit button keeps
        // its enabled look while busy.
        IsBusyProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, args) =>
        {
            control.PseudoClasses.Set(":loading", args.GetNewValue<bool>());
            control.UpdateNotice();
            control.UpdateSubmitVisualState();
        });
        CanSubmitProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, _) => control.UpdateSubmitVisualState());
        IsPasswordVisibleProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, args) => control.OnPasswordVisibilityChanged(args.GetNewValue<bool>()));
        // Showing the control resets the password to hidden and hooks Escape; hiding it unhooks
        // Escape.
        IsVisibleProperty.Changed.AddClassHandler<LoginDialogContent>(static (control, args) => control.OnVisibilityChanged(args.GetNewValue<bool>()));
    }

    /// <summary>
    /// The backing fields start in the state the handlers would produce for the registered
    /// defaults. With IsPasswordVisible false, the password is hidden and uses the bullet mask;
    /// with CanSubmit true, the button looks enabled. Writing the fields directly raises no change
    /// notifications during construction.
    /// </summary>
    public LoginDialogContent()
    {
        _isPasswordHidden = true;
        _passwordChar = '●';
        _isSubmitVisuallyEnabled = true;

        Focusable = true;
        AutomationProperties.SetIsControlElementOverride(this, true);
        // With the default empty Message this yields HasNotice false and the Info kind.
        UpdateNotice();
    }

    /// <summary>当前邮箱。</summary>
    public string? Email
    {
        get => GetValue(EmailProperty);
        set => SetValue(EmailProperty, value);
    }

    /// <summary>当前密码。</summary>
    public string? Password
    {
        get => GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    /// <summary>是否选中中国站点。</summary>
    public bool IsChinaSelected
    {
        get => GetValue(IsChinaSelectedProperty);
        set => SetValue(IsChinaSelectedProperty, value);
    }

    /// <summary>当前地区摘要。</summary>
    public string RegionSummary
    {
        get => GetValue(RegionSummaryProperty);
        set => SetValue(RegionSummaryProperty, value);
    }

    /// <summary>当前提示消息。</summary>
    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>当前提示语义。</summary>
    public PpLoginNoticeKind NoticeKind
    {
        get => GetValue(NoticeKindProperty);
        set => SetValue(NoticeKindProperty, value);
    }

    /// <summary>当前是否忙碌。</summary>
    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>当前是否允许登录。</summary>
    public bool IsLoginAvailable
    {
        get => GetValue(IsLoginAvailableProperty);
        set => SetValue(IsLoginAvailableProperty, value);
    }

    /// <summary>业务是否允许提交登录。</summary>
    public bool CanSubmit
    {
        get => GetValue(CanSubmitProperty);
        set => SetValue(CanSubmitProperty, value);
    }

    /// <summary>当前是否允许切换地区。</summary>
    public bool CanChangeRegion
    {
        get => GetValue(CanChangeRegionProperty);
        set => SetValue(CanChangeRegionProperty, value);
    }

    /// <summary>关闭命令。</summary>
    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    /// <summary>登录命令。</summary>
    public ICommand? SignInCommand
    {
        get => GetValue(SignInCommandProperty);
        set => SetValue(SignInCommandProperty, value);
    }

    /// <summary>选择中国站点命令。</summary>
    public ICommand? SelectChinaCommand
    {
        get => GetValue(SelectChinaCommandProperty);
        set => SetValue(SelectChinaCommandProperty, value);
    }

    /// <summary>选择国际站点命令。</summary>
    public ICommand? SelectGlobalCommand
    {
        get => GetValue(SelectGlobalCommandProperty);
        set => SetValue(SelectGlobalCommandProperty, value);
    }

    /// <summary>是否显示密码原文，默认隐藏。</summary>
    public bool IsPasswordVisible
    {
        get => GetValue(IsPasswordVisibleProperty);
        set => SetValue(IsPasswordVisibleProperty, value);
    }

    /// <summary>密码输入区使用的掩码字符（用于 XAML ElementName 绑定）。</summary>
    public char PasswordChar
    {
        // Read-only to callers; only OnPasswordVisibilityChanged sets it.
        get => _passwordChar;
        private set => SetAndRaise(PasswordCharProperty, ref _passwordChar, value);
    }

    /// <summary>提交按钮的显式视觉启用状态。</summary>
    public bool IsSubmitVisuallyEnabled
    {
        // Derived by UpdateSubmitVisualState; callers cannot set it directly.
        get => _isSubmitVisuallyEnabled;
        private set => SetAndRaise(IsSubmitVisuallyEnabledProperty, ref _isSubmitVisuallyEnabled, value);
    }

    /// <summary>当前是否有提示可见（用于 XAML IsVisible 绑定）。</summary>
    public bool HasNotice
    {
        // Derived by UpdateNotice from IsBusy and Message.
        get => _hasNotice;
        private set => SetAndRaise(HasNoticeProperty, ref _hasNotice, value);
    }

    /// <summary>当前提示语义，映射为设计系统的中性/警告/危险样式。</summary>
    public PpNoticeKind EffectiveNoticeKind
    {
        // Derived by UpdateNotice from NoticeKind.
        get => _effectiveNoticeKind;
        private set => SetAndRaise(EffectiveNoticeKindProperty, ref _effectiveNoticeKind, value);
    }

    /// <summary>密码输入区是否隐藏密码（用于 XAML IsVisible 绑定）。</summary>
    public bool IsPasswordHidden
    {
        // Always the inverse of IsPasswordVisible once that property has changed.
        get => _isPasswordHidden;
        private set => SetAndRaise(IsPasswordHiddenProperty, ref _isPasswordHidden, value);
    }

    /// <summary>切换密码显隐。</summary>
    public void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    /// <summary>
    /// A template can be applied more than once, so the old parts' handlers are removed first;
    /// without that, old parts would keep raising into this control.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        DetachTemplateParts();
        base.OnApplyTemplate(e);

        _backdrop = e.NameScope.Find<Border>("PART_LoginBackdrop");
        _signInButton = e.NameScope.Find<PpButton>("PART_SignInButton");

        if (_backdrop is not null)
            _backdrop.PointerReleased += BackdropOnPointerReleased;
        if (_signInButton is not null)
            _signInButton.Click += SignInButtonOnClick;

        _passwordToggle = e.NameScope.Find<PpIconButton>("PART_PasswordToggle");
        if (_passwordToggle is not null)
            _passwordToggle.Click += PasswordToggleOnClick;

        // The top-level may only become reachable once the template is applied; AttachTopLevel
        // does nothing if it is already hooked.
        AttachTopLevel();
    }

    /// <summary>
    /// Removes every subscription so the top-level and template parts keep no handler pointing at
    /// this control after it leaves the tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        DetachTemplateParts();
        DetachTopLevel();
        base.OnDetachedFromVisualTree(e);
    }

    private void PasswordToggleOnClick(object? sender, RoutedEventArgs e)
    {
        TogglePasswordVisibility();
    }

    /// <summary>
    /// The button keeps its enabled look while busy, so this guard is what actually blocks a
    /// submit. For example, with IsBusy true and CanSubmit false, the button looks enabled but the
    /// click returns here.
    /// </summary>
    private void SignInButtonOnClick(object? sender, RoutedEventArgs e)
    {
        if (IsBusy || !CanSubmit)
            return;

        // The command's own CanExecute is checked as well, and a null command does nothing.
        if (SignInCommand?.CanExecute(null) == true)
            SignInCommand.Execute(null);
    }

    /// <summary>
    /// Only a release whose source is the backdrop itself closes the dialog; releases that bubble
    /// up from the content on top of it have a different source and are ignored.
    /// </summary>
    private void BackdropOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (ReferenceEquals(e.Source, _backdrop) && CloseCommand?.CanExecute(null) == true)
        {
            CloseCommand.Execute(null);
            // Marked handled only when the close command actually ran.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps the two direct properties consistent: visible gives IsPasswordHidden false and the
    /// null character, which a text box reads as no mask. Hidden gives true and the bullet.
    /// </summary>
    private void OnPasswordVisibilityChanged(bool value)
    {
        IsPasswordHidden = !value;
        PasswordChar = value ? '\0' : '●';
    }

    /// <summary>
    /// Each time the dialog is shown, the password starts masked again. The top-level is resolved
    /// anew in case the control now sits in a different one.
    /// </summary>
    private void OnVisibilityChanged(bool visible)
    {
        if (visible)
        {
            IsPasswordVisible = false;
            AttachTopLevel();
        }
        else
        {
            DetachTopLevel();
        }
    }

    /// <summary>
    /// Comparing with the current top-level avoids subscribing twice. If there is none yet,
    /// _topLevel stays null until a later template apply or show.
    /// </summary>
    private void AttachTopLevel()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (ReferenceEquals(topLevel, _topLevel))
            return;
        // The previous top-level is unhooked before the new one is stored, so two top-levels are
        // never hooked at once.
        DetachTopLevel();

        _topLevel = topLevel;
        if (_topLevel is not null)
            _topLevel.KeyDown += TopLevelOnKeyDown;
    }

    /// <summary>
    /// Safe to call repeatedly; after the first call _topLevel is null and later calls return at
    /// once.
    /// </summary>
    private void DetachTopLevel()
    {
        if (_topLevel is null)
            return;
        _topLevel.KeyDown -= TopLevelOnKeyDown;
        _topLevel = null;
    }

    /// <summary>
    /// Listening at the top-level catches Escape wherever focus is inside the window. The IsVisible
    /// check ignores keys that arrive while the dialog is hidden.
    /// </summary>
    private void TopLevelOnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsVisible || e.Key != Key.Escape)
            return;

        if (CloseCommand?.CanExecute(null) == true)
            CloseCommand.Execute(null);
        // Escape is marked handled even when CloseCommand is null or cannot execute, so it does
        // not travel further while the dialog is visible.
        e.Handled = true;
    }

    private void UpdateNotice()
    {
        // A notice shows only when idle with a non-blank message; for example, Message "  " or
        // IsBusy true both give false.
        HasNotice = !IsBusy && !string.IsNullOrWhiteSpace(Message);
        // Warning and Danger map to their design-system kinds; Info and any other value fall back
        // to Info.
        EffectiveNoticeKind = NoticeKind switch
        {
            PpLoginNoticeKind.Warning => PpNoticeKind.Warning,
            PpLoginNoticeKind.Danger => PpNoticeKind.Danger,
            _ => PpNoticeKind.Info
        };
    }

    private void UpdateSubmitVisualState()
    {
        // Looks enabled while busy or when submit is allowed. Idle with CanSubmit false is the
        // only case that looks disabled.
        IsSubmitVisuallyEnabled = IsBusy || CanSubmit;
    }

    /// <summary>
    /// Clearing the fields after unhooking makes a second call a no-op, which matters because both
    /// OnApplyTemplate and OnDetachedFromVisualTree call this.
    /// </summary>
    private void DetachTemplateParts()
    {
        if (_backdrop is not null)
            _backdrop.PointerReleased -= BackdropOnPointerReleased;

        if (_signInButton is not null)
            _signInButton.Click -= SignInButtonOnClick;

        if (_passwordToggle is not null)
            _passwordToggle.Click -= PasswordToggleOnClick;

        _backdrop = null;
        _signInButton = null;
        _passwordToggle = null;
    }
}
