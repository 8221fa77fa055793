/*
 * Builds the academy page from three required services, rejecting any null one before the UI
 * loads. A button click reads the resource bound to that button, asks the academy service for its
 * URI in the current language, and opens it in the default app while the collections list is
 * disabled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    private readonly DesktopAcademyService _service;
    private readonly IUri        _uriOpenProcessor;
    private readonly ILanguageService _languageService;


    public AcademyPage(DesktopAcademyService service, IUri uriOpenProcessor, ILanguageService languageService)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _uriOpenProcessor = uriOpenProcessor ?? throw new ArgumentNullException(nameof(uriOpenProcessor));
        _languageService = languageService ?? throw new ArgumentNullException(nameof(languageService));
        InitializeComponent();
        // Page members become the binding source for the markup.
        DataContext = this;
    }

    private async void OpenItemButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Each button inherits its list item as DataContext, so clicks not bound to a resource are
        // ignored.
        if ((sender as Control)?.DataContext is not DesktopAcademyResource resource)
            return;

        try
        {
            // Blocks further clicks while both awaits run, so only one open is in flight.
            collectionsList.IsEnabled = false;
            var uri = await _service.GetResourceUriAsync(resource, _languageService.CurrentLanguage);
            await _uriOpenProcessor.OpenInDefaultAppAsync(uri, true);
        }
        catch
        {
            // не фатально
        }
        finally
        {
            // Runs even after a swallowed failure, so the list never stays disabled.
            collectionsList.IsEnabled = true;
        }
    }
}
