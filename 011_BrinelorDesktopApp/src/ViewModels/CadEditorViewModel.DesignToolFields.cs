/*
 * Holds the editor's design-tool state as private backing fields. The CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications for bindings. Option selections start from entries of the static option arrays, so
 * those arrays must hold enough entries when the view model is constructed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    [ObservableProperty]
    private CadTemplateInsertModeOption _selectedTemplateInsertModeOption = s_templateInsertModeOptions[0];

    [ObservableProperty]
    private CadBooleanOperationOption _selectedBooleanOperationOption = s_booleanOperationOptions[0];

    [ObservableProperty]
    private bool _isBooleanRunning;

    [ObservableProperty]
    private bool _isBooleanCancelling;

    [ObservableProperty]
    private double _booleanProgress;

    [ObservableProperty]
    private bool _alignToPrimary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupNameDirty))]
    private string _groupName = string.Empty;

    [ObservableProperty]
    private CadObjUnitOption _selectedObjUnitOption = s_objUnitOptions[0];

    /// <summary>
    /// Starts on the 1 mm entry rather than the first: the increment the CAD session itself starts
    /// with (CadEditor.SnapIncrement = 1).
    /// </summary>
    [ObservableProperty]
    private CadSnapIncrementOption _selectedSnapIncrementOption = s_snapIncrementOptions[1];

    [ObservableProperty]
    private CustomShapeSummary? _selectedCustomShape;

    [ObservableProperty]
    private bool _isDesignArchiveOpen;

    [ObservableProperty]
    private string _designArchiveText = "{}";

    [ObservableProperty]
    private DeskPlateItemCardViewModel? _deskPlateItemCard;

    [ObservableProperty]
    private bool _hasRecommendedPoseItems;

    [ObservableProperty]
    private bool _isSoloSelection;

    [ObservableProperty]
    private bool _isObjectTreeCollapsed;

    [ObservableProperty]
    private bool _isDesignDslOpen;

    /// <summary>
    /// Starts as "{}", the same text DesignArchiveText starts with, rather than an empty string.
    /// </summary>
    [ObservableProperty]
    private string _designDslText = "{}";

    [ObservableProperty]
    private string _designDslError = string.Empty;
}
