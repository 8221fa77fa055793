/*
 * Builds one design-setting row as a Grid: a title text in the first row, and in the second row a
 * Grid that holds a numeric editor, a text field, a select box, a toggle and three template-source
 * panels, each with its IsVisible bound to its own source property. Local functions wrap the
 * markup extensions (compiled bindings, dynamic and static resources, localized text) and all
 * share one context. Each wrapper sets the context's ProvideTargetProperty only for its
 * ProvideValue call and then clears it. BeginChild and EndChild must be paired like brackets,
 * closing the newest open child first, and the root Grid is opened and closed the same way.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : Avalonia.Controls.ContentPage
    {
        private partial class XamlClosure_63
        {
            public static object Build_15(IServiceProvider serviceProvider)
            {
                // This context is shared by every local function below: they set and clear its
                // ProvideTargetProperty and push and pop its parent stack, so calls must not
                // interleave out of order.
                XamlIlContext.Context<DesignPage> context = CreateContext(serviceProvider);

                // Builds a one-step path over the given property with an INPC accessor, so the
                // target follows PropertyChanged on the source; the binding is returned unapplied
                // so callers can store it or hand it to a setter instead of binding.
                CompiledBinding ProvideBinding(AvaloniaProperty targetProperty, IPropertyInfo source)
                {
                    CompiledBindingExtension extension = new CompiledBindingExtension(
                        new CompiledBindingPathBuilder()
                            .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    // The target property is set only around ProvideValue and reset to null
                    // afterwards, so the next extension never sees a stale target.
                    context.ProvideTargetProperty = targetProperty;
                    CompiledBinding binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return binding;
                }

                void BindSource(AvaloniaObject target, AvaloniaProperty targetProperty, IPropertyInfo source)
                {
                    target.Bind(targetProperty, ProvideBinding(targetProperty, source));
                }

                // A dynamic resource binding resolves the key through the resource lookup and
                // follows later changes to that resource, unlike ProvideStaticResource below,
                // which resolves the value once while the tree is built.
                void BindResource(AvaloniaObject target, AvaloniaProperty targetProperty, string key)
                {
                    DynamicResourceExtension extension = new DynamicResourceExtension(key);
                    context.ProvideTargetProperty = targetProperty;
                    BindingBase binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    target.Bind(targetProperty, binding);
                }

                object ProvideStaticResource(AvaloniaProperty targetProperty, string key)
                {
                    StaticResourceExtension extension = new StaticResourceExtension(key);
                    context.ProvideTargetProperty = targetProperty;
                    object value = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return value;
                }

                // The target property is fixed to ContentProperty because the only caller uses the
                // result as button content.
                object ProvideLocalizedContent(string key)
                {
                    LocExtension extension = new LocExtension(key);
                    context.ProvideTargetProperty = ContentControl.ContentProperty;
                    object value = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return value;
                }

                // BeginInit runs before the child joins its parent, and the child is then pushed
                // as the current parent, so extensions resolved on it or on its own children see
                // it as their parent; the typed child is returned for further setup.
                T BeginChild<T>(Panel parent, T child) where T : Control
                {
                    ((ISupportInitialize)child).BeginInit();
                    parent.Children.Add(child);
                    context.PushParent(child);
                    return child;
                }

                // Pops the parent before EndInit, which undoes BeginChild in reverse; calling it
                // on anything other than the most recently begun child would leave the parent
                // stack wrong.
                void EndChild(Control child)
                {
                    context.PopParent();
                    ((ISupportInitialize)child).EndInit();
                }

                // Adds a vertical panel with a picker button and a wrapping help text under it; it
                // is called three times, changing only the visibility source, click handler,
                // localized label key and automation id.
                void AddTemplateSource(Panel parent, IPropertyInfo isVisible, EventHandler<RoutedEventArgs> onClick, string contentKey, IPropertyInfo automationId)
                {
                    StackPanel panel = BeginChild(parent, new StackPanel());
                    BindResource(panel, StackPanel.SpacingProperty, "Pp.Space.4");
                    BindSource(panel, Visual.IsVisibleProperty, isVisible);

                    PpButton button = BeginChild(panel, new PpButton());
                    XamlDynamicSetters.ckxm(button, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.Theme.Button.DesignSoft"));
                    // The handler is registered for Direct and Bubble routing with
                    // handledEventsToo false, so a click already marked handled is not delivered.
                    button.AddHandler(PpButton.ClickEvent, onClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                    XamlDynamicSetters.ckxr(button, ProvideLocalizedContent(contentKey));
                    BindSource(button, AutomationProperties.AutomationIdProperty, automationId);
                    EndChild(button);

                    TextBlock help = BeginChild(panel, new TextBlock());
                    XamlDynamicSetters.ckxm(help, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.TextTheme.DesignHelp"));
                    // All three panels bind their help text to the same property returned by cdmy.
                    BindSource(help, TextBlock.TextProperty, XamlIlHelpers.cdmy());
                    BindResource(help, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
                    help.TextWrapping = TextWrapping.Wrap;
                    EndChild(help);

                    // The panel is closed only after its button and help text have been closed,
                    // keeping the bracket order.
                    EndChild(panel);
                }

                // The root Grid is stored on the context as the intermediate root before its
                // BeginInit and before any child is created.
                context.IntermediateRoot = new Grid();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                Grid rootGrid = (Grid)root;
                context.PushParent(rootGrid);
                BindSource(rootGrid, Visual.IsVisibleProperty, XamlIlHelpers.cdle());
                RowDefinitions rows = new RowDefinitions();
                // Two Auto rows: the title takes row 0 by default and the editors grid is placed
                // in row 1, so each row is only as tall as its content.
                rows.Capacity = 2;
                rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
                rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
                rootGrid.RowDefinitions = rows;
                BindResource(rootGrid, Grid.RowSpacingProperty, "Pp.Space.6");

                TextBlock title = BeginChild(rootGrid, new TextBlock());
                XamlDynamicSetters.ckxm(title, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.TextTheme.Body"));
                XamlDynamicSetters.ckyh(title, ProvideStaticResource(TextBlock.FontWeightProperty, "Pp.FontWeight.SemiBold"));
                // The same cdlg property also feeds AutomationProperties.Name on each of the four
                // editors, so their accessible name matches the visible title.
                BindSource(title, TextBlock.TextProperty, XamlIlHelpers.cdlg());
                EndChild(title);

                Grid editors = BeginChild(rootGrid, new Grid());
                Grid.SetRow(editors, 1);

                // The editors grid defines no rows or columns, so all its children share one cell
                // and only their IsVisible bindings decide which ones appear.
                PpNumericEditor numericEditor = BeginChild(editors, new PpNumericEditor());
                BindSource(numericEditor, PpNumericEditor.StepProperty, XamlIlHelpers.cdli());
                numericEditor.RestoreCapability = NumericRestoreCapability.Scalar;
                XamlDynamicSetters.ckxm(numericEditor, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.Theme.NumericEditor.Default"));
                BindSource(numericEditor, PpTextField.SuffixTextProperty, XamlIlHelpers.cdlk());
                BindSource(numericEditor, PpNumericEditor.ValueProperty, XamlIlHelpers.cdln());
                BindSource(numericEditor, PpNumericEditor.MinimumProperty, XamlIlHelpers.cdlp());
                BindSource(numericEditor, PpNumericEditor.MaximumProperty, XamlIlHelpers.cdlr());
                BindSource(numericEditor, PpNumericEditor.DecimalPlacesProperty, XamlIlHelpers.cdlt());
                BindSource(numericEditor, Visual.IsVisibleProperty, XamlIlHelpers.cdlv());
                BindSource(numericEditor, AutomationProperties.NameProperty, XamlIlHelpers.cdlg());
                // The numeric editor, text field, select box and toggle all get their automation
                // id from the same cdlx property.
                BindSource(numericEditor, AutomationProperties.AutomationIdProperty, XamlIlHelpers.cdlx());
                EndChild(numericEditor);

                PpTextField textField = BeginChild(editors, new PpTextField());
                XamlDynamicSetters.ckxm(textField, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.Theme.TextField.Design"));
                BindSource(textField, PpTextField.TextProperty, XamlIlHelpers.cdma());
                BindSource(textField, Visual.IsVisibleProperty, XamlIlHelpers.cdmc());
                BindSource(textField, PpTextField.InputAutomationIdProperty, XamlIlHelpers.cdme());
                BindSource(textField, AutomationProperties.NameProperty, XamlIlHelpers.cdlg());
                BindSource(textField, AutomationProperties.AutomationIdProperty, XamlIlHelpers.cdlx());
                EndChild(textField);

                PpSelectBox selectBox = BeginChild(editors, new PpSelectBox());
                XamlDynamicSetters.ckxm(selectBox, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.Theme.SelectBox.Design"));
                BindSource(selectBox, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cdmg());
                // DisplayMemberBinding takes a binding object that is applied to each item, so the
                // binding is assigned as a value rather than bound to the select box.
                selectBox.DisplayMemberBinding = ProvideBinding(ItemsControl.DisplayMemberBindingProperty, XamlIlHelpers.cdmi());
                // The SelectedItem binding is passed to ckxs as a value instead of going through
                // BindSource.
                XamlDynamicSetters.ckxs(selectBox, ProvideBinding(SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.cdml()));
                BindSource(selectBox, Visual.IsVisibleProperty, XamlIlHelpers.cdmn());
                BindSource(selectBox, AutomationProperties.NameProperty, XamlIlHelpers.cdlg());
                BindSource(selectBox, AutomationProperties.AutomationIdProperty, XamlIlHelpers.cdlx());
                EndChild(selectBox);

                PpToggle toggle = BeginChild(editors, new PpToggle());
                XamlDynamicSetters.ckxm(toggle, ProvideStaticResource(StyledElement.ThemeProperty, "Pp.Theme.Toggle.Default"));
                BindSource(toggle, ToggleButton.IsCheckedProperty, XamlIlHelpers.cdmq());
                BindSource(toggle, Visual.IsVisibleProperty, XamlIlHelpers.cdms());
                // Right alignment keeps the toggle at the far edge of the shared cell instead of
                // stretching across it.
                toggle.HorizontalAlignment = HorizontalAlignment.Right;
                BindSource(toggle, AutomationProperties.NameProperty, XamlIlHelpers.cdlg());
                BindSource(toggle, AutomationProperties.AutomationIdProperty, XamlIlHelpers.cdlx());
                EndChild(toggle);

                // The click handlers are instance methods of the DesignPage held as the context's
                // RootObject, so clicks from each panel reach that page.
                AddTemplateSource(editors, XamlIlHelpers.cdmu(), context.RootObject.SelectDesignTemplateImage_OnClick, "Common.SelectImage", XamlIlHelpers.cdmw());
                AddTemplateSource(editors, XamlIlHelpers.cdna(), context.RootObject.SelectDesignTemplateSvg_OnClick, "Design.SelectSvg", XamlIlHelpers.cdnc());
                AddTemplateSource(editors, XamlIlHelpers.cdne(), context.RootObject.SelectDesignTemplateFile_OnClick, "Common.SelectFile", XamlIlHelpers.cdng());

                // Closed only after every editor and all three template panels have been added.
                EndChild(editors);

                // Pops the root pushed at the start and then ends its initialization, which leaves
                // the parent stack as it was before Build_15 ran.
                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
        }
    }
}
