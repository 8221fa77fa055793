/*
 * Gives the CAD editor view model its design-viewport presentation: the chip over the viewport,
 * the project or item summary panel, the library target title and the dimension toggle label. Each
 * of these is a computed property, so the overridden OnPropertyChanged decides which of them to
 * re-raise whenever a source property changes. Every extra notification goes through
 * base.OnPropertyChanged, which does not re-enter this override, so a re-raised name never
 * triggers a further round of notifications. The helper notifiers run first, and then the fixed
 * name lists below follow.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using Vector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// The tests run in priority order. An open settings panel wins and shows its own title,
    /// falling back to the item summary when TemplateSettings is null. Next comes the template
    /// preview, then a pending batch import, and only then the plain item summary.
    /// </summary>
    public string DesignLibraryTargetTitle => IsTemplateSettingsOpen
        ? TemplateSettings?.Title ?? ActiveDesignItemSummary
        : IsTemplatePreviewActive
        ? TemplateContextName
        : IsBatchImportPending
            ? ManualCommandName
            : ActiveDesignItemSummary;

    public bool IsAssemblyTimelineVisible => IsAssemblyEditor && AssemblyDisplaySection;

    /// <summary>
    /// Extends property-change handling for every property of the partial class. The incoming event
    /// is forwarded first, and each matching group below then adds notifications for the computed
    /// properties that read the changed value.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // These run for every change and filter by name themselves. The chip helper also refreshes
        // the design summary panel.
        NotifyEditLockPresentation(e);
        NotifyViewportChip(e);
        NotifyBrepLegend(e);
        if (e.PropertyName is nameof(CanModifyFormalDocument) or nameof(CanEditActiveDocument) or nameof(ObjectTreeItems))
        {
            // The tree visibility command's CanExecute depends on edit permission and the tree
            // items, so bindings must requery it when any of them changes.
            ToggleTreeVisibilityCommand.NotifyCanExecuteChanged();
        }

        if (e.PropertyName is nameof(GizmoMode) or nameof(AssemblyAction) or nameof(AssemblyDisplaySection)
            or nameof(HasAssemblyAnchorDraft) or nameof(HasAssemblyMatePreview) or nameof(SelectedAssemblyPart)
            or nameof(HasAssemblyStepDraft) or nameof(AssemblyUnassigned) or nameof(AssemblyIneligible)
            or nameof(AssemblyStepParametersOpen) or nameof(AssemblyTreeSummary)
            or nameof(AssemblyName) or nameof(AssemblyPurpose) or nameof(AssemblySteps) or nameof(CanEditAssemblyValues))
        {
            NotifyAssemblyPresentation();
        }

        if (e.PropertyName == nameof(SelectedArrayModeOption))
        {
            // Changing the array mode option changes what the array type, axis and linear flag
            // report, so all three are re-raised together.
            foreach (var name in new[]
            {
                nameof(SelectedDesignArrayType),
                nameof(SelectedDesignArrayAxis),
                nameof(IsDesignArrayLinear)
            })
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }

        if (e.PropertyName == nameof(ActiveDesignItemSummary))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(DesignArrayTypes)));
        if (e.PropertyName is nameof(IsMultiItemStlExport) or nameof(SelectedCadItemStlMode))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowSeparateStlDirectoryHint)));
        if (e.PropertyName == nameof(AssemblyValues))
            ObserveDesignAssemblyValues();

        if (e.PropertyName is nameof(AssemblyDisplaySection) or nameof(CanEditAssembly) or nameof(HasAssemblyInlineDraft)
            or nameof(HasAssemblyStepDraft) or nameof(CanEditAssemblyValues))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CanBeginDesignAssemblyStep)));
        if (e.PropertyName is nameof(CanArrangeSelection) or nameof(CanTransformDesignItemSelection)
            or nameof(IsDesignItemSelected) or nameof(CanEditSelection))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CanPlaceDesignContext)));
        if (e.PropertyName == nameof(AssemblySteps))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasDesignAssemblySteps)));

        if (e.PropertyName is
            nameof(SelectionCount) or
            nameof(CanApplyBoolean) or
            nameof(IsDesignItemSelected) or
            nameof(IsBatchImportPending) or
            nameof(ActiveDesignItemSummary) or
            nameof(IsEditingAssemblySource) or
            nameof(IsTemplatePreviewActive) or
            nameof(CanEditTemplateInstance) or
            nameof(IsTemplateSettingsOpen) or
            nameof(IsAssemblyEditor) or
            nameof(IsFeatureEditorOpen) or
            nameof(IsNativeDraftActive) or
            nameof(IsScribbleInteractionMode) or
            nameof(TemplatePreviewBannerText) or
            nameof(HasNativeViewportCommand) or
            nameof(DesignItemPurposeSummary))
        {
            // This one trigger list feeds fifteen derived presentation properties. Any new input
            // to those getters must be added to the trigger list, or the view will show stale
            // values.
            foreach (var name in new[]
            {
                nameof(DesignContextKind),
                nameof(DesignContextTone),
                nameof(DesignScopeHint),
                nameof(DesignScopeHelp),
                nameof(HasDesignScopeHint),
                nameof(DesignItemContentSummary),
                nameof(DesignTreeSummary),
                nameof(HasDesignCandidatePreview),
                nameof(IsDesignEmpty),
                nameof(IsDesignStartVisible),
                nameof(DesignSelectionHint),
                nameof(DesignDrawingHint),
                nameof(IsDesignQuickBarVisible),
                nameof(IsDesignViewportBarVisible),
                nameof(BooleanUnavailableReason)
            })
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }

        if (e.PropertyName is nameof(IsAssemblyEditor) or nameof(AssemblyDisplaySection))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsAssemblyTimelineVisible)));

        // The pattern binds tighter than &&, so the panel closes only when one of these three
        // names changed and, afterwards, a command card or feature editor is open or the editor is
        // no longer professional.
        if (e.PropertyName is nameof(IsNativeCommandCardOpen) or nameof(IsFeatureEditorOpen) or nameof(IsProfessionalEditor)
            && (IsNativeCommandCardOpen || IsFeatureEditorOpen || !IsProfessionalEditor))
            IsBooleanPanelOpen = false;

        if (e.PropertyName is
            nameof(ActiveDesignItemSummary) or
            nameof(IsTemplatePreviewActive) or
            nameof(DesignItemName) or
            nameof(IsDesignItemSelected) or
            nameof(SelectedAssemblyPart) or
            nameof(IsBatchImportPending) or
            nameof(IsSingleDesignItemSelected) or
            nameof(IsSingleSelection) or
            nameof(ObjectName) or
            nameof(IsAssemblyEditor) or
            nameof(AssemblySelectionHint) or
            nameof(IsTemplateSettingsOpen) or
            nameof(TemplateContextName))
        {
            // These four are raised as a group because each one reads the same selection, template
            // and assembly state.
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(DesignContextTitle)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasActiveDesignItemContext)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(DesignLibraryTargetTitle)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(DesignActiveItemName)));
        }
    }

    /// <summary>
    /// The layer-style chip applies only in ordinary design editing, meaning none of the six
    /// special modes listed here is active.
    /// </summary>
    private bool UsesLayerViewportChip =>
        !IsAssemblyEditor && !IsTemplateSettingsOpen && !IsTemplatePreviewActive &&
        !IsBatchImportPending && !IsScribbleInteractionMode && !IsEditingAssemblySource;

    public bool IsViewportChipEmphasized => UsesLayerViewportChip && HasActiveDesignItemContext;

    public string DesignViewportChipText
    {
        get
        {
            // In any special mode the chip simply mirrors the scope hint computed for that mode.
            if (!UsesLayerViewportChip) return DesignScopeHint;
            if (!HasActiveDesignItemContext)
            {
                // With no inner-edit context, an empty selection shows the no-selection text, and
                // a non-item selection shows the scope hint. With items selected, the text depends
                // on the count. For example, two selected items with no active context give the
                // WholeItems text formatted with 2.
                if (!IsDesignItemSelected) return IsSelectionEmpty ? CadTexts["Design.Chip.NoSelection"] : DesignScopeHint;
                return IsSingleDesignItemSelected
                    ? CadTexts.Format("Design.Chip.WholeItem", DesignItemName)
                    : CadTexts.Format("Design.Chip.WholeItems", _selectedDesignItemIds.Length);
            }
            // Reached only when an item's inner content is being edited, so the text names that
            // item.
            return CadTexts.Format("Design.Chip.InnerEdit", DesignActiveItemName);
        }
    }

    /// <summary>
    /// The hint appears only in the whole-item selection case. In every other case it is empty,
    /// which makes HasDesignViewportChipHint false.
    /// </summary>
    public string DesignViewportChipHint => UsesLayerViewportChip && IsDesignItemSelected && !HasActiveDesignItemContext
        ? CadTexts["Design.Chip.WholeItemHint"] : string.Empty;

    /// <summary>
    /// An empty design hides the chip even when the chip text is non-empty.
    /// </summary>
    public bool HasDesignViewportChip => !IsDesignEmpty && !string.IsNullOrWhiteSpace(DesignViewportChipText);
    public bool HasDesignViewportChipHint => HasDesignViewportChip && !string.IsNullOrWhiteSpace(DesignViewportChipHint);

    public string DesignSummaryTitle => HasActiveDesignItemContext
        ? CadTexts.Format("Design.Summary.Editing", DesignActiveItemName)
        : CadTexts["Design.Summary.Project"];

    public IReadOnlyList<CadSummaryRow> DesignSummaryRows
    {
        get
        {
            // Inner-edit mode shows counts for the active item only. Otherwise the whole-project
            // rows are shown.
            var document = _session.Document;
            if (HasActiveDesignItemContext && document.ActiveItemId is { } itemId)
            {
                // Object ids are collected into a set, and a group counts when any of its members
                // is in that set. For example, if the item owns objects a and b, a group {b, c} is
                // counted while a group {c} is not.
                var itemObjects = document.Objects.Where(item => item.ItemId == itemId).Select(item => item.Id).ToHashSet();
                var itemGroups = document.Groups.Count(group => group.MemberObjectIds.Any(itemObjects.Contains));
                return
                [
                    new CadSummaryRow(
                        CadTexts["Design.Summary.Objects"],
                        CadTexts.Format("Design.Summary.Count", itemObjects.Count),
                        "Design.Summary.ItemObjects"),
                    new CadSummaryRow(
                        CadTexts["Design.Summary.Groups"],
                        CadTexts.Format("Design.Summary.Count", itemGroups),
                        "Design.Summary.ItemGroups")
                ];
            }

            // An item counts as printed only when its purpose is Printed and at least one document
            // object belongs to it, so printed items with no objects are left out.
            var printedItems = _session.Items.Count(item =>
                item.Purpose == CadPartPurpose.Printed &&
                document.Objects.Any(value => value.ItemId == item.Id));
            return
            [
                new CadSummaryRow(
                    CadTexts["Design.Summary.Items"],
                    CadTexts.Format("Design.Summary.Count", _session.Items.Count),
                    "Design.Summary.Items"),
                new CadSummaryRow(
                    CadTexts["Design.Summary.Objects"],
                    CadTexts.Format("Design.Summary.Count", document.Objects.Count),
                    "Design.Summary.Objects"),
                new CadSummaryRow(
                    CadTexts["Design.Summary.Printed"],
                    CadTexts.Format("Design.Summary.Count", printedItems),
                    "Design.Summary.Printed"),
                new CadSummaryRow(
                    CadTexts["Design.Summary.File"],
                    CadTexts[IsDirty ? "Design.Summary.Unsaved" : "Design.Summary.Saved"],
                    "Design.Summary.File"),
                new CadSummaryRow(
                    CadTexts["Design.Summary.Mode"],
                    SelectedEditorMode?.Label ?? string.Empty,
                    "Design.Summary.Mode")
            ];
        }
    }

    /// <summary>
    /// The summary panel replaces selection-specific UI, so it shows only with nothing selected, no
    /// design item selected and outside the assembly editor.
    /// </summary>
    public bool IsDesignSummaryVisible => IsSelectionEmpty && !IsDesignItemSelected && !IsAssemblyEditor;

    private void NotifyViewportChip(PropertyChangedEventArgs e)
    {
        // The summary rows are rebuilt from the session on every read, so they are re-raised
        // whenever the tree, the dirty flag, the mode or the selection changes.
        if (e.PropertyName is nameof(ObjectTreeItems) or nameof(IsDirty) or nameof(SelectedEditorMode) or
            nameof(IsSelectionEmpty) or nameof(HasActiveDesignItemContext) or nameof(IsDesignItemSelected) or
            nameof(ActiveDesignItemSummary) or nameof(SelectionCount))
        {
            foreach (var name in new[] { nameof(DesignSummaryTitle), nameof(DesignSummaryRows), nameof(IsDesignSummaryVisible) })
                base.OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        // Any property name not listed in s_viewportChipDependencies ends the method here, leaving
        // the five chip properties un-notified.
        if (Array.IndexOf(s_viewportChipDependencies, e.PropertyName) < 0) return;
        foreach (var name in new[] { nameof(IsViewportChipEmphasized), nameof(DesignViewportChipText),
            nameof(DesignViewportChipHint), nameof(HasDesignViewportChip), nameof(HasDesignViewportChipHint) })
            base.OnPropertyChanged(new PropertyChangedEventArgs(name));
    }

    public IReadOnlyList<ViewportDimensionGroupOption> DimensionGroupOptions => _dimensionGroupOptions;

    /// <summary>
    /// True only while ActiveDimensionProvider returns an object, and it is evaluated again on
    /// every read.
    /// </summary>
    public bool HasDimensionTarget => ActiveDimensionProvider() != null;

    /// <summary>
    /// The label prefers the live dimensions' group title, then the selected group's label, and
    /// finally an empty string, so the format call always receives a value.
    /// </summary>
    public string DimensionToggleText =>
        ShowViewportDimensions
            ? CadTexts.Format("Template.Dim.Toggle", ViewportDimensions?.GroupTitle ?? SelectedDimensionGroup?.Label ?? "")
            : CadTexts["Template.Dim.ToggleOff"];
}
