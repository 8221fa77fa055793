using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Geometry;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The page flags are independent, so the code that switches pages must clear the one that no
    /// longer applies.
    /// </summary>
    [ObservableProperty]
    private bool _isSettingsPage;

    [ObservableProperty]
    private bool _isPlaceholderPage;

    [ObservableProperty]
    private string _placeholderTitle;

    [ObservableProperty]
    private string _librarySearch;

    [ObservableProperty]
    private string _librarySummary;

    [ObservableProperty]
    private DesktopGalleryCategoryViewModel? _selectedGalleryCategory;

    [ObservableProperty]
    private string _galleryStatus;

    /// <summary>
    /// The three gallery mode flags are independent booleans; nothing in this class keeps them
    /// mutually exclusive.
    /// </summary>
    [ObservableProperty]
    private bool _isGalleryThemeMode;

    [ObservableProperty]
    private bool _isGalleryThemeDetailMode;

    [ObservableProperty]
    private bool _isGalleryModelDetailMode;

    [ObservableProperty]
    private DesktopGalleryCardViewModel? _selectedGalleryModel;

    [ObservableProperty]
    private string _galleryThemeTitle;

    [ObservableProperty]
    private bool _isProfileBusy;

    [ObservableProperty]
    private string _profileStatus;

    /// <summary>
    /// The DesktopAccountInitial getter reads this name, so a change here also raises a change
    /// notice for DesktopAccountInitial.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DesktopAccountInitial))]
    private string _profileDisplayName;

    /// <summary>
    /// HasDesktopAccountAvatar is derived from this bitmap, so it is re-raised whenever the avatar
    /// is set or cleared to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDesktopAccountAvatar))]
    private Bitmap? _desktopAccountAvatar;

    [ObservableProperty]
    private string _profileDescription;

    [ObservableProperty]
    private string _profileDisplayIdText;

    [ObservableProperty]
    private int _profileFollowingCount;

    [ObservableProperty]
    private int _profileFollowerCount;

    [ObservableProperty]
    private int _profilePersonalScore;

    [ObservableProperty]
    private int _profileReceivedLikeCount;

    [ObservableProperty]
    private DesktopProfileModelTab _selectedProfileModelTab;

    /// <summary>
    /// These model counts are long while the other profile statistics are int, so convert
    /// explicitly when combining them.
    /// </summary>
    [ObservableProperty]
    private long _profileOwnedModelCount;

    [ObservableProperty]
    private long _profileSharedModelCount;

    [ObservableProperty]
    private long _profileCollectionModelCount;

    /// <summary>
    /// Both display properties are derived from the selected template and are re-raised on each
    /// change, including when the selection becomes null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateDisplayName))]
    [NotifyPropertyChangedFor(nameof(SelectedDesignTemplateDisplayDescription))]
    private DesignTemplateDefinition? _selectedDesignTemplate;

    [ObservableProperty]
    private bool _isDesignTemplateParametersVisible;

    [ObservableProperty]
    private string _designTemplateSearch;

    [ObservableProperty]
    private bool _showPracticalPartsOnly;

    [ObservableProperty]
    private DesignTemplateFilterOption _selectedDesignTemplateCategoryFilter;

    [ObservableProperty]
    private double _templateWidth;
}
