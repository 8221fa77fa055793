/*
 * Holds the state of an import editor that Avalonia views bind to: a title, source info, a
 * caption, two optional preview geometries, notices, path rows, action lists, resources and a
 * status line. Prefix is fixed at construction and produces the control Id and every automation
 * id. Computed flags such as HasPreview and IsIdle are updated through change notifications raised
 * by the generated property setters.
 */
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// State of the shared preview→import editor surface. One instance per page
/// (Door Sign: door.import-editor; SVG: svg.import-editor);
/// Prefix drives the Id/AutomationId namespaces.
/// </summary>
public sealed partial class DoorSignImportEditorViewModel : ObservableObject
{
    /// <summary>
    /// Every backing field starts as an empty string or empty list, so bound non-nullable
    /// properties never read null before the hosting control fills them; the default prefix yields
    /// the Id "door.import-editor".
    /// </summary>
    public DoorSignImportEditorViewModel(string prefix = "Design.DoorSign")
    {
        Prefix = prefix;
        _title = "";
        _sourceInfo = "";
        _notices = [];
        _paths = [];
        _previewCaption = "";
        _editActions = [];
        _entryActions = [];
        _resources = [];
        _status = "";
    }

    public string Prefix { get; }

    // Control identity.
    public string Id => Prefix switch
    {
        "Design.DoorSign" => "door.import-editor",
        "Design.SvgImport" => "svg.import-editor",
        _ => "label.import-editor",
    };

    /// <summary>
    /// Each automation id is Prefix plus a fixed suffix, e.g. "Design.SvgImport" gives
    /// "Design.SvgImport.Block.ImportEditor".
    /// </summary>
    public string BlockAutomationId => Prefix + ".Block.ImportEditor";

    public string StatusAutomationId => Prefix + ".Import.Status";

    public string EditorAutomationId => Prefix + ".Import.Editor";

    public string TitleAutomationId => Prefix + ".Import.Title";

    public string SourceAutomationId => Prefix + ".Import.Source";

    public string PreviewCaptionAutomationId => Prefix + ".Import.PreviewCaption";

    public string PathsAutomationId => Prefix + ".Import.Paths";

    /// <summary>
    /// True when either geometry is set.
    /// </summary>
    public bool HasPreview => SolidPreview is not null || OffPreview is not null;

    /// <summary>
    /// Reads Status.Length, so Status must stay non-null; the constructor's "" makes this false at
    /// first.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    public bool HasResources => Resources.Count > 0;

    public bool IsIdle => !IsEditing;

    // Editor content – filled from the current preview document by the hosting
    // control.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isEditing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private Geometry? _solidPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private Geometry? _offPreview;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _sourceInfo;

    [ObservableProperty]
    private string _previewCaption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _status;

    [ObservableProperty]
    private IReadOnlyList<DeskPlateNotice> _notices;

    [ObservableProperty]
    private IReadOnlyList<DoorSignPathRowViewModel> _paths;

    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _editActions;

    [ObservableProperty]
    private IReadOnlyList<DeskPlateAction> _entryActions;

    /// <summary>
    /// Only assigning a different list raises HasResources, so replace the list rather than
    /// changing its contents.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResources))]
    private IReadOnlyList<DeskPlateLine> _resources;
}
