/*
 * Adds quick template search, style picker usage filtering and the state behind the online
 * template wizard to the main window view model. Usage filtering pairs a per-family tab list from
 * StyleUsageFilter with a per-option tag from StyleUsage, and the tab tags correspond to the
 * strings StyleUsage returns. ApplyQuickTemplateSearch rebuilds the result cards from the series
 * catalog and, when the online catalog is shown and ready, from FindQuickTemplates. The wizard
 * properties are mostly derived from the execution family, the current step, the resource options
 * and the preview scene. Several setters raise change notices for dependent properties so that
 * bound views refresh together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Maps a template family id to its usage tabs, each a label paired with a usage tag. In every
    /// list the first tab has an empty tag and can stand for all options. Unknown ids give null
    /// rather than an empty list, so a family without usage tabs can be told apart. For example,
    /// "garden.planter" yields the tags "", "set" and "tray", which are the values StyleUsage
    /// returns for planter options.
    /// </summary>
    private static (string Label, string Usage)[]? StyleUsageFilter(string templateId) => templateId switch
    {
        "containers.lidded-box" => [("All", ""), ("Storage", "storage"), ("Gift", "gift")],
        "stands-holders.device-stand" => [("All", ""), ("Phone", "phone"), ("Tablet", "tablet")],
        "stands-holders.cable-organizer" => [("All", ""), ("Adhesive", "adhesive"), ("Screw", "screw")],
        "stands-holders.cable-winder" => [("All", ""), ("Flat", "flat"), ("Spool", "spool")],
        "stands-holders.headphone-stand" => [("All", ""), ("Mount", "mount"), ("Desk", "desk")],
        "kitchen-bath.soap-dish" => [("All", ""), ("Collect", "collect"), ("Drain", "drain")],
        "kitchen-bath.sponge-rack" => [("All", ""), ("Countertop", "countertop"), ("Hang", "hang"), ("TwoHole", "twohole")],
        "kitchen-bath.toothbrush-rack" => [("All", ""), ("Holes", "holes"), ("Cells", "cells"), ("WithTray", "tray")],
        "kitchen-bath.bag-clip" => [("All", ""), ("Rod", "rod"), ("Slide", "slide"), ("Elastic", "elastic")],
        "home-hardware.light-hook" => [("All", ""), ("HookAdhesive", "stick"), ("HookScrew", "screw"), ("HookEdge", "edge")],
        "home-hardware.furniture-knob-pull" => [("All", ""), ("Knob", "knob"), ("Pull", "pull")],
        "home-hardware.tube-end-cap" => [("All", ""), ("Cap", "cap"), ("Plug", "plug")],
        "home-hardware.shim-wedge" => [("All", ""), ("FlatTop", "flat"), ("Wedge", "wedge")],
        "garden.plant-label" => [("All", ""), ("PlantOnePiece", "onepiece"), ("PlantInsert", "insert")],
        "garden.planter" => [("All", ""), ("PlanterSet", "set"), ("PlanterTray", "tray")],
        "decor.picture-frame" => [("All", ""), ("PictureFrameDesk", "desk"), ("PictureFrameWall", "wall")],
        "decor.holiday-pendant" => [("All", ""), ("HolidayPendantSolid", "solid"), ("HolidayPendantOpen", "open")],
        _ => null
    };

    /// <summary>
    /// Finds the usage tag of one style option by trying each family's start lookup in turn and
    /// taking the first that yields a value. Null means that no family recognised the option.
    /// </summary>
    private static string? StyleUsage(string optionId)
    {
        if (BuiltInLocalTemplateProvider.LiddedBoxStart(optionId) is { } boxStart)
        {
            // The tag is E's result for a preset built from the start value with the "usage" key,
            // returned without further mapping.
            return LiddedBoxParameterResolver.E(LiddedBoxTemplateDefinition.CreatePreset(boxStart), "usage");
        }

        if (BuiltInLocalTemplateProvider.DeviceStandStart(optionId) is { } standStart)
        {
            return DeviceStandParameterResolver.E(DeviceStandTemplateDefinition.CreatePreset(standStart), "usage");
        }

        if (BuiltInLocalTemplateProvider.CableOrganizerStart(optionId) is { } organizerStart)
        {
            // Cable organizers are read with the "mount" key rather than "usage", yet the result
            // is returned as the tag directly.
            return CableOrganizerParameterResolver.E(CableOrganizerTemplateDefinition.CreatePreset(organizerStart), "mount");
        }

        if (BuiltInLocalTemplateProvider.CableWinderStart(optionId) is { } winderStart)
        {
            // The style is reduced to two buckets: IsFlat true gives "flat" and anything else
            // gives "spool", so every winder option gets one of the two winder tags.
            return CableWinderTemplateDefinition.IsFlat(CableWinderParameterResolver.E(CableWinderTemplateDefinition.CreatePreset(winderStart), "style"))
                ? "flat"
                : "spool";
        }

        if (BuiltInLocalTemplateProvider.HeadphoneStandStart(optionId) is { } headphoneStart)
        {
            // Only the exact style "S01" counts as desk; any other value becomes "mount".
            return HeadphoneStandParameterResolver.E(HeadphoneStandTemplateDefinition.CreatePreset(headphoneStart), "style") == "S01"
                ? "desk"
                : "mount";
        }

        if (BuiltInLocalTemplateProvider.SoapDishStart(optionId) is { } soapStart)
        {
            // The soap dish mapping from style to usage is left to
            // SoapDishTemplateDefinition.StyleUsage.
            return SoapDishTemplateDefinition.StyleUsage(SoapDishParameterResolver.E(SoapDishTemplateDefinition.CreatePreset(soapStart), "style"));
        }

        if (BuiltInLocalTemplateProvider.SpongeRackStart(optionId) is { } spongeStart)
        {
            return SpongeRackTemplateDefinition.PresetUsage(spongeStart);
        }

        if (BuiltInLocalTemplateProvider.ToothbrushRackStart(optionId) is { } toothbrushStart)
        {
            return ToothbrushRackTemplateDefinition.PresetUsage(toothbrushStart);
        }

        if (BuiltInLocalTemplateProvider.BagClipStart(optionId) is { } bagClipStart)
        {
            return BagClipTemplateDefinition.PresetUsage(bagClipStart);
        }

        if (BuiltInLocalTemplateProvider.LightHookStart(optionId) is { } lightHookStart)
        {
            return LightHookTemplateDefinition.PresetUsage(lightHookStart);
        }

        if (BuiltInLocalTemplateProvider.KnobPullStart(optionId) is { } knobPullStart)
        {
            return KnobPullTemplateDefinition.PresetUsage(knobPullStart);
        }

        if (BuiltInLocalTemplateProvider.TubeCapStart(optionId) is { } tubeCapStart)
        {
            return TubeCapTemplateDefinition.PresetUsage(tubeCapStart);
        }

        if (BuiltInLocalTemplateProvider.ShimWedgeStart(optionId) is { } shimWedgeStart)
        {
            // Shim presets are tested for wedge shape rather than read by key; false gives "flat",
            // the tag of the FlatTop tab.
            return ShimWedgeParameterResolver.IsWedge(ShimWedgeTemplateDefinition.CreatePreset(shimWedgeStart)) ? "wedge" : "flat";
        }

        if (BuiltInLocalTemplateProvider.PlantLabelStart(optionId) is { } plantLabelStart)
        {
            // Anything other than "insert", null included, collapses to "onepiece", so the result
            // is always one of the two plant label tags.
            return PlantLabelTemplateDefinition.PresetUsage(plantLabelStart) == "insert" ? "insert" : "onepiece";
        }

        if (BuiltInLocalTemplateProvider.PlanterStart(optionId) is { } planterStart)
        {
            // Likewise only "tray" is kept, and every other preset usage falls back to "set".
            return PlanterTemplateDefinition.PresetUsage(planterStart) == "tray" ? "tray" : "set";
        }

        if (BuiltInLocalTemplateProvider.PictureFrameStart(optionId) is { } pictureFrameStart)
        {
            // Picture frames are read with the "use" key, and the value is passed through
            // unchanged.
            return PictureFrameParameterResolver.E(PictureFrameTemplateDefinition.CreatePreset(pictureFrameStart), "use");
        }

        if (BuiltInLocalTemplateProvider.HolidayPendantStart(optionId) is { } holidayPendantStart)
        {
            return HolidayPendantTemplateDefinition.PresetUsage(holidayPendantStart);
        }

        // Options of families without a branch here get no tag.
        return null;
    }

    /// <summary>
    /// The null check comes first, so a null style throws before the picker is touched. The picker
    /// is closed before the CAD design is awaited, so it is already shut even if starting the
    /// design fails or is cancelled.
    /// </summary>
    public async Task StartTemplateStyleAsync(
        DesignTemplateDefinition style,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(style);
        CloseTemplateStylePicker();
        await StartTemplateCadDesignAsync(style, cancellationToken);
    }

    /// <summary>
    /// Resets all picker state, including the private full option list behind the filtered options,
    /// so the next opening starts with no family, options or usage selection left over.
    /// </summary>
    public void CloseTemplateStylePicker()
    {
        IsTemplateStylePickerOpen = false;
        TemplateStyleFamily = null;
        TemplateStyleOptions = [];
        _templateStyleAllOptions = [];
        TemplateStyleUsageOptions = [];
        SelectedTemplateStyleUsage = null;
    }

    /// <summary>
    /// Builds templates only for open series. OfType drops entries whose SeriesTemplate result is
    /// null, so the list can be shorter than the number of open entries.
    /// </summary>
    private IReadOnlyList<DesignTemplateDefinition> OpenSeriesTemplates() =>
        DesignSeriesCatalog.Entries.Where(entry => entry.IsOpen).Select(SeriesTemplate).OfType<DesignTemplateDefinition>().ToArray();
    public IReadOnlyList<DesignTemplateDefinition> QuickDoorSignPresets =>
        DesignTemplateCatalogService.DoorSignQuickPresets;
    public IReadOnlyList<DesignTemplateDefinition> QuickStorageLabelPresets =>
        DesignTemplateCatalogService.StorageLabelQuickPresets;

    /// <summary>
    /// Whitespace-only text counts as no search, so browsing stays shown.
    /// </summary>
    public bool IsQuickTemplateSearchActive => !string.IsNullOrWhiteSpace(QuickTemplateSearch);
    public bool IsQuickTemplateBrowsing => !IsQuickTemplateSearchActive;
    /// <summary>
    /// True only while a search is active; with no search, an empty list is the normal browsing
    /// state rather than a miss.
    /// </summary>
    public bool HasNoQuickTemplateSearchResults => IsQuickTemplateSearchActive && QuickTemplateSearchResults.Count == 0;

    /// <summary>
    /// Rebuilds the result cards from scratch on every call. Old cards are disposed before the list
    /// is cleared, since clearing the collection alone does not call Dispose on them.
    /// </summary>
    private void ApplyQuickTemplateSearch()
    {
        foreach (var card in QuickTemplateSearchResults)
        {
            card.Dispose();
        }

        QuickTemplateSearchResults.Clear();
        if (!string.IsNullOrWhiteSpace(QuickTemplateSearch))
        {
            // Series entries come first, filtered with the "all" category and SeriesSearchText as
            // the text to match. Each entry is wrapped in a card together with its series
            // template.
            foreach (var entry in DesignSeriesCatalog.Filter(QuickTemplateSearch, "all", SeriesSearchText))
            {
                QuickTemplateSearchResults.Add(new(entry, SeriesTemplate(entry), Texts));
            }

            // Online results are appended only when online templates are visible and the catalog
            // is ready. IsOnlineTemplatesVisible is fixed at false, so as coded this branch does
            // not run.
            if (IsOnlineTemplatesVisible && IsOnlineTemplateCatalogReady)
            {
                // FindQuickTemplates is asked to include online templates, and only the online
                // ones are kept here, so no local catalog template is added in this step.
                foreach (var template in FindQuickTemplates(_templateService.Catalog, QuickTemplateSearch, Texts, true)
                    .Where(template => template.IsOnlineTemplate))
                {
                    QuickTemplateSearchResults.Add(new(template, Texts));
                }
            }
        }

        // HasNoQuickTemplateSearchResults is computed, so its change notice is raised by hand once
        // the list has been rebuilt.
        OnPropertyChanged(nameof(HasNoQuickTemplateSearchResults));
    }

    /// <summary>
    /// Searches the whole template catalog, matching against each template's localized search text.
    /// Blank input returns an empty array without querying the catalog. When includeOnline is
    /// false, online templates are removed after filtering. The result is materialised, so the
    /// caller gets a fixed snapshot.
    /// </summary>
    internal static IReadOnlyList<DesignTemplateDefinition> FindQuickTemplates(
        DesignTemplateCatalogService catalog,
        string search,
        IDesktopLocalizationService texts,
        bool includeOnline)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return [];
        }

        IEnumerable<DesignTemplateDefinition> matches = catalog.Filter(
            search,
            "all",
            false,
            null,
            null,
            template => DesignTemplateDisplayText.SearchText(template, texts));
        if (!includeOnline)
        {
            matches = matches.Where(template => !template.IsOnlineTemplate);
        }

        return matches.ToArray();
    }

    public IReadOnlyList<PpTabItem> DesignTemplateSourceOptions => s_designTemplateSourceOptions;

    public bool IsModelingTaskNoticeVisible => HasResumableModelingTask && !IsModelingTaskNoticeDismissed;
    /// <summary>
    /// Both source flags resolve the filter again on each read, so they follow it without stored
    /// state.
    /// </summary>
    public bool IsLocalTemplateSourceSelected => ResolveDesignTemplateSource() == DesignTemplateSourceFilter.Local;
    public bool IsOnlineTemplateSourceSelected => ResolveDesignTemplateSource() == DesignTemplateSourceFilter.Online;
    public bool IsOnlineTemplatesVisible => false;
    public bool IsOnlineTemplateCatalogReady
    {
        get => _isOnlineTemplateCatalogReady;
        private set => SetProperty(ref _isOnlineTemplateCatalogReady, value);
    }
    public bool IsOnlineTemplateWizardOpen
    {
        get => _isOnlineTemplateWizardOpen;
        set => SetProperty(ref _isOnlineTemplateWizardOpen, value);
    }
    public IReadOnlyList<string> OnlineTemplateWizardSteps
    {
        get => _onlineTemplateWizardSteps;
        private set => SetProperty(ref _onlineTemplateWizardSteps, value);
    }
    public int OnlineTemplateWizardStep
    {
        get => _onlineTemplateWizardStep;
        set
        {
            // Dependent step properties are refreshed only when the step really changes;
            // NotifyOnlineTemplateWizardStep raises those notices.
            if (!SetProperty(ref _onlineTemplateWizardStep, value))
            {
                return;
            }

            NotifyOnlineTemplateWizardStep();
        }
    }
    public bool IsOnlineTemplateConfigurationStep => OnlineTemplateWizardStep == 0;
    /// <summary>
    /// The last step is the confirmation step. With an empty step list the step is compared with
    /// -1, so step 0 is not confirmation. With a single step, step 0 is both the configuration and
    /// the confirmation step.
    /// </summary>
    public bool IsOnlineTemplateConfirmationStep => OnlineTemplateWizardStep == OnlineTemplateWizardSteps.Count - 1;
    public bool IsOnlineTemplateTextFamily => GetOnlineExecutionFamily() is "TextEngrave" or "TextEngrave2" or "QrCode";
    public bool IsOnlineTemplateCanvasFamily => GetOnlineExecutionFamily() is "Stamp" or "Cookie" or "ChristmasOrnaments" or "LinkPoints";
    public bool IsOnlineTemplateImageFamily => GetOnlineExecutionFamily() == "LocalPhotoEmboss";
    public bool IsOnlineTemplateDrawingEnabled => IsOnlineTemplateConfigurationStep && IsOnlineTemplateCanvasFamily;
    /// <summary>
    /// LinkPoints is a canvas family but gets no drawing tools, so both checks are needed.
    /// </summary>
    public bool SupportsOnlineTemplateDrawingTools => IsOnlineTemplateCanvasFamily && GetOnlineExecutionFamily() != "LinkPoints";
    public string OnlineTemplateDrawingTool
    {
        get => _onlineTemplateDrawingTool;
        private set
        {
            // The four tool flags are derived from this string, so each change raises all their
            // notices. A value other than the four tool names leaves every flag false.
            if (!SetProperty(ref _onlineTemplateDrawingTool, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsOnlineTemplateFreehandTool));
            OnPropertyChanged(nameof(IsOnlineTemplateLineTool));
            OnPropertyChanged(nameof(IsOnlineTemplateRectangleTool));
            OnPropertyChanged(nameof(IsOnlineTemplateEllipseTool));
        }
    }
    public bool IsOnlineTemplateFreehandTool => OnlineTemplateDrawingTool == "Freehand";
    public bool IsOnlineTemplateLineTool => OnlineTemplateDrawingTool == "Line";
    public bool IsOnlineTemplateRectangleTool => OnlineTemplateDrawingTool == "Rectangle";
    public bool IsOnlineTemplateEllipseTool => OnlineTemplateDrawingTool == "Ellipse";
    /// <summary>
    /// Resources with a blank group id count as source resources; the rest carry a group id.
    /// </summary>
    public bool HasOnlineTemplateSourceResources => OnlineTemplateResourceOptions.Any(item => string.IsNullOrWhiteSpace(item.Resource.GroupId));
    public IReadOnlyList<OnlineTemplateResourceOptionViewModel> OnlineTemplateSourceResourceOptions => OnlineTemplateResourceOptions.Where(item => string.IsNullOrWhiteSpace(item.Resource.GroupId)).ToArray();
    public bool HasOnlineTemplatePartResources => OnlineTemplateResourceGroups.Count > 0;
    public bool IsOnlineTemplateResourceBusy
    {
        get => _isOnlineTemplateResourceBusy;
        private set
        {
            // Busy state feeds the blocking reason, the retry flag and the message flag, so all
            // three are announced again when it changes.
            if (SetProperty(ref _isOnlineTemplateResourceBusy, value))
            {
                OnPropertyChanged(nameof(OnlineTemplateWizardBlockingReason));
                OnPropertyChanged(nameof(CanRetryOnlineTemplateResources));
                OnPropertyChanged(nameof(HasOnlineTemplateResourceMessage));
            }
        }
    }
    /// <summary>
    /// Retry is offered only while the wizard is open, nothing is loading and the last load left an
    /// error.
    /// </summary>
    public bool CanRetryOnlineTemplateResources => IsOnlineTemplateWizardOpen && !IsOnlineTemplateResourceBusy && _hasOnlineTemplateResourceError;
    public Bitmap OnlineTemplateCoverImage
    {
        get => _onlineTemplateCoverImage;
        // Each bitmap setter passes ReplaceOnlineTemplateBitmap the name of its matching Has flag
        // as well as its own.
        private set => ReplaceOnlineTemplateBitmap(ref _onlineTemplateCoverImage, value, nameof(OnlineTemplateCoverImage), nameof(HasOnlineTemplateCoverImage));
    }
    public bool HasOnlineTemplateCoverImage => OnlineTemplateCoverImage is not null;
    public Bitmap OnlineTemplateDrawImage
    {
        get => _onlineTemplateDrawImage;
        private set => ReplaceOnlineTemplateBitmap(ref _onlineTemplateDrawImage, value, nameof(OnlineTemplateDrawImage), nameof(HasOnlineTemplateDrawImage));
    }
    public bool HasOnlineTemplateDrawImage => OnlineTemplateDrawImage is not null;
    public Bitmap OnlineTemplatePhotoPreviewImage
    {
        get => _onlineTemplatePhotoPreviewImage;
        private set => ReplaceOnlineTemplateBitmap(ref _onlineTemplatePhotoPreviewImage, value, nameof(OnlineTemplatePhotoPreviewImage), nameof(HasOnlineTemplatePhotoPreviewImage));
    }
    public bool HasOnlineTemplatePhotoPreviewImage => OnlineTemplatePhotoPreviewImage is not null;
    public OnlineTemplatePreviewScene? OnlineTemplateRealtimeScene
    {
        get => _onlineTemplateRealtimeScene;
        private set
        {
            // Revision, error state, error text and blocking reason all read the scene, so a new
            // scene raises all four.
            if (!SetProperty(ref _onlineTemplateRealtimeScene, value))
            {
                return;
            }

            OnPropertyChanged(nameof(OnlineTemplatePreviewRevision));
            OnPropertyChanged(nameof(HasOnlineTemplatePreviewError));
            OnPropertyChanged(nameof(OnlineTemplatePreviewError));
            OnPropertyChanged(nameof(OnlineTemplateWizardBlockingReason));
        }
    }
    public string OnlineTemplatePreviewRevision => OnlineTemplateRealtimeScene?.Revision ?? string.Empty;
    /// <summary>
    /// A null scene is not an error; only a scene whose IsValid is false counts.
    /// </summary>
    public bool HasOnlineTemplatePreviewError => OnlineTemplateRealtimeScene is { IsValid: false };
    public string OnlineTemplatePreviewError => FormatOnlineTemplatePreviewError(OnlineTemplateRealtimeScene);
    /// <summary>
    /// Picks one preview image by family. For TextEngrave2 the first selected source resource image
    /// wins, then the drawn image, then the cover. SimpleAssembly gets null and uses
    /// OnlineTemplatePreviewLayers instead. QrCode shows only the drawn image, with no cover
    /// fallback.
    /// </summary>
    public IImage? OnlineTemplateRealtimeImage =>
        GetOnlineExecutionFamily() switch
        {
            "LocalPhotoEmboss" => OnlineTemplatePhotoPreviewImage,
            "TextEngrave2" => OnlineTemplateResourceOptions.FirstOrDefault(item => item.IsSelected && string.IsNullOrWhiteSpace(item.Resource.GroupId))?.Image ?? OnlineTemplateDrawImage ?? OnlineTemplateCoverImage,
            "SimpleAssembly" => null,
            "QrCode" => OnlineTemplateDrawImage,
            _ => OnlineTemplateDrawImage ?? OnlineTemplateCoverImage
        };
    /// <summary>
    /// For SimpleAssembly, selected resources that have images are ordered by ascending LayerOrder,
    /// so lower orders come first. Every other family gets an empty list.
    /// </summary>
    public IReadOnlyList<IImage> OnlineTemplatePreviewLayers =>
        GetOnlineExecutionFamily() == "SimpleAssembly"
            ? OnlineTemplateResourceOptions.Where(item => item.IsSelected && item.Image is not null).OrderBy(item => item.Resource.LayerOrder).Select(item => item.Image!).ToArray()
            : [];
    public string OnlineTemplatePreviewSummary
    {
        get => _onlineTemplatePreviewSummary;
        private set => SetProperty(ref _onlineTemplatePreviewSummary, value);
    }
    public bool HasOnlineTemplateResourceMessage => IsOnlineTemplateResourceBusy || _hasOnlineTemplateResourceError;
    /// <summary>
    /// The next button reads Generate on the confirmation step and Review on each earlier step.
    /// </summary>
    public string OnlineTemplateWizardNextText => Texts[IsOnlineTemplateConfirmationStep
        ? "Design.Online.Runtime.Action.Generate"
        : "Design.Online.Runtime.Action.Review"];
    /// <summary>
    /// Loading outranks a failed load, which outranks the preview error. When neither applies, the
    /// reason is the text FormatOnlineTemplatePreviewError builds from the current scene.
    /// </summary>
    public string OnlineTemplateWizardBlockingReason => IsOnlineTemplateResourceBusy
        ? Texts["Design.Online.Runtime.Blocking.Loading"]
        : _hasOnlineTemplateResourceError
            ? Texts["Design.Online.Runtime.Blocking.Failed"]
            : OnlineTemplatePreviewError;
}
