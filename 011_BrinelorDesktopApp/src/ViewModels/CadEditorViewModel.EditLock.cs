/*
 * Turns the document's edit capability into what the user sees when editing is locked. A single
 * reason key is chosen from a fixed priority chain of editor states. Template previews get a
 * banner title and detail, and the design library gets a hint about where a new item would go.
 * NotifyEditLockPresentation turns incoming property changes into change notices for these derived
 * properties, so bindings refresh when their inputs change.
 */
using System.ComponentModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The editing lock is presented with one source: the document capability and the
/// reason it supplies. Derived banners and hints describe that reason; they do not
/// rederive authority from individual operation flags.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>Reusable key chosen by the document capability, not by each command.</summary>
    public string FormalEditBlockedReason => CanModifyFormalDocument
        ? string.Empty
        : CadTexts[FormalEditBlockedReasonKey];

    /// <summary>
    /// This tests the same condition FormalEditBlockedReason uses to decide whether to look up a
    /// reason.
    /// </summary>
    public bool HasFormalEditBlockedReason => !CanModifyFormalDocument;

    /// <summary>
    /// The first true condition wins, so the order sets priority. For example, a template preview
    /// running while busy reports the preview lock, not Busy. When no listed state applies, the
    /// generic text is used.
    /// </summary>
    private string FormalEditBlockedReasonKey =>
        IsTemplatePreviewActive ? "Design.Lock.TemplatePreview" :
        IsNativeDraftActive ? "Design.Lock.NativeDraft" :
        IsManualCommandActive || IsAdvancedCommandOpen ? "Design.Lock.Command" :
        HasUnsettledFeatureInput ? "Design.Lock.FeatureInput" :
        IsSimpleReadOnly ? "Design.Lock.ReadOnly" :
        AssemblyViewActive ? "Design.Lock.AssemblyView" :
        IsModeDowngradeOpen ? "Design.Lock.ModeChange" :
        IsBusy ? "Design.Lock.Busy" : "Design.Lock.Generic";

    // A template marks only its own settings panel here. Ordinary native preview
    // has its normal Apply state and must not inherit the template banner.
    public bool IsTemplateSettingsPreviewPending => IsTemplateSettingsOpen && IsTemplatePreviewActive
        && TemplateSettings is { IsApplied: false };

    /// <summary>
    /// This banner appears only outside the settings panel; inside it,
    /// IsTemplateSettingsPreviewPending covers the case.
    /// </summary>
    public bool IsGenericTemplatePreviewBanner => IsTemplatePreviewActive && !IsTemplateSettingsOpen;

    /// <summary>
    /// Outside the settings panel the title uses TemplateContextName. Inside it, the first
    /// edit-state field that is not null chooses the name, so the order of this chain matters. The
    /// desk sign reads "QR stand" when its "use" field has "qr" selected. With no edit state set,
    /// the starter project name is used.
    /// </summary>
    public string TemplateLockBannerTitle => CadTexts.Format("Design.Lock.PreviewTitle",
        !IsTemplateSettingsOpen ? TemplateContextName
        : _doorEdit is not null ? CadTexts["Template.Name.DoorSign"] : _labelEdit is not null ? CadTexts["Template.Name.StorageLabel"]
        : _boxEdit is not null ? CadTexts["Template.Name.StorageBox"] : _trayEdit is not null ? CadTexts["Template.Name.DeskTray"]
        : _penEdit is not null ? CadTexts["Template.Name.PenHolder"] : _lidEdit is not null ? CadTexts["Template.Name.LiddedBox"]
        : _standEdit is not null ? CadTexts["Template.Name.DeviceStand"] : _clipEdit is not null ? CadTexts["Template.Name.CableOrganizer"]
        : _windEdit is not null ? CadTexts["Template.Name.CableWinder"] : _hphEdit is not null ? CadTexts["Template.Name.HeadphoneStand"]
        : _sdhEdit is not null ? CadTexts["Template.Name.SoapDish"] : _srkEdit is not null ? CadTexts["Template.Name.SpongeRack"]
        : _tbrEdit is not null ? CadTexts["Template.Name.ToothbrushRack"] : _bgcEdit is not null ? CadTexts["Template.Name.BagClip"]
        : _lhkEdit is not null ? CadTexts["Template.Name.LightHook"] : _kplEdit is not null ? CadTexts["Template.Name.KnobPull"]
        : _tcapEdit is not null ? CadTexts["Template.Name.TubeCap"] : _shwEdit is not null ? CadTexts["Template.Name.ShimWedge"]
        : _pltEdit is not null ? CadTexts["Template.Name.PlantLabel"] : _plnEdit is not null ? CadTexts["Template.Name.Planter"]
        : _pclEdit is not null ? CadTexts["Template.Name.PlantClip"] : _ffgEdit is not null ? CadTexts["Template.Name.FlowerFrog"]
        : _pfrEdit is not null ? CadTexts["Template.Name.PictureFrame"] : _hpdEdit is not null ? CadTexts["Template.Name.HolidayPendant"]
        : _pcoEdit is not null ? CadTexts["Template.Name.PatternCoaster"] : _plqEdit is not null ? CadTexts["Template.Name.PhotoPlaque"]
        : _ccsEdit is not null ? CadTexts["Design.CookieCutter.Title"] : _hstEdit is not null ? CadTexts["Design.HandStamp.Title"]
        : _stcEdit is not null ? CadTexts["Design.Stencil.Title"]
        : _emtEdit is not null ? EmtT("Design.EmbossTool.Title")
        : _nkrEdit is not null ? NkrT("Design.NapkinRing.Title")
        : _bmkEdit is not null ? BmkT("Design.Bookmark.Title")
        : _brhEdit is not null ? BrhT("Design.BearingHousing.Title")
        : _bshEdit is not null ? BshT("Design.Bushing.Title")
        : _sclEdit is not null ? SclT("Design.SplitCollar.Title")
        : _deskEdit is not null ? CadTexts[TemplateSettings is { } settings && settings.Fields.TryGetValue("use", out var use) && use.Parameter.SelectedOption == "qr" ? "Template.Name.QrStand" : "Template.Name.DeskSign"]
        : CadTexts["Cad.Display.Starter.Project"]);

    /// <summary>
    /// The settings panel and new-item insertion share the new-item text. Add-to-current has its
    /// own text, and any other mode is described as a replacement. The shared scope text is then
    /// appended after " · ".
    /// </summary>
    public string TemplateLockBannerDetail => CadTexts[IsTemplateSettingsOpen || _session.TemplateInsertMode == CadTemplateInsertMode.NewItem
        ? "Design.Lock.PreviewNewItem"
        : _session.TemplateInsertMode == CadTemplateInsertMode.AddToCurrent
            ? "Design.Lock.PreviewAdd"
            : "Design.Lock.PreviewReplace"] + " · " + CadTexts["Design.Lock.PreviewScope"];

    /// <summary>Predicts the next item without an invalid placement write.</summary>
    public string DesignLibraryPlacementHint
    {
        get
        {
            // The lock reason comes first, so a blocked document never shows a placement
            // prediction.
            if (!CanModifyFormalDocument)
                return FormalEditBlockedReason;
            if (_session.Document.Items is null)
                return DesignLibraryTargetTitle;
            var (target, selected) = PredictAddItemTarget();
            if (target is not null)
            {
                // A predicted target id with no matching item falls through to the generic texts
                // below.
                var name = _session.Items.FirstOrDefault(item => item.Id == target)?.Name;
                if (name is not null)
                    return CadTexts.Format("Design.Library.AddsTo", name);
            }
            // The "first item" text shows only when nothing is selected and the session has no
            // items; every other case asks the user.
            return CadTexts[selected.Length == 0 && _session.Items.Count == 0 ? "Design.Library.AddsToFirst" : "Design.Library.AddsToAsk"];
        }
    }

    public string DescribeUnavailableAction() => HasFormalEditBlockedReason
        ? FormalEditBlockedReason
        : CadTexts["Design.Lock.NeedSelection"];

    private void NotifyEditLockPresentation(PropertyChangedEventArgs e)
    {
        // CanChangeDesignItemPurpose is announced only when the capability actually flips;
        // _lastCanModifyForPurpose remembers the last value that was sent.
        if (e.PropertyName == nameof(CanModifyFormalDocument) && _lastCanModifyForPurpose != CanModifyFormalDocument)
        {
            _lastCanModifyForPurpose = CanModifyFormalDocument;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(CanChangeDesignItemPurpose)));
        }
        // An edit-lock dependency refreshes all seven derived properties, hint included. The else
        // branch refreshes the hint alone for library-only inputs, so it is never raised twice.
        if (Array.IndexOf(s_editLockDependencies, e.PropertyName) >= 0)
        {
            foreach (var name in new[] { nameof(FormalEditBlockedReason), nameof(HasFormalEditBlockedReason), nameof(IsTemplateSettingsPreviewPending), nameof(IsGenericTemplatePreviewBanner), nameof(TemplateLockBannerTitle), nameof(TemplateLockBannerDetail), nameof(DesignLibraryPlacementHint) })
                OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
        else if (Array.IndexOf(s_libraryHintDependencies, e.PropertyName) >= 0)
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(DesignLibraryPlacementHint)));
    }
}
