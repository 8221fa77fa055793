using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using TorviNia.Brep;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using TorviNia.Core.Math;
using TorviNia.Core.Scene;
using TorviNia.Geometry;
using TorviNia.HostContracts.Parameters;
using TorviNia.Importing;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Importing.Features;
using TorviNia.Importing.Features.Analysis;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each command is created on first read and cached in the property's backing field, so
    /// bindings and NotifyCanExecuteChanged calls always target the same instance. The predicate is
    /// only evaluated when CanExecute is queried, so a change to CanInspectBrepEngineering reaches
    /// the UI only after this command raises NotifyCanExecuteChanged.
    /// </summary>
    public IAsyncRelayCommand InspectBrepEngineeringCommand => field ??= new AsyncRelayCommand(
        InspectBrepEngineeringAsync,
        () => CanInspectBrepEngineering);

    /// <summary>
    /// The face fillet and full round share CanCreateBrepFaceRound, so a change to that flag must
    /// notify both commands.
    /// </summary>
    public IAsyncRelayCommand CreateBrepFaceFilletCommand => field ??= new AsyncRelayCommand(
        CreateBrepFaceFilletAsync,
        () => CanCreateBrepFaceRound);

    public IAsyncRelayCommand CreateBrepFullRoundCommand => field ??= new AsyncRelayCommand(
        CreateBrepFullRoundAsync,
        () => CanCreateBrepFaceRound);

    public IAsyncRelayCommand CreateBrepCornerSetbackCommand => field ??= new AsyncRelayCommand(
        CreateBrepCornerSetbackAsync,
        () => CanCreateBrepCornerSetback);

    /// <summary>
    /// The preview and apply commands share CanUseFilletControls. Preview runs synchronously, while
    /// apply is async and, by default, reports itself disabled while a run is still in progress.
    /// </summary>
    public IRelayCommand PreviewBrepFilletCommand => field ??= new RelayCommand(
        PreviewBrepFillet,
        () => CanUseFilletControls);

    public IAsyncRelayCommand ApplyBrepFilletControlCommand => field ??= new AsyncRelayCommand(
        ApplyBrepFilletControlAsync,
        () => CanUseFilletControls);

    public IAsyncRelayCommand PreviewBrepLocalTrimCommand => field ??= new AsyncRelayCommand(
        PreviewBrepLocalTrimAsync,
        () => CanPreviewBrepLocalTrim);

    public IRelayCommand ConfirmBrepLocalTrimCommand => field ??= new RelayCommand(
        ConfirmBrepLocalTrim,
        () => CanConfirmBrepLocalTrim);

    /// <summary>
    /// With no predicate, cancel stays enabled at all times, so CancelBrepLocalTrim runs even when
    /// no trim preview exists.
    /// </summary>
    public IRelayCommand CancelBrepLocalTrimCommand => field ??= new RelayCommand(CancelBrepLocalTrim);

    /// <summary>
    /// Unlike the property-backed lambdas above, this passes a method group, so
    /// CanRefitBrepSpatialGuides is called again on every CanExecute query.
    /// </summary>
    public IRelayCommand RefitBrepSpatialGuidesCommand => field ??= new RelayCommand(
        RefitBrepSpatialGuides,
        CanRefitBrepSpatialGuides);

    public IRelayCommand CopyBrepLoftSectionCommand => field ??= new RelayCommand(
        CopyBrepLoftSection,
        CanCopyLoftSection);

    public IRelayCommand RemoveBrepLoftSectionCommand => field ??= new RelayCommand(
        RemoveBrepLoftSection,
        CanRemoveLoftSection);

    public IRelayCommand ReverseBrepLoftSectionsCommand => field ??= new RelayCommand(
        ReverseBrepLoftSections,
        CanEditLoftSections);

    /// <summary>
    /// The predicate receives the same string command parameter as SetBrepPathFrame, so the enabled
    /// state can differ per frame option bound in the view.
    /// </summary>
    public IRelayCommand<string> SetBrepPathFrameCommand => field ??= new RelayCommand<string>(
        SetBrepPathFrame,
        CanSetBrepPathFrame);

    /// <summary>
    /// Setting the translation and reversing the pattern share CanEditPattern, so both must be
    /// notified when it changes.
    /// </summary>
    public IRelayCommand SetBrepPatternTranslationCommand => field ??= new RelayCommand(
        SetBrepPatternTranslation,
        CanEditPattern);

    public IRelayCommand ReverseBrepPatternCommand => field ??= new RelayCommand(
        ReverseBrepPattern,
        CanEditPattern);

    public IRelayCommand CopyBrepPatternMemberCommand => field ??= new RelayCommand(
        CopyBrepPatternMember,
        CanCopyPatternMember);

    public IRelayCommand RemoveBrepPatternMemberCommand => field ??= new RelayCommand(
        RemoveBrepPatternMember,
        CanRemovePatternMember);

    /// <summary>
    /// The row to remove comes from the command parameter. There is no predicate, so
    /// RemoveBrepFaceSelection runs even when the parameter is null.
    /// </summary>
    public IRelayCommand<BrepSelectedFaceRow> RemoveBrepFaceSelectionCommand => field ??= new RelayCommand<BrepSelectedFaceRow>(RemoveBrepFaceSelection);

    public IRelayCommand ClearBrepFaceSelectionCommand => field ??= new RelayCommand(ClearBrepFaceSelection);

    public IRelayCommand DiscardBrepParameterInputCommand => field ??= new RelayCommand(DiscardBrepParameterInput);

    public IAsyncRelayCommand StartBrepRebindingCommand => field ??= new AsyncRelayCommand(
        StartBrepRebindingAsync,
        () => CanStartBrepRebinding);

    public IAsyncRelayCommand PreviewBrepRebindingCommand => field ??= new AsyncRelayCommand(
        PreviewBrepRebindingAsync,
        () => CanPreviewBrepRebinding);

    public IRelayCommand ConfirmBrepRebindingCommand => field ??= new RelayCommand(
        ConfirmBrepRebinding,
        () => CanConfirmBrepRebinding);

    public IRelayCommand CancelBrepRebindingCommand => field ??= new RelayCommand(CancelBrepRebinding);

    public IRelayCommand DiscardBrepSketchInputCommand => field ??= new RelayCommand(DiscardBrepSketchInput);

    public IRelayCommand AddBrepSketchConstraintCommand => field ??= new RelayCommand(
        AddBrepSketchConstraint,
        CanAddBrepSketchConstraint);

    public IRelayCommand RemoveBrepSketchConstraintCommand => field ??= new RelayCommand(
        RemoveBrepSketchConstraint,
        CanRemoveBrepSketchConstraint);

    /// <summary>
    /// Fillet and chamfer insertion share CanInsertBrepSketchCorner, so both must be refreshed
    /// together.
    /// </summary>
    public IAsyncRelayCommand InsertBrepSketchFilletCommand => field ??= new AsyncRelayCommand(
        InsertBrepSketchFilletAsync,
        () => CanInsertBrepSketchCorner);

    public IAsyncRelayCommand InsertBrepSketchChamferCommand => field ??= new AsyncRelayCommand(
        InsertBrepSketchChamferAsync,
        () => CanInsertBrepSketchCorner);

    public IRelayCommand ConvertBrepTwoSidedCommand => field ??= new RelayCommand(
        ConvertBrepTwoSided,
        CanConvertTwoSided);

    public IRelayCommand AddBrepSewInputCommand => field ??= new RelayCommand(
        AddBrepSewInput,
        CanAddSewInput);

    public IRelayCommand RemoveBrepSewInputCommand => field ??= new RelayCommand(
        RemoveBrepSewInput,
        CanRemoveSewInput);

    /// <summary>
    /// The string parameter reaches both CanMoveSewInput and MoveBrepSewInput, so each direction
    /// bound in the view gets its own enabled state.
    /// </summary>
    public IRelayCommand<string> MoveBrepSewInputCommand => field ??= new RelayCommand<string>(
        MoveBrepSewInput,
        CanMoveSewInput);

    public IAsyncRelayCommand QueryBrepSurfaceDiagnosticCommand => field ??= new AsyncRelayCommand(
        QueryBrepSurfaceDiagnosticAsync,
        () => CanQueryBrepSurfaceDiagnostic);

    public IRelayCommand ClearBrepSurfaceDiagnosticCommand => field ??= new RelayCommand(
        ClearBrepSurfaceDiagnostic,
        () => CanClearBrepSurfaceDiagnostic);

    public IAsyncRelayCommand UpdateBrepToolPreviewCommand => field ??= new AsyncRelayCommand(
        UpdateBrepToolPreviewAsync,
        () => CanUpdateBrepToolPreview);

    /// <summary>
    /// Routing and opening tools have no predicate. Each call starts its own run, and the default
    /// async behaviour keeps a command disabled until its previous run completes.
    /// </summary>
    public IAsyncRelayCommand<string> RouteToolCommand => field ??= new AsyncRelayCommand<string>(RouteToolAsync);

    public IAsyncRelayCommand<string> OpenBrepToolCommand => field ??= new AsyncRelayCommand<string>(OpenBrepToolAsync);

    public IAsyncRelayCommand ApplyBrepToolCommand => field ??= new AsyncRelayCommand(
        ApplyBrepToolAsync,
        CanApplyBrepTool);

    public IRelayCommand CancelBrepToolCommand => field ??= new RelayCommand(CancelBrepTool);

    public IRelayCommand<BrepSelectedEdgeRow> RemoveBrepEdgeSelectionCommand => field ??= new RelayCommand<BrepSelectedEdgeRow>(RemoveBrepEdgeSelection);

    /// <summary>
    /// This depends on HasBrepSelectedEdges, so the command must be notified whenever the edge
    /// selection becomes empty or non-empty.
    /// </summary>
    public IRelayCommand ClearBrepEdgeSelectionCommand => field ??= new RelayCommand(
        ClearBrepEdgeSelection,
        () => HasBrepSelectedEdges);

    /// <summary>
    /// The Guid arrives as the command parameter from the tree row. There is no predicate, so every
    /// toggle request reaches ToggleBrepTreeObject.
    /// </summary>
    public IRelayCommand<Guid> ToggleBrepTreeObjectCommand => field ??= new RelayCommand<Guid>(ToggleBrepTreeObject);

    public IAsyncRelayCommand<CadBrepTreeNode> EditBrepTreeNodeCommand => field ??= new AsyncRelayCommand<CadBrepTreeNode>(EditBrepTreeNodeAsync);

    public IAsyncRelayCommand<CadBrepTreeNode> RebindBrepTreeNodeCommand => field ??= new AsyncRelayCommand<CadBrepTreeNode>(RebindBrepTreeNodeAsync);

    public IAsyncRelayCommand CreateBrepVariableFilletCommand => field ??= new AsyncRelayCommand(
        CreateBrepVariableFilletAsync,
        () => CanCreateBrepVariableFillet);

    public IAsyncRelayCommand InsertBrepVariableStationCommand => field ??= new AsyncRelayCommand(
        InsertBrepVariableStationAsync,
        () => CanInsertBrepVariableStation);
}
