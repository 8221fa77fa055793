/*
 * Formats one localized string with a bound value. A multi-binding pairs the value at Path
 * (default ".", the data context itself) with the text source's LanguageCode. The converter only
 * checks that LanguageCode is a string, so that binding's role is to re-run Format whenever its
 * value changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Services;

public sealed class LocFormatExtension:MarkupExtension
{
    public string Path{get;set;}=".";

    public LocFormatExtension(string key)=>Key=key;

    public string Key{get;}

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var texts=ControlLanguageSubscription.ResolveTexts();
        return new MultiBinding{Mode=BindingMode.OneWay,
            Converter=new FormatConverter(texts,Key),
            Bindings={new Binding(Path),new Binding("LanguageCode"){Source=texts}}};
    }

    private sealed class FormatConverter(Localization.IDesktopLocalizationService texts,string key):IMultiValueConverter
    {
        /// <summary>
        /// Returns an empty string until both inputs are usable: the bound value must be non-null
        /// and not UnsetValue, and LanguageCode must already be a string. For example, a null data
        /// context shows "" rather than a format with a missing argument.
        /// </summary>
        public object Convert(IList<object?>values,System.Type targetType,object? parameter,System.Globalization.CultureInfo culture)=>
            values.Count==2&&values[0] is not null&&values[0]!=AvaloniaProperty.UnsetValue&&values[1] is string
                ?texts.Format(key,values[0])
                :string.Empty;
    }
}
