/*
 * Turns a XAML key into a one-way binding on the indexer "[key]" of the localized text source. The
 * source comes from the running App, or from App.GetLanguageContext() when the current application
 * is not an App.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

public sealed class LocExtension:MarkupExtension
{
    public LocExtension(string key)=>Key=key;
    public string Key{get;}
    public override object ProvideValue(IServiceProvider serviceProvider)=>
        new Binding($"[{Key}]"){Source=((global::Avalonia.Application.Current as App))?.LanguageContext.Texts
            ??App.GetLanguageContext().Texts,Mode=BindingMode.OneWay};
}
