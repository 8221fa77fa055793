/*
 * A XAML markup extension that turns a bound parameter value into display text in the current
 * desktop language and refreshes it when the language changes. ProvideValue builds a one-way
 * MultiBinding of the value at the given path plus the localization service's LanguageCode. A
 * language switch therefore re-runs the converter. The converter picks the text from the requested
 * kind and the value's runtime type, and returns an empty string for anything it does not
 * recognise.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

/// <summary>把参数领域原生英文常量转换为绑定/属性供应时的当前桌面语言。</summary>
public sealed class ParameterTextExtension : MarkupExtension
{
    private readonly string _kind;
    private readonly string _path;

    /// <summary>
    /// The path "." binds to the DataContext itself.
    /// </summary>
    public ParameterTextExtension(string kind) : this(kind, ".")
    {
    }

    public ParameterTextExtension(string kind, string path)
    {
        // An unknown kind throws at construction, so a mistyped XAML value fails loudly instead of
        // quietly showing empty text.
        _kind = kind switch { "Group" or "ConfigurationSource" or "ConfigurationDetail" or "BedTypeName" or "BedTypeDetail" => kind, _ => throw new ArgumentException("Unsupported parameter presentation field.", nameof(kind)) };
        _path = path;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        var binding = new MultiBinding { Mode = BindingMode.OneWay, Converter = new ParameterTextConverter(texts, _kind) };
        binding.Bindings.Add(new Binding(_path));
        // LanguageCode is only type-checked by the converter; it is bound so that a language
        // change triggers a refresh.
        binding.Bindings.Add(new Binding("LanguageCode") { Source = texts });
        return binding;
    }

    private sealed class ParameterTextConverter(IDesktopLocalizationService texts, string kind) : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Until the language code resolves to a string, the converter shows empty text.
            if (values.Count != 2 || values[1] is not string) return string.Empty;
            if (kind == "Group" && values[0] is string group) return ParameterDisplayText.Group(group, texts);
            // A preset option with any kind other than the two bed-type kinds yields an empty
            // string.
            if (values[0] is SlicerPresetOption option) return kind switch { "BedTypeName" => ParameterDisplayText.BedTypeName(option, texts), "BedTypeDetail" => ParameterDisplayText.BedTypeDetail(option, texts), _ => string.Empty };
            if (values[0] is not OrcaProfileConfigurationOption configuration) return string.Empty;
            if (kind == "ConfigurationSource") return texts[configuration.IsBuiltIn ? "ParameterDialog.BuiltIn" : "ParameterDialog.UserConfiguration"];
            // Reached for ConfigurationDetail, and also for any other kind that receives a
            // configuration option. User configurations show their override count.
            return configuration.IsBuiltIn ? texts["ParameterDialog.BuiltInDetail"] : texts.Format("ParameterDialog.UserDetail", configuration.Configuration.Overrides.Count);
        }
    }

}
