using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.AiCad;
using System;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// One simple label/value row shown in AI CAD parameter and design panels.
/// </summary>
/// <param name="Key">Visible row label.</param>
/// <param name="Value">Visible row value.</param>
/// <param name="Note">Optional small explanatory line under the row.</param>
public sealed record AiCadKeyValueRow(string Key, string Value, string Note = "")
{
    /// <summary>True when the row has a non-blank note.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

/// <summary>
/// Command row used in AI CAD fix and validation cards.
/// </summary>
/// <param name="Text">Visible button label.</param>
/// <param name="AutomationId">Stable automation id.</param>
/// <param name="Command">Command invoked by the button.</param>
/// <param name="IsDanger">True when the action is shown as a danger action.</param>
/// <param name="IsEnabled">Whether the action can be clicked now.</param>
public sealed record AiCadActionItem(
    string Text,
    string AutomationId,
    IRelayCommand Command,
    bool IsDanger = false,
    bool IsEnabled = true);

/// <summary>
/// Observable choice row used by draft and AI generated product cards.
/// </summary>
public sealed partial class AiCadChoiceItem : ObservableObject
{
    /// <summary>
    /// Initializes a choice item.
    /// </summary>
    /// <param name="text">Visible title.</param>
    /// <param name="value">Stable product value.</param>
    /// <param name="automationId">Stable automation id.</param>
    /// <param name="select">Action that applies the value.</param>
    public AiCadChoiceItem(string text, string value, string automationId, Action<AiCadChoiceItem> select)
    {
        // Text, Value and AutomationId are set once and never change, so only IsSelected needs
        // change notification.
        Text = text;
        Value = value;
        AutomationId = automationId;
        // The lambda passes this item back to the owner's action, so one shared handler can tell
        // which card was picked and update IsSelected across all choices; select is not checked
        // for null and would only fail when the command runs.
        SelectCommand = new RelayCommand(() => select(this));
    }

    /// <summary>Visible title.</summary>
    public string Text { get; }

    /// <summary>Stable product value.</summary>
    public string Value { get; }

    /// <summary>Stable automation id.</summary>
    public string AutomationId { get; }

    /// <summary>Command invoked by the choice card.</summary>
    public IRelayCommand SelectCommand { get; }

    /// <summary>True when this choice is the active draft value.</summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// One AI CAD chat message row.
/// </summary>
/// <param name="Text">Visible message text.</param>
/// <param name="Time">Visible time text.</param>
/// <param name="IsUser">True for user rows.</param>
/// <param name="IsSystem">True for local system rows.</param>
public sealed record AiCadChatRow(string Text, string Time, bool IsUser, bool IsSystem)
{
    /// <summary>True for AI assistant rows.</summary>
    public bool IsAi => !IsUser && !IsSystem;
}

/// <summary>
/// Observable AI CAD previous-AI library row.
/// </summary>
public sealed partial class AiCadLibraryRow : ObservableObject
{
    /// <summary>
    /// Initializes a previous-AI library row from local entry metadata.
    /// </summary>
    /// <param name="entry">Local AI-generated file metadata.</param>
    /// <param name="detail">Visible detail text recovered from the entry. Blank for file-only entries.</param>
    /// <param name="open">Open command used by the row card.</param>
    /// <param name="menu">Menu command used by the overflow button.</param>
    public AiCadLibraryRow(AiCadLibraryEntry entry, string detail, IRelayCommand open, IRelayCommand menu)
    {
        // Title and AutomationId read Entry on every access, so they follow Entry and raise no
        // change notifications; only Thumbnail on this row is observable.
        Entry = entry;
        // Detail is stored as given and may be blank for file-only entries, so views should not
        // expect text here.
        Detail = detail;
        // The row only holds the open and menu commands; their CanExecute state and what they act
        // on stay with the caller that supplied them.
        OpenCommand = open;
        MenuCommand = menu;
    }

    /// <summary>Gets the local AI-generated file metadata.</summary>
    public AiCadLibraryEntry Entry { get; }

    /// <summary>Gets the visible file or model name.</summary>
    public string Title => Entry.Title;

    /// <summary>Gets the visible detail text. Blank for file-only entries.</summary>
    public string Detail { get; }

    /// <summary>Gets the stable UI automation id.</summary>
    public string AutomationId => Entry.AutomationId;

    /// <summary>Gets the stable menu automation id.</summary>
    public string MenuAutomationId => Entry.AutomationId + ".More";

    /// <summary>Gets the command used to reopen the AI model.</summary>
    public IRelayCommand OpenCommand { get; }

    /// <summary>Gets the command used by the overflow menu.</summary>
    public IRelayCommand MenuCommand { get; }

    /// <summary>True when a thumbnail is available.</summary>
    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>
    /// Raises dependent presentation notifications when the row thumbnail changes.
    /// </summary>
    /// <param name="value">New thumbnail value.</param>
    partial void OnThumbnailChanged(Bitmap? value)
    {
        // HasThumbnail is computed from Thumbnail and has no backing field, so the generated
        // setter raises no change for it; without this call a binding on HasThumbnail keeps its
        // first value after a thumbnail loads or is cleared.
        OnPropertyChanged(nameof(HasThumbnail));
    }

    /// <summary>Optional thumbnail shown on the row card.</summary>
    [ObservableProperty]
    private Bitmap? _thumbnail;
}
