/*
 * Declares the page as a ContentPage and registers a styled property that stores the selected
 * scale workflow step.
 */
using Avalonia;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// 提供设计界面页面级类型声明与页面基础结构。
/// </summary>
public sealed partial class DesignPage : Avalonia.Controls.ContentPage
{
    private static readonly StyledProperty<DesignWorkflowStep> SelectedScaleStepProperty =
        AvaloniaProperty.Register<DesignPage, DesignWorkflowStep>(nameof(SelectedScaleStep));
}
