/*
 * Builds in code the visual tree for one template group, with every property bound by reflection
 * to the current data context. The group stacks two alternative layouts: a plain panel with a
 * section header, visible when IsPlain is true, and an expandable parameter section, visible when
 * IsCollapsible is true. Each layout gets its own copy of the body from AddGroupBody, so the block
 * content and field list exist twice and the bound flags decide which copy is seen. Spacing and
 * margins follow theme resource observables, so they update when those resources change.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class TemplateSettingsPanel : UserControl
{

    private Control BuildTemplateGroup()
    {
        var group = new StackPanel();
        group.Bind(IsVisibleProperty, new ReflectionBinding("IsVisible"));
        group.Bind(StackPanel.SpacingProperty, group.GetResourceObservable("Pp.Space.6"));
        group.Bind(MarginProperty, group.GetResourceObservable("Pp.Template.GroupMargin"));
        // The group Id is formatted into the automation id, so Id "A" yields
        // Design.Template.Group.A.
        group.Bind(AutomationProperties.AutomationIdProperty,
            new ReflectionBinding("Id") { StringFormat = "Design.Template.Group.{0}" });

        var plain = new StackPanel();
        group.Children.Add(plain);
        plain.Bind(IsVisibleProperty, new ReflectionBinding("IsPlain"));
        plain.Bind(StackPanel.SpacingProperty, plain.GetResourceObservable("Pp.Space.6"));

        var header = new PpParameterSectionHeader();
        plain.Children.Add(header);
        // The as cast gives null rather than throwing when the resource is not a ControlTheme.
        header.Theme = this.FindResource("Pp.Theme.ParameterSectionHeader.Design") as ControlTheme;
        header.Bind(PpParameterSectionHeader.TitleProperty, new ReflectionBinding("Label"));
        header.Bind(PpParameterSectionHeader.CountTextProperty, new ReflectionBinding("BlockStatus"));

        AddGroupBody(plain);

        var section = new PpParameterSection();
        group.Children.Add(section);
        section.Theme = this.FindResource("Pp.Theme.ParameterSection.Design") as ControlTheme;
        section.Bind(IsVisibleProperty, new ReflectionBinding("IsCollapsible"));
        // These handlers run every time this section enters or leaves the visual tree.
        section.AttachedToVisualTree += ScrollAnchor_Attached;
        section.DetachedFromVisualTree += ScrollAnchor_Detached;
        section.Bind(HeaderedContentControl.HeaderProperty, new ReflectionBinding("Label"));
        // TwoWay, so expanding or collapsing the section in the UI writes back to IsExpanded.
        section.Bind(PpParameterSection.IsExpandedProperty,
            new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay });
        section.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Label"));
        section.Bind(AutomationProperties.AutomationIdProperty,
            new ReflectionBinding("Id") { StringFormat = "Design.Template.Group.{0}.Expander" });

        var collapsible = new StackPanel();
        section.Content = collapsible;
        collapsible.Bind(StackPanel.SpacingProperty, collapsible.GetResourceObservable("Pp.Space.6"));

        AddGroupBody(collapsible);

        return group;
    }

    /// <summary>
    /// Block is bound in two places; BlockFirst shows it before the fields and BlockLast after
    /// them, and their values decide which of the two places show it.
    /// </summary>
    private void AddGroupBody(Panel panel)
    {
        var leading = new ContentControl();
        panel.Children.Add(leading);
        leading.Bind(ContentControl.ContentProperty, new ReflectionBinding("Block"));
        leading.Bind(IsVisibleProperty, new ReflectionBinding("BlockFirst"));

        var fields = new ItemsControl();
        panel.Children.Add(fields);
        fields.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Fields"));
        fields.ItemTemplate = this.FindResource("TemplateFieldTemplate") as IDataTemplate;

        var trailing = new ContentControl();
        panel.Children.Add(trailing);
        trailing.Bind(ContentControl.ContentProperty, new ReflectionBinding("Block"));
        trailing.Bind(IsVisibleProperty, new ReflectionBinding("BlockLast"));
    }
}
