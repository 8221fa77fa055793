/*
 * Builds the small Avalonia control trees that the slicing page uses for its rows. Build_9 and
 * Build_10 make grids with a colour swatch beside one or two text lines. Build_11 and Build_13
 * make single text blocks, and Build_12 makes a stack of two text blocks. Each method creates its
 * own context from the service provider and makes a root control. It pushes each control onto the
 * context's parent stack while that control's properties and bindings are set, and pops it
 * afterwards, so every push has a matching pop. Markup extensions are resolved with
 * context.ProvideTargetProperty set only for the duration of each ProvideValue call.
 */
namespace Brinelor.Desktop.App.Views.Pages;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;

public sealed partial class SlicingPage : ContentPage
{
    private partial class XamlClosure_70
    {
        /// <summary>
        /// Builds a two-column grid row: a 12×24 swatch whose background is bound to the data, then
        /// a semi-bold title bound to text. The root is created and put into initialization before
        /// any child is added, and its EndInit runs only after both children have finished their
        /// own BeginInit/EndInit pairs.
        /// </summary>
        public static object Build_9(global::System.IServiceProvider service)
        {
            // Each call gets a fresh context held in a local, so parent stacks and target
            // properties are never shared between two builds.
            var context = CreateContext(service);
            // The root is stored on the context before children are built, and rootInstance keeps
            // the same object so it can be returned as object at the end.
            context.IntermediateRoot = new Grid();
            object rootInstance = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).BeginInit();
            var rootGrid = (Grid)context.IntermediateRoot;
            // The root grid is the bottom entry of the parent stack for the whole build, and it is
            // popped only after the last child is done.
            context.PushParent(rootGrid);
            Grid root = rootGrid;
            {
                Grid spacingTarget = root;
                Grid columnsTarget = root;
                // Column 0 is Auto, so it sizes to the 12-pixel swatch. Column 1 is Star and takes
                // whatever width remains.
                var defs = new ColumnDefinitions();
                defs.Capacity = 2;
                defs.Add(new(0, GridUnitType.Auto));
                defs.Add(new(1, GridUnitType.Star));
                columnsTarget.ColumnDefinitions = defs;
                // With the 12-pixel Auto column plus 8 pixels of spacing, the title starts 12 + 8
                // = 20 pixels from the grid's left edge.
                spacingTarget.ColumnSpacing = 8d;

                global::Avalonia.Controls.Controls collection = root.Children;
                // The border is added to the grid's children before its own properties are set.
                // Grid.SetColumn is never called on it, so it stays in column 0.
                var border = new Border();
                ((global::System.ComponentModel.ISupportInitialize)border).BeginInit();
                collection.Add(border);
                Border swatchBorder = border;
                Border swatch = swatchBorder;
                // The border is on top of the parent stack while its background binding is
                // resolved, and it is popped again right after the Bind call.
                context.PushParent(swatch);
                swatch.Width = 12d;
                swatch.Height = 24d;
                // A uniform 4-pixel radius rounds all four corners of the 12×24 swatch.
                swatch.CornerRadius = new CornerRadius(4d);
                Border swatchBindingTarget = swatch;

                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush?> property = 
                global::Avalonia.Controls.Border.BackgroundProperty;
                // The binding path has a single property step, taken from XamlIlHelpers.ciyx(). It
                // is read through an INotifyPropertyChanged accessor, so the swatch brush follows
                // change notifications raised by the bound source.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ciyx(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = compiledBindingExtension;
                var xamlIlContext = context;
                // The target property is set just before ProvideValue and cleared just after, so a
                // later extension never sees a stale target from this binding.
                context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                global::Avalonia.Data.CompiledBinding value = compiledBindingExtension2.ProvideValue(xamlIlContext);
                context.ProvideTargetProperty = null;
                (swatchBindingTarget).Bind(property, value);
                // Popping before EndInit keeps the parent stack back at the root grid before the
                // next child is created.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)swatchBorder).EndInit();

                // The second child goes into the same root.Children collection, after the swatch,
                // so it is drawn after it.
                global::Avalonia.Controls.Controls collection2 = root.Children;
                var textBlock = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                collection2.Add(textBlock);
                global::Avalonia.Controls.TextBlock titleBlock = textBlock;
                global::Avalonia.Controls.TextBlock title = titleBlock;
                context.PushParent(title);
                // Column 1 places the title in the star column. Without this call, both children
                // would overlap in column 0.
                global::Avalonia.Controls.Grid.SetColumn(title, 1);
                global::Avalonia.Controls.TextBlock titleStyle = title;
                global::Avalonia.Controls.TextBlock titleBindingTarget = title;

                global::Avalonia.StyledProperty<global::System.String?> property2 = 
                    global::Avalonia.Controls.TextBlock.TextProperty;
                // The title text comes from a one-step path given by XamlIlHelpers.ciza(), read
                // the same way as the swatch brush, so it updates on property-change
                // notifications.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ciza(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = compiledBindingExtension3;
                    var xamlIlContext2 = context;
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    global::Avalonia.Data.CompiledBinding value2 = compiledBindingExtension4.ProvideValue(xamlIlContext2);
                    context.ProvideTargetProperty = null;
                    titleBindingTarget.Bind(property2, value2);
                // The title is semi-bold and centred vertically against the 24-pixel swatch
                // height. It ends in an ellipsis when the star column is narrower than the text.
                titleStyle.FontWeight = FontWeight.SemiBold;
                titleStyle.VerticalAlignment = VerticalAlignment.Center;
                titleStyle.TextTrimming = TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)titleBlock).EndInit();
                // This pop removes the root grid, leaving the context's parent stack as it was
                // before PushParent(rootGrid).
                context.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).EndInit();
            // The caller receives the grid typed as object.
            return rootInstance;
        }

        /// <summary>
        /// Builds a larger swatch row: a 16×32 swatch with a 5-pixel radius and 9 pixels of column
        /// spacing, beside a vertical stack of a name line and a smaller detail line. The swatch
        /// uses the same ciyx() path as Build_9, and the name uses the same ciza() path as the
        /// Build_9 title.
        /// </summary>
        public static object Build_10(global::System.IServiceProvider service)
        {
            var context = CreateContext(service);
            context.IntermediateRoot = new Grid();
            object rootInstance = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).BeginInit();
            var rootGrid = (Grid)context.IntermediateRoot;
            context.PushParent(rootGrid);
            Grid root = rootGrid;
            {
                Grid spacingTarget = root;
                Grid columnsTarget = root;
                var defs = new ColumnDefinitions();
                defs.Capacity = 2;
                // The same Auto/Star pair as Build_9. Here the Auto column takes the 16-pixel
                // swatch width, so with 9 pixels of spacing the text stack starts at 16 + 9 = 25
                // pixels.
                defs.Add(new(0, GridUnitType.Auto));
                defs.Add(new(1, GridUnitType.Star));
                columnsTarget.ColumnDefinitions = defs;
                spacingTarget.ColumnSpacing = 9d;
                global::Avalonia.Controls.Controls collection = root.Children;
                var border = new global::Avalonia.Controls.Border();
                ((global::System.ComponentModel.ISupportInitialize)border).BeginInit();
                collection.Add(border);
                global::Avalonia.Controls.Border swatchBorder = border;
                global::Avalonia.Controls.Border swatch = swatchBorder;
                // The swatch is pushed while its background binding is resolved and popped
                // immediately afterwards, mirroring Build_9.
                context.PushParent(swatch);
                swatch.Width = 16d;
                swatch.Height = 32d;
                swatch.CornerRadius = new CornerRadius(5d);
                global::Avalonia.Controls.Border swatchBindingTarget = swatch;

                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush?> property =
                    global::Avalonia.Controls.Border.BackgroundProperty;
                // The same single-step path from ciyx() as Build_9, with an INotifyPropertyChanged
                // accessor, so the brush tracks the bound source.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ciyx(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = compiledBindingExtension;
                var xamlIlContext = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                global::Avalonia.Data.CompiledBinding value = compiledBindingExtension2.ProvideValue(xamlIlContext);
                context.ProvideTargetProperty = null;
                (swatchBindingTarget).Bind(property, value);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)swatchBorder).EndInit();

                global::Avalonia.Controls.Controls collection2 = root.Children;
                var stackPanel = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
                // The stack panel is the grid's second child, and it is pushed and popped around
                // its own two children.
                collection2.Add(stackPanel);
                global::Avalonia.Controls.StackPanel textStack = stackPanel;
                global::Avalonia.Controls.StackPanel stack = textStack;
                context.PushParent(stack);
                // Column 1 puts the name and detail lines in the star column. The 2-pixel spacing
                // separates the two lines vertically.
                global::Avalonia.Controls.Grid.SetColumn(stack, 1);
                stack.Spacing = 2d;

                {
                    // The name and detail blocks are both added to the stack's children, not the
                    // grid's, so they are laid out top to bottom inside column 1.
                    global::Avalonia.Controls.Controls collection3 = stack.Children;
                    var textBlock = new global::Avalonia.Controls.TextBlock();
                    ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                    collection3.Add(textBlock);
                    global::Avalonia.Controls.TextBlock nameBlock = textBlock;
                    // currentText is reused: it points at the name block here and is reassigned to
                    // the detail block further down, so each PushParent targets the block being
                    // configured.
                    global::Avalonia.Controls.TextBlock currentText = nameBlock;
                    context.PushParent(currentText);
                    global::Avalonia.Controls.TextBlock nameStyle = currentText;
                    global::Avalonia.Controls.TextBlock nameBindingTarget = currentText;

                    global::Avalonia.StyledProperty<global::System.String?> property2 = 
                    global::Avalonia.Controls.TextBlock.TextProperty;
                    // The name text uses the single-step path from ciza(), read through an
                    // INotifyPropertyChanged accessor.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ciza(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = compiledBindingExtension3;
                    var xamlIlContext2 = context;
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    global::Avalonia.Data.CompiledBinding value2 =
                        compiledBindingExtension4.ProvideValue(xamlIlContext2);
                    context.ProvideTargetProperty = null;
                    nameBindingTarget.Bind(property2, value2);
                    // The name line is semi-bold and trimmed with an ellipsis when it does not fit
                    // the star column's width.
                    nameStyle.FontWeight = FontWeight.SemiBold;
                    nameStyle.TextTrimming = TextTrimming.CharacterEllipsis;
                    // Popping the name block returns the parent stack to the stack panel before
                    // the detail block is pushed.
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)nameBlock).EndInit();

                    global::Avalonia.Controls.Controls collection4 = stack.Children;
                    var textBlock2 = new global::Avalonia.Controls.TextBlock();
                    ((global::System.ComponentModel.ISupportInitialize)textBlock2).BeginInit();
                    collection4.Add(textBlock2);
                    global::Avalonia.Controls.TextBlock detailBlock = textBlock2;
                    // The same local now refers to the second TextBlock, so the push below makes
                    // the detail block the current parent.
                    currentText = detailBlock;
                    context.PushParent(currentText);
                    global::Avalonia.Controls.TextBlock detailStyle = currentText;
                    global::Avalonia.Controls.TextBlock detailBindingTarget = currentText;

                    global::Avalonia.StyledProperty<global::System.String?> property3 = 
                    global::Avalonia.Controls.TextBlock.TextProperty;
                    // The detail text uses a different single-step path, from ciys(), with the
                    // same change-notification accessor.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ciys(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension6 = compiledBindingExtension5;
                    var xamlIlContext3 = context;
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                    global::Avalonia.Data.CompiledBinding value3 = compiledBindingExtension6.ProvideValue(xamlIlContext3);
                    context.ProvideTargetProperty = null;
                    detailBindingTarget.Bind(property3, value3);
                    // A 10-point size makes the detail line visibly smaller than the name line
                    // above it.
                    detailStyle.FontSize = 10d;

                    global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush?> property4 =
                    global::Avalonia.Controls.TextBlock.ForegroundProperty;
                    // The foreground comes from the dynamic resource key
                    // "Pp.Brush.Text.Secondary". A dynamic resource is looked up through the
                    // element's resource scope and keeps following later changes to that key, so
                    // it is bound rather than set once.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension compiledBindingExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Pp.Brush.Text.Secondary");
                    global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension compiledBindingExtension8 = compiledBindingExtension7;
                    var xamlIlContext4 = context;
                    // ForegroundProperty is the target only while this resource extension produces
                    // its value, and it is cleared right after.
                    context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                    global::Avalonia.Data.BindingBase value4 = compiledBindingExtension8.ProvideValue(xamlIlContext4);
                    context.ProvideTargetProperty = null;
                    detailBindingTarget.Bind(property4, value4);
                    // The detail line also ends in an ellipsis instead of wrapping when it is too
                    // long for the column.
                    detailStyle.TextTrimming = TextTrimming.CharacterEllipsis;
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)detailBlock).EndInit();
                }
                // Pops the stack panel after both text blocks have completed EndInit, then ends
                // the panel's own initialization.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textStack).EndInit();
                // The last pop removes the root grid.
                context.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).EndInit();
            return rootInstance;
        }

        /// <summary>
        /// Builds a lone TextBlock whose text comes from a ParameterTextExtension with the key
        /// "BedTypeName". The TextBlock itself is the root, so there is no child hierarchy.
        /// </summary>
        public static object Build_11(global::System.IServiceProvider service)
        {
            var context = CreateContext(service);
            context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
            object rootInstance = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).BeginInit();
            var rootText = (global::Avalonia.Controls.TextBlock)context.IntermediateRoot;
            context.PushParent(rootText);
            global::Avalonia.Controls.TextBlock text = rootText;
            {
                // ParameterTextExtension is created with its key and resolved with TextProperty as
                // the target property.
                var parameterTextExtension = new global::Brinelor.Desktop.App.Services.ParameterTextExtension("BedTypeName");
                var xamlIlContext = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                // ProvideValue returns object, so the result is checked before use.
                object value = parameterTextExtension.ProvideValue(xamlIlContext);
                context.ProvideTargetProperty = null;
                // If the result is a binding, it is bound so the text follows later changes. Any
                // other value, including null, is stored directly with SetValue.
                if (value is global::Avalonia.Data.BindingBase textBinding)
                    text.Bind(global::Avalonia.Controls.TextBlock.TextProperty, textBinding);
                else
                    text.SetValue(global::Avalonia.Controls.TextBlock.TextProperty, value);
                // text is the same object as the root, so this EndInit closes the root's BeginInit
                // and no separate root EndInit is needed.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)text).EndInit();
            }
            return rootInstance;
        }
        /// <summary>
        /// Builds a vertical stack of two parameter-driven lines: a type name ("BedTypeName") and a
        /// detail line ("BedTypeDetail"). The detail line takes its control theme from the static
        /// resource "Pp.TextTheme.Meta", and the gap between the lines comes from a dynamic
        /// resource.
        /// </summary>
        public static object Build_12(global::System.IServiceProvider service)
        {
            var context = CreateContext(service);
            context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
            object rootInstance = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).BeginInit();
            var rootStack = (global::Avalonia.Controls.StackPanel)context.IntermediateRoot;
            context.PushParent(rootStack);
            global::Avalonia.Controls.StackPanel stack = rootStack;
            {
                global::Avalonia.Controls.StackPanel spacingTarget = stack;

                global::Avalonia.StyledProperty<double> property = 
                global::Avalonia.Controls.StackPanel.SpacingProperty;
                // Spacing is bound to the dynamic resource "Pp.Space.4" rather than set to a
                // number, so it follows later changes to that resource.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Pp.Space.4");
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension compiledBindingExtension2 = compiledBindingExtension;
                var xamlIlContext = context;
                // SpacingProperty is the target property only while the extension resolves, and it
                // is cleared right after.
                context.ProvideTargetProperty = global::Avalonia.Controls.StackPanel.SpacingProperty;
                global::Avalonia.Data.BindingBase value = compiledBindingExtension2.ProvideValue(xamlIlContext);
                context.ProvideTargetProperty = null;
                (spacingTarget).Bind(property, value);
                global::Avalonia.Controls.Controls collection = stack.Children;
                var textBlock = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                collection.Add(textBlock);
                global::Avalonia.Controls.TextBlock typeNameBlock = textBlock;
                // currentText holds the name block first and is reassigned to the detail block
                // below, so each push targets the block being configured.
                global::Avalonia.Controls.TextBlock currentText = typeNameBlock;
                context.PushParent(currentText);
                global::Avalonia.Controls.TextBlock typeNameTarget = currentText;
                var parameterTextExtension = new global::Brinelor.Desktop.App.Services.ParameterTextExtension("BedTypeName");
                var xamlIlContext2 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                // As in Build_11, the provided value is either bound, when it is a BindingBase, or
                // stored as a plain value with SetValue.
                object value2 = parameterTextExtension.ProvideValue(xamlIlContext2);
                context.ProvideTargetProperty = null;
                if (value2 is global::Avalonia.Data.BindingBase typeNameBinding)
                    typeNameTarget.Bind(global::Avalonia.Controls.TextBlock.TextProperty, typeNameBinding);
                else
                    typeNameTarget.SetValue(global::Avalonia.Controls.TextBlock.TextProperty, value2);
                // Popping the name block leaves the root stack on top before the detail block is
                // created.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)typeNameBlock).EndInit();

                global::Avalonia.Controls.Controls collection2 = stack.Children;
                var textBlock2 = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)textBlock2).BeginInit();
                collection2.Add(textBlock2);
                global::Avalonia.Controls.TextBlock detailBlock = textBlock2;
                currentText = detailBlock;
                context.PushParent(currentText);
                // Both locals refer to the detail block: one receives the text and the other
                // receives the theme.
                global::Avalonia.Controls.TextBlock detailThemeTarget = currentText;
                global::Avalonia.Controls.TextBlock detailTextTarget = currentText;
                var parameterTextExtension2 = new global::Brinelor.Desktop.App.Services.ParameterTextExtension("BedTypeDetail");
                var xamlIlContext3 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                // The detail text is resolved from the "BedTypeDetail" key and applied with the
                // same bind-or-set choice as the name.
                object value3 = parameterTextExtension2.ProvideValue(xamlIlContext3);
                context.ProvideTargetProperty = null;
                if (value3 is global::Avalonia.Data.BindingBase detailBinding)
                    detailTextTarget.Bind(global::Avalonia.Controls.TextBlock.TextProperty, detailBinding);
                else
                    detailTextTarget.SetValue(global::Avalonia.Controls.TextBlock.TextProperty, value3);
                // A static resource is looked up once, when ProvideValue runs, with ThemeProperty
                // as the target. Later changes to the resource do not reach the block.
                var staticResourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Pp.TextTheme.Meta");
                var xamlIlContext4 = context;
                context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                object value4 = staticResourceExtension.ProvideValue(xamlIlContext4);
                context.ProvideTargetProperty = null;
                // The result is bound only if it is a binding; otherwise it is assigned as the
                // block's theme with SetValue.
                if (value4 is global::Avalonia.Data.BindingBase themeBinding)
                    detailThemeTarget.Bind(global::Avalonia.StyledElement.ThemeProperty, themeBinding);
                else
                    detailThemeTarget.SetValue(global::Avalonia.StyledElement.ThemeProperty, value4);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)detailBlock).EndInit();
                // Pops the root stack, leaving the parent stack balanced before the root's
                // EndInit.
                context.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).EndInit();
            return rootInstance;
        }
        /// <summary>
        /// Builds a lone semi-bold TextBlock whose text is bound through the single-step path from
        /// cizv(), using the same change-notification accessor as the other bindings.
        /// </summary>
        public static object Build_13(global::System.IServiceProvider service)
        {
            var context = CreateContext(service);
            context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
            object rootInstance = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot).BeginInit();
            var rootText = (global::Avalonia.Controls.TextBlock)context.IntermediateRoot;
            context.PushParent(rootText);
            global::Avalonia.Controls.TextBlock text = rootText;
            {
                global::Avalonia.Controls.TextBlock textStyle = text;
                global::Avalonia.Controls.TextBlock textBindingTarget = text;

                global::Avalonia.StyledProperty<global::System.String?> property = 
                global::Avalonia.Controls.TextBlock.TextProperty;
                // The binding has no explicit source, so it reads the bound property from whatever
                // data the TextBlock is attached to and updates on INotifyPropertyChanged
                // notifications.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cizv(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = compiledBindingExtension;
                var xamlIlContext = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding value = compiledBindingExtension2.ProvideValue(xamlIlContext);
                context.ProvideTargetProperty = null;
                (textBindingTarget).Bind(property, value);
                // The text is semi-bold and trimmed with an ellipsis when its container is
                // narrower than the content.
                textStyle.FontWeight = FontWeight.SemiBold;
                textStyle.TextTrimming = TextTrimming.CharacterEllipsis;
                // text is the root, so this pop and the following EndInit close both the parent
                // stack entry and the BeginInit started when the root was created.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)text).EndInit();
            }
            // The caller receives the TextBlock typed as object.
            return rootInstance;
        }
    }
}
