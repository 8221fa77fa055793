/*
 * Builds one row for a slice object as a tree of Avalonia controls. The tree is a bordered
 * three-column grid holding a selection check box, a main button that wraps an ObjectTreeRow, a
 * face-count label, a detail line with bounds, group and a color-parts toggle, a right-aligned
 * strip of visibility, rename and delete buttons, and a list of color parts. Build_19 walks the
 * tree top-down, pairing every BeginInit with an EndInit and every PushParent with a PopParent on
 * one shared context. Data arrives through compiled bindings on the row's data context, plus
 * ancestor bindings that reach the nearest ItemsControl's MainWindowViewModel. Clicks go to
 * handler methods on the SlicingPage held as the context's RootObject.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia;
using Brinelor.Desktop.App.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using Avalonia.Data.Converters;
using CompiledAvaloniaXaml;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    private partial class XamlClosure_70
    {
        /// <summary>
        /// Returns the finished row as its root Border, typed as object. The only input is the
        /// service provider, which is wrapped into a context that every later step shares. That
        /// context must carry a RootObject that is a SlicingPage. Each click handler below is taken
        /// from it by cast, so any other root type would make the cast throw InvalidCastException
        /// part-way through the build, leaving a half-built row.
        /// </summary>
        public static object Build_19(System.IServiceProvider serviceProvider)
        {
            // The context created here is the single service provider handed to every ProvideValue
            // call in the method. It also holds the parent stack and the current target property,
            // so the same instance has to be used from the first step to the last.
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext = CreateContext(serviceProvider);
            // The Border is the row's outer frame and the object the method finally returns. It is
            // created first so the context can point at it before any child exists.
            global::Avalonia.Controls.Border root = new global::Avalonia.Controls.Border();
            // Records the Border as the intermediate root before any child is made, so anything
            // that consults the context during the build can already reach the row's top element.
            xamlIlContext.IntermediateRoot = root;
            ISupportInitialize supportInitialize = root;
            // Every element below is wrapped in BeginInit and EndInit, and the calls nest like
            // brackets. A child is always ended before its parent, and this Border's EndInit is
            // the last statement before the return, so it runs only after every descendant has
            // been closed.
            supportInitialize.BeginInit();
            global::Avalonia.Controls.Border topLevelBorder = root;
            // The Border becomes the first entry on the context's parent stack. Every later push
            // has a matching pop, and the final pop before the return removes this entry, so the
            // stack is back at its starting depth when the method ends.
            xamlIlContext.PushParent((AvaloniaObject)topLevelBorder);
            global::Avalonia.Layout.Layoutable layoutable = (global::Avalonia.Layout.Layoutable)topLevelBorder;
            // Margin 0, padding 5,8,5,8 and corner radius 0 are set as local values, which outrank
            // values from a theme or style. The padding insets the grid by 5 on each side and 8
            // above and below, so a 400-pixel-wide row leaves 390 pixels of width and 16 pixels of
            // extra height around the grid.
            Thickness thickness6 = new global::Avalonia.Thickness(0d, 0d, 0d, 0d);
            layoutable.Margin = thickness6;
            global::Avalonia.Controls.Decorator decorator = (global::Avalonia.Controls.Decorator)topLevelBorder;
            Thickness thickness7 = new global::Avalonia.Thickness(5d, 8d, 5d, 8d);
            decorator.Padding = thickness7;
            CornerRadius cornerRadius3 = new global::Avalonia.CornerRadius(0d, 0d, 0d, 0d);
            ((global::Avalonia.Controls.Border)topLevelBorder).CornerRadius = cornerRadius3;
            // nameScopeRoot is the same Border object under another name. It is held until the end
            // and is the value the method returns.
            object nameScopeRoot = supportInitialize;
            global::Avalonia.Controls.Border border6 = (global::Avalonia.Controls.Border)topLevelBorder;
            global::Avalonia.Controls.Border border7 = (global::Avalonia.Controls.Border)topLevelBorder;
            // The divider brush comes from a DynamicResource binding rather than a one-time
            // lookup. It therefore follows later changes to the Pp.Brush.Neutral.Divider resource,
            // such as a theme switch, without the row being rebuilt.
            StyledProperty<global::Avalonia.Media.IBrush> borderBrushProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Neutral.Divider");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext1 = xamlIlContext;
            // ProvideTargetProperty is set just before ProvideValue and cleared to null just
            // after, and every extension in this method follows that pattern. Leaving it set would
            // let the next extension, or the next child binding, see a target property that is not
            // its own.
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty);
            BindingBase bindingBase = dynamicResourceExtension.ProvideValue((IServiceProvider)xamlIlContext1);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)border7).Bind((AvaloniaProperty)borderBrushProperty, bindingBase);
            // Only the bottom edge has thickness, 0,0,0,1, so the row draws one one-pixel line
            // under itself and nothing on the other three sides.
            Thickness thickness8 = new global::Avalonia.Thickness(0d, 0d, 0d, 1d);
            border6.BorderThickness = thickness8;
            // The Grid is the Border's only child and hosts every visible part of the row. It is
            // begun, attached and pushed before any of its own settings are made, matching the
            // order used for every other element.
            global::Avalonia.Controls.Grid grid = new global::Avalonia.Controls.Grid();
            ISupportInitialize supportInitialize1 = (ISupportInitialize)grid;
            supportInitialize1.BeginInit();
            // Child is assigned before the grid is configured. A Border holds a single child, so
            // every other element of the row has to be placed inside this grid.
            topLevelBorder.Child = (global::Avalonia.Controls.Control)grid;
            global::Avalonia.Controls.Grid grid6 = grid;
            // With the grid pushed, the parent stack holds Border then Grid. Each child below is
            // pushed on top of these two and popped again before its next sibling starts.
            xamlIlContext.PushParent((AvaloniaObject)grid6);
            global::Avalonia.Controls.Grid grid7 = grid6;
            global::Avalonia.Controls.Grid grid8 = grid6;
            // Three columns are defined: Auto for the check box, Star for the main content, and a
            // fixed 132 pixels for the face count and action buttons. With 390 pixels available, a
            // 20-pixel check box and two 7-pixel gaps, the star column gets 390 - 20 - 14 - 132 =
            // 224 pixels. As the row narrows, only the star column gives up width, and at 166
            // pixels of grid width it has none left.
            global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Capacity = 3;
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(132d, global::Avalonia.Controls.GridUnitType.Pixel)));
            // The column set is built in full and then assigned once. A Capacity of 3 sizes the
            // list for exactly the three definitions added.
            grid8.ColumnDefinitions = columnDefinitions;
            global::Avalonia.Controls.Grid grid9 = grid7;
            // Three Auto rows are defined: the title line, the detail line and the color-part
            // list. Each row is only as tall as its content, and a 5-pixel RowSpacing separates
            // them.
            global::Avalonia.Controls.RowDefinitions rowDefinitions = new global::Avalonia.Controls.RowDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)rowDefinitions).Capacity = 3;
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)rowDefinitions).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)rowDefinitions).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)rowDefinitions).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0d, global::Avalonia.Controls.GridUnitType.Auto)));
            grid9.RowDefinitions = rowDefinitions;
            // ColumnSpacing 7 is the per-gap figure used in the width example above. MinWidth 0
            // and ClipToBounds let the grid be laid out narrower than its content asks for and cut
            // off the overflow, rather than pushing the row wider. The main button and the
            // ObjectTreeRow repeat these same two settings further down.
            grid7.ColumnSpacing = 7d;
            grid7.RowSpacing = 5d;
            ((global::Avalonia.Layout.Layoutable)grid7).MinWidth = 0d;
            ((global::Avalonia.Visual)grid7).ClipToBounds = true;
            // The check box is added to the grid's Children before its own properties are set. It
            // keeps grid row 0 by default and spans two rows, so it sits beside both the title
            // line and the detail line but not beside the color-part list.
            global::Avalonia.Controls.Controls children = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox = new global::Brinelor.Desktop.App.Controls.PpCheckBox();
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox1 = ppCheckBox;
            ((ISupportInitialize)ppCheckBox).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)ppCheckBox);
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox2 = ppCheckBox1;
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox3 = ppCheckBox1;
            // While the check box is the innermost entry of the context's parent stack, the
            // resource and localization extensions below resolve with that context as their
            // service provider.
            xamlIlContext.PushParent((AvaloniaObject)ppCheckBox3);
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox4 = ppCheckBox3;
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox5 = ppCheckBox3;
            // Pp.Theme.CheckBox.Default is looked up once through a StaticResource, with
            // ThemeProperty as the target, and the result is passed to ckxm. Unlike the
            // DynamicResource bindings in this method, this lookup is not tracked afterwards.
            StaticResourceExtension staticResourceExtension8 = new StaticResourceExtension((object)"Pp.Theme.CheckBox.Default");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext2 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value8 = staticResourceExtension8.ProvideValue((IServiceProvider)xamlIlContext2);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppCheckBox5, value8);
            Grid.SetColumn((global::Avalonia.Controls.Control)ppCheckBox4, 0);
            // RowSpan 2, combined with the vertical centering set further down, centers the box
            // over the combined height of rows 0 and 1 plus the 5-pixel gap between them.
            Grid.SetRowSpan((global::Avalonia.Controls.Control)ppCheckBox4, 2);
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox6 = ppCheckBox4;
            // IsChecked is bound one-way from the cjbs path. The source drives the box, but a
            // click is not written back through this binding, so real changes have to go through
            // WorkspaceObjectSelectionCheckBox_OnClick on the page.
            StyledProperty<bool?> isCheckedProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            // The path steps use INPC accessors, so the box updates whenever the source object
            // raises PropertyChanged for the named property. The binding has no Source, so it is
            // evaluated against the check box's data context when it applies, not at this point in
            // the build.
            CompiledBindingExtension compiledBindingExtension15 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbs(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            ((global::Avalonia.Data.CompiledBinding)compiledBindingExtension15).Mode = BindingMode.OneWay;
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext3 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding = compiledBindingExtension15.ProvideValue((IServiceProvider)xamlIlContext3);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)ppCheckBox6).Bind((AvaloniaProperty)isCheckedProperty, (BindingBase)compiledBinding);
            // The cjbv binding is resolved with Tag as its target and passed to cldq. Six controls
            // get the same cjbv path this way: the check box and the main, color-parts,
            // visibility, rename and delete buttons. It is also the second input of every
            // MultiBinding here, so all of these controls refer to the same value from the row's
            // data context.
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox7 = ppCheckBox4;
            CompiledBindingExtension compiledBindingExtension16 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext4 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding1 = compiledBindingExtension16.ProvideValue((IServiceProvider)xamlIlContext4);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppCheckBox7, compiledBinding1);
            ((Avalonia.Interactivity.Interactive)ppCheckBox4).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectSelectionCheckBox_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            ((global::Avalonia.Layout.Layoutable)ppCheckBox4).VerticalAlignment = VerticalAlignment.Center;
            // The click handler added just above is taken from the page held as the context's
            // RootObject. It listens with the Direct and Bubble strategies and handledEventsToo
            // set to false, so it does not run for a click that an earlier handler has already
            // marked as handled.
            global::Brinelor.Desktop.App.Controls.PpCheckBox ppCheckBox8 = ppCheckBox4;
            // The localized Slice.SelectSliceObject text is resolved for AutomationProperties.Name
            // and passed to ckxt. This gives the box an accessible name, since no Content is set
            // on it here.
            LocExtension locExtension5 = new LocExtension("Slice.SelectSliceObject");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext5 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Automation.AutomationProperties.NameProperty);
            object value9 = locExtension5.ProvideValue((IServiceProvider)xamlIlContext5);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxt(ppCheckBox8, value9);
            // Automation ids are fixed strings, and every row built by this method reuses the same
            // set. Anything that locates these controls by id depends on the strings staying
            // exactly as written.
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppCheckBox4, "SliceObjectSelectionToggle");
            // The pop and then EndInit close the check box in the reverse of the order in which it
            // was opened.
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppCheckBox3).EndInit();
            // The main button fills grid column 1, row 0, which is the star column, and carries
            // the ObjectTreeRow as its content. A click anywhere on the title goes to
            // WorkspaceObjectRow_OnClick on the page.
            global::Avalonia.Controls.Controls controls = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton = new global::Brinelor.Desktop.App.Controls.PpButton();
            global::Brinelor.Desktop.App.Controls.PpButton ppButton1 = ppButton;
            ((ISupportInitialize)ppButton).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls).Add((global::Avalonia.Controls.Control)ppButton);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton2 = ppButton1;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton3 = ppButton1;
            xamlIlContext.PushParent((AvaloniaObject)ppButton3);
            Grid.SetColumn((global::Avalonia.Controls.Control)ppButton3, 1);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton4 = ppButton3;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton5 = ppButton3;
            // Pp.Theme.Button.Ghost is resolved for ThemeProperty and passed to ckxm. The same
            // lookup is repeated for each of the four other buttons in the row, each through its
            // own new StaticResourceExtension.
            StaticResourceExtension staticResourceExtension9 = new StaticResourceExtension((object)"Pp.Theme.Button.Ghost");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext6 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value10 = staticResourceExtension9.ProvideValue((IServiceProvider)xamlIlContext6);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppButton5, value10);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton6 = ppButton4;
            CompiledBindingExtension compiledBindingExtension17 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext7 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding2 = compiledBindingExtension17.ProvideValue((IServiceProvider)xamlIlContext7);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppButton6, compiledBinding2);
            ((Avalonia.Interactivity.Interactive)ppButton4).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectRow_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            // A fixed brush is created here rather than read from a resource, and it is set as the
            // button's local Background. It therefore outranks any background the ghost theme
            // supplies and does not follow resource changes.
            global::Avalonia.Media.Immutable.ImmutableSolidColorBrush immutableSolidColorBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215U);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton4).Background = (global::Avalonia.Media.IBrush)immutableSolidColorBrush;
            // Zero border thickness, zero padding and Stretch for the horizontal content alignment
            // let the ObjectTreeRow take the full width of column 1, which is 224 pixels in the
            // earlier example, with no inset from the button.
            Thickness thickness9 = new global::Avalonia.Thickness(0d, 0d, 0d, 0d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton4).BorderThickness = thickness9;
            Thickness thickness10 = new global::Avalonia.Thickness(0d, 0d, 0d, 0d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton4).Padding = thickness10;
            ((global::Avalonia.Controls.ContentControl)ppButton4).HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ((global::Avalonia.Layout.Layoutable)ppButton4).MinWidth = 0d;
            ((global::Avalonia.Visual)ppButton4).ClipToBounds = true;
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppButton4, "SliceObjectSelectButton");
            global::Brinelor.Desktop.App.Controls.PpButton ppButton7 = ppButton4;
            // The ObjectTreeRow is set as the button's Content rather than added to a panel. It is
            // begun before and ended after its own bindings, all inside the button's own Begin/End
            // pair.
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row = new global::Brinelor.Desktop.App.Controls.ObjectTreeRow();
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row1 = row;
            ((ISupportInitialize)row).BeginInit();
            ((global::Avalonia.Controls.ContentControl)ppButton7).Content = (object)row;
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row2 = row1;
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row3 = row1;
            xamlIlContext.PushParent((AvaloniaObject)row3);
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row4 = row3;
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row5 = row3;
            // The row's theme comes from the Pp.Theme.ObjectTreeRow.Default resource and reaches
            // it through ckxm, the same way as for the check box. MinWidth 0 and ClipToBounds on
            // it match the grid's settings, so long titles are cut off instead of widening the
            // button.
            StaticResourceExtension staticResourceExtension10 = new StaticResourceExtension((object)"Pp.Theme.ObjectTreeRow.Default");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext8 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value11 = staticResourceExtension10.ProvideValue((IServiceProvider)xamlIlContext8);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(row5, value11);
            ((global::Avalonia.Layout.Layoutable)row4).MinWidth = 0d;
            ((global::Avalonia.Visual)row4).ClipToBounds = true;
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row6 = row4;
            // Title and Subtitle are bound from the cjby and cjcb paths of the row's data context.
            // Neither binding sets a Mode, so each uses its target property's default mode.
            StyledProperty<string> stringProperty = global::Brinelor.Desktop.App.Controls.ObjectTreeRow.TitleProperty;
            CompiledBindingExtension compiledBindingExtension18 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjby(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext9 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.ObjectTreeRow.TitleProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding3 = compiledBindingExtension18.ProvideValue((IServiceProvider)xamlIlContext9);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)row6).Bind((AvaloniaProperty)stringProperty, (BindingBase)compiledBinding3);
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row7 = row4;
            StyledProperty<string> stringProperty1 = global::Brinelor.Desktop.App.Controls.ObjectTreeRow.SubtitleProperty;
            CompiledBindingExtension compiledBindingExtension19 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjcb(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext10 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.ObjectTreeRow.SubtitleProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding4 = compiledBindingExtension19.ProvideValue((IServiceProvider)xamlIlContext10);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)row7).Bind((AvaloniaProperty)stringProperty1, (BindingBase)compiledBinding4);
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row8 = row4;
            // Role is not bound to data. It takes the localized Slice.Solid text, resolved for
            // RoleProperty and passed to cldr, so every row built here shows the same role text
            // regardless of its data.
            LocExtension locExtension6 = new LocExtension("Slice.Solid");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext11 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.ObjectTreeRow.RoleProperty);
            object value12 = locExtension6.ProvideValue((IServiceProvider)xamlIlContext11);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldr(row8, value12);
            global::Brinelor.Desktop.App.Controls.ObjectTreeRow row9 = row4;
            // The Not step inverts the cjce value before it reaches IsHidden: a source value of
            // true gives IsHidden false, and false gives true.
            StyledProperty<bool> booleanProperty = global::Brinelor.Desktop.App.Controls.ObjectTreeRow.IsHiddenProperty;
            CompiledBindingExtension compiledBindingExtension20 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Not().Property(XamlIlHelpers.cjce(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext12 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.ObjectTreeRow.IsHiddenProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding5 = compiledBindingExtension20.ProvideValue((IServiceProvider)xamlIlContext12);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)row9).Bind((AvaloniaProperty)booleanProperty, (BindingBase)compiledBinding5);
            // IsMultiSelected uses the same cjbs path as the check box's IsChecked. The row's
            // IsMultiSelected and the box's IsChecked are therefore driven by one source value and
            // change together whenever it changes.
            StyledProperty<bool> booleanProperty1 = global::Brinelor.Desktop.App.Controls.ObjectTreeRow.IsMultiSelectedProperty;
            CompiledBindingExtension compiledBindingExtension21 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbs(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext13 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.ObjectTreeRow.IsMultiSelectedProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding6 = compiledBindingExtension21.ProvideValue((IServiceProvider)xamlIlContext13);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)row4).Bind((AvaloniaProperty)booleanProperty1, (BindingBase)compiledBinding6);
            // Two pops, each followed by an EndInit, close the ObjectTreeRow and then its button,
            // innermost first.
            xamlIlContext.PopParent();
            ((ISupportInitialize)row1).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppButton1).EndInit();
            // The face-count label sits in the fixed 132-pixel column at row 0, beside the main
            // button, and is centered vertically against it.
            global::Avalonia.Controls.Controls controls1 = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock1 = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls1).Add((global::Avalonia.Controls.Control)textBlock);
            global::Avalonia.Controls.TextBlock textBlock2 = textBlock1;
            global::Avalonia.Controls.TextBlock textBlock3 = textBlock1;
            xamlIlContext.PushParent((AvaloniaObject)textBlock3);
            Grid.SetColumn((global::Avalonia.Controls.Control)textBlock3, 2);
            global::Avalonia.Controls.TextBlock textBlock4 = textBlock3;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock3;
            // LocFormatExtension takes the Slice.FaceCount key and a Path of TriangleCount, and
            // its result is resolved for TextProperty and passed to ckxp. Unlike the compiled
            // binding paths elsewhere in this method, this Path is a plain string, so renaming the
            // data property means editing it here by hand.
            LocFormatExtension locFormatExtension = new LocFormatExtension("Slice.FaceCount");
            locFormatExtension.Path = "TriangleCount";
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext14 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextProperty);
            object value13 = locFormatExtension.ProvideValue((IServiceProvider)xamlIlContext14);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxp(textBlock5, value13);
            // The label uses font size 9, against 10 for the detail texts, and the secondary text
            // brush bound dynamically from Pp.Brush.Text.Secondary. No TextTrimming is set on this
            // block, unlike the two detail texts.
            textBlock4.FontSize = 9d;
            global::Avalonia.Controls.TextBlock textBlock6 = textBlock4;
            StyledProperty<global::Avalonia.Media.IBrush> brushProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Text.Secondary");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext15 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty);
            BindingBase bindingBase1 = dynamicResourceExtension2.ProvideValue((IServiceProvider)xamlIlContext15);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock6).Bind((AvaloniaProperty)brushProperty, bindingBase1);
            ((global::Avalonia.Layout.Layoutable)textBlock4).VerticalAlignment = VerticalAlignment.Center;
            xamlIlContext.PopParent();
            ((ISupportInitialize)textBlock1).EndInit();
            // The detail line is a horizontal StackPanel in row 1, column 1, under the main
            // button. With a spacing of 6 between its three children, it needs their combined
            // widths plus 12 pixels, and MinWidth 0 lets it shrink with the star column.
            global::Avalonia.Controls.Controls controls2 = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel1 = stackPanel;
            ((ISupportInitialize)stackPanel).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls2).Add((global::Avalonia.Controls.Control)stackPanel);
            global::Avalonia.Controls.StackPanel stackPanel2 = stackPanel1;
            global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel1;
            xamlIlContext.PushParent((AvaloniaObject)stackPanel3);
            Grid.SetRow((global::Avalonia.Controls.Control)stackPanel3, 1);
            Grid.SetColumn((global::Avalonia.Controls.Control)stackPanel3, 1);
            stackPanel3.Orientation = Orientation.Horizontal;
            stackPanel3.Spacing = 6d;
            ((global::Avalonia.Layout.Layoutable)stackPanel3).MinWidth = 0d;
            global::Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
            global::Avalonia.Controls.StackPanel stackPanel5 = stackPanel3;
            global::Avalonia.Controls.Controls controls3 = ((global::Avalonia.Controls.Panel)stackPanel3).Children;
            // The bounds text binds a two-step path, cjch then cjcj, with an INPC accessor on each
            // step. It updates when either the outer property on the row's data context or the
            // nested property changes.
            global::Avalonia.Controls.TextBlock textBlock7 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock7;
            ((ISupportInitialize)textBlock7).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls3).Add((global::Avalonia.Controls.Control)textBlock7);
            global::Avalonia.Controls.TextBlock textBlock9 = textBlock8;
            // textBlock3 is reassigned here to the new block, and it is reassigned again for each
            // later text block. Only the copies taken right after each reassignment, such as
            // textBlock10 and textBlock11, keep pointing at a specific block.
            textBlock3 = textBlock8;
            xamlIlContext.PushParent((AvaloniaObject)textBlock3);
            global::Avalonia.Controls.TextBlock textBlock10 = textBlock3;
            global::Avalonia.Controls.TextBlock textBlock11 = textBlock3;
            StyledProperty<string> stringProperty2 = global::Avalonia.Controls.TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension22 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjch(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Property(XamlIlHelpers.cjcj(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext16 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding7 = compiledBindingExtension22.ProvideValue((IServiceProvider)xamlIlContext16);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock11).Bind((AvaloniaProperty)stringProperty2, (BindingBase)compiledBinding7);
            // Font size 10 with a fixed line height of 14 gives both detail texts the same line
            // box. CharacterEllipsis cuts off with an ellipsis whatever does not fit in the width
            // the panel gives them.
            textBlock10.FontSize = 10d;
            textBlock10.LineHeight = 14d;
            global::Avalonia.Controls.TextBlock textBlock12 = textBlock10;
            StyledProperty<global::Avalonia.Media.IBrush> brushProperty2 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Text.Secondary");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext17 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty);
            BindingBase bindingBase2 = dynamicResourceExtension3.ProvideValue((IServiceProvider)xamlIlContext17);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock12).Bind((AvaloniaProperty)brushProperty2, bindingBase2);
            textBlock10.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)textBlock10, "SliceObjectBoundsText");
            xamlIlContext.PopParent();
            ((ISupportInitialize)textBlock8).EndInit();
            // Later children of the detail line are added through stackPanel4, captured earlier.
            // The stackPanel3 variable is later reassigned to other panels, and after that it no
            // longer refers to this one.
            global::Avalonia.Controls.Controls controls4 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
            global::Avalonia.Controls.TextBlock textBlock13 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock14 = textBlock13;
            ((ISupportInitialize)textBlock13).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls4).Add((global::Avalonia.Controls.Control)textBlock13);
            global::Avalonia.Controls.TextBlock textBlock15 = textBlock14;
            textBlock3 = textBlock14;
            xamlIlContext.PushParent((AvaloniaObject)textBlock3);
            global::Avalonia.Controls.TextBlock textBlock16 = textBlock3;
            global::Avalonia.Controls.TextBlock textBlock17 = textBlock3;
            // The second detail text comes from WorkspaceTextExtension with the Group key,
            // resolved for TextProperty and passed to ckxp. Its size, line height, brush and
            // trimming match the bounds text so the two read as one line.
            WorkspaceTextExtension workspaceTextExtension = new WorkspaceTextExtension("Group");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext18 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextProperty);
            object value14 = workspaceTextExtension.ProvideValue((IServiceProvider)xamlIlContext18);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxp(textBlock17, value14);
            textBlock16.FontSize = 10d;
            textBlock16.LineHeight = 14d;
            global::Avalonia.Controls.TextBlock textBlock18 = textBlock16;
            StyledProperty<global::Avalonia.Media.IBrush> brushProperty3 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Text.Secondary");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext19 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty);
            BindingBase bindingBase3 = dynamicResourceExtension4.ProvideValue((IServiceProvider)xamlIlContext19);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock18).Bind((AvaloniaProperty)brushProperty3, bindingBase3);
            textBlock16.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            xamlIlContext.PopParent();
            ((ISupportInitialize)textBlock14).EndInit();
            // The color-parts toggle is the last child of the detail line. It gets the ghost theme
            // and the shared cjbv Tag binding, and it routes clicks to
            // WorkspaceObjectColorPartsButton_OnClick.
            global::Avalonia.Controls.Controls controls5 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton8 = new global::Brinelor.Desktop.App.Controls.PpButton();
            global::Brinelor.Desktop.App.Controls.PpButton ppButton9 = ppButton8;
            ((ISupportInitialize)ppButton8).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls5).Add((global::Avalonia.Controls.Control)ppButton8);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton10 = ppButton9;
            ppButton3 = ppButton9;
            xamlIlContext.PushParent((AvaloniaObject)ppButton3);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton11 = ppButton3;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton12 = ppButton3;
            StaticResourceExtension staticResourceExtension11 = new StaticResourceExtension((object)"Pp.Theme.Button.Ghost");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext20 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value15 = staticResourceExtension11.ProvideValue((IServiceProvider)xamlIlContext20);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppButton12, value15);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton13 = ppButton11;
            CompiledBindingExtension compiledBindingExtension23 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext21 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding8 = compiledBindingExtension23.ProvideValue((IServiceProvider)xamlIlContext21);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppButton13, compiledBinding8);
            // The padding of 4 on the left and right and 0 on top and bottom keeps the toggle no
            // taller than its content, so it does not raise the detail line above the text beside
            // it.
            Thickness thickness14 = new global::Avalonia.Thickness(4d, 0d, 4d, 0d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton11).Padding = thickness14;
            ((Avalonia.Interactivity.Interactive)ppButton11).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectColorPartsButton_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton36 = ppButton11;
            // IsVisible comes from outside the row. The path climbs to the nearest ItemsControl
            // ancestor (level 0), reads its DataContext, casts it to MainWindowViewModel and reads
            // cjcl. The ItemsControl in row 2 is this row's own child, not an ancestor of this
            // button, so it is never the one found.
            StyledProperty<bool> booleanProperty2 = global::Avalonia.Visual.IsVisibleProperty;
            // The DataContext step uses an Avalonia property accessor and the cjcl step an INPC
            // accessor. The button therefore reacts both to the ancestor's DataContext being
            // replaced and to the view model raising PropertyChanged for cjcl.
            CompiledBindingExtension compiledBindingExtension33 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Brinelor.Desktop.App.ViewModels.MainWindowViewModel>().Property(XamlIlHelpers.cjcl(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext41 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Visual.IsVisibleProperty);
            global::Avalonia.Data.CompiledBinding compiledBinding18 = compiledBindingExtension33.ProvideValue((IServiceProvider)xamlIlContext41);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)ppButton36).Bind((AvaloniaProperty)booleanProperty2, (BindingBase)compiledBinding18);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton37 = ppButton11;
            // The automation name reuses the Slice.ColorParts key that also supplies the button's
            // visible label, so the accessible name and the shown text stay the same.
            LocExtension locExtension11 = new LocExtension("Slice.ColorParts");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext42 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Automation.AutomationProperties.NameProperty);
            object value26 = locExtension11.ProvideValue((IServiceProvider)xamlIlContext42);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxt(ppButton37, value26);
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppButton11, "SliceObjectColorPartsToggle");
            global::Brinelor.Desktop.App.Controls.PpButton ppButton38 = ppButton11;
            // The button's content is a horizontal StackPanel holding, from left to right, the
            // right chevron, the down chevron and a label. Its spacing is bound to the Pp.Space.4
            // resource rather than given a number here.
            global::Avalonia.Controls.StackPanel stackPanel11 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel12 = stackPanel11;
            ((ISupportInitialize)stackPanel11).BeginInit();
            ((global::Avalonia.Controls.ContentControl)ppButton38).Content = (object)stackPanel11;
            global::Avalonia.Controls.StackPanel stackPanel13 = stackPanel12;
            // stackPanel3 now points at this inner panel. The detail line is still reachable
            // through stackPanel4, and this inner panel is reached through stackPanel14 and
            // stackPanel15.
            stackPanel3 = stackPanel13;
            xamlIlContext.PushParent((AvaloniaObject)stackPanel3);
            stackPanel3.Orientation = Orientation.Horizontal;
            global::Avalonia.Controls.StackPanel stackPanel14 = stackPanel3;
            global::Avalonia.Controls.StackPanel stackPanel15 = stackPanel3;
            StyledProperty<double> spacingProperty = global::Avalonia.Controls.StackPanel.SpacingProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Space.4");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext43 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.StackPanel.SpacingProperty);
            BindingBase bindingBase4 = dynamicResourceExtension5.ProvideValue((IServiceProvider)xamlIlContext43);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)stackPanel15).Bind((AvaloniaProperty)spacingProperty, bindingBase4);
            global::Avalonia.Controls.Controls controls12 = ((global::Avalonia.Controls.Panel)stackPanel14).Children;
            // The first icon is the right-pointing chevron. Its width and height both come from
            // Pp.Icon.XS, so it stays square at whatever size that resource holds, and its
            // foreground follows the secondary text brush.
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon = new global::Brinelor.Desktop.App.Controls.PpIcon();
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon1 = ppIcon;
            ((ISupportInitialize)ppIcon).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls12).Add((global::Avalonia.Controls.Control)ppIcon);
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon2 = ppIcon1;
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon3 = ppIcon2;
            xamlIlContext.PushParent((AvaloniaObject)ppIcon3);
            // chevronRightIcon is the same PpIcon seen as an AvaloniaObject, and it is used for
            // the Bind calls that follow.
            global::Avalonia.AvaloniaObject chevronRightIcon = ppIcon3;
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon4 = ppIcon3;
            StyledProperty<string> sourceProperty = global::Brinelor.Desktop.App.Controls.SvgIcon.SourceProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.Action.ChevronRight");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext44 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.SvgIcon.SourceProperty);
            BindingBase bindingBase5 = dynamicResourceExtension6.ProvideValue((IServiceProvider)xamlIlContext44);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)ppIcon4).Bind((AvaloniaProperty)sourceProperty, bindingBase5);
            StyledProperty<double> widthProperty = global::Avalonia.Layout.Layoutable.WidthProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.XS");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext45 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty);
            BindingBase bindingBase6 = dynamicResourceExtension7.ProvideValue((IServiceProvider)xamlIlContext45);
            xamlIlContext.ProvideTargetProperty = null;
            chevronRightIcon.Bind((AvaloniaProperty)widthProperty, bindingBase6);
            StyledProperty<double> heightProperty = global::Avalonia.Layout.Layoutable.HeightProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.XS");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext46 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty);
            BindingBase bindingBase7 = dynamicResourceExtension8.ProvideValue((IServiceProvider)xamlIlContext46);
            xamlIlContext.ProvideTargetProperty = null;
            chevronRightIcon.Bind((AvaloniaProperty)heightProperty, bindingBase7);
            StyledProperty<global::Avalonia.Media.IBrush> iconForegroundProperty = global::Brinelor.Desktop.App.Controls.SvgIcon.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension9 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Text.Secondary");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext47 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.SvgIcon.ForegroundProperty);
            BindingBase bindingBase8 = dynamicResourceExtension9.ProvideValue((IServiceProvider)xamlIlContext47);
            xamlIlContext.ProvideTargetProperty = null;
            chevronRightIcon.Bind((AvaloniaProperty)iconForegroundProperty, bindingBase8);
            ((global::Avalonia.Layout.Layoutable)chevronRightIcon).VerticalAlignment = VerticalAlignment.Center;
            // The right chevron's visibility is a MultiBinding through
            // SliceColorPartsConverter.Collapsed over two inputs, in this order: cjco from the
            // ancestor ItemsControl's MainWindowViewModel, then the row's cjbv value. The
            // converter receives its values in the order the bindings are added, so swapping the
            // two Add calls changes what it sees.
            StyledProperty<bool> booleanProperty4 = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Data.MultiBinding multiBinding = new global::Avalonia.Data.MultiBinding();
            global::Avalonia.Data.MultiBinding multiBinding1 = multiBinding;
            // The MultiBinding is pushed as a parent while its child bindings are resolved, then
            // popped before it is bound to the icon. This keeps the parent stack balanced around
            // the nested resolution.
            xamlIlContext.PushParent(multiBinding1);
            // Collapsed is read from a static member, so the same converter instance is used by
            // every row this method builds.
            multiBinding1.Converter = (global::Avalonia.Data.Converters.IMultiValueConverter)(object)global::Brinelor.Desktop.App.Services.SliceColorPartsConverter.Collapsed;
            global::Avalonia.Data.MultiBinding multiBinding2 = multiBinding1;
            IList<global::Avalonia.Data.BindingBase> bindings = multiBinding1.Bindings;
            CompiledBindingExtension compiledBindingExtension24 = new CompiledBindingExtension();
            compiledBindingExtension24.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Brinelor.Desktop.App.ViewModels.MainWindowViewModel>().Property(XamlIlHelpers.cjco(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext22 = xamlIlContext;
            // Each child binding is resolved with the target property returned by bzft, not with
            // the outer IsVisible property, and the target is cleared again right after.
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding9 = compiledBindingExtension24.ProvideValue((IServiceProvider)xamlIlContext22);
            xamlIlContext.ProvideTargetProperty = null;
            bindings.Add((BindingBase)compiledBinding9);
            IList<global::Avalonia.Data.BindingBase> bindingBases = multiBinding2.Bindings;
            CompiledBindingExtension compiledBindingExtension25 = new CompiledBindingExtension();
            compiledBindingExtension25.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext23 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding10 = compiledBindingExtension25.ProvideValue((IServiceProvider)xamlIlContext23);
            xamlIlContext.ProvideTargetProperty = null;
            bindingBases.Add((BindingBase)compiledBinding10);
            // The pop comes before Bind, so by the time the MultiBinding is attached to the icon,
            // the parent stack again has the icon on top.
            xamlIlContext.PopParent();
            chevronRightIcon.Bind((AvaloniaProperty)booleanProperty4, (BindingBase)multiBinding);
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppIcon2).EndInit();
            global::Avalonia.Controls.Controls controls13 = ((global::Avalonia.Controls.Panel)stackPanel14).Children;
            // The down chevron matches the right one in size, brush and alignment, and differs
            // only in its icon resource. Its visibility uses SliceColorPartsConverter.Expanded
            // with the same two inputs in the same order.
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon5 = new global::Brinelor.Desktop.App.Controls.PpIcon();
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon6 = ppIcon5;
            ((ISupportInitialize)ppIcon5).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls13).Add((global::Avalonia.Controls.Control)ppIcon5);
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon7 = ppIcon6;
            ppIcon3 = ppIcon7;
            xamlIlContext.PushParent((AvaloniaObject)ppIcon3);
            global::Avalonia.AvaloniaObject chevronDownIcon = ppIcon3;
            global::Brinelor.Desktop.App.Controls.PpIcon ppIcon8 = ppIcon3;
            StyledProperty<string> sourceProperty1 = global::Brinelor.Desktop.App.Controls.SvgIcon.SourceProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension10 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.Action.ChevronDown");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext48 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.SvgIcon.SourceProperty);
            BindingBase bindingBase9 = dynamicResourceExtension10.ProvideValue((IServiceProvider)xamlIlContext48);
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)ppIcon8).Bind((AvaloniaProperty)sourceProperty1, bindingBase9);
            StyledProperty<double> widthProperty1 = global::Avalonia.Layout.Layoutable.WidthProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension11 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.XS");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext49 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty);
            BindingBase bindingBase10 = dynamicResourceExtension11.ProvideValue((IServiceProvider)xamlIlContext49);
            xamlIlContext.ProvideTargetProperty = null;
            chevronDownIcon.Bind((AvaloniaProperty)widthProperty1, bindingBase10);
            StyledProperty<double> heightProperty1 = global::Avalonia.Layout.Layoutable.HeightProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension12 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Icon.XS");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext50 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty);
            BindingBase bindingBase11 = dynamicResourceExtension12.ProvideValue((IServiceProvider)xamlIlContext50);
            xamlIlContext.ProvideTargetProperty = null;
            chevronDownIcon.Bind((AvaloniaProperty)heightProperty1, bindingBase11);
            StyledProperty<global::Avalonia.Media.IBrush> iconForegroundProperty1 = global::Brinelor.Desktop.App.Controls.SvgIcon.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"Pp.Brush.Text.Secondary");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext51 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Brinelor.Desktop.App.Controls.SvgIcon.ForegroundProperty);
            BindingBase bindingBase12 = dynamicResourceExtension13.ProvideValue((IServiceProvider)xamlIlContext51);
            xamlIlContext.ProvideTargetProperty = null;
            chevronDownIcon.Bind((AvaloniaProperty)iconForegroundProperty1, bindingBase12);
            ((global::Avalonia.Layout.Layoutable)chevronDownIcon).VerticalAlignment = VerticalAlignment.Center;
            // This Expanded MultiBinding matches the one on the color-part list in row 2 input for
            // input. The down chevron and the list therefore get the same converter result and
            // appear or disappear together.
            StyledProperty<bool> booleanProperty5 = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Data.MultiBinding multiBinding9 = new global::Avalonia.Data.MultiBinding();
            global::Avalonia.Data.MultiBinding multiBinding10 = multiBinding9;
            xamlIlContext.PushParent(multiBinding10);
            multiBinding10.Converter = (global::Avalonia.Data.Converters.IMultiValueConverter)(object)global::Brinelor.Desktop.App.Services.SliceColorPartsConverter.Expanded;
            global::Avalonia.Data.MultiBinding multiBinding11 = multiBinding10;
            IList<global::Avalonia.Data.BindingBase> bindings2 = multiBinding10.Bindings;
            CompiledBindingExtension compiledBindingExtension34 = new CompiledBindingExtension();
            compiledBindingExtension34.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Brinelor.Desktop.App.ViewModels.MainWindowViewModel>().Property(XamlIlHelpers.cjco(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext52 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding19 = compiledBindingExtension34.ProvideValue((IServiceProvider)xamlIlContext52);
            xamlIlContext.ProvideTargetProperty = null;
            bindings2.Add((BindingBase)compiledBinding19);
            IList<global::Avalonia.Data.BindingBase> bindingBases4 = multiBinding11.Bindings;
            CompiledBindingExtension compiledBindingExtension35 = new CompiledBindingExtension();
            compiledBindingExtension35.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext53 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding20 = compiledBindingExtension35.ProvideValue((IServiceProvider)xamlIlContext53);
            xamlIlContext.ProvideTargetProperty = null;
            bindingBases4.Add((BindingBase)compiledBinding20);
            xamlIlContext.PopParent();
            chevronDownIcon.Bind((AvaloniaProperty)booleanProperty5, (BindingBase)multiBinding9);
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppIcon7).EndInit();
            global::Avalonia.Controls.Controls controls6 = ((global::Avalonia.Controls.Panel)stackPanel14).Children;
            // The label text is the localized Slice.ColorParts string. It is styled by the
            // Pp.TextTheme.Micro resource, passed to ckxm, rather than by font settings on the
            // element itself.
            global::Avalonia.Controls.TextBlock textBlock19 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock20 = textBlock19;
            ((ISupportInitialize)textBlock19).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls6).Add((global::Avalonia.Controls.Control)textBlock19);
            global::Avalonia.Controls.TextBlock textBlock21 = textBlock20;
            textBlock3 = textBlock20;
            xamlIlContext.PushParent((AvaloniaObject)textBlock3);
            global::Avalonia.Controls.TextBlock textBlock22 = textBlock3;
            global::Avalonia.Controls.TextBlock textBlock23 = textBlock3;
            LocExtension locExtension7 = new LocExtension("Slice.ColorParts");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext24 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextProperty);
            object value16 = locExtension7.ProvideValue((IServiceProvider)xamlIlContext24);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxp(textBlock23, value16);
            global::Avalonia.Controls.TextBlock textBlock24 = textBlock22;
            StaticResourceExtension staticResourceExtension12 = new StaticResourceExtension((object)"Pp.TextTheme.Micro");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext25 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value17 = staticResourceExtension12.ProvideValue((IServiceProvider)xamlIlContext25);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(textBlock24, value17);
            ((global::Avalonia.Layout.Layoutable)textBlock22).VerticalAlignment = VerticalAlignment.Center;
            xamlIlContext.PopParent();
            ((ISupportInitialize)textBlock21).EndInit();
            // Three pops, each followed by an EndInit, close the button's inner panel, the
            // color-parts button and then the detail-line panel, innermost first. The label and
            // both icons were closed before this.
            xamlIlContext.PopParent();
            ((ISupportInitialize)stackPanel13).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppButton10).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)stackPanel2).EndInit();
            // The action strip is a horizontal StackPanel in row 1 of the fixed 132-pixel column.
            // It is right-aligned with 2 pixels between buttons, so its three buttons need their
            // widths plus 4 pixels and sit against the row's right edge.
            global::Avalonia.Controls.Controls controls7 = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Avalonia.Controls.StackPanel stackPanel6 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel7 = stackPanel6;
            ((ISupportInitialize)stackPanel6).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls7).Add((global::Avalonia.Controls.Control)stackPanel6);
            global::Avalonia.Controls.StackPanel stackPanel8 = stackPanel7;
            // stackPanel3 is reassigned once more, to the action strip. Its buttons are added
            // through stackPanel3 and stackPanel9, both of which point at this strip.
            stackPanel3 = stackPanel7;
            xamlIlContext.PushParent((AvaloniaObject)stackPanel3);
            Grid.SetRow((global::Avalonia.Controls.Control)stackPanel3, 1);
            Grid.SetColumn((global::Avalonia.Controls.Control)stackPanel3, 2);
            stackPanel3.Orientation = Orientation.Horizontal;
            stackPanel3.Spacing = 2d;
            ((global::Avalonia.Layout.Layoutable)stackPanel3).HorizontalAlignment = HorizontalAlignment.Right;
            global::Avalonia.Controls.StackPanel stackPanel9 = stackPanel3;
            global::Avalonia.Controls.StackPanel stackPanel10 = stackPanel3;
            global::Avalonia.Controls.Controls controls8 = ((global::Avalonia.Controls.Panel)stackPanel3).Children;
            // The visibility button carries the shared cjbv Tag binding and routes clicks to
            // WorkspaceObjectVisibilityButton_OnClick. It has padding of 4 horizontally and 1
            // vertically, like the rename and delete buttons.
            global::Brinelor.Desktop.App.Controls.PpButton ppButton14 = new global::Brinelor.Desktop.App.Controls.PpButton();
            global::Brinelor.Desktop.App.Controls.PpButton ppButton15 = ppButton14;
            ((ISupportInitialize)ppButton14).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls8).Add((global::Avalonia.Controls.Control)ppButton14);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton16 = ppButton15;
            ppButton3 = ppButton15;
            xamlIlContext.PushParent((AvaloniaObject)ppButton3);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton17 = ppButton3;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton18 = ppButton3;
            StaticResourceExtension staticResourceExtension13 = new StaticResourceExtension((object)"Pp.Theme.Button.Ghost");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext26 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value18 = staticResourceExtension13.ProvideValue((IServiceProvider)xamlIlContext26);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppButton18, value18);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton19 = ppButton17;
            CompiledBindingExtension compiledBindingExtension26 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext27 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding11 = compiledBindingExtension26.ProvideValue((IServiceProvider)xamlIlContext27);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppButton19, compiledBinding11);
            ((Avalonia.Interactivity.Interactive)ppButton17).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectVisibilityButton_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            Thickness thickness11 = new global::Avalonia.Thickness(4d, 1d, 4d, 1d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton17).Padding = thickness11;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton20 = ppButton17;
            // The tooltip text is the localized Slice.VisibilityHint string, resolved for
            // PpToolTip.TipProperty and passed to ckyb. The rename and delete buttons get their
            // tooltips the same way, each from its own key.
            LocExtension locExtension8 = new LocExtension("Slice.VisibilityHint");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext28 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)PpToolTip.TipProperty);
            object value19 = locExtension8.ProvideValue((IServiceProvider)xamlIlContext28);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckyb(ppButton20, value19);
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppButton17, "SliceObjectVisibilityButton");
            global::Brinelor.Desktop.App.Controls.PpButton ppButton21 = ppButton17;
            // The visible content is a TextBlock whose text comes from WorkspaceTextExtension with
            // the Visibility key, at font size 9 to match the face count above it.
            global::Avalonia.Controls.TextBlock textBlock25 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock26 = textBlock25;
            ((ISupportInitialize)textBlock25).BeginInit();
            ((global::Avalonia.Controls.ContentControl)ppButton21).Content = (object)textBlock25;
            global::Avalonia.Controls.TextBlock textBlock27 = textBlock26;
            textBlock3 = textBlock26;
            xamlIlContext.PushParent((AvaloniaObject)textBlock3);
            global::Avalonia.Controls.TextBlock textBlock28 = textBlock3;
            global::Avalonia.Controls.TextBlock textBlock29 = textBlock3;
            WorkspaceTextExtension workspaceTextExtension1 = new WorkspaceTextExtension("Visibility");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext29 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextProperty);
            object value20 = workspaceTextExtension1.ProvideValue((IServiceProvider)xamlIlContext29);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxp(textBlock29, value20);
            textBlock28.FontSize = 9d;
            xamlIlContext.PopParent();
            ((ISupportInitialize)textBlock26).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppButton15).EndInit();
            global::Avalonia.Controls.Controls controls9 = ((global::Avalonia.Controls.Panel)stackPanel9).Children;
            // The rename button follows the same pattern as the visibility button. Its tooltip
            // comes from Slice.RenameObject and its clicks go to
            // WorkspaceObjectRenameButton_OnClick.
            global::Brinelor.Desktop.App.Controls.PpButton ppButton22 = new global::Brinelor.Desktop.App.Controls.PpButton();
            global::Brinelor.Desktop.App.Controls.PpButton ppButton23 = ppButton22;
            ((ISupportInitialize)ppButton22).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls9).Add((global::Avalonia.Controls.Control)ppButton22);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton24 = ppButton23;
            ppButton3 = ppButton23;
            xamlIlContext.PushParent((AvaloniaObject)ppButton3);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton25 = ppButton3;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton26 = ppButton3;
            StaticResourceExtension staticResourceExtension14 = new StaticResourceExtension((object)"Pp.Theme.Button.Ghost");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext30 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value21 = staticResourceExtension14.ProvideValue((IServiceProvider)xamlIlContext30);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppButton26, value21);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton27 = ppButton25;
            CompiledBindingExtension compiledBindingExtension27 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext31 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding12 = compiledBindingExtension27.ProvideValue((IServiceProvider)xamlIlContext31);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppButton27, compiledBinding12);
            ((Avalonia.Interactivity.Interactive)ppButton25).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectRenameButton_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            Thickness thickness12 = new global::Avalonia.Thickness(4d, 1d, 4d, 1d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton25).Padding = thickness12;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton28 = ppButton25;
            LocExtension locExtension9 = new LocExtension("Slice.RenameObject");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext32 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)PpToolTip.TipProperty);
            object value22 = locExtension9.ProvideValue((IServiceProvider)xamlIlContext32);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckyb(ppButton28, value22);
            // The content is the literal ✎ character, set directly as a string rather than through
            // localization, so it is the same in every language.
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppButton25, "SliceObjectRenameButton");
            ((global::Avalonia.Controls.ContentControl)ppButton25).Content = (object)"✎";
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppButton24).EndInit();
            global::Avalonia.Controls.Controls controls10 = ((global::Avalonia.Controls.Panel)stackPanel9).Children;
            // The delete button repeats the pattern with the Slice.DeleteObjectHint tooltip,
            // WorkspaceObjectDeleteButton_OnClick as its handler, and the literal × character as
            // its content.
            global::Brinelor.Desktop.App.Controls.PpButton ppButton29 = new global::Brinelor.Desktop.App.Controls.PpButton();
            global::Brinelor.Desktop.App.Controls.PpButton ppButton30 = ppButton29;
            ((ISupportInitialize)ppButton29).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls10).Add((global::Avalonia.Controls.Control)ppButton29);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton31 = ppButton30;
            ppButton3 = ppButton30;
            xamlIlContext.PushParent((AvaloniaObject)ppButton3);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton32 = ppButton3;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton33 = ppButton3;
            StaticResourceExtension staticResourceExtension15 = new StaticResourceExtension((object)"Pp.Theme.Button.Ghost");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext33 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)StyledElement.ThemeProperty);
            object value23 = staticResourceExtension15.ProvideValue((IServiceProvider)xamlIlContext33);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckxm(ppButton33, value23);
            global::Brinelor.Desktop.App.Controls.PpButton ppButton34 = ppButton32;
            CompiledBindingExtension compiledBindingExtension28 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext34 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = (StyledProperty<object>)Avalonia.Controls.Control.TagProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding13 = compiledBindingExtension28.ProvideValue((IServiceProvider)xamlIlContext34);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.cldq(ppButton34, compiledBinding13);
            ((Avalonia.Interactivity.Interactive)ppButton32).AddHandler((Avalonia.Interactivity.RoutedEvent)Avalonia.Controls.Primitives.ToggleButton.ClickEvent, new EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(((global::Brinelor.Desktop.App.Views.Pages.SlicingPage)xamlIlContext.RootObject).WorkspaceObjectDeleteButton_OnClick), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            Thickness thickness13 = new global::Avalonia.Thickness(4d, 1d, 4d, 1d);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)ppButton32).Padding = thickness13;
            global::Brinelor.Desktop.App.Controls.PpButton ppButton35 = ppButton32;
            LocExtension locExtension10 = new LocExtension("Slice.DeleteObjectHint");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext35 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)PpToolTip.TipProperty);
            object value24 = locExtension10.ProvideValue((IServiceProvider)xamlIlContext35);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckyb(ppButton35, value24);
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)ppButton32, "SliceObjectDeleteButton");
            ((global::Avalonia.Controls.ContentControl)ppButton32).Content = (object)"×";
            xamlIlContext.PopParent();
            ((ISupportInitialize)ppButton31).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)stackPanel7).EndInit();
            // The color-part list sits in row 2, starting at column 1 and spanning the star and
            // fixed columns. It lines up under the title and runs to the row's right edge, leaving
            // column 0 under the check box empty.
            global::Avalonia.Controls.Controls controls11 = ((global::Avalonia.Controls.Panel)grid7).Children;
            global::Avalonia.Controls.ItemsControl itemsControl = new global::Avalonia.Controls.ItemsControl();
            global::Avalonia.Controls.ItemsControl itemsControl1 = itemsControl;
            ((ISupportInitialize)itemsControl).BeginInit();
            ((Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls11).Add((global::Avalonia.Controls.Control)itemsControl);
            global::Avalonia.Controls.ItemsControl itemsControl2 = itemsControl1;
            global::Avalonia.Controls.ItemsControl itemsControl3 = itemsControl1;
            xamlIlContext.PushParent((AvaloniaObject)itemsControl3);
            Grid.SetRow((global::Avalonia.Controls.Control)itemsControl3, 2);
            Grid.SetColumn((global::Avalonia.Controls.Control)itemsControl3, 1);
            Grid.SetColumnSpan((global::Avalonia.Controls.Control)itemsControl3, 2);
            global::Avalonia.Controls.ItemsControl itemsControl4 = itemsControl3;
            global::Avalonia.Controls.ItemsControl itemsControl5 = itemsControl3;
            // Items are rendered with the Pp.Slice.ColorPartRowTemplate resource, resolved for
            // ItemTemplateProperty and passed to ckzw. It is read once, like the other static
            // lookups in this method.
            StaticResourceExtension staticResourceExtension16 = new StaticResourceExtension((object)"Pp.Slice.ColorPartRowTemplate");
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext36 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = ((global::Avalonia.AvaloniaProperty)ItemsControl.ItemTemplateProperty);
            object value25 = staticResourceExtension16.ProvideValue((IServiceProvider)xamlIlContext36);
            xamlIlContext.ProvideTargetProperty = null;
            XamlDynamicSetters.ckzw(itemsControl5, value25);
            global::Avalonia.Automation.AutomationProperties.SetAutomationId((StyledElement)itemsControl4, "SliceObjectColorPartList");
            global::Avalonia.Controls.ItemsControl itemsControl6 = itemsControl4;
            // The list's items come from a MultiBinding through SliceColorPartsConverter.Rows over
            // the ancestor view model's cjco value and the row's cjbv value, and the binding is
            // handed to clds. A MultiBinding re-runs its converter when any input changes, so a
            // change on either the view model or the row recomputes the list.
            global::Avalonia.Data.MultiBinding multiBinding3 = new global::Avalonia.Data.MultiBinding();
            global::Avalonia.Data.MultiBinding multiBinding4 = multiBinding3;
            xamlIlContext.PushParent(multiBinding4);
            multiBinding4.Converter = (global::Avalonia.Data.Converters.IMultiValueConverter)(object)global::Brinelor.Desktop.App.Services.SliceColorPartsConverter.Rows;
            global::Avalonia.Data.MultiBinding multiBinding5 = multiBinding4;
            IList<global::Avalonia.Data.BindingBase> bindingBases1 = multiBinding4.Bindings;
            CompiledBindingExtension compiledBindingExtension29 = new CompiledBindingExtension();
            compiledBindingExtension29.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Brinelor.Desktop.App.ViewModels.MainWindowViewModel>().Property(XamlIlHelpers.cjco(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext37 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding14 = compiledBindingExtension29.ProvideValue((IServiceProvider)xamlIlContext37);
            xamlIlContext.ProvideTargetProperty = null;
            bindingBases1.Add((BindingBase)compiledBinding14);
            IList<global::Avalonia.Data.BindingBase> bindingBases2 = multiBinding5.Bindings;
            CompiledBindingExtension compiledBindingExtension30 = new CompiledBindingExtension();
            compiledBindingExtension30.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext38 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding15 = compiledBindingExtension30.ProvideValue((IServiceProvider)xamlIlContext38);
            xamlIlContext.ProvideTargetProperty = null;
            bindingBases2.Add((BindingBase)compiledBinding15);
            xamlIlContext.PopParent();
            XamlDynamicSetters.clds(itemsControl6, multiBinding3);
            global::Avalonia.Controls.ItemsControl itemsControl7 = itemsControl4;
            // Visibility uses the Expanded converter with the same two inputs as the down chevron.
            // When it yields false the list is hidden, and the Auto third row has nothing visible
            // to size to.
            StyledProperty<bool> booleanProperty3 = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Data.MultiBinding multiBinding6 = new global::Avalonia.Data.MultiBinding();
            global::Avalonia.Data.MultiBinding multiBinding7 = multiBinding6;
            xamlIlContext.PushParent(multiBinding7);
            multiBinding7.Converter = (global::Avalonia.Data.Converters.IMultiValueConverter)(object)global::Brinelor.Desktop.App.Services.SliceColorPartsConverter.Expanded;
            global::Avalonia.Data.MultiBinding multiBinding8 = multiBinding7;
            IList<global::Avalonia.Data.BindingBase> bindings1 = multiBinding7.Bindings;
            CompiledBindingExtension compiledBindingExtension31 = new CompiledBindingExtension();
            compiledBindingExtension31.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)Avalonia.StyledElement.DataContextProperty, new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Brinelor.Desktop.App.ViewModels.MainWindowViewModel>().Property(XamlIlHelpers.cjco(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext39 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding16 = compiledBindingExtension31.ProvideValue((IServiceProvider)xamlIlContext39);
            xamlIlContext.ProvideTargetProperty = null;
            bindings1.Add((BindingBase)compiledBinding16);
            IList<global::Avalonia.Data.BindingBase> bindingBases3 = multiBinding8.Bindings;
            CompiledBindingExtension compiledBindingExtension32 = new CompiledBindingExtension();
            compiledBindingExtension32.Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.cjbv(), new Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build();
            XamlIlContext.Context<global::Brinelor.Desktop.App.Views.Pages.SlicingPage> xamlIlContext40 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = XamlIlHelpers.bzft();
            global::Avalonia.Data.CompiledBinding compiledBinding17 = compiledBindingExtension32.ProvideValue((IServiceProvider)xamlIlContext40);
            xamlIlContext.ProvideTargetProperty = null;
            bindingBases3.Add((BindingBase)compiledBinding17);
            xamlIlContext.PopParent();
            itemsControl7.Bind((AvaloniaProperty)booleanProperty3, (BindingBase)multiBinding6);
            // The last three pops close the list, the grid and finally the Border, matching the
            // three pushes made for them, and each pop is followed by that element's EndInit.
            xamlIlContext.PopParent();
            ((ISupportInitialize)itemsControl2).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)grid9).EndInit();
            xamlIlContext.PopParent();
            ((ISupportInitialize)supportInitialize).EndInit();
            // The returned object is the Border itself, fully initialized with all of its bindings
            // and handlers attached. This method does not place it under any parent.
            return nameScopeRoot;
        }
    }
}
