/*
 * Pushes a newly chosen language through the CAD editor view model and turns CAD exceptions into
 * localized display messages. RefreshLocalizedText stores the new text service and rebuilds object
 * tree items whose text comes from resource keys. It then refreshes the open template settings
 * panel, which it identifies by reference against the view model's panel fields, and raises change
 * notifications so bound views re-read their text. Graphic option geometry is captured before the
 * panel refresh and put back afterwards. GetCadFailureDetail checks an exception against a fixed
 * order of codes, types and messages and returns a resource-keyed DesktopDisplayMessage, and
 * GetGeometryFailureMessage handles the geometry failure codes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds every language-dependent piece of editor state from the given service. Stored
    /// translations are replaced in place: tree items, option labels, panel titles and tab text.
    /// Computed properties only get a notification. The work is synchronous and follows a fixed
    /// order, because several later steps read state that earlier steps have just rebuilt. It
    /// throws ArgumentNullException on a null service before anything is changed.
    /// </summary>
    public void RefreshLocalizedText(IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // The service is stored before any notification or refresh helper runs, so everything that
        // follows runs with the new service already in place.
        _cadTexts = texts;
        OnPropertyChanged(nameof(SoloButtonText));
        OnPropertyChanged(nameof(SoloSelectionText));
        OnPropertyChanged(nameof(TemplateAccentToggleText));
        // The loop goes by index rather than foreach because it writes replacement items back into
        // ObjectTreeItems while it walks the collection.
        for (var index = 0; index < ObjectTreeItems.Count; index++)
        {
            var item = ObjectTreeItems[index];
            // Only items that carry a resource key get a new tag. Items without one keep the tag
            // text they already had.
            if (item.ItemTagResourceKey is { } key) item = item with { ItemTag = texts[key] };
            // A suite header is re-translated only when the item already shows a header, has an
            // ItemId, and has a registered text factory in _suiteHeaderTexts. If any of these is
            // missing, the old header text stays.
            if (item.SuiteHeader is not null && item.ItemId is { } headerId
                && _suiteHeaderTexts.TryGetValue(headerId, out var headerText))
                item = item with { SuiteHeader = headerText() };
            // Exact objects get their BrepNodes rebuilt from the object id, so the node list is
            // produced again under the new texts.
            if (item.IsExactObject && item.ObjectId is { } objectId)
                item = item with { BrepNodes = BuildBrepTreeNodes(objectId) };
            // Each `with` above makes a new record, so a reference change means something was
            // applied. Unchanged items are not reassigned, which avoids needless element
            // replacement in the collection.
            if (!ReferenceEquals(item, ObjectTreeItems[index])) ObjectTreeItems[index] = item;
        }
        foreach (var tools in _doorTools.Values) tools.RefreshLocalizedPresentation();
        if (_libraryPatternTools is { } libraryTools)
        {
            libraryTools.RefreshLocalizedPresentation();
            libraryTools.Caption = texts["Design.Library.PatternCaption"];
            // The pattern options array is rebuilt with each label taken from
            // TemplatePatternText.Label for its Id. All other option data is carried over, and the
            // new array is announced through LibraryPatternOptions.
            _libraryPatternOptions = [.. _libraryPatternOptions.Select(option => option with
            {
                Label = TemplatePatternText.Label(option.Id)
            })];
            OnPropertyChanged(nameof(LibraryPatternOptions));
        }
        // The settings object does its own generic localization first, and the template-specific
        // titles and panel refreshes below are applied on top of it.
        TemplateSettings?.RefreshLocalizedPresentation();
        if (TemplateSettings is { } settings)
        {
            // Snapshots the current Geometry and BandGeometry of every graphic option before any
            // panel refresh, keyed by field key and then AutomationId. AutomationIds must be
            // distinct within one field, since ToDictionary throws on duplicate keys.
            var fallbackGraphics = settings.Fields
                .Where(pair => pair.Value.IsGraphic)
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.GraphicOptions.ToDictionary(
                        option => option.AutomationId,
                        option => (option.Geometry, option.BandGeometry)));
            // The finish button reads the complete-edit text once the template has been applied,
            // and the apply-end text before that.
            settings.FinishLabel = CadTexts[settings.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            // The panel is identified by reference identity against each stored panel field, so at
            // most one branch runs. If the settings object matches none of them, only the finish
            // label and the graphic restore below take effect.
            if (ReferenceEquals(settings, _nameplatePanel))
            {
                settings.Title = CadTexts["Nameplate.Ui.Title"];
                RefreshNameplatePatternBlocks();
            }
            else if (ReferenceEquals(settings, _deskPanel))
            {
                // The desk panel's title depends on its current "use" value. Exactly "qr" gives
                // the QR stand title, and any other value gives the desk plate title.
                settings.Title = CadTexts[DeskValue("use") == "qr" ? "Template.Title.QrStand" : "Template.Title.DeskPlate"];
                RefreshDeskPlatePanel();
            }
            else if (ReferenceEquals(settings, _doorPanel))
            {
                settings.Title = CadTexts["Template.Title.DoorSign"];
                RefreshDoorSignPanel();
            }
            else if (ReferenceEquals(settings, _labelPanel))
            {
                settings.Title = CadTexts["Template.Title.StorageLabel"];
                RefreshStorageLabelPanel();
            }
            else if (ReferenceEquals(settings, _boxPanel))
            {
                settings.Title = CadTexts["Template.Title.StorageBox"];
                RefreshStorageBoxPanel();
            }
            else if (ReferenceEquals(settings, _trayPanel))
            {
                settings.Title = CadTexts["Template.Title.DeskTray"];
                RefreshDeskTrayPanel();
            }
            else if (ReferenceEquals(settings, _penPanel))
            {
                settings.Title = CadTexts["Template.Title.PenHolder"];
                RefreshPenHolderPanel();
            }
            else if (ReferenceEquals(settings, _lidPanel))
            {
                settings.Title = CadTexts["Template.Title.LiddedBox"];
                // In this branch and the branches like it, the choice lists are filled before the
                // panel refresh and any eligibility update, so those later calls see the freshly
                // filled lists.
                FillLiddedBoxChoices(settings);
                RefreshLiddedBoxPanel();
            }
            else if (ReferenceEquals(settings, _standPanel))
            {
                settings.Title = CadTexts["Template.Title.DeviceStand"];
                FillDeviceStandChoices(settings);
                RefreshDeviceStandPanel();
            }
            else if (ReferenceEquals(settings, _clipPanel))
            {
                settings.Title = CadTexts["Template.Title.CableOrganizer"];
                RefreshCableOrganizerPanel();
                UpdateCableOrganizerEligibility();
            }
            else if (ReferenceEquals(settings, _windPanel))
            {
                settings.Title = CadTexts["Template.Title.CableWinder"];
                FillCableWinderStyleChoices(settings);
                RefreshCableWinderPanel();
                UpdateCableWinderEligibility();
            }
            else if (ReferenceEquals(settings, _hphPanel))
            {
                settings.Title = CadTexts["Template.Title.HeadphoneStand"];
                FillHeadphoneStandStyleChoices(settings);
                RefreshHeadphoneStandPanel();
                UpdateHeadphoneStandEligibility();
            }
            else if (ReferenceEquals(settings, _sdhPanel))
            {
                settings.Title = CadTexts["Template.Title.SoapDish"];
                FillSoapDishStyleChoices(settings);
                RefreshSoapDishPanel();
                UpdateSoapDishEligibility();
            }
            else if (ReferenceEquals(settings, _srkPanel))
            {
                settings.Title = CadTexts["Template.Title.SpongeRack"];
                FillSpongeRackStyleChoices(settings);
                // Sponge and toothbrush racks also have their group labels refreshed. This happens
                // between filling the style choices and the panel refresh.
                RefreshSpongeRackGroupLabels(settings);
                RefreshSpongeRackPanel();
                UpdateSpongeRackEligibility();
            }
            else if (ReferenceEquals(settings, _tbrPanel))
            {
                settings.Title = CadTexts["Template.Title.ToothbrushRack"];
                FillToothbrushRackStyleChoices(settings);
                RefreshToothbrushRackGroupLabels(settings);
                RefreshToothbrushRackPanel();
                UpdateToothbrushRackEligibility();
            }
            else if (ReferenceEquals(settings, _bgcPanel))
            {
                settings.Title = CadTexts["Template.Title.BagClip"];
                FillBagClipStyleChoices(settings);
                RefreshBagClipPanel();
                UpdateBagClipEligibility();
            }
            else if (ReferenceEquals(settings, _lhkPanel))
            {
                settings.Title = CadTexts["Template.Title.LightHook"];
                FillLightHookStyleChoices(settings);
                RefreshLightHookPanel();
                UpdateLightHookEligibility();
            }
            else if (ReferenceEquals(settings, _kplPanel))
            {
                settings.Title = CadTexts["Template.Title.KnobPull"];
                FillKnobPullStyleChoices(settings);
                RefreshKnobPullPanel();
                UpdateKnobPullEligibility();
            }
            else if (ReferenceEquals(settings, _tcapPanel))
            {
                settings.Title = CadTexts["Template.Title.TubeCap"];
                FillTubeCapStyleChoices(settings);
                RefreshTubeCapPanel();
                UpdateTubeCapEligibility();
            }
            else if (ReferenceEquals(settings, _shwPanel))
            {
                settings.Title = CadTexts["Template.Title.ShimWedge"];
                FillShimWedgeStyleChoices(settings);
                RefreshShimWedgePanel();
                UpdateShimWedgeEligibility();
            }
            else if (ReferenceEquals(settings, _pltPanel))
            {
                settings.Title = CadTexts["Template.Title.PlantLabel"];
                FillPlantLabelStyleChoices(settings);
                RefreshPlantLabelPanel();
                UpdatePlantLabelEligibility();
            }
            else if (ReferenceEquals(settings, _plnPanel))
            {
                settings.Title = CadTexts["Template.Title.Planter"];
                FillPlanterStyleChoices(settings);
                RefreshPlanterPanel();
                UpdatePlanterEligibility();
            }
            else if (ReferenceEquals(settings, _pclPanel))
            {
                settings.Title = CadTexts["Template.Title.PlantClip"];
                FillPlantClipStyleChoices(settings);
                RefreshPlantClipPanel();
                UpdatePlantClipEligibility();
            }
            else if (ReferenceEquals(settings, _ffgPanel))
            {
                settings.Title = CadTexts["Template.Title.FlowerFrog"];
                // The branches from here on call RefreshResolution on the settings object before
                // their panel refresh, rather than filling choice lists.
                settings.RefreshResolution();
                RefreshFlowerFrogPanel();
                UpdateFlowerFrogEligibility();
            }
            else if (ReferenceEquals(settings, _pfrPanel))
            {
                settings.Title = CadTexts["Template.Title.PictureFrame"];
                settings.RefreshResolution();
                RefreshPictureFramePanel();
                UpdatePictureFrameEligibility();
            }
            else if (ReferenceEquals(settings, _hpdPanel))
            {
                settings.Title = CadTexts["Template.Title.HolidayPendant"];
                settings.RefreshResolution();
                RefreshHolidayPendantPanel();
                UpdateHolidayPendantEligibility();
            }
            else if (ReferenceEquals(settings, _pcoPanel))
            {
                settings.Title = CadTexts["Template.Title.PatternCoaster"];
                settings.RefreshResolution();
                RefreshPatternCoasterPanel();
                UpdatePatternCoasterEligibility();
            }
            else if (ReferenceEquals(settings, _plqPanel))
            {
                settings.Title = CadTexts["Template.Title.PhotoPlaque"];
                settings.RefreshResolution();
                RefreshPhotoPlaquePanel();
                UpdatePhotoPlaqueEligibility();
            }
            else if (ReferenceEquals(settings, _ccsPanel))
            {
                settings.Title = CadTexts["Design.CookieCutter.Title"];
                settings.RefreshResolution();
                RefreshCookieCutterPanel();
                UpdateCookieCutterEligibility();
            }
            else if (ReferenceEquals(settings, _hstPanel))
            {
                settings.Title = CadTexts["Design.HandStamp.Title"];
                settings.RefreshResolution();
                RefreshHandStampPanel();
                UpdateHandStampEligibility();
            }
            else if (ReferenceEquals(settings, _stcPanel))
            {
                settings.Title = CadTexts["Design.Stencil.Title"];
                // Only the stencil branch resets a collection of its own. _stcNumbers is emptied
                // before the resolution and panel refresh run.
                _stcNumbers.Clear();
                settings.RefreshResolution();
                RefreshStencilPanel();
                UpdateStencilEligibility();
            }
            else if (ReferenceEquals(settings, _emtPanel))
            {
                // The title comes from the EmtT helper rather than CadTexts, and the remaining
                // branches likewise use their own text helpers.
                settings.Title = EmtT("Design.EmbossTool.Title");
                settings.RefreshResolution();
                RefreshEmbossToolPanel();
                UpdateEmbossToolEligibility();
            }
            else if (ReferenceEquals(settings, _nkrPanel))
            {
                settings.Title = NkrT("Design.NapkinRing.Title");
                settings.RefreshResolution();
                RefreshNapkinRingPanel();
                UpdateNapkinRingEligibility();
            }
            else if (ReferenceEquals(settings, _bmkPanel))
            {
                settings.Title = BmkT("Design.Bookmark.Title");
                settings.RefreshResolution();
                RefreshBookmarkPanel();
                UpdateBookmarkEligibility();
            }
            else if (ReferenceEquals(settings, _brhPanel))
            {
                settings.Title = BrhT("Design.BearingHousing.Title");
                settings.RefreshResolution();
                RefreshBearingHousingPanel();
                UpdateBearingHousingEligibility();
            }
            else if (ReferenceEquals(settings, _bshPanel))
            {
                settings.Title = BshT("Design.Bushing.Title");
                settings.RefreshResolution();
                RefreshBushingPanel();
                UpdateBushingEligibility();
            }
            else if (ReferenceEquals(settings, _sclPanel))
            {
                settings.Title = SclT("Design.SplitCollar.Title");
                settings.RefreshResolution();
                RefreshSplitCollarPanel();
                UpdateSplitCollarEligibility();
            }
            // Puts the captured geometry back onto options whose AutomationId still exists after
            // the refresh. Options with no captured entry keep whatever the refresh produced. The
            // loop reads settings.Fields[fieldKey] through its indexer, so each captured field key
            // must still be present in Fields.
            foreach (var (fieldKey, images) in fallbackGraphics)
            {
                var field = settings.Fields[fieldKey];
                // A new options array is assigned rather than the existing options being mutated,
                // and `with` copies every other option property, such as the refreshed labels,
                // unchanged.
                field.GraphicOptions = [.. field.GraphicOptions.Select(option =>
                    images.TryGetValue(option.AutomationId, out var image)
                        ? option with { Geometry = image.Item1, BandGeometry = image.Item2 }
                        : option)];
                // Called after the option list has been replaced, so the field's resources are
                // rebuilt from the restored geometry.
                field.RefreshResources();
            }
        }
        // The pattern editor block is refreshed only while a pattern host is active.
        if (ActivePatternHost is { } activePatternHost) RefreshPatternEditorBlock(activePatternHost);
        // The `?? []` turns a missing TemplateSettings into an empty sequence, so the font loop
        // simply does nothing in that case.
        foreach (var field in TemplateSettings?.Fields.Values.Where(field => field.IsFont) ?? [])
            field.RefreshFontPresentation();
        RefreshAssemblyLanguage();
        RefreshToolTips();
        NotifyBrepTool();
        RefreshDeskPlateItemCard();
        OnPropertyChanged(nameof(ActiveDesignItemSummary));
        OnPropertyChanged(nameof(TemplateContextName));
        OnPropertyChanged(nameof(TemplatePreviewBannerText));
        OnPropertyChanged(nameof(DesignTransferTargets));
        // Notifying DesignTransferTargets first means the list is read again. The previous
        // selection is then looked up in it by ItemId, and if no target matches, FirstOrDefault
        // leaves the selection null.
        SelectedTransferTarget = DesignTransferTargets
            .FirstOrDefault(target => target.ItemId == SelectedTransferTarget?.ItemId);
        RefreshMultiItemOutputLanguage();
        OnPropertyChanged(nameof(CadOutputPlatformText));
        RefreshCadOutputPreviewLanguage();
        RefreshViewportDimensions();
        OnPropertyChanged(nameof(DimensionToggleText));
        OnPropertyChanged(nameof(DeleteDesignItemSummary));
        OnPropertyChanged(nameof(AssemblyPoseResetImpactText));
        // _designParameterCulture is cleared just before DesignParameters is announced, so the
        // next read of that property starts with no stored culture.
        _designParameterCulture = null;
        OnPropertyChanged(nameof(DesignParameters));
        OnPropertyChanged(nameof(InspectorActionLabel));
        RefreshCommandTabLabels();
        // Each mode label's resource key is a fixed prefix plus the option value. For example, an
        // option whose Value is "Sketch" reads the key "Design.Mode.Sketch". The role and purpose
        // loops below follow the same pattern with their own prefixes.
        foreach (var option in EditorModeOptions)
            option.UpdateDisplayLabel(texts["Design.Mode." + option.Value]);
        foreach (var option in SimpleRoleOptions)
            option.UpdateDisplayLabel(texts["ObjectRole." + option.Value]);
        foreach (var option in DesignItemPurposeOptions)
            option.UpdateDisplayLabel(texts["Design.Item.Purpose." + option.Value]);
        OnPropertyChanged(nameof(ObjectPanelTitle));
        OnPropertyChanged(nameof(SimpleObjectRoleHint));
        RefreshFeatureTreeLabels();
        RefreshAdvancedLanguage();
        // Feature inputs receive the service directly and refresh their own text.
        foreach (var input in FeatureInputs)
            input.RefreshLanguage(texts);
        // The left tabs, inspector tabs and array modes are chained into one sequence, because all
        // three are refreshed by the same CadDisplayText.RefreshTab call.
        foreach (var option in LeftTabOptions.Concat(InspectorTabOptions).Concat(ArrayModeOptions))
            CadDisplayText.RefreshTab(option, texts);
        RefreshModeLibraryLabels();
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(BooleanStageText));
        OnPropertyChanged(nameof(BooleanElapsedText));
        OnPropertyChanged(nameof(ScribbleErrorText));
        OnPropertyChanged(nameof(HasScribbleError));
        OnPropertyChanged(nameof(ReferenceMismatchMessage));
        OnPropertyChanged(nameof(ReferenceMismatchSummary));
        OnPropertyChanged(nameof(CadOutputPreviewTitle));
        OnPropertyChanged(nameof(CadOutputPreviewConfirmText));
        OnPropertyChanged(nameof(CadOutputPreviewMessage));
        OnPropertyChanged(nameof(CadOutputPreviewErrorText));
        OnPropertyChanged(nameof(CadOutputTaskNameError));
        OnPropertyChanged(nameof(CadOutputWarningSummary));
        OnPropertyChanged(nameof(CadOutputBlockedSummary));
        OnPropertyChanged(nameof(CadOutputBoundsStatus));
        OnPropertyChanged(nameof(CadOutputBoundsDetail));
        OnPropertyChanged(nameof(CadOutputFloatingStatus));
        OnPropertyChanged(nameof(CadOutputFloatingDetail));
        OnPropertyChanged(nameof(CadOutputHoleStatus));
        OnPropertyChanged(nameof(CadOutputHoleDetail));
        OnPropertyChanged(nameof(CadOutputMeshStatus));
        OnPropertyChanged(nameof(CadOutputMeshDetail));
        OnPropertyChanged(nameof(ShapeGridPreferredColumns));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(ProjectPathText));
        OnPropertyChanged(nameof(ObjectSummary));
        OnPropertyChanged(nameof(ObjectTreeSummary));
        OnPropertyChanged(nameof(SimpleSelectionComposition));
        OnPropertyChanged(nameof(MeasurementText));
        OnPropertyChanged(nameof(FontPreviewText));
        OnPropertyChanged(nameof(TemplateContextName));
        OnPropertyChanged(nameof(TemplateContextRole));
        OnPropertyChanged(nameof(TemplatePreviewBannerText));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(BooleanPrimaryText));
        OnPropertyChanged(nameof(BooleanCuttersText));
        OnPropertyChanged(nameof(BooleanOperationDescription));
        OnPropertyChanged(nameof(FeatureBooleanInputSummary));
        OnPropertyChanged(nameof(GroupLockActionText));
        OnPropertyChanged(nameof(LockActionText));
        OnPropertyChanged(nameof(VisibilityActionText));
        OnPropertyChanged(nameof(ReadOnlyProjectTitle));
        OnPropertyChanged(nameof(ReadOnlyProjectMessage));
        // Reference display text is refreshed last, after all other labels have been updated.
        RefreshReferenceDisplayText();
    }

    /// <summary>
    /// Re-announces the reference and coordinate-frame texts and recomputes the preview printer
    /// name. Unlike the properties above, that name is stored, so it has to be reassigned when the
    /// language changes.
    /// </summary>
    private void RefreshReferenceDisplayText()
    {
        OnPropertyChanged(nameof(ReferenceModeText));
        OnPropertyChanged(nameof(CoordinateFrameText));
        OnPropertyChanged(nameof(ReferenceDimensionText));
        OnPropertyChanged(nameof(DesignReferenceSummary));
        OnPropertyChanged(nameof(ReferenceToolbarText));
        OnPropertyChanged(nameof(SlicingTargetSummary));
        // The snapshot name message comes from the session's reference workspace and is formatted
        // with the current CadTexts, so its value changes with the language.
        PreviewPrinterDisplayName = GetReferenceSnapshotNameMessage(_session.AuthoringContext.ReferenceWorkspace)
            .Format(CadTexts);
    }

    /// <summary>
    /// Maps an exception to a localized message by testing a fixed order of cases, and the first
    /// one that matches wins. The order is: appearance lobe codes from the parsed failure, export
    /// exceptions, the preview mesh limit, the detach requirement, geometry failures, topology
    /// rebinding, two exact messages, and finally a generic try-again message.
    /// </summary>
    internal static DesktopDisplayMessage GetCadFailureDetail(Exception exception)
    {
        // Converts bytes to whole mebibytes, rounding up, and treats null as zero. For example, 1
        // byte gives 1, 1048576 gives 1, 1048577 gives 2, and null gives 0.
        static long Mb(long? bytes) => ((bytes ?? 0) + 1048576 - 1) / 1048576;
        // The full exception is written to the trace before mapping, because the returned message
        // keeps only a resource key and a few numbers.
        System.Diagnostics.Trace.TraceError("CAD operation failed: {0}", exception);
        var failure = CadOperationFailure.FromException(exception);
        // The appearance lobe codes are checked first, on the code parsed by CadOperationFailure,
        // so these three map the same way whatever the exception type is.
        var appearanceResourceKey = failure.Code switch
        {
            "CAD_APPEARANCE_LOBE_OUTSIDE" => "Appearance.Lobe.Outside",
            "CAD_APPEARANCE_LOBE_UNDERSAMPLED" => "Appearance.Lobe.Undersampled",
            "CAD_APPEARANCE_LOBE_PARAMETERS" => "Appearance.Lobe.Parameters",
            _ => null
        };
        if (appearanceResourceKey is not null)
            return DesktopDisplayMessage.Resource(appearanceResourceKey);
        if (exception is DesktopCadStlExportException export)
        {
            // Export codes map to their own resources. Disk space and memory errors include the
            // needed and available sizes in mebibytes, and unknown codes fall back to a generic
            // export failure.
            var message = export.Code switch
            {
                "EXPORT_DISK_SPACE" => DesktopDisplayMessage.Resource(
                    "Cad.Export.Error.DiskSpace",
                    Mb(export.NeededBytes),
                    Mb(export.AvailableBytes)),
                "EXPORT_MEMORY" => DesktopDisplayMessage.Resource(
                    "Cad.Export.Error.Memory",
                    Mb(export.NeededBytes),
                    Mb(export.AvailableBytes)),
                "EXPORT_TESSELLATION_FAILED" => DesktopDisplayMessage.Resource("Cad.Export.Error.Tessellation"),
                "EXPORT_CHECK_FAILED" => DesktopDisplayMessage.Resource("Cad.Export.Error.Check"),
                "EXPORT_TIMEOUT" => DesktopDisplayMessage.Resource("Cad.Export.Error.Timeout"),
                "EXPORT_IN_MEMORY_LIMIT" when export.Triangles is { } triangles =>
                    DesktopDisplayMessage.Resource("Cad.Export.Error.MeshLimitOtherFormat", triangles),
                "EXPORT_IN_MEMORY_LIMIT" =>
                    DesktopDisplayMessage.Resource("Cad.Export.Error.MeshLimitOtherFormatUncounted"),
                _ => DesktopDisplayMessage.Resource("Cad.Export.Error.Failed")
            };
            return message;
        }
        // Only an InvalidDataException whose message is exactly "PREVIEW_MESH_LIMIT" takes this
        // path. It reuses the uncounted mesh-limit text.
        if (exception is InvalidDataException
            && exception.Message == "PREVIEW_MESH_LIMIT")
            return DesktopDisplayMessage.Resource("Cad.Export.Error.MeshLimitOtherFormatUncounted");
        if (exception is CadOperationsSourceDetachRequiredException)
            return DesktopDisplayMessage.Resource("Design.AiCad.Detach.Required");
        // Geometry failures are mapped on their failure code by GetGeometryFailureMessage, which
        // has its own fallback.
        if (exception is CadOperationFailureException geometry)
            return GetGeometryFailureMessage(geometry.Failure.Code);
        // Whether a topology selection must be rebound is decided from the exception message
        // alone, whatever the exception type.
        if (CadTopologySelectionBinding.RequiresRebinding(exception.Message))
            return DesktopDisplayMessage.Resource("Advanced.Topology.RebindRequired");
        if (exception.Message == "SCOPE_VIOLATION")
            return DesktopDisplayMessage.Resource("Cad.Error.SCOPE_VIOLATION");
        // Two exact messages have their own resources. Any other exception ends with the generic
        // try-again message.
        return exception.Message == "CAD_COMMAND_INPUT_COUNT"
            ? DesktopDisplayMessage.Resource("Cad.Error.CAD_COMMAND_INPUT_COUNT")
            : DesktopDisplayMessage.Resource("Cad.Error.TryAgain");
    }

    /// <summary>
    /// Most codes map to a resource named "Cad.Error." followed by the code itself, while the three
    /// appearance lobe codes reuse the Appearance.Lobe keys. Any unknown code, including an empty
    /// string, gets the invalid-input geometry message.
    /// </summary>
    private static DesktopDisplayMessage GetGeometryFailureMessage(string code) => code switch
    {
        "CAD_APPEARANCE_LOBE_OUTSIDE" => DesktopDisplayMessage.Resource("Appearance.Lobe.Outside"),
        "CAD_APPEARANCE_LOBE_UNDERSAMPLED" => DesktopDisplayMessage.Resource("Appearance.Lobe.Undersampled"),
        "CAD_APPEARANCE_LOBE_PARAMETERS" => DesktopDisplayMessage.Resource("Appearance.Lobe.Parameters"),
        "GEOMETRY_PLANE_LIMIT" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_PLANE_LIMIT"),
        "GEOMETRY_SUPPORT_LIMIT" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_SUPPORT_LIMIT"),
        "GEOMETRY_CONVEX_REQUIRED" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_CONVEX_REQUIRED"),
        "GEOMETRY_NO_EDGES" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_NO_EDGES"),
        "GEOMETRY_COLLAPSE" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_COLLAPSE"),
        "GEOMETRY_OPENING" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_OPENING"),
        "GEOMETRY_VERTEX_LIMIT" => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_VERTEX_LIMIT"),
        "TOPOLOGY_REBIND_REQUIRED" => DesktopDisplayMessage.Resource("Cad.Error.TOPOLOGY_REBIND_REQUIRED"),
        _ => DesktopDisplayMessage.Resource("Cad.Error.GEOMETRY_INVALID_INPUT")
    };
}
