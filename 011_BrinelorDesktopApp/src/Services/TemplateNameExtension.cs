/*
 * XAML markup extension that shows a template definition's localized name. It returns a one-way
 * MultiBinding over the data context and the localization service's LanguageCode, so any language
 * change re-runs the converter. ToBinding exposes the same binding for views built in code.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

public sealed class TemplateNameExtension : MarkupExtension
{
    /// <summary>
    /// The binding ProvideValue makes, for views built in code (ProvideValue does not use the
    /// service provider).
    /// </summary>
    public BindingBase ToBinding() => (BindingBase)ProvideValue(null!);

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The service is resolved once here, and the converter keeps this same instance for every
        // later conversion.
        var texts = ControlLanguageSubscription.ResolveTexts();
        return new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new TemplateNameConverter(texts),
            Bindings = { new Binding("."), new Binding("LanguageCode") { Source = texts } }
        };
    }

    private sealed class TemplateNameConverter : IMultiValueConverter
    {
        private readonly IDesktopLocalizationService texts;

        public TemplateNameConverter(IDesktopLocalizationService texts)
        {
            this.texts = texts;
        }

        public object Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Returns an empty string unless both values are present, the language code is a
            // string, and the data context is a DesignTemplateDefinition.
            return values.Count == 2 &&
                   values[1] is string &&
                   values[0] is DesignTemplateDefinition definition
                ? DesignTemplateDisplayText.Name(definition, texts)
                : string.Empty;
        }
    }
}
