/*
 * Builds, in code, the visual for one selection entry: a rounded surface holding a round
 * brand-colored badge, a trimmed label and a remove icon button. Brushes, sizes and spacing come
 * through resource observables, so they follow resource changes. Corner radii and control themes
 * are looked up once at build time and skipped when absent. Label, badge text and automation ids
 * bind by name to the entry's data context. The remove button instead reaches a command on the
 * nearest UserControl ancestor's data context. Localized text may arrive as a binding or a plain
 * value, so SetOrBind accepts both.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{

	/// <summary>
	/// Each call creates a new, unattached tree; serviceProvider is used only to resolve the
	/// localized remove text.
	/// </summary>
	internal static Control BuildSelectionItem(IServiceProvider serviceProvider)
	{
		var item = new Border();
		item.Bind(Border.BackgroundProperty, item.GetResourceObservable("Pp.Brush.Neutral.Surface"));
		// Read once: if the resource is missing or not a CornerRadius, the default radius stays,
		// and later resource changes do not update it.
		if (FindStaticResource("Pp.Radius.8") is CornerRadius itemRadius)
		{
			item.CornerRadius = itemRadius;
		}
		item.Bind(Decorator.PaddingProperty, item.GetResourceObservable("Pp.Thickness.BadgeCompact"));
		item.Bind(AutomationProperties.NameProperty, new Binding("Label"));
		item.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

		// Column 0 holds the badge (no explicit column, so it defaults to 0), column 1 the label
		// taking the remaining width, and column 2 the remove button.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
		};
		grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));
		item.Child = grid;

		var badge = new Border
		{
			VerticalAlignment = VerticalAlignment.Center
		};
		badge.Bind(Layoutable.WidthProperty, badge.GetResourceObservable("Pp.Icon.MD"));
		badge.Bind(Layoutable.HeightProperty, badge.GetResourceObservable("Pp.Icon.MD"));
		if (FindStaticResource("Pp.Radius.Full") is CornerRadius badgeRadius)
		{
			badge.CornerRadius = badgeRadius;
		}
		badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Pp.Brush.Brand.Primary"));
		grid.Children.Add(badge);

		var badgeText = new TextBlock
		{
			Theme = FindStaticResource("Pp.TextTheme.Micro") as ControlTheme,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
		badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Pp.Brush.Text.OnPrimary"));
		badge.Child = badgeText;

		var label = new TextBlock
		{
			Theme = FindStaticResource("Pp.TextTheme.Caption") as ControlTheme,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(label, 1);
		label.Bind(TextBlock.TextProperty, new Binding("Label"));
		label.Bind(PpToolTip.TipProperty, new Binding("Label"));
		grid.Children.Add(label);

		var removeButton = new PpIconButton
		{
			Theme = FindStaticResource("Pp.Theme.IconButton.Default") as ControlTheme,
			Size = PpIconButtonSize.Inline24
		};
		Grid.SetColumn(removeButton, 2);
		// The binding climbs from the button to the closest UserControl ancestor, so the command
		// is read from that control's DataContext rather than the entry's.
		removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSelectionCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(UserControl)
			}
		});
		// An empty Binding passes the button's own DataContext, the selection entry itself, as the
		// command parameter.
		removeButton.Bind(Button.CommandParameterProperty, new Binding());
		// ProvideValue is called separately for each property, so each gets its own result.
		SetOrBind(removeButton, PpIconButton.AutomationNameProperty, new LocExtension("Brep.Selection.Remove").ProvideValue(serviceProvider));
		SetOrBind(removeButton, PpToolTip.TipProperty, new LocExtension("Brep.Selection.Remove").ProvideValue(serviceProvider));
		removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
		grid.Children.Add(removeButton);

		var icon = new PpIcon();
		icon.Bind(SvgIcon.SourceProperty, icon.GetResourceObservable("Pp.Icon.Window.Close"));
		icon.Bind(Layoutable.WidthProperty, icon.GetResourceObservable("Pp.Icon.SM"));
		icon.Bind(Layoutable.HeightProperty, icon.GetResourceObservable("Pp.Icon.SM"));
		removeButton.Content = icon;

		return item;
	}

	private static object? FindStaticResource(object key)
	{
		// Yields null when there is no current Application or the key is not found, and callers
		// then keep the control's default.
		return Application.Current is { } application && application.TryFindResource(key, out var value) ? value : null;
	}

	private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
	{
		// A binding is attached; any other value, including null, is set directly.
		if (value is BindingBase binding)
		{
			target.Bind(property, binding);
		}
		else
		{
			target.SetValue(property, value);
		}
	}
}
