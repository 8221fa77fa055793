/*
 * Builds the control tree for one entry of a collapsible feature tree: a header grid holding an
 * expand button and a compact feature row, then an indented list of the feature's inputs. Item
 * values bind to the row's own data context. Commands and the row's enabled state come from the
 * data context of the nearest PpSelectionList ancestor. Icons, sizes and the indent are bound as
 * resource observables, so they follow later resource changes. Each input item is drawn by a
 * deferred template that Build_25 builds.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CompiledAvaloniaXaml;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : global::Avalonia.Controls.ContentPage {
  private partial class XamlClosure_63 {
    public static unsafe object Build_24(IServiceProvider serviceProvider) {
      // Builds a one-step path on the current data context, read through a change-notification
      // accessor so the target updates when the view model raises a property change.
      CompiledBindingPath ViewModelPath(IPropertyInfo property) =>
        new CompiledBindingPathBuilder()
          .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
          .Build();

      // Climbs to the first PpSelectionList ancestor (index 0) and reads its DataContext as an
      // Avalonia property. It then reads cdnx and finally the requested property, so these
      // bindings resolve only once the row sits under such an ancestor.
      CompiledBindingPath SelectionListPath(IPropertyInfo property) =>
        new CompiledBindingPathBuilder()
          .Ancestor(typeof(PpSelectionList), 0)
          .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
          .Property(XamlIlHelpers.cdnx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
          .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
          .Build();

      CompiledBinding ToBinding(CompiledBindingPath path) =>
        new CompiledBindingExtension(path).ProvideValue(serviceProvider);

      // Markup extensions can return either a binding or a plain value. A binding must go through
      // Bind to stay live, and any other value is set once.
      void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value) {
        if (value is BindingBase binding)
          target.Bind(property, binding);
        else
          target.SetValue(property, value);
      }

      var panel = new StackPanel();

      // The "Auto" column sizes to the expand button, and the "*" column gives the feature row the
      // remaining width.
      var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
      panel.Children.Add(header);

      var expandButton = new PpIconButton();
      header.Children.Add(expandButton);
      SetOrBind(expandButton, StyledElement.ThemeProperty,
        new StaticResourceExtension("Pp.Theme.IconButton.Default").ProvideValue(serviceProvider));
      expandButton.Size = PpIconButtonSize.Inline24;
      expandButton.Bind(Button.CommandProperty, ToBinding(SelectionListPath(XamlIlHelpers.cece())));
      // An extension with no path binds to the data context itself, so the command receives this
      // row's item as its parameter.
      expandButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));
      expandButton.Bind(Visual.IsVisibleProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecg())));
      SetOrBind(expandButton, PpIconButton.AutomationNameProperty,
        new LocExtension("Feature.Inputs").ProvideValue(serviceProvider));
      expandButton.Bind(AutomationProperties.AutomationIdProperty, ToBinding(ViewModelPath(XamlIlHelpers.ceci())));

      var chevrons = new Grid();
      expandButton.Content = chevrons;

      var expandedIcon = new PpIcon();
      chevrons.Children.Add(expandedIcon);
      expandedIcon.Bind(SvgIcon.SourceProperty, expandedIcon.GetResourceObservable("Pp.Icon.Action.ChevronDown"));
      expandedIcon.Bind(Layoutable.WidthProperty, expandedIcon.GetResourceObservable("Pp.Icon.SM"));
      expandedIcon.Bind(Layoutable.HeightProperty, expandedIcon.GetResourceObservable("Pp.Icon.SM"));
      // This icon binds to cecl directly and the next icon binds to its negation, so one chevron
      // shows while the other hides.
      expandedIcon.Bind(Visual.IsVisibleProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecl())));

      var collapsedIcon = new PpIcon();
      chevrons.Children.Add(collapsedIcon);
      collapsedIcon.Bind(SvgIcon.SourceProperty, collapsedIcon.GetResourceObservable("Pp.Icon.Action.ChevronRight"));
      collapsedIcon.Bind(Layoutable.WidthProperty, collapsedIcon.GetResourceObservable("Pp.Icon.SM"));
      collapsedIcon.Bind(Layoutable.HeightProperty, collapsedIcon.GetResourceObservable("Pp.Icon.SM"));
      // Not() negates the value read from cecl, giving the opposite visibility to the icon above.
      collapsedIcon.Bind(Visual.IsVisibleProperty, ToBinding(new CompiledBindingPathBuilder()
        .Not()
        .Property(XamlIlHelpers.cecl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
        .Build()));

      var featureRow = new PpFeatureRow();
      header.Children.Add(featureRow);
      // Places the row in column 1, the star column, next to the button in column 0.
      Grid.SetColumn(featureRow, 1);
      SetOrBind(featureRow, StyledElement.ThemeProperty,
        new StaticResourceExtension("Pp.Theme.FeatureRow.Tree").ProvideValue(serviceProvider));
      featureRow.IsCompact = true;
      SetOrBind(featureRow, PpFeatureRow.TitleProperty,
        new DesignTextExtension("FeatureName").ProvideValue(serviceProvider));
      SetOrBind(featureRow, PpFeatureRow.DetailProperty,
        new DesignTextExtension("FeatureImpact", "DependencyNames").ProvideValue(serviceProvider));
      featureRow.Bind(PpFeatureRow.StateTextProperty, ToBinding(ViewModelPath(XamlIlHelpers.ceco())));
      featureRow.Bind(PpFeatureRow.IsFeatureEnabledProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecr())));
      featureRow.Bind(PpFeatureRow.HasErrorProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecu())));
      featureRow.Bind(PpFeatureRow.IsEditingProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecw())));
      featureRow.Bind(PpFeatureRow.EditCommandProperty, ToBinding(SelectionListPath(XamlIlHelpers.cecy())));
      featureRow.Bind(PpFeatureRow.ToggleCommandProperty, ToBinding(SelectionListPath(XamlIlHelpers.ceda())));
      featureRow.Bind(PpFeatureRow.CommandParameterProperty, ToBinding(ViewModelPath(XamlIlHelpers.cedd())));
      featureRow.Bind(PpFeatureRow.EditAutomationIdProperty, ToBinding(ViewModelPath(XamlIlHelpers.cedf())));
      featureRow.Bind(PpFeatureRow.ToggleAutomationIdProperty, ToBinding(ViewModelPath(XamlIlHelpers.cedh())));
      // Enabled state comes from the selection list rather than the item, so one list-level value
      // can disable every row together.
      featureRow.Bind(InputElement.IsEnabledProperty, ToBinding(SelectionListPath(XamlIlHelpers.cedj())));

      var inputs = new ItemsControl();
      panel.Children.Add(inputs);
      inputs.Bind(ItemsControl.ItemsSourceProperty, ToBinding(ViewModelPath(XamlIlHelpers.cedm())));
      // Uses the same cecl value as the chevrons, which keeps the inputs list and the chevron
      // direction in step.
      inputs.Bind(Visual.IsVisibleProperty, ToBinding(ViewModelPath(XamlIlHelpers.cecl())));
      // Indents the child inputs by a resource margin, so nesting depth shows visually.
      inputs.Bind(Layoutable.MarginProperty, inputs.GetResourceObservable("Pp.Native.TreeIndent"));

      // The template applies to CadFeatureInputTreeEntry items. Its content is passed as a
      // function pointer to Build_25 together with the same service provider, so each item's
      // controls are built only when the item is realized.
      var inputTemplate = new DataTemplate {
        DataType = typeof(CadFeatureInputTreeEntry),
        Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
          (nint)(delegate*<IServiceProvider, object>)&Build_25, serviceProvider),
      };
      inputs.ItemTemplate = inputTemplate;

      // The stack panel is the template's root: the header comes first and the inputs list sits
      // below it.
      return panel;
    }
  }
}
