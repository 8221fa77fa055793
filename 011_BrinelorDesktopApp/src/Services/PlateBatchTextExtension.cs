/*
 * Turns a batch slice item into localized card text for XAML bindings. The extension builds a
 * one-way multi-binding over the item and the localization service's language code. Its converter
 * passes both to PlateBatchPresentation.Format, which returns either the state label or the
 * summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

/// <summary>解析多提当前项的语言化卡片文本。</summary>
public sealed class PlateBatchTextExtension : MarkupExtension
{
    private readonly string _kind;
    public PlateBatchTextExtension(string kind)
    {
        // Only the two fields Format knows are accepted, so a wrong value in XAML fails when the
        // extension is constructed. Any other value would otherwise fall through to the summary
        // branch.
        if (kind is not ("State" or "Summary"))
            throw new ArgumentException("Unsupported batch slice display field.", nameof(kind));
        _kind = kind;
    }
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        var binding = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new PlateBatchTextConverter(texts, _kind),
            Bindings = { new Binding(".") },
        };
        // The language-code binding makes the converter run again when the language changes; its
        // value is used only in the string check.
        binding.Bindings.Add(new Binding(nameof(IDesktopLocalizationService.LanguageCode)) { Source = texts });
        return binding;
    }
    private sealed class PlateBatchTextConverter(IDesktopLocalizationService texts, string kind) : IMultiValueConverter
    {
        /// <summary>
        /// Returns an empty string until both bindings carry values, for example while the data
        /// context is not yet an item.
        /// </summary>
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
            values.Count == 2 && values[0] is PlateBatchSliceItem item && values[1] is string
                ? PlateBatchPresentation.Format(item, kind, texts)
                : string.Empty;
    }
}

internal static class PlateBatchPresentation
{
    internal static string Format(PlateBatchSliceItem item, string kind, IDesktopLocalizationService texts)
    {
        if (kind == "State") return texts[$"Slice.Batch.Item.State.{item.State}"];
        var summary = item.Result?.Summary;
        // Without a result summary, the text describes the state, and any state other than Skipped
        // or Cancelled uses the failure text. With a summary, the size is shown in KiB as a double
        // (2,097,152 bytes gives 2048) and a missing layer count shows as a question mark.
        return summary == null
            ? texts[item.State switch
            {
                PlateBatchSliceState.Failed => "Slice.Batch.Item.FailedSummary",
                PlateBatchSliceState.Skipped => "Slice.Batch.Item.SkippedSummary",
                PlateBatchSliceState.Cancelled => "Slice.Batch.Item.CancelledSummary",
                _ => "Slice.Batch.Item.FailedSummary",
            }]
            : texts.Format("Slice.Batch.Item.ReadySummary", summary.FileSizeBytes / 1024d,
                (summary.LayerCount?.ToString(CultureInfo.CurrentCulture)) ?? "?");
    }
}
