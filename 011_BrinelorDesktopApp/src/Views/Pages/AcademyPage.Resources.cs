using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage
{
    /// <summary>
    /// Opens an academy resource card's link in the system browser. Only approved HTTPS links open
    /// (DesktopAcademyService.TryGetApprovedUri, the resource's CanOpen rule); a failed launch is
    /// shown as a load error.
    /// </summary>
    private async void AcademyResource_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Control { DataContext: DesktopAcademyResource resource }
            || !DesktopAcademyService.TryGetApprovedUri(resource.Url, out var uri)
            || TopLevel.GetTopLevel(this)?.Launcher is not { } launcher)
        {
            return;
        }

        try
        {
            await launcher.LaunchUriAsync(uri);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Load"), exception.Message);
        }
    }

    /// <summary>
    /// One STEM level card (the markup's level button in code form): title and course count, a
    /// click selects the level (AcademyStemLevel_OnClick). Content comes from DataContext bindings.
    /// </summary>
    private Control BuildStemLevelCard()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            [!AutomationProperties.AutomationIdProperty] = new Binding(nameof(DesktopStemLevel.AutomationId)),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding(nameof(DesktopStemLevel.Title)) },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(DesktopStemLevel.CourseCountText)) },
                },
            },
        };
        button.Click += AcademyStemLevel_OnClick;
        return button;
    }
}
