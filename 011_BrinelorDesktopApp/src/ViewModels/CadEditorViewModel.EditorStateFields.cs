/*
 * Declares only private fields, with no logic. Each field starts at its default (null, zero or
 * false) and keeps that value until members in other partial files write it.
 */
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

// Editor state read and written across the numbered partial files: item gestures and world
// bounds, inspector synchronization, numeric transform preview, item pose fields and caches.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Null until set. Otherwise it holds a project id paired with a revision number.
    /// </summary>
    private (Guid ProjectId, long Revision)? _modeChoiceBaseline;
    private Dictionary<Guid, CadRigidPose>? _itemGesturePoses;
    private CadVector3 _itemGesturePivot;
    private string? _itemWorldBoundsKey;
    private Brinelor.Desktop.Cad.DesktopItemBounds? _itemWorldBounds;
    private CancellationTokenSource? _itemWorldBoundsCancellation;
    private bool _suppressInspectorDirtyTracking;
    private Guid? _inspectorSelectionObjectId;
    private bool _printPoseUpdating;
    private IReadOnlyList<CadPrintPoseOption>? _printPoseOptions;
    private CadDocument? _numericPreviewDocument;
    private ModelWorkspaceSnapshot? _numericPreviewBaseline;
    private ModelWorkspaceSnapshot? _numericPreviewLast;
    private (Guid, object, string)? _operationsPanelKey;
    /// <summary>
    /// Six separate doubles rather than a vector or pose value.
    /// </summary>
    private double _designItemX, _designItemY, _designItemZ, _designItemRotateX, _designItemRotateY, _designItemRotateZ;
    private string? _designItemPoseDraftKey;
    private IReadOnlyList<Brinelor.Desktop.App.Controls.PpTabItem>? _designItemPurposeOptions;
    private string? _nameplateShape;
    private (double, double) _nameplateGeneralSize;
    private long _penFontRequestSeed;
}
