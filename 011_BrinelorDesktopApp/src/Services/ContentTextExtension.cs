/*
 * Shows a bound value as localized text that follows the interface language. The extension builds
 * a one-way multi-binding over the bound value and the localization service's language code, and
 * its converter formats the value with the stored kind whenever either input changes.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Formats a bound content value for display through
/// <c>ContentDisplayText.Format</c> with the given kind, and re-evaluates it
/// whenever the interface language changes.
/// </summary>
public sealed class ContentTextExtension : MarkupExtension
{
    private readonly string _kind;

    public ContentTextExtension(string kind)
    {
        _kind = kind;
        // "." binds the data context itself, so XAML that sets no Path formats the whole bound
        // object.
        Path = ".";
    }

    public string Path { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        return new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new ContentTextConverter(texts, _kind),
            Bindings =
            {
                new Binding(Path),
                new Binding("LanguageCode") { Source = texts },
            },
        };
    }

    private sealed class ContentTextConverter : IMultiValueConverter
    {
        private readonly IDesktopLocalizationService _texts;
        private readonly string _kind;

        public ContentTextConverter(IDesktopLocalizationService texts, string kind)
        {
            _texts = texts;
            _kind = kind;
        }

        /// <summary>
        /// Yields an empty string unless both bindings have delivered and the language code is a
        /// non-null string.
        /// </summary>
        public object Convert(
            IList<object?> values,
            System.Type targetType,
            object? parameter,
            System.Globalization.CultureInfo culture)
            => values.Count == 2 && values[1] is string
                ? ContentDisplayText.Format(values[0], _kind, _texts)
                : string.Empty;
    }
}
