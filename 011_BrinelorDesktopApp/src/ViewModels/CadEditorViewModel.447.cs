using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each option selector starts on the first entry of its Defaults list, so that list must never
    /// be empty.
    /// </summary>
    [ObservableProperty]
    private CadTemplateInsertModeOption _selectedTemplateInsertModeOption = CadTemplateInsertModeOptions.Defaults[0];

    [ObservableProperty]
    private CadBooleanOperationOption _selectedBooleanOperationOption = CadBooleanOperationOptions.Defaults[0];

    [ObservableProperty]
    private bool _isBooleanRunning;

    [ObservableProperty]
    private bool _isBooleanCancelling;

    [ObservableProperty]
    private double _booleanProgress;

    /// <summary>
    /// Array counts start at zero, unlike the spacings, which default to 3.
    /// </summary>
    [ObservableProperty]
    private double _arrayCount;

    [ObservableProperty]
    private double _arraySpacing = 3d;

    [ObservableProperty]
    private double _arrayCountX;

    [ObservableProperty]
    private double _arrayCountY;

    [ObservableProperty]
    private double _arraySpacingX = 3d;

    [ObservableProperty]
    private double _arraySpacingY = 3d;

    [ObservableProperty]
    private double _arrayCenterX;

    [ObservableProperty]
    private double _arrayCenterY;

    [ObservableProperty]
    private double _arrayCenterZ;

    [ObservableProperty]
    private bool _alignToPrimary;

    /// <summary>
    /// Changing GroupName also raises change notification for IsGroupNameDirty, so bindings to the
    /// dirty flag refresh without a separate notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupNameDirty))]
    private string _groupName = string.Empty;

    [ObservableProperty]
    private double _svgExtrusionThickness = 3d;

    [ObservableProperty]
    private double _scribbleStrokeWidth = 2d;

    [ObservableProperty]
    private CadObjUnitOption _selectedObjUnitOption = CadObjUnitOptions.Defaults[0];

    /// <summary>
    /// Starts on the fourth default snap increment rather than the first; this throws at
    /// construction if CadSnapIncrementOptions.Defaults has fewer than four entries.
    /// </summary>
    [ObservableProperty]
    private CadSnapIncrementOption _selectedSnapIncrementOption = CadSnapIncrementOptions.Defaults[3];

    [ObservableProperty]
    private CustomShapeSummary? _selectedCustomShape;

    [ObservableProperty]
    private bool _isDesignArchiveOpen;

    /// <summary>
    /// Starts as an empty JSON object, so an unopened archive dialog shows valid JSON rather than
    /// blank text.
    /// </summary>
    [ObservableProperty]
    private string _designArchiveText = "{}";

    [ObservableProperty]
    private DeskPlateItemCardViewModel? _deskPlateItemCard;

    [ObservableProperty]
    private bool _useRecommendedPrintPose = true;

    [ObservableProperty]
    private bool _hasRecommendedPoseItems;

    /// <summary>
    /// Left null until assigned, although declared non-nullable.
    /// </summary>
    [ObservableProperty]
    private string _recommendedPoseSummary;

    [ObservableProperty]
    private string _cadOutputContextLabel;

    [ObservableProperty]
    private bool _isPartsObservation;

    [ObservableProperty]
    private bool _isSoloSelection;

    [ObservableProperty]
    private bool _isObjectTreeCollapsed;

    [ObservableProperty]
    private bool _isDesignDslOpen;

    [ObservableProperty]
    private string _designDslText = "{}";

    [ObservableProperty]
    private string _designDslError = string.Empty;
}
