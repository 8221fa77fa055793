/*
 * Builds job list rows in code, with each piece bound to the current data context. The device and
 * summary builders each prepare a details TextBlock and pass it, with a badge tone, to
 * CreateJobRow. CreateJobRow fills a themed ListRow with a title, subtitle, metadata, a compact
 * state badge and those details. Themes and markup extensions are resolved through the supplied
 * service provider.
 */
#pragma warning disable IDE0060

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages {
public sealed partial class DevicePage : Avalonia.Controls.ContentPage {
private static object BuildDeviceJobRow(IServiceProvider services) {
var details = new TextBlock();
ApplyTheme(details, services, "Pp.TextTheme.Micro");
details.Bind(TextBlock.TextProperty, new Binding("DeviceLines"));
// Binding to the resource observable lets the colour follow later resource changes, such as a
// theme switch.
details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("Pp.Brush.Text.Secondary"));
return CreateJobRow(services, PpSemanticTone.Brand, details);
}

private static object BuildSummaryJobRow(IServiceProvider services) {
var details = new TextBlock();
ApplyTheme(details, services, "Pp.TextTheme.Micro");
details.Bind(TextBlock.TextProperty, new Binding("Summary"));
// Summaries too long for the row end in an ellipsis.
details.TextTrimming = TextTrimming.CharacterEllipsis;
return CreateJobRow(services, PpSemanticTone.Neutral, details);
}

private static object BuildSummaryText(IServiceProvider services) {
var text = new TextBlock();
text.Bind(TextBlock.TextProperty, new Binding("Summary"));
return text;
}

private static ListRow CreateJobRow(IServiceProvider services, PpSemanticTone tone, TextBlock details) {
var row = new ListRow();
ApplyTheme(row, services, "Pp.Theme.ListRow.Default");
// The "." path binds the title to the data-context item itself rather than to one of its
// properties.
row.Bind(ListRow.TitleProperty, new Binding("."));
ApplyMarkupValue(row, ListRow.SubtitleProperty, new LocalJobTextExtension("GCodeFileName").ProvideValue(services));
row.Bind(ListRow.MetadataProperty, new Binding("StateText"));

var panel = new StackPanel();
panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));
row.Content = panel;

var badge = new PpBadge();
ApplyTheme(badge, services, "Pp.Theme.Badge.Default");
badge.Tone = tone;
badge.IsCompact = true;
ApplyMarkupValue(badge, ContentControl.ContentProperty, new LocalJobTextExtension("StateText").ProvideValue(services));
panel.Children.Add(badge);

panel.Children.Add(details);
return row;
}

private static void ApplyTheme(StyledElement element, IServiceProvider services, string key) {
// If the resource is not a ControlTheme, the `as` cast sets Theme to null.
element.Theme = new StaticResourceExtension(key).ProvideValue(services) as ControlTheme;
}

private static void ApplyMarkupValue(AvaloniaObject target, AvaloniaProperty property, object value) {
// Markup extensions may return a binding or a plain value, so each is applied the way it needs.
if (value is BindingBase binding)
target.Bind(property, binding);
else
target.SetValue(property, value);
}
}
}
