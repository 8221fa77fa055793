/*
 * Scrolls the settings panel's body and brings particular content into view, and builds the
 * controls the panel's item templates use. ScrollRequest holds the panel, a block id and two
 * predicates. It either resets the vertical scroll or brings into view the first visual descendant
 * that is the focused field or the host of the wanted block group. SectionRevealRequest reveals a
 * section no taller than the viewport. ItemTemplates returns a new control on each call.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class TemplateSettingsPanel : UserControl
{
	private sealed class ScrollRequest
	{
		public TemplateSettingsPanel panel;
		public string blockId;
		public Func<Control, bool> isFocusedField;
		public Func<ContentControl, bool> isBlockHost;

		internal void ScrollToTop()
		{
			ScrollViewer viewer = panel.BodyScroll();
			if (viewer != null)
			{
				// Only the vertical offset is reset; the horizontal position is kept.
				viewer.Offset = new Vector(viewer.Offset.X, 0.0);
			}
		}

		internal void BringFocusedFieldIntoView()
		{
			// On first use the method-group predicate is stored in the field, so later calls reuse
			// that delegate. Visual tree order decides which match wins.
			Control control = panel.GetVisualDescendants().OfType<Control>().FirstOrDefault(isFocusedField ?? (isFocusedField = IsFocusedField));
			if (control == null)
			{
				return;
			}
			control.BringIntoView();
		}

		internal bool IsFocusedField(Control candidate)
		{
			TemplateSettingsFieldViewModel field = candidate.DataContext as TemplateSettingsFieldViewModel;
			if (field != null)
			{
				// A field matches when its parameter id equals the subscribed model's
				// FocusedFieldId. With no subscription the right side is null.
				return field.Parameter.Id == panel._subscribed?.FocusedFieldId;
			}
			return false;
		}

		internal void BringBlockIntoView()
		{
			ContentControl control = panel.GetVisualDescendants().OfType<ContentControl>().FirstOrDefault(isBlockHost ?? (isBlockHost = IsBlockHost));
			if (control == null)
			{
				return;
			}
			control.BringIntoView();
		}

		internal bool IsBlockHost(ContentControl candidate)
		{
			// Hidden or empty hosts bound to the same group are skipped, so the visible one is
			// chosen.
			if (candidate.IsEffectivelyVisible && candidate.Content != null)
			{
				TemplateSettingsGroupViewModel group = candidate.DataContext as TemplateSettingsGroupViewModel;
				if (group != null)
				{
					return group.BlockId == blockId;
				}
			}
			return false;
		}
	}

	private sealed class SectionRevealRequest
	{
		public PpParameterSection section;
		public TemplateSettingsPanel panel;

		internal void BringSectionIntoView()
		{
			if (!section.IsEffectivelyVisible)
			{
				return;
			}
			ScrollViewer viewer = panel.BodyScroll();
			if (viewer == null)
			{
				return;
			}
			// The target rect is capped at the viewport height. For a 900-high section and a
			// 400-high viewport, only the top 400 is requested, so the section's top stays in
			// view.
			section.BringIntoView(new Rect(0.0, 0.0, section.Bounds.Width, Math.Min(section.Bounds.Height, viewer.Viewport.Height)));
		}
	}

	private static partial class ItemTemplates
	{
		public static Control CreateSuiteHeader() => new DeskPlateSuiteHeaderView();

		public static Control CreateSuiteBlock() => new DeskPlateBlockView();

		public static Control CreateDoorSignPatterns() => new DoorSignPatternToolsView();

		public static Control CreateDoorSignEditor() => new DoorSignImportEditorView();

		public static Control CreateStorageMap() => new StorageBoxCellMapView();

		public static Control CreateDeskTrayMap() => new DeskTrayZoneMapView();

		public static Control CreatePenHolderMap() => new PenHolderMapView();

		public static Control CreateCableRoutes() => new CableOrganizerRoutesView();

		public static Control CreateCableEnds() => new CableWinderEndsView();

		public static IDataTemplate CreateChoiceTemplate()
		{
			// The data item and name scope arguments are ignored.
			return new FuncDataTemplate<object>((_, _) => CreateChoiceContent());
		}

		public static Control CreateChoicePanel()
		{
			PpTemplateChoicePanel ppTemplateChoicePanel = new PpTemplateChoicePanel();
			// ReflectionBinding resolves "ChoiceColumns" by name on the DataContext at runtime.
			// The width bindings follow resource lookups, so they change when those resources
			// change.
			ppTemplateChoicePanel.Bind(PpTemplateChoicePanel.MaximumColumnsProperty, new ReflectionBinding("ChoiceColumns"));
			ppTemplateChoicePanel.Bind(PpTemplateChoicePanel.MinimumItemWidthProperty, ppTemplateChoicePanel.GetResourceObservable("Pp.Template.ChoiceMinWidth"));
			ppTemplateChoicePanel.Bind(PpTemplateChoicePanel.MinimumWideItemWidthProperty, ppTemplateChoicePanel.GetResourceObservable("Pp.Template.BorderChoiceMinWidth"));
			return ppTemplateChoicePanel;
		}
	}
}
