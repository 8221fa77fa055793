/*
 * Supplies from XAML a one-way multi-binding that turns the bound printer log entry into display
 * text of the given kind, and recomputes that text whenever the current language code changes.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 设备日志条目的文案提供器——依当前切换语言刷新。
/// </summary>
public sealed class DeviceLogTextExtension : MarkupExtension
{
    private readonly string kind;

    public DeviceLogTextExtension(string kind) => this.kind = kind;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Resolved once per use; the same instance feeds the converter and is the source watched
        // for LanguageCode.
        var texts = ControlLanguageSubscription.ResolveTexts();
        var binding = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new LogConverter(texts, kind),
            Bindings =
            {
                new Binding("."),
                new Binding { Source = texts, Path = nameof(IDesktopLocalizationService.LanguageCode) },
            },
        };
        return binding;
    }

    private sealed class LogConverter : IMultiValueConverter
    {
        private readonly IDesktopLocalizationService texts;
        private readonly string kind;

        public LogConverter(IDesktopLocalizationService texts, string kind)
        {
            this.texts = texts;
            this.kind = kind;
        }

        /// <summary>
        /// The language code value itself is ignored and only triggers reconversion. Anything other
        /// than a log entry paired with a non-null code string yields an empty string.
        /// </summary>
        public object Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => values is [PrinterDeviceLogEntry entry, string _] ? PrinterFaultDisplayText.Log(entry, kind, texts) : string.Empty;
    }
}
