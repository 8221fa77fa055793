/*
 * Builds in code the control tree for one entry of the design page's CAD tree. The entry is drawn
 * as indent guides beside a card, and the card holds an optional header, the selectable row, help
 * text, a candidate notice and collapsible feature and Brep child lists. CreateSuiteTemplate
 * assembles the card, CreateItemRow builds the row, and the row gets its expander buttons from
 * CreateExpanderHeader and its badges from CreateTagBadge. The remaining helpers create icon
 * buttons, chevron pairs, icons and bindings. Per-entry state binds to the entry's data context,
 * hover and selection bind to the enclosing ListBoxItem, and shared commands and ShowDetails bind
 * to the enclosing PpSelectionList's DataContext.CadTree.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Each call builds a fresh tree whose bindings resolve against the entry view model. The Auto
    /// column sizes to the indent guides, and the star column gives the card all remaining width.
    /// </summary>
    private Control CreateSuiteTemplate(IServiceProvider services)
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // One guide is built per IndentGuides entry, and the template ignores the item's value. An
        // entry with three guides therefore gets three guide controls, laid out by the panel from
        // CreateIndentGuidePanel.
        var tree = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CreateIndentGuidePanel(services)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateIndentGuide(services))
        };
        tree.Bind(ItemsControl.ItemsSourceProperty, new Binding("IndentGuides"));
        root.Children.Add(tree);

        // The card stacks its children vertically in the order they are added: header, row, help,
        // candidate, features, Brep nodes.
        var card = new StackPanel();
        Grid.SetColumn(card, 1);
        root.Children.Add(card);

        var header = new TextBlock
        {
            Theme = StaticResource<ControlTheme>("Pp.TextTheme.Micro"),
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(header, Layoutable.MarginProperty, "Pp.Native.TreeGroupHeaderMargin");
        header.Bind(TextBlock.TextProperty, new Binding("HeaderText"));
        header.Bind(Visual.IsVisibleProperty, new Binding("HasHeader"));
        AutomationProperties.SetAutomationId(header, "Design.Tree.SuiteHeader");
        card.Children.Add(header);

        // A Panel overlays its children in one cell, so both backgrounds are added before the row
        // and drawn beneath it.
        var rowHost = new Panel();
        card.Children.Add(rowHost);

        // IsSelected is read from the ancestor ListBoxItem, so this highlight only reacts when the
        // template is hosted inside a ListBoxItem.
        var selectedBackground = new Border { CornerRadius = StaticResource<CornerRadius>("Pp.Radius.8") };
        BindResource(selectedBackground, Border.BackgroundProperty, "Pp.Brush.Brand.Surface");
        selectedBackground.Bind(Visual.IsVisibleProperty, ListBoxItemBinding("IsSelected"));
        rowHost.Children.Add(selectedBackground);

        // Hover requires IsPointerOver and not IsSelected, so the hover and selected backgrounds
        // are never visible at the same time.
        var hoverBackground = new Border { CornerRadius = StaticResource<CornerRadius>("Pp.Radius.8") };
        BindResource(hoverBackground, Border.BackgroundProperty, "Pp.Brush.Neutral.FillSoft");
        hoverBackground.Bind(
            Visual.IsVisibleProperty,
            AllOf(ListBoxItemBinding("IsPointerOver"), ListBoxItemBinding("!IsSelected")));
        rowHost.Children.Add(hoverBackground);

        rowHost.Children.Add(CreateItemRow(services));

        var help = new TextBlock
        {
            Theme = StaticResource<ControlTheme>("Pp.TextTheme.DesignHelp"),
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(help, Layoutable.MarginProperty, "Pp.Native.TreeIndent");
        Apply(help, TextBlock.TextProperty, new DesignTextExtension("CadTreeSubtitle").ProvideValue(services));
        help.Bind(Visual.IsVisibleProperty, new Binding("ShowHelp"));
        card.Children.Add(help);

        // The border's automation name uses the same CandidateText as its visible text, so
        // assistive tools read what is shown.
        var candidate = new Border
        {
            CornerRadius = StaticResource<CornerRadius>("Pp.Radius.8"),
            BorderThickness = StaticResource<Thickness>("Pp.Border.Hairline")
        };
        BindResource(candidate, Layoutable.MarginProperty, "Pp.Native.TreeIndent");
        BindResource(candidate, Decorator.PaddingProperty, "Pp.Thickness.BadgeCompact");
        BindResource(candidate, Border.BackgroundProperty, "Pp.Brush.Neutral.AppBackground");
        BindResource(candidate, Border.BorderBrushProperty, "Pp.Brush.Neutral.Divider");
        candidate.Bind(Visual.IsVisibleProperty, new Binding("IsCandidate"));
        candidate.Bind(AutomationProperties.NameProperty, new Binding("CandidateText"));
        AutomationProperties.SetAutomationId(candidate, "Design.Tree.SuiteCandidate");
        var candidateText = new TextBlock
        {
            Theme = StaticResource<ControlTheme>("Pp.TextTheme.Micro"),
            TextWrapping = TextWrapping.Wrap
        };
        candidateText.Bind(TextBlock.TextProperty, new Binding("CandidateText"));
        BindResource(candidateText, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
        candidate.Child = candidateText;
        card.Children.Add(candidate);

        // Features show only when IsFeaturesExpanded and the list-level ShowDetails are both true.
        // With expanded true and ShowDetails false the list hides, but the entry's expansion flag
        // stays set.
        var features = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CadFeatureTreeEntry>((_, _) => CreateFeatureEntryTemplate(services))
        };
        features.Bind(ItemsControl.ItemsSourceProperty, new Binding("Features"));
        BindResource(features, Layoutable.MarginProperty, "Pp.Native.TreeIndent");
        features.Bind(
            Visual.IsVisibleProperty,
            AllOf(new Binding("IsFeaturesExpanded"), SelectionListBinding("ShowDetails")));
        card.Children.Add(features);

        // Brep nodes need three true values: HasBrep, IsBrepExpanded and ShowDetails.
        var brepNodes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CadBrepTreeNode>((_, _) => CreateBrepNodeTemplate(services))
        };
        brepNodes.Bind(ItemsControl.ItemsSourceProperty, new Binding("BrepNodes"));
        BindResource(brepNodes, Layoutable.MarginProperty, "Pp.Native.TreeIndent");
        AutomationProperties.SetAutomationId(brepNodes, "Design.BrepTree.Nodes");
        brepNodes.Bind(
            Visual.IsVisibleProperty,
            AllOf(new Binding("HasBrep"), new Binding("IsBrepExpanded"), SelectionListBinding("ShowDetails")));
        card.Children.Add(brepNodes);

        return root;
    }

    private Control CreateItemRow(IServiceProvider services)
    {
        // Columns are: 0 expander header, 1 row content (star), 2 badges, 3 visibility button, 4
        // edit button. Height and gaps come from resources.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        BindResource(row, Layoutable.HeightProperty, "Pp.Native.TreeRowHeight");
        BindResource(row, Grid.ColumnSpacingProperty, "Pp.Space.4");

        row.Children.Add(CreateExpanderHeader(services));

        // Visibility is shown by the eye button in column 3, so the row's own visibility state is
        // turned off.
        var item = new ObjectTreeRow
        {
            Theme = StaticResource<ControlTheme>("Pp.Theme.ObjectTreeRow.Design"),
            ShowVisibilityState = false
        };
        Grid.SetColumn(item, 1);
        Apply(item, ObjectTreeRow.KindIconSourceProperty, new DesignTextExtension("CadTreeIcon").ProvideValue(services));
        // The classes track the booleans so the row theme can style item, group and editing rows
        // differently.
        item.BindClass("item", new Binding("IsItem"), null!);
        item.BindClass("group", new Binding("IsGroup"), null!);
        item.BindClass("editing", new Binding("IsEditing"), null!);
        item.Bind(ObjectTreeRow.TitleProperty, new Binding("Title"));
        Apply(item, ObjectTreeRow.SubtitleProperty, new DesignTextExtension("CadTreeSubtitle").ProvideValue(services));
        Apply(item, PpToolTip.TipProperty, new DesignTextExtension("CadTreeSubtitle").ProvideValue(services));
        item.Bind(ObjectTreeRow.RoleProperty, new Binding("Role"));
        item.Bind(ObjectTreeRow.IsLockedProperty, new Binding("IsLocked"));
        item.Bind(ObjectTreeRow.IsHiddenProperty, new Binding("IsHidden"));
        item.DoubleTapped += CadItemRow_OnDoubleTapped;
        item.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        item.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // Reference-object styling applies only while ShowDetails is on at the list level.
        item.Bind(
            ObjectTreeRow.IsReferenceObjectProperty,
            AllOf(new Binding("IsReferenceObject"), SelectionListBinding("ShowDetails")));
        row.Children.Add(item);

        row.Children.Add(CreateTagBadge(services));

        // Hidden for groups. The empty Binding passes the whole entry as the command parameter,
        // unlike the edit and expand buttons, which pass Source.
        var visibilityButton = CreateIconButton();
        Grid.SetColumn(visibilityButton, 3);
        visibilityButton.Bind(Visual.IsVisibleProperty, new Binding("!IsGroup"));
        visibilityButton.Bind(Button.CommandProperty, SelectionListBinding("ToggleVisibilityCommand"));
        visibilityButton.Bind(Button.CommandParameterProperty, new Binding());
        Apply(visibilityButton, PpIconButton.AutomationNameProperty, new LocExtension("Design.Item.VisibilityToggle").ProvideValue(services));
        Apply(visibilityButton, PpToolTip.TipProperty, new LocExtension("Design.Item.VisibilityToggle").ProvideValue(services));
        // The id follows the row's own id. For example, an AutomationId of "Row1" gives
        // "Row1.Visibility".
        visibilityButton.Bind(
            AutomationProperties.AutomationIdProperty,
            new Binding("AutomationId") { StringFormat = "{0}.Visibility" });
        // The two icons share one cell and use opposite bindings, so exactly one shows. IsHidden
        // true shows the VisibilityOff icon.
        visibilityButton.Content = new Grid
        {
            Children =
            {
                CreateIcon("Pp.Icon.Action.Eye", new Binding("!IsHidden")),
                CreateIcon("Pp.Icon.Action.VisibilityOff", new Binding("IsHidden"))
            }
        };
        row.Children.Add(visibilityButton);

        // Only items get an edit button, and it sends Source to EditCommand. Its automation id is
        // a fixed string, so every edit button in the list shares it.
        var editButton = CreateIconButton();
        Grid.SetColumn(editButton, 4);
        editButton.Bind(Visual.IsVisibleProperty, new Binding("IsItem"));
        editButton.Bind(Button.CommandProperty, SelectionListBinding("EditCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding("Source"));
        Apply(editButton, PpToolTip.TipProperty, new LocExtension("Design.Item.Edit").ProvideValue(services));
        Apply(editButton, PpIconButton.AutomationNameProperty, new LocExtension("Design.Item.Edit").ProvideValue(services));
        AutomationProperties.SetAutomationId(editButton, "Design.Item.Edit");
        editButton.Content = CreateIcon("Pp.Icon.Action.Edit");
        row.Children.Add(editButton);

        return row;
    }

    /// <summary>
    /// All expander buttons share one fixed-width cell, and their visibility bindings decide which
    /// ones appear.
    /// </summary>
    private Control CreateExpanderHeader(IServiceProvider services)
    {
        var header = new Grid();
        BindResource(header, Layoutable.WidthProperty, "Pp.ControlHeight.XS");

        // The item expander goes through the list's command with Source, while the group expander
        // below uses a Click handler on the page. Both draw their chevrons from IsItemExpanded.
        var expandItem = CreateIconButton();
        expandItem.Bind(Visual.IsVisibleProperty, new Binding("IsItem"));
        expandItem.Bind(Button.CommandProperty, SelectionListBinding("ToggleItemExpandedCommand"));
        expandItem.Bind(Button.CommandParameterProperty, new Binding("Source"));
        Apply(expandItem, PpIconButton.AutomationNameProperty, new DesignTextExtension("CadTreeExpand").ProvideValue(services));
        expandItem.Bind(AutomationProperties.AutomationIdProperty, new Binding("ExpandAutomationId"));
        expandItem.Content = CreateChevronIcons("IsItemExpanded");
        header.Children.Add(expandItem);

        var expandGroup = CreateIconButton();
        expandGroup.Bind(Visual.IsVisibleProperty, new Binding("IsGroup"));
        expandGroup.Click += ToggleCadGroupExpandedButton_OnClick;
        Apply(expandGroup, PpIconButton.AutomationNameProperty, new DesignTextExtension("CadTreeExpand").ProvideValue(services));
        expandGroup.Bind(AutomationProperties.AutomationIdProperty, new Binding("ExpandAutomationId"));
        expandGroup.Content = CreateChevronIcons("IsItemExpanded");
        header.Children.Add(expandGroup);

        // The feature toggle passes Entry rather than Source to its command.
        var expandFeatures = CreateIconButton();
        expandFeatures.Bind(Button.CommandProperty, SelectionListBinding("ToggleFeaturesExpandedCommand"));
        expandFeatures.Bind(Button.CommandParameterProperty, new Binding("Entry"));
        Apply(expandFeatures, PpIconButton.AutomationNameProperty, new LocExtension("Feature.Title").ProvideValue(services));
        expandFeatures.Bind(AutomationProperties.AutomationIdProperty, new Binding("FeaturesAutomationId"));
        expandFeatures.Bind(
            Visual.IsVisibleProperty,
            AllOf(new Binding("HasFeatures"), SelectionListBinding("ShowDetails")));
        expandFeatures.Content = CreateChevronIcons("IsFeaturesExpanded");
        header.Children.Add(expandFeatures);

        // The !HasFeatures condition means an entry with features shows only the features toggle
        // here, so this header offers no Brep toggle for it.
        var expandBrep = CreateIconButton();
        expandBrep.Bind(Button.CommandProperty, SelectionListBinding("ToggleBrepExpandedCommand"));
        expandBrep.Bind(Button.CommandParameterProperty, new Binding("Entry"));
        Apply(expandBrep, PpIconButton.AutomationNameProperty, new LocExtension("Brep.Tree.Expand").ProvideValue(services));
        Apply(expandBrep, PpToolTip.TipProperty, new LocExtension("Brep.Tree.Expand").ProvideValue(services));
        expandBrep.Bind(AutomationProperties.AutomationIdProperty, new Binding("BrepAutomationId"));
        expandBrep.Bind(
            Visual.IsVisibleProperty,
            AllOf(new Binding("HasBrep"), new Binding("!HasFeatures"), SelectionListBinding("ShowDetails")));
        expandBrep.Content = CreateChevronIcons("IsBrepExpanded");
        header.Children.Add(expandBrep);

        return header;
    }

    /// <summary>
    /// Left to right the badges are warning, Brep, template and tag, each shown by its own flag.
    /// Hidden children take no room in a StackPanel.
    /// </summary>
    private Control CreateTagBadge(IServiceProvider services)
    {
        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badges, 2);
        BindResource(badges, StackPanel.SpacingProperty, "Pp.Space.2");

        var warning = CreateIcon("Pp.Icon.Feedback.Warning", new Binding("HasWarning"));
        BindResource(warning, SvgIcon.ForegroundProperty, "Pp.Brush.Warning.Base");
        warning.VerticalAlignment = VerticalAlignment.Center;
        Apply(warning, AutomationProperties.NameProperty, new LocExtension("Brep.Tree.Warning").ProvideValue(services));
        AutomationProperties.SetAutomationId(warning, "Design.BrepTree.Warning");
        badges.Children.Add(warning);

        // The visible text comes from "Brep.Tree.Badge" but the automation name from
        // "Brep.ExactObject", so assistive tools read different text than is shown.
        var brepBadge = new PpBadge
        {
            Theme = StaticResource<ControlTheme>("Pp.Theme.Badge.Default"),
            IsCompact = true,
            Tone = PpSemanticTone.Brand
        };
        Apply(brepBadge, ContentControl.ContentProperty, new LocExtension("Brep.Tree.Badge").ProvideValue(services));
        brepBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBrep"));
        Apply(brepBadge, AutomationProperties.NameProperty, new LocExtension("Brep.ExactObject").ProvideValue(services));
        AutomationProperties.SetAutomationId(brepBadge, "Design.BrepTree.Badge");
        badges.Children.Add(brepBadge);

        // The template badge is a Border with a TextBlock rather than a PpBadge. Its text and
        // automation name come from the same localization key.
        var templateBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = StaticResource<CornerRadius>("Pp.Radius.8")
        };
        templateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsTemplate"));
        BindResource(templateBadge, Decorator.PaddingProperty, "Pp.Thickness.BadgeCompact");
        BindResource(templateBadge, Border.BackgroundProperty, "Pp.Brush.Feature.Surface");
        Apply(templateBadge, AutomationProperties.NameProperty, new LocExtension("Design.Tree.TemplateBadge").ProvideValue(services));
        AutomationProperties.SetAutomationId(templateBadge, "Design.Tree.TemplateBadge");
        var templateText = new TextBlock
        {
            Theme = StaticResource<ControlTheme>("Pp.TextTheme.Caption"),
            FontWeight = StaticResource<FontWeight>("Pp.FontWeight.SemiBold")
        };
        Apply(templateText, TextBlock.TextProperty, new LocExtension("Design.Tree.TemplateBadge").ProvideValue(services));
        BindResource(templateText, TextBlock.ForegroundProperty, "Pp.Brush.Feature.Deep");
        templateBadge.Child = templateText;
        badges.Children.Add(templateBadge);

        // Content, automation name and visibility all come from the entry's Tag and HasTag.
        var tagBadge = new PpBadge
        {
            Theme = StaticResource<ControlTheme>("Pp.Theme.Badge.Default"),
            IsCompact = true,
            Tone = PpSemanticTone.Notice
        };
        tagBadge.Bind(ContentControl.ContentProperty, new Binding("Tag"));
        tagBadge.Bind(Visual.IsVisibleProperty, new Binding("HasTag"));
        tagBadge.Bind(AutomationProperties.NameProperty, new Binding("Tag"));
        AutomationProperties.SetAutomationId(tagBadge, "Design.Tree.ItemTag");
        badges.Children.Add(tagBadge);

        return badges;
    }

    /// <summary>
    /// Each call returns a new button with the shared default theme and the Inline24 size.
    /// </summary>
    private PpIconButton CreateIconButton() => new()
    {
        Theme = StaticResource<ControlTheme>("Pp.Theme.IconButton.Default"),
        Size = PpIconButtonSize.Inline24
    };

    /// <summary>
    /// The second icon uses the negated path. With "IsFeaturesExpanded", the down chevron shows
    /// when it is true and the right chevron binds to "!IsFeaturesExpanded".
    /// </summary>
    private static Grid CreateChevronIcons(string expandedPath) => new()
    {
        Children =
        {
            CreateIcon("Pp.Icon.Action.ChevronDown", new Binding(expandedPath)),
            CreateIcon("Pp.Icon.Action.ChevronRight", new Binding("!" + expandedPath))
        }
    };

    /// <summary>
    /// Width and height both come from the Pp.Icon.SM resource. Without a visibility binding the
    /// icon keeps its default visibility.
    /// </summary>
    private static PpIcon CreateIcon(string sourceKey, Binding? isVisible = null)
    {
        var icon = new PpIcon();
        BindResource(icon, SvgIcon.SourceProperty, sourceKey);
        BindResource(icon, Layoutable.WidthProperty, "Pp.Icon.SM");
        BindResource(icon, Layoutable.HeightProperty, "Pp.Icon.SM");
        if (isVisible is not null)
            icon.Bind(Visual.IsVisibleProperty, isVisible);
        return icon;
    }

    /// <summary>
    /// Walks up to the nearest PpSelectionList and reads from its DataContext.CadTree, so
    /// "ShowDetails" becomes "DataContext.CadTree.ShowDetails". Outside such a list these bindings
    /// find no source.
    /// </summary>
    private static Binding SelectionListBinding(string path) => new($"DataContext.CadTree.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PpSelectionList) }
    };

    /// <summary>
    /// The path resolves on the ListBoxItem container itself, and a leading "!" negates it as in
    /// "!IsSelected".
    /// </summary>
    private static Binding ListBoxItemBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
    };

    /// <summary>
    /// BoolConverters.And makes the result true only when every supplied binding yields true. Each
    /// call builds a new MultiBinding.
    /// </summary>
    private static MultiBinding AllOf(params Binding[] bindings)
    {
        var all = new MultiBinding { Converter = BoolConverters.And };
        foreach (var binding in bindings)
            all.Bindings.Add(binding);
        return all;
    }

    /// <summary>
    /// Looks the key up once, while the tree is being built, and returns default(T) when it is
    /// missing or of another type. For CornerRadius that default is a zero radius.
    /// </summary>
    private T? StaticResource<T>(string key) =>
        this.TryFindResource(key, out var value) && value is T typed ? typed : default;
}
