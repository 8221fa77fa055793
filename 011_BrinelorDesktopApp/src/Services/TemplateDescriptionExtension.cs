/*
 * Supplies a one-way MultiBinding from XAML that joins the current data context with the
 * localization service's LanguageCode. The converter turns a template definition into its
 * localized description, and the binding runs it again whenever the language code changes.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Brinelor.Desktop.App.Services;
public sealed class TemplateDescriptionExtension : MarkupExtension {
    public override object ProvideValue(IServiceProvider serviceProvider) {
        // The localization service is resolved once, when the markup is applied, and is shared by
        // the binding source and the converter.
        var texts = ControlLanguageSubscription.ResolveTexts();
        return new MultiBinding {
            Mode = BindingMode.OneWay,
            Converter = new DescriptionConverter(texts),
            Bindings = {
                new Binding("."),
                new Binding("LanguageCode") { Source = texts }
            }
        };
    }
    private sealed class DescriptionConverter(IDesktopLocalizationService texts) : IMultiValueConverter {
        public object Convert(IList<object> values, Type targetType, object? parameter,
            CultureInfo? culture) {
            // The language code value is never read; it only makes the binding re-evaluate. A
            // missing value, a non-string code or a non-template context gives an empty string.
            if (values.Count != 2 || values[1] is not string || values[0]
                    is not DesignTemplateDefinition template)
                return string.Empty;
            return DesignTemplateDisplayText.Description(template, texts);
        }
    }
}
