/*
 * Code-behind for a development gallery that displays the app's design-system controls with fixed
 * sample data. The constructor fills the named controls from the markup with sample items. Icons
 * are looked up from application resources, and a missing icon throws. Section buttons scroll
 * their section into view. The dialog buttons all reuse one dialog host, which ShowDialog fully
 * reconfigures before opening it. A counter numbers each toast.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Development;

public sealed partial class DesignGalleryView : UserControl
{
    /// <summary>
    /// Starts at zero and is incremented before each use, so the first toast reads 1, then 2, and
    /// so on.
    /// </summary>
    private int _toastCounter;

    public DesignGalleryView()
    {
        InitializeComponent();
        // Must run after InitializeComponent because it uses the named controls it creates; a
        // missing icon resource makes ResolveIcon throw, so construction of the view fails.
        InitializeLocalSamples();
    }

    /// <summary>
    /// Each section handler scrolls its matching named section of the gallery into view.
    /// </summary>
    private void ButtonsSection_OnClick(object? sender, RoutedEventArgs e)
        => GalleryButtonsSection.BringIntoView();

    private void InputsSection_OnClick(object? sender, RoutedEventArgs e) => GalleryInputsSection.BringIntoView();

    private void ConstraintsSection_OnClick(object? sender, RoutedEventArgs e)
        => GalleryConstraintsSection.BringIntoView();

    private void SelectionSection_OnClick(object? sender, RoutedEventArgs e)
        => GallerySelectionSection.BringIntoView();

    private void ControlsSection_OnClick(object? sender, RoutedEventArgs e) => GalleryControlsSection.BringIntoView();

    private void CardsStatusSection_OnClick(object? sender, RoutedEventArgs e)
        => GalleryCardsStatusSection.BringIntoView();

    private void OverlaySkeletonSection_OnClick(object? sender, RoutedEventArgs e)
        => GalleryOverlaySkeletonSection.BringIntoView();

    private void FeedbackSection_OnClick(object? sender, RoutedEventArgs e) => GalleryFeedbackSection.BringIntoView();

    private void ShellSection_OnClick(object? sender, RoutedEventArgs e) => GalleryShellSection.BringIntoView();

    private void WorkbenchSection_OnClick(object? sender, RoutedEventArgs e) => GalleryWorkbenchSection.BringIntoView();

    private void NormalDialog_OnClick(object? sender, RoutedEventArgs e)
    {
        // Passing false and an empty string clears any error text left by a previous dialog, since
        // the host is shared.
        ShowDialog(PpDialogKind.Normal, "保存更改？", "当前设置将保存到本地配置。", false, string.Empty);
    }

    private void DangerDialog_OnClick(object? sender, RoutedEventArgs e)
    {
        ShowDialog(PpDialogKind.Danger, "删除本地模型？", "此操作只用于验证危险确认视觉，不会删除任何文件。", false, string.Empty);
    }

    private void ErrorDialog_OnClick(object? sender, RoutedEventArgs e)
    {
        ShowDialog(PpDialogKind.Normal, "无法完成操作", "请检查错误提示后重试。", true, "名称与现有本地模型重复。");
    }

    private async void LoadingDialog_OnClick(object? sender, RoutedEventArgs e)
    {
        // ShowDialog resets IsLoading to false, so the loading flag must be set after it, not
        // before.
        ShowDialog(PpDialogKind.Normal, "正在保存", "本地确定性 Loading 状态会阻止重复确认与 Esc。", false, string.Empty);
        GalleryDialogHost.IsLoading = true;
        await Task.Delay(TimeSpan.FromSeconds(8));
        // If the dialog was closed during the eight-second wait, or another dialog replaced it
        // (ShowDialog clears IsLoading), the host is left untouched.
        if (GalleryDialogHost.IsOpen && GalleryDialogHost.IsLoading)
        {
            GalleryDialogHost.IsLoading = false;
            GalleryDialogHost.Title = "本地操作已完成";
        }
    }

    private void Toast_OnClick(object? sender, RoutedEventArgs e)
    {
        _toastCounter++;
        GalleryToastHost.Show($"第 {_toastCounter} 条设计系统 Toast", PpSemanticTone.Success, "知道了", null);
    }

    /// <summary>
    /// The tooltip opens when the field gains focus and is closed again by the lost-focus handler
    /// below.
    /// </summary>
    private void EllipsisFileName_OnGotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        => ToolTip.SetIsOpen(GalleryEllipsisFileName, true);

    private void EllipsisFileName_OnLostFocus(object? sender, RoutedEventArgs e)
        => ToolTip.SetIsOpen(GalleryEllipsisFileName, false);

    private void InitializeLocalSamples()
    {
        GallerySegmentedTwo.ItemsSource = new[] { "预览", "参数" };
        GallerySegmentedThree.ItemsSource = new[] { "全部", "本地", "云端" };
        GalleryWizard.Steps = new[] { "准备", "选择打印机", "确认", "完成" };
        GalleryWizardCompact.Steps = new[] { "准备", "选择", "确认", "完成" };
        GalleryTabs.ItemsSource = new[]
        {
            new PpTabItem("全部模型", 12, true),
            new PpTabItem("最近使用", 4, true),
            new PpTabItem("云端模型", null, false)
        };
        // One array instance feeds both the regular and compact toolbars, so both show identical
        // items.
        PpToolbarItem[] toolbarItems = new[]
        {
            new PpToolbarItem("适合视图", ResolveIcon("Pp.Icon.View.Fit"), true),
            new PpToolbarItem("复制", ResolveIcon("Pp.Icon.Action.Copy"), true),
            new PpToolbarItem("删除", ResolveIcon("Pp.Icon.Action.Delete"), true),
            new PpToolbarItem("下载", ResolveIcon("Pp.Icon.Action.Download"), false)
        };
        GalleryToolbar.ItemsSource = toolbarItems;
        GalleryToolbarCompact.ItemsSource = toolbarItems;
        // The slicing entry starts selected and the academy entry is disabled, so the side
        // navigation shows both states.
        GallerySideNavigation.PrimaryItems.Add(new PpNavigationItem("home", "首页", ResolveIcon("Pp.Icon.Navigation.Home")));
        GallerySideNavigation.PrimaryItems.Add(new PpNavigationItem("design", "设计", ResolveIcon("Pp.Icon.Navigation.Design")));
        GallerySideNavigation.PrimaryItems.Add(new PpNavigationItem("slice", "切片", ResolveIcon("Pp.Icon.Navigation.Slicing"), IsSelected: true));
        GallerySideNavigation.PrimaryItems.Add(new PpNavigationItem("academy", "学院（不可用）", ResolveIcon("Pp.Icon.Navigation.Academy"), IsEnabled: false));
        GallerySideNavigation.FooterItems.Add(new PpNavigationItem("profile", "我的", ResolveIcon("Pp.Icon.Navigation.Profile")));
    }

    private void ShowDialog(PpDialogKind kind, string title, string message, bool hasError, string errorText)
    {
        GalleryDialogHost.Kind = kind;
        GalleryDialogHost.Title = title;
        GalleryDialogHost.Message = message;
        // Danger dialogs get a delete-specific confirm label, and every other kind gets the plain
        // confirm label.
        GalleryDialogHost.ConfirmText = kind is PpDialogKind.Danger ? "确认删除" : "确认";
        GalleryDialogHost.CancelText = "取消";
        GalleryDialogHost.HasError = hasError;
        GalleryDialogHost.ErrorText = errorText;
        // Setting every property each time, loading state included, keeps earlier dialog settings
        // from carrying over. IsOpen is set last so the host opens with its content already filled
        // in.
        GalleryDialogHost.IsLoading = false;
        GalleryDialogHost.IsOpen = true;
    }

    private static string ResolveIcon(string key)
    {
        // Looks the key up under the default theme variant and accepts only a string value; a
        // missing application, a missing key or a non-string value all fall through to the
        // exception that names the key.
        if (Avalonia.Application.Current is { } application
            && application.TryGetResource(key, Avalonia.Styling.ThemeVariant.Default, out object? value)
            && value is string iconPath)
        {
            return iconPath;
        }
        throw new InvalidOperationException($"缺少设计系统图标资源：{key}");
    }
}
