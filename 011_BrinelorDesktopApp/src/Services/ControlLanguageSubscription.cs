/*
 * Keeps a control's localization service current. On each attach to the visual tree it re-resolves
 * the app's texts, subscribes to language changes and calls the refresh callback; on detach it
 * unsubscribes. A language change then runs the refresh on the UI thread, but only while the
 * control is attached and only for the service it currently holds.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

internal sealed class ControlLanguageSubscription
{
    private readonly Action _refresh;
    private bool _isAttached;

    internal ControlLanguageSubscription(Control owner, Action refresh)
    {
        _refresh = refresh;
        Texts = ResolveTexts();
        owner.AttachedToVisualTree += OnAttached;
        owner.DetachedFromVisualTree += OnDetached;
    }

    internal IDesktopLocalizationService Texts { get; private set; }

    /// <summary>
    /// Falls back to a new zh-CN service when the current application is not an App.
    /// </summary>
    internal static IDesktopLocalizationService ResolveTexts() =>
        (Application.Current as App)?.LanguageContext.Texts ??
        new DesktopLocalizationService("zh-CN");

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Drops the old subscription first, so a repeated attach without a detach does not leave
        // two handlers on the service.
        if (_isAttached)
        {
            Texts.PropertyChanged -= OnLanguageChanged;
        }
        Texts = ResolveTexts();
        _isAttached = true;
        Texts.PropertyChanged += OnLanguageChanged;
        _refresh();
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        Texts.PropertyChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IDesktopLocalizationService.LanguageCode))
        {
            return;
        }
        void Refresh()
        {
            // The check runs inside the callback because, when posted, the control may detach or
            // swap services before the callback runs.
            if (_isAttached && ReferenceEquals(sender, Texts))
            {
                _refresh();
            }
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            Refresh();
            return;
        }
        Dispatcher.UIThread.Post(Refresh);
    }
}
